/*
 * Tracks one file upload: its ids, version, name, type, references, delay flags and client
 * transfer id are data members and serialize, while the stream, temp storage path, bytes-read
 * count, status flags, last update time, store type and document manager are left out.
 */
using Contracts;
using Contracts.Data;
using Contracts.DocManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace SynergyFileServerContracts
{
    [DataContract]
    public class PendingUpload : PendingTransfer
    {
        [DataMember]
        public Guid transfer_guid;
        [DataMember]
        public EntityID file_change_id;
        [DataMember]
        public EntityID file_id;
        [DataMember]
        public int version;
        [DataMember]
        public string file_name;
        [DataMember]
        public string file_type;
        public Stream stream;
        public string temp_storage;
        [DataMember]
        public Dictionary<string, ReferenceChangeData> file_references;
        public long total_read;
        [DataMember]
        public bool delay_preview;
        [DataMember]
        public bool delay_content_indexing;
        /// <summary>
        /// volatile makes a write from one thread visible to reads on other threads without
        /// locking.
        /// </summary>
        public volatile bool uploaded;
        public volatile bool analysed;
        public DateTime last_update_time = DateTime.MinValue;
        public FileStoreType file_store_type;
        public IDocManager doc_mgr;
        [DataMember]
        public long client_transfer_id;
    }
}
