using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Contracts;
using Contracts.Data;

namespace SynergyFileServerContracts
{
    /// <summary>
    /// Defines the job to persist and manage a pending download
    /// </summary>
    [DataContract]
    public class DownloadJob : Job
    {
        /// <summary>
        /// The list of pending file operations, by transfer GUID
        /// </summary>
        [DataMember]
        public Dictionary<Guid, PendingDownload> pending_downloads;

        /// <summary>
        /// Accessor for the job type of the job.
        /// </summary>
        public override JobType GetJobType()
        {
            return JobType.Download;
        }
    }

    /// <summary>
    /// Represents a file or files being downloaded
    /// </summary>
    [DataContract]
    public abstract class PendingDownload : PendingTransfer
    {
        /// <summary>
        /// File transfer data - contains the store ID to be used for the download - should be a TMP store
        /// </summary>
        [DataMember]
        public FileTransferData file_transfer_data;

        /// <summary>
        /// The server names and Guids for all other file servers that are known to serve the data.
        /// </summary>
        [DataMember]
        public HashSet<Guid> known_servers;

        /// <summary>
        /// Copy the pending download
        /// </summary>
        /// <returns>A new pending download object</returns>
        public abstract PendingDownload Copy();
    }

    /// <summary>
    /// Represents a single file being downloaded
    /// </summary>
    [DataContract]
    public class PendingNormalDownload : PendingDownload
    {
        /// <summary>
        /// Copy the pending download
        /// </summary>
        /// <returns>A new pending download object</returns>
        public override PendingDownload Copy()
        {
            // active and completed are not copied, so the copy starts inactive and not completed.
            var dl = new PendingNormalDownload();

            // Copy base members
            CopyTo(dl);

            // file_transfer_data and known_servers are shared with the original, not cloned.
            // Changing the set through either object affects both.
            dl.file_transfer_data = file_transfer_data;
            dl.known_servers = known_servers;

            return dl;
        }
    }

    /// <summary>
    /// Represents a file set being downloaded which will be zipped to a temporary location on acquisition
    /// </summary>
    [DataContract]
    public class PendingZippedDownload : PendingDownload
    {
        /// <summary>
        /// The ID of all of the sub downloads / files that should be zipped when all downloaded
        /// </summary>
        [DataMember]
        public Dictionary<Guid, PendingDownload> pending_contents;

        /// <summary>
        /// The compression level to use for the zip file.
        /// </summary>
        [DataMember]
        public CompressionLevel compression_level = CompressionLevel.Optimal;

        /// <summary>
        /// Copy the pending download
        /// </summary>
        /// <returns>A new pending download object</returns>
        public override PendingDownload Copy()
        {
            var dl = new PendingZippedDownload();

            // Copy base members
            CopyTo(dl);

            dl.file_transfer_data = file_transfer_data;
            dl.known_servers = known_servers;
            // pending_contents gets a new dictionary, so adding or removing entries in the copy
            // leaves the original untouched. pending_contents must not be null, or the loop
            // throws.
            dl.pending_contents = new Dictionary<Guid, PendingDownload>();
            dl.compression_level = compression_level;
            foreach (KeyValuePair<Guid, PendingDownload> kvp in pending_contents)
            {
                // Each child is copied through its own Copy, so nested zipped downloads are copied
                // recursively to any depth.
                dl.pending_contents[kvp.Key] = kvp.Value.Copy();
            }

            return dl;
        }
    }
}
