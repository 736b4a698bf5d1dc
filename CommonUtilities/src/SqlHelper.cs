namespace Common.Utilities
{
    public class SqlHelper
    {
        /// <summary>
        /// Equivalent for System.Data.SqlClient.SqlParameter.EscapeSpecialCharactersForLike
        /// which wasn't introduced until SQL Server 2019/System.Data.SqlClient v4.8.4+. As we
        /// are (still) using Framework, we require an equivalent for SQL Server >= 2005. Ultimately,
        /// this is based on the MS article to escape special characters:
        /// https://support.microsoft.com/sitesearch/en-gb/hotfix/kb/975070.
        /// </summary>
        public static string BackslashEscapeLikeParameter(string project_name) // Extracted out for unit testing
        {
            // https://stackoverflow.com/questions/9989414/escape-special-characters-in-a-sqlparameter
            // The escape character itself goes first, then '[' (otherwise it escapes subsequent ']')
            return project_name.Replace(@"\", @"\\")
                            .Replace("[", @"\[")
                            .Replace("]", @"\]")
                            .Replace("_", @"[_]")
                            .Replace("%", @"[%]");
        }
    }
}
