/*
 * Installer step that shows a DatabaseSetupStepPane for the database configuration settings.
 * _target starts as the step itself and is switched to the pane when BuildGUI runs. Help is built
 * from the embedded DatabaseSetupHelp page, with the shared stylesheet placed at its $STYLE
 * marker.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Reflection;
using System.IO;

namespace ServerInstallation.DatabaseSetup
{
    public class DatabaseSetupStep : InstallerCommon.InstallerStep
    {
        public DatabaseSetupStep()
            : base("DatabaseSetupStep")
        {
            _target = this;
        }

        public override void BuildGUI(ref List<Control> controls, out string title, out string description)
        {
            title = "Configure the oblazo Synergy File Replication Server Database";
            description = "Enter the configuration settings for the database";
            DatabaseSetupStepPane p = new DatabaseSetupStepPane();
            // Fill docking makes the pane take the whole area of the control that hosts it.
            p.Dock = DockStyle.Fill;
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
        /// If either manifest resource name is wrong, the stream is null and the StreamReader
        /// constructor throws ArgumentNullException.
        /// </summary>
        public override string HTMLHelp
        {
            get
            {
                using (StreamReader reader = new StreamReader(
                    this.GetType().Assembly.GetManifestResourceStream(
                        "ServerInstallation.DatabaseSetup.DatabaseSetupHelp.html")))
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
