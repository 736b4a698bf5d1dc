// Stand-in for GemBox.Spreadsheet's SpreadsheetInfo (licence entry point).
namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        // Nothing checks the key.
        public static void SetLicense(string license_key)
        {
        }
    }
}
