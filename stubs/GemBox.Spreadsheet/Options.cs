// Stand-in for GemBox.Spreadsheet's load and save option classes.
namespace GemBox.Spreadsheet
{
    public abstract class LoadOptions
    {
        public static LoadOptions XlsxDefault => new XlsxLoadOptions();
    }

    internal sealed class XlsxLoadOptions : LoadOptions
    {
    }

    // Used with ExcelCell.SetValue: the text is read as HTML.
    public sealed class HtmlLoadOptions : LoadOptions
    {
    }

    public abstract class SaveOptions
    {
        public static CsvSaveOptions CsvDefault => new CsvSaveOptions(',');
        public static SaveOptions XlsxDefault => new XlsxSaveOptions();
    }

    internal sealed class XlsxSaveOptions : SaveOptions
    {
    }

    internal sealed class HtmlSaveOptions : SaveOptions
    {
    }

    /// <summary>
    /// This stub keeps only the separator, whereas GemBox's CsvSaveOptions also carries further
    /// settings, such as the text encoding.
    /// </summary>
    public sealed class CsvSaveOptions : SaveOptions
    {
        public CsvSaveOptions(char separator)
        {
            Separator = separator;
        }

        public char Separator { get; }
    }
}
