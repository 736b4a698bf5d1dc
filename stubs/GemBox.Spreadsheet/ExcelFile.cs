// Stand-in for GemBox.Spreadsheet's ExcelFile and its workbook-level collections,
// handing the work on to ClosedXML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public sealed class ExcelFile
    {
        private readonly XLWorkbook _workbook;

        private ExcelFile(XLWorkbook workbook)
        {
            _workbook = workbook;
            Worksheets = new ExcelWorksheetCollection(workbook);
            DefinedNames = new DefinedNameCollection(workbook);
            DocumentProperties = new DocumentProperties(workbook);
        }

        // Only XLSX (Open XML) workbooks are read.
        public static ExcelFile Load(string path, LoadOptions options)
        {
            // The options argument is ignored here; in GemBox it selects the input format, such as
            // CSV or XLS, so this stub does not read those formats.
            return new ExcelFile(new XLWorkbook(path));
        }

        public ExcelWorksheetCollection Worksheets { get; }
        public DefinedNameCollection DefinedNames { get; }
        public DocumentProperties DocumentProperties { get; }

        // ClosedXML parses a formula when it evaluates it, so this flag changes nothing.
        public bool DelayFormulaParse { get; set; }

        // Its one caller saves HTML.
        public void Save(string path)
        {
            // This overload always writes HTML, unlike GemBox, where Save(path) picks the format
            // from the file's extension.
            Save(path, new HtmlSaveOptions());
        }

        public void Save(string path, SaveOptions options)
        {
            // Only XLSX and CSV options are honoured here. Any other SaveOptions, PDF or XLS among
            // them, gives HTML of the active sheet, unlike GemBox, which writes the format asked
            // for.
            if (options is XlsxSaveOptions)
            {
                _workbook.SaveAs(path);
                return;
            }

            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                if (options is CsvSaveOptions csv)
                    Save(writer, csv);
                else
                    WriteHtml(Worksheets.ActiveWorksheet, writer);
            }
        }

        // Writes the active worksheet from A1 to its last used cell, one line a row.
        public void Save(TextWriter writer, CsvSaveOptions options)
        {
            IXLWorksheet ws = Worksheets.ActiveWorksheet.Sheet;
            IXLRange used = ws.RangeUsed(XLCellsUsedOptions.Contents);
            if (used == null)
                return;

            string sep = options.Separator.ToString();
            for (int r = 1; r <= used.RangeAddress.LastAddress.RowNumber; r++)
            {
                List<string> fields = new List<string>();
                for (int c = 1; c <= used.RangeAddress.LastAddress.ColumnNumber; c++)
                {
                    string text = new ExcelCell(ws.Cell(r, c)).GetFormattedValue();
                    if (text.IndexOfAny(new[] { options.Separator, '"', '\r', '\n' }) >= 0)
                        text = "\"" + text.Replace("\"", "\"\"") + "\"";
                    fields.Add(text);
                }
                writer.WriteLine(string.Join(sep, fields));
            }
            writer.Flush();
        }

        // The print area (else A1 to the last used cell), cut at the last used row and
        // column, as one table; headings and grid lines as the print options ask.
        private static void WriteHtml(ExcelWorksheet sheet, TextWriter writer)
        {
            IXLWorksheet ws = sheet.Sheet;
            IXLRange used = ws.RangeUsed(XLCellsUsedOptions.Contents);
            IXLRange area = ws.PageSetup.PrintAreas.FirstOrDefault();
            int r1 = area?.RangeAddress.FirstAddress.RowNumber ?? 1;
            int c1 = area?.RangeAddress.FirstAddress.ColumnNumber ?? 1;
            int r2 = used?.RangeAddress.LastAddress.RowNumber ?? 0;
            int c2 = used?.RangeAddress.LastAddress.ColumnNumber ?? 0;
            if (area != null)
            {
                r2 = Math.Min(r2, area.RangeAddress.LastAddress.RowNumber);
                c2 = Math.Min(c2, area.RangeAddress.LastAddress.ColumnNumber);
            }

            bool headings = sheet.PrintOptions.PrintHeadings;
            writer.WriteLine("<!DOCTYPE html>");
            writer.WriteLine("<html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(ws.Name) + "</title>");
            writer.WriteLine("<style>table{border-collapse:collapse}td,th{padding:1px 4px}th{background:#eee;font-weight:normal}"
                + (sheet.PrintOptions.PrintGridlines ? "td,th{border:1px solid #ccc}" : "") + "</style></head><body>");
            writer.WriteLine("<table>");
            if (headings)
            {
                writer.Write("<tr><th></th>");
                for (int c = c1; c <= c2; c++)
                    writer.Write("<th>" + XLHelper.GetColumnLetterFromNumber(c) + "</th>");
                writer.WriteLine("</tr>");
            }
            for (int r = r1; r <= r2; r++)
            {
                writer.Write("<tr>");
                if (headings)
                    writer.Write("<th>" + r + "</th>");
                for (int c = c1; c <= c2; c++)
                {
                    string text = new ExcelCell(ws.Cell(r, c)).GetFormattedValue();
                    writer.Write("<td>" + WebUtility.HtmlEncode(text).Replace("\n", "<br>") + "</td>");
                }
                writer.WriteLine("</tr>");
            }
            writer.WriteLine("</table></body></html>");
        }
    }

    public sealed class ExcelWorksheetCollection : IEnumerable<ExcelWorksheet>
    {
        private readonly List<ExcelWorksheet> _sheets;

        internal ExcelWorksheetCollection(XLWorkbook workbook)
        {
            _sheets = workbook.Worksheets.Select(ws => new ExcelWorksheet(ws)).ToList();
        }

        public int Count => _sheets.Count;

        public ExcelWorksheet this[int index] => _sheets[index];

        // The sheet whose tab is active in the workbook (the first when none is).
        public ExcelWorksheet ActiveWorksheet
        {
            get => _sheets.FirstOrDefault(s => s.Sheet.TabActive) ?? _sheets.FirstOrDefault();
            set
            {
                foreach (ExcelWorksheet s in _sheets)
                    s.Sheet.TabActive = s == value;
            }
        }

        public IEnumerator<ExcelWorksheet> GetEnumerator() => _sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Names of the workbook, then those scoped to each sheet.
    public sealed class DefinedNameCollection : IEnumerable<DefinedName>
    {
        private readonly XLWorkbook _workbook;

        internal DefinedNameCollection(XLWorkbook workbook)
        {
            _workbook = workbook;
        }

        // sheet_index -1 gives a workbook-wide name, the only kind asked for.
        public void AddDefinedName(string name, string value, int sheet_index)
        {
            _workbook.NamedRanges.Add(name, value);
        }

        public IEnumerator<DefinedName> GetEnumerator()
        {
            return _workbook.NamedRanges
                .Concat(_workbook.Worksheets.SelectMany(ws => ws.NamedRanges))
                .Select(n => new DefinedName(n)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DefinedName
    {
        private readonly IXLNamedRange _name;

        internal DefinedName(IXLNamedRange name)
        {
            _name = name;
        }

        public string Name => _name.Name;

        // The formula the name stands for, without a leading '='.
        public string Value
        {
            get => _name.RefersTo;
            set => _name.RefersTo = value;
        }
    }

    public enum BuiltInDocumentProperties
    {
        Title
    }

    public sealed class DocumentProperties
    {
        internal DocumentProperties(XLWorkbook workbook)
        {
            BuiltIn = new BuiltInDocumentPropertyCollection(workbook.Properties);
        }

        public BuiltInDocumentPropertyCollection BuiltIn { get; }
    }

    // The workbook's core properties; an empty one counts as absent.
    public sealed class BuiltInDocumentPropertyCollection
    {
        private readonly XLWorkbookProperties _properties;

        internal BuiltInDocumentPropertyCollection(XLWorkbookProperties properties)
        {
            _properties = properties;
        }

        public bool ContainsKey(BuiltInDocumentProperties key)
        {
            return !string.IsNullOrEmpty(this[key]);
        }

        // Title is the only key.
        public string this[BuiltInDocumentProperties key] => _properties.Title;
    }
}
