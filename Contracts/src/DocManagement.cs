using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Contracts.Responses;

namespace Contracts.Data
{
    public class DocType
    {
        public string extension;
        public string description;

        public DocType(string extension, string description)
        {
            this.extension = extension;
            this.description = description;
        }
    }

    public enum ReferenceMode
    {
        File,
        ExternalReference,
        Overlay,
        Attach,
    }

    public enum ReferenceType
    {
        Images,
    }

    /// <summary>
    /// A file a document refers to, and how. Equal when path and mode are equal.
    /// </summary>
    public class DocReference : IEquatable<DocReference>
    {
        public string file_path;
        public ReferenceMode mode;

        public DocReference(string file_path, ReferenceMode mode)
        {
            this.file_path = file_path;
            this.mode = mode;
        }

        public bool Equals(DocReference other) => other != null && file_path == other.file_path && mode == other.mode;

        public override bool Equals(object obj) => Equals(obj as DocReference);

        public override int GetHashCode() => (file_path ?? "").GetHashCode() ^ (int)mode;
    }

    /// <summary>
    /// A layout of a drawing: the drawing file, the layout's name and its sheet number.
    /// </summary>
    public class DocLayoutReference
    {
        public string file;
        public string name;
        public string sheet_number;

        public DocLayoutReference(string file, string name, string sheet_number)
        {
            this.file = file;
            this.name = name;
            this.sheet_number = sheet_number;
        }
    }

    /// <summary>
    /// A [Name] placeholder in a document, the value to put in its place and the attribute it
    /// stands for.
    /// </summary>
    public class FilePlaceHolder
    {
        public string Name;
        public string value;
        public AttributeInfo attribute;
    }
}

namespace Contracts.Responses
{
    public class OperationResponse
    {
        public bool Ok { get; private set; } = true;
        public int Code { get; private set; }
        public string Message { get; private set; }

        public static OperationResponse Error(int code, string message)
        {
            return new OperationResponse { Ok = false, Code = code, Message = message };
        }
    }
}

namespace Contracts
{
    public static class General
    {
        /// <summary>
        /// Turns a link target written as an encoded path ("file:///C:/a%20b.xlsx" or "a%20b.xlsx")
        /// back into the plain file name it was made from.
        /// </summary>
        public static string UrlDecodeSynergyPath(string target)
        {
            if (target == null)
            {
                return null;
            }
            if (target.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                target = target.Substring("file:///".Length);
            }
            target = System.Web.HttpUtility.HtmlDecode(Uri.UnescapeDataString(target));
            // A drive path had its backslashes turned into slashes.
            if (Regex.IsMatch(target, "^[A-Za-z]:/"))
            {
                target = target.Replace("/", "\\");
            }
            return target;
        }
    }
}

namespace Contracts.DocManagement
{
    using Contracts.Data;

    /// <summary>
    /// A manager for one document format: the proxy opens one document with it and runs the
    /// caller's commands against it.
    /// </summary>
    public interface IDocManager : IDisposable
    {
        void BeginSave();
        void CancelSave();
        bool CanCreateFileFrom();
        bool CanHandle(string file);
        bool CanProvideStandardAttributes();
        bool CanSupportManagedAttributes();
        bool CanSupportReferences();
        void CreateCSV(string new_file);
        bool CreateFile(string file, out string error_message);
        void CreateFileFrom(string target_file, EntityID original_id, out bool ref_original);
        string CreateIndexableFile();
        void CreateLINZTiffFrom(string new_file);
        void EndSave(string file);
        List<EmbeddedFileAttribute> FindAttributes();
        bool FindReferences();
        List<DocType> GetAvailableTypes(string extension);
        DocumentSpecificData GetDocumentSpecificData();
        DocumentType GetDocumentType();
        List<string> GetPlaceHolders();
        List<string> GetReferences();
        IDictionary<string, object> GetStandardAttributes();
        List<DocReference> GetUnmanagedReferences();
        void ManageReferences(Dictionary<string, EntityID> ref_updates);
        OperationResponse Open(string file_name, string file, bool read_only, bool index_only);
        OperationResponse OpenForDwgWithFullLoading(string file);
        bool SubstituteAttributePlaceholders(List<FilePlaceHolder> attrib_place_holders, out string err_message);
        bool SubstitutePlainTextPlaceholders(Dictionary<string, string> place_holders, out string err_message);
        void UpdateAttributes(Dictionary<string, string> name_values);
        void UpdateAttributes(List<EmbeddedFileAttribute> attribs);
        void UpdateCADBlockAttributes(List<EmbeddedFileAttribute> attribs);
        void UpdateReferencedFiles(Dictionary<string, string> resolved_refs);
        List<DocLayoutReference> GetLayouts();
        Dictionary<string, Dictionary<string, string>> GetPlotDevices();
        void CADPublish(string output_file, Dictionary<string, string> layout_names, string plot_style_directory, CADPublishSettings custom_settings);
        void MergeFiles(List<string> files, string output_file);
        void RemoveReferences(Dictionary<ReferenceType, HashSet<string>> refs_to_remove);
    }
}
