/*
 * Declares what a file server exposes: queuing, cancelling, post-processing and completing jobs by
 * Guid; reading and writing server and per-store settings as string dictionaries; taking sync
 * rules, watch folders and the server graph; forcing synchronization, optionally from a given
 * time; and reporting statistics, queue contents and a version.
 */
using Contracts.Data;
using Contracts.ServerGraph;
using System;
using System.Collections.Generic;

namespace SynergyFileServerContracts
{
    public interface IFileServerInterface
    {
        void QueueJob(Job job, TimeSpan? timeout = null);
        void CancelJob(Guid guid);
        Guid GetServerGUID();
        void PostProcessJob(Guid job_id, List<PostJobOperation> post_operations);
        void CompleteJob(Guid job_id, bool show_logging);
        /// <summary>
        /// A store is addressed by the pair of FileStoreType and store_id here, in SetStoreSettings
        /// and in CreateFileStore.
        /// </summary>
        Dictionary<string, string> GetStoreSettings(FileStoreType type, long store_id);
        void SetFileSyncRules(List<FileServerSyncRule> rules);
        void UpdateServerGraph(ServerGraphData g);
        void SetStoreSettings(FileStoreType type, long store_id, Dictionary<string, string> settings);
        void CreateFileStore(FileStoreType type, long store_id, Dictionary<string, string> settings);
        void ForceSynchronization(bool all_file_versions);
        void ForceSynchronization(bool all_file_versions, DateTime from_when);
        void UpdateWatchFolders(List<WatchFolder> server_folder);
        FileServerStatistics GetStatistics();
        List<FileServerQueue> GetFileServerQueue();
        void SetServerSettings(Dictionary<string, string> settings);
        Dictionary<string, string> GetServerSettings();

        int GetVersion();
    }
}
