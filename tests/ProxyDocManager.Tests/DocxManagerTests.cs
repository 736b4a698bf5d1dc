using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Contracts.Data;
using Contracts.Serialization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ProxyDocManager;
using ProxyDocManager.Managers;
using Xunit;
using DocumentType = Contracts.Data.DocumentType;

// Each DOCX job through Proxy, with the manager Program.CreateManager makes for "DOCX".
public class DocxManagerTests : IDisposable
{
	const string SubDoc = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/subDocument";
	readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
	readonly Guid _server = Guid.NewGuid();

	public DocxManagerTests() { Directory.CreateDirectory(_dir); }
	public void Dispose() { Directory.Delete(_dir, true); }

	// Runs one command as Program does: looked up by name, arguments and reply in the wire format
	static SerializingBinaryReader Call(Proxy proxy, string command, Action<SerializingBinaryWriter> args = null)
	{
		var input = new MemoryStream();
		args?.Invoke(new SerializingBinaryWriter(input));
		input.Position = 0;
		var output = new MemoryStream();
		var writer = new SerializingBinaryWriter(output);
		try
		{
			typeof(Proxy).GetMethod(command).Invoke(proxy, new object[] { new SerializingBinaryReader(input), writer });
		}
		catch (TargetInvocationException ex) { throw ex.InnerException; }
		writer.Flush();
		output.Position = 0;
		return new SerializingBinaryReader(output);
	}

	Proxy OpenProxy(string file)
	{
		var proxy = new Proxy(new DOCXManager(_dir));
		var r = Call(proxy, "Open", w => { w.Write(file); w.Write(false); w.Write(false); });
		Assert.True(r.ReadBoolean());
		return proxy;
	}

	static Paragraph Para(params string[] runs) =>
		new Paragraph(runs.Select(t => new Run(new Text(t) { Space = SpaceProcessingModeValues.Preserve })));

	// Body "Client: [Cli" + "ent] ok" (a key split across runs), header "[Project.Job No]", footer "[Client]",
	// a linked sub-document, a hyperlink and a title.
	string MakeDoc(string name, WordprocessingDocumentType type = WordprocessingDocumentType.Document)
	{
		string file = Path.Combine(_dir, name);
		using (var doc = WordprocessingDocument.Create(file, type))
		{
			var main = doc.AddMainDocumentPart();
			var header = main.AddNewPart<HeaderPart>();
			header.Header = new Header(Para("Job [Project.Job No]"));
			var footer = main.AddNewPart<FooterPart>();
			footer.Footer = new Footer(Para("[Client]"));
			main.Document = new Document(new Body(Para("Client: [Cli", "ent] ok"), new SectionProperties(
				new HeaderReference { Id = main.GetIdOfPart(header) }, new FooterReference { Id = main.GetIdOfPart(footer) })));
			main.AddExternalRelationship(SubDoc, new Uri("file:///C:/docs/a.docx"));
			main.AddHyperlinkRelationship(new Uri("http://example.com/"), true);
			doc.PackageProperties.Title = "The title";
		}
		return file;
	}

	static string[] Strings(SerializingBinaryReader r) => Enumerable.Range(0, r.ReadInt32()).Select(i => r.ReadString()).ToArray();

	static string AllText(string file)
	{
		using (var doc = WordprocessingDocument.Open(file, false))
		{
			var main = doc.MainDocumentPart;
			return main.Document.Body.InnerText + "|" + main.HeaderParts.Single().Header.InnerText + "|" + main.FooterParts.Single().Footer.InnerText;
		}
	}

	[Fact]
	public void CreateFileMakesAnEmptyDocument()
	{
		string file = Path.Combine(_dir, "new.docx");
		Assert.True(Call(new Proxy(new DOCXManager(_dir)), "CreateFile", w => w.Write(file)).ReadBoolean());
		using (var doc = WordprocessingDocument.Open(file, false))
			Assert.NotNull(doc.MainDocumentPart.Document.Body);
	}

	[Fact]
	public void OpeningAMissingFileGivesTheErrorMessage()
	{
		var r = Call(new Proxy(new DOCXManager(_dir)), "Open", w => { w.Write(Path.Combine(_dir, "none.docx")); w.Write(false); w.Write(false); });
		Assert.False(r.ReadBoolean());
		Assert.StartsWith("Unable to open document!", r.ReadString());
	}

	[Fact]
	public void TemplateBecomesADocumentMarkedOutOfDate()
	{
		var proxy = OpenProxy(MakeDoc("t.dotx", WordprocessingDocumentType.Template));
		var types = Call(proxy, "GetAvailableTypes", w => w.Write(".dotx"));
		Assert.Equal(1, types.ReadInt32());
		Assert.Equal(".docx", types.ReadDocType().extension);
		Assert.Equal((int)DocumentType.WordProcessing, Call(proxy, "GetDocumentType").ReadInt32());

		string target = Path.Combine(_dir, "from.docx");
		Assert.True(Call(proxy, "CreateFileFrom", w => { w.Write(target); w.Write(new EntityID(1, 0, _server)); }).ReadBoolean());
		using (var doc = WordprocessingDocument.Open(target, false))
			Assert.Equal(WordprocessingDocumentType.Document, doc.DocumentType);
	}

	[Fact]
	public void ReferencesAreFoundRepointedAndManaged()
	{
		string file = MakeDoc("refs.docx");
		var proxy = OpenProxy(file);
		Assert.True(Call(proxy, "FindReferences").ReadBoolean());
		Assert.Equal(new[] { "file:///C:/docs/a.docx" }, Strings(Call(proxy, "GetReferences")));
		var unmanaged = Call(proxy, "GetUnmanagedReferences");
		Assert.Equal(1, unmanaged.ReadInt32());
		Assert.Equal("file:///C:/docs/a.docx", unmanaged.ReadDocReference().file_path);

		// An encoded target matches the plain name; a plain relative name is written as given
		Call(proxy, "UpdateReferencedFiles", w => { w.Write(1); w.Write(@"C:\docs\a.docx"); w.Write(@"other\c.docx"); });
		proxy = OpenProxy(file);
		Call(proxy, "FindReferences");
		Assert.Equal(new[] { "other/c.docx" }, Strings(Call(proxy, "GetReferences")));

		Call(proxy, "ManageReferences", w => { w.Write(1); w.Write("other/c.docx"); w.Write(new EntityID(42, 0, _server)); });
		proxy = OpenProxy(file);
		Assert.True(Call(proxy, "FindReferences").ReadBoolean());
		Assert.Equal(new[] { "Synergy12d://42_" + _server }, Strings(Call(proxy, "GetReferences")));
		Assert.Equal(0, Call(proxy, "GetUnmanagedReferences").ReadInt32());
	}

	[Fact]
	public void IndexableFileHoldsBodyHeaderAndFooterText()
	{
		string temp = Call(OpenProxy(MakeDoc("i.docx")), "CreateIndexableFile").ReadString();
		string text = File.ReadAllText(temp);
		Assert.Contains("Client: [Client] ok", text);
		Assert.Contains("Job [Project.Job No]", text);
	}

	[Fact]
	public void PlainPlaceholdersAreListedAndSubstitutedUntilEndSave()
	{
		string file = MakeDoc("p.docx");
		var proxy = OpenProxy(file);
		Assert.Equal(new[] { "Client", "Project.Job No", "Client" }, Strings(Call(proxy, "GetPlaceHolders")));

		var r = Call(proxy, "SubstitutePlainTextPlaceholders", w => { w.Write(2); w.Write("client"); w.Write("ACME"); w.Write("Project.Job No"); w.Write("7"); });
		Assert.True(r.ReadBoolean());
		Assert.Contains("[Client]", AllText(file));
		Call(proxy, "EndSave", w => w.Write(file));
		Assert.Equal("Client: ACME ok|Job 7|ACME", AllText(file));
	}

	[Fact]
	public void AttributePlaceholdersBecomePropertiesThatUpdate()
	{
		string file = MakeDoc("a.docx");
		var proxy = OpenProxy(file);
		var h = new FilePlaceHolder { Name = "Client", value = "ACME", attribute = new AttributeInfo { attribute_id = new EntityID(42, 0, _server), name = "Project.Client" } };
		var r = Call(proxy, "SubstituteAttributePlaceholders", w => { w.Write(1); w.Write(h); });
		Assert.True(r.ReadBoolean());
		Call(proxy, "EndSave", w => w.Write(file));
		Assert.Equal("Client: ACME ok|Job [Project.Job No]|ACME", AllText(file));

		proxy = OpenProxy(file);
		var found = Call(proxy, "FindAttributes");
		Assert.Equal(1, found.ReadInt32());
		var a = found.ReadEmbeddedFileAttribute();
		Assert.Equal(("SynergyAttribute_Client_42_" + _server).Replace("-", "_"), a.full_name);
		Assert.Equal(new EntityID(42, 0, _server), a.attribute_id);
		Assert.Equal("ACME", a.value);

		Call(proxy, "UpdateAttributes", w => { w.Write(0); w.Write(1); w.Write(a.full_name); w.Write("Initech"); });
		Call(proxy, "EndSave", w => w.Write(file));
		Assert.Equal("Client: Initech ok|Job [Project.Job No]|Initech", AllText(file));
		found = Call(OpenProxy(file), "FindAttributes");
		found.ReadInt32();
		Assert.Equal("Initech", found.ReadEmbeddedFileAttribute().value);
	}

	[Fact]
	public void PropertyIsParsedFromTheAttributeName()
	{
		string file = MakeDoc("n.docx");
		var proxy = OpenProxy(file);
		var h = new FilePlaceHolder { Name = "Project.Job No", value = "7", attribute = new AttributeInfo { attribute_id = new EntityID(5, 0, _server) } };
		Call(proxy, "SubstituteAttributePlaceholders", w => { w.Write(1); w.Write(h); });
		var found = Call(proxy, "FindAttributes");
		Assert.Equal(1, found.ReadInt32());
		var a = found.ReadEmbeddedFileAttribute();
		Assert.Equal(("SynergyAttribute_Project.Job_No_5_" + _server).Replace("-", "_"), a.full_name);
		Assert.Equal(new EntityID(5, 0, _server), a.attribute_id);
		Assert.Equal("Job No", a.property);
	}

	[Fact]
	public void TitleComesFromTheCoreProperties()
	{
		var r = Call(OpenProxy(MakeDoc("s.docx")), "GetStandardAttributes");
		Assert.Equal(1, r.ReadInt32());
		Assert.Equal("Title", r.ReadString());
		Assert.Equal("The title", r.ReadString());
	}

	[Fact]
	public void AnswersAndRefusalsMatchTheSpreadsheetManager()
	{
		var proxy = OpenProxy(MakeDoc("c.docx"));
		Assert.False(Call(proxy, "CanHandle", w => w.Write(@"C:\docs\~$c.docx")).ReadBoolean());
		Assert.True(Call(proxy, "CanHandle", w => w.Write(@"C:\docs\c.docx")).ReadBoolean());
		Assert.True(Call(proxy, "CanSupportReferences").ReadBoolean());
		Assert.False(Call(proxy, "CanProvideStandardAttributes").ReadBoolean());
		var ex = Assert.Throws<NotImplementedException>(() => Call(proxy, "MergeFiles", w => { w.Write(0); w.Write("m.docx"); }));
		Assert.Equal("Can't merge files for this file format", ex.Message);
	}
}
