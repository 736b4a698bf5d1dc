/*
 * Declares the master server's operations, most keyed by a server, transfer, event or job Guid:
 * registering servers, fetching the server graph, sync rules, watch folders and addresses,
 * recording and delivering file changes and data, logging, running typed remote operations,
 * requesting synchronization, handling FRS request keys, cancelling jobs and supplying client
 * upgrade streams.
 */
using Contracts.Data;
using Contracts.Databases;
using Contracts.Responses;
using Contracts.ServerGraph;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SynergyFileServerContracts
{
    public interface IMasterServerInterface
    {
        bool RegisterServer(Guid server_id, out string name);
        ServerGraphData RetrieveServerGraph();
        void RecordFileChange(long store_id, EntityID change_id, IDatabase db);
        void DeliverFileData(Guid event_id, Guid transfer_id, EntityID change_id, UploadedFileData file_data);
        bool GetServerAddress(Guid server_id, out string address);
        void Log(Guid event_id, Guid transfer_id, string message, LogLevel level);
        void Log(string message, LogLevel level);
        void DeliverData(Guid event_id, Guid operation_id, EntityID change_id, bool delay_index, string index, bool delay_previewing, FilePreviewType? preview_type);
        /// <summary>
        /// Generic in both the payload type sent and the result type returned inside
        /// DataOperationResponse.
        /// </summary>
        DataOperationResponse<TReturnType> PerformRemoteOperation<TDataType, TReturnType>(Guid server_event_id, TDataType data);
        List<PendingDownload> RequestSynchronization(Guid server_id, int rule_id, DateTime last_sync_time, bool latest_version_only);
        void Close();
        bool CleanUnusedChange(long store_id, EntityID file_change);
        Guid GetServerGUID(int id);
        string GetFRSRequestKey(Guid transfer_id);
        /// <summary>
        /// Both FRS request key calls are keyed by transfer_id: one returns a key string, the other
        /// returns whether a supplied key is valid.
        /// </summary>
        bool ValidateFRSRequestKey(Guid transfer_id, string request_key);
        List<FileServerSyncRule> GetFileServerSyncRules(Guid guid);
        void AddWatchFiles(Guid server_id, EntityID id, List<WatchFile> files_to_add);
        List<WatchFolder> RetrieveWatchFolders(Guid guid);
        void CompleteDocumentOperation(Guid op_id);
        void CancelJob(Guid job_id);
        void CancelJob(Guid job_id, string cancel_message);
        /// <summary>
        /// The stream's length comes back through the out parameter rather than from the stream
        /// itself.
        /// </summary>
        Stream GetClientUpgradeStream(Product p, out long length);
        IPEndPoint GetFRSRequestSocketAddress(Socket client);
        void SayHello(Guid server_id);
        int GetFileStoreForFileChange(EntityID file_change_id, Guid file_server_id, IDatabase db);
    }

    /// <summary>
    /// Five command codes; four share names with members above (RetrieveServerGraph, DeliverData,
    /// DeliverFileData, and RemoteOperation for PerformRemoteOperation), while Authenticate matches
    /// none.
    /// </summary>
    public enum RemoteMasterInterfaceCommand
    {
        Authenticate,
        RetrieveServerGraph,
        DeliverData,
        RemoteOperation,
        DeliverFileData,
    }
}
