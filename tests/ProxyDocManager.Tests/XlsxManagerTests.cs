/*
 * Exercises the XLSX manager through a Session: each test builds a workbook with ClosedXML, opens
 * it, sends commands, then checks the replies and the resulting file. Some tests also edit the
 * package with the Open XML SDK and DotNetZip before opening it. Placeholder and attribute changes
 * are checked in the copy that EndSave writes to a new path. The reference tests check the opened
 * file itself, which is rewritten in place. Reference and attribute tests reopen the result in a
 * second Session to show that what was written is found again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;
using Contracts;
using Contracts.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ionic.Zip;
using Xunit;

namespace ProxyDocManager.Tests
{
    public class XlsxManagerTests
    {
        /// <summary>
        /// A fixed server Guid keeps the EntityIDs, and the names and link targets built from them,
        /// predictable in the asserts.
        /// </summary>
        private static readonly Guid Server = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");

        /// <summary>
        /// Creates a workbook, lets the test fill it, saves it into the session folder and returns
        /// its path.
        /// </summary>
        private static string Book(Session s, string name, Action<XLWorkbook> fill)
        {
            var file = s.File(name);
            using (var wb = new XLWorkbook())
            {
                fill(wb);
                wb.SaveAs(file);
            }
            return file;
        }

        /// <summary>
        /// Reads a count-prefixed list: an Int32 n, then n strings.
        /// </summary>
        private static string[] Strings(Contracts.Serialization.SerializingBinaryReader reply)
        {
            return Enumerable.Range(0, reply.ReadInt32()).Select(i => reply.ReadString()).ToArray();
        }

        [Fact]
        public void CreateFile_MakesAWorkbook()
        {
            using (var s = new Session("XLSX"))
            {
                var file = s.File("new.xlsx");
                // CreateFile needs no opened document. It takes the target path and replies with a
                // success flag.
                Assert.True(s.Call("CreateFile", w => w.Write(file)).ReadBoolean());
                using (var wb = new XLWorkbook(file))
                    Assert.Equal("Sheet1", wb.Worksheets.Single().Name);
                s.Open(file);
                // The reply is the DocumentType value sent as an Int32.
                Assert.Equal((int)DocumentType.Spreadheet, s.Call("GetDocumentType").ReadInt32());
            }
        }

        [Fact]
        public void CreateFileFrom_TurnsATemplateIntoAWorkbook()
        {
            using (var s = new Session("XLSX"))
            {
                var template = s.File("t.xltx");
                // The workbook is saved as .xlsx and renamed, then its package type is switched to
                // Template. The file is then a real template with the .xltx extension.
                File.Move(Book(s, "t.xlsx", wb => wb.AddWorksheet("S").Cell(1, 1).Value = "template"), template);
                using (var doc = SpreadsheetDocument.Open(template, true))
                    doc.ChangeDocumentType(SpreadsheetDocumentType.Template);
                s.Open(template);

                // A template offers exactly one target type, the workbook extension.
                var types = s.Call("GetAvailableTypes", w => w.Write(".xltx"));
                Assert.Equal(1, types.ReadInt32());
                Assert.Equal(".xlsx", types.ReadDocType().extension);

                var target = s.File("made.xlsx");
                // The EntityID follows the target path. On success the new file is a package of
                // Workbook type, converted from the template.
                Assert.True(s.Call("CreateFileFrom", w => { w.Write(target); w.Write(new EntityID(5, 0, Server)); }).ReadBoolean());
                using (var doc = SpreadsheetDocument.Open(target, false))
                    Assert.Equal(SpreadsheetDocumentType.Workbook, doc.DocumentType);

                // A workbook is only copied.
                s.Open(target);
                Assert.False(s.Call("CreateFileFrom", w => { w.Write(s.File("copy.xlsx")); w.Write(new EntityID(6, 0, Server)); }).ReadBoolean());
            }
        }

        [Fact]
        public void ExternalLinks_AreFoundListedAndRepointed()
        {
            using (var s = new Session("XLSX"))
            {
                var file = Book(s, "links.xlsx", wb => wb.AddWorksheet("S").Cell(1, 1).Value = 1);
                using (var doc = SpreadsheetDocument.Open(file, true))
                {
                    // Both links in the relationships of one part.
                    var part = doc.WorkbookPart.AddNewPart<ExternalWorkbookPart>();
                    // One target is an absolute file URI and the other a relative path, both with
                    // %20 for a space. Each pass sets ExternalLink again, so the ExternalBook
                    // refers to the second relationship, while both relationships stay on the
                    // part.
                    foreach (var target in new[] { "file:///C:/Data/other%20book.xlsx", "Sub/plan%20b.xlsx" })
                    {
                        var rel = part.AddExternalRelationship(
                            "http://schemas.openxmlformats.org/officeDocument/2006/relationships/externalLinkPath",
                            new Uri(target, UriKind.RelativeOrAbsolute));
                        part.ExternalLink = new ExternalLink(new ExternalBook { Id = rel.Id });
                    }
                }
                // Where Excel keeps them: xl/externalLinks/externalLink1.xml.
                using (var zip = ZipFile.Read(file))
                {
                    // The entries, the workbook relationships and the content types are renamed
                    // together. If they disagreed, the package would refer to parts that no longer
                    // exist.
                    foreach (var entry in zip.Entries.Where(e => e.FileName.StartsWith("xl/externalReferences/")).ToList())
                        entry.FileName = entry.FileName.Replace("externalReference", "externalLink");
                    foreach (var name in new[] { "xl/_rels/workbook.xml.rels", "[Content_Types].xml" })
                        using (var reader = new StreamReader(zip[name].OpenReader()))
                            zip.UpdateEntry(name, reader.ReadToEnd().Replace("externalReference", "externalLink"));
                    zip.Save();
                }
                s.Open(file);
                Assert.True(s.Call("FindReferences").ReadBoolean());
                // The absolute target comes back decoded and the relative one as stored. Ordinal
                // order puts "Sub" (S is 0x53) before "file" (f is 0x66).
                Assert.Equal(new[] { "Sub/plan%20b.xlsx", "file:///C:/Data/other book.xlsx" }, Strings(s.Call("GetReferences")).OrderBy(t => t, StringComparer.Ordinal));
                var unmanaged = s.Call("GetUnmanagedReferences");
                Assert.Equal(2, unmanaged.ReadInt32());
                // Both links are unmanaged before any change; only the first one's mode is
                // checked.
                Assert.Equal(ReferenceMode.File, unmanaged.ReadDocReference().mode);

                // Keys are the plain file names the encoded targets stand for.
                s.Call("UpdateReferencedFiles", w => { w.Write(1); w.Write(@"C:\Data\other book.xlsx"); w.Write(@"D:\New\moved book.xlsx"); });
                // ManageReferences pairs a decoded relative target with an EntityID. The link is
                // rewritten to a target built from the entity number and the server Guid.
                s.Call("ManageReferences", w => { w.Write(1); w.Write("Sub/plan b.xlsx"); w.Write(new EntityID(7, 0, Server)); });

                // The file itself is rewritten.
                using (var doc = SpreadsheetDocument.Open(file, false))
                    // (Under Mono a drive path is not rooted, so it gets no "file:///".)
                    Assert.Equal(new[] { "D:/New/moved%20book.xlsx", "Synergy12d://7_" + Server },
                        doc.WorkbookPart.ExternalWorkbookParts.SelectMany(p => p.ExternalRelationships).Select(r => r.Uri.OriginalString).OrderBy(t => t, StringComparer.Ordinal));
                // A fresh session reads the rewritten file. Only the repointed file path is still
                // unmanaged, and its stored form decodes back to the new Windows path.
                using (var again = new Session("XLSX"))
                {
                    again.Open(file);
                    again.Call("FindReferences");
                    var left = again.Call("GetUnmanagedReferences");
                    Assert.Equal(1, left.ReadInt32());
                    Assert.Equal(@"D:\New\moved book.xlsx", General.UrlDecodeSynergyPath(left.ReadDocReference().file_path));
                }
            }
        }

        [Fact]
        public void UpdateReferencedFiles_OfAFileThatCannotBeRead_Fails()
        {
            using (var s = new Session("XLSX"))
            {
                var file = Book(s, "a.xlsx", wb => wb.AddWorksheet("S"));
                s.Open(file);
                // Deleting the file after Open makes the update fail, and the error reaches the
                // test wrapped in TargetInvocationException.
                File.Delete(file);
                Assert.Throws<TargetInvocationException>(() => s.Call("UpdateReferencedFiles", w => { w.Write(1); w.Write("old.xlsx"); w.Write("new.xlsx"); }));
            }
        }

        [Fact]
        public void CreateIndexableFile_HoldsTheTextOfEverySheet()
        {
            using (var s = new Session("XLSX"))
            {
                s.Open(Book(s, "a.xlsx", wb =>
                {
                    wb.AddWorksheet("One").Cell(1, 1).Value = "alpha";
                    wb.Worksheet(1).Cell(1, 2).Value = 2;
                    wb.AddWorksheet("Two").Cell(1, 1).Value = "beta";
                }));
                // Each sheet gives one line, with the cells of a row separated by tabs, so the
                // number 2 follows "alpha" after a tab.
                Assert.Equal(new[] { "alpha\t2", "beta" }, File.ReadAllLines(s.Call("CreateIndexableFile").ReadString()));
            }
        }

        [Fact]
        public void CreateCSV_WritesFormattedValuesAndTheTextOfHtml()
        {
            using (var s = new Session("XLSX"))
            {
                s.Open(Book(s, "a.xlsx", wb =>
                {
                    var ws = wb.AddWorksheet("S");
                    // The CSV must drop the markup tags and decode &amp; to a plain ampersand.
                    ws.Cell(1, 1).Value = "<b>Bold</b> &amp; co";
                    ws.Cell(1, 2).Value = 1234.5;
                    ws.Cell(1, 2).Style.NumberFormat.Format = "#,##0.00";
                }));
                var csv = s.File("a.csv");
                s.Call("CreateCSV", w => w.Write(csv));
                // 1234.5 in the format #,##0.00 shows as 1,234.50. The comma in the value forces
                // quotes around that field.
                Assert.Equal(new[] { "Bold & co,\"1,234.50\"" }, File.ReadAllLines(csv));
            }
        }

        [Fact]
        public void GetPreview_WritesHtmlOfTheFirstSheet()
        {
            using (var s = new Session("XLSX"))
            {
                var file = Book(s, "a.xlsx", wb =>
                {
                    wb.AddWorksheet("First").Cell(2, 2).Value = "shown";
                    wb.AddWorksheet("Second").Cell(1, 1).Value = "hidden";
                });
                var preview = s.File("preview.tmp");
                // GetPreview takes the source path rather than the opened document. It writes HTML
                // to the given path whatever its extension.
                Assert.True(s.Call("GetPreview", w => { w.Write(file); w.Write(preview); }).ReadBoolean());
                var html = File.ReadAllText(preview);
                // Column headers are letters, so the cell at row 2, column 2 sits under B. The
                // second sheet's text must not appear in the preview.
                Assert.Contains("<th>B</th>", html);
                Assert.Contains("<td>shown</td>", html);
                Assert.DoesNotContain("hidden", html);
            }
        }

        [Fact]
        public void PlainTextPlaceholders_InCellsAndHeadersFooters()
        {
            using (var s = new Session("XLSX"))
            {
                s.Open(Book(s, "a.xlsx", wb =>
                {
                    var ws = wb.AddWorksheet("S");
                    ws.Cell(1, 1).Value = "[Client]";
                    ws.Cell(2, 1).Value = "[Job No]";
                    ws.PageSetup.Header.Center.AddText("Project: [Project]");
                    ws.PageSetup.Footer.Right.AddText("[Client]");
                }));
                // Names come without brackets, cells first and then headers and footers, with
                // duplicates kept, so Client appears twice.
                Assert.Equal(new[] { "Client", "Job No", "Project", "Client" }, Strings(s.Call("GetPlaceHolders")));

                var reply = s.Call("SubstitutePlainTextPlaceholders", w =>
                {
                    // The count of pairs comes first, then key and value pairs. The key "client"
                    // is lower case yet still replaces "[Client]", so keys match without regard to
                    // case.
                    w.Write(3);
                    foreach (var kv in new[] { "client", "ACME", "Job No", "42", "Project", "Bridge" })
                        w.Write(kv);
                });
                Assert.True(reply.ReadBoolean());
                var saved = s.File("saved.xlsx");
                // EndSave writes the changed workbook to the given path, which the checks below
                // then open.
                s.Call("EndSave", w => w.Write(saved));

                using (var wb = new XLWorkbook(saved))
                {
                    var ws = wb.Worksheet(1);
                    Assert.Equal("ACME", ws.Cell(1, 1).GetString());
                    Assert.Equal("42", ws.Cell(2, 1).GetString());
                    // Only the bracketed part of a header is replaced, and the text around it
                    // stays.
                    Assert.Equal("Project: Bridge", ws.PageSetup.Header.Center.GetText(XLHFOccurrence.OddPages));
                    Assert.Equal("ACME", ws.PageSetup.Footer.Right.GetText(XLHFOccurrence.OddPages));
                }
            }
        }

        [Fact]
        public void AttributePlaceholders_BecomeDefinedNamesThatAreFoundAndUpdated()
        {
            using (var s = new Session("XLSX"))
            {
                s.Open(Book(s, "a.xlsx", wb =>
                {
                    var ws = wb.AddWorksheet("S");
                    ws.Cell(1, 1).Value = "[Client Name]";
                    ws.PageSetup.Footer.Left.AddText("For [Client Name]");
                }));
                var id = new EntityID(42, 0, Server);
                Action<Contracts.Serialization.SerializingBinaryWriter> client = w =>
                {
                    // One placeholder follows the count, carrying the value, the attribute's
                    // entity ID and its name.
                    w.Write(1);
                    w.Write(new FilePlaceHolder { Name = "Client Name", value = "ACME", attribute = new AttributeInfo { attribute_id = id, name = "Client Name" } });
                };
                Assert.True(s.Call("SubstituteAttributePlaceholders", client).ReadBoolean());

                // The defined name is built from the attribute name with spaces as underscores,
                // the entity number, and the server Guid with dashes as underscores.
                var name = "SynergyAttribute_Client_Name_42_" + Server.ToString().Replace("-", "_");
                var found = s.Call("FindAttributes");
                Assert.Equal(1, found.ReadInt32());
                var attribute = found.ReadEmbeddedFileAttribute();
                Assert.Equal(name, attribute.full_name);
                Assert.Equal(id, attribute.attribute_id);
                Assert.Equal("ACME", attribute.value);

                attribute.value = "Globex";
                // The edited attribute is sent back, and the cell then shows the new value through
                // its defined name.
                s.Call("UpdateAttributes", w => { w.Write(1); w.Write(1); w.Write(attribute); });
                var saved = s.File("saved.xlsx");
                s.Call("EndSave", w => w.Write(saved));

                using (var wb = new XLWorkbook(saved))
                {
                    var cell = wb.Worksheet(1).Cell(1, 1);
                    // The cell's formula is the defined name, and the name refers to the quoted
                    // text, so updating the name changes the cell. The footer keeps the plain text
                    // substituted first and is not updated.
                    Assert.Equal(name, cell.FormulaA1);
                    Assert.Equal("Globex", cell.GetString());
                    Assert.Equal("\"Globex\"", wb.NamedRanges.NamedRange(name).RefersTo);
                    Assert.Equal("For ACME", wb.Worksheet(1).PageSetup.Footer.Left.GetText(XLHFOccurrence.OddPages));

                    // The workbook has the attribute's name now; another cell with its placeholder.
                    wb.Worksheet(1).Cell(2, 1).Value = "[Client Name]";
                    wb.Save();
                }
                using (var again = new Session("XLSX"))
                {
                    again.Open(saved);
                    // Substituting again into a workbook that already has this defined name must
                    // still succeed.
                    Assert.True(again.Call("SubstituteAttributePlaceholders", client).ReadBoolean());
                }
            }
        }

        [Fact]
        public void GetStandardAttributes_GivesTheTitle()
        {
            using (var s = new Session("XLSX"))
            {
                s.Open(Book(s, "a.xlsx", wb => { wb.AddWorksheet("S"); wb.Properties.Title = "Quarterly report"; }));
                var reply = s.Call("GetStandardAttributes");
                // The reply is the count of name and value pairs, then each pair. Only the title
                // is set here, so there is one pair.
                Assert.Equal(1, reply.ReadInt32());
                Assert.Equal("Title", reply.ReadString());
                Assert.Equal("Quarterly report", reply.ReadString());
            }
        }

        [Fact]
        public void Open_MissingFile_GivesTheErrorMessage()
        {
            using (var s = new Session("XLSX"))
            {
                // A missing file gives a false flag and the message rather than an exception.
                var reply = s.Call("Open", w => { w.Write(s.File("missing.xlsx")); w.Write(false); w.Write(false); });
                Assert.False(reply.ReadBoolean());
                Assert.Equal("Unable to open document! Is it still open? Please try close it first!", reply.ReadString());
            }
        }

        [Fact]
        public void Open_TextFile_LeavesItAsItWas()
        {
            using (var s = new Session("XLSX"))
            {
                var file = s.File("bad.xlsx");
                File.WriteAllText(file, "this is not a workbook");
                // Open itself does not fail on a text file; the first command that reads the
                // package does, with the archive error as the inner exception.
                s.Open(file);
                var error = Assert.Throws<TargetInvocationException>(() => s.Call("GetPlaceHolders"));
                Assert.Equal("The specified archive is invalid.", error.InnerException.Message);
                // The failed read must leave the file's content unchanged.
                Assert.Equal("this is not a workbook", File.ReadAllText(file));
            }
        }
    }
}
