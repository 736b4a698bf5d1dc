/*
 * Drives the server install. It lists the setup steps and hides any step whose fields all already
 * have values. On Install it can download and install SQL Server, then upgrades the database and
 * sets its recovery model. Install reads the user's choices from InstallerGlobals.CustomVariables
 * by name: DBServerMode, DBInstance, DBName and DBRecoveryMode. Each failure is logged with the
 * error flag set and returns false at once, skipping the work that remains.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using InstallerCommon;
using ServerInstallation.Database;
using ServerInstallation.Database.Upgrades;
using ServerInstallation.DatabaseRecoveryMode;
using ServerInstallation.DatabaseServerMode;
using ServerInstallation.DatabaseSetup;
using ServerInstallation.Eula;
using ServerInstallation.HostSetup;
using ServerInstallation.ModeSetup;

namespace ServerInstallation
{
    /// <summary>
    /// The server's installer: its steps, and after them the SQL Server install when asked for
    /// and the database upgrade.
    /// </summary>
    public class ServerInstaller : InstallerPlugin
    {
        /// <summary>
        /// Virtual so that a derived installer can report Upgrade; GetSteps passes the mode to the
        /// recovery step and turns it into the host step's upgrade flag.
        /// </summary>
        protected virtual InstallMode Mode => InstallMode.Install;

        public override List<InstallerStep> GetSteps()
        {
            return new List<InstallerStep>
            {
                new EULAStep(),
                new ModeSetupStep(),
                new DatabaseServerModeStep(),
                new DatabaseSetupStep(),
                new DatabaseRecoveryModeStep(Mode),
                new HostSetupStep(Mode == InstallMode.Upgrade)
            };
        }

        /// <summary>
        /// A step whose settings the host already holds is not shown.
        /// </summary>
        public override bool ShouldShow(InstallerStep step)
        {
            // A step with no fields gives false from Any and is never shown; a single unset field
            // is enough to show the step.
            return step.Fields.Any(f => InstallerGlobals.CustomVariables.GetVariable(f.Key.Name) == null);
        }

        public override bool Install(Action<string, bool> log)
        {
            var vars = InstallerGlobals.CustomVariables;
            // The ?. makes a missing DBServerMode skip the SQL Server install and go straight to
            // the upgrade.
            if (vars.GetVariable("DBServerMode")?.ToString() == "Install")
            {
                string zip_file = Path.Combine(Path.GetTempPath(), "SQLServer2019.zip");
                using (var form = new DownloadSQLForm(zip_file))
                {
                    // Any result other than OK, such as a cancel or a closed dialog, ends the
                    // install before anything is extracted.
                    if (form.ShowDialog() != DialogResult.OK)
                    {
                        log("SQL Server download did not complete", true);
                        return false;
                    }
                }
                string package_folder = Path.Combine(Path.GetTempPath(), "SQLServer2019");
                // A folder left by an earlier run is removed first, because ExtractToDirectory
                // throws when a file it would write already exists.
                if (Directory.Exists(package_folder))
                    Directory.Delete(package_folder, true);
                ZipFile.ExtractToDirectory(zip_file, package_folder);
                // The zip is deleted once it is extracted, while the extracted folder is kept on
                // disk.
                File.Delete(zip_file);
                log("Installing SQL Server", false);
                if (!SQLServerInstaller.DoInstall(package_folder))
                {
                    log("SQL Server installation failed", true);
                    return false;
                }
            }

            var upgrader = new DBUpgrader();
            // The upgrader's messages go to the same callback as the installer's own.
            upgrader.Log += log;
            // The panes offer no login fields, so Windows authentication is used.
            string server = vars.GetVariable("DBInstance").ToString(), db = vars.GetVariable("DBName").ToString();
            // DBInstance and DBName must be set, since ToString is called on them without a null
            // check. A failed upgrade returns false before the recovery model is touched.
            if (!upgrader.RunUpgrade(server, db, "", ""))
                return false;
            // "Full" or "Simple" sets the database's recovery model; "Use System Default" leaves it.
            string recovery = vars.GetVariable("DBRecoveryMode")?.ToString();
            // Any other value, null included, leaves the recovery model unchanged and still counts
            // as success.
            if (recovery != "Full" && recovery != "Simple")
                return true;
            try
            {
                // No database is named in the connection string; the statement below names the
                // target itself.
                using (var cn = new OdbcConnection(new OdbcConnectionStringBuilder("DRIVER={SQL Server}") { ["Server"] = server }.ConnectionString))
                {
                    cn.Open();
                    // Doubling ] keeps a name that contains ] inside the bracketed identifier, so
                    // "a]b" becomes [a]]b]. The recovery value can only be Full or Simple here,
                    // giving SET RECOVERY FULL or SET RECOVERY SIMPLE.
                    new OdbcCommand("ALTER DATABASE [" + db.Replace("]", "]]") + "] SET RECOVERY " + recovery.ToUpperInvariant(), cn).ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                log("Unable to set the recovery model! Error :- " + e.Message, true);
                return false;
            }
            log("Recovery model set to " + recovery.ToUpperInvariant(), false);
            return true;
        }
    }
}
