/*
 * Installer step that offers the choice between using an existing SQL Server and installing SQL
 * Server Express, through a DatabaseServerModePane. _target starts as the step itself and is
 * switched to the pane when BuildGUI runs. Help is assembled from an embedded HTML page and the
 * shared stylesheet.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Reflection;
using System.IO;

namespace ServerInstallation.DatabaseServerMode
{
    public class DatabaseServerModeStep : InstallerCommon.InstallerStep
    {
        public DatabaseServerModeStep()
            : base("DatabaseServerModeStep")
        {
            _target = this;
        }

        public override void BuildGUI(ref List<Control> controls, out string title, out string description)
        {
            title = "Configure the oblazo Synergy File Replication Server Database";
            description = "Enter the configuration settings for the database";
            DatabaseServerModePane p = new DatabaseServerModePane();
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
        /// Reads the embedded help page and inserts the shared stylesheet text at every $STYLE
        /// marker. A wrong resource name gives a null stream, which makes the StreamReader
        /// constructor throw ArgumentNullException.
        /// </summary>
        public override string HTMLHelp
        {
            get
            {
                using (StreamReader reader = new StreamReader(
                    this.GetType().Assembly.GetManifestResourceStream(
                        "ServerInstallation.DatabaseServerMode.DatabaseServerModeHelp.html")))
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
