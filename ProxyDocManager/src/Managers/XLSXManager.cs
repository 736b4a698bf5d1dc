/*
 * Manages an Excel workbook on disk through three libraries: the Open XML SDK reads and changes
 * the package type and builds blank workbooks, DotNetZip reads and rewrites the external-link
 * relationship parts in place, and GemBox loads the workbook for text export, placeholder
 * substitution and attribute names. Open must run first, since it records the file path that most
 * other methods read. GemBox work shares one lazily loaded ExcelFile, so edits accumulate in
 * memory until EndSave writes them to a given path. Reference methods edit the zip directly, and
 * FindReferences fills a set that GetReferences and GetUnmanagedReferences read back.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using GemBox.Spreadsheet;

using Ionic.Zip;

using Contracts;
using Contracts.Data;
using Contracts.DocManagement;
using Contracts.Responses;
using Contracts.IO;

using File = Contracts.IO.File;
using Path = Contracts.IO.Path;
using Directory = Contracts.IO.Directory;
using DefinedName = GemBox.Spreadsheet.DefinedName;

namespace ProxyDocManager.Managers
{
    public class XLSXManager : DocManagerBase
	{
        #region Constructors
        /// <summary>
        /// temp_path is the root under which reference scans and exports create their uniquely
        /// named temporary folders and files.
        /// </summary>
        public XLSXManager(string temp_path)
		{
			_temp_path = temp_path;
		}
		#endregion

		#region Document Creation APIs

		public void SetGemboxLicense()
		{
			// SpreadsheetInfo is GemBox's static configuration, so the key set here applies to
			// every ExcelFile in the process.
			SpreadsheetInfo.SetLicense("GEMBOX-LICENSE-KEY");
		}

		#endregion

		#region DocManagerBase

		protected override void DoDispose()
		{
			// If excel file was opened, close it (not doing Save)
			if (_excel_file != null)
			{
				_excel_file = null;
			}
		}

		public override void BeginSave()
		{
			// Nothing to do
		}

		/// <summary>
		/// Clears the file's ReadOnly attribute on disk and records its Open XML document type, but
		/// does not load it with GemBox; that waits for the first call to GetExcelFile.
		/// </summary>
		public override OperationResponse Open(string file_name, string file, bool read_only, bool index_only)
		{
			try
			{
				// Save it for later
				_file = file;

				// Remove ReadOnly flag
				FileAttributes attribs = File.GetAttributes(file);
				// Clears only the ReadOnly bit and keeps every other attribute as it was.
				attribs &= ~(FileAttributes.ReadOnly);
				File.SetAttributes(file, attribs);


				try
				{
					// Opened without edit access and disposed at once; only the package type is
					// kept.
					using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(file, false))
					{
						_doc_type = spreadsheetDocument.DocumentType;		
					}
				}
				catch
				{
					// A file the Open XML SDK cannot open is treated as a plain workbook, so
					// CreateFileFrom will not try to convert it as a template.
					_doc_type = SpreadsheetDocumentType.Workbook;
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

		/// <summary>
		/// Returns the text between the first double quote at or after index and the next one. For
		/// data `Target="a.xlsx"` searched from the T, attrib becomes a.xlsx. A missing closing
		/// quote makes Substring throw, and that is reported as false with attrib left empty.
		/// </summary>
		private bool GrabAttribute(string data, int index, out string attrib)
		{
			attrib = "";
			try
			{
				int pos = data.IndexOf("\"", index);
				if (pos == -1)
				{
					return false;
				}

				int pos2 = data.IndexOf("\"", pos + 1);
				attrib = data.Substring(pos + 1, pos2 - pos - 1);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Scans every external-link relationship part in the zip and adds each Target whose
		/// TargetMode is External to _references. Because _references is a set that is never
		/// cleared, repeated paths are kept once and the result also reflects earlier calls.
		/// </summary>
		public override bool FindReferences()
		{
			// One GUID-named folder per call holds the extracted parts; the finally block removes
			// it whether or not the scan succeeds.
			string temp_folder = Path.Combine(_temp_path, Guid.NewGuid().ToString());

			try
			{
				using (ZipFile zip = ZipFile.Read(_file))
				{
					zip.UseZip64WhenSaving = Zip64Option.AsNecessary;

					foreach (ZipEntry entry in zip.Entries)
					{
						// Relationships of the external links: xl/externalLinks/_rels/externalLink1.xml.rels
						if (entry.FileName.StartsWith("xl/externalLinks/_rels/"))
						{
							string temp_file = Path.Combine(temp_folder, Guid.NewGuid().ToString());

							// The folder is created only when a matching entry exists, which is
							// why the finally block checks for it first.
							if (!Directory.Exists(temp_folder))
							{
								Directory.CreateDirectory(temp_folder);
							}

							string data = "";
							int pos;

							using (FileStream outfile = System.IO.File.OpenWrite(temp_file))
							{
								entry.Extract(outfile);
							}

							data = File.ReadAllText(temp_file);
							pos = data.IndexOf("Target=");
							while (pos >= 0)
							{
								if (!GrabAttribute(data, pos, out string target))
									break;

								// pos moves to this relationship's TargetMode, so the next Target=
								// search starts after it and cannot find the same Target again.
								pos = data.IndexOf("TargetMode", pos);
								if (pos == -1 || !GrabAttribute(data, pos, out string target_mode))
									break;

								// Only external targets are references
								if (target_mode == "External")
								{
									_references.Add(target);
								}

								pos = data.IndexOf("Target=", pos + 1);
							}
						}
					}

					return (_references.Count > 0);
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if (Directory.Exists(temp_folder))
				{
					Directory.Delete(temp_folder, true);
				}
			}
		}

		/// <summary>
		/// Writes the text of every worksheet into one tab-separated temporary file for indexing
		/// and returns its path, or null after deleting any partial file when loading or saving
		/// fails.
		/// </summary>
		public override string CreateIndexableFile()
		{
			string temp_file = Path.Combine(_temp_path, Guid.NewGuid().ToString());
			try
			{
				ExcelFile ef = GetExcelFile();

				CsvSaveOptions opts = new CsvSaveOptions('\t');
				using (StreamWriter sw = new StreamWriter(File.Create(temp_file)))
				foreach (ExcelWorksheet ws in ef.Worksheets)
				{
					// The CSV output is taken from the active worksheet, so each sheet is made
					// active in turn and appended to the same writer. The active sheet of the
					// cached workbook stays changed and is kept by a later EndSave.
					ef.Worksheets.ActiveWorksheet = ws;
					ef.Save(sw, opts);
				}

				return temp_file;
			}
			catch
			{
				if (temp_file != null && File.Exists(temp_file))
				{
					File.Delete(temp_file, false);
				}
			}

			return null;
		}

		public override List<string> GetReferences()
		{
			return new List<string>(_references);
		}

		/// <summary>
		/// Builds a minimal valid workbook with one empty sheet named Sheet1, returning false with
		/// the exception message instead of throwing.
		/// </summary>
		public override bool CreateFile(string file, out string error_message)
        {
			error_message = "";
			// make a new file
			try
			{
				// Create a spreadsheet document by supplying the filepath.
				SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(file, SpreadsheetDocumentType.Workbook);

				// Add a WorkbookPart to the document.
				WorkbookPart workbookpart = spreadsheetDocument.AddWorkbookPart();

				// Add a WorksheetPart to the WorkbookPart.
				WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
				// This relationship id is what links the Sheet entry added below to its
				// WorksheetPart; without it the workbook would list a sheet with no content.
				string worksheetId = workbookpart.GetIdOfPart(worksheetPart);

				// Add Sheets to the Workbook.
				Workbook workbook = new Workbook();
                FileVersion fileVersion = new FileVersion() { ApplicationName = "Microsoft Office Excel" };

				// Give the worksheet part an empty worksheet.
				Worksheet worksheet = new Worksheet();
				// A worksheet needs a SheetData element, even an empty one, to be readable.
				SheetData sheetData = new SheetData();
				worksheet.Append(sheetData);
				worksheetPart.Worksheet = worksheet;
				worksheetPart.Worksheet.Save();

                // Append a new worksheet and associate it with the workbook.
                Sheets sheets = new Sheets();
				Sheet sheet = new Sheet() { Name = "Sheet1", SheetId = (UInt32Value)1U, Id = worksheetId };

				sheets.Append(sheet);
				// FileVersion is appended before Sheets because the workbook schema requires that
				// element order.
				workbook.Append(fileVersion);
				workbook.Append(sheets);
				spreadsheetDocument.WorkbookPart.Workbook = workbook;

				spreadsheetDocument.WorkbookPart.Workbook.Save();
				spreadsheetDocument.Close();
				spreadsheetDocument = null;
				return true;
			}
			catch (Exception ex)
			{
				error_message = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Copies the open file to target_file. When the source is a template, ref_original is set
		/// and the copy's package type is changed to an ordinary workbook so the new file opens as
		/// a document rather than another template.
		/// </summary>
		public override void CreateFileFrom(string target_file, EntityID original_id, out bool ref_original)
		{
			ref_original = false;
			// Make a file from this one. For Excel, there is nothing special to do apart from copy the file.
			File.Copy(_file, target_file, false);

			if (_doc_type == SpreadsheetDocumentType.MacroEnabledTemplate || _doc_type == SpreadsheetDocumentType.Template)
			{
				// Document is a template, change type to Workbook
				ref_original = true;

				using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.
					Open(target_file, true))
				{
					spreadsheetDocument.ChangeDocumentType(SpreadsheetDocumentType.Workbook);
				}

			}
		}

		public override void CreateLINZTiffFrom(string new_file)
		{
		}

		/// <summary>
		/// Rewrites string cells in the cached workbook as their formatted text and saves the
		/// result as CSV. These conversions stay in the cached ExcelFile and would also reach a
		/// later EndSave.
		/// </summary>
		public override void CreateCSV(string new_file)
		{
			ExcelFile ef = GetExcelFile();
			if (ef is null) throw new Exception("Unable to load excel file");

			// First, convert all values to formatted string values.
			// We load each cell's value as HTML.
			foreach (ExcelWorksheet ws in ef.Worksheets)
			{
				// GetUsedCellRange(true) can return null for an empty sheet, which is skipped.
				CellRange usedRange = ws.GetUsedCellRange(true);
				if (usedRange == null)
				{
					continue;
				}

				foreach (ExcelCell cell in usedRange)
				{
					if (cell.ValueType == CellValueType.String)
					{
						string value = cell.GetFormattedValue();

						if (!string.IsNullOrWhiteSpace(value))
						{
							// Blank or whitespace-only strings are left untouched; other values
							// are loaded through GemBox's HTML options, which lets markup in the
							// text become cell formatting.
							cell.SetValue(value, new HtmlLoadOptions());
						}
					}
				}
			}

			// Save into CSV
			ef.Save(new_file, SaveOptions.CsvDefault);
		}

		public override void CADPublish(string output_file, Dictionary<string, string> layout_names,
			string plot_style_directory, CADPublishSettings custom_settings)
		{
			throw new NotImplementedException("Can't publish for this file format");
		}

		public override void MergeFiles(List<string> files, string output_file)
		{
			throw new NotImplementedException("Can't merge files for this file format");
		}

		/// <summary>
		/// Writes the cached GemBox workbook to file as XLSX. If nothing has loaded the workbook
		/// since Open, no file is written.
		/// </summary>
		public override void EndSave(string file)
		{
			// Save all changed (only changed will be saved)
			if (_excel_file != null) 
				_excel_file.Save(file, SaveOptions.XlsxDefault);
		}

		public override void CancelSave()
		{
		}

		// Upload
		public override void ManageReferences(Dictionary<string, EntityID> ref_updates)
		{
			Dictionary<string, string> updates = new Dictionary<string, string>();
			foreach (string file in ref_updates.Keys)
			{
				EntityID eid = ref_updates[file];
				string uri = "Synergy12d://" + eid.ID + "_" + eid.ServerGUID.ToString();

				updates[file] = uri;
			}

			if (updates.Count > 0)
			{
				UpdateReferencedFiles(updates);
			}

		}

		/// <summary>
		/// Rewrites External Target values in every external-link relationship part whose target
		/// resolves through resolved_refs, then saves the changed parts back into _file. A workbook
		/// already cached by GetExcelFile is not reloaded, so only this zip holds the new targets.
		/// </summary>
		public override void UpdateReferencedFiles(Dictionary<string, string> resolved_refs)
		{
			// Change the external Target="{name of file}" to the resolved reference
			string temp_folder = Path.Combine(_temp_path, Guid.NewGuid().ToString());
			if (!Directory.Exists(temp_folder))
			{
				Directory.CreateDirectory(temp_folder);
			}

			// Maps zip entry names to their rewritten XML; entries are updated only after the scan
			// so the entry collection is not changed while it is being enumerated.
			Dictionary<string, string> files = new Dictionary<string, string>();

			try
			{
				using (ZipFile zip = ZipFile.Read(_file))
				{
					zip.UseZip64WhenSaving = Zip64Option.AsNecessary;

					foreach (ZipEntry entry in zip.Entries)
					{
						if (entry.FileName.StartsWith("xl/externalLinks/_rels/"))
						{
							bool changed = false;
							string temp_file = Path.Combine(temp_folder, Guid.NewGuid().ToString());
							string data = "";
							int pos;

							using (FileStream outfile = System.IO.File.OpenWrite(temp_file))
							{
								entry.Extract(outfile);
							}

							data = File.ReadAllText(temp_file);
							pos = data.IndexOf("Target=");

							while (pos >= 0)
							{
								if (!GrabAttribute(data, pos, out var attrib))
									break;

								int mode_pos = data.IndexOf("TargetMode", pos);
								if (mode_pos == -1 || !GrabAttribute(data, mode_pos, out var target_mode))
									break;

								if (target_mode == "External")
								{
									// The raw Target is tried first as a key; if it is not one,
									// the key is the Target after HTML decoding and then Synergy
									// path URL decoding.
									string res = resolved_refs.ContainsKey(attrib) ? attrib :
										General.UrlDecodeSynergyPath(
											HttpUtility.HtmlDecode(attrib));

									if (resolved_refs.ContainsKey(res))
									{
										string new_target = resolved_refs[res];
										Uri uri;
										// Only values that parse as absolute URIs are re-encoded;
										// any other value is written as given with backslashes
										// turned into forward slashes.
										if (Uri.TryCreate(new_target, UriKind.Absolute, out uri))
										{
											// Anything but a synergy reference is written as an encoded path
											if (!string.Equals(uri?.Scheme, "synergy12d", StringComparison.OrdinalIgnoreCase))
											{
												if (Path.IsPathRooted(new_target))
												{
													new_target = "file:///" + HttpUtility.UrlPathEncode(HttpUtility.HtmlEncode(resolved_refs[res])).Replace("\\", "/");
												}
												else
												{
													new_target = HttpUtility.UrlPathEncode(HttpUtility.HtmlEncode(resolved_refs[res])).Replace("\\", "/");
												}
											}
										}

										if (!string.IsNullOrWhiteSpace(new_target))
										{
											// pos still points at this relationship's Target=, so
											// ReplaceAttribute swaps exactly its quoted value, and
											// positions before pos are not shifted by the change
											// in length.
											data = ReplaceAttribute(data, pos, new_target.Replace("\\", "/"));
											changed = true;
										}
									}
								}

								// pos is this relationship's Target= position, so the search
								// from pos + 1 finds the next relationship's Target=.
								pos = data.IndexOf("Target=", pos + 1);
							}

							if (changed)
							{
								files[entry.FileName] = data;
							}
						}
					}

					foreach (string entry_name in files.Keys)
					{
						// The entry is replaced with the rewritten XML string; entries without a
						// change keep their original bytes.
						zip.UpdateEntry(entry_name, files[entry_name]);
					}

					// Saves back to _file itself. A failure goes to the caller, so links left
					// unchanged are not taken as updated.
					zip.Save();
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				// Delete the temp directory

				if (Directory.Exists(temp_folder))
				{
					Directory.Delete(temp_folder, true);
				}
			}

		}

		public override bool CanHandle(string file)
		{
			// ignore this files, which are a special type of excel files used to indicate that the source file is opened (~xlsx)
			if (Path.GetFileName(file).StartsWith("~"))
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Private Helper APIs

		/// <summary>
		/// Loads _file with GemBox on first use and returns the same instance afterwards, so every
		/// method that reads or edits the workbook works on one shared in-memory copy.
		/// </summary>
		private ExcelFile GetExcelFile()
		{
			if (_excel_file == null)
			{
				_excel_file = ExcelFile.Load(_file, LoadOptions.XlsxDefault);
			}
			return _excel_file;
		}

		/// <summary>
		/// Returns each workbook-level defined name starting with SynergyAttribute, mapped to its
		/// value with every double quote removed, so a stored value of "Smith" reads back as Smith.
		/// </summary>
		private Dictionary<string, string> GetDefinedNames(ExcelFile file)
		{
			Dictionary<string, string> names = new Dictionary<string, string>();
			const string prefix =  "SynergyAttribute";

			foreach (DefinedName n in file.DefinedNames)
			{
				string name = n.Name;
				if (name.StartsWith(prefix))
				{
					string value = n.Value;
					value = value.Replace("\"", "");
					names[name] = value;
				}
			}
			return names;
		}

		/// <summary>
		/// Turns each SynergyAttribute defined name into an attribute carrying its full name,
		/// value, entity id and property. Any failure, including a name too short to slice, yields
		/// an empty list instead of an exception.
		/// </summary>
		public override List<EmbeddedFileAttribute> FindAttributes()
		{
			try
			{
				Dictionary<string, string> names = GetDefinedNames(GetExcelFile());

				List<EmbeddedFileAttribute> attribs = new List<EmbeddedFileAttribute>();
				foreach (string name in names.Keys)
				{
					EmbeddedFileAttribute attrib = new EmbeddedFileAttribute();
					attrib.attribute_id = GetIDFromName(name);
					attrib.full_name = name;
					attrib.value = names[name];
					attrib.property = GetPropertyFromName(name);
					attribs.Add(attrib);
				}
				return attribs;
			}
			catch(Exception)
			{
				return new List<EmbeddedFileAttribute>();
			}
		}

		/// <summary>
		/// Drops the SynergyAttribute_ prefix and the last six underscore-separated parts (id plus
		/// five GUID groups), joins what remains with spaces, and returns the text after its last
		/// dot. For SynergyAttribute_Project.Title_42 followed by the five GUID groups it returns
		/// Title. It returns empty when no name part remains, when there is no dot, or when the dot
		/// is first.
		/// </summary>
		private string GetPropertyFromName(string name)
		{
			const string prefix = "SynergyAttribute_";
			string[] part = name.Substring(prefix.Length).Split('_');
			if (part.Length <= 6)
			{
				return "";
			}

			// First <id> elements are for name, last 6 is id
			int numNameElements = part.Length - 6;
			List<string> nameList = new List<string>();
			for (int i = 0; i < numNameElements; i++)
			{
				nameList.Add(part[i]);
			}

			string attribName = string.Join(" ", nameList);

			int n = attribName.LastIndexOf(".");
			if (n <= 0)
			{
				return "";
			}

			return attribName.Substring(n + 1);
		}

		/// <summary>
		/// Reads the id and GUID from the end of a defined name. With
		/// SynergyAttribute_Project_Title_42_aaaaaaaa_bbbb_cccc_dddd_eeeeeeeeeeee, the last five
		/// parts rejoin with dashes into the GUID and the part before them, 42, is the id. Fewer
		/// than seven parts, a non-numeric id or an invalid GUID give null.
		/// </summary>
		private EntityID GetIDFromName(string name)
		{
			string[] part = name.Split('_');
			if (part == null || part.Length < 7)
			{
				return null;
			}

			string guidString = "";
			for (int i = part.Length - 5; i < part.Length; i++)
			{
				guidString += part[i];
				if (i != part.Length - 1)
				{
					guidString += "-";
				}
			}

			int id;
			if (!int.TryParse(part[part.Length - 6], out id))
			{
				return null;
			}

			Guid gid;
			if (!Guid.TryParse(guidString, out gid))
            {
				return null;
            }

			return new EntityID(id, 0, gid);
		}

		#endregion



		/// <summary>
		/// Replaces bracketed keys in every allocated cell, then in each sheet's headers and
		/// footers, editing only the cached workbook; EndSave must follow for the change to reach a
		/// file.
		/// </summary>
		public override bool SubstitutePlainTextPlaceholders(Dictionary<string, string> place_holders, 
			out string error_message)
		{
			error_message = "";
			try
			{
				ExcelFile ef = GetExcelFile();

				foreach (ExcelWorksheet sheet in ef.Worksheets)
				{
					foreach (ExcelRow row in sheet.Rows)
					{
						foreach (ExcelCell cell in row.AllocatedCells)
						{
							if (cell.Value != null)
							{
								string s = cell.Value.ToString();
								if (!string.IsNullOrWhiteSpace(s))
								{
									// Substitute everything in '[]' with place holders
									int p1 = s.IndexOf("[");
									while (p1 >= 0)
									{
										int p2 = s.IndexOf("]", p1);
										if (p2 < 0)
										{
											break;
										}

										// For a cell "Job [JOB]", key is JOB. A match sets the
										// cell's whole value to the mapped text, not just the
										// bracketed part.
										string key = s.Substring(p1 + 1, p2 - p1 - 1);
										if (place_holders.ContainsKey(key))
										{
											cell.Value = place_holders[key];
										}

										// The scan continues over the original text s, so with
										// "[A] [B]" and both keys mapped, the cell ends holding
										// B's value.
										p1 = s.IndexOf("[", p2);
									}
								}
							}
						}

					}

					HelperMethods.ReplaceHeaderFooterCellValue(sheet, place_holders);
				}

				return true;
			}
			catch (Exception ex)
			{
				error_message = ex.Message;
				return false;
			}
		}

		public override List<DocType> GetAvailableTypes(string extension)
		{
			List<DocType> types = new List<DocType>();
			// Template extensions (xltx, xltm) offer an .xlsx workbook as the type to create; any
			// other extension returns an empty list.
			if (extension.ToLower().EndsWith("xltx"))
			{
				types.Add(new DocType(".xlsx", "Microsoft Excel 2010 Workbook"));
			}
			else if (extension.ToLower().EndsWith("xltm"))
			{
				types.Add(new DocType(".xlsx", "Microsoft Excel 2010 Workbook"));
			}

			return types;
		}

		public override DocumentType GetDocumentType()
		{
			return DocumentType.Spreadheet;
		}

		/// <summary>
		/// Renders the first worksheet of input as HTML, working on its own ExcelFile and leaving
		/// the cached workbook alone. Returns false when there are no worksheets.
		/// </summary>
		public bool GetPreview(string input, string output)
		{
			try
			{
				ExcelFile ef = ExcelFile.Load(input, LoadOptions.XlsxDefault);
				if (ef.Worksheets.Count == 0)
				{
					return false;
				}

				string html = Path.ChangeExtension(output, ".html");
				ExcelWorksheet ws = ef.Worksheets[0];
				ws.PrintOptions.PrintHeadings = true;
				ws.PrintOptions.PrintGridlines = true;
				// The print area limits the export to A1:Z100, with headings and gridlines shown.
				ws.NamedRanges.SetPrintArea(ws.Cells.GetSubrange("A1", "Z100"));
				ef.DelayFormulaParse = false;
				// The .html extension given to Save selects GemBox's HTML output; the result is
				// then moved to the requested output name.
				ef.Save(html);
				File.Move(html, output, false);
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return true;
		}

		public override IDictionary<string, object> GetStandardAttributes()
		{
			Dictionary<string, object> dict = new Dictionary<string, object>();
			var ef = GetExcelFile();

			// Only the built-in Title property is read, and it is added only when present.
			var val = ef.DocumentProperties.BuiltIn.ContainsKey(BuiltInDocumentProperties.Title) ? ef.DocumentProperties.BuiltIn[BuiltInDocumentProperties.Title] :
					null;
			if (val != null)
			{
				dict["Title"] = val;
			}

			return dict;
		}

		#region Unused

		public override List<DocLayoutReference> GetLayouts()
		{
			throw new NotImplementedException("Can't get layout names for this file format");
		}

		public override Dictionary<string, Dictionary<string, string>> GetPlotDevices()
		{
			throw new NotImplementedException("Can't plot devices for this file format");
		}
		#endregion

		/// <summary>
		/// Keeps references that are not already Synergy12d URIs, compared without regard to case,
		/// and reports each as a file reference. It reads what FindReferences gathered, so an empty
		/// list may mean that was not called.
		/// </summary>
		public override List<DocReference> GetUnmanagedReferences()
		{
			List<string> refs = GetReferences();
			List<DocReference> results = new List<DocReference>();
			foreach (string r in refs)
			{
				if (!r.StartsWith("Synergy12d://", StringComparison.CurrentCultureIgnoreCase))
				{
					results.Add(new DocReference(r, ReferenceMode.File));
				} 
			}

			return results;
		}

		/// <summary>
		/// Replaces each [Name] in cells whose Name matches a placeholder with a formula naming a
		/// workbook-level defined name plus the placeholder value, creating that defined name when
		/// absent. UpdateAttributes and FindAttributes later find these cells and names by that
		/// defined name.
		/// </summary>
		public override bool SubstituteAttributePlaceholders(List<FilePlaceHolder> attrib_place_holders, out string error_message)
		{
			error_message = "";

			Dictionary<string, FilePlaceHolder> placeholders = new Dictionary<string, FilePlaceHolder>();

			HashSet<string> defined = new HashSet<string>();
			if (attrib_place_holders == null)
			{
				error_message = "attrib_place_holders is null!";
				return false;
			}

			foreach (FilePlaceHolder h in attrib_place_holders)
			{
				// Keyed on Name, so of two placeholders with the same Name the later one wins.
				placeholders[h.Name] = h;
			}

			try
			{
				ExcelFile ef = GetExcelFile();


				Dictionary<string, string> existing = GetDefinedNames(ef);
				foreach (ExcelWorksheet sheet in ef.Worksheets)
				{
					foreach (ExcelRow row in sheet.Rows)
					{
						foreach (ExcelCell cell in row.AllocatedCells)
						{
							if (cell.Value != null)
							{
								string s = cell.Value.ToString();
								if (!string.IsNullOrWhiteSpace(s) && s.Contains("[") && s.Contains("]"))
								{
									// Parse this string to break it into words
									bool inWord = false;
									StringBuilder word = new StringBuilder();
									for (int i = 0; i < s.Length; i++)
									{
										// Characters between '[' and the next ']' form the word; a
										// '[' met inside a word is kept as an ordinary character.
										char c = s[i];
										if (!inWord && c == '[')
										{
											inWord = true;
											continue;
										}

										if (inWord)
										{
											if (c == ']')
											{
												// Word is now delimited
												string w = word.ToString();
												word.Clear();

												if (placeholders.ContainsKey(w))
												{
													// This is a KEY to replace
													FilePlaceHolder h = placeholders[w];

													string val = h.value;
													string pref = "SynergyAttribute_" ;
													// Spaces in the Name and then every dash become
													// underscores. Name "Project Title", ID 42 and GUID
													// aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee give
													// SynergyAttribute_Project_Title_42_aaaaaaaa_bbbb_cccc_dddd_eeeeeeeeeeee,
													// which GetIDFromName splits back into 42 and the
													// GUID.
													string name = pref + h.Name.Replace(" ", "_") + "_" + h.attribute.attribute_id.ID + "_" + h.attribute.attribute_id.ServerGUID.ToString();
                                                    name = name.Replace("-","_");
													cell.Formula = "=" + name;   // This is the NAME that points to it
													cell.Value = val;   // This is the VALUE

													if (!defined.Contains(name))
													{
														defined.Add(name);

														// existing is keyed by full defined name from
														// GetDefinedNames; a name the workbook already has
														// is not added again.
														if (!existing.ContainsKey(name))
														{
															existing[name] = "";
															// The value is stored as a quoted string constant;
															// GetDefinedNames removes the quotes when
															// reading it back.
															ef.DefinedNames.AddDefinedName(name, string.Format("\"{0}\"", val), -1);
														}
													}
												}
											}
											else
											{
												word.Append(c);
											}

										}
									}
								}
							}
						}
					}

					// Do place holders in the header/footer
					Dictionary<string, string> place_holders = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
					foreach (FilePlaceHolder h in attrib_place_holders)
					{
						if (h == null) continue;

						if (h.attribute?.name != null)
						{
							place_holders[h.attribute.name] = h.value;
						}
					}

					HelperMethods.ReplaceHeaderFooterCellValue(sheet, place_holders);
				}

				return true;
			}

			catch (Exception ex)
			{
				error_message = ex.Message;
				return false;
			}

		}

		/// <summary>
		/// Collects the place holders written in '[]' in the cells and in the headers/footers of all worksheets.
		/// </summary>
		/// <returns></returns>
		public override List<string> GetPlaceHolders()
		{
			// Keys are returned in order of discovery with duplicates kept; "[]" yields an empty
			// key.
			List<string> results = new List<string>();

			ExcelFile ef = GetExcelFile();
			foreach (ExcelWorksheet sheet in ef.Worksheets)
			{
				foreach (ExcelRow row in sheet.Rows)
				{
					foreach (ExcelCell cell in row.AllocatedCells)
					{
						if (cell.Value != null)
						{
							string s = cell.Value.ToString();
							if (!string.IsNullOrWhiteSpace(s))
							{
								// Collect everything in '[]'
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

									p1 = s.IndexOf("[", p2);
								}
							}
						}
					}

				}

				SheetHeaderFooter hf = sheet.HeadersFooters;

				// Now add placeholders defined in the header/footer
				if (sheet.HasHeadersFooters)
				{
					results.AddRange(HelperMethods.GetCellPlaceHolders(hf.DefaultPage.Header.RightSection.Content));
					results.AddRange(HelperMethods.GetCellPlaceHolders(hf.DefaultPage.Header.CenterSection.Content));
					results.AddRange(HelperMethods.GetCellPlaceHolders(hf.DefaultPage.Header.LeftSection.Content));

					results.AddRange(HelperMethods.GetCellPlaceHolders(hf.DefaultPage.Footer.RightSection.Content));
					results.AddRange(HelperMethods.GetCellPlaceHolders(hf.DefaultPage.Footer.CenterSection.Content));
					results.AddRange(HelperMethods.GetCellPlaceHolders(hf.DefaultPage.Footer.LeftSection.Content));
				}
			}

			return results;
		}

		/// <summary>
		/// Sets each matching SynergyAttribute defined name to the new value as a quoted string,
		/// then copies the new value into every used cell whose formula is exactly = followed by
		/// that name. Only the cached workbook changes until EndSave.
		/// </summary>
		public override void UpdateAttributes(Dictionary<string, string> name_vals)
		{
			ExcelFile ef = GetExcelFile();
			ef.DelayFormulaParse = false;   // This allows defined names to be modified to other syntax
			foreach (DefinedName n in ef.DefinedNames)
			{
				string name = n.Name;
				if (name.StartsWith("SynergyAttribute") && name_vals.ContainsKey(name))
				{
					string new_value = name_vals[name];
					n.Value = string.Format("\"{0}\"", new_value);
				}
			}

			foreach (ExcelWorksheet sheet in ef.Worksheets)
			{
				CellRange range = sheet.GetUsedCellRange(true);
				if (range == null) continue;

				foreach (ExcelCell cell in range)
				{
					if (!string.IsNullOrWhiteSpace(cell.Formula))
					{
						// A formula such as =SynergyAttribute_Project_Title_42_... becomes the
						// lookup key without its leading '='.
						string formula = cell.Formula.Substring(1);   // Remove '='
						if (name_vals.ContainsKey(formula))
						{
							cell.Value = name_vals[formula];      // Take defined name value
						}
					}
				}
			}
		}

		/// <summary>
		/// Keyed on full_name, which is the defined name FindAttributes reported; a repeated
		/// full_name keeps the last value.
		/// </summary>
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

		#region Unused

		public override void UpdateCADBlockAttributes(List<EmbeddedFileAttribute> attribs)
		{
			throw new NotImplementedException("Can't update CAD Block Attributes, wrong file format");
		}

		public override void RemoveReferences(Dictionary<ReferenceType, HashSet<string>> refs_to_remove)
		{
			throw new NotImplementedException("Can't remove references, wrong file format");
		}

		#endregion


		#region Helperfunctions
		// Replaces the first quoted value after start_index
		private string ReplaceAttribute(string data, int start_index, string replace_with)
		{
			try
			{
				int pos1 = data.IndexOf("\"", start_index);
				if (pos1 == -1)
				{
					return data;
				}

				int pos2 = data.IndexOf("\"", pos1 + 1);

				string part1 = "";
				string part2 = "";

				if (pos1 > 0)
				{
					part1 = data.Substring(0, pos1);
				}

				part2 = data.Substring(pos2 + 1, data.Length - pos2 - 1);
				return string.Format("{0}\"{1}\"{2}", part1, replace_with, part2);
			}
			catch
			{
				return data;
			}
		}
		#endregion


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

		#region Members
		readonly string _temp_path;
		/// <summary>
		/// Filled only by FindReferences and never cleared, so it grows across scans of the same
		/// manager.
		/// </summary>
		private readonly HashSet<string> _references = new HashSet<string>();
		/// <summary>
		/// Set by Open; CreateFileFrom uses it to decide whether a copy must be converted from a
		/// template.
		/// </summary>
		private SpreadsheetDocumentType _doc_type;
		/// <summary>
		/// Null until GetExcelFile loads it; shared by every GemBox-based method and written out by
		/// EndSave.
		/// </summary>
		private ExcelFile _excel_file;
		/// <summary>
		/// Path recorded by Open; the zip scans, copies and GemBox loads all read from it.
		/// </summary>
		private string _file = "";
		#endregion

	}

}
