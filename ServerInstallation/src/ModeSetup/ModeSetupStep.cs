using System.Collections.Generic;
using System.Windows.Forms;
using InstallerCommon;

namespace ServerInstallation.ModeSetup
{
	/// <summary>
	/// Installer step showing ModeSetupStepPane, whose InstallMode field says whether this is a
	/// new install or an upgrade.
	/// </summary>
	public class ModeSetupStep : InstallerStep
	{
		public ModeSetupStep() : base("ModeSetupStep")
		{
			_target = this;
		}

		public override void BuildGUI(ref List<Control> controls, out string title, out string description)
		{
			title = "Server Installation Mode";

			description = "Choose whether to install a new server or upgrade an existing one";

			ModeSetupStepPane pane = new ModeSetupStepPane();
			pane.Dock = DockStyle.Fill;
			controls.Add(pane);

			_target = pane;
		}
	}
}
