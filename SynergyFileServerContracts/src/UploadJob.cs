/*
 * An upload job's data: pending uploads keyed by Guid, a transfer mode defaulting to Zipped, a
 * postpone-storage flag and a zipped data id are serialized, while temp_path is not; GetJobType
 * reports Upload.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using System;
using Contracts;

namespace SynergyFileServerContracts
{
    [DataContract]
    public class UploadJob : Job
    {
        [DataMember]
        public readonly Dictionary<Guid, PendingUpload> pending_uploads = new Dictionary<Guid, PendingUpload>();
        [DataMember]
        public Contracts.Data.DataTransferMode transfer_mode = Contracts.Data.DataTransferMode.Zipped;
        [DataMember]
        public bool postpone_storage;
        [DataMember]
        public Guid zipped_data_id;

        public string temp_path;

        public override JobType GetJobType()
        {
            return JobType.Upload;
        }
    }
}
