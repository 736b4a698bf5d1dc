/*
 * Runs the SQL Server setup from an unpacked package folder in one of two ways. The unattended way
 * fills placeholders in the package's configuration file and passes that file to Setup.exe. The
 * interactive way starts Setup.exe with no arguments. Both block until setup exits and return true
 * only for exit code 0.
 */
using InstallerCommon;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ServerInstallation.Database
{
    public static class SQLServerInstaller
    {
        public static bool DoInstall(string package_folder)
        {
            var configuration_path = Path.Combine(package_folder, "ConfigurationFile.ini");

            // Set whether we are installing on 32 or 64 bit
            string is32bit;
            if (Environment.Is64BitOperatingSystem)
                is32bit = "False";
            else
                is32bit = "True";

            // Setup the actual configuration file changing all the installer variables
            var configuration = File.ReadAllText(configuration_path);
            // The instance directory is a SQLServer folder next to the installation location, so
            // C:\Apps\Server gives C:\Apps\SQLServer.
            configuration = configuration.Replace("<INSTANCEDIR>", new DirectoryInfo(InstallerGlobals.InstallationLocation + "\\..\\SQLServer").FullName);
            configuration = configuration.Replace("<SQLSYSADMINACCOUNTS>", InstallerGlobals.CustomVariables.GetVariable("ServiceAccount").ToString() );            
            // The value is "True" only on a 32-bit operating system.
            configuration = configuration.Replace("<X86>", is32bit);
            // The file is overwritten in place, so the placeholders are gone after the first run
            // and a later run has nothing to replace.
            File.WriteAllText(configuration_path, configuration);

            // Run the installation using the options from the configuration file
            var setup_exe = Path.Combine(package_folder, "Setup.exe");
            var arguments = String.Format("/ConfigurationFile=\"{0}\" /IACCEPTSQLSERVERLICENSETERMS", configuration_path);

            Process p = Process.Start(setup_exe, arguments);
            p.WaitForExit();

            return p.ExitCode == 0;
        }

        public static bool DoManualInstall(string package_folder)
        {
            var setup_exe = Path.Combine(package_folder, "Setup.exe");
            var arguments = "";

            // Empty arguments leave every choice to the user in setup's own interface.
            Process p = Process.Start(setup_exe, arguments);
            p.WaitForExit();

            return p.ExitCode == 0;
        }
    }
}
