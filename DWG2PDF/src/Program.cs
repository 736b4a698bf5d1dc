/*
 * Converts a DWG drawing to a PDF file from the command line, given an input path and an output
 * path. Main checks the arguments, starts a memory transaction, builds SystemServices (whose
 * constructor activates the SDK), initializes the SDK and loads the PDF export module. It then
 * reads the drawing, fills PDFExportParams with the database, an output stream, flags, a palette
 * and the active layout, and runs the exporter. After a successful export it ends the transaction,
 * forces finalizers, stops the memory manager and uninitializes before exiting.
 */
using System;
using System.IO;
using Teigha;
using Teigha.Core;

namespace DWG2PDF
{
    class Program
    {
        private static SystemServices _system_services;

        private static Teigha.TD.ExHostAppServices _app_services;

        private static Teigha.TD.OdDbDatabase _db_file;

        private static MemoryManager _mm;

        private static MemoryTransaction _trans;

        static void Main(string[] args)
        {
            // Exactly two arguments are accepted; anything else exits with code 1 before the SDK
            // is touched.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Invalid syntax! Expecting DWG2PDF InputFile OutputFile");
                System.Environment.Exit(1);
            }

            try
            {
                // A missing input is thrown into the catch below, so it prints "Unknown error,
                // Input file does not exist!" and exits with code 1.
                if (!System.IO.File.Exists(args[0]))
                {
                    throw new Exception("Input file does not exist!");
                }

                _mm = MemoryManager.GetMemoryManager();

                _trans = _mm.StartTransaction();

                _app_services = new Teigha.TD.ExHostAppServices();

                _app_services.disableOutput(true);

                _system_services = new SystemServices();

                // The SDK is initialized with the services object built above, ahead of loading
                // modules and reading the drawing.
                Teigha.TD.TD_Db.odInitialize(_system_services);

                OdRxModule pdfsExportModule = Globals.odrxDynamicLinker().loadApp("TD_PdfExport");

                _db_file = _app_services.readFile(args[0], true, true, FileShareMode.kShareDenyNo);

                // Setting Export Parameters
                using (PDFExportParams pdfParams = new PDFExportParams())
                {
                    OdGsPageParams pp = new OdGsPageParams();

                    // The flag is fixed at true, so setVersion below receives kPDFv1_5.
                    bool bThreeDExportPerspective = true;

                    // Required
                    pdfParams.setDatabase(_db_file);

                    // Version
                    pdfParams.setVersion(
                        bThreeDExportPerspective ?
                            PDFExportParams.PDFExportVersions.kPDFv1_5 :
                            PDFExportParams.PDFExportVersions.kPDFv1_4);
                    
                    // kCreateAlways creates the output file or overwrites it on each run.
                    using (OdStreamBuf stream_out = Globals.odrxSystemServices().createFile(args[1],
                        FileAccessMode.kFileWrite,
                        FileShareMode.kShareDenyNo,
                        FileCreationDisposition.kCreateAlways))
                    {
                        // Required
                        pdfParams.setOutput(stream_out);

                        // Export flags
                        pdfParams.setExportFlags(
                            PDFExportParams.PDFExportFlags.kTTFTextAsGeometry |
                            PDFExportParams.PDFExportFlags.kSHXTextAsGeometry |
                            PDFExportParams.PDFExportFlags.kFlateCompression |
                            PDFExportParams.PDFExportFlags.kASCIIHexEncoding |
                            PDFExportParams.PDFExportFlags.kZoomToExtentsMode);

                        // Optional parameters.
                        pdfParams.setTitle("");
                        pdfParams.setAuthor("");
                        pdfParams.setSubject("");
                        pdfParams.setKeywords("");
                        pdfParams.setCreator("");
                        pdfParams.setProducer("");

                        // Entry 255 of the light palette is replaced before the palette is
                        // assigned to the export parameters.
                        var srcPalette = AllPalettes.getLightPalette();
                        srcPalette[255] = 16777215;
                        pdfParams.Palette = srcPalette;
                        pdfParams.layouts().Add(_db_file.findActiveLayout(true));
                        // Only the active layout is added, so count is 1 here; Math.Max keeps at
                        // least one page-params entry even for an empty list.
                        var count = Math.Max(1, (uint)pdfParams.layouts().Count);
                        
                        OdGsPageParams thumbnailPageParams = new OdGsPageParams();
                        thumbnailPageParams.set(210.0, 295.0);
                        pdfParams.pageParams().resize(count);

                        // The exporter is created from the native handle of the module that
                        // loadApp returned above.
                        OdPdfExport exporter = new PdfExportModule(OdRxModule.getCPtr(pdfsExportModule).Handle, false).create();

                        // Export PDF with parameters passed
                        var result = exporter.exportPdf(pdfParams);
                        // Error of PDF export
                        if (result != 0)
                        {
                            // A non-zero result is turned into text, the partly written output
                            // file is deleted, and the message is thrown to the catch below, which
                            // prefixes "Unknown error, ".
                            string resultStr = exporter.exportPdfErrorCode(result);
                            string message = string.Format("Error number : {0}. \n {1}", result, resultStr);
                            // Code 0x10008 gets an extra hint pointing at zoom to extents or the
                            // layout's page setup.
                            if (result == 0x10008)
                            {
                                message += "\nPlease enable Zoom to extents check box or\ndefine page parameters for layout in page setup dialog.";
                            }
                            System.IO.File.Delete(args[1]);
                            throw new Exception(message);
                        }

                        if (_trans != null)
                        {
                            // The transaction is ended first, then pending finalizers run before
                            // StopAll stops the memory manager and the SDK is uninitialized.
                            _mm.StopTransaction(_trans);
                        }
                        System.GC.Collect();
                        System.GC.WaitForPendingFinalizers();
                        _mm.StopAll();

                        Teigha.TD.TD_Db.odUninitialize();
                        Helpers.odUninit();
                        _system_services = null;
                        // Exits directly; on a failure the catch below prints the message and
                        // exits with code 1.
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(
                    "Unknown error, " + ex.Message);
                System.Environment.Exit(1);
            }
        }
    }
}
