/*
 * Adapts PDF files to the DocManagerBase document manager contract, and most overrides either do
 * nothing, return empty or fixed results, or throw NotImplementedException. Open only records the
 * file path, which CreateIndexableFile and CreateLINZTiffFrom read later, so Open must run before
 * them. Each real operation gets a native PDF library from CreateLibrary and disposes it through
 * the nested wrapper when it finishes. The static license key set by SetPDFKey is applied every
 * time a library is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Contracts.Data;
using Contracts.DocManagement;
using Contracts.Responses;
using Path = Contracts.IO.Path;
using File = Contracts.IO.File;

namespace ProxyDocManager.Managers
{
    public class PDFManager : DocManagerBase
    {
        /// <summary>
        /// Ties the native library's lifetime to a using block: Dispose calls ReleaseLibrary, so
        /// Library must not be used after disposal.
        /// </summary>
        public class PDFLibrary : IDisposable
        {
            private DebenuPDFLibraryDLL1211.PDFLibrary _lib;

            public PDFLibrary(DebenuPDFLibraryDLL1211.PDFLibrary lib)
            {
                _lib = lib;
            }

            public DebenuPDFLibraryDLL1211.PDFLibrary Library
            {
                get
                {
                    return _lib;
                }
            }

            public void Dispose()
            {
                _lib.ReleaseLibrary();
            }
        }

        /// <summary>
        /// Shared by all instances; CreateLibrary passes it to UnlockKey, so SetPDFKey must run
        /// before a library is created for a new key to apply to it.
        /// </summary>
        static string _pdf_key = "";
        /// <summary>
        /// When true, CreateIndexableFile runs the external pdftotext.exe instead of the in-process
        /// library; being static, it governs every instance.
        /// </summary>
        static bool _use_index_workaround = false;
        /// <summary>
        /// Directory that receives the text files written by CreateIndexableFile.
        /// </summary>
        private string _temp_path;
        /// <summary>
        /// Path recorded by Open and read by CreateIndexableFile and CreateLINZTiffFrom; it stays
        /// empty until Open runs.
        /// </summary>
        private string _file = "";

        public PDFManager(string temp_path)
        {
            _temp_path = temp_path;
        }

        public override bool CanCreateFileFrom()
        {
            return false;
        }

        public override bool CanSupportManagedAttributes()
        {
            return false;
        }

        /// <summary>
        /// Picks the native DLL that matches the process bitness, because a process can only load a
        /// DLL of its own bitness. The caller owns the returned wrapper and must dispose it to
        /// release the library.
        /// </summary>
        public static PDFLibrary CreateLibrary()
        {
            DebenuPDFLibraryDLL1211.PDFLibrary lib = null;

            if (Environment.Is64BitProcess)
            {
                lib = new DebenuPDFLibraryDLL1211.PDFLibrary(
                    "DebenuPDFLibrary64DLL1211.dll");
            }
            else
            {
                lib = new DebenuPDFLibraryDLL1211.PDFLibrary(
                    "DebenuPDFLibraryDLL1211.dll");
            }

            //Unlock the component - no trial limitation.
            lib.UnlockKey(_pdf_key);

            return new PDFLibrary(lib);
        }

        /// <summary>
        /// Static, so the new key affects every later CreateLibrary call from any instance.
        /// </summary>
        public static void SetPDFKey(string key)
        {
            _pdf_key = key;
        }

        /// <summary>
        /// Ignores file_name, read_only and index_only and returns a default response without
        /// touching the file, so a missing or unreadable file only shows up in later operations.
        /// </summary>
        public override OperationResponse Open(
            string file_name, string file, bool read_only, bool index_only)
        {
            _file = file;

            return new OperationResponse();
        }

        public override DocumentSpecificData GetDocumentSpecificData()
        {
            return null;
        }

        public override bool CanSupportReferences()
        {
            return true;
        }

        public override bool CanProvideStandardAttributes()
        {
            return false;
        }

        public override bool FindReferences()
        {
            return false;
        }

        /// <summary>
        /// Always fails, with a fixed message for the caller to show.
        /// </summary>
        public override bool CreateFile(string file ,out string error_message)
        {
            error_message = "This file type does not support automatic " +
                "document creation!";
            return false;
        }

        public override void CreateFileFrom(string target_file,
			EntityID original_id, out bool ref_original)
		{
			ref_original = false;
		}

        public override List<DocType> GetAvailableTypes(string extension)
        {
            return new List<DocType>();
        }

        public override DocumentType GetDocumentType()
        {
            return DocumentType.PDF;
        }

        public override List<string> GetPlaceHolders()
        {
            return new List<string>();
        }

        public override List<string> GetReferences()
        {
            return new List<string>();
        }

        public override IDictionary<string, object> GetStandardAttributes()
        {
            return new Dictionary<string, object>();
        }

		public override List<DocLayoutReference> GetLayouts()
		{
			throw new NotImplementedException(
				"Can't get layout names for this file format");
		}

		public override Dictionary<string, Dictionary<string, string>>
			GetPlotDevices()
		{
			throw new NotImplementedException("Can't plot devices for this file " +
				"format");
		}

		public override List<DocReference> GetUnmanagedReferences()
		{
			return new List<DocReference>();
		}

		public override void ManageReferences(Dictionary<string,
			EntityID> ref_updates)
		{

		}

        public override bool SubstituteAttributePlaceholders(
            List<FilePlaceHolder> attrib_place_holders,
            out string err_message)
        {
            err_message = "";

            return true;
        }

		public override bool SubstitutePlainTextPlaceholders(
			Dictionary<string, string> place_holders, out string err_message)
		{
			err_message = "";
			return true;
		}

		public override void UpdateAttributes(
            Dictionary<string, string> name_values)
        {

        }

		public override void UpdateAttributes(
			List<EmbeddedFileAttribute> attribs)
		{

		}

		public override void UpdateCADBlockAttributes(
			List<EmbeddedFileAttribute> attribs)
		{
			throw new NotImplementedException("Can't update CAD Block " +
				"Attributes, wrong file format");
		}

        public override void RemoveReferences(
            Dictionary<ReferenceType, HashSet<string>> refs_to_remove)
        {
            throw new NotImplementedException("Can't remove references, wrong " +
				"file format");
        }

		public override void UpdateReferencedFiles(
			Dictionary<string, string> resolved_refs)
		{

		}

		public override void BeginSave()
		{

		}

		public override void EndSave(string file)
		{

		}

		public override void CancelSave()
		{

		}

		/// <summary>
		/// Accepts any path without inspecting it.
		/// </summary>
		public override bool CanHandle(string file)
		{
			return true;
		}

		public override List<EmbeddedFileAttribute> FindAttributes()
		{
			return new List<EmbeddedFileAttribute>();
		}

        /// <summary>
        /// Writes the text of the opened file to a new file under _temp_path and returns its path,
        /// which the caller then owns. Returns null when the library cannot open the file or when
        /// any step throws.
        /// </summary>
        public override string CreateIndexableFile()
        {
            
            // A GUID file name keeps calls that share one temp directory from overwriting each
            // other's output.
            string path = Path.Combine(new string[] { _temp_path, Guid.NewGuid().ToString() });
            int pdf_file_ref = 0;
            
            try
            {
                if (_use_index_workaround)
                {
                    // The tool is looked for next to the entry assembly, not on the system path.
                    string exe = Path.Combine(new string[] { Path.GetDirectoryName(
                        Assembly.GetEntryAssembly().Location), "pdftotext.exe" });

                    // Both paths are quoted so that spaces in them survive argument parsing; the
                    // tool gets the input path first and the output path second.
                    string inputs = string.Format("\"{0}\" \"{1}\"", _file,
                        path);
                    Process process = new Process();
                    process.StartInfo = new ProcessStartInfo(exe, inputs);
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    // Blocks until the tool exits, so the output is finished before the path is
                    // returned.
                    process.WaitForExit();
                }
                else
                {
                    using (var lib = CreateLibrary())
                    {
                        // A return of 0 means the open failed: there is no text to index.
                        pdf_file_ref = lib.Library.DAOpenFileReadOnly(_file, "");
                        if (pdf_file_ref == 0)
                        {
                            // Returning here, before the StreamWriter exists, leaves no empty file
                            // behind in the temp directory.
                            return null;
                        }

                        using (var writer = new StreamWriter(path))
                        {
                            // Pages are numbered from 1, so a 3-page file is read as pages 1, 2
                            // and 3. Their text is written back to back with no separator.
                            int page_count = lib.Library.DAGetPageCount(pdf_file_ref);

                            for (int i = 1; i <= page_count; i++)
                            {
                                int page_ref = lib.Library.DAFindPage(pdf_file_ref, i);
                                string txt = lib.Library.DAExtractPageText(pdf_file_ref, page_ref, 8);
                                writer.Write(txt);
                            }
                        }

                        if (pdf_file_ref != 0)
                        {
                            // Runs after the writer block has closed the output file, and before
                            // the library is released at the end of the using block.
                            lib.Library.DACloseFile(pdf_file_ref);
                        }
                    }
                }

                return path;
            }
            catch (Exception)
            {
                // Removes any partial output so that a failed extraction leaves nothing in the
                // temp directory.
                if(File.Exists(path))
                {
                    File.Delete(path, false);
                }

                return null;
            }
        }

        /// <summary>
        /// Renders every page of the file recorded by Open into one multipage TIFF. The page range
        /// is built from the page count, so a 4-page file gives "1-4".
        /// </summary>
        public override void CreateLINZTiffFrom(string new_file)
        {
            using (var lib = CreateLibrary())
            {
                lib.Library.LoadFromFile(_file, "");
                string pagerange = "1-" + lib.Library.PageCount().ToString();

                lib.Library.RenderAsMultipageTIFFToFile(300,
                     pagerange,
                    1,
                    0,
                    new_file);
            }
        }

        public override void CreateCSV(string new_file)
        {
            throw new NotImplementedException("Can't convert to CSV for this file " +
                "format");
        }
        
		public override void CADPublish(string output_file, 
			Dictionary<string, string> layout_names, string plot_style_directory,
			CADPublishSettings custom_settings)
		{
			throw new NotImplementedException("Can't publish for this file format");
		}

        protected override void DoDispose()
        {
            
        }

        /// <summary>
        /// Renders only the first page of the pdf argument, not the file recorded by Open, into
        /// output. Returns true only when both the open and the render succeed; any exception
        /// yields false.
        /// </summary>
        public bool GetPreview(string pdf, string output)
        {
            using (var lib = CreateLibrary())
            {
                int pdf_file_ref = 0;
                try
                {
                    // The renderer DLL is chosen by process bitness, for the same reason as in
                    // CreateLibrary.
                    if (Environment.Is64BitProcess)
                    {
                        //Specify 64-bit version of DPL renderer.
                        lib.Library.SetDPLRFileName("DebenuPDFRenderer64DLL1211.dll");
                    }
                    else
                    {
                        //Specify 32-bit version of DPL renderer.
                        lib.Library.SetDPLRFileName("DebenuPDFRendererDLL1211.dll");
                    }

                    lib.Library.SelectRenderer(3);

                    pdf_file_ref = lib.Library.DAOpenFileReadOnly(pdf, "");

                    if (pdf_file_ref == 0)
                    {
                        return false;
                    }

                    int page_ref = lib.Library.DAFindPage(pdf_file_ref, 1);

                    if (lib.Library.DARenderPageToFile(pdf_file_ref, page_ref, 5, 96,
                        output) == 0)
                    {
                        return false;
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    // Runs on every path, including the early return after a failed render.
                    // Because this finally sits inside the using block, the document is closed
                    // before the library is released.
                    if (pdf_file_ref != 0)
                    {
                        lib.Library.DACloseFile(pdf_file_ref);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the paths to a named list in the order given and merges them into output_file. A
        /// failed merge is retried once, and a second failure throws.
        /// </summary>
        public override void MergeFiles(List<string> files, string output_file)
        {
            using (var lib = CreateLibrary())
            {
	            foreach (string file in files)
	            {
		            // MergeFileList below uses the same list name. Each call creates its own
		            // library instance.
		            lib.Library.AddToFileList("FilesToMerge", file);
	            }

	            //Merge everthing in our file list into OUTPUT_FILE
	            if (lib.Library.MergeFileList("FilesToMerge", output_file) == 0)
	            {
		            //Try again if it failed first time
		            if (lib.Library.MergeFileList("FilesToMerge", output_file) == 0)
			            throw new Exception("PDF merge failed");
	            }
            }

        }
    }
}
