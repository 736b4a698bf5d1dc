// Stand-in for GemBox.Spreadsheet's ExcelCell and CellValueType, handing the work on to
// ClosedXML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ExcelNumberFormat;

namespace GemBox.Spreadsheet
{
    public enum CellValueType
    {
        Null,
        Double,
        Bool,
        DateTime,
        String
    }

    public sealed class ExcelCell
    {
        private readonly IXLCell _cell;

        // The built-in number formats of the Open XML spreadsheet format, by id.
        private static readonly Dictionary<int, string> _builtin_formats = new Dictionary<int, string>
        {
            { 1, "0" }, { 2, "0.00" }, { 3, "#,##0" }, { 4, "#,##0.00" }, { 9, "0%" }, { 10, "0.00%" },
            { 11, "0.00E+00" }, { 12, "# ?/?" }, { 13, "# ??/??" }, { 14, "mm-dd-yy" }, { 15, "d-mmm-yy" },
            { 16, "d-mmm" }, { 17, "mmm-yy" }, { 18, "h:mm AM/PM" }, { 19, "h:mm:ss AM/PM" }, { 20, "h:mm" },
            { 21, "h:mm:ss" }, { 22, "m/d/yy h:mm" }, { 37, "#,##0 ;(#,##0)" }, { 38, "#,##0 ;[Red](#,##0)" },
            { 39, "#,##0.00;(#,##0.00)" }, { 40, "#,##0.00;[Red](#,##0.00)" }, { 45, "mm:ss" },
            { 46, "[h]:mm:ss" }, { 47, "mmss.0" }, { 48, "##0.0E+0" }, { 49, "@" }
        };

        internal ExcelCell(IXLCell cell)
        {
            _cell = cell;
        }

        // A formula cell answers the formula's result. Setting the value of a formula cell
        // keeps the formula (its result is worked out again when next read); otherwise the
        // value replaces the content.
        public object Value
        {
            get
            {
                if (!_cell.HasFormula && _cell.IsEmpty())
                    return null;
                object value = _cell.HasFormula ? FormulaResult() : _cell.Value;
                return value is TimeSpan span ? span.TotalDays : value;
            }
            set
            {
                if (_cell.HasFormula)
                    _cell.InvalidateFormula();
                else if (value == null)
                    _cell.Clear(XLClearOptions.Contents);
                else
                    _cell.SetValue(value);   // a string stays text (ClosedXML's Value setter would guess a type)
            }
        }

        public CellValueType ValueType
        {
            get
            {
                object value = Value;
                if (value == null) return CellValueType.Null;
                if (value is string) return CellValueType.String;
                if (value is bool) return CellValueType.Bool;
                if (value is DateTime) return CellValueType.DateTime;
                return CellValueType.Double;
            }
        }

        // With its leading '='; null when the cell has none.
        public string Formula
        {
            get => _cell.HasFormula ? "=" + _cell.FormulaA1 : null;
            set => _cell.FormulaA1 = value == null ? null : value.StartsWith("=") ? value.Substring(1) : value;
        }

        // The value as its number format shows it. ClosedXML 0.95.4's own GetFormattedString
        // calls an ExcelNumberFormat method the served 1.1.0 no longer has, so the format is
        // applied here.
        public string GetFormattedValue()
        {
            object value = Value;
            if (value == null)
                return "";
            if (value is string text)
                return text;
            if (value is bool flag)
                return flag ? "TRUE" : "FALSE";

            string code = _cell.Style.NumberFormat.Format;
            if (string.IsNullOrEmpty(code) && !_builtin_formats.TryGetValue(_cell.Style.NumberFormat.NumberFormatId, out code))
                code = "General";
            NumberFormat format = new NumberFormat(code);
            return format.IsValid ? format.Format(value, CultureInfo.CurrentCulture, false)
                : Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        // The cell gets the text the HTML shows: tags dropped, entities decoded, white space
        // collapsed, line breaks for <br> and the end of block elements. The text replaces any
        // formula.
        public void SetValue(string html, HtmlLoadOptions options)
        {
            string text = Regex.Replace(html, @"\s+", " ");
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<!--.*?-->|</?[A-Za-z][^>]*>", "");
            text = WebUtility.HtmlDecode(text);
            text = Regex.Replace(text, @" *\n *", "\n").Trim(' ', '\n');
            _cell.SetValue(text);
        }

        // ClosedXML throws on a formula it cannot work out; the value last stored in the
        // file is used then.
        private object FormulaResult()
        {
            try
            {
                return _cell.Value;
            }
            catch (Exception)
            {
                return _cell.CachedValue;
            }
        }
    }
}
