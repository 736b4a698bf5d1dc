// Stand-in for GemBox.Spreadsheet's worksheet, row, range, header/footer and print
// classes, handing the work on to ClosedXML.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    /// <summary>
    /// Only a few of GemBox's worksheet members are offered here. The real ExcelWorksheet also has
    /// members such as Name, Columns and its own cell access, which this stub leaves out.
    /// </summary>
    public sealed class ExcelWorksheet
    {
        internal ExcelWorksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
            HeadersFooters = new SheetHeaderFooter(sheet.PageSetup);
            PrintOptions = new ExcelPrintOptions(sheet.PageSetup);
            NamedRanges = new NamedRangeCollection(sheet);
        }

        internal IXLWorksheet Sheet { get; }

        // The rows and cells that hold anything (value, formula or format); taken as lists
        // so that cells can be changed while they are walked.
        public IEnumerable<ExcelRow> Rows =>
            Sheet.RowsUsed(XLCellsUsedOptions.All).Select(r => new ExcelRow(r)).ToList();

        public CellRange Cells => new CellRange(Sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber));

        // The smallest range holding every used cell; null on an empty sheet.
        public CellRange GetUsedCellRange(bool ignoreCellsWithoutValue)
        {
            IXLRange used = Sheet.RangeUsed(ignoreCellsWithoutValue ? XLCellsUsedOptions.Contents : XLCellsUsedOptions.All);
            return used == null ? null : new CellRange(used);
        }

        public SheetHeaderFooter HeadersFooters { get; }

        public bool HasHeadersFooters => HeadersFooters.DefaultPage.Header.HasContent || HeadersFooters.DefaultPage.Footer.HasContent;

        public ExcelPrintOptions PrintOptions { get; }

        public NamedRangeCollection NamedRanges { get; }
    }

    /// <summary>
    /// Only AllocatedCells is offered here. GemBox's ExcelRow also has members such as Cells and
    /// Height, which this stub leaves out.
    /// </summary>
    public sealed class ExcelRow
    {
        private readonly IXLRow _row;

        internal ExcelRow(IXLRow row)
        {
            _row = row;
        }

        public IEnumerable<ExcelCell> AllocatedCells =>
            _row.CellsUsed(XLCellsUsedOptions.All).Select(c => new ExcelCell(c)).ToList();
    }

    // Enumerates every cell of the range, row by row.
    public sealed class CellRange : IEnumerable<ExcelCell>
    {
        internal CellRange(IXLRange range)
        {
            Range = range;
        }

        internal IXLRange Range { get; }

        public CellRange GetSubrange(string first_cell, string last_cell)
        {
            return new CellRange(Range.Range(first_cell, last_cell));
        }

        public IEnumerator<ExcelCell> GetEnumerator()
        {
            return Range.Cells().Select(c => new ExcelCell(c)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class NamedRangeCollection
    {
        private readonly IXLWorksheet _sheet;

        internal NamedRangeCollection(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public void SetPrintArea(CellRange range)
        {
            _sheet.PageSetup.PrintAreas.Clear();
            _sheet.PageSetup.PrintAreas.Add(range.Range.RangeAddress.ToStringRelative());
        }
    }

    public sealed class ExcelPrintOptions
    {
        private readonly IXLPageSetup _setup;

        internal ExcelPrintOptions(IXLPageSetup setup)
        {
            _setup = setup;
        }

        public bool PrintHeadings
        {
            get => _setup.ShowRowAndColumnHeadings;
            set => _setup.ShowRowAndColumnHeadings = value;
        }

        public bool PrintGridlines
        {
            get => _setup.ShowGridlines;
            set => _setup.ShowGridlines = value;
        }
    }

    public sealed class SheetHeaderFooter
    {
        internal SheetHeaderFooter(IXLPageSetup setup)
        {
            DefaultPage = new HeaderFooterPage(setup);
        }

        // Odd pages, which are all pages unless odd and even pages differ.
        public HeaderFooterPage DefaultPage { get; }
    }

    public sealed class HeaderFooterPage
    {
        internal HeaderFooterPage(IXLPageSetup setup)
        {
            Header = new HeaderFooter(setup, setup.Header);
            Footer = new HeaderFooter(setup, setup.Footer);
        }

        public HeaderFooter Header { get; }
        public HeaderFooter Footer { get; }
    }

    public sealed class HeaderFooter
    {
        internal HeaderFooter(IXLPageSetup setup, IXLHeaderFooter hf)
        {
            LeftSection = new HeaderFooterSection(setup, hf.Left);
            CenterSection = new HeaderFooterSection(setup, hf.Center);
            RightSection = new HeaderFooterSection(setup, hf.Right);
        }

        public HeaderFooterSection LeftSection { get; }
        public HeaderFooterSection CenterSection { get; }
        public HeaderFooterSection RightSection { get; }

        internal bool HasContent =>
            LeftSection.Content.Length > 0 || CenterSection.Content.Length > 0 || RightSection.Content.Length > 0;
    }

    // Content is the section's text as stored, field codes (&P, &D, ...) included.
    public sealed class HeaderFooterSection
    {
        private readonly IXLPageSetup _setup;
        private readonly IXLHFItem _item;

        internal HeaderFooterSection(IXLPageSetup setup, IXLHFItem item)
        {
            _setup = setup;
            _item = item;
        }

        public string Content
        {
            get => _item.GetText(XLHFOccurrence.OddPages) ?? "";
            set
            {
                XLHFOccurrence occurrence = _setup.DifferentOddEvenPagesOnHF || _setup.DifferentFirstPageOnHF
                    ? XLHFOccurrence.OddPages : XLHFOccurrence.AllPages;
                _item.Clear(occurrence);
                if (!string.IsNullOrEmpty(value))
                    _item.AddText(value, occurrence);
            }
        }
    }
}
