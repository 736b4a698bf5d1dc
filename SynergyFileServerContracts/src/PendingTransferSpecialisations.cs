using System;
using System.Collections.Generic;
using System.Reflection;
using Contracts.CAD;
using Contracts.Data;
using System.Runtime.Serialization;

namespace SynergyFileServerContracts
{
    /// <summary>
    /// A pre-commit job is an internal operation that does not need to be initiated by the client.
    /// </summary>
    [DataContract]
    public class PreCommitOp
    {
    }

    /// <summary>
    /// Describes a pending job to perform for the post wizard
    /// </summary>
    [DataContract]
    [KnownType(typeof(TDProjectAnalysis))]
    [KnownType(typeof(PreCommit))]
    public class PostJobOperation
    {
    }

    /// <summary>
    /// The pre-commit post job operation
    /// </summary>
    [DataContract]
    public class PreCommit : PostJobOperation
    {
    }

    /// <summary>
    /// The TD Project Analysis post job operation
    /// </summary>
    [DataContract]
    public class TDProjectAnalysis : PostJobOperation
    {
        /// <summary>
        /// If a project document was specified this is the ID of the existing document.
        /// If not specified this is the ID of the document that was created - which will need to be indexed after analysis.
        /// </summary>
        [DataMember]
        public EntityID td_project_id;

        /// <summary>
        /// The GUID of the project file transfer.
        /// Note this can be different from the GUID for the download_file_id and download_cad_id PendingTransfer IDs.
        /// </summary>
        [DataMember]
        public Guid project_file_transfer_id;

        /// <summary>
        /// If we used an existing project
        /// </summary>
        [DataMember]
        public bool existing_project;

        /// <summary>
        /// The GUIDs of all of the master share droplists created by analysis
        /// </summary>
        [DataMember]
        public HashSet<Guid> master_shares = new HashSet<Guid>();

        /// <summary>
        /// The GUID of the derived master share (which corresponds to the project with the project file path removed for ease
        /// of importing).
        /// </summary>
        [DataMember]
        public Guid master_share_subscription = Guid.Empty;

        /// <summary>
        /// The list of views created - mapping GUID for master share transfer to target Synergy path
        /// </summary>
        [DataMember]
        public Dictionary<Guid, string> view_files = new Dictionary<Guid, string>();
    }

    /// <summary>
    /// Contains information about an element in the project started by TDStart
    /// </summary>
    [DataContract]
    public class TDElementInfo
    {
        /// <summary>
        /// The ID
        /// </summary>
        [DataMember]
        public int id;

        /// <summary>
        /// The name (of the component within the element)
        /// </summary>
        [DataMember]
        public string name;

        /// <summary>
        /// The type
        /// </summary>
        [DataMember]
        public string type;

        /// <summary>
        /// The disk name
        /// </summary>
        [DataMember]
        public string disk_name;

        /// <summary>
        /// The share name
        /// </summary>
        [DataMember]
        public string share_name;

        /// <summary>
        /// The group
        /// </summary>
        [DataMember]
        public string group_name;

        /// <summary>
        /// Shared data
        /// </summary>
        [DataMember]
        public bool is_shared;

        /// <summary>
        /// Header data - opaque
        /// </summary>
        [DataMember]
        public byte[] header_info;

        /// <summary>
        /// Return the disk name, or the name if it is not set (Only used when files are picked up from the watch folder)
        /// </summary>
        public string DiskName
        {
            get
            {
                // A whitespace-only disk_name counts as unset. For example, disk_name "  " with
                // name "Gear" returns "Gear".
                if(!String.IsNullOrWhiteSpace(disk_name))
                {
                    return disk_name;
                }
                // If disk_name is blank, name is returned as is, which may itself be null.
                return name;
            }
        }
    }

    /// <summary>
    /// Contains the TDElements returned from TDStart, by element type
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TDElements : Dictionary<TDElementType, List<TDElementInfo>>
    {
        /// <summary>
        /// Create an empty TDElements
        /// </summary>
        public TDElements()
        {

        }

        /// <summary>
        /// Create a TDElements from raw data
        /// </summary>
        /// <param name="data">The elements by type</param>
        public TDElements(Dictionary<TDElementType, List<TDElementInfo>> data)
            : base(data)
        {
        }

        /// <summary>
        /// Get the list of elements of a specified type
        /// </summary>
        /// <param name="type">The type</param>
        /// <returns>The list of elements</returns>
        public List<TDElementInfo> GetElements(TDElementType type)
        {
            // The indexer throws KeyNotFoundException when no list exists for the type; it never
            // returns an empty list. The returned list is the stored instance, so changes to it
            // change this dictionary.
            return this[type];
        }

        /// <summary>
        /// Find an element with the ID
        /// </summary>
        /// <param name="id">The element ID</param>
        /// <returns>Never returns - IDs are no longer tracked</returns>
        public TDElementInfo FindID(int id)
        {
            // This always throws, whatever the ID, so no caller can get an element from it.
            throw new NotImplementedException("Obsolete as these IDs are no longer tracked in Synergy");
        }
    }
}
