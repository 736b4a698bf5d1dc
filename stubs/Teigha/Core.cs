// Stands in for the CAD SDK's core runtime (Teigha, Teigha.Core): services, modules, licence
// call and the PDF export module. A plain stand-in: it writes each layout's text, not a rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Teigha.TD;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Teigha
{
    public class OdError : Exception
    {
        public OdError(string message) : base(message) { }
    }
}

namespace Teigha.Core
{
    // Values match System.IO's FileAccess, FileShare and FileMode.
    [Flags] public enum FileAccessMode { kFileRead = 1, kFileWrite = 2 }
    public enum FileShareMode { kShareDenyNo = 3 }
    public enum FileCreationDisposition { kCreateAlways = 2, kOpenExisting = 3 }

    public class OdStringArray : List<string> { }

    public class OdRxObject : IDisposable
    {
        // The handle is a GC handle on the wrapper; whoever is given it resolves it once.
        public static HandleRef getCPtr(OdRxObject obj) =>
            new HandleRef(obj, obj == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(obj)));

        internal static OdRxObject FromHandle(IntPtr ptr) {
            var handle = GCHandle.FromIntPtr(ptr);
            var obj = (OdRxObject) handle.Target;
            handle.Free();
            return obj;
        }

        public virtual void Dispose() { }
    }

    public class OdRxModule : OdRxObject
    {
        internal readonly string Name;
        internal OdRxModule(string name) { Name = name; }
    }

    public class OdRxDynamicLinker : OdRxObject
    {
        static readonly string[] Known = { "TD_PdfExport", "PlotSettingsValidator", "ExFieldEvaluator" };
        internal readonly HashSet<string> Loaded = new HashSet<string>();

        public OdRxModule loadModule(string name, bool silent = true) {
            if (!Known.Contains(name)) return null;
            Loaded.Add(name);
            return new OdRxModule(name);
        }

        public OdRxModule loadApp(string name, bool silent = true) => loadModule(name, silent);
    }

    public class OdStreamBuf : OdRxObject
    {
        internal readonly Stream Stream;
        internal OdStreamBuf(Stream stream) { Stream = stream; }
        public override void Dispose() => Stream.Dispose();
    }

    public class RxSystemServicesImpl : OdRxObject
    {
        public OdStreamBuf createFile(string path, FileAccessMode access, FileShareMode share, FileCreationDisposition disposition) =>
            new OdStreamBuf(new FileStream(path, (FileMode) disposition, (FileAccess) access, (FileShare) share));
    }

    public static class Globals
    {
        internal static RxSystemServicesImpl Services;
        static OdRxDynamicLinker _linker = new OdRxDynamicLinker();

        // Nothing here checks or reports an activation.
        public static void odActivate(string userInfo, string userSignature) { }

        public static OdRxDynamicLinker odrxDynamicLinker() => _linker;

        public static RxSystemServicesImpl odrxSystemServices() => Services ?? (Services = new RxSystemServicesImpl());

        internal static void Uninit() => _linker = new OdRxDynamicLinker();
    }

    public static class Helpers
    {
        public static void odUninit() => Globals.Uninit();
    }

    public class MemoryTransaction { }

    // Wrappers here are plain managed objects, so transactions only keep count of themselves.
    public class MemoryManager
    {
        static readonly MemoryManager _instance = new MemoryManager();
        readonly List<MemoryTransaction> _open = new List<MemoryTransaction>();

        public static MemoryManager GetMemoryManager() => _instance;

        public MemoryTransaction StartTransaction() {
            var t = new MemoryTransaction();
            _open.Add(t);
            return t;
        }

        public void StopTransaction(MemoryTransaction t) => _open.Remove(t);
        public void StopAll() => _open.Clear();
    }

    public class OdGeExtents3d { }

    /// <summary>Paper size and margins in millimetres; 0 x 0 means no page size.</summary>
    public class OdGsPageParams
    {
        internal double W, H, L, R, T, B;

        public void set(double w, double h, double l = 0, double r = 0, double t = 0, double b = 0) {
            W = w; H = h; L = l; R = r; T = t; B = b;
        }
    }

    public class OdGsPageParamsArray : List<OdGsPageParams>
    {
        public void resize(uint size) {
            while (Count > size) RemoveAt(Count - 1);
            while (Count < size) Add(new OdGsPageParams());
        }
    }

    public static class AllPalettes
    {
        // A fresh 256-entry palette, all black: the stand-in draws text only.
        public static uint[] getLightPalette() => new uint[256];
    }

    public class PDFExportParams : OdRxObject
    {
        public enum PDFExportVersions { kPDFv1_4, kPDFv1_5 }
        [Flags] public enum PDFExportFlags { kSHXTextAsGeometry = 2, kTTFTextAsGeometry = 4, kFlateCompression = 8, kASCIIHexEncoding = 16, kZoomToExtentsMode = 64 }
        public enum ExportHatchesType { }

        internal OdDbDatabase Db;
        internal OdStreamBuf Output;
        PDFExportFlags _flags;
        readonly OdStringArray _layouts = new OdStringArray();
        readonly OdGsPageParamsArray _pages = new OdGsPageParamsArray();

        public uint[] Palette { get; set; }
        public void setDatabase(OdDbDatabase db) => Db = db;
        public void setOutput(OdStreamBuf output) => Output = output;
        public void setExportFlags(PDFExportFlags flags) => _flags = flags;
        public PDFExportFlags exportFlags() => _flags;
        public OdStringArray layouts() => _layouts;
        public OdGsPageParamsArray pageParams() => _pages;

        // Version, metadata, resolutions and hatch modes change nothing in a text-only PDF.
        public void setVersion(PDFExportVersions v) { }
        public void setTitle(string s) { }
        public void setAuthor(string s) { }
        public void setSubject(string s) { }
        public void setKeywords(string s) { }
        public void setCreator(string s) { }
        public void setProducer(string s) { }
        public void setColorImagesDPI(int dpi) { }
        public void setBWImagesDPI(int dpi) { }
        public void setGeomDPI(int dpi) { }
        public void setHatchDPI(int dpi) { }
        public void setDCTCompression(bool b) { }
        public void setSolidHatchesExportType(ExportHatchesType t) { }
        public void setGradientHatchesExportType(ExportHatchesType t) { }
        public void setOtherHatchesExportType(ExportHatchesType t) { }
    }

    public class PdfExportModule : OdRxObject
    {
        /// <summary>
        /// cMemoryOwn is ignored here, and cPtr only gives back and frees the handle that getCPtr
        /// allocated. In the SDK's .NET wrapper the flag decides whether disposing the object also
        /// releases the native module.
        /// </summary>
        public PdfExportModule(IntPtr cPtr, bool cMemoryOwn) { FromHandle(cPtr); }
        public OdPdfExport create() => new OdPdfExport();
    }

    public class OdPdfExport : OdRxObject
    {
        const uint PageLimit = 0x10008, LayoutNotFound = 0x10009;

        /// <summary>
        /// One page per layout (the active one when none is named) with the layout's texts, top
        /// down. The page is the page params' size, else the layout's paper, else A4 when zooming
        /// to extents; with none of them the export fails with the page-limit error.
        /// </summary>
        public uint exportPdf(PDFExportParams p) {
            var names = p.layouts().Count > 0 ? p.layouts() : new List<string> { p.Db.findActiveLayout(true) };
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            for (var i = 0; i < names.Count; i++) {
                var layout = p.Db.Layout(names[i]);
                if (layout == null) return LayoutNotFound;
                var pp = i < p.pageParams().Count ? p.pageParams()[i] : new OdGsPageParams();
                double w = pp.W, h = pp.H;
                if (w <= 0 || h <= 0) layout.getPlotPaperSize(out w, out h);
                if (w <= 0 || h <= 0) {
                    if ((p.exportFlags() & PDFExportParams.PDFExportFlags.kZoomToExtentsMode) == 0) return PageLimit;
                    w = 210; h = 297;
                }
                if ((int) layout.plotRotation() % 2 == 1) { var t = w; w = h; h = t; }
                var page = builder.AddPage(w * 72 / 25.4, h * 72 / 25.4);
                var y = (h - pp.T) * 72 / 25.4 - 20;
                foreach (var line in layout.Texts().SelectMany(s => s.Split(new[] { "\\P", "\n" }, StringSplitOptions.None))) {
                    page.AddText(new string(line.Select(c => c < 256 ? c : '?').ToArray()), 10, new PdfPoint(pp.L * 72 / 25.4 + 20, y), font);
                    y -= 14;
                }
            }
            var bytes = builder.Build();
            p.Output.Stream.Write(bytes, 0, bytes.Length);
            return 0;
        }

        public string exportPdfErrorCode(uint code) =>
            code == PageLimit ? "The page has no size: no page parameters, no layout paper and no zoom to extents."
            : code == LayoutNotFound ? "A layout to export is not in the drawing." : "Unknown error.";
    }
}
