/*
 * Carries the results of processing one uploaded file, with its size, owning server and store, and
 * delay flags, and writes or reads it as XML through a DataContractSerializer.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System;
using Contracts;
using Contracts.Data;
using Contracts.DocManagement;

namespace SynergyFileServerContracts
{
    [DataContract]
    public class UploadedFileData
    {
        /// <summary>
        /// index_file has no DataMember, so Serialize does not write it and it comes back null
        /// after Deserialize.
        /// </summary>
        public string index_file;
        [DataMember]
        public List<EmbeddedFileAttribute> used_attributes;
        [DataMember]
        public DocumentType doc_type;
        [DataMember]
        public bool has_doc_type;
        [DataMember]
        public FilePreviewType preview_type;
        [DataMember]
        public bool has_preview_type;
        [DataMember]
        public long file_size;
        [DataMember]
        public Guid file_server_id;
        [DataMember]
        public long file_store_id;
        [DataMember]
        public bool do_store;
        [DataMember]
        public DocumentSpecificData document_specific_data;
        [DataMember]
        public bool delay_preview;
        [DataMember]
        public bool delay_content_indexing;

        public void Serialize(Stream stream)
        {
            // Deserialize must build its serializer with the same settings: no extra known types,
            // an unlimited object graph, no reference preservation, and CustomDataContractResolver
            // for resolving types.
            DataContractSerializer dcsSer = new DataContractSerializer(typeof(UploadedFileData), new List<Type>(), int.MaxValue, false, false, null, new CustomDataContractResolver());
            dcsSer.WriteObject(stream, this);
        }

        public static UploadedFileData Deserialize(Stream stream)
        {
            return (UploadedFileData)(new DataContractSerializer(typeof(UploadedFileData), new List<Type>(), int.MaxValue, false, false, null, new CustomDataContractResolver()).ReadObject(stream));
        }
    }
}
