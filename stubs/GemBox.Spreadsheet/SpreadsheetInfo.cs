// Stand-in for GemBox.Spreadsheet's SpreadsheetInfo (licence entry point).
namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        // The key is only kept; nothing checks it.
        private static string _license_key;

        public static void SetLicense(string license_key)
        {
            _license_key = license_key;
        }
    }
}
