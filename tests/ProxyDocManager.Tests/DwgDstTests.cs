/*
 * Drives the DWG and DST managers through a Session, on drawings and sheet sets written as small
 * XML files. Coverage spans opening, reference discovery and repointing, save and cancel,
 * attribute search and update, layouts, plot devices, PDF publishing, indexing, previews and
 * copies. List and Pairs frame the wire format: a count followed by that many items or key/value
 * pairs. For drawings, edits made after BeginSave reach disk on EndSave and are dropped by
 * CancelSave, while the sheet-set test reads repointed sheets from the file straight after the
 * calls. A failing call surfaces as a TargetInvocationException whose inner message the tests
 * check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Contracts.Data;
using Contracts.Serialization;
using Teigha.TD;
using UglyToad.PdfPig;
using Xunit;

namespace ProxyDocManager.Tests
{
    // The DWG and DST jobs, on drawings and sheet sets in the CAD stand-in's XML formats.
    public class DwgDstTests
    {
        private static readonly Guid Server = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        /// <summary>
        /// The managed attribute name for entity 3 on the test server; tests derive a second name
        /// by replacing _3_ with _4_.
        /// </summary>
        private static readonly string Managed = "SynergyAttribute_Job.Job_No_3_" + Server;

        // A 2 x 2 PNG preview.
        private const string Thumbnail = "<thumbnail format='png'>iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==</thumbnail>";

        /// <summary>
        /// The fixture holds three external drawings (an overlay, an attach and one already
        /// managed), a PDF underlay, an image, three data links (managed, plain, and one with a
        /// sheet suffix) and a point cloud. The version and thumbnail must survive a save.
        /// </summary>
        private const string Refs = @"<drawing version='vAC24'>" + Thumbnail + @"
  <block name='XR1' path='..\refs\site.dwg' overlay='true'/>
  <block name='XR2' path='C:/refs/road.dwg'/>
  <block name='XR3' path='Synergy12d://9_0f8fad5b-d9cb-469f-a165-70867728950e'/>
  <dict name='ACAD_PDFDEFINITIONS'><underlay name='u' source='spec.pdf'/></dict>
  <dict name='ACAD_IMAGE_DICT'><image name='logo' source='C:\img\logo.png' loaded='true'/></dict>
  <dict name='ACAD_DATALINK'>
    <datalink name='m' connection='Synergy12d://4_x?datalink=!Sheet2'/>
    <datalink name='x' connection='C:\x\table.dxe'/>
    <datalink name='t' connection='C:\x\a.xlsx!Sheet1' tooltip='d.dwg&#10;Sheet1&#10;C:\x\a.xlsx'/>
  </dict>
  <dict name='ACAD_POINTCLOUD_EX_DICT'><pointcloud name='p' source='scan.rcp'/></dict>
</drawing>";

        private static string Write(Session s, string name, string xml)
        {
            var file = s.File(name);
            File.WriteAllText(file, xml);
            return file;
        }

        private static List<T> List<T>(SerializingBinaryReader reply, Func<T> read)
        {
            // The count is read first, then read is called once per item in order. Select is lazy,
            // so ToList forces every read before the reader is used again.
            return Enumerable.Range(0, reply.ReadInt32()).Select(i => read()).ToList();
        }

        private static void Pairs<T>(SerializingBinaryWriter w, Dictionary<string, T> map, Action<T> write)
        {
            // The count comes first, then each key followed by its value, written by the caller's
            // action in dictionary enumeration order.
            w.Write(map.Count);
            foreach (var kv in map)
            {
                w.Write(kv.Key);
                write(kv.Value);
            }
        }

        // Opens the drawing in a proxy of its own (one proxy holds one drawing): null, or the message.
        private static string Open(string file, bool read_only = false)
        {
            using (var s = new Session("DWG"))
            {
                var reply = s.Call("Open", w => { w.Write(file); w.Write(read_only); w.Write(false); });
                return reply.ReadBoolean() ? null : reply.ReadString();
            }
        }

        [Fact]
        public void Open_WritableReadOnlyHeldAndWithFullLoading()
        {
            using (var s = new Session("DWG"))
            {
                var file = Write(s, "a.dwg", Refs);
                // Both writable and read-only opens succeed while nothing else holds the file.
                Assert.Null(Open(file));
                Assert.Null(Open(file, true));
                Assert.True(s.Call("OpenForDwgWithFullLoading", w => w.Write(file)).ReadBoolean());
                // Another holder with write access: Mono enforces share modes within one process.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // With another writer holding the file, a writable open fails with this
                    // message, while a read-only open still works.
                    Assert.Equal($"Unable to write to file {file}. It may be open in another application. Please retry after closing the file.", Open(file));
                    Assert.Null(Open(file, true));
                }
                // A file whose XML is not a drawing fails with a generic open message followed by
                // the cause.
                Assert.StartsWith("Unable to open file! Error :- ", Open(Write(s, "b.dwg", "<sheetset/>")));
            }
        }

        [Fact]
        public void FindReferences_XrefsUnderlaysImagesDataLinksAndPointClouds()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Refs));
                Assert.True(s.Call("FindReferences").ReadBoolean());
                var r = s.Call("GetReferences");
                // The order follows the drawing: xrefs, underlay, image, data links, point cloud.
                // A data link reports only its file: the managed one loses ?datalink=!Sheet2, and
                // a.xlsx!Sheet1 loses !Sheet1.
                Assert.Equal(new[] { @"..\refs\site.dwg", "C:/refs/road.dwg", "Synergy12d://9_" + Server, "spec.pdf", @"C:\img\logo.png",
                    "Synergy12d://4_x", @"C:\x\table.dxe", @"C:\x\a.xlsx", "scan.rcp" }, List(r, r.ReadString));
                r = s.Call("GetUnmanagedReferences");
                var unmanaged = List(r, r.ReadDocReference).ToDictionary(d => d.file_path, d => d.mode);
                // Nine references minus the two managed ones leave seven unmanaged.
                Assert.Equal(7, unmanaged.Count);
                // overlay='true' gives Overlay; anything without it, including the point cloud, is
                // Attach.
                Assert.Equal(ReferenceMode.Overlay, unmanaged[@"..\refs\site.dwg"]);
                Assert.Equal(ReferenceMode.Attach, unmanaged["C:/refs/road.dwg"]);
                Assert.Equal(ReferenceMode.Attach, unmanaged["scan.rcp"]);
            }
        }

        [Fact]
        public void ManageReferences_RepointsAndEndSaveKeepsTheVersionAndThumbnail()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Refs));
                s.Call("BeginSave");
                // Slash variants match; a managed data link keeps its details behind ?datalink=.
                s.Call("ManageReferences", w => Pairs(w, new Dictionary<string, EntityID> {
                    ["../refs/site.dwg"] = new EntityID(11, 0, Server), [@"C:\refs\road.dwg"] = new EntityID(12, 0, Server),
                    [@"c:\x\a.xlsx"] = new EntityID(13, 0, Server), ["scan.rcp"] = new EntityID(14, 0, Server) }, w.Write));
                // Keys match regardless of case, so SPEC.pdf finds spec.pdf.
                s.Call("UpdateReferencedFiles", w => Pairs(w, new Dictionary<string, string> {
                    ["SPEC.pdf"] = "/plans/spec.pdf", [@"C:\x\table.dxe"] = "/x/table.dxe" }, w.Write));
                // The arguments are a count of 1, the Images type, then a count of 1 and the path.
                // The removed image ends up marked loaded='false' and stays in the file.
                s.Call("RemoveReferences", w => { w.Write(1); w.Write((int)ReferenceType.Images); w.Write(1); w.Write(@"C:\img\logo.png"); });
                var saved = s.File("saved.dwg");
                s.Call("EndSave", w => w.Write(saved));

                var doc = XDocument.Load(saved).Root;
                Assert.Equal("vAC24", (string)doc.Attribute("version"));
                // EndSave must keep the version attribute and the thumbnail data exactly as they
                // were.
                Assert.Equal(XDocument.Parse(Refs).Root.Element("thumbnail").Value, doc.Element("thumbnail").Value);
                string A(string el, string name, string attr) => (string)doc.Descendants(el).Single(e => (string)e.Attribute("name") == name).Attribute(attr);
                Assert.Equal("Synergy12d://11_" + Server, A("block", "XR1", "path"));
                Assert.Equal("Synergy12d://12_" + Server, A("block", "XR2", "path"));
                // Here c:\x\a.xlsx matched C:\x\a.xlsx!Sheet1 despite the case difference, and the
                // sheet moved behind the marker.
                Assert.Equal("Synergy12d://13_" + Server + "?datalink=!Sheet1", A("datalink", "t", "connection"));
                Assert.Equal("Synergy12d://14_" + Server, A("pointcloud", "p", "source"));
                Assert.Equal("/plans/spec.pdf", A("underlay", "u", "source"));
                Assert.Equal("/x/table.dxe", A("datalink", "x", "connection"));
                Assert.Equal("false", A("image", "logo", "loaded"));
            }
        }

        [Fact]
        public void CancelSave_UndoesEdits()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Refs));
                s.Call("BeginSave");
                // The edit is made after BeginSave and dropped by CancelSave, so a fresh
                // FindReferences still reports spec.pdf.
                s.Call("UpdateReferencedFiles", w => Pairs(w, new Dictionary<string, string> { ["spec.pdf"] = "other.pdf" }, w.Write));
                s.Call("CancelSave");
                s.Call("FindReferences");
                var r = s.Call("GetReferences");
                Assert.Contains("spec.pdf", List(r, r.ReadString));
            }
        }

        /// <summary>
        /// Builds the XML-escaped field code for a custom property, as it appears inside a field
        /// attribute of the fixture.
        /// </summary>
        private static string Field(string name) => $"%&lt;\\AcVar CustomDP.{name} \\f &quot;%tc1&quot;&gt;%";

        // Two layouts in reverse tab order, a managed field on a text and an mtext, and block
        // attributes inside a plain block (global) and in each layout.
        private static readonly string Attribs = $@"<drawing>
  <custom name='{Managed}' value='J-1'/><custom name='Client' value='ACME'/>
  <block name='*Paper_Space1' layout='Second' tab='2'>
    <insert block='TITLE'><attribute tag='DRAWN' value='B'/><attribute tag='{Managed}' value='J-1'/></insert>
  </block>
  <block name='*Paper_Space' layout='First' tab='1'>
    <text value='J-1' field='{Field(Managed)}'/>
    <mtext value='J-1' field='{Field(Managed.Replace("_3_", "_4_"))}'/>
    <text value='plain'/>
    <insert block='TITLE'><attribute tag='DRAWN' value='A'/><attribute tag='NOTE' mtext='true' value='ACME' field='%&lt;\AcVar CustomDP.Client&gt;%'/></insert>
  </block>
  <block name='KEY'><insert block='TITLE'><attribute tag='DRAWN' value='G'/></insert></block>
  <block name='TITLE'/>
</drawing>";

        private static List<EmbeddedFileAttribute> Find(Session s)
        {
            var r = s.Call("FindAttributes");
            return List(r, r.ReadEmbeddedFileAttribute);
        }

        [Fact]
        public void FindAttributes_FieldsThenGlobalThenLayoutAttributesWithinTheObjectsLimit()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Attribs));
                var found = Find(s);
                // Fields on text come first (the managed text, then the _4_ mtext), then
                // attributes in plain blocks (KEY's DRAWN), then each layout in tab order. First
                // is listed before Second even though Second comes first in the file.
                Assert.Equal(new[] { Managed, Managed.Replace("_3_", "_4_"), "DRAWN", "DRAWN", "NOTE", "DRAWN", Managed }, found.Select(a => a.full_name));
                Assert.Equal(new EntityID(3, 0, Server), found[0].attribute_id);
                // The attribute id and property are parsed from the managed name: entity 3 on the
                // server, property Job No.
                Assert.Equal("Job No", found[0].property);
                Assert.Equal(new[] { null, null, null, "First", "First", "Second", "Second" }, found.Select(a => a.layout));
                // The field-backed NOTE reports its field code as its value, not the displayed
                // text.
                Assert.Equal(new[] { "J-1", "J-1", "G", "A", "%<\\AcVar CustomDP.Client>%", "B", "J-1" }, found.Select(a => a.value));
                // found[2] is the global DRAWN inside KEY; block names the inserted block, TITLE,
                // not KEY.
                Assert.Equal("TITLE", found[2].block);

                // A limit of N examines N objects per block record and N references per block.
                Environment.SetEnvironmentVariable("oblazoSynergyLimitDWGObjectsChecked", "2");
                try
                {
                    // With the limit set, the expected list drops the global DRAWN from KEY, while
                    // both fields and the attributes of both layouts remain.
                    Assert.Equal(new[] { "-" + Managed, "-" + Managed.Replace("_3_", "_4_"), "FirstDRAWN", "FirstNOTE", "SecondDRAWN", "Second" + Managed },
                        Find(s).Select(a => (a.layout ?? "-") + a.full_name));
                }
                finally
                {
                    // Cleared in finally, so a failing assertion cannot leave the limit set for
                    // later tests in the same process.
                    Environment.SetEnvironmentVariable("oblazoSynergyLimitDWGObjectsChecked", null);
                }
            }
        }

        private static void Attr(SerializingBinaryWriter w, string name, string value, string layout = null) =>
            w.Write(new EmbeddedFileAttribute { full_name = name, value = value, layout = layout });

        [Fact]
        public void UpdateAttributes_SetsSummaryPropertiesFieldsAndBlockAttributes()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Attribs));
                s.Call("UpdateAttributes", w =>
                {
                    // After a leading 1, three attributes follow. The managed name updates the
                    // property and every block attribute with that tag. DRAWN with no layout
                    // updates the global copy and every layout's copy. 'drawn' with layout
                    // 'SECOND' updates only that layout, so tag and layout match regardless of
                    // case.
                    w.Write(1); w.Write(3);
                    Attr(w, Managed, "J-2");
                    Attr(w, "DRAWN", "global");
                    Attr(w, "drawn", "second", "SECOND");
                });
                // A field code given as the value is stored as the attribute's field.
                s.Call("UpdateCADBlockAttributes", w => { w.Write(1); Attr(w, "NOTE", "%<\\AcVar CustomDP.Client>% Ltd"); });
                // A leading 0 with one name/value pair sets the Client custom property to Zenith.
                s.Call("UpdateAttributes", w => { w.Write(0); w.Write(1); w.Write("Client"); w.Write("Zenith"); });
                // Keys join the layout (or - for none), the tag and the block, for example
                // 'FirstDRAWNTITLE' or '-' plus the managed name for the field.
                var found = Find(s).ToDictionary(a => (a.layout ?? "-") + a.full_name + a.block, a => a.value);
                Assert.Equal("J-2", found["-" + Managed]);
                Assert.Equal("J-2", found["Second" + Managed + "TITLE"]);
                Assert.Equal("global", found["-DRAWNTITLE"]);
                Assert.Equal("global", found["FirstDRAWNTITLE"]);
                Assert.Equal("second", found["SecondDRAWNTITLE"]);
                Assert.Equal("%<\\AcVar CustomDP.Client>% Ltd", found["FirstNOTETITLE"]);

                // The field now shows the property set after it.
                var saved = s.File("saved.dwg");
                s.Call("BeginSave");
                s.Call("EndSave", w => w.Write(saved));
                // The saved value is the evaluated field text, not the field code that
                // FindAttributes returned.
                Assert.Equal("Zenith Ltd", (string)XDocument.Load(saved).Descendants("attribute").Single(a => (string)a.Attribute("tag") == "NOTE").Attribute("value"));
            }
        }

        [Fact]
        public void LayoutsAndPlotDevices_AreListedInOrder()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Attribs));
                var r = s.Call("GetLayoutNames");
                // Layouts come in tab order, First (tab 1) before Second (tab 2), whatever their
                // order in the file.
                Assert.Equal(new[] { "First", "Second" }, List(r, r.ReadDocLayoutReference).Select(l => l.name));
                r = s.Call("GetPlotDevices");
                // Each device is a name, then a count of media given as canonical-name and
                // display-name pairs, joined here with '='.
                var devices = List(r, () => Tuple.Create(r.ReadString(), List(r, () => r.ReadString() + "=" + r.ReadString())));
                Assert.Equal(new[] { "None", "DWG To PDF.pc3" }, devices.Select(d => d.Item1));
                // The None device lists no media.
                Assert.Empty(devices[0].Item2);
                Assert.Contains("ISO_A4_(297.00_x_210.00_MM)=ISO A4 (297.00 x 210.00 MM)", devices[1].Item2);
            }
        }

        private const string Publish = @"<drawing>" + Thumbnail + @"
  <custom name='Client' value='ACME'/>
  <block name='*Paper_Space' layout='Plan' tab='1' device='None' paper='420,297'>
    <text value='Site plan'/><mtext value='?' field='%&lt;\AcVar CustomDP.Client&gt;%'/>
  </block>
  <block name='*Paper_Space1' layout='Bare' tab='2' rotation='1'><text value='Bare'/></block>
  <block name='XR' path='gone.dwg' status='unloaded'/>
</drawing>";

        /// <summary>
        /// The arguments are the output path, a count of 1 with the layout name, the plot style
        /// name and its folder, then the settings.
        /// </summary>
        private static string CadPublish(Session s, string layout, CADPublishSettings settings, string style = "", string style_folder = "")
        {
            var pdf = s.File(layout + ".pdf");
            s.Call("CADPublish", w =>
            {
                w.Write(pdf);
                w.Write(1); w.Write(layout); w.Write(style);
                w.Write(style_folder);
                w.Write(settings);
            });
            return pdf;
        }

        private static double[] Page(string pdf, out string text)
        {
            using (var doc = PdfDocument.Open(pdf))
            {
                var page = doc.GetPage(1);
                text = page.Text;
                // The page size is converted from points to millimetres and rounded; for example,
                // 841.89 points becomes 297.
                return new[] { Math.Round(page.Width * 25.4 / 72), Math.Round(page.Height * 25.4 / 72) };
            }
        }

        [Fact]
        public void CADPublish_ThroughAPlotDeviceWithTheLandscapeRotationSwap()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Publish));
                // The caller's rotation picks the page: 90 is landscape on either media.
                foreach (var (media, rotation, page) in new[] {
                    ("ISO_A4_(297.00_x_210.00_MM)", TeighaPlotRotation._90degrees, new double[] { 297, 210 }),
                    ("ISO_A4_(210.00_x_297.00_MM)", TeighaPlotRotation._90degrees, new double[] { 297, 210 }),
                    ("ISO_A4_(297.00_x_210.00_MM)", TeighaPlotRotation._0degrees, new double[] { 210, 297 }) })
                {
                    var settings = new CADPublishSettings { PlotRotation = rotation, PlotDeviceInfo = new CADPlotDeviceInfo { DeviceName = "DWG To PDF.pc3", MediaName = media } };
                    // At 0 degrees, the landscape medium gives a portrait page of 210 by 297.
                    Assert.Equal(page, Page(CadPublish(s, "Plan", settings), out var text));
                    Assert.Contains("Site plan", text);
                    // The field is evaluated when publishing, so the custom property's value
                    // appears instead of the '?' stored in the XML.
                    Assert.Contains("ACME", text);
                }
            }
        }

        [Fact]
        public void CADPublish_OnPageParamsRetriesThePageLimitAndRefusesAnUnknownLayout()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Publish));
                var settings = new CADPublishSettings { PageParams = new CADPageParams { PaperWidth = 420, PaperHeight = 297, LeftMargin = 10, TopMargin = 10 } };
                // Page params set the page directly: 420 by 297 mm comes from PaperWidth and
                // PaperHeight.
                Assert.Equal(new double[] { 420, 297 }, Page(CadPublish(s, "Plan", settings), out _));
                // "Bare" has no paper: the retry zooms to extents and takes the layout's 90 degrees.
                Assert.Equal(new double[] { 297, 210 }, Page(CadPublish(s, "Bare", new CADPublishSettings()), out var text));
                Assert.Contains("Bare", text);
                // An unknown layout fails with a message naming it.
                var e = Assert.Throws<TargetInvocationException>(() => CadPublish(s, "Nope", new CADPublishSettings()));
                Assert.Equal("The layout 'Nope' was not found in the drawing.", e.InnerException.Message);
            }
        }

        [Fact]
        public void CADPublish_FindsThePlotStyleInTheGivenFolder()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Publish));
                // An empty file is enough here, since the style only has to exist in the given
                // folder.
                Write(s, "mono.ctb", "");
                Page(CadPublish(s, "Plan", new CADPublishSettings(), "mono.ctb", s.Dir), out var text);
                Assert.Contains("Site plan", text);
            }
        }

        [Fact]
        public void CADPublish_RefusesAPlotStyleNotInTheGivenFolder()
        {
            using (var s = new Session("DWG"))
            {
                s.Open(Write(s, "a.dwg", Publish));
                // Without the file in the folder, publishing fails with a message that names the
                // style.
                var e = Assert.Throws<TargetInvocationException>(() => CadPublish(s, "Plan", new CADPublishSettings(), "mono.ctb", s.Dir));
                Assert.Contains("mono.ctb", e.InnerException.Message);
            }
        }

        [Fact]
        public void Drawing_IsIndexedPreviewedCopiedAndTyped()
        {
            using (var s = new Session("DWG"))
            {
                var file = Write(s, "a.dwg", Publish);
                s.Open(file);
                var index = s.Call("CreateIndexableFile").ReadString();
                // The index is UTF-16 text with one line per text entity, in layout tab order. The
                // mtext is written as its stored '?', not the field result.
                Assert.Equal(new[] { "Site plan", "?", "Bare" }, File.ReadAllLines(index, Encoding.Unicode));
                var bmp = s.File("preview.bmp");
                // The arguments are the drawing and the output bitmap; its width of 2 matches the
                // embedded preview.
                Assert.True(s.Call("GetPreview", w => { w.Write(file); w.Write(bmp); }).ReadBoolean());
                using (var image = new System.Drawing.Bitmap(bmp))
                    Assert.Equal(2, image.Width);
                var copy = s.File("copy.dwg");
                // The reply flag is false, yet the copy's text equals the source's.
                Assert.False(s.Call("CreateFileFrom", w => { w.Write(copy); w.Write(new EntityID(1, 0, Server)); }).ReadBoolean());
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(copy));
                // A .dwt name offers the single .dwg drawing type.
                var r = s.Call("GetAvailableTypes", w => w.Write("template.dwt"));
                var type = List(r, r.ReadDocType).Single();
                Assert.Equal(".dwg", type.extension);
                Assert.Equal("Drawing file", type.description);
            }
        }

        /// <summary>
        /// Sheet 02 has no layout or file, site.dwg serves two sheets, and subsets nest sheets at
        /// any depth.
        /// </summary>
        private const string SheetSet = @"<sheetset name='Set'>
  <sheet number='01' layout='Plan' file='C:\a\site.dwg'/>
  <sheet number='02'/>
  <subset name='Civil'>
    <sheet number='03' layout='Road' file='road.dwg'/>
    <subset name='Deep'><sheet number='04' layout='Drain' file='Synergy12d://5_x'/></subset>
  </subset>
  <sheet number='05' layout='Detail' file='C:\a\site.dwg'/>
</sheetset>";

        [Fact]
        public void SheetSet_IndexesLayoutsAndListsReferencesAndSheets()
        {
            using (var s = new Session("DST"))
            {
                s.Open(Write(s, "a.dst", SheetSet));
                // The index lines are the layout names in document order, nested subsets included
                // and sheet 02 left out.
                Assert.Equal(new[] { "Plan", "Road", "Drain", "Detail" }, File.ReadAllLines(s.Call("CreateIndexableFile").ReadString(), Encoding.Unicode));
                Assert.True(s.Call("FindReferences").ReadBoolean());
                var r = s.Call("GetReferences");
                // References are distinct: site.dwg appears once although two sheets use it.
                Assert.Equal(new[] { @"C:\a\site.dwg", "road.dwg", "Synergy12d://5_x" }, List(r, r.ReadString));
                r = s.Call("GetUnmanagedReferences");
                var unmanaged = List(r, r.ReadDocReference);
                // The managed sheet file is left out of the unmanaged list.
                Assert.Equal(new[] { @"C:\a\site.dwg", "road.dwg" }, unmanaged.Select(u => u.file_path));
                Assert.All(unmanaged, u => Assert.Equal(ReferenceMode.ExternalReference, u.mode));
                r = s.Call("GetLayoutNames");
                Assert.Equal(new[] { @"C:\a\site.dwg|Plan|01", "road.dwg|Road|03", "Synergy12d://5_x|Drain|04", @"C:\a\site.dwg|Detail|05" },
                    List(r, r.ReadDocLayoutReference).Select(l => $"{l.file}|{l.name}|{l.sheet_number}"));
            }
        }

        [Fact]
        public void SheetSet_RepointsSheetsSavesThemAndCopies()
        {
            using (var s = new Session("DST"))
            {
                var file = Write(s, "a.dst", SheetSet);
                s.Open(file);
                // A lowercase, forward-slash key still matches C:\a\site.dwg, and every sheet
                // using that file is repointed.
                s.Call("ManageReferences", w => Pairs(w, new Dictionary<string, EntityID> { ["c:/a/site.dwg"] = new EntityID(8, 0, Server) }, w.Write));
                s.Call("UpdateReferencedFiles", w => Pairs(w, new Dictionary<string, string> { ["ROAD.dwg"] = "/b/road.dwg" }, w.Write));
                // The file is read without any EndSave, so these changes are already on disk after
                // the calls.
                Assert.Equal(new[] { "Synergy12d://8_" + Server, "/b/road.dwg", "Synergy12d://5_x", "Synergy12d://8_" + Server },
                    XDocument.Load(file).Descendants("sheet").Where(e => e.Attribute("file") != null).Select(e => (string)e.Attribute("file")));
                var copy = s.File("copy.dst");
                Assert.False(s.Call("CreateFileFrom", w => { w.Write(copy); w.Write(new EntityID(1, 0, Server)); }).ReadBoolean());
                // The copy matches the repointed file as it is now on disk.
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(copy));
                var r = s.Call("GetAvailableTypes", w => w.Write(".dst"));
                Assert.Equal(".dst", List(r, r.ReadDocType).Single().extension);
            }
        }
    }
}
