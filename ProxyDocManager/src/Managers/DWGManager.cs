/*
 * Wraps a Teigha DWG database so the document manager can open one drawing per instance, list and
 * rewrite its external references, read and update embedded attributes and fields, dump its text
 * for indexing, and publish a layout to PDF. Library setup is static and shared by all instances.
 * Initialise starts the memory manager and services once, and most work needs a database opened
 * first by OpenDWGDatabase. Reference rewriting walks the xref graph and then the named-object
 * dictionaries through GetDictDefinitions. Saving follows BeginSave, then edits, then either
 * EndSave or CancelSave, and many instance methods hold _lock_obj while they work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Contracts;
using Contracts.Data;
using Contracts.DocManagement;
using Contracts.IO;
using Contracts.Responses;
using Teigha.Core;
using Teigha.TD;
using TeighaWrapperLib;
using DWGMM = Teigha.Core.MemoryManager;
using DWGTransaction = Teigha.Core.MemoryTransaction;

namespace ProxyDocManager.Managers
{
    public class DWGManager : DocManagerBase
    {
        /// <summary>
        /// Separator between a managed link and the remaining data-link details in a connection
        /// string. DataLink splits on it, and UpdateConnectionString puts it back in.
        /// </summary>
        private const string DATA_LINK = "?datalink=";
        private const string NO_PLOT_DEVICE_NAME = "None";
        /// <summary>
        /// Marker looked for in field codes and attribute tags. Text from its first occurrence
        /// onward is treated as a managed attribute name, and tags that begin with it must end in a
        /// revision and GUID.
        /// </summary>
        private const string START_OF_SYNERGY_FIELD = "Synergy";
        private const string IMAGE_FRAME_SYS_VAR = "IMAGEFRAME";
        private const string OLE_FRAME_SYS_VAR = "OLEFRAME";
        private const string PDF_IUM_MOD = "PDFiumModule";
        private const string PDF_EXPORT_MOD = "TD_PdfExport";
        private const string PLOT_SETTINGS_VALIDATOR_MOD = "PlotSettingsValidator";
        private const string FIELD_EVALUATOR_MOD = "ExFieldEvaluator";
        /// <summary>
        /// Export result code that makes CADPublish retry once, using zoom-to-extents and the
        /// layout's own plot values. Any other nonzero code fails the publish.
        /// </summary>
        private const uint PDF_EXPORT_PAGE_LIMIT_ERROR = 65544;

        /// <summary>
        /// Names of named-object dictionary entries whose child dictionaries hold underlay, raster
        /// image, data link and point cloud definitions. GetDictDefinitions yields the children of
        /// any entry named in the list it is given.
        /// </summary>
        private static readonly List<string> UNDERLAY_DICT_NAMES = new List<string> {"ACAD_DGNDEFINITIONS", "ACAD_DWFDEFINITIONS", "ACAD_PDFDEFINITIONS"};
        private static readonly List<string> IMAGE_RASTER_DICT_NAMES = new List<string> {"ACAD_IMAGE_DICT"};
        private static readonly List<string> DATA_LINK_DICT_NAMES = new List<string> {"ACAD_DATALINK"};
        private static readonly List<string> POINT_CLOUD_DICT_NAMES = new List<string> { "ACAD_POINTCLOUD_EX_DICT" };

        /// <summary>
        /// These fields are static, so every instance shares one set of services and one memory
        /// manager. Initialise fills them once and Unitialise clears them.
        /// </summary>
        private static SystemServices _system_services;
        private static CustomServices _app_services;
        /// <summary>
        /// Lock for this instance only. Several methods take it around database access, and because
        /// C# locks are re-entrant, nested calls on the same thread do not block.
        /// </summary>
        private readonly object _lock_obj = new object();
        private readonly string _temp_path;
        /// <summary>
        /// The open drawing. It is null until OpenDWGDatabase reads a file, and it is read only
        /// once per instance, so later opens keep this database.
        /// </summary>
        private OdDbDatabase _db_file;
        /// <summary>
        /// Filled by FindReferences and read by GetReferences and GetUnmanagedReferences. Because
        /// it is a set, references that compare equal are kept once.
        /// </summary>
        private HashSet<DocReference> _references = new HashSet<DocReference>();
        private bool _read_only;
        /// <summary>
        /// Optional thumbnail buffer that EndSave copies into the drawing. When it is non-zero,
        /// DoDispose releases it with Marshal.FreeHGlobal, so it must come from
        /// Marshal.AllocHGlobal, and _thumbnail_ptr_len must hold its byte length.
        /// </summary>
        private IntPtr _thumbnail_ptr = IntPtr.Zero;
        private uint _thumbnail_ptr_len;
        /// <summary>
        /// Per-block-record cap on the entities or references examined by FindBlockFields and
        /// GetBlockAttributes. Zero, the default, means no cap. FindAttributes sets it from an
        /// environment variable.
        /// </summary>
        private int _max_number_of_objects_to_check;

        /// <summary>
        /// _trans lives from Initialise to Unitialise. _trans_2nd spans one save: BeginSave starts
        /// it, and EndSave or CancelSave stops it. Both are static, so every instance uses the same
        /// pair of fields.
        /// </summary>
        private static DWGTransaction _trans;
        private static DWGTransaction _trans_2nd;
        private static DWGMM _mm;

        /// <summary>
        /// Path given to the last OpenDWGDatabase call. FindReferences works in its folder, and
        /// CreateFileFrom copies it.
        /// </summary>
        public string File { get; private set; } = "";

        /// <summary>
        /// temp_path is the folder where CreateIndexableFile writes its text dump.
        /// </summary>
        public DWGManager(string temp_path) {
            _temp_path = temp_path;
        }

        /// <summary>
        /// Repeat calls return at once while the services exist. The order matters: first the
        /// memory manager and its long-lived transaction, then the host services with output
        /// disabled, then the system services passed to odInitialize. After Unitialise clears the
        /// field, the next call initialises again.
        /// </summary>
        public static void Initialise() {
            if (_system_services != null) {
                return;
            }

            _mm = Teigha.Core.MemoryManager.GetMemoryManager();
            _trans = _mm.StartTransaction();

            _app_services = new CustomServices();
            _app_services.disableOutput(true);

            _system_services = new SystemServices();

            TD_Db.odInitialize(_system_services);
        }

        /// <summary>
        /// Tears down in reverse order. The long-lived memory transaction is stopped first. A full
        /// garbage collection that waits for pending finalizers then runs, so managed wrappers are
        /// finalised before StopAll. The library and helper are uninitialised last. Exceptions are
        /// swallowed, and if one occurs before the last step, _system_services stays set and
        /// Initialise will not run again.
        /// </summary>
        public static void Unitialise() {
            if (_system_services == null) {
                return;
            }

            try {
                if (_trans != null) {
                    _mm.StopTransaction(_trans);
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                _mm.StopAll();

                TD_Db.odUninitialize();
                Helpers.odUninit();

                _system_services = null;
            } catch {
                //ignored
            }
        }

        /// <summary>
        /// Frees the thumbnail buffer and disposes the database under the instance lock. Any
        /// exception is swallowed, so disposal failures never reach the caller.
        /// </summary>
        protected override void DoDispose() {
            try {
                lock (_lock_obj) {
                    if (_thumbnail_ptr != IntPtr.Zero) {
                        Marshal.FreeHGlobal(_thumbnail_ptr);
                    }

                    _db_file?.Dispose();
                }
            } catch (Exception) {
                // ignored
            }
        }

        /// <summary>
        /// Reads the preview stored in the file through a file adapter, without loading the drawing
        /// into _db_file. Returns false when the file has no preview image or when anything throws,
        /// such as for a missing file.
        /// </summary>
        public bool GetPreview(string file, string thumbnail_file) {
            lock (_lock_obj) {
                Initialise();
                try {
                    using (var adapter = _system_services.createFile(file, FileAccessMode.kFileRead, FileShareMode.kShareDenyNo, FileCreationDisposition.kOpenExisting)) {
                        using (var thumbnail = new OdThumbnailImage()) {
                            TD_Db.odDbGetPreviewBitmap(adapter, thumbnail);
                            if (!thumbnail.hasBmp() && !thumbnail.hasPng()) {
                                return false;
                            }

                            // A PNG preview is converted to BMP first, because only BMP data is
                            // written to thumbnail_file.
                            if (thumbnail.hasPng()) {
                                thumbnail.convPngToBmp();
                            }

                            if (thumbnail.hasBmp()) {
                                BitmapConverter.SaveBitmapDataToFile(thumbnail.bmp.ToArray(), thumbnail_file);
                            }

                            return true;
                        }
                    }
                } catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// Both branches offer only .dwg, so a template is still saved as a drawing. The extension
        /// test ignores case through ToLower.
        /// </summary>
        public override List<DocType> GetAvailableTypes(string extension) {
            var types = new List<DocType>();

            if (extension.ToLower().EndsWith("dwt")) {
                types.Add(new DocType(".dwg", "Drawing file"));
            } else {
                types.Add(new DocType(".dwg", "Dwrawing file"));
            }

            return types;
        }

        /// <summary>
        /// Copies the map with a case-insensitive comparer so path lookups ignore case. Keys that
        /// differ only by case make this copy throw. Xrefs are relinked before dictionary
        /// definitions, both under the lock.
        /// </summary>
        public override void ManageReferences(Dictionary<string, EntityID> ref_updates) {
            var updates = new Dictionary<string, EntityID>(ref_updates, StringComparer.InvariantCultureIgnoreCase);
            lock (_lock_obj) {
                ManageXRefs(updates);
                ManageDictDefinitions(updates);
            }
        }

        /// <summary>
        /// Relinks xrefs in place. For each real xref, the node's block record is reopened for
        /// write, and its stored path and slash variants are tried against the map.
        /// </summary>
        private void ManageXRefs(Dictionary<string, EntityID> new_updates) {
            var xref_graph = new OdDbXrefGraph();
            OdDbXrefGraph.getFrom(_db_file, xref_graph, true);
            var numNodes = xref_graph.numNodes();
            for (var i = 0; i < numNodes; i++) {
                var node = xref_graph.xrefNode(i);
                // Skips graph nodes whose status marks them as not an xref, since they have no
                // path to rewrite.
                if (node.xrefStatus() == XrefStatus.kXrfNotAnXref) {
                    continue;
                }
                
                if (node.blockId().safeOpenObject(OpenMode.kForWrite) is OdDbBlockTableRecord block_table_record) {
                    var file_path = block_table_record.pathName();
                    var possible_paths = GetPossiblePaths(file_path);
                    
                    // The first variant with a non-null entry wins. A null entry does not stop the
                    // search, so a later variant can still match.
                    foreach (var path in possible_paths) {
                        if (new_updates.ContainsKey(path)) {
                            var replacement_reference = new_updates[path];
                            if (replacement_reference != null) {
                                // Same link form that ConvertToSynergyPath builds: the prefix,
                                // then the ID, an underscore and the ServerGUID.
                                var new_link = "Synergy12d://" + replacement_reference.ID + "_" + replacement_reference.ServerGUID;
                                block_table_record.setPathName(new_link);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same lookup over four definition kinds in turn: underlays, raster images, data
        /// links and point clouds. Definitions whose path has no mapping are left unchanged.
        /// </summary>
        private void ManageDictDefinitions(Dictionary<string, EntityID> new_updates) {
            // The using disposes the enumerator, which runs the iterator's cleanup and releases
            // the named-object dictionary it opened, even if the loop ends early.
            using (var underlayDefs = GetDictDefinitions(UNDERLAY_DICT_NAMES, OpenMode.kForWrite))
            while (underlayDefs.MoveNext()) {
                var udl = underlayDefs.Current as OdDbUnderlayDefinition;
                if (udl != null) {
                    // Each enumerated object is reopened for write through its object id before
                    // its setter is called.
                    udl = udl.objectId().safeOpenObject(OpenMode.kForWrite) as OdDbUnderlayDefinition;
                    if (udl != null) {
                        var old_path = udl.getSourceFileName();
                        var new_link = ConvertToSynergyPath(old_path, new_updates);
                        if (new_link != null) {
                            udl.setSourceFileName(new_link);
                        }
                    }
                }
            }

            using (var rasterDefs = GetDictDefinitions(IMAGE_RASTER_DICT_NAMES, OpenMode.kForWrite))
            while (rasterDefs.MoveNext()) {
                var rasterURef = rasterDefs.Current as OdDbRasterImageDef;
                if (rasterURef != null) {
                    rasterURef = rasterURef.objectId().safeOpenObject(OpenMode.kForWrite) as OdDbRasterImageDef;
                    if (rasterURef != null) {
                        var old_path = rasterURef.sourceFileName();
                        var new_link = ConvertToSynergyPath(old_path, new_updates);
                        if (new_link != null) {
                            rasterURef.setSourceFileName(new_link);
                        }
                    }
                }
            }

            using (var dataLinks = GetDictDefinitions(DATA_LINK_DICT_NAMES, OpenMode.kForWrite))
            while (dataLinks.MoveNext()) {
                var dl = dataLinks.Current as OdDbDataLink;
                if (dl != null) {
                    dl = dl.objectId().safeOpenObject(OpenMode.kForWrite) as OdDbDataLink;
                    if (dl != null) {
                        // DataLink splits the connection string into a file path and trailing
                        // details. A blank or null path, which includes links it could not parse,
                        // is skipped.
                        var data_link = new DataLink(dl);
                        if (!string.IsNullOrWhiteSpace(data_link.FilePath)) {
                            var new_link = ConvertToSynergyPath(data_link.FilePath, new_updates);
                            if (new_link != null) {
                                // Only the file part changes. UpdateConnectionString appends the
                                // stored details back after the new link.
                                data_link.UpdateConnectionString(new_link);
                            }
                        }
                    }
                }
            }

            using (var pc_dicts = GetDictDefinitions(POINT_CLOUD_DICT_NAMES, OpenMode.kForWrite))
            while (pc_dicts.MoveNext()) {
                // Each point cloud entry is wrapped through its native pointer, and its source
                // path is read and written through the wrapper.
                var point_cloud_wrapper = GetPointCloudWrapper(pc_dicts.Current);
                var old_path = point_cloud_wrapper.GetSourceFile();
                var new_link = ConvertToSynergyPath(old_path, new_updates);
                if (new_link != null) {
                    point_cloud_wrapper.SetSourceFile(new_link);
                }
            }
        }

        /// <summary>
        /// Lazy iterator: nothing opens until the first MoveNext. It opens the named-object
        /// dictionary in open_mode. For each entry whose name is in def_names, it walks that child
        /// dictionary and yields each object. The using on named_dict ends when enumeration
        /// finishes or the enumerator is disposed.
        /// </summary>
        private IEnumerator<OdRxObject> GetDictDefinitions(List<string> def_names, OpenMode open_mode) {
            using (var named_dict = _db_file.getNamedObjectsDictionaryId().safeOpenObject(open_mode) as OdDbDictionary) {
                // ACAD Named Object dict
                if (named_dict != null) {
                    var named_dict_iter = named_dict.newIterator();

                    while (!named_dict_iter.done()) {
                        var named_dict_name = named_dict_iter.name();

                        // If underlay dict or image dict or data link
                        if (def_names.Contains(named_dict_name)) {
                            var acad_dict = named_dict_iter.getObject() as OdDbDictionary;
                            if (acad_dict != null) {
                                // Definitions dict
                                var acad_dict_iter = acad_dict.newIterator();
                                while (!acad_dict_iter.done()) {
                                    // Execution pauses here until the caller's next MoveNext, so
                                    // the child iterator advances only after the caller has
                                    // finished with the yielded object.
                                    yield return acad_dict_iter.getObject();

                                    acad_dict_iter.next();
                                }
                            }
                        }

                        named_dict_iter.next();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a PointCloudWrapper from the native pointer behind the object yielded by
        /// GetDictDefinitions.
        /// </summary>
        private PointCloudWrapper GetPointCloudWrapper(OdRxObject named_object) {
            return new PointCloudWrapper(OdRxObject.getCPtr(named_object).Handle);
        }

        /// <summary>
        /// Returns the key of every top-level named-object dictionary entry in iterator order, or
        /// an empty list if the dictionary cannot be opened. It does not take the lock.
        /// </summary>
        public List<string> GetAllDictDefinitionsNames() {
            var names = new List<string>();

            using (var named_dict = _db_file.getNamedObjectsDictionaryId().safeOpenObject(OpenMode.kForRead) as OdDbDictionary) {
                // ACAD Named Object dict
                if (named_dict != null) {
                    var iter = named_dict.newIterator();

                    while (!iter.done()) {
                        names.Add(iter.name());
                        iter.next();
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// Returns the managed link for the first slash variant of source_file that maps to a
        /// non-null EntityID, or null when none does; callers treat null as leaving the path
        /// unchanged. For example, a stored C:/jobs/a.pdf matches the key c:\jobs\a.pdf through the
        /// backslash variant and the case-insensitive comparer, and an EntityID with ID 12 and
        /// ServerGUID G gives the prefix followed by 12_G.
        /// </summary>
        private string ConvertToSynergyPath(string source_file, Dictionary<string, EntityID> new_updates) {
            string new_link = null;
            var source_paths = GetPossiblePaths(source_file);

            foreach (var path in source_paths) {
                if (new_updates.ContainsKey(path)) {
                    var replacement_reference = new_updates[path];
                    if (replacement_reference != null) {
                        new_link = "Synergy12d://" + replacement_reference.ID + "_" + replacement_reference.ServerGUID;
                        break;
                    }
                }
            }

            return new_link;
        }

        /// <summary>
        /// Returns three candidates: the stored path, the path with every backslash turned into a
        /// forward slash, and the path with every forward slash turned into a backslash. C:\a/b.dwg
        /// gives itself, C:/a/b.dwg and C:\a\b.dwg. A path with only one slash kind produces a
        /// duplicate, which the lookups tolerate.
        /// </summary>
        private List<string> GetPossiblePaths(string path) {
            return new List<string> {
                path,
                path.Replace("\\", "/"),
                path.Replace("/", "\\")
            };
        }

        /// <summary>
        /// Writes the text of every single-line and multi-line text entity in every block record,
        /// one per line and UTF-16 encoded, to a new GUID-named file in the temp folder, and
        /// returns its path. Returns null when the block table id or the table itself is
        /// unavailable.
        /// </summary>
        public override string CreateIndexableFile() {
            var file_path = Contracts.IO.Path.Combine(_temp_path, Guid.NewGuid().ToString());
            // FileShare.Read lets other readers open the dump while it is being written.
            using (var file_stream = System.IO.File.Open(file_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, System.IO.FileShare.Read)) {
                using (var writer = new StreamWriter(file_stream, Encoding.Unicode)) {
                    var block_table_id = _db_file.getBlockTableId();
                    if (block_table_id == null) {
                        return null;
                    }

                    using (var block_table = (OdDbBlockTable) block_table_id.openObject()) {
                        if (block_table == null) {
                            return null;
                        }

                        ExtractBlockTable(block_table, writer);
                    }
                }
            }

            return file_path;
        }

        /// <summary>
        /// Open loads the drawing partially. OpenForDwgWithFullLoading below loads it fully and
        /// always as writable.
        /// </summary>
        public override OperationResponse Open(string file_name, string file, bool read_only, bool index_only) {
            return OpenDWGDatabase(file_name, file, read_only, true);
        }

        public override OperationResponse OpenForDwgWithFullLoading(string file) {
            return OpenDWGDatabase(file, file, false, false);
        }

        /// <summary>
        /// The file is read only once per instance. If _db_file already exists, only File and
        /// _read_only are updated and the existing database is kept. Any exception becomes an error
        /// response instead of propagating.
        /// </summary>
        public OperationResponse OpenDWGDatabase(string file_name, string file, bool read_only, bool partial_load) {
            lock (_lock_obj) {
                try {
                    Initialise();
                    File = file;
                    _read_only = read_only;
                    if (_db_file == null) {
                        // For a writable open, a write handle is opened and closed at once to
                        // confirm the file is not held elsewhere before any reading happens.
                        if (!read_only) {
                            // ensure we can write to the file
                            try {
                                using (System.IO.File.OpenWrite(file)) {
                                }
                            } catch {
                                return OperationResponse.Error(0, $"Unable to write to file {file_name}. It may be open in another application. Please retry after closing the file.");
                            }
                        }

                        // use OdDbHostAppServices instead of OdDbDatabase::readFile for CRC checking
                        _db_file = _app_services.readFile(file, true, partial_load, FileShareMode.kShareDenyNo);

                        _db_file.originalFileVersion();
                        _db_file.version();
                    }

                    return new OperationResponse();
                } catch (Exception e) {
                    return OperationResponse.Error(0, $"Unable to open file! Error :- {e.Message}");
                }
            }
        }

        /// <summary>
        /// Rebuilds _references from scratch, with xrefs first and then dictionary definitions.
        /// Returns true only when at least one reference was found. If anything throws it returns
        /// false, and whatever was collected before the failure stays in _references.
        /// </summary>
        public override bool FindReferences() {
            lock (_lock_obj) {
                Initialise();
                var original_dir = System.Environment.CurrentDirectory;
                _references = new HashSet<DocReference>();
                try {
                    // The working directory moves to the drawing's folder for the scan and is always
                    // restored in finally.
                    System.Environment.CurrentDirectory = Contracts.IO.Path.GetDirectoryName(File);

                    FindXrefs();
                    FindDictDefinitions();

                    return _references.Count > 0;
                } catch {
                    return false;
                } finally {
                    System.Environment.CurrentDirectory = original_dir;
                }
            }
        }

        /// <summary>
        /// Records each xref's stored path together with its mode.
        /// </summary>
        private void FindXrefs() {
            var open_mode = OpenMode.kForRead;
            if (!_read_only) {
                // Block records are opened for write unless the drawing was opened read-only.
                open_mode = OpenMode.kForWrite;
            }

            var xref_graph = new OdDbXrefGraph();
            OdDbXrefGraph.getFrom(_db_file, xref_graph, true);
            var numNodes = xref_graph.numNodes();
            for (var i = 0; i < numNodes; i++) {
                var node = xref_graph.xrefNode(i);
                if (node.xrefStatus() == XrefStatus.kXrfNotAnXref) {
                    continue;
                }
                
                if (node.blockId().safeOpenObject(open_mode) is OdDbBlockTableRecord block_table_record) {
                    var file_path = block_table_record.pathName();
                    // Overlay when the block record comes from an overlay reference, otherwise
                    // Attach.
                    var ref_mode = block_table_record.isFromOverlayReference() ? ReferenceMode.Overlay : ReferenceMode.Attach;
                    _references.Add(new DocReference(file_path, ref_mode));
                }
            }
        }

        /// <summary>
        /// Collects source paths from the four definition kinds with read access and records each
        /// one as Attach. Data links whose path could not be parsed are left out. Underlay, raster
        /// and point cloud paths are added as returned.
        /// </summary>
        private void FindDictDefinitions() {
            using (var underlayDefs = GetDictDefinitions(UNDERLAY_DICT_NAMES, OpenMode.kForRead))
            while (underlayDefs.MoveNext()) {
                var udl = underlayDefs.Current as OdDbUnderlayDefinition;
                if (udl != null) {
                    var external_reference = udl.getSourceFileName();
                    _references.Add(new DocReference(external_reference, ReferenceMode.Attach));
                }
            }

            using (var rasterDefs = GetDictDefinitions(IMAGE_RASTER_DICT_NAMES, OpenMode.kForRead))
            while (rasterDefs.MoveNext()) {
                var rasterURef = rasterDefs.Current as OdDbRasterImageDef;
                if (rasterURef != null) {
                    var external_reference = rasterURef.sourceFileName();
                    _references.Add(new DocReference(external_reference, ReferenceMode.Attach));
                }
            }

            using (var dataLinks = GetDictDefinitions(DATA_LINK_DICT_NAMES, OpenMode.kForRead))
            while (dataLinks.MoveNext()) {
                var dl = dataLinks.Current as OdDbDataLink;
                if (dl != null) {
                    var data_link = new DataLink(dl);
                    if (!string.IsNullOrWhiteSpace(data_link.FilePath)) {
                        _references.Add(new DocReference(data_link.FilePath, ReferenceMode.Attach));
                    }
                }
            }

            using (var pc_dicts = GetDictDefinitions(POINT_CLOUD_DICT_NAMES, OpenMode.kForRead))
            while (pc_dicts.MoveNext()) {
                var point_cloud_wrapper = GetPointCloudWrapper(pc_dicts.Current);
                _references.Add(new DocReference(point_cloud_wrapper.GetSourceFile(), ReferenceMode.Attach));
            }
        }

        /// <summary>
        /// Starts the second memory transaction and a database transaction. EndSave or CancelSave
        /// must follow to close both. A failure here is rethrown as a generic exception that does
        /// not carry the cause.
        /// </summary>
        public override void BeginSave() {
            lock (_lock_obj) {
                try {
                    _trans_2nd = _mm.StartTransaction();
                    _db_file.startTransaction();
                } catch (Exception) {
                    throw new Exception("Unable to begin save!");
                }
            }
        }

        /// <summary>
        /// Closes the save started by BeginSave, writes the database to a GUID-named temp file in
        /// its original version, then copies that file over the target. Because the write goes to
        /// the temp file first, a failed write leaves the target untouched. Once named, the temp
        /// file is deleted on every exit path. Does nothing when no database is open.
        /// </summary>
        public override void EndSave(string file) {
            lock (_lock_obj) {
                if (_db_file != null) {
                    DwgVersion orig_ver;
                    string tmp_file = null;

                    try {
                        // required to maintain thumbnails between save, and to avoid them being updated
                        _db_file.setRetainOriginalThumbnailBitmap(true);

                        // required to just copy thumb from external source file
                        if (_thumbnail_ptr != IntPtr.Zero) {
                            _db_file.setThumbnailBitmap(_thumbnail_ptr, _thumbnail_ptr_len);
                        }

                        // Input is closed and the database transaction committed before writeFile;
                        // CancelSave is the abort path for the same pair of transactions.
                        _db_file.closeInput();
                        _db_file.endTransaction();
                        _mm.StopTransaction(_trans_2nd);
                    } catch (Exception e) {
                        throw new Exception($"Unable to end save! Error :- {e.Message}");
                    }

                    // Saving with the version the file was read in keeps the drawing in that
                    // format.
                    orig_ver = _db_file.originalFileVersion();
                    try {
                        tmp_file = Contracts.IO.Path.Combine(TempPathHelper.Instance.TempPath, Guid.NewGuid().ToString());
                        _db_file.writeFile(tmp_file, SaveType.kDwg, orig_ver, true);
                    } catch {
                        if (!string.IsNullOrWhiteSpace(tmp_file)) {
                            Contracts.IO.File.SafeDelete(tmp_file);
                        }
                        throw new Exception($"Unable to write {_db_file.getFilename()} to temp file.");
                    }

                    // try to copy to destination file
                    try {
                        // The copy overwrites the target. When the target is the drawing that was
                        // opened, this replaces that file in place.
                        Contracts.IO.File.Copy(tmp_file, file, true);
                    } catch {
                        Contracts.IO.File.SafeDelete(tmp_file);
                        throw new Exception($"Unable to save to file {_db_file.getFilename()}. Is the file open in another application?");
                    }

                    Contracts.IO.File.SafeDelete(tmp_file);
                }
            }
        }

        public override bool CreateFile(string file, out string error_message) {
            error_message = "This file type does not support automatic document creation!";
            return false;
        }

        /// <summary>
        /// Copies the open file over target_file and reports through ref_original that the original
        /// is not referenced.
        /// </summary>
        public override void CreateFileFrom(string target_file, EntityID original_id, out bool ref_original) {
            ref_original = false;
            Contracts.IO.File.Copy(File, target_file, true);
        }

        public override void CreateLINZTiffFrom(string new_file) {
        }

        public override void CreateCSV(string new_file) {
            throw new NotImplementedException("Can't convert to CSV for this file format");
        }

        /// <summary>
        /// Does nothing when no database is open. Failures are rethrown with their message.
        /// </summary>
        public override void CancelSave() {
            lock (_lock_obj) {
                if (_db_file != null) {
                    try {
                        // The database transaction is aborted and the memory transaction from
                        // BeginSave is stopped.
                        _db_file.abortTransaction();
                        _mm.StopTransaction(_trans_2nd);
                    } catch (Exception e) {
                        throw new Exception($"Unable to cancel save! Error :- {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive copy of the map, as in ManageReferences. Here only the exact stored
        /// path is looked up, with no slash variants, and the replacement is the mapped string
        /// itself.
        /// </summary>
        public override void UpdateReferencedFiles(Dictionary<string, string> resolved_refs) {
            var new_refs = new Dictionary<string, string>(resolved_refs, StringComparer.InvariantCultureIgnoreCase);
            lock (_lock_obj) {
                UpdateXrefs(new_refs);
                UpdateDictDefinitions(new_refs);
            }
        }

        private void UpdateXrefs(Dictionary<string, string> new_refs) {
            var xref_graph = new OdDbXrefGraph();
            OdDbXrefGraph.getFrom(_db_file, xref_graph, true);
            var numNodes = xref_graph.numNodes();
            for (var i = 0; i < numNodes; i++) {
                var node = xref_graph.xrefNode(i);
                if (node.xrefStatus() == XrefStatus.kXrfNotAnXref) {
                    continue;
                }
                
                var block_table_record = (OdDbBlockTableRecord) node.blockId().safeOpenObject(OpenMode.kForWrite);
                var public_path = block_table_record.pathName();
                // An xref whose stored path has no entry keeps its path.
                if (new_refs.ContainsKey(public_path)) {
                    var resolved_path = new_refs[public_path];
                    block_table_record.setPathName(resolved_path);
                }
            }
        }

        /// <summary>
        /// Same four definition walks as ManageDictDefinitions, but a stored path is replaced
        /// directly by its mapped string, with no link building. Each object is reopened for write
        /// before its setter is called.
        /// </summary>
        private void UpdateDictDefinitions(Dictionary<string, string> new_refs) {
            using (var underlayDefs = GetDictDefinitions(UNDERLAY_DICT_NAMES, OpenMode.kForWrite))
            while (underlayDefs.MoveNext()) {
                var udl = underlayDefs.Current as OdDbUnderlayDefinition;
                if (udl != null) {
                    udl = udl.objectId().safeOpenObject(OpenMode.kForWrite) as OdDbUnderlayDefinition;
                    if (udl != null) {
                        var public_path = udl.getSourceFileName();
                        if (new_refs.ContainsKey(public_path)) {
                            udl.setSourceFileName(new_refs[public_path]);
                        }
                    }
                }
            }

            using (var rasterDefs = GetDictDefinitions(IMAGE_RASTER_DICT_NAMES, OpenMode.kForWrite))
            while (rasterDefs.MoveNext()) {
                var rasterURef = rasterDefs.Current as OdDbRasterImageDef;
                if (rasterURef != null) {
                    rasterURef = rasterURef.objectId().safeOpenObject(OpenMode.kForWrite) as OdDbRasterImageDef;
                    if (rasterURef != null) {
                        var public_path = rasterURef.sourceFileName();
                        if (new_refs.ContainsKey(public_path)) {
                            rasterURef.setSourceFileName(new_refs[public_path]);
                        }
                    }
                }
            }

            using (var dataLinks = GetDictDefinitions(DATA_LINK_DICT_NAMES, OpenMode.kForWrite))
            while (dataLinks.MoveNext()) {
                var dl = dataLinks.Current as OdDbDataLink;
                if (dl != null) {
                    dl = dl.objectId().safeOpenObject(OpenMode.kForWrite) as OdDbDataLink;
                    if (dl != null) {
                        var data_link = new DataLink(dl);
                        // A data link changes only when it parsed to a non-blank path that is a
                        // key in the map. Its details are then appended back by
                        // UpdateConnectionString.
                        if (!string.IsNullOrWhiteSpace(data_link.FilePath) && new_refs.ContainsKey(data_link.FilePath)) {
                            data_link.UpdateConnectionString(new_refs[data_link.FilePath]);
                        }
                    }
                }
            }

            using (var pc_dicts = GetDictDefinitions(POINT_CLOUD_DICT_NAMES, OpenMode.kForWrite))
            while (pc_dicts.MoveNext()) {
                var point_cloud_wrapper = GetPointCloudWrapper(pc_dicts.Current);
                var public_path = point_cloud_wrapper.GetSourceFile();
                // Point cloud paths are looked up exactly as stored, through the wrapper.
                if (new_refs.ContainsKey(public_path)) {
                    point_cloud_wrapper.SetSourceFile(new_refs[public_path]);
                }
            }
        }

        public override bool CanHandle(string file) {
            return true;
        }

        /// <summary>
        /// Reads the object cap from the environment before taking the lock. A missing or
        /// non-numeric value leaves the cap as it was, which is zero by default. Field-based
        /// attributes come first in the result, followed by block attributes.
        /// </summary>
        public override List<EmbeddedFileAttribute> FindAttributes() {
            if (int.TryParse(Environment.GetEnvironmentVariable("oblazoSynergyLimitDWGObjectsChecked"), out var limit_to_block_objects_checked)) {
                _max_number_of_objects_to_check = limit_to_block_objects_checked;
            }

            lock (_lock_obj) {
                var ret = new List<EmbeddedFileAttribute>();
                ret.AddRange(FindBlockFields());
                ret.AddRange(FindBlockAttributes());

                return ret;
            }
        }

        /// <summary>
        /// Walks every entity of every block record, up to the cap per record. Text and MText
        /// entities carrying a managed field become attributes. Results are keyed by attribute_id,
        /// so when the same id appears in several texts, only the first one found is kept.
        /// </summary>
        private List<EmbeddedFileAttribute> FindBlockFields() {
            var found_fields = new Dictionary<EntityID, EmbeddedFileAttribute>();

            var block_table_id = _db_file.getBlockTableId();
            if (block_table_id == null) {
                return new List<EmbeddedFileAttribute>();
            }

            using (var block_table = block_table_id.openObject() as OdDbBlockTable) {
                if (block_table == null) {
                    return new List<EmbeddedFileAttribute>();
                }

                var iter = block_table.newIterator() as OdDbBlockTableIterator;
                if (iter == null) {
                    return new List<EmbeddedFileAttribute>();
                }

                iter.start();
                while (!iter.done()) {
                    var objectId = iter.getRecordId();
                    if (objectId != null) {
                        var blockTableRecord = objectId.openObject() as OdDbBlockTableRecord;
                        if (blockTableRecord != null) {
                            var obj_iter = blockTableRecord.newIterator();
                            if (obj_iter != null) {
                                var object_count = 0;
                                obj_iter.start();
                                while (!obj_iter.done()) {
                                    object_count++;
                                    // Same cap per block record: with a limit of N, N entities
                                    // are examined. Zero means no limit.
                                    if (_max_number_of_objects_to_check > 0 && object_count > _max_number_of_objects_to_check) {
                                        break;
                                    }

                                    var content = obj_iter.entity();
                                    if (content != null) {
                                        var text_content = content as OdDbText;

                                        if (text_content != null) {
                                            // The displayed text becomes the attribute value,
                                            // while the field code supplies its name and id.
                                            var attribute = GetAttributeFromTextObject(text_content, text_content.textString());
                                            if (attribute != null && !found_fields.ContainsKey(attribute.attribute_id)) {
                                                found_fields.Add(attribute.attribute_id, attribute);
                                            }
                                        } else {
                                            var m_text_content = content as OdDbMText;
                                            if (m_text_content != null) {
                                                var attribute = GetAttributeFromTextObject(m_text_content, m_text_content.contents());
                                                if (attribute != null && !found_fields.ContainsKey(attribute.attribute_id)) {
                                                    found_fields.Add(attribute.attribute_id, attribute);
                                                }
                                            }
                                        }
                                    }

                                    obj_iter.step();
                                }
                            }
                        }
                    }
                    
                    iter.step();
                }
            }

            return found_fields.Values.ToList();
        }

        /// <summary>
        /// Only the first field of the text's field dictionary is examined. Its code, with options
        /// stripped, must contain the marker. The name is the code from the first marker onward,
        /// the id and property come from that name, and the value is the text passed in. Returns
        /// null when there are no fields, no marker or an id that will not parse.
        /// </summary>
        private EmbeddedFileAttribute GetAttributeFromTextObject(OdDbObject text, string value) {
            var field_dict = text.getFieldDictionary(OpenMode.kForRead) as OdDbDictionary;

            var fields = GetFields(field_dict);
            if (fields == null || !fields.Any()) {
                return null;
            }

            var full_name = fields.First().getFieldCode(OdDbField.FieldCodeFlag.kStripOptions);
            if (!full_name.Contains(START_OF_SYNERGY_FIELD)) {
                return null;
            }

            // Cuts everything before the first marker. For example, abcSynergyX_a_3_G becomes
            // SynergyX_a_3_G.
            full_name = full_name.Substring(full_name.IndexOf(START_OF_SYNERGY_FIELD, StringComparison.Ordinal));
            var id = GetIDFromName(full_name);
            if (id == null) {
                return null;
            }

            var prop = GetPropertyFromName(full_name);

            return new EmbeddedFileAttribute {
                attribute_id = id,
                full_name = full_name,
                value = value,
                property = prop
            };
        }

        /// <summary>
        /// Collects every OdDbField in the dictionary and skips other entries. Returns an empty
        /// array, not null, when there is no dictionary or iterator.
        /// </summary>
        private OdDbFieldArray GetFields(OdDbDictionary field_dict) {
            var fields = new OdDbFieldArray();
            if (field_dict == null) {
                return fields;
            }

            var dictEnum = field_dict.newIterator();
            if (dictEnum == null) {
                return fields;
            }

            while (!dictEnum.done()) {
                if (dictEnum.getObject() is OdDbField field) {
                    fields.Add(field);
                }

                dictEnum.next();
            }

            return fields;
        }

        /// <summary>
        /// Builds one entry per block attribute. Tags that do not start with the marker become
        /// plain entries with a null id and the tag as their property. Marked tags need a parsable
        /// revision and GUID or they are skipped. Attributes with no layout come first in
        /// enumeration order, followed by the attributes of each layout in tab order.
        /// </summary>
        private List<EmbeddedFileAttribute> FindBlockAttributes() {
            var all_attribs = new List<EmbeddedFileAttribute>();
            var attribs_per_layout = new Dictionary<string, List<EmbeddedFileAttribute>>();
            var all_block_attribs = GetBlockAttributes(OpenMode.kForRead);
            while (all_block_attribs.MoveNext()) {
                var attrib = all_block_attribs.Current.Attribute;
                var block_name = all_block_attribs.Current.BlockName;
                string layout = null;
                // Layout is set only when the attribute's blockId record is a layout. Otherwise it
                // stays null, and the attribute joins the first, unordered group.
                if (attrib.blockId().openObject(OpenMode.kForRead) is OdDbBlockTableRecord block_table_record && block_table_record.isLayout()) {
                    if (block_table_record.getLayoutId().openObject(OpenMode.kForRead) is OdDbLayout layout_data) {
                        layout = layout_data.getLayoutName();
                    }
                }

                var full_name = attrib.tag();
                string value;
                EmbeddedFileAttribute new_attrib;
                if (attrib.isMTextAttribute()) {
                    var mtext = attrib.getMTextAttribute();
                    value = mtext.contents();
                    // When an MText attribute has fields, its value is the first field's code with
                    // markers added instead of the displayed text. UpdateBlockAttributes turns
                    // such a value back into a field when it contains both %< and >%.
                    if (mtext.hasFields()) {
                        var field_dict = attrib.getFieldDictionary(OpenMode.kForRead) as OdDbDictionary;
                        var fields = GetFields(field_dict);
                        if (fields != null && fields.Any()) {
                            value = fields.First().getFieldCode(OdDbField.FieldCodeFlag.kAddMarkers);
                        }
                    }
                } else {
                    value = attrib.textString();
                }

                // create our attrib
                if (!full_name.StartsWith(START_OF_SYNERGY_FIELD)) {
                    new_attrib = new EmbeddedFileAttribute {
                        attribute_id = null,
                        full_name = full_name,
                        value = value,
                        property = full_name,
                        layout = layout,
                        block = block_name
                    };
                } else {
                    var id = GetIDFromName(full_name);
                    if (id == null) {
                        // bad file, skip this attribute
                        continue;
                    }

                    var prop = GetPropertyFromName(full_name);
                    new_attrib = new EmbeddedFileAttribute {
                        attribute_id = id,
                        full_name = full_name,
                        value = value,
                        property = prop,
                        layout = layout,
                        block = block_name
                    };
                }
                
                if (string.IsNullOrWhiteSpace(layout)) {
                    all_attribs.Add(new_attrib);
                } else {
                    if (!attribs_per_layout.ContainsKey(layout)) {
                        attribs_per_layout[layout] = new List<EmbeddedFileAttribute>();
                    }

                    attribs_per_layout[layout].Add(new_attrib);
                }
            }

            // Only layouts named by GetLayoutNames are appended. That method takes _lock_obj
            // again, which works because the lock is re-entrant on the same thread.
            foreach (var layout in GetLayoutNames()) {
                if (attribs_per_layout.ContainsKey(layout)) {
                    all_attribs.AddRange(attribs_per_layout[layout]);
                }
            }

            return all_attribs;
        }

        /// <summary>
        /// Returns layout names sorted by tab order. For example, tab orders 2, 0 and 1 for
        /// Layout2, Model and Layout1 give Model, Layout1, Layout2. Returns an empty list when the
        /// layout dictionary cannot be opened.
        /// </summary>
        public List<string> GetLayoutNames() {
            var layouts_by_tab_order = new Dictionary<int, string>();
            lock (_lock_obj) {
                // Always go to the layout dictionary for on the fly data
                var layoutDictId = _db_file.getLayoutDictionaryId();
                if (layoutDictId == null) {
                    return new List<string>();
                }

                using (var layout_dict = layoutDictId.openObject(OpenMode.kForRead) as OdDbDictionary) {
                    if (layout_dict == null) {
                        return new List<string>();
                    }

                    var iter = layout_dict.newIterator();

                    while (!iter.done()) {
                        if (iter.getObject() is OdDbLayout layout) {
                            // The tab order is the dictionary key, and sorting by it below gives
                            // the returned order.
                            layouts_by_tab_order.Add(layout.getTabOrder(), layout.getLayoutName());
                        }

                        iter.next();
                    }
                }
            }

            return layouts_by_tab_order.OrderBy(n => n.Key).Select(pair => pair.Value).ToList();
        }

        /// <summary>
        /// Same walk as GetLayoutNames, but each name is wrapped in a DocLayoutReference whose
        /// other two values are null.
        /// </summary>
        public override List<DocLayoutReference> GetLayouts() {
            var layouts_by_tab_order = new Dictionary<int, DocLayoutReference>();
            lock (_lock_obj) {
                // Always go to the layout dictionary for on the fly data
                var layoutDictId = _db_file.getLayoutDictionaryId();
                if (layoutDictId == null) {
                    return new List<DocLayoutReference>();
                }

                using (var layout_dict = layoutDictId.openObject(OpenMode.kForRead) as OdDbDictionary) {
                    if (layout_dict == null) {
                        return new List<DocLayoutReference>();
                    }

                    var iter = layout_dict.newIterator();

                    while (!iter.done()) {
                        if (iter.getObject() is OdDbLayout layout) {
                            layouts_by_tab_order.Add(layout.getTabOrder(), new DocLayoutReference(null, layout.getLayoutName(), null));
                        }

                        iter.next();
                    }
                }
            }

            return layouts_by_tab_order.OrderBy(r => r.Key).Select(pair => pair.Value).ToList();
        }

        /// <summary>
        /// Extracts the readable property part of a managed name. For
        /// SynergyAttribute_Doc.Project_Name_3_G, dropping the prefix leaves Doc.Project_Name_3_G.
        /// The part after the last dot is Project_Name_3_G. The last underscore sits before G and
        /// the one before that sits before 3, so the result is Project_Name with spaces for
        /// underscores: Project Name. Returns an empty string when no dot follows the first
        /// character or there are too few underscores.
        /// </summary>
        private string GetPropertyFromName(string name) {
            var property = name.Substring("SynergyAttribute_".Length);
            var dot_index = property.LastIndexOf('.');
            if (dot_index <= 0) {
                return "";
            }

            property = property.Substring(dot_index + 1);
            var end_index = property.LastIndexOf("_");
            if (end_index <= 1) {
                return "";
            }

            var start_index = property.LastIndexOf("_", end_index - 1);
            if (start_index <= 1) {
                return "";
            }

            return property.Substring(0, start_index).Replace("_", " ");
        }

        /// <summary>
        /// Reads the revision and GUID from the last two underscore-separated parts and needs at
        /// least four parts. SynergyAttribute_Doc.Project_Name_3_G splits into five parts, giving
        /// revision 3 and the GUID parsed from G, and the EntityID gets 0 as its middle value.
        /// Returns null when there are fewer parts or either value fails to parse.
        /// </summary>
        private EntityID GetIDFromName(string name) {
            var data = name.Split('_');
            if (data == null || data.Length < 4) {
                return null;
            }

            var revision_str = data[data.Length - 2];
            var guid_str = data[data.Length - 1];

            if (!int.TryParse(revision_str, out var revision)) {
                return null;
            }

            if (!Guid.TryParse(guid_str, out var guid)) {
                return null;
            }

            return new EntityID(revision, 0, guid);
        }

        public override DocumentType GetDocumentType() {
            return DocumentType.CAD;
        }

        public override List<string> GetPlaceHolders() {
            return new List<string>();
        }

        /// <summary>
        /// Returns only the paths found by the last FindReferences call, so the list is empty
        /// before it runs.
        /// </summary>
        public override List<string> GetReferences() {
            return new List<string>(_references.Select(r => r.file_path));
        }

        private List<DocReference> GetReferencesInfo() {
            return new List<DocReference>(_references);
        }

        public override IDictionary<string, object> GetStandardAttributes() {
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Keeps references whose path does not start with the managed link prefix, compared
        /// case-insensitively, which excludes links written by ManageReferences.
        /// </summary>
        public override List<DocReference> GetUnmanagedReferences() {
            var all_refs = GetReferencesInfo();
            var unmanaged_refs = new List<DocReference>();
            var project_dir = Contracts.IO.Path.GetDirectoryName(File);
            foreach (var reference in all_refs)
            {
                if (!reference.file_path.StartsWith("Synergy12d://", StringComparison.CurrentCultureIgnoreCase))
                {
                    unmanaged_refs.Add(reference);
                }
            }
            return unmanaged_refs;
        }

        public override bool SubstituteAttributePlaceholders(List<FilePlaceHolder> attrib_place_holders, out string err_message) {
            err_message = "";
            return true;
        }

        public override bool SubstitutePlainTextPlaceholders(Dictionary<string, string> place_holders, out string err_message) {
            err_message = "";
            return true;
        }

        /// <summary>
        /// Builds a case-sensitive full_name-to-value map, where a later entry with the same name
        /// overwrites an earlier one, and applies it to the drawing's custom summary properties.
        /// The full list then goes to UpdateBlockAttributes, which keeps per-layout values.
        /// </summary>
        public override void UpdateAttributes(List<EmbeddedFileAttribute> attribs) {
            var new_attribs = new Dictionary<string, string>();
            foreach (var attrib in attribs) {
                new_attribs[attrib.full_name] = attrib.value;
            }

            UpdateAttributes(new_attribs);
            UpdateBlockAttributes(attribs);
        }

        /// <summary>
        /// Returns the tag of every block attribute reached by GetBlockAttributes, subject to the
        /// same per-record cap.
        /// </summary>
        public List<string> GetBlockAttributeTags() {
            var tags = new List<string>();
            var all_block_attribs = GetBlockAttributes(OpenMode.kForWrite);
            while (all_block_attribs.MoveNext()) {
                var attrib = all_block_attribs.Current.Attribute;
                tags.Add(attrib.tag());
            }
            
            return tags;
        }

        /// <summary>
        /// Loads the field evaluator module first. Then each custom summary property whose tag is a
        /// key in attribs is replaced, using that dictionary's comparer. Tags not already in the
        /// drawing are not added.
        /// </summary>
        public override void UpdateAttributes(Dictionary<string, string> attribs) {
            Teigha.Core.Globals.odrxDynamicLinker().loadModule(FIELD_EVALUATOR_MOD);
            lock (_lock_obj) {
                var summary_info = TD_Db.oddbGetSummaryInfo(_db_file);
                var max_attr = summary_info.numCustomInfo();
                for (var i = 0; i < max_attr; i++) {
                    var tag = "";
                    var value = "";
                    summary_info.getCustomSummaryInfo(i, ref tag, ref value);
                    if (attribs.ContainsKey(tag)) {
                        var new_value = attribs[tag];
                        summary_info.setCustomSummaryInfo(tag, new_value);
                    }
                }

                // The summary info is stored back before fields are evaluated, so evaluation runs
                // after the new property values are in place.
                TD_Db.oddbPutSummaryInfo(summary_info);
                TD_Db.oddbEvaluateFields(_db_file, 32);
            }
        }

        /// <summary>
        /// Uses a two-level lookup: the lower-cased tag, then the lower-cased layout name, or
        /// GLOBAL for entries without a layout. The first entry for each pair wins. For example,
        /// TITLE on Sheet1 = A and TITLE with no layout = B give a TITLE attribute in Sheet1 the
        /// value A and every other TITLE attribute the value B. An attribute with neither a layout
        /// match nor a GLOBAL entry is left alone.
        /// </summary>
        public void UpdateBlockAttributes(List<EmbeddedFileAttribute> attribs) {
            var attribs_per_layout = new Dictionary<string, Dictionary<string, EmbeddedFileAttribute>>();
            foreach (var attrib in attribs) {
                if (!attribs_per_layout.ContainsKey(attrib.full_name.ToLower())) {
                    attribs_per_layout.Add(attrib.full_name.ToLower(), new Dictionary<string, EmbeddedFileAttribute>());
                }

                var layout_name = "GLOBAL";
                if (!string.IsNullOrWhiteSpace(attrib.layout)) {
                    layout_name = attrib.layout.ToLower();
                }

                if (!attribs_per_layout[attrib.full_name.ToLower()].ContainsKey(layout_name)) {
                    attribs_per_layout[attrib.full_name.ToLower()].Add(layout_name, attrib);
                }
            }

            var all_block_attribs = GetBlockAttributes(OpenMode.kForWrite);
            while (all_block_attribs.MoveNext()) {
                var attrib = all_block_attribs.Current.Attribute;
                try {
                    var attrib_tag = attrib.tag();
                    if (attribs_per_layout.ContainsKey(attrib_tag.ToLower())) {
                        string value = null;
                        var mapping = attribs_per_layout[attrib_tag.ToLower()];
                        // The layout value applies only when the attribute's block record is a
                        // layout whose name, lower-cased, is in the mapping.
                        if (attrib.blockId().openObject(OpenMode.kForWrite) is OdDbBlockTableRecord block_table_record) {
                            if (block_table_record.isLayout()) {
                                if (block_table_record.getLayoutId().openObject(OpenMode.kForWrite) is OdDbLayout layout_data) {
                                    if (mapping.ContainsKey(layout_data.getLayoutName().ToLower())) {
                                        value = mapping[layout_data.getLayoutName().ToLower()].value;
                                    }
                                }
                            }
                        }

                        if (value == null) {
                            // See if we have a global value available
                            if (mapping.ContainsKey("GLOBAL")) {
                                value = mapping["GLOBAL"].value;
                            } else {
                                continue;
                            }
                        }

                        // An MText attribute first loses all its existing fields. A value
                        // containing both %< and >% then becomes a new field that evaluates
                        // automatically. Anything else is set as plain contents. The MText is then
                        // written back to the attribute.
                        if (attrib.isMTextAttribute()) {
                            var mtext = attrib.getMTextAttribute();
                            if (mtext.hasFields()) {
                                var field_dict = attrib.getFieldDictionary(OpenMode.kForRead) as OdDbDictionary;
                                var fields = GetFields(field_dict);
                                foreach (var f in fields) {
                                    attrib.removeField(f.objectId());
                                }
                            }

                            if (ContainsField(value)) {
                                // if we have fields  or expressions %<>%
                                var field = OdDbField.createObject();
                                mtext.setField("TEXT", field);
                                field.setEvaluationOption(OdDbField.EvalOption.kAutomatic);
                                field.setFieldCode(value, OdDbField.FieldCodeFlag.kPreserveFields | OdDbField.FieldCodeFlag.kTextField);
                                field.evaluate(32);
                            } else {
                                // just plain value
                                mtext.setContents(value);
                            }

                            attrib.setMTextAttribute(mtext);
                        } else {
                            // A single-line attribute takes the value as plain text, even when it
                            // looks like a field expression.
                            attrib.setTextString(value);
                        }
                    }
                } catch (Exception e) {
                    // The exception is printed to the console and rethrown. Attributes already
                    // changed earlier in the loop stay changed.
                    Console.WriteLine(e);
                    throw;
                }
            }
        }

        /// <summary>
        /// True when %&lt; and &gt;% both occur anywhere in the value; they are tested separately,
        /// so their order is not checked.
        /// </summary>
        private bool ContainsField(string value) {
            return value.Contains("%<") && value.Contains(">%");
        }

        /// <summary>
        /// Lazy iterator over the attributes of block references. For each block record, it gets
        /// the ids of references to that record, up to the cap. It then yields every attribute of
        /// each reference, paired with the referenced record's name. All objects are opened in
        /// open_mode.
        /// </summary>
        private IEnumerator<BlockAttribute> GetBlockAttributes(OpenMode open_mode) {
            var block_table_id = _db_file.getBlockTableId();
            if (block_table_id == null) {
                yield break;
            }

            using (var block_table = block_table_id.openObject(open_mode) as OdDbBlockTable) {
                if (block_table == null) {
                    yield break;
                }

                var iter = block_table.newIterator() as OdDbBlockTableIterator;
                if (iter == null) {
                    yield break;
                }

                iter.start();
                while (!iter.done()) {
                    var objectId = iter.getRecordId();
                    if (objectId != null) {
                        if (objectId.openObject(open_mode) is OdDbBlockTableRecord block_table_record) {
                            
                            var block_references = new OdDbObjectIdArray(new List<OdDbObjectId>());
                            block_table_record.getBlockReferenceIds(block_references);

                            var object_count = 0;
                            foreach (var ref_id in block_references) {
                                object_count++;
                                // A positive limit caps references checked per block record: with
                                // a limit of 3 the first 3 references are read. Zero or unset
                                // means no limit.
                                if (_max_number_of_objects_to_check > 0 && object_count > _max_number_of_objects_to_check) {
                                    break;
                                }

                                if (ref_id.openObject(open_mode) is OdDbBlockReference block_reference) {
                                    var att_iter = block_reference.attributeIterator();
                                    while (!att_iter.done()) {
                                        if (att_iter.entity(open_mode) is OdDbAttribute attrib) {
                                            // The name given is that of the block record being
                                            // referenced, not of the space holding the reference.
                                            yield return new BlockAttribute(attrib, block_table_record.getName());
                                        }

                                        att_iter.step();
                                    }
                                }
                            }
                        }
                    }
                    iter.step();
                }
            }
        }

        /// <summary>
        /// Delegates to UpdateBlockAttributes and leaves the summary properties untouched.
        /// </summary>
        public override void UpdateCADBlockAttributes(List<EmbeddedFileAttribute> attribs) {
            UpdateBlockAttributes(attribs);
        }

        /// <summary>
        /// Visits every block record in the table and passes each one to ExtractBlock, stopping
        /// only when the iterator is done.
        /// </summary>
        private static void ExtractBlockTable(OdDbBlockTable block_table, StreamWriter writer) {
            var iter = block_table.newIterator() as OdDbBlockTableIterator;
            if (iter == null) {
                return;
            }

            iter.start();
            while (!iter.done()) {
                var objectId = iter.getRecordId();
                if (objectId != null) {
                    var blockTableRecord = (OdDbBlockTableRecord)objectId.openObject(OpenMode.kForRead);
                    if (blockTableRecord != null) {
                        ExtractBlock(writer, blockTableRecord);
                    }
                }

                iter.step();
            }
        }

        /// <summary>
        /// Writes the text of each single-line text entity and the contents of each MText entity,
        /// one line each. Other entity types are ignored.
        /// </summary>
        private static void ExtractBlock(StreamWriter writer, OdDbBlockTableRecord block) {
            var obj_iter = block.newIterator();
            if (obj_iter == null) {
                return;
            }
            
            obj_iter.start();

            while (!obj_iter.done()) {
                var objContent = obj_iter.entity();
                if (objContent != null) {
                    if (objContent is OdDbText) {
                        var textContent = objContent as OdDbText;
                        writer.WriteLine(textContent.textString());
                    } else if (objContent is OdDbMText) {
                        var mTextContent = objContent as OdDbMText;
                        writer.WriteLine(mTextContent.contents());
                    }
                }

                obj_iter.step();
            }
        }

        public override DocumentSpecificData GetDocumentSpecificData() {
            return null;
        }

        public override bool CanSupportReferences() {
            return true;
        }

        public override bool CanCreateFileFrom() {
            return true;
        }

        public override bool CanSupportManagedAttributes() {
            return true;
        }

        public override bool CanProvideStandardAttributes() {
            return false;
        }

        /// <summary>
        /// Detaches each xref that is unloaded and whose block record is not erased. Does nothing
        /// for read-only drawings. CADPublish calls it before export unless asked to keep unloaded
        /// xrefs.
        /// </summary>
        private void RemoveUnloadedXrefs() {
            if (_read_only) {
                return;
            }

            var open_mode = OpenMode.kForWrite;
            var xref_graph = new OdDbXrefGraph();
            OdDbXrefGraph.getFrom(_db_file, xref_graph, true);
            var numNodes = xref_graph.numNodes();
            for (var i = 0; i < numNodes; i++) {
                var node = xref_graph.xrefNode(i);
                if (node?.blockId() != null && node.xrefStatus() == XrefStatus.kXrfUnloaded && !node.blockId().isErased()) {
                    if (node.blockId().safeOpenObject(open_mode) is OdDbBlockTableRecord block_table_record) {
                        OdDbXRefMan.detach(block_table_record);
                    }
                }
            }
        }

        /// <summary>
        /// Only image references are handled. Each raster definition whose non-empty source path is
        /// in the Images set is unloaded, not deleted. Set membership uses that set's own comparer,
        /// and other keys are ignored.
        /// </summary>
        public override void RemoveReferences(Dictionary<ReferenceType, HashSet<string>> refs_to_remove) {
            // Can't remove xrefds or underlays
            if (_read_only) {
                return;
            }

            var open_mode = OpenMode.kForWrite;

            if (refs_to_remove.ContainsKey(ReferenceType.Images)) {
                using (var rasterDefs = GetDictDefinitions(IMAGE_RASTER_DICT_NAMES, open_mode))
                while (rasterDefs.MoveNext()) {
                    var rasterURef = rasterDefs.Current as OdDbRasterImageDef;
                    if (rasterURef != null) {
                        rasterURef = rasterURef.objectId().safeOpenObject(open_mode) as OdDbRasterImageDef;
                        if (rasterURef != null) {
                            var public_path = rasterURef.sourceFileName();
                            if (!string.IsNullOrWhiteSpace(public_path) && refs_to_remove[ReferenceType.Images].Contains(public_path)) {
                                rasterURef.unload(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Publishes one layout to PDF. Runs in order: load modules, apply frame system variables,
        /// fill export parameters, find the layout, apply the plot style, drop unloaded xrefs,
        /// evaluate fields, choose paper settings, then export with one retry. Throws on missing
        /// input, a missing layout, a device error or a failed export.
        /// </summary>
        public override void CADPublish(string output_file, Dictionary<string, string> layout_names, string plot_style_directory, CADPublishSettings custom_settings) {
            if (layout_names == null || !layout_names.Any()) {
                throw new Exception("No layouts to publish");
            }

            if (custom_settings == null) {
                throw new Exception($"{nameof(custom_settings)} is null");
            }

            // Only the first entry is used, in dictionary enumeration order. Its key is the layout
            // name and its value an optional plot style name.
            var layout_name = layout_names.First().Key;
            var plot_style_name = layout_names.First().Value;

            Initialise();

            var pdfExportmodule = LoadModule(PDF_EXPORT_MOD);
            LoadModule(PLOT_SETTINGS_VALIDATOR_MOD);
            LoadModule(FIELD_EVALUATOR_MOD);

            // Frame settings are written into the drawing only when they are not Unknown.
            // Otherwise the drawing keeps its own values.
            if (custom_settings.OLEFrame != CADPublishFrameSetting.Unknown) {
                var res_buff = OdResBuf.createObject();
                res_buff.setRestype((int) OdResBuf.ValueType.kRtInt16);
                res_buff.setInt16((short) custom_settings.OLEFrame);
                _db_file.setSysVar(OLE_FRAME_SYS_VAR, res_buff);
            }

            if (custom_settings.ImageFrame != CADPublishFrameSetting.Unknown) {
                var res_buff = OdResBuf.createObject();
                res_buff.setRestype((int) OdResBuf.ValueType.kRtInt16);
                res_buff.setInt16((short) custom_settings.ImageFrame);
                _db_file.setSysVar(IMAGE_FRAME_SYS_VAR, res_buff);
            }

            var db_extents = new OdGeExtents3d();
            _db_file.getGeomExtents(db_extents);

            using (var pdfParams = new PDFExportParams()) {
                // The flag is true, so PDF version 1.5 is selected.
                var useLinearPdfVersion = true;

                pdfParams.setDatabase(_db_file);
                pdfParams.setVersion(useLinearPdfVersion
                    ? PDFExportParams.PDFExportVersions.kPDFv1_5
                    : PDFExportParams.PDFExportVersions.kPDFv1_4);
                pdfParams.setTitle("");
                pdfParams.setAuthor("");
                pdfParams.setSubject("");
                pdfParams.setKeywords("");
                pdfParams.setCreator("");
                pdfParams.setProducer("");
                var light_palette = Teigha.Core.AllPalettes.getLightPalette();
                // change color 255 to white
                light_palette[255] = 0xffffff;
                pdfParams.Palette = light_palette;
                pdfParams.setColorImagesDPI(custom_settings.ImagesDPI);
                pdfParams.setBWImagesDPI(custom_settings.ImagesDPI);
                pdfParams.setGeomDPI(custom_settings.GeometryDPI);
                pdfParams.setDCTCompression(custom_settings.UseDCTCompression);
                pdfParams.setExportFlags(custom_settings.ExportFlags);
                pdfParams.setSolidHatchesExportType(custom_settings.SolidHatchesType);
                pdfParams.setGradientHatchesExportType(custom_settings.GradientHatchesType);
                pdfParams.setOtherHatchesExportType(custom_settings.OtherHatchesType);
                pdfParams.setHatchDPI(custom_settings.HatchDPI);

                // The plot style path is set for the whole process and stays set after this call.
                if (!string.IsNullOrWhiteSpace(plot_style_directory)) {
                    Environment.SetEnvironmentVariable("DDPLOTSTYLEPATHS", plot_style_directory, EnvironmentVariableTarget.Process);
                }

                var validator = _app_services.plotSettingsValidator();
                var devices = new OdStringArray();
                validator.plotDeviceList(devices);

                OdDbLayout mpLayout = null;
                var layoutFound = false;

                var zoom_to_extents = false;
                var openMode = OpenMode.kForWrite;
                // Searches layouts by exact, case-sensitive name, and mpLayout holds the match
                // when the loop breaks. When no name matches, the exception below stops the method
                // before mpLayout is used.
                using (var layoutDict = _db_file.getLayoutDictionaryId().openObject(openMode) as OdDbDictionary) {
                    var iter = layoutDict.newIterator();
                    while (!iter.done()) {
                        mpLayout = iter.objectId().safeOpenObject(openMode) as OdDbLayout;

                        if (mpLayout != null) {
                            var layName = mpLayout.getLayoutName();
                            if (layout_name == layName) {
                                layoutFound = true;
                                break;
                            }
                        }

                        iter.next();
                    }
                }

                if (!layoutFound) {
                    throw new Exception($"The layout '{layout_name}' was not found in the drawing.");
                }

                pdfParams.layouts().Add(layout_name);

                var pPageParams = new Teigha.Core.OdGsPageParams();

                // The layout is opened again as OdDbPlotSettings, so the validator calls below
                // change this layout's plot settings.
                var plotSettings = mpLayout.objectId().safeOpenObject(openMode) as OdDbPlotSettings;
                // Plot styles are enabled on the layout, with the validator lists refreshed before
                // and after, and then the named style sheet is made current.
                if (!string.IsNullOrWhiteSpace(plot_style_name)) {
                    validator.refreshLists(plotSettings);
                    mpLayout.setPlotPlotStyles(true);
                    validator.refreshLists(plotSettings);
                    validator.setCurrentStyleSheet(plotSettings, plot_style_name);
                }
                
                // remove unloaded (ie empty) xrefs
                if (!custom_settings.KeepUnloadedXrefs) {
                    RemoveUnloadedXrefs();
                }

                TD_Db.oddbEvaluateFields(_db_file, 127);
                
                // Paper choice: a named device and media come first. Failing that, explicit page
                // size and margins are used and turn on zoom-to-extents. With neither, default
                // page params are used and zoom-to-extents is cleared.
                if (custom_settings.PlotDeviceInfo != null) {
                    try {
                        validator.setPlotCfgName(plotSettings, custom_settings.PlotDeviceInfo.DeviceName, custom_settings.PlotDeviceInfo.MediaName);
                    } catch (Exception e) {
                        throw new Exception($"Failed to set plot cfg name '{custom_settings.PlotDeviceInfo.DeviceName}', '{custom_settings.PlotDeviceInfo.MediaName}'. Error: {e.Message}");
                    }
                    plotSettings.getPlotPaperSize(out var paper_width, out var paper_height);
                    // On landscape paper the requested rotation is swapped, 0 with 90 and 180 with
                    // 270. A 420 by 297 sheet with 0 requested plots at 90. The swap is written
                    // into custom_settings, so the caller's object keeps the adjusted value.
                    if (paper_width > paper_height) {
                        switch (custom_settings.PlotRotation) {
                            case TeighaPlotRotation._0degrees:
                                custom_settings.PlotRotation = TeighaPlotRotation._90degrees;
                                break;
                            case TeighaPlotRotation._90degrees:
                                custom_settings.PlotRotation = TeighaPlotRotation._0degrees;
                                break;
                            case TeighaPlotRotation._180degrees:
                                custom_settings.PlotRotation = TeighaPlotRotation._270degrees;
                                break;
                            case TeighaPlotRotation._270degrees:
                                custom_settings.PlotRotation = TeighaPlotRotation._180degrees;
                                break;
                        }
                    }

                    validator.setPlotRotation(plotSettings, custom_settings.PlotRotation);
                } else if (custom_settings.PageParams != null) {
                    pPageParams.@set(custom_settings.PageParams.PaperWidth, custom_settings.PageParams.PaperHeight, custom_settings.PageParams.LeftMargin, custom_settings.PageParams.RightMargin,
                        custom_settings.PageParams.TopMargin, custom_settings.PageParams.BottomMargin);
                    zoom_to_extents = true;
                    validator.setPlotRotation(plotSettings, custom_settings.PlotRotation);
                }

                pdfParams.pageParams().Add(pPageParams);

                // Sets or clears zoom-to-extents on top of the flags taken from custom_settings.
                if (zoom_to_extents) {
                    pdfParams.setExportFlags(pdfParams.exportFlags() | PDFExportParams.PDFExportFlags.kZoomToExtentsMode);
                } else {
                    pdfParams.setExportFlags(pdfParams.exportFlags() & ~PDFExportParams.PDFExportFlags.kZoomToExtentsMode);
                }

                // The output file is created, or replaced if it exists, before export. It is
                // deleted if the export fails.
                using (var fOut = Teigha.Core.Globals.odrxSystemServices().createFile(output_file, FileAccessMode.kFileWrite, FileShareMode.kShareDenyNo, FileCreationDisposition.kCreateAlways)) {
                    pdfParams.setOutput(fOut);

                    OdPdfExport pdfExport = new Teigha.Core.PdfExportModule(OdRxModule.getCPtr(pdfExportmodule).Handle, false).create();
                    var ers = pdfExport.exportPdf(pdfParams);
                    // On the page-limit code the export is retried once. Zoom-to-extents is
                    // forced, and pPageParams is reset from the layout's paper size and margins.
                    // The layout's rotation, origin, window area, centring and plot type are
                    // copied into its plot settings through the validator.
                    if (ers == PDF_EXPORT_PAGE_LIMIT_ERROR) {
                        pdfParams.setExportFlags(pdfParams.exportFlags() | PDFExportParams.PDFExportFlags.kZoomToExtentsMode);
                        mpLayout.getPlotPaperSize(out var pw, out var ph);
                        mpLayout.getPlotPaperMargins(out var pml, out var pmb, out var pmr, out var pmt);
                        pPageParams.@set(pw, ph, pml, pmr, pmt, pmb);

                        var orientation = mpLayout.plotRotation();
                        validator.setPlotRotation(plotSettings, orientation);

                        mpLayout.getPlotOrigin(out var ox, out var oy);
                        validator.setPlotOrigin(plotSettings, ox, oy);

                        mpLayout.getPlotWindowArea(out var wminx, out var wminy, out var wmaxx, out var wmaxy);
                        validator.setPlotWindowArea(plotSettings, wminx, wminy, wmaxx, wmaxy);
                        var centered = mpLayout.plotCentered();
                        validator.setPlotCentered(plotSettings, centered);
                        var plot_type = mpLayout.plotType();
                        validator.setPlotType(plotSettings, plot_type);

                        ers = pdfExport.exportPdf(pdfParams);
                    }

                    // Any remaining nonzero result deletes the partial output and throws with the
                    // library's text for that code.
                    if (ers != 0) {
                        var error = pdfExport.exportPdfErrorCode(ers);
                        var message = string.Format("Error number : {0}. \n {1}", ers, error);
                        Contracts.IO.File.SafeDelete(output_file);
                        throw new Exception(message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the loaded module, or throws naming it when the linker returns null.
        /// </summary>
        private OdRxModule LoadModule(string module_name) {
            var module = Teigha.Core.Globals.odrxDynamicLinker().loadModule(module_name);
            if (module == null) {
                throw new Exception($"'{module_name}' module not loaded");
            }

            return module;
        }

        private bool ValidateLayoutPlotter(OdDbLayout layout, OdStringArray devices) {
            var plotter_name = layout.getPlotCfgName();
            var media_name = layout.getCanonicalMediaName();

            return !plotter_name.Equals(NO_PLOT_DEVICE_NAME, StringComparison.CurrentCultureIgnoreCase)
                   && devices.Contains(plotter_name)
                   && !string.IsNullOrWhiteSpace(media_name);
        }

        /// <summary>
        /// Maps each plot device to its media, from canonical name to localised name. A standalone
        /// plot settings object is used, so no layout in the drawing is changed. Repeated media
        /// names for a device keep their first localised name.
        /// </summary>
        public override Dictionary<string, Dictionary<string, string>> GetPlotDevices() {
            Initialise();
            LoadModule(PLOT_SETTINGS_VALIDATOR_MOD);

            var device_list = new Dictionary<string, Dictionary<string, string>>();

            var validator = _app_services.plotSettingsValidator();
            var devices = new OdStringArray();
            validator.plotDeviceList(devices);

            var plotSettings = OdDbPlotSettings.createObject();

            foreach (var device in devices) {
                device_list.Add(device, new Dictionary<string, string>());

                validator.setPlotCfgName(plotSettings, device);

                var media_list = new OdStringArray();
                validator.canonicalMediaNameList(plotSettings, media_list);
                foreach (var media_canonical_name in media_list) {
                    var media_friendly_name = validator.getLocaleMediaName(plotSettings, media_canonical_name);
                    if (!device_list[device].ContainsKey(media_canonical_name)) {
                        device_list[device].Add(media_canonical_name, media_friendly_name);
                    }
                }
            }

            return device_list;
        }

        public override void MergeFiles(List<string> files, string output_file) {
            throw new NotImplementedException("Can't merge files for this file format");
        }

        /// <summary>
        /// Splits a data link's connection string into a file path and the details after it, so the
        /// path can be replaced while the details are kept.
        /// </summary>
        private class DataLink {
            private readonly OdDbDataLink _data_link;
            private readonly string _link_details;

            /// <summary>
            /// Handles three cases. A managed link is split at DATA_LINK into path and details. A
            /// .dxe connection string is taken whole as the path. Otherwise the tooltip's third
            /// line supplies the file name that locates where the details start. With fewer than
            /// three tooltip lines, FilePath stays null and callers skip the link.
            /// </summary>
            public DataLink(OdDbDataLink data_link) {
                FilePath = null;
                _data_link = data_link;

                var connection_string = data_link.connectionString();
                if (connection_string.StartsWith("Synergy12d://", StringComparison.CurrentCultureIgnoreCase)) {
                    var parts = connection_string.Split(new[] {DATA_LINK}, StringSplitOptions.None);
                    FilePath = parts[0];
                    _link_details = parts[1];
                    return;
                }

                if (connection_string.EndsWith(".dxe", StringComparison.CurrentCultureIgnoreCase)) {
                    _link_details = "";
                    FilePath = connection_string;
                    return;
                }

                var tool_tip = data_link.getToolTip();
                var tool_tip_lines = tool_tip.Split('\n');

                // Drawing url name, sheet name, file url name
                if (tool_tip_lines.Length < 3) {
                    return;
                }

                // An empty file name on the third tooltip line throws, and the exception
                // propagates to whichever scan created this DataLink.
                var provided_file_name = Contracts.IO.Path.GetFileName(tool_tip_lines[2]);
                if (string.IsNullOrWhiteSpace(provided_file_name)) {
                    throw new Exception("Unable to get DWG file data link file name: File name was null, empty or whitespace");
                }

                // Link details are whatever follows the last occurrence of the tooltip's file name
                // in the connection string. For example, with the file name "a.xlsx" and the
                // connection string "C:\x\a.xlsx!Sheet1", the details are "!Sheet1". If the name
                // is absent, there are no details.
                var name_pos = connection_string.LastIndexOf(provided_file_name, StringComparison.CurrentCultureIgnoreCase);
                _link_details = name_pos < 0 ? "" : connection_string.Substring(name_pos + provided_file_name.Length);

                // The path is everything before the first occurrence of the details, so
                // C:\x\a.xlsx!Sheet1 gives C:\x\a.xlsx. When the details are empty or not found,
                // the whole connection string becomes the path.
                if (!string.IsNullOrWhiteSpace(_link_details) 
                    && connection_string.IndexOf(_link_details, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) {
                    FilePath = connection_string.Substring(0, connection_string.IndexOf(_link_details, StringComparison.CurrentCultureIgnoreCase));
                    return;
                }

                FilePath = connection_string;
            }

            public string FilePath { get; private set; }

            /// <summary>
            /// Rebuilds the string from the new path and the stored details, with DATA_LINK between
            /// them only when the new path is a managed link. With details !Sheet1, a managed path
            /// P gives P?datalink=!Sheet1, which the constructor splits back into P and !Sheet1. A
            /// plain path Q gives Q!Sheet1.
            /// </summary>
            public void UpdateConnectionString(string new_file_path) {
                FilePath = new_file_path;
                if (FilePath.StartsWith("Synergy12d://", StringComparison.CurrentCultureIgnoreCase)) {
                    _data_link.setConnectionString(FilePath + DATA_LINK + _link_details);
                } else {
                    _data_link.setConnectionString(FilePath + _link_details);
                }
            }
        }
    }
}
