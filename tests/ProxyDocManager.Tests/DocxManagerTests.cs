/*
 * Exercises the DOCX document manager through a Session opened for the DOCX type. Each test calls
 * named operations with a writer for the arguments and reads the reply back. Doc builds a fixture
 * with the Open XML SDK: a body placeholder split across two runs, header and footer placeholders,
 * an external sub-document relationship, a hyperlink and a title. AllText and Target read results
 * back from disk. Most tests follow Open, then edits, then EndSave with the path, and the
 * assertions show that edits stay off disk until EndSave writes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Contracts.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace ProxyDocManager.Tests
{
    // Each DOCX job through Proxy, with the manager Program.CreateManager makes for "DOCX".
    public class DocxManagerTests
    {
        /// <summary>
        /// A fixed server id, so expected managed targets and property names can be written out in
        /// full.
        /// </summary>
        private static readonly Guid Server = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");

        private static Paragraph Para(params string[] runs)
        {
            // Space=Preserve marks each run's text so leading and trailing blanks, like the one
            // after 'Client:', are kept when the text is read back.
            return new Paragraph(runs.Select(t => new Run(new Text(t) { Space = SpaceProcessingModeValues.Preserve })));
        }

        // Body "Client: [Cli" + "ent] ok" (a key split across runs), header "Job [Project.Job No]", footer "[Client]",
        // a linked sub-document, a hyperlink and a title.
        private static string Doc(Session s, string name, WordprocessingDocumentType type = WordprocessingDocumentType.Document)
        {
            var file = s.File(name);
            using (var doc = WordprocessingDocument.Create(file, type))
            {
                var main = doc.AddMainDocumentPart();
                var header = main.AddNewPart<HeaderPart>();
                header.Header = new Header(Para("Job [Project.Job No]"));
                var footer = main.AddNewPart<FooterPart>();
                footer.Footer = new Footer(Para("[Client]"));
                // Splitting '[Client]' across two runs checks that placeholders are found in the
                // paragraph's combined text, not run by run.
                main.Document = new Document(new Body(Para("Client: [Cli", "ent] ok"), new SectionProperties(
                    new HeaderReference { Id = main.GetIdOfPart(header) }, new FooterReference { Id = main.GetIdOfPart(footer) })));
                // This is the one external relationship that Target reads back. The hyperlink is
                // added separately, and the reference tests expect it not to be counted.
                main.AddExternalRelationship("http://schemas.openxmlformats.org/officeDocument/2006/relationships/subDocument", new Uri("file:///C:/docs/a.docx"));
                main.AddHyperlinkRelationship(new Uri("http://example.com/"), true);
                doc.PackageProperties.Title = "The title";
            }
            return file;
        }

        private static string AllText(string file)
        {
            using (var doc = WordprocessingDocument.Open(file, false))
            {
                var main = doc.MainDocumentPart;
                // Body, header and footer text are joined with '|' so one comparison covers all
                // three. Single fails if a save duplicated a header or footer.
                return main.Document.Body.InnerText + "|" + main.HeaderParts.Single().Header.InnerText + "|" + main.FooterParts.Single().Footer.InnerText;
            }
        }

        private static string Target(string file)
        {
            using (var doc = WordprocessingDocument.Open(file, false))
                return doc.MainDocumentPart.ExternalRelationships.Single().Uri.OriginalString;
        }

        [Fact]
        public void CreateFile_MakesAnEmptyDocument()
        {
            using (var s = new Session("DOCX"))
            {
                var file = s.File("new.docx");
                // The first value of the reply is a success flag.
                Assert.True(s.Call("CreateFile", w => w.Write(file)).ReadBoolean());
                using (var doc = WordprocessingDocument.Open(file, false))
                    Assert.NotNull(doc.MainDocumentPart.Document.Body);
            }
        }

        [Fact]
        public void Open_MissingFile_GivesTheErrorMessage()
        {
            using (var s = new Session("DOCX"))
            {
                // After a false flag, the reply carries the message as a string.
                var reply = s.Call("Open", w => { w.Write(s.File("missing.docx")); w.Write(false); w.Write(false); });
                Assert.False(reply.ReadBoolean());
                Assert.Equal("Unable to open document! Is it still open? Please try close it first!", reply.ReadString());
            }
        }

        [Fact]
        public void GetPlaceHolders_OfAFileThatIsNotADocument_FailsAndEndSaveLeavesTheFile()
        {
            using (var s = new Session("DOCX"))
            {
                var file = s.File("notes.docx");
                File.WriteAllText(file, "Some notes");
                s.Open(file);
                // A failure inside the manager reaches the test as a TargetInvocationException
                // wrapping the original error; here the package reader rejects a plain-text file.
                var ex = Assert.Throws<TargetInvocationException>(() => s.Call("GetPlaceHolders"));
                Assert.Equal("The specified archive is invalid.", ex.InnerException.Message);
                // EndSave after a failed load must leave the file's contents untouched.
                s.Call("EndSave", w => w.Write(file));
                Assert.Equal("Some notes", File.ReadAllText(file));
            }
        }

        [Fact]
        public void CreateFileFrom_TurnsATemplateIntoADocumentMarkedOutOfDate()
        {
            using (var s = new Session("DOCX"))
            {
                s.Open(Doc(s, "t.dotx", WordprocessingDocumentType.Template));
                // A template offers exactly one target type, the .docx document.
                var types = s.Call("GetAvailableTypes", w => w.Write(".dotx"));
                Assert.Equal(1, types.ReadInt32());
                Assert.Equal(".docx", types.ReadDocType().extension);

                var target = s.File("from.docx");
                // The new file is written as a document, so the template type of the source
                // package is not carried over.
                Assert.True(s.Call("CreateFileFrom", w => { w.Write(target); w.Write(new EntityID(1, 0, Server)); }).ReadBoolean());
                using (var doc = WordprocessingDocument.Open(target, false))
                    Assert.Equal(WordprocessingDocumentType.Document, doc.DocumentType);
            }
        }

        [Fact]
        public void References_AreFoundListedAndRepointed()
        {
            using (var s = new Session("DOCX"))
            {
                var file = Doc(s, "refs.docx");
                s.Open(file);
                Assert.True(s.Call("FindReferences").ReadBoolean());
                var references = s.Call("GetReferences");
                Assert.Equal(1, references.ReadInt32());
                // The reference is reported as its URI text, exactly as stored in the
                // relationship.
                Assert.Equal("file:///C:/docs/a.docx", references.ReadString());
                var unmanaged = s.Call("GetUnmanagedReferences");
                Assert.Equal(1, unmanaged.ReadInt32());
                Assert.Equal("file:///C:/docs/a.docx", unmanaged.ReadDocReference().file_path);

                // An encoded target matches the plain name; a plain relative name is written as given.
                s.Call("UpdateReferencedFiles", w => { w.Write(1); w.Write(@"C:\docs\a.docx"); w.Write(@"other\c.docx"); });
                // The backslash in the relative name is stored as a forward slash in the
                // relationship target.
                Assert.Equal("other/c.docx", Target(file));
            }
        }

        [Fact]
        public void ManageReferences_IsKeptByALaterEndSave()
        {
            using (var s = new Session("DOCX"))
            {
                var file = Doc(s, "a.docx");
                s.Open(file);
                // Substitution and ManageReferences are both held until EndSave, which must write
                // the substituted text and the new target together.
                s.Call("SubstitutePlainTextPlaceholders", w => { w.Write(1); w.Write("Client"); w.Write("ACME"); });
                s.Call("ManageReferences", w => { w.Write(1); w.Write("file:///C:/docs/a.docx"); w.Write(new EntityID(42, 0, Server)); });
                s.Call("EndSave", w => w.Write(file));
                // The managed target is built from the entity number 42, an underscore and the
                // server guid.
                Assert.Equal("Synergy12d://42_" + Server, Target(file));
                // The header keeps its placeholder because only Client was substituted.
                Assert.Equal("Client: ACME ok|Job [Project.Job No]|ACME", AllText(file));
            }
        }

        [Fact]
        public void CreateIndexableFile_HoldsBodyHeaderAndFooterTextWithTabsAndBreaks()
        {
            using (var s = new Session("DOCX"))
            {
                var file = Doc(s, "i.docx");
                // The extra paragraph is inserted before the session opens the file, so the
                // manager sees it first in the body.
                using (var doc = WordprocessingDocument.Open(file, true))
                    doc.MainDocumentPart.Document.Body.PrependChild(new Paragraph(new Run(new Text("Name:"), new TabChar(), new Text("Value"), new Break(), new Text("Next"))));
                s.Open(file);
                // A tab becomes \t inside the line and a break starts a new line. Body lines come
                // first, then the header, then the footer, with placeholders left in square
                // brackets.
                Assert.Equal(new[] { "Name:\tValue", "Next", "Client: [Client] ok", "Job [Project.Job No]", "[Client]" },
                    File.ReadAllLines(s.Call("CreateIndexableFile").ReadString()));
            }
        }

        [Fact]
        public void PlainTextPlaceholders_AreListedAndSubstitutedUntilEndSave()
        {
            using (var s = new Session("DOCX"))
            {
                var file = Doc(s, "p.docx");
                s.Open(file);
                var names = s.Call("GetPlaceHolders");
                // Names come back in body, header, footer order with duplicates kept, and the
                // split run yields the single name Client.
                Assert.Equal(new[] { "Client", "Project.Job No", "Client" }, Enumerable.Range(0, names.ReadInt32()).Select(i => names.ReadString()));

                // The lowercase 'client' still replaces [Client], so names are matched regardless
                // of case.
                var reply = s.Call("SubstitutePlainTextPlaceholders", w => { w.Write(2); w.Write("client"); w.Write("ACME"); w.Write("Project.Job No"); w.Write("7"); });
                Assert.True(reply.ReadBoolean());
                // Before EndSave, the file on disk still shows the placeholder.
                Assert.Contains("[Client]", AllText(file));
                s.Call("EndSave", w => w.Write(file));
                Assert.Equal("Client: ACME ok|Job 7|ACME", AllText(file));
            }
        }

        [Fact]
        public void AttributePlaceholders_BecomePropertiesThatAreFoundAndUpdated()
        {
            using (var s = new Session("DOCX"))
            {
                var file = Doc(s, "a.docx");
                s.Open(file);
                var id = new EntityID(42, 0, Server);
                var reply = s.Call("SubstituteAttributePlaceholders", w =>
                {
                    w.Write(1);
                    // An attribute placeholder fills in the value and also records it as a
                    // document property tied to the attribute id, which is what FindAttributes
                    // later finds.
                    w.Write(new FilePlaceHolder { Name = "Project.Job No", value = "7", attribute = new AttributeInfo { attribute_id = id, name = "Project.Job No" } });
                });
                Assert.True(reply.ReadBoolean());

                var found = s.Call("FindAttributes");
                Assert.Equal(1, found.ReadInt32());
                var attribute = found.ReadEmbeddedFileAttribute();
                // The property name joins a prefix, the placeholder name with spaces turned into
                // underscores, the entity number 42 and the server guid with its hyphens turned
                // into underscores.
                Assert.Equal("SynergyAttribute_Project.Job_No_42_" + Server.ToString().Replace("-", "_"), attribute.full_name);
                Assert.Equal(id, attribute.attribute_id);
                // property keeps the text after the dot of the placeholder name, 'Job No'.
                Assert.Equal("Job No", attribute.property);
                Assert.Equal("7", attribute.value);

                // After a leading 0, a count of 1 is followed by one name and value. The new value
                // 8 replaces the header text on EndSave.
                s.Call("UpdateAttributes", w => { w.Write(0); w.Write(1); w.Write(attribute.full_name); w.Write("8"); });
                s.Call("EndSave", w => w.Write(file));
                Assert.Equal("Client: [Client] ok|Job 8|[Client]", AllText(file));
                // A separate session re-reads the saved file, showing the property value was
                // stored in the document.
                using (var again = new Session("DOCX"))
                {
                    again.Open(file);
                    found = again.Call("FindAttributes");
                    Assert.Equal(1, found.ReadInt32());
                    Assert.Equal("8", found.ReadEmbeddedFileAttribute().value);
                }
            }
        }

        [Fact]
        public void GetStandardAttributes_GivesTheTitle()
        {
            using (var s = new Session("DOCX"))
            {
                s.Open(Doc(s, "s.docx"));
                var reply = s.Call("GetStandardAttributes");
                Assert.Equal(1, reply.ReadInt32());
                // Each standard attribute is written as a name followed by its value.
                Assert.Equal("Title", reply.ReadString());
                Assert.Equal("The title", reply.ReadString());
            }
        }

        [Fact]
        public void CanHandle_RefusesWordOwnerFiles()
        {
            using (var s = new Session("DOCX"))
            {
                // A file name starting with ~$ is refused, while an ordinary name in the same
                // folder is accepted.
                Assert.False(s.Call("CanHandle", w => w.Write(@"C:\docs\~$c.docx")).ReadBoolean());
                Assert.True(s.Call("CanHandle", w => w.Write(@"C:\docs\c.docx")).ReadBoolean());
            }
        }
    }
}
