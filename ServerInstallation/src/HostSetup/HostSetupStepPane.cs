/*
 * Collects the host address, master server, master server port and seed file, and exposes each one
 * as an installer field. Each field has its own validator that shows a message and returns false
 * on bad input. The constructor's flag hides the seed panel for upgrades, and ValidateSeedFile
 * then accepts any value. The designer starts the port box at 1250.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.DirectoryServices.AccountManagement;
using InstallerCommon;

namespace ServerInstallation.HostSetup
{
	public class HostSetupStepPane : UserControl
	{
		private IContainer components;
		private TextBox host_box;
		private Label label2;
		private Label label3;
		private Label master_label;
		private TextBox master_server_box;
		private Label label4;
		private Label label1;
		private TextBox frs_file_box;
		private Label label5;
		private Button browse_button;
		private Label label6;
		private TextBox master_server_port_box;
		private Label label7;
		private Panel seed_pane;

		public HostSetupStepPane(bool is_uprade)
		{
			InitializeComponent();

			// The host address defaults to the machine name, so its validation passes unless the
			// user clears the box.
			host_box.Text = System.Environment.MachineName;
			// Upgrades hide the seed panel. The designer also puts the host address box in this
			// panel, so that box is hidden too and keeps the machine name.
			seed_pane.Visible = !is_uprade;
		}

		[InstallerField(Name="HostAddress",Validator="ValidateHostAddress")]
		public string HostAddress
		{
			get { return host_box.Text; }
			set { host_box.Text = value; }
		}

		[InstallerField(Name = "MasterServer", Validator = "ValidateMasterServer")]
		public string MasterServer
		{
			get { return master_server_box.Text; }
			set { master_server_box.Text = value; }
		}

		[InstallerField(Name = "MasterServerPort", Validator = "ValidateMasterServerPort")]
		public string MasterServerPort
		{
			get { return master_server_port_box.Text; }
			set { master_server_port_box.Text = value; }
		}


		[InstallerField(Name = "SeedFile", Validator = "ValidateSeedFile")]
		public string SeedFile
		{
			get { return frs_file_box.Text; }
			set { frs_file_box.Text = value; }
		}

		/// <summary>
		/// Only checks that the text is not empty and does not check its format.
		/// </summary>
		public bool ValidateHostAddress()
		{
			if (HostAddress.Length == 0)
			{
				MessageBox.Show(this, "Please specify a host address!", InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}

			return true;
		}

		public bool ValidateSeedFile()
		{
			// This check depends on the panel's visibility, which the constructor turns off for
			// upgrades.
			if (!seed_pane.Visible)
				return true;
			// The file must exist at the moment validation runs.
			if (SeedFile.Length == 0 || !File.Exists(SeedFile))
			{
				MessageBox.Show(this, "Please specify a valid seed file!", InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}

			return true;
		}

		public bool ValidateMasterServer()
		{
			if (MasterServer.Length == 0)
			{
				MessageBox.Show(this, "Please specify a master server!", InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}

			return true;
		}

		public bool ValidateMasterServerPort()
		{
			int port;

			// Accepts whole numbers from 1 to 65535, so "1250" passes while "0", "65536" and "abc"
			// fail.
			if(MasterServerPort.Length == 0 || !int.TryParse(MasterServerPort, out port) || port < 1 || port > 65535)
			{
				MessageBox.Show(this, "Please specify a valid master server port!", InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}

			return true;
		}

		private void HostSetupStepPane_Load(object sender, EventArgs e)
		{
		}

		private void browse_button_Click(object sender, EventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();

			// The filter limits the dialog to files with the seed file extension.
			ofd.Filter = "oblazo Synergy FRS Installation file (*.oblazoSFRS)|*.oblazoSFRS";

			if (ofd.ShowDialog(this) == DialogResult.OK)
			{
				frs_file_box.Text = ofd.FileName;
			}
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
            this.host_box = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.master_label = new System.Windows.Forms.Label();
            this.master_server_box = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.frs_file_box = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.browse_button = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.master_server_port_box = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.seed_pane = new System.Windows.Forms.Panel();
            this.seed_pane.SuspendLayout();
            this.SuspendLayout();
            // 
            // host_box
            // 
            this.host_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.host_box.Location = new System.Drawing.Point(76, 3);
            this.host_box.Name = "host_box";
            this.host_box.Size = new System.Drawing.Size(360, 20);
            this.host_box.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(-2, 6);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(72, 13);
            this.label2.TabIndex = 10;
            this.label2.Text = "Host address:";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(73, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(310, 22);
            this.label3.TabIndex = 12;
            this.label3.Text = "The name of this server";
            // 
            // master_label
            // 
            this.master_label.Location = new System.Drawing.Point(79, 35);
            this.master_label.Name = "master_label";
            this.master_label.Size = new System.Drawing.Size(310, 22);
            this.master_label.TabIndex = 15;
            this.master_label.Text = "The address of the master server";
            // 
            // master_server_box
            // 
            this.master_server_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.master_server_box.Location = new System.Drawing.Point(82, 14);
            this.master_server_box.Name = "master_server_box";
            this.master_server_box.Size = new System.Drawing.Size(360, 20);
            this.master_server_box.TabIndex = 13;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(4, 17);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(74, 13);
            this.label4.TabIndex = 14;
            this.label4.Text = "Master server:";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(73, 75);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(310, 22);
            this.label1.TabIndex = 18;
            this.label1.Text = "A file generated by the master server to help seed the FRS";
            // 
            // frs_file_box
            // 
            this.frs_file_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.frs_file_box.Location = new System.Drawing.Point(76, 52);
            this.frs_file_box.Name = "frs_file_box";
            this.frs_file_box.Size = new System.Drawing.Size(307, 20);
            this.frs_file_box.TabIndex = 16;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(0, 52);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(72, 40);
            this.label5.TabIndex = 17;
            this.label5.Text = "FRS install file:";
            // 
            // browse_button
            // 
            this.browse_button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.browse_button.Location = new System.Drawing.Point(389, 52);
            this.browse_button.Name = "browse_button";
            this.browse_button.Size = new System.Drawing.Size(47, 23);
            this.browse_button.TabIndex = 19;
            this.browse_button.Text = "...";
            this.browse_button.UseVisualStyleBackColor = true;
            this.browse_button.Click += new System.EventHandler(this.browse_button_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(6, 72);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(63, 13);
            this.label6.TabIndex = 20;
            this.label6.Text = "Master port:";
            // 
            // master_server_port_box
            // 
            this.master_server_port_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.master_server_port_box.Location = new System.Drawing.Point(82, 72);
            this.master_server_port_box.Name = "master_server_port_box";
            this.master_server_port_box.Size = new System.Drawing.Size(59, 20);
            this.master_server_port_box.TabIndex = 21;
            this.master_server_port_box.Text = "1250";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(79, 96);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(310, 22);
            this.label7.TabIndex = 22;
            this.label7.Text = "The file transfer port number for the master server";
            // 
            // seed_pane
            // 
            this.seed_pane.Controls.Add(this.browse_button);
            this.seed_pane.Controls.Add(this.label5);
            this.seed_pane.Controls.Add(this.frs_file_box);
            this.seed_pane.Controls.Add(this.label1);
            this.seed_pane.Controls.Add(this.host_box);
            this.seed_pane.Controls.Add(this.label2);
            this.seed_pane.Controls.Add(this.label3);
            this.seed_pane.Location = new System.Drawing.Point(3, 121);
            this.seed_pane.Name = "seed_pane";
            this.seed_pane.Size = new System.Drawing.Size(439, 113);
            this.seed_pane.TabIndex = 23;
            // 
            // HostSetupStepPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.seed_pane);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.master_server_port_box);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.master_label);
            this.Controls.Add(this.master_server_box);
            this.Controls.Add(this.label4);
            this.Name = "HostSetupStepPane";
            this.Size = new System.Drawing.Size(458, 265);
            this.Load += new System.EventHandler(this.HostSetupStepPane_Load);
            this.seed_pane.ResumeLayout(false);
            this.seed_pane.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
	}
}
