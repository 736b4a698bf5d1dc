/*
 * Runs SQL scripts over ODBC inside the caller's transaction, splitting each script into batches
 * and running them one at a time in order.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using InstallerCommon;

namespace ServerInstallation.Database
{
    public static class Executor
    {
        public static void Execute(string script, OdbcConnection conn, OdbcTransaction trans)
        {
            // -1 means the command keeps its default timeout.
            Execute(script, conn, trans, -1);
        }

        public static void Execute(string script, OdbcConnection conn, OdbcTransaction trans, int wait_time)
        {
            // Batches are split only on a GO line with CRLF endings on both sides, and empty
            // pieces are dropped.
            string[] cmds = script.Split(new string[] { "\r\nGO\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string cmd in cmds)
            {
                try
                {
                    OdbcCommand c = new OdbcCommand(cmd, conn, trans);
                    if (wait_time != -1)
                    {
                        c.CommandTimeout = wait_time;
                    }
                    c.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Batches before the failing one have already run in the transaction, and
                    // commit or rollback is left to the caller. The new message carries the text
                    // of the failing batch.
                    throw new Exception(ex.Message + Environment.NewLine + "Command: " + cmd);
                }
            }
        }

        public static void ExecuteFile(string file, OdbcConnection conn, OdbcTransaction trans)
        {
            Execute(File.ReadAllText(file), conn, trans);
        }
    }
}
