/*
 * An installer step that shows the pane for the server's host settings, telling the pane whether
 * this run is an upgrade, and serves an HTML help page with the shared stylesheet inlined.
 */
using System;
using System.IO;
using System.Collections.Generic;
using InstallerCommon;

namespace ServerInstallation.HostSetup
{
	public class HostSetupStep : InstallerStep
	{
		private bool _is_upgrade;

		public HostSetupStep(bool upgrade) : base("HostSetupStep")
		{
			// Until BuildGUI runs, _target refers to the step itself; BuildGUI then points it at
			// the pane it creates.
			_target = this;
			_is_upgrade = upgrade;
		}

		public override void BuildGUI(ref List<System.Windows.Forms.Control> controls, out string title, out string description)
		{
			title = "Configure the oblazo Synergy File Replication Server";

			description = "Enter the configuration settings for the server";

			HostSetupStepPane pane = new HostSetupStepPane(_is_upgrade);
			pane.Dock = System.Windows.Forms.DockStyle.Fill;
            controls.Add(pane);

			_target = pane;
		}
		public override bool HasHelp
		{
			get { return true; }
		}

		public override string HTMLHelp
		{
			get
			{
				// Both resources are read in full on every access, and each $STYLE placeholder in
				// the page is replaced by the whole stylesheet. A missing resource gives a null
				// stream, and the StreamReader constructor then throws.
				using (System.IO.StreamReader reader = new StreamReader(GetType().Assembly.GetManifestResourceStream("ServerInstallation.HostSetup.HostSetupHelp.html")))
				using (System.IO.StreamReader styles = new StreamReader(GetType().Assembly.GetManifestResourceStream("ServerInstallation.HelpStyles.css")))
				{
					return reader.ReadToEnd().Replace("$STYLE", styles.ReadToEnd());
				}
			}
		}
	}
}
