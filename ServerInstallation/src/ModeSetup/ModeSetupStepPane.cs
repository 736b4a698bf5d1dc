/*
 * Lets the user choose between a fresh install, an upgrade of a version that is still installed,
 * and an upgrade of one that has been uninstalled. It checks that choice against whether another
 * version is installed. The constructor preselects the installed upgrade when another version is
 * found. InstallMode maps the radio buttons to and from fixed strings. ValidateMode asks the
 * installer manager again at validation time, so the result reflects the machine's state at that
 * moment.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.DirectoryServices.AccountManagement;
using InstallerCommon;

namespace ServerInstallation.ModeSetup
{
	public class ModeSetupStepPane : UserControl
	{
		private IContainer components;
		private Label label1;
		private RadioButton install_radio;
		private RadioButton upgrade_installed_radio;
		private RadioButton upgrade_uninstalled_radio;

		public ModeSetupStepPane()
		{
			InitializeComponent();

			
			string other_version;
			
			// When no other version is found, the installed upgrade cannot be chosen and the fresh
			// install stays checked as set by the designer.
			if(!InstallerManager.Instance.IsOtherVersionInstalled(out other_version))
            {
				upgrade_installed_radio.Enabled = false;
				return;
            }
			else
            {
				upgrade_installed_radio.Enabled = true;
				upgrade_installed_radio.Checked = true;
            }
		}

		[InstallerField(Name="InstallMode",Validator="ValidateMode")]
		public string InstallMode
		{
			get
			{
				if(install_radio.Checked)
					return "Install";

				if(upgrade_installed_radio.Checked)
					return "Upgrade installed";

				if(upgrade_uninstalled_radio.Checked)
					return "Upgrade uninstalled";

				// Returned only when no radio button is checked.
				return "Unknown";
			}
			set
			{
				// The comparison ignores case. Any value other than the first two, including
				// "Unknown", selects the uninstalled upgrade.
				if(String.Compare(value,"Install",true) == 0)
					install_radio.Checked = true;
				else if(String.Compare(value,"Upgrade installed",true) == 0)
					upgrade_installed_radio.Checked = true;
				else
					upgrade_uninstalled_radio.Checked = true;
			}
		}

		public bool ValidateMode()
		{
			string other_version;
			bool other_version_installed = InstallerManager.Instance.IsOtherVersionInstalled(out other_version);

			// A fresh install and an uninstalled upgrade both fail when another version is
			// present, and the message names that version.
			if (install_radio.Checked || upgrade_uninstalled_radio.Checked)
            {
				if(other_version_installed)
                {
					MessageBox.Show("Version " + other_version + " of oblazo Synergy is already installed! Please uninstall or try an upgrade instead!", InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
                }
            }
			else
            {
				if (!other_version_installed)
				{
					MessageBox.Show("No version of oblazo Synergy installed! Please install again or use the uninstalled upgrade!", InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return false;
				}
				else if (!InstallerManager.Instance.IsSilent)
                {
					// Any answer other than Yes blocks the step.
					if (MessageBox.Show("This will temporarily stop the oblazo Synergy server! Are you sure you wish to continue?", InstallerGlobals.InstallerName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
					{
						return false;
					}
                }
            }			

			return true;
        }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.label1 = new System.Windows.Forms.Label();
            this.install_radio = new System.Windows.Forms.RadioButton();
            this.upgrade_installed_radio = new System.Windows.Forms.RadioButton();
            this.upgrade_uninstalled_radio = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(30, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "I am:";
            // 
            // install_radio
            // 
            this.install_radio.AutoSize = true;
            this.install_radio.Checked = true;
            this.install_radio.Location = new System.Drawing.Point(65, 35);
            this.install_radio.Name = "install_radio";
            this.install_radio.Size = new System.Drawing.Size(192, 17);
            this.install_radio.TabIndex = 1;
            this.install_radio.TabStop = true;
            this.install_radio.Text = "Installing a new oblazo Synergy server";
            this.install_radio.UseVisualStyleBackColor = true;
            // 
            // upgrade_installed_radio
            // 
            this.upgrade_installed_radio.AutoSize = true;
            this.upgrade_installed_radio.Location = new System.Drawing.Point(65, 58);
            this.upgrade_installed_radio.Name = "upgrade_installed_radio";
            this.upgrade_installed_radio.Size = new System.Drawing.Size(326, 17);
            this.upgrade_installed_radio.TabIndex = 2;
            this.upgrade_installed_radio.TabStop = true;
            this.upgrade_installed_radio.Text = "Upgrading an existing oblazo Synergy server (which is still installed)";
            this.upgrade_installed_radio.UseVisualStyleBackColor = true;
            this.upgrade_installed_radio.Visible = true;
            // 
            // upgrade_uninstalled_radio
            // 
            this.upgrade_uninstalled_radio.AutoSize = true;
            this.upgrade_uninstalled_radio.Location = new System.Drawing.Point(65, 81);
            this.upgrade_uninstalled_radio.Name = "upgrade_uninstalled_radio";
            this.upgrade_uninstalled_radio.Size = new System.Drawing.Size(358, 17);
            this.upgrade_uninstalled_radio.TabIndex = 3;
            this.upgrade_uninstalled_radio.TabStop = true;
            this.upgrade_uninstalled_radio.Text = "Upgrading an existing oblazo Synergy server (which has been uninstalled)";
            this.upgrade_uninstalled_radio.UseVisualStyleBackColor = true;
            // 
            // ModeSetupStepPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.upgrade_uninstalled_radio);
            this.Controls.Add(this.upgrade_installed_radio);
            this.Controls.Add(this.install_radio);
            this.Controls.Add(this.label1);
            this.Name = "ModeSetupStepPane";
            this.Size = new System.Drawing.Size(425, 119);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
	}
}
