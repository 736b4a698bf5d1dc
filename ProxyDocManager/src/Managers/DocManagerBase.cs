/*
 * Maps every IDocManager member onto an abstract method that each document format implements, and
 * adds only disposal that runs once plus a default for OpenForDwgWithFullLoading. Subclasses
 * release their own resources in DoDispose, which only Dispose calls. The _disposed flag is the
 * only state kept at this level.
 */
using Contracts.Data;
using Contracts.DocManagement;
using Contracts.Responses;
using System;
using System.Collections.Generic;

namespace ProxyDocManager.Managers
{
    public abstract class DocManagerBase : IDocManager
    {
        /// <summary>
        /// Set before DoDispose runs, so a second Dispose returns at once even if the first
        /// DoDispose threw.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Override to free resources specific to a format; it is called only from Dispose, at most
        /// once per instance.
        /// </summary>
        protected abstract void DoDispose();

        public abstract void BeginSave();

        public abstract void CancelSave();

        public abstract bool CanCreateFileFrom();

        public abstract bool CanHandle(string file);

        public abstract bool CanProvideStandardAttributes();

        public abstract bool CanSupportManagedAttributes();

        public abstract bool CanSupportReferences();

        public abstract void CreateCSV(string new_file);

        public abstract bool CreateFile(string file, out string error_message);

        public abstract void CreateFileFrom(string target_file, EntityID original_id, out bool ref_original);

        public abstract string CreateIndexableFile();

        public abstract void CreateLINZTiffFrom(string new_file);

        public abstract void EndSave(string file);

        public abstract List<EmbeddedFileAttribute> FindAttributes();

        public abstract bool FindReferences();

        public abstract List<DocType> GetAvailableTypes(string extension);

        public abstract DocumentSpecificData GetDocumentSpecificData();

        public abstract DocumentType GetDocumentType();

        public abstract List<string> GetPlaceHolders();

        public abstract List<string> GetReferences();

        public abstract IDictionary<string, object> GetStandardAttributes();

        public abstract List<DocReference> GetUnmanagedReferences();

        public abstract void ManageReferences(Dictionary<string, EntityID> ref_updates);

        public abstract OperationResponse Open(string file_name, string file, bool read_only, bool index_only);

        public abstract bool SubstituteAttributePlaceholders(List<FilePlaceHolder> attrib_place_holders, out string err_message);

        public abstract bool SubstitutePlainTextPlaceholders(Dictionary<string, string> place_holders, out string err_message);

        public abstract void UpdateAttributes(Dictionary<string, string> name_values);

        public abstract void UpdateAttributes(List<EmbeddedFileAttribute> attribs);

        public abstract void UpdateCADBlockAttributes(List<EmbeddedFileAttribute> attribs);

        public abstract void UpdateReferencedFiles(Dictionary<string, string> resolved_refs);

        public abstract List<DocLayoutReference> GetLayouts();

        public abstract Dictionary<string, Dictionary<string, string>> GetPlotDevices();

        public abstract void CADPublish(string output_file, Dictionary<string, string> layout_names, string plot_style_directory, CADPublishSettings custom_settings);

        public abstract void MergeFiles(List<string> files, string output_file);

        public abstract void RemoveReferences(Dictionary<ReferenceType,HashSet<string>> refs_to_remove);

        /// <summary>
        /// Repeated calls do nothing, so callers may dispose from several paths without releasing
        /// resources twice.
        /// </summary>
        public void Dispose()
        {
            if (this._disposed)
                return;
            this._disposed = true;
            this.DoDispose();
        }

        /// <summary>
        /// Virtual rather than abstract, so formats that cannot be fully loaded as DWG need not
        /// override it; the default always throws NotImplementedException.
        /// </summary>
        public virtual OperationResponse OpenForDwgWithFullLoading(string file)
        {
            throw new NotImplementedException("Can't open for cad publish for this file format");
        }
    }
}
