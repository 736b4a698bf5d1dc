using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using DocumentFormat.OpenXml.Wordprocessing;

using Ionic.Zip;

using Contracts;
using Contracts.Data;
using Contracts.Responses;

using ProxyDocManager.OpenXML;

using File = Contracts.IO.File;
using Path = Contracts.IO.Path;
using DocumentType = Contracts.Data.DocumentType;

namespace ProxyDocManager.Managers
{
	/// <summary>
	/// Word documents over the Open XML SDK. It does the jobs XLSXManager does for workbooks: placeholders
	/// in body, headers and footers, attributes as custom document properties shown by DOCPROPERTY fields,
	/// and references as the external relationships of the document parts.
	/// </summary>
	public class DOCXManager : DocManagerBase
	{
		#region Constructors
		public DOCXManager(string temp_path)
		{
			_temp_path = temp_path;
		}
		#endregion

		#region DocManagerBase

		protected override void DoDispose()
		{
			// Close the loaded document without saving it
			_document?.Dispose();
			_document = null;
			_stream?.Dispose();
			_stream = null;
		}

		public override void BeginSave()
		{
			// Nothing to do
		}

		public override void CancelSave()
		{
		}

		public override OperationResponse Open(string file_name, string file, bool read_only, bool index_only)
		{
			try
			{
				_file = file;

				// Remove ReadOnly flag, so that later saves to the same path can write
				FileAttributes attribs = File.GetAttributes(file);
				attribs &= ~(FileAttributes.ReadOnly);
				File.SetAttributes(file, attribs);

				try
				{
					using (WordprocessingDocument doc = WordprocessingDocument.Open(file, false))
					{
						_doc_type = doc.DocumentType;
					}
				}
				catch
				{
					// Files the SDK cannot open (the older binary format) are plain documents
					_doc_type = WordprocessingDocumentType.Document;
				}
			}
			catch (IOException)
			{
				return OperationResponse.Error(0, "Unable to open document! Is it still open? Please try close it first!");
			}
			catch (Exception ex)
			{
				return OperationResponse.Error(0, "Unable to open document! Error :- " + ex.Message);
			}

			return new OperationResponse();
		}

		public override bool CreateFile(string file, out string error_message)
		{
			error_message = "";
			try
			{
				using (WordprocessingDocument doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document))
				{
					doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph()));
				}
				return true;
			}
			catch (Exception ex)
			{
				error_message = ex.Message;
				return false;
			}
		}

		public override void CreateFileFrom(string target_file, EntityID original_id, out bool ref_original)
		{
			ref_original = false;
			File.Copy(_file, target_file, false);

			// A template is copied and turned into a document; ref_original tells the caller so
			if (_doc_type == WordprocessingDocumentType.MacroEnabledTemplate || _doc_type == WordprocessingDocumentType.Template)
			{
				ref_original = true;
				using (WordprocessingDocument doc = WordprocessingDocument.Open(target_file, true))
				{
					doc.ChangeDocumentType(WordprocessingDocumentType.Document);
				}
			}
		}

		public override List<DocType> GetAvailableTypes(string extension)
		{
			List<DocType> types = new List<DocType>();
			if (extension.ToLower().EndsWith("dotx") || extension.ToLower().EndsWith("dotm"))
			{
				types.Add(new DocType(".docx", "Microsoft Word Document"));
			}

			return types;
		}

		public override DocumentType GetDocumentType()
		{
			return DocumentType.WordProcessing;
		}

		public override bool CanHandle(string file)
		{
			// ~$name.docx files only mark that the source file is open in Word
			return !Path.GetFileName(file).StartsWith("~");
		}

		public override void EndSave(string file)
		{
			// Only a loaded (and so maybe changed) document is written
			if (_document != null)
			{
				_document.Save();
				using (FileStream fs = File.Create(file))
				{
					_stream.WriteTo(fs);
				}
				// Reference changes made since the document was loaded are made again
				_ref_edits.ForEach(edit => ForEachReference(edit, file));
			}
		}

		public override string CreateIndexableFile()
		{
			string temp_file = Path.Combine(_temp_path, Guid.NewGuid().ToString());
			try
			{
				using (StreamWriter sw = new StreamWriter(File.Create(temp_file)))
				{
					foreach (Paragraph p in GetParagraphs())
					{
						// Tabs and breaks read as whitespace
						sw.WriteLine(string.Concat(p.Descendants().Where(e => e.Ancestors<Paragraph>().First() == p)
							.Select(e => e is Text ? e.InnerText : e is TabChar ? "\t" : e is Break ? sw.NewLine : "")));
					}
				}
				return temp_file;
			}
			catch
			{
				if (File.Exists(temp_file))
				{
					File.Delete(temp_file, false);
				}
			}

			return null;
		}

		public override void CreateLINZTiffFrom(string new_file)
		{
		}

		public override void CreateCSV(string new_file)
		{
			throw new NotImplementedException("Can't convert to CSV for this file format");
		}

		#endregion

		#region References

		public override bool FindReferences()
		{
			ForEachReference(rel =>
			{
				_references.Add((string)rel.Attribute("Target"));
				return false;
			});

			// Results build up in _references across calls, as XLSXManager's do
			return (_references.Count > 0);
		}

		public override List<string> GetReferences()
		{
			return new List<string>(_references);
		}

		public override List<DocReference> GetUnmanagedReferences()
		{
			List<DocReference> results = new List<DocReference>();
			foreach (string r in GetReferences())
			{
				if (!r.StartsWith("Synergy12d://", StringComparison.CurrentCultureIgnoreCase))
				{
					results.Add(new DocReference(r, ReferenceMode.File));
				}
			}

			return results;
		}

		public override void ManageReferences(Dictionary<string, EntityID> ref_updates)
		{
			Dictionary<string, string> updates = new Dictionary<string, string>();
			foreach (string file in ref_updates.Keys)
			{
				EntityID eid = ref_updates[file];
				updates[file] = "Synergy12d://" + eid.ID + "_" + eid.ServerGUID.ToString();
			}

			if (updates.Count > 0)
			{
				UpdateReferencedFiles(updates);
			}
		}

		// Re-points external targets in the file itself, as XLSXManager does
		public override void UpdateReferencedFiles(Dictionary<string, string> resolved_refs)
		{
			Func<XElement, bool> edit = rel =>
			{
				// An encoded target still matches the caller's plain file name
				string target = (string)rel.Attribute("Target");
				string res = resolved_refs.ContainsKey(target) ? target : General.UrlDecodeSynergyPath(target);
				if (!resolved_refs.ContainsKey(res))
				{
					return false;
				}

				// Anything but a synergy reference is written as an encoded path; XLinq does the
				// XML escaping
				string new_target = resolved_refs[res];
				if (Uri.TryCreate(new_target, UriKind.Absolute, out Uri uri) &&
					!string.Equals(uri.Scheme, "synergy12d", StringComparison.OrdinalIgnoreCase))
				{
					new_target = (Path.IsPathRooted(new_target) ? "file:///" : "") + HttpUtility.UrlPathEncode(new_target);
				}

				if (string.IsNullOrWhiteSpace(new_target))
				{
					return false;
				}
				rel.SetAttributeValue("Target", new_target.Replace("\\", "/"));
				return true;
			};
			if (_document != null)
			{
				_ref_edits.Add(edit);
			}
			ForEachReference(edit);
		}

		/// <summary>
		/// Runs edit on each external relationship (hyperlinks aside) of the file's parts, and writes back
		/// the relationship entries where it made a change. The entries are edited as XML in the zip, as
		/// XLSXManager does, because the packaging under Mono rewrites every target of a changed
		/// relationship part through Uri.ToString (lower-case scheme, a trailing '/', unescaped).
		/// </summary>
		private void ForEachReference(Func<XElement, bool> edit, string file = null)
		{
			using (ZipFile zip = ZipFile.Read(file ?? _file))
			{
				Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
				foreach (ZipEntry entry in zip.Entries.Where(e => e.FileName.EndsWith(".rels")))
				{
					XDocument xml;
					using (Stream s = entry.OpenReader())
					{
						xml = XDocument.Load(s);
					}

					bool changed = false;
					foreach (XElement rel in xml.Root.Elements())
					{
						if ((string)rel.Attribute("TargetMode") == "External" && !((string)rel.Attribute("Type") ?? "").EndsWith("/hyperlink"))
						{
							changed |= edit(rel);
						}
					}

					if (changed)
					{
						MemoryStream ms = new MemoryStream();
						xml.Save(ms, SaveOptions.DisableFormatting);
						files[entry.FileName] = ms.ToArray();
					}
				}

				// Entries are rewritten after the enumeration ends
				foreach (string name in files.Keys)
				{
					zip.UpdateEntry(name, files[name]);
				}
				if (files.Count > 0)
				{
					zip.Save();
				}
			}
		}

		#endregion

		#region Placeholders and attributes

		public override List<string> GetPlaceHolders()
		{
			return ReplacePlaceHolders(new Dictionary<string, ReplaceData>());
		}

		public override bool SubstitutePlainTextPlaceholders(Dictionary<string, string> place_holders, out string error_message)
		{
			error_message = "";
			try
			{
				Dictionary<string, ReplaceData> data = new Dictionary<string, ReplaceData>(place_holders.Comparer);
				foreach (var h in place_holders)
				{
					data[h.Key] = new ReplaceData { text = h.Value };
				}
				ReplacePlaceHolders(data);
				return true;
			}
			catch (Exception ex)
			{
				error_message = ex.Message;
				return false;
			}
		}

		public override bool SubstituteAttributePlaceholders(List<FilePlaceHolder> attrib_place_holders, out string error_message)
		{
			error_message = "";
			if (attrib_place_holders == null)
			{
				error_message = "attrib_place_holders is null!";
				return false;
			}

			try
			{
				Dictionary<string, ReplaceData> data = new Dictionary<string, ReplaceData>();
				foreach (FilePlaceHolder h in attrib_place_holders)
				{
					data[h.Name] = new ReplaceData { place_holder = h, is_text = false };
				}
				ReplacePlaceHolders(data);
				return true;
			}
			catch (Exception ex)
			{
				error_message = ex.Message;
				return false;
			}
		}

		public override List<EmbeddedFileAttribute> FindAttributes()
		{
			List<EmbeddedFileAttribute> attribs = new List<EmbeddedFileAttribute>();
			try
			{
				foreach (CustomDocumentProperty p in GetProperties(false)?.Elements<CustomDocumentProperty>() ?? new CustomDocumentProperty[0])
				{
					string name = p.Name?.Value ?? "";
					if (name.StartsWith("SynergyAttribute"))
					{
						EmbeddedFileAttribute attrib = new EmbeddedFileAttribute();
						attrib.attribute_id = GetIDFromName(name);
						attrib.full_name = name;
						attrib.value = p.InnerText;
						attrib.property = GetPropertyFromName(name);
						attribs.Add(attrib);
					}
				}
				return attribs;
			}
			catch (Exception)
			{
				return new List<EmbeddedFileAttribute>();
			}
		}

		public override void UpdateAttributes(Dictionary<string, string> name_vals)
		{
			foreach (CustomDocumentProperty p in GetProperties(false)?.Elements<CustomDocumentProperty>() ?? new CustomDocumentProperty[0])
			{
				string name = p.Name?.Value ?? "";
				if (name.StartsWith("SynergyAttribute") && name_vals.ContainsKey(name))
				{
					p.RemoveAllChildren();
					p.AppendChild(new VTLPWSTR(name_vals[name]));
				}
			}

			// The results of the DOCPROPERTY fields that show them
			foreach (Paragraph p in GetParagraphs())
			{
				foreach (SimpleField f in p.Descendants<SimpleField>())
				{
					if (name_vals.TryGetValue(GetFieldProperty(f.Instruction?.Value), out string v))
					{
						SetTexts(f.Descendants<Text>().ToList(), v);
					}
				}
			}
		}

		public override void UpdateAttributes(List<EmbeddedFileAttribute> attribs)
		{
			// Make dictionary of new values keyed on name
			Dictionary<string, string> nameValues = new Dictionary<string, string>();
			foreach (EmbeddedFileAttribute a in attribs)
			{
				nameValues[a.full_name] = a.value;
			}

			UpdateAttributes(nameValues);
		}

		public override IDictionary<string, object> GetStandardAttributes()
		{
			Dictionary<string, object> dict = new Dictionary<string, object>();
			string val = GetDocument().PackageProperties.Title;
			if (val != null)
			{
				dict["Title"] = val;
			}

			return dict;
		}

		#endregion

		#region Unused

		public override void CADPublish(string output_file, Dictionary<string, string> layout_names,
			string plot_style_directory, CADPublishSettings custom_settings)
		{
			throw new NotImplementedException("Can't publish for this file format");
		}

		public override void MergeFiles(List<string> files, string output_file)
		{
			throw new NotImplementedException("Can't merge files for this file format");
		}

		public override List<DocLayoutReference> GetLayouts()
		{
			throw new NotImplementedException("Can't get layout names for this file format");
		}

		public override Dictionary<string, Dictionary<string, string>> GetPlotDevices()
		{
			throw new NotImplementedException("Can't plot devices for this file format");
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

		#endregion

		#region Private Helper APIs

		private WordprocessingDocument GetDocument()
		{
			// Loaded once into memory; all edits go there until EndSave writes it out
			if (_document == null)
			{
				// Mono opens what is not a Word document as an empty package, read-write without an error:
				// read it first, so that such a file fails here and EndSave never writes over it
				using (WordprocessingDocument doc = WordprocessingDocument.Open(_file, false))
				{
					_ = doc.MainDocumentPart.Document;
				}
				_stream = new MemoryStream();
				using (FileStream fs = File.OpenRead(_file))
				{
					fs.CopyTo(_stream);
				}
				_document = WordprocessingDocument.Open(_stream, true);
			}
			return _document;
		}

		// The paragraphs of the body, the headers and the footers
		private List<Paragraph> GetParagraphs()
		{
			MainDocumentPart main = GetDocument().MainDocumentPart;
			return new OpenXmlElement[] { main.Document }
				.Concat(main.HeaderParts.Select(h => h.Header))
				.Concat(main.FooterParts.Select(f => f.Footer))
				.SelectMany(r => r.Descendants<Paragraph>()).ToList();
		}

		// The text elements of a paragraph, without those of paragraphs nested in it (text boxes)
		private static List<Text> GetTexts(Paragraph p)
		{
			return p.Descendants<Text>().Where(t => t.Ancestors<Paragraph>().First() == p).ToList();
		}

		/// <summary>
		/// Collects every "[key]" in the paragraphs (a key may span runs) and puts those in data in place:
		/// as plain text, or as a DOCPROPERTY field showing the placeholder's attribute property.
		/// </summary>
		private List<string> ReplacePlaceHolders(Dictionary<string, ReplaceData> data)
		{
			List<string> results = new List<string>();
			foreach (Paragraph p in GetParagraphs())
			{
				List<Text> texts = GetTexts(p);
				string s = string.Concat(texts.Select(t => t.Text));
				int p1 = s.IndexOf("[");
				while (p1 >= 0)
				{
					int p2 = s.IndexOf("]", p1);
					if (p2 < 0)
					{
						break;
					}

					string key = s.Substring(p1 + 1, p2 - p1 - 1);
					results.Add(key);
					int next = p2;
					if (data.TryGetValue(key, out ReplaceData rd))
					{
						string value = (rd.is_text ? rd.text : rd.place_holder.value) ?? "";
						Replace(texts, p1, p2 + 1, value, rd.is_text ? null : SetAttributeProperty(rd.place_holder));
						texts = GetTexts(p);
						s = string.Concat(texts.Select(t => t.Text));
						next = p1 + value.Length;
					}

					p1 = s.IndexOf("[", next);
				}
			}
			return results;
		}

		// Replaces the characters start..end (exclusive) of the texts' joined string, keeping the
		// formatting of the run the placeholder starts in. With a property, a field shows the value.
		private static void Replace(List<Text> texts, int start, int end, string value, string property)
		{
			Text first = null;
			string tail = "";
			int off = 0;
			foreach (Text t in texts)
			{
				string s = t.Text;
				if (off + s.Length > start && off < end)
				{
					string after = off + s.Length > end ? s.Substring(end - off) : "";
					if (first == null)
					{
						first = t;
						t.Text = s.Substring(0, start - off);
						tail = after;
					}
					else
					{
						t.Text = after;
					}
					t.Space = SpaceProcessingModeValues.Preserve;
				}
				off += s.Length;
			}

			if (property == null)
			{
				first.Text += value + tail;
				return;
			}

			// Split the run: its text up to the placeholder, the field, then the rest of the run
			Run run = (Run)first.Parent;
			Run tail_run = NewRun(run, tail);
			foreach (OpenXmlElement e in first.ElementsAfter().ToList())
			{
				e.Remove();
				tail_run.AppendChild(e);
			}
			SimpleField field = new SimpleField(NewRun(run, value)) { Instruction = " DOCPROPERTY \"" + property + "\" \\* MERGEFORMAT " };
			run.InsertAfterSelf(field);
			field.InsertAfterSelf(tail_run);
		}

		private static Run NewRun(Run like, string text)
		{
			Run run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
			if (like.RunProperties != null)
			{
				run.PrependChild(like.RunProperties.CloneNode(true));
			}
			return run;
		}

		private static void SetTexts(List<Text> texts, string value)
		{
			for (int i = 0; i < texts.Count; i++)
			{
				texts[i].Text = i == 0 ? value : "";
			}
		}

		// The property a DOCPROPERTY field instruction names, or ""
		private static string GetFieldProperty(string instruction)
		{
			string[] part = (instruction ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			return part.Length > 1 && part[0].Equals("DOCPROPERTY", StringComparison.OrdinalIgnoreCase) ? part[1].Trim('"') : "";
		}

		private Properties GetProperties(bool create)
		{
			WordprocessingDocument doc = GetDocument();
			if (doc.CustomFilePropertiesPart == null)
			{
				if (!create)
				{
					return null;
				}
				doc.AddCustomFilePropertiesPart().Properties = new Properties();
			}
			return doc.CustomFilePropertiesPart.Properties;
		}

		// Sets the custom property named as XLSXManager names its defined names, and returns the name
		private string SetAttributeProperty(FilePlaceHolder h)
		{
			// Spaces and dashes become underscores so GetIDFromName can split the name back on '_'
			string name = "SynergyAttribute_" + h.Name.Replace(" ", "_") + "_" + h.attribute.attribute_id.ID + "_" + h.attribute.attribute_id.ServerGUID.ToString();
			name = name.Replace("-", "_");

			Properties props = GetProperties(true);
			CustomDocumentProperty prop = props.Elements<CustomDocumentProperty>().FirstOrDefault(p => p.Name?.Value == name);
			if (prop == null)
			{
				// Property ids start at 2
				int id = props.Elements<CustomDocumentProperty>().Select(p => p.PropertyId?.Value ?? 1).DefaultIfEmpty(1).Max() + 1;
				prop = props.AppendChild(new CustomDocumentProperty { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = id, Name = name });
			}
			prop.RemoveAllChildren();
			prop.AppendChild(new VTLPWSTR(h.value ?? ""));
			return name;
		}

		// As XLSXManager: <name parts>_<ID>_<five GUID parts>, the property after the name's last '.'
		private string GetPropertyFromName(string name)
		{
			string[] part = name.Substring("SynergyAttribute_".Length).Split('_');
			if (part.Length <= 6)
			{
				return "";
			}

			string attribName = string.Join(" ", part.Take(part.Length - 6));
			int n = attribName.LastIndexOf(".");
			return n <= 0 ? "" : attribName.Substring(n + 1);
		}

		private EntityID GetIDFromName(string name)
		{
			string[] part = name.Split('_');
			if (part == null || part.Length < 7)
			{
				return null;
			}

			// The last five parts are the GUID whose dashes became underscores, the one before is the ID
			string guidString = string.Join("-", part.Skip(part.Length - 5));
			if (!int.TryParse(part[part.Length - 6], out int id) || !Guid.TryParse(guidString, out Guid gid))
			{
				return null;
			}

			return new EntityID(id, 0, gid);
		}

		#endregion

		#region Members
		readonly string _temp_path;
		private readonly HashSet<string> _references = new HashSet<string>();
		private WordprocessingDocumentType _doc_type;
		private WordprocessingDocument _document;
		private MemoryStream _stream;
		private readonly List<Func<XElement, bool>> _ref_edits = new List<Func<XElement, bool>>();
		private string _file = "";
		#endregion
	}
}
