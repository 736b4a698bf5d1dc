using System;
using System.Runtime.Serialization;

namespace SynergyFileServerContracts
{
    /// <summary>
    /// Base for a file being transferred to or from the server
    /// </summary>
    [DataContract]
    [KnownType(typeof(PendingDownload))]
    [KnownType(typeof(PendingZippedDownload))]
    [KnownType(typeof(PendingNormalDownload))]
    [KnownType(typeof(PendingUpload))]
    public class PendingTransfer
    {
        /// <summary>
        /// If the transfer is active
        /// </summary>
        public volatile bool active;

        /// <summary>
        /// If the transfer is completed
        /// </summary>
        public volatile bool completed;

        /// <summary>
        /// The ID of the server event handling the transfer
        /// </summary>
        [DataMember]
        public Guid server_event_id;

        /// <summary>
        /// The store ID used for the transfer
        /// </summary>
        [DataMember]
        public long store_id;

        /// <summary>
        /// Copy the base members to another transfer
        /// </summary>
        /// <param name="dl">The target transfer</param>
        protected virtual void CopyTo(PendingTransfer dl)
        {
            // Subclasses must call this and then copy their own fields. active and completed are
            // deliberately left at their defaults.
            dl.store_id = store_id;
            dl.server_event_id = server_event_id;
        }
    }
}
