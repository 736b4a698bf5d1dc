/*
 * Defines the data-contract types exchanged between server and clients: an entity key compared by
 * value, the attribute records, and the enums for logging, compression, transfer and document
 * kinds. The binary writer and reader in Contracts.Serialization send EntityID, AttributeInfo and
 * EmbeddedFileAttribute field by field. The members these classes carry therefore fix that wire
 * layout, and a member added here is not sent until both sides handle it.
 */
using System;
using System.Runtime.Serialization;

namespace Contracts.Data
{
    /// <summary>
    /// Identifies an entity by its ID on the server whose GUID it carries. Equal when ID, sub ID
    /// and server GUID are equal.
    /// </summary>
    [DataContract]
    public class EntityID : IEquatable<EntityID>
    {
        [DataMember]
        public long ID { get; set; }
        [DataMember]
        public int SubID { get; set; }
        [DataMember]
        public Guid ServerGUID { get; set; }

        /// <summary>
        /// No parameterless constructor is declared, so every EntityID built in code supplies all
        /// three parts; the binary reader passes them in the order it read them.
        /// </summary>
        public EntityID(long id, int sub_id, Guid server_guid)
        {
            ID = id;
            SubID = sub_id;
            ServerGUID = server_guid;
        }

        /// <summary>
        /// A null other gives false. No == or != operator is overloaded, so the null test is a
        /// reference comparison and does not call back into Equals.
        /// </summary>
        public bool Equals(EntityID other)
        {
            return other != null && ID == other.ID && SubID == other.SubID && ServerGUID == other.ServerGUID;
        }

        /// <summary>
        /// Any object that is not an EntityID becomes null through as, and so compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as EntityID);

        /// <summary>
        /// Combines the three parts with XOR, so equal EntityIDs always hash alike, as Equals and
        /// hash-keyed collections require; for example ID 5 and sub ID 0 give 5 XOR the GUID's
        /// hash.
        /// </summary>
        public override int GetHashCode() => ID.GetHashCode() ^ SubID ^ ServerGUID.GetHashCode();
    }

    public enum LogLevel
    {
        Error,
        Detailed,
        DEBUG_LEVEL2,
    }

    public enum CompressionLevel
    {
        None,
        BestSpeed,
        Fast,
        Normal,
        Optimal,
        BestCompression,
        Maximum,
    }

    public enum DataTransferMode
    {
        Normal,
        Zipped,
    }

    public enum FilePreviewType
    {
        PreviewNotSupported,
    }

    public enum FileStoreType
    {
        Normal,
    }

    public enum FileType
    {
        Normal,
    }

    public enum Product
    {
        Client,
    }

    public enum DocumentType
    {
        PDF,
        Spreadheet,
        CAD,
        DigitalTerrainModel,
        WordProcessing,
    }

    /// <summary>
    /// An attribute found in or written to a document. attribute_id is null for an attribute the
    /// product does not manage.
    /// </summary>
    [DataContract]
    public class EmbeddedFileAttribute
    {
        [DataMember]
        public EntityID attribute_id;
        [DataMember]
        public string full_name;
        [DataMember]
        public string value;
        [DataMember]
        public string property;
        [DataMember]
        public string layout;
        [DataMember]
        public string block;
    }

    /// <summary>
    /// The writer sends this as a presence flag, then the EntityID with its own flag, then the
    /// name, so a null AttributeInfo is read back as null.
    /// </summary>
    [DataContract]
    public class AttributeInfo
    {
        [DataMember]
        public EntityID attribute_id;
        [DataMember]
        public string name;
    }

    [DataContract]
    public class DocumentSpecificData
    {
    }

    [DataContract]
    public class ReferenceInfo
    {
    }

    [DataContract]
    public class ReferenceChangeData
    {
    }

    [DataContract]
    public class FileTransferData
    {
    }

    [DataContract]
    public class FileServerSyncRule
    {
    }

    [DataContract]
    public class WatchFolder
    {
    }

    [DataContract]
    public class FileServerStatistics
    {
    }

    [DataContract]
    public class FileServerQueue
    {
    }
}
