/*
 * Installer step that shows a DatabaseRecoveryModePane for the database recovery-mode settings and
 * supplies help built from embedded resources. The constructor sets _target to the step itself,
 * and BuildGUI replaces it with the pane it creates. The optional mode argument defaults to
 * InstallMode.Install.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Reflection;
using System.IO;

namespace ServerInstallation.DatabaseRecoveryMode
{
    public class DatabaseRecoveryModeStep : InstallerCommon.InstallerStep
    {
        InstallMode install_mode;
        public DatabaseRecoveryModeStep(InstallMode mode = InstallMode.Install)
            : base("DatabaseRecoveryModeStep")
        {
            install_mode = mode;
            _target = this;
        }

        /// <summary>
        /// Each call creates a new pane and adds it to the caller's list.
        /// </summary>
        public override void BuildGUI(ref List<Control> controls, out string title, out string description)
        {
            title = "Configure the oblazo Synergy Server Database";
            description = "Enter the recovery mode settings for the database";
            DatabaseRecoveryModePane p = new DatabaseRecoveryModePane();
            controls.Add(p);
            _target = p;
        }
        public override bool HasHelp
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Loads the help HTML and the shared stylesheet from manifest resources and puts the
        /// stylesheet text in place of every $STYLE marker. If a resource name does not match, the
        /// stream is null and the StreamReader constructor throws ArgumentNullException.
        /// </summary>
        public override string HTMLHelp
        {
            get
            {
                using (StreamReader reader = new StreamReader(
                    this.GetType().Assembly.GetManifestResourceStream(
                        "ServerInstallation.DatabaseRecoveryMode.DatabaseRecoveryModeHelp.html")))
                {
                    string help = reader.ReadToEnd();
                    using (StreamReader styles = new StreamReader(
                        this.GetType().Assembly.GetManifestResourceStream(
                            "ServerInstallation.HelpStyles.css")))
                    {
                        return help.Replace("$STYLE", styles.ReadToEnd());
                    }
                }
            }
        }
    }
}
