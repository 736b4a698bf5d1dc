using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Contracts;
using Contracts.CAD;
using Contracts.Data;
using Contracts.ServiceContracts;

namespace SynergyFileServerContracts
{
    /// <summary>
    /// Base for all file operations
    /// </summary>
    [DataContract]
    [KnownType(typeof(UpdateDocumentAttributes))]
    [KnownType(typeof(IndexDocument))]
    [KnownType(typeof(PurgeFileChange))]
    [KnownType(typeof(DuplicateFile))]
    [KnownType(typeof(PurgeFile))]
    [KnownType(typeof(AddWatchFile))]
    [KnownType(typeof(FinaliseAddWatchFile))]
    [KnownType(typeof(GeneratePreviewFile))]
    [KnownType(typeof(UpdateCADBlockAttributes))]
    [KnownType(typeof(MasterShareRemap))]
    [KnownType(typeof(ChangeWatchFile))]
    [KnownType(typeof(FinaliseWatchFolder))]
    [KnownType(typeof(ManageReferences))]
    public abstract class FileOperation
    {
        /// <summary>No timeout for the operation</summary>
        public const int NO_DOC_OP_TIMEOUT = 0;

        /// <summary>
        /// ID used to group a group of operations
        /// </summary>
        [DataMember]
        public readonly Guid operation_id = Guid.NewGuid();

        /// <summary>
        /// A file change ID to reserve ready for this operation.
        /// This is NOT returned by ReserveChangeID, use GetJobComplete to find the reservation
        /// </summary>
        [DataMember]
        public EntityID file_change_id;

        /// <summary>
        /// The ID of the existing file
        /// </summary>
        [DataMember]
        public EntityID file_id;

        /// <summary>
        /// The original file name
        /// </summary>
        [DataMember]
        public string file_name;

        /// <summary>
        /// New file store ID - only used for some operations including reversion
        /// </summary>
        [DataMember]
        public long file_store_id;

        /// <summary>
        /// The folder the file is located in on the server
        /// </summary>
        [DataMember]
        public EntityID folder_id;

        /// <summary>
        /// The latest file change ID for the exiting file.
        /// </summary>
        [DataMember]
        public EntityID last_stored_change_id;

        /// <summary>
        /// The timeout is AS WELL AS the previews/content extracted flags being set on DuplicateFile
        /// The rational for the two is that DuplicateFile will normally be very fast, but creating
        /// extremely large zip files can take a significant amount of time.
        /// We can either set this timeout to the max time of extracting content and previews, or change the
        /// interface to notify us in the middle of the duplicate that content/previews are done.
        /// The first option is probably nicer, but it means we can report a file failed when only the
        /// content extraction failed.
        /// </summary>
        [DataMember]
        public int optional_timeout_minutes;

        /// <summary>
        /// The ID of the server event handling the file operation
        /// </summary>
        [DataMember]
        public Guid server_event_id;

        /// <summary>
        /// A Synergy job ID for the file - this is returned in the pulse
        /// </summary>
        [DataMember]
        public EntityID synergy_job_id;
    }

    /// <summary>
    /// File operation to update the attributes of an existing document
    /// </summary>
    [DataContract]
    public class UpdateDocumentAttributes : FileOperation
    {
        /// <summary>
        /// List of attributes
        /// </summary>
        [DataMember]
        public List<AttributeInfo> attributes;

        /// <summary>
        /// Archived document attribute usage
        /// </summary>
        [DataMember]
        public List<EntityID> attribute_use;

        /// <summary>
        /// List of CAD block attributes
        /// </summary>
        [DataMember]
        public List<CADLayoutInfo> cad_layouts;
    }

    /// <summary>
    /// File operation to index a document
    /// </summary>
    [DataContract]
    public class IndexDocument : FileOperation
    {
        /// <summary>
        /// If only the headers should be indexed (meta data)
        /// </summary>
        [DataMember]
        public bool headers_only;
    }

    /// <summary>
    /// File operation to generate a preview for the file
    /// </summary>
    [DataContract]
    public class GeneratePreviewFile : FileOperation
    {
    }

    /// <summary>
    /// File operation to purge a file using the current state in Synergy
    /// </summary>
    [DataContract]
    public class PurgeFileChange : FileOperation
    {
    }

    /// <summary>
    /// File operation to purge all changes to a file using the current state in Synergy
    /// </summary>
    [DataContract]
    public class PurgeFile : FileOperation
    {
    }

    /// <summary>
    /// Extra data returned to the client after an UpdateDocumentAttributes request in injest.
    /// </summary>
    [DataContract]
    public class UpdateDocumentInfo
    {
        /// <summary>
        /// The ID of the change
        /// </summary>
        [DataMember]
        public EntityID change_id;

        /// <summary>
        /// List of references to other documents
        /// </summary>
        [DataMember]
        public List<ReferenceInfo> references;

        /// <summary>
        /// If non zero this is the size in bytes of the new change
        /// </summary>
        [DataMember]
        public long size;
    }

    /// <summary>
    /// File operation to remap a master share / revert to an existing version.
    /// </summary>
    [DataContract]
    public class MasterShareRemap : FileOperation
    {
        /// <summary>
        /// The attributes for the file after the remap / revert
        /// </summary>
        [DataMember]
        public List<AttributeInfo> attributes;

        /// <summary>
        /// The attributes for the new change
        /// </summary>
        [DataMember]
        public List<AttributeInfo> change_attributes;

        /// <summary>
        /// If the database content indexing should be delayed
        /// </summary>
        [DataMember]
        public bool delay_content_indexing;

        /// <summary>
        /// If the previews should be generated later
        /// </summary>
        [DataMember]
        public bool delay_previews;

        /// <summary>
        /// File type
        /// </summary>
        [DataMember]
        public FileType file_type;

        /// <summary>
        /// The new data file change ID to store
        /// </summary>
        [DataMember]
        public EntityID new_change_id;

        /// <summary>
        /// The remap dictionary - this is a dictionary of existing change_ids and the corresponding file / folder file_id that they are remapped to.
        /// An empty id ("0") indicates that the reference was not remapped and therefore references an external file (not on this Synergy).
        /// </summary>
        [DataMember]
        public Dictionary<string, string> remaps;

        /// <summary>
        /// The store ID to use - this is ignored if the do_store is false
        /// </summary>
        [DataMember]
        public int store_id;

        /// <summary>
        /// If we should store the file on disk - or use an existing store_id.
        /// </summary>
        [DataMember]
        public bool do_store = true;

        /// <summary>
        /// New document version
        /// </summary>
        [DataMember]
        public int version;
    }

    /// <summary>
    /// File operation to change the references of a file.
    /// </summary>
    [DataContract]
    public class ManageReferences : FileOperation
    {
        /// <summary>
        /// The new set of attributes for the file
        /// </summary>
        [DataMember]
        public List<AttributeInfo> attributes;

        /// <summary>
        /// The attributes for the new change
        /// </summary>
        [DataMember]
        public List<AttributeInfo> change_attributes;

        /// <summary>
        /// If the database content indexing should be delayed
        /// </summary>
        [DataMember]
        public bool delay_content_indexing;

        /// <summary>
        /// If the previews should be generated later
        /// </summary>
        [DataMember]
        public bool delay_previews;

        /// <summary>
        /// File type
        /// </summary>
        [DataMember]
        public FileType file_type;

        /// <summary>
        /// The new change ID to store - this will become the current change
        /// </summary>
        [DataMember]
        public EntityID new_change_id;

        /// <summary>
        /// The new set of references for the file.
        /// This is a dictionary of source_reference_id to a reference change data (containing the change for the reference).
        /// A change action of 'None' means that the source reference has not changed.
        /// A change action of 'Add' means that the source reference is being added (it should not already exist).
        /// A change action of 'Change' means that the target document for the reference is being changed.
        /// A change action of 'Remove' means that the source reference for the target should be removed.
        /// </summary>
        [DataMember]
        public Dictionary<string, ReferenceChangeData> references;

        /// <summary>
        /// The store ID to use - this is ignored if the do_store is false
        /// </summary>
        [DataMember]
        public int store_id;

        /// <summary>
        /// If we should store the file on disk - or use an existing store_id.
        /// </summary>
        [DataMember]
        public bool do_store = true;

        /// <summary>
        /// New document version
        /// </summary>
        [DataMember]
        public int version;
    }

    /// <summary>
    /// File operation to duplicate or branch an existing file.
    /// </summary>
    [DataContract]
    public class DuplicateFile : FileOperation
    {
        /// <summary>
        /// The attributes for the new file
        /// </summary>
        [DataMember]
        public List<AttributeInfo> attributes;

        /// <summary>
        /// The attributes for the new change
        /// </summary>
        [DataMember]
        public List<AttributeInfo> change_attributes;

        /// <summary>
        /// If the database content indexing should be delayed
        /// </summary>
        [DataMember]
        public bool delayed_index;

        /// <summary>
        /// If the previews should be generated later
        /// </summary>
        [DataMember]
        public bool delayed_preview;

        /// <summary>
        /// File type
        /// </summary>
        [DataMember]
        public FileType file_type;

        /// <summary>
        /// The new file change ID to store
        /// </summary>
        [DataMember]
        public EntityID new_change_id;

        /// <summary>
        /// The new file store ID to use - this is ignored if the do_store is false
        /// </summary>
        [DataMember]
        public long new_store_id;

        /// <summary>
        /// If specified this is the size of the new change - if zero or not supplied we use the original store size.
        /// </summary>
        [DataMember]
        public long size;

        /// <summary>
        /// If we should store the file on disk - or use an existing store_id.
        /// </summary>
        [DataMember]
        public bool do_store = true;

        /// <summary>
        /// The version for the new file - or zero if not set
        /// </summary>
        [DataMember]
        public int version;
    }

    #region Watch Folders

    /// <summary>
    /// File operation to add a file to a master share.
    /// This takes an existing file (should be in TMP), indexes it if indexing is supplied
    /// and then emails the supplied email requests.
    /// </summary>
    [DataContract]
    public class AddWatchFile : FileOperation
    {
        /// <summary>
        /// Request identifier
        /// </summary>
        [DataMember]
        public Guid request_id;
    }

    /// <summary>
    /// File operation to add a file to a master share.
    /// This takes an existing file (should be in TMP), indexes it if indexing is supplied
    /// and then emails the supplied email requests.
    /// </summary>
    [DataContract]
    public class ChangeWatchFile : AddWatchFile
    {
        /// <summary>
        /// Store in the file history - otherwise are forcing overwrite
        /// </summary>
        [DataMember]
        public bool do_store = true;

        /// <summary>
        /// New document version
        /// </summary>
        [DataMember]
        public int version;
    }

    /// <summary>
    /// File operation to add a file to a master share.
    /// This takes an existing file (should be in TMP).
    /// It has to either delete or rename this file depending on if the file has been stored sucessfully.
    /// It then indexes the file if indexing is supplied, and then emails the supplied email requests.
    /// </summary>
    [DataContract]
    public class FinaliseAddWatchFile : FileOperation
    {
        /// <summary>
        /// If the file should be deleted after storage for other reasons - e.g. unsupported file type.
        /// If the file_store_id is not set and delete_file id false, the file will be moved to FIL and persisted with latest_change_id.
        /// If the file_store_id is set, the supplied file is deleted.
        /// </summary>
        [DataMember]
        public bool delete_file;

        /// <summary>
        /// The original request identifiers
        /// </summary>
        [DataMember]
        public HashSet<Guid> request_ids;
    }

    /// <summary>
    /// File operation to indicate the completion of a watch folder request
    /// The WatchFolder associated with the watch_id is removed from the synergy.records file and the file is moved to the OldRequests folder. 
    /// </summary>
    [DataContract]
    public class FinaliseWatchFolder : FileOperation
    {
        /// <summary>
        /// The unique ID of the request as found in TDWatchRequests.xml
        /// </summary>
        [DataMember]
        public EntityID watch_id;
    }

    #endregion

    /// <summary>
    /// File operation to update the block attributes of an existing document
    /// </summary>
    [DataContract]
    public class UpdateCADBlockAttributes : FileOperation
    {
        /// <summary>
        /// The attributes to apply. Note this only affects the target block
        /// </summary>
        [DataMember]       
        public List<CADField> cad_fields;

        /// <summary>
        /// The version to create, 0 if not versioning
        /// </summary>
        [DataMember]
        public int version { get; set; }
    }
}
