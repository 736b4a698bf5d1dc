/*
 * Two data contracts: WatchFile describes one watched file, with UTC create and modify times,
 * size, index data, standard attributes and a preview type defaulting to PreviewNotSupported;
 * AddWatchFilesData batches such files with a server guid and a watch folder id, matching the
 * three arguments of IMasterServerInterface.AddWatchFiles.
 */
using Contracts.Data;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SynergyFileServerContracts
{
    [DataContract]
    public class WatchFile
    {
        [DataMember]
        public Guid guid;
        [DataMember]
        public string file_name;
        [DataMember]
        public string path;
        [DataMember]
        public DateTime file_create_time_utc;
        [DataMember]
        public DateTime file_modify_time_utc;
        [DataMember]
        public FilePreviewType preview_type = FilePreviewType.PreviewNotSupported;
        [DataMember]
        public string index_data;
        [DataMember]
        public IDictionary<string, object> standard_attributes;
        [DataMember]
        public long file_size;
    }

    [DataContract]
    public class AddWatchFilesData
    {
        [DataMember]
        public Guid server_guid { get; set; }
        [DataMember]
        public EntityID watch_folder_id;
        [DataMember]
        public List<WatchFile> watch_files;
    }
}
