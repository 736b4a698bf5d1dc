/*
 * Treats a sheet set (.dst) file as a document. Open only records the path and the read-only flag;
 * every later operation reopens the file through SheetSetManager and walks all its sheets with
 * EnumerateSheets, passing each sheet's layout to a callback specific to that operation. The
 * callbacks collect layout names for an index file, gather referenced drawing paths into
 * _references, list layouts, or rewrite the file names stored in layouts and then save the sheet
 * set. GetReferences and GetUnmanagedReferences read the set filled by the last FindReferences
 * call, so FindReferences must run first. Many other document operations do nothing, return fixed
 * answers, or throw NotImplementedException.
 */
using Contracts.Data;
using Contracts.DocManagement;
using Contracts.IO;
using Contracts.Responses;
using System;
using System.Collections.Generic;
using System.Text;
using Teigha.Core;
using TeighaWrapperLib;
using TeighaWrapperLib.SheetSets;

namespace ProxyDocManager.Managers
{
    public class DSTManager : DocManagerBase
    {
        /// <summary>
        /// Only Open and FindReferences take this lock; the other methods that read File or open
        /// the sheet set do not.
        /// </summary>
        private object _lock_obj = new object();

        /// <summary>
        /// Folder in which CreateIndexableFile creates its output file.
        /// </summary>
        private String _temp_path;
        private bool _read_only;
        /// <summary>
        /// Drawing file names gathered by the last FindReferences call; each call replaces it with
        /// a fresh set, and it stays empty until the first call.
        /// </summary>
        private HashSet<string> _references = new HashSet<string>();

        /// <summary>
        /// Path of the sheet set on disk, set by Open; every method that opens the sheet set
        /// database reads this path.
        /// </summary>
        public string File
        {
            get;
            private set;
        } = "";

        public DSTManager(String temp_path)
        {
            _temp_path = temp_path;
        }

        /// <summary>
        /// Nothing is held between calls, because each operation opens its own sheet set database
        /// locally.
        /// </summary>
        protected override void DoDispose()
        {
            
        }

        /// <summary>
        /// Writes each non-blank layout name, one per line in UTF-16 (Encoding.Unicode), to a new
        /// GUID-named file under the temp folder and returns its path. On any exception the partial
        /// file is deleted and null is returned instead of the exception.
        /// </summary>
        public override string CreateIndexableFile()
        {
            string file_path = Contracts.IO.Path.Combine(_temp_path, Guid.NewGuid().ToString());

            try
            {
                // A fresh GUID name means OpenOrCreate creates a new file, and FileShare.Read lets
                // other readers see it while it is being written.
                using (var fs = global::System.IO.File.Open(file_path, global::System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, global::System.IO.FileShare.Read))
                {
                    using (var writer = new global::System.IO.StreamWriter(fs, System.Text.Encoding.Unicode))
                    {
                        var sheetset = new SheetSetManager().OpenDatabase(File, false);
                        var enumerator = sheetset.GetSheetSet().GetSheetSetEnumerator();

                        Action<SheetLayout, string> layout_lambda = (layout, sheet_number) =>
                        {
                            var name = layout.GetName();
                            if (!String.IsNullOrWhiteSpace(name))
                            {
                                writer.WriteLine(name);
                            }   
                        };

                        EnumerateSheets(enumerator, layout_lambda);

                        writer.Flush();
                    }
                }

                return file_path;
            }
            catch (Exception)
            {
                // This cleanup runs only on failure, so a successful call always leaves its file
                // for the caller.
                if (Contracts.IO.File.Exists(file_path))
                {
                    Contracts.IO.File.Delete(file_path, false);
                }

                return null;
            }
        }

        /// <summary>
        /// Walks the sheet set depth-first: a subset is descended recursively with its own
        /// enumerator before the outer enumerator advances, so sheets arrive in tree order. The
        /// callback gets every sheet that is non-null and has a layout, together with its sheet
        /// number; sheets without a layout are skipped.
        /// </summary>
        private void EnumerateSheets(SheetSetEnumerator enumerator, Action<SheetLayout, string> layout_callback)
        {
            SheetComponent next_component = enumerator.Next();

            while (next_component != null)
            {
                if (next_component.IsSubSet())
                {
                    var subset = next_component.ToSubset();
                    EnumerateSheets(subset.GetEnumerator(), layout_callback);
                }
                else
                {
                    var sheet = next_component.ToSheet();

                    if (sheet != null && !sheet.IsNull())
                    {
                        var layout = sheet.GetLayout();

                        if (layout == null)
                        {
                            // The enumerator must advance before continue, otherwise the loop
                            // would see the same component again and never end.
                            next_component = enumerator.Next();
                            continue;
                        }

                        var sheet_number = sheet.GetSheetNumber();

                        layout_callback(layout, sheet_number);
                    }
                }

                // Subsets, null sheets and sheets handled by the callback all reach this line, so
                // every branch moves the enumerator on.
                next_component = enumerator.Next();
            }
        }


        /// <summary>
        /// Returns the same single .dst entry whatever extension is passed.
        /// </summary>
        public override List<DocType> GetAvailableTypes(string extension)
        {
            return new List<DocType>
            {
                new DocType(".dst", "Sheet set file")
            };
        }

        /// <summary>
        /// Replaces each layout's file name with a managed path built from the matching EntityID,
        /// leaves unmatched layouts unchanged, then saves the sheet set back to File.
        /// </summary>
        public override void ManageReferences(Dictionary<string, EntityID> ref_updates)
        {
            // The copy uses a case-insensitive comparer, so C:\Dwg\A.dwg in the sheet set matches
            // a key c:\dwg\a.DWG.
            var new_updates = new Dictionary<string, EntityID>(ref_updates, StringComparer.InvariantCultureIgnoreCase);

            var sheetset = new SheetSetManager().OpenDatabase(File, false);
            var sheetset_struct = sheetset.GetSheetSet();

            Action<SheetLayout, string> update_lambda = (layout, sheet_number) =>
            {
                var file_name = layout.GetFileName();

                var synergy_path = ConvertToSynergyPath(file_name, new_updates);
                // Null means no key matched, so the layout keeps its original file name.
                if (!String.IsNullOrWhiteSpace(synergy_path))
                {
                    layout.SetFileName(synergy_path);
                }

            };

            var enumerator = sheetset_struct.GetSheetSetEnumerator();
            EnumerateSheets(enumerator, update_lambda);

            sheetset.Save();
        }

        private PointCloudWrapper GetPointCloudWrapper(OdRxObject named_object)
        {
            return new PointCloudWrapper(OdRxObject.getCPtr(named_object).Handle);
        }

        /// <summary>
        /// Tries the path as given, then with backslashes turned to slashes, then with slashes
        /// turned to backslashes. The first key found wins and yields the scheme prefix followed by
        /// ID, an underscore and ServerGUID; if nothing matches, it returns null. For example, a
        /// layout pointing at C:/Dwg/a.dwg matches a key C:\Dwg\a.dwg through the third variant.
        /// </summary>
        private string ConvertToSynergyPath(string source_file, Dictionary<string, EntityID> new_updates)
        {
            string new_path = null;

            var file_variations = GetPossiblePaths(source_file);

            foreach (var path in file_variations)
            {
                if (new_updates.ContainsKey(path))
                {
                    var new_update = new_updates[path];

                    new_path = "Synergy12d://" + new_update.ID.ToString() + "_" + new_update.ServerGUID.ToString();

                    break;
                }
            }

            return new_path;
        }

        /// <summary>
        /// The list can hold duplicates; a path with no separators appears three times, which makes
        /// no difference to the lookup.
        /// </summary>
        private List<string> GetPossiblePaths(string path)
        {
            return new List<string>()
            {
                path, path.Replace(@"\","/"), path.Replace(@"/",@"\")
            };
        }

        /// <summary>
        /// Only stores the path and flag under the lock and reads nothing from disk, so problems
        /// with the file show up in later calls.
        /// </summary>
        public override OperationResponse Open(string file_name, string file, bool read_only, bool index_only)
        {
            lock (this._lock_obj)
            {
                try
                {
                    this.File = file;
                    this._read_only = read_only;

                    return new OperationResponse();
                }
                catch (Exception ex)
                {
                    return OperationResponse.Error(0, "Unable to open file! Error :- " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilds _references from the file name of every sheet layout and returns whether any
        /// were found; GetReferences and GetUnmanagedReferences read this set afterwards.
        /// </summary>
        public override bool FindReferences()
        {
            lock (this._lock_obj)
            {
                var backup = Environment.CurrentDirectory;

                // A new set is assigned before the database is opened, so a failure leaves the
                // references empty rather than holding the previous file's names.
                _references = new HashSet<string>();

                try
                {
                    // The working directory is changed to the sheet set's folder for the whole process
                    // while the database is opened, and is always restored in finally. Other threads
                    // see the changed directory during this time.
                    Environment.CurrentDirectory = Contracts.IO.Path.GetDirectoryName(File);

                    var sheetset = new SheetSetManager().OpenDatabase(File, false);
                    var sheetset_struct = sheetset.GetSheetSet();
                    var enumerator = sheetset_struct.GetSheetSetEnumerator();

                    Action<SheetLayout, string> collect_lambda = (layout, sheet_number) =>
                    {
                        var file_name = layout.GetFileName();

                        _references.Add(file_name);
                    };

                    EnumerateSheets(enumerator, collect_lambda);
                    
                    return _references.Count > 0;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    Environment.CurrentDirectory = backup;
                }
            }
        }

        /// <summary>
        /// No separate save step is needed, because ManageReferences and UpdateReferencedFiles save
        /// the sheet set themselves.
        /// </summary>
        public override void BeginSave()
        {
        }

        public override void EndSave(string file)
        {
        }

        public override bool CreateFile(string file, out string error_message)
        {
            error_message = "This file type does not support automatic document creation!";
            return false;
        }

        /// <summary>
        /// Copies the sheet set file as it is, overwriting target_file, and always reports
        /// ref_original as false.
        /// </summary>
        public override void CreateFileFrom(string target_file, EntityID original_id, out bool ref_original)
        {
            ref_original = false;
            Contracts.IO.File.Copy(File, target_file, true);
        }

        public override void CreateLINZTiffFrom(string new_file)
        {
        }

        public override void CreateCSV(string new_file)
        {
            throw new NotImplementedException("Can't convert to CSV for this file format");
        }

        public override void CADPublish(string output_file, Dictionary<string, string> layout_names, string plot_style_directory, CADPublishSettings custom_settings)
        {
            throw new NotImplementedException("Can't publish for this file format");
        }

        public override void MergeFiles(List<string> files, string output_file)
        {
            throw new NotImplementedException("Can't merge files for this file format");
        }

        public override void CancelSave()
        {
        }

        /// <summary>
        /// Swaps each layout file name that matches a key (ignoring case) for the mapped value and
        /// saves. Unlike ManageReferences, separators are not normalised, so keys must use the same
        /// slashes as the stored path.
        /// </summary>
        public override void UpdateReferencedFiles(Dictionary<string, string> resolved_refs)
        {
            var new_refs = new Dictionary<string, string>(resolved_refs, StringComparer.InvariantCultureIgnoreCase);

            var sheetset = new SheetSetManager().OpenDatabase(File, false);
            var enumerator = sheetset.GetSheetSet().GetSheetSetEnumerator();

            Action<SheetLayout, string> update_lambda = (layout, sheet_number) =>
            {
                var file_name = layout.GetFileName();

                if (new_refs.ContainsKey(file_name))
                {
                    layout.SetFileName(new_refs[file_name]);
                }
            };

            EnumerateSheets(enumerator, update_lambda);

            sheetset.Save();
        }

        public override bool CanHandle(string file)
        {
            return true;
        }

        public override List<EmbeddedFileAttribute> FindAttributes()
        {
            return new List<EmbeddedFileAttribute>();
        }

        public override DocumentType GetDocumentType()
        {
            return Contracts.Data.DocumentType.DigitalTerrainModel;
        }

        public override List<string> GetPlaceHolders()
        {
            return new List<string>();
        }

        /// <summary>
        /// Returns a copy, so callers can change the list without touching _references; the result
        /// is empty until FindReferences has run.
        /// </summary>
        public override List<string> GetReferences()
        {
            return new List<string>(_references);
        }

        public override IDictionary<string, object> GetStandardAttributes()
        {
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Builds one entry per sheet that has a layout, holding the file name, layout name and
        /// sheet number in tree order; the sheet set is only read, never saved.
        /// </summary>
        public override List<DocLayoutReference> GetLayouts()
        {
            var layouts = new List<DocLayoutReference>();

            var sheetset = new SheetSetManager().OpenDatabase(File, false);
            var sheetset_struct = sheetset.GetSheetSet();

            Action<SheetLayout, string> find_lambda = (layout, sheet_number) =>
            {
                var file_name = layout.GetFileName();
                var name = layout.GetName();
                layouts.Add(new DocLayoutReference(file_name, name, sheet_number));
            };

            var enumerator = sheetset_struct.GetSheetSetEnumerator();
            EnumerateSheets(enumerator,  find_lambda);

            return layouts;
        }

        public override Dictionary<string, Dictionary<string, string>> GetPlotDevices()
        {
            throw new NotImplementedException("Can't plot devices for this file format");
        }

        /// <summary>
        /// Keeps the references from the last FindReferences that do not start with the managed
        /// scheme prefix (compared ignoring case). A plain C:\Dwg\a.dwg is kept, while a path
        /// already rewritten by ManageReferences is dropped.
        /// </summary>
        public override List<DocReference> GetUnmanagedReferences()
        {
            var refs = GetReferences();

            var unmanaged_refs = new List<DocReference>();

            foreach (var ref_str in refs)
            {
                if (!ref_str.StartsWith("Synergy12d://", StringComparison.CurrentCultureIgnoreCase))
                {
                    unmanaged_refs.Add(new DocReference(ref_str, ReferenceMode.ExternalReference));
                }
            }

            return unmanaged_refs;
        }

        /// <summary>
        /// Sheet sets have no placeholders to fill, so both substitution methods report success
        /// with an empty message.
        /// </summary>
        public override bool SubstituteAttributePlaceholders(List<FilePlaceHolder> attrib_place_holders, out string err_message)
        {
            err_message = "";
            return true;
        }

        public override bool SubstitutePlainTextPlaceholders(Dictionary<string, string> place_holders, out string err_message)
        {
            err_message = "";
            return true;
        }

        public override void UpdateAttributes(List<EmbeddedFileAttribute> attribs)
        {
        }

        public override void UpdateAttributes(Dictionary<string, string> attribs)
        {
        }

        public override void UpdateCADBlockAttributes(List<EmbeddedFileAttribute> attribs)
        {
            throw new NotImplementedException("Can't update CAD Block Attributes, wrong file format");
        }

        public override void RemoveReferences(Dictionary<ReferenceType, HashSet<string>> refs_to_remove)
        {
            throw new NotImplementedException("Can't remove references, wrong file format");
        }

        public override DocumentSpecificData GetDocumentSpecificData()
        {
            return null;
        }

        public override bool CanSupportReferences()
        {
            return true;
        }

        public override bool CanCreateFileFrom()
        {
            return true;
        }

        public override bool CanSupportManagedAttributes()
        {
            return true;
        }

        public override bool CanProvideStandardAttributes()
        {
            return false;
        }
    }
}
