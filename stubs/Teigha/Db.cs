// Stands in for the CAD SDK's drawing database (Teigha.TD). A plain stand-in: a drawing is a
// small XML file of its own (see README), held in memory as an XDocument that the objects edit.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Teigha.Core;

namespace Teigha.TD
{
    public enum OpenMode { kForRead, kForWrite }
    public enum SaveType { kDwg }
    public enum DwgVersion { vAC12, vAC14, vAC15, vAC18, vAC21, vAC24, vAC27, vAC32 }
    public enum XrefStatus { kXrfNotAnXref, kXrfResolved, kXrfUnloaded, kXrfFileNotFound }
    public enum TeighaPlotRotation { _0degrees, _90degrees, _180degrees, _270degrees }

    public class OdDbBaseHostAppServices : OdRxObject
    {
        public enum FindFileHint { kStyleSheetFile }

        // Plain rule: a file that exists as named is found; anything else is not ("").
        public virtual string findFile(string file_name, OdRxObject pDb, FindFileHint hint) =>
            File.Exists(file_name) ? Path.GetFullPath(file_name) : "";
    }

    public class ExHostAppServices : OdDbBaseHostAppServices
    {
        public void disableOutput(bool disable) { }

        // The whole file is read and closed here, so it is never held open or locked.
        public OdDbDatabase readFile(string file, bool allowCPConversion, bool partialLoad, FileShareMode share) {
            var doc = XDocument.Load(file);
            if (doc.Root.Name != "drawing") throw new OdError("Not a drawing file: " + file);
            return new OdDbDatabase(doc, file) { Host = this };
        }

        public OdDbPlotSettingsValidator plotSettingsValidator() => new OdDbPlotSettingsValidator();
    }

    public static class TD_Db
    {
        public static void odInitialize(RxSystemServicesImpl services) => Globals.Services = services;
        public static void odUninitialize() => Globals.Services = null;

        public static void odDbGetPreviewBitmap(OdStreamBuf stream, OdThumbnailImage image) {
            var thumb = XDocument.Load(stream.Stream).Root.Element("thumbnail");
            if (thumb == null) return;
            var data = Convert.FromBase64String(thumb.Value);
            if ((string) thumb.Attribute("format") == "png") image.png = data; else image.bmp = data;
        }

        public static OdDbDatabaseSummaryInfo oddbGetSummaryInfo(OdDbDatabase db) => new OdDbDatabaseSummaryInfo(db);

        public static void oddbPutSummaryInfo(OdDbDatabaseSummaryInfo info) {
            var root = info.Db.Root;
            root.Elements("custom").Remove();
            root.Add(info.Custom.Select(c => new XElement("custom", new XAttribute("name", c[0]), new XAttribute("value", c[1]))));
        }

        /// <summary>Evaluates every field of the drawing, once the field evaluator is loaded.</summary>
        public static void oddbEvaluateFields(OdDbDatabase db, int context) {
            if (!Globals.odrxDynamicLinker().Loaded.Contains("ExFieldEvaluator")) return;
            foreach (var e in db.Root.Descendants().Where(x => x.Attribute("field") != null))
                e.SetAttributeValue("value", db.Evaluate((string) e.Attribute("field")));
        }
    }

    public class OdDbDatabase : OdRxObject
    {
        internal readonly XDocument Doc;
        internal OdDbBaseHostAppServices Host;
        readonly string _file;
        readonly DwgVersion _original;
        readonly Stack<XElement> _transactions = new Stack<XElement>();

        internal OdDbDatabase(XDocument doc, string file) {
            Doc = doc;
            _file = file;
            _original = (DwgVersion) Enum.Parse(typeof(DwgVersion), (string) doc.Root.Attribute("version") ?? "vAC32");
        }

        internal XElement Root => Doc.Root;

        internal OdDbObjectId Id(XElement e, string kind = null) => new OdDbObjectId(this, e, kind ?? e.Name.LocalName);

        internal OdDbObject Open(XElement e, string kind) {
            OdDbObject o;
            switch (kind) {
                case "blocktable": o = new OdDbBlockTable(); break;
                case "nod": case "layouts": case "dict": case "fields": o = new OdDbDictionary(); break;
                case "block": o = new OdDbBlockTableRecord(); break;
                case "layout": o = new OdDbLayout(); break;
                case "text": o = new OdDbText(); break;
                case "mtext": o = new OdDbMText(); break;
                case "attribute": o = new OdDbAttribute(); break;
                case "insert": o = new OdDbBlockReference(); break;
                case "image": o = new OdDbRasterImageDef(); break;
                case "underlay": o = new OdDbUnderlayDefinition(); break;
                case "datalink": o = new OdDbDataLink(); break;
                case "field": o = new OdDbField(); break;
                default: o = new OdDbObject(); break;
            }
            o.Db = this; o.E = e; o.Kind = kind;
            return o;
        }

        internal OdDbLayout Layout(string name) =>
            Root.Elements("block").Where(b => (string) b.Attribute("layout") == name).Select(b => (OdDbLayout) Open(b, "layout")).FirstOrDefault();

        /// <summary>Plain field rule: \AcVar CustomDP.Name gives that custom property, \AcVar Name
        /// that system variable, anything unknown "####"; text around fields is kept.</summary>
        internal string Evaluate(string code) =>
            Regex.Replace(code, @"%<\\AcVar\s+(CustomDP\.)?([^\s>]+)[^>]*>%", m => {
                var found = m.Groups[1].Success
                    ? Root.Elements("custom").FirstOrDefault(c => (string) c.Attribute("name") == m.Groups[2].Value)
                    : Root.Elements("sysvar").FirstOrDefault(c => string.Equals((string) c.Attribute("name"), m.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
                return (string) found?.Attribute("value") ?? "####";
            });

        public DwgVersion originalFileVersion() => _original;
        public DwgVersion version() => DwgVersion.vAC32;
        public string getFilename() => _file;

        // Thumbnails are never regenerated here, so the stored one is always retained.
        public void setRetainOriginalThumbnailBitmap(bool retain) { }

        public void setThumbnailBitmap(IntPtr data, uint length) {
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, (int) length);
            Root.Elements("thumbnail").Remove();
            Root.Add(new XElement("thumbnail", new XAttribute("format", "bmp"), Convert.ToBase64String(bytes)));
        }

        // The file was read whole on open.
        public void closeInput() { }

        public void startTransaction() => _transactions.Push(new XElement(Root));
        public void endTransaction() => _transactions.Pop();

        public void abortTransaction() {
            var saved = _transactions.Pop();
            Root.ReplaceAll(saved.Attributes(), saved.Nodes());
        }

        public void writeFile(string file, SaveType type, DwgVersion version, bool saveThumbnail) {
            var doc = new XDocument(Doc);
            doc.Root.SetAttributeValue("version", version);
            doc.Save(file);
        }

        public OdDbObjectId getBlockTableId() => Id(Root, "blocktable");
        public OdDbObjectId getNamedObjectsDictionaryId() => Id(Root, "nod");
        public OdDbObjectId getLayoutDictionaryId() => Id(Root, "layouts");

        public string findActiveLayout(bool b) => (string) Root.Attribute("active")
            ?? Root.Elements("block").Where(e => e.Attribute("layout") != null).OrderBy(e => (int?) e.Attribute("tab") ?? 0).Select(e => (string) e.Attribute("layout")).FirstOrDefault();

        public void setSysVar(string name, OdResBuf value) {
            Root.Elements("sysvar").Where(e => (string) e.Attribute("name") == name).Remove();
            Root.Add(new XElement("sysvar", new XAttribute("name", name), new XAttribute("value", value.Value)));
        }

        // The stand-in holds no geometry.
        public void getGeomExtents(OdGeExtents3d extents) { }
    }

    public class OdResBuf : OdRxObject
    {
        public enum ValueType { kRtInt16 }
        internal object Value;
        public static OdResBuf createObject() => new OdResBuf();
        /// <summary>
        /// The type is ignored. The SDK's result buffer records it, but here only the value from
        /// setInt16 is kept, and setSysVar stores that value as text.
        /// </summary>
        public void setRestype(int type) { }
        public void setInt16(short value) => Value = value;
    }

    public class OdDbDatabaseSummaryInfo : OdRxObject
    {
        internal readonly OdDbDatabase Db;
        internal readonly List<string[]> Custom;

        internal OdDbDatabaseSummaryInfo(OdDbDatabase db) {
            Db = db;
            Custom = db.Root.Elements("custom").Select(c => new[] { (string) c.Attribute("name"), (string) c.Attribute("value") }).ToList();
        }

        public int numCustomInfo() => Custom.Count;

        public void getCustomSummaryInfo(int index, ref string key, ref string value) {
            key = Custom[index][0];
            value = Custom[index][1];
        }

        public void setCustomSummaryInfo(string key, string value) {
            var found = Custom.FirstOrDefault(c => c[0] == key);
            if (found != null) found[1] = value; else Custom.Add(new[] { key, value });
        }
    }

    public class OdDbObjectId
    {
        readonly OdDbDatabase _db;
        readonly XElement _e;
        readonly string _kind;

        internal OdDbObjectId(OdDbDatabase db, XElement e, string kind) { _db = db; _e = e; _kind = kind; }

        /// <summary>
        /// The mode is ignored, so an object opened for read can still be edited here. The SDK
        /// refuses changes to an object that is not open for write.
        /// </summary>
        public OdDbObject openObject(OpenMode mode = OpenMode.kForRead) => _db.Open(_e, _kind);
        /// <summary>
        /// In the SDK, safeOpenObject throws where openObject would return null. Here no open ever
        /// fails, so both calls do the same.
        /// </summary>
        public OdDbObject safeOpenObject(OpenMode mode = OpenMode.kForRead) => openObject(mode);
        public bool isErased() => _e.Document == null;
    }

    public class OdDbObjectIdArray : List<OdDbObjectId>
    {
        public OdDbObjectIdArray(List<OdDbObjectId> ids) : base(ids) { }
    }

    /// <summary>A drawing object: its data are the attributes of its XML element E.</summary>
    public class OdDbObject : OdRxObject
    {
        internal OdDbDatabase Db;
        internal XElement E;
        internal string Kind;

        internal string A(string name) => (string) E.Attribute(name) ?? "";
        internal void S(string name, object value) => E.SetAttributeValue(name, value);

        internal double[] N(string name, int count) {
            var v = A(name).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToList();
            while (v.Count < count) v.Add(0);
            return v.ToArray();
        }

        internal void SN(string name, params double[] values) => S(name, string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture))));

        // Plain text replaces the object's field.
        internal void SetText(string value) { S("value", value); S("field", null); }

        public OdDbObjectId objectId() => Db.Id(E, Kind);
        public OdDbObject getFieldDictionary(OpenMode mode) => hasFields() ? Db.Open(E, "fields") : null;
        public bool hasFields() => E.Attribute("field") != null;
        public void removeField(OdDbObjectId id) => S("field", null);

        public void setField(string name, OdDbField field) {
            S("field", field.A("field"));
            field.Db = Db; field.E = E;
        }
    }

    public class OdDbEntity : OdDbObject
    {
        public OdDbObjectId blockId() => Db.Id(E.Ancestors("block").First());
    }

    public class OdDbText : OdDbEntity
    {
        public string textString() => A("value");
        public void setTextString(string value) => SetText(value);
    }

    public class OdDbMText : OdDbEntity
    {
        public string contents() => A("value");
        public void setContents(string value) => SetText(value);
    }

    public class OdDbAttribute : OdDbText
    {
        public string tag() => A("tag");
        public bool isMTextAttribute() => A("mtext") == "true";

        // A detached copy: edits reach the attribute through setMTextAttribute only.
        public OdDbMText getMTextAttribute() => new OdDbMText { Db = Db, E = new XElement(E), Kind = "mtext" };

        public void setMTextAttribute(OdDbMText mtext) {
            S("value", mtext.A("value"));
            S("field", (string) mtext.E.Attribute("field"));
        }
    }

    public class OdDbField : OdDbObject
    {
        [Flags] public enum FieldCodeFlag { kAddMarkers = 0x10, kStripOptions = 0x40, kPreserveFields = 0x80, kTextField = 0x100 }
        public enum EvalOption { kAutomatic }

        // Until setField gives it an owner, a new field keeps its code on an element of its own.
        public static OdDbField createObject() => new OdDbField { E = new XElement("field"), Kind = "field" };

        public void setEvaluationOption(EvalOption option) { }
        public void setFieldCode(string code, FieldCodeFlag flags) => S("field", code);

        /// <summary>The code as stored, with %&lt; &gt;% markers only on kAddMarkers and
        /// without \f "format" options on kStripOptions.</summary>
        public string getFieldCode(FieldCodeFlag flags) {
            var code = A("field");
            if ((flags & FieldCodeFlag.kStripOptions) != 0) code = Regex.Replace(code, @"\s*\\f\s*""[^""]*""", "");
            return (flags & FieldCodeFlag.kAddMarkers) != 0 ? code : code.Replace("%<", "").Replace(">%", "");
        }

        public void evaluate(int context) => S("value", Db.Evaluate(A("field")));
    }

    public class OdDbFieldArray : List<OdDbField> { }

    public class OdDbDictionary : OdDbObject
    {
        IEnumerable<KeyValuePair<string, OdDbObjectId>> Entries() {
            switch (Kind) {
                case "fields": return new[] { new KeyValuePair<string, OdDbObjectId>("TEXT", Db.Id(E, "field")) };
                case "layouts": return E.Elements("block").Where(b => b.Attribute("layout") != null)
                    .Select(b => new KeyValuePair<string, OdDbObjectId>((string) b.Attribute("layout"), Db.Id(b, "layout")));
                case "nod": return E.Elements("dict").Select(d => new KeyValuePair<string, OdDbObjectId>((string) d.Attribute("name"), Db.Id(d)));
                default: return E.Elements().Select(d => new KeyValuePair<string, OdDbObjectId>((string) d.Attribute("name"), Db.Id(d)));
            }
        }

        public OdDbDictionaryIterator newIterator() => new OdDbDictionaryIterator(Entries().ToList());
    }

    public class OdDbDictionaryIterator : OdRxObject
    {
        readonly List<KeyValuePair<string, OdDbObjectId>> _entries;
        int _pos;

        internal OdDbDictionaryIterator(List<KeyValuePair<string, OdDbObjectId>> entries) { _entries = entries; }

        public bool done() => _pos >= _entries.Count;
        public void next() => _pos++;
        public string name() => _entries[_pos].Key;
        public OdDbObjectId objectId() => _entries[_pos].Value;
        public OdDbObject getObject() => objectId().openObject();
    }

    public class OdDbBlockTable : OdDbObject
    {
        public OdDbBlockTableIterator newIterator() => new OdDbBlockTableIterator(E.Elements("block").Select(b => Db.Id(b)).ToList());
    }

    public class OdDbBlockTableIterator : OdRxObject
    {
        readonly List<OdDbObjectId> _ids;
        int _pos;

        internal OdDbBlockTableIterator(List<OdDbObjectId> ids) { _ids = ids; }

        public void start() => _pos = 0;
        public bool done() => _pos >= _ids.Count;
        public void step() => _pos++;
        public OdDbObjectId getRecordId() => _ids[_pos];
    }

    public class OdDbObjectIterator : OdRxObject
    {
        readonly OdDbDatabase _db;
        readonly List<XElement> _items;
        int _pos;

        internal OdDbObjectIterator(OdDbDatabase db, IEnumerable<XElement> items) { _db = db; _items = items.ToList(); }

        public void start() => _pos = 0;
        public bool done() => _pos >= _items.Count;
        public void step() => _pos++;
        public OdDbEntity entity(OpenMode mode = OpenMode.kForRead) => _db.Open(_items[_pos], _items[_pos].Name.LocalName) as OdDbEntity;
    }

    public class OdDbBlockTableRecord : OdDbObject
    {
        public string getName() => A("name");
        public string pathName() => A("path");
        public void setPathName(string path) => S("path", path);
        public bool isFromOverlayReference() => A("overlay") == "true";
        public bool isLayout() => E.Attribute("layout") != null;
        /// <summary>
        /// The layout id is built on this block's own element even when isLayout is false. The SDK
        /// gives a null id for a block that is not a layout.
        /// </summary>
        public OdDbObjectId getLayoutId() => Db.Id(E, "layout");
        public OdDbObjectIterator newIterator() => new OdDbObjectIterator(Db, E.Elements());

        // The block references that insert this block, wherever they are.
        public void getBlockReferenceIds(OdDbObjectIdArray ids) =>
            ids.AddRange(Db.Root.Descendants("insert").Where(i => (string) i.Attribute("block") == getName()).Select(i => Db.Id(i)));
    }

    public class OdDbBlockReference : OdDbEntity
    {
        public OdDbObjectIterator attributeIterator() => new OdDbObjectIterator(Db, E.Elements("attribute"));
    }

    public class OdDbPlotSettings : OdDbObject
    {
        public enum PlotType { }

        public static OdDbPlotSettings createObject() => new OdDbPlotSettings { E = new XElement("plotsettings") };

        public string getPlotCfgName() => E.Attribute("device") == null ? "None" : A("device");
        public string getCanonicalMediaName() => A("media");
        public void setPlotPlotStyles(bool b) => S("plotstyles", b);
        public TeighaPlotRotation plotRotation() => (TeighaPlotRotation) (int) N("rotation", 1)[0];
        public bool plotCentered() => A("centered") == "true";
        public PlotType plotType() => (PlotType) (int) N("plottype", 1)[0];

        public void getPlotPaperSize(out double width, out double height) {
            var v = N("paper", 2);
            width = v[0]; height = v[1];
        }

        public void getPlotPaperMargins(out double left, out double bottom, out double right, out double top) {
            var v = N("margins", 4);
            left = v[0]; bottom = v[1]; right = v[2]; top = v[3];
        }

        public void getPlotOrigin(out double x, out double y) {
            var v = N("origin", 2);
            x = v[0]; y = v[1];
        }

        public void getPlotWindowArea(out double xmin, out double ymin, out double xmax, out double ymax) {
            var v = N("window", 4);
            xmin = v[0]; ymin = v[1]; xmax = v[2]; ymax = v[3];
        }

        // The layout's text, in drawing order, for the PDF page.
        internal IEnumerable<string> Texts() =>
            E.Descendants().Where(x => x.Name == "text" || x.Name == "mtext" || x.Name == "attribute").Select(x => (string) x.Attribute("value") ?? "");
    }

    public class OdDbLayout : OdDbPlotSettings
    {
        public string getLayoutName() => A("layout");
        public int getTabOrder() => (int) N("tab", 1)[0];
    }

    /// <summary>
    /// A plain host configuration: the device "None" (no media) and one PDF device whose media
    /// names carry their size in millimetres.
    /// </summary>
    public class OdDbPlotSettingsValidator : OdRxObject
    {
        internal const string PdfDevice = "DWG To PDF.pc3";
        static readonly string[] PdfMedia = { "ISO_A4_(210.00_x_297.00_MM)", "ISO_A4_(297.00_x_210.00_MM)", "ISO_A3_(297.00_x_420.00_MM)", "ISO_A3_(420.00_x_297.00_MM)" };

        static string[] Media(string device) => device == PdfDevice ? PdfMedia : device == "None" ? new string[0] : null;

        public void plotDeviceList(OdStringArray devices) => devices.AddRange(new[] { "None", PdfDevice });

        /// <summary>An unknown device or media is refused. Without a media name the current one is
        /// kept when the device has it, else the device's first; the paper size follows the media.</summary>
        public void setPlotCfgName(OdDbPlotSettings ps, string device, string media = null) {
            var list = Media(device) ?? throw new OdError("eInvalidInput: unknown plot device " + device);
            media = media ?? (list.Contains(ps.getCanonicalMediaName()) ? ps.getCanonicalMediaName() : list.FirstOrDefault() ?? "");
            if (list.Length > 0 && !list.Contains(media)) throw new OdError("eInvalidInput: unknown media " + media);
            ps.S("device", device);
            ps.S("media", media);
            var size = Regex.Match(media, @"([\d.]+)_x_([\d.]+)_MM");
            if (size.Success) ps.S("paper", size.Groups[1].Value + "," + size.Groups[2].Value);
        }

        public void canonicalMediaNameList(OdDbPlotSettings ps, OdStringArray media) => media.AddRange(Media(ps.getPlotCfgName()) ?? new string[0]);
        /// <summary>
        /// The locale name is only the canonical name with underscores turned into spaces:
        /// "ISO_A4_(210.00_x_297.00_MM)" gives "ISO A4 (210.00 x 297.00 MM)". In the SDK the name
        /// comes from the device's own media list.
        /// </summary>
        public string getLocaleMediaName(OdDbPlotSettings ps, string canonical) => canonical.Replace('_', ' ');

        // The device list is fixed, so there is nothing to refresh.
        public void refreshLists(OdDbPlotSettings ps) { }

        // The table is looked for as the SDK does, through the drawing's host app services; a
        // table not found there is refused.
        public void setCurrentStyleSheet(OdDbPlotSettings ps, string name) {
            if (!File.Exists(ps.Db.Host.findFile(name, ps.Db, OdDbBaseHostAppServices.FindFileHint.kStyleSheetFile)))
                throw new OdError("eFileNotFound: plot style table " + name);
            ps.S("stylesheet", name);
        }

        public void setPlotRotation(OdDbPlotSettings ps, TeighaPlotRotation rotation) => ps.S("rotation", (int) rotation);
        public void setPlotOrigin(OdDbPlotSettings ps, double x, double y) => ps.SN("origin", x, y);
        public void setPlotWindowArea(OdDbPlotSettings ps, double xmin, double ymin, double xmax, double ymax) => ps.SN("window", xmin, ymin, xmax, ymax);
        public void setPlotCentered(OdDbPlotSettings ps, bool centered) => ps.S("centered", centered ? "true" : "false");
        public void setPlotType(OdDbPlotSettings ps, OdDbPlotSettings.PlotType type) => ps.S("plottype", (int) type);
    }

    public class OdDbXrefGraphNode
    {
        readonly OdDbObjectId _id;
        readonly XrefStatus _status;

        internal OdDbXrefGraphNode(OdDbObjectId id, XrefStatus status) { _id = id; _status = status; }

        public OdDbObjectId blockId() => _id;
        public XrefStatus xrefStatus() => _status;
    }

    /// <summary>The host drawing's node, then one node per block with a path (an xref).</summary>
    public class OdDbXrefGraph
    {
        readonly List<OdDbXrefGraphNode> _nodes = new List<OdDbXrefGraphNode>();

        public static void getFrom(OdDbDatabase db, OdDbXrefGraph graph, bool includeGhosts) {
            graph._nodes.Clear();
            graph._nodes.Add(new OdDbXrefGraphNode(null, XrefStatus.kXrfNotAnXref));
            foreach (var b in db.Root.Elements("block").Where(b => b.Attribute("path") != null)) {
                var status = (string) b.Attribute("status");
                graph._nodes.Add(new OdDbXrefGraphNode(db.Id(b),
                    status == "unloaded" ? XrefStatus.kXrfUnloaded : status == "notfound" ? XrefStatus.kXrfFileNotFound : XrefStatus.kXrfResolved));
            }
        }

        public int numNodes() => _nodes.Count;
        public OdDbXrefGraphNode xrefNode(int index) => _nodes[index];
    }

    public static class OdDbXRefMan
    {
        // Erases the xref block and every reference to it.
        public static void detach(OdDbBlockTableRecord xref) {
            xref.Db.Root.Descendants("insert").Where(i => (string) i.Attribute("block") == xref.getName()).Remove();
            xref.E.Remove();
        }
    }

    public class OdDbUnderlayDefinition : OdDbObject
    {
        public string getSourceFileName() => A("source");
        public void setSourceFileName(string file) => S("source", file);
    }

    public class OdDbRasterImageDef : OdDbObject
    {
        public string sourceFileName() => A("source");
        public void setSourceFileName(string file) => S("source", file);
        public void unload(bool modifyDatabase) => S("loaded", "false");
    }

    public class OdDbDataLink : OdDbObject
    {
        public string connectionString() => A("connection");
        public void setConnectionString(string value) => S("connection", value);
        public string getToolTip() => A("tooltip");
    }

    public class OdThumbnailImage : OdRxObject
    {
        public byte[] bmp, png;

        public bool hasBmp() => bmp != null && bmp.Length > 0;
        public bool hasPng() => png != null && png.Length > 0;

        // A BMP file less its 14-byte file header is the DIB.
        public void convPngToBmp() {
            using (var image = new Bitmap(new MemoryStream(png)))
            using (var stream = new MemoryStream()) {
                image.Save(stream, ImageFormat.Bmp);
                bmp = stream.ToArray().Skip(14).ToArray();
            }
        }
    }
}
