/*
 * Shows the license text from eula.rtf in the package folder in a read-only box and exposes
 * whether the accept box is ticked as an installer field. EULAStep gives this pane to the
 * installer as its page.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using InstallerCommon;

namespace ServerInstallation.Eula
{
	public class EULAPane : UserControl
	{
		private System.ComponentModel.IContainer components;
		private RichTextBox edit_box;
		private Panel panel1;
		private CheckBox accept_box;

		public EULAPane()
		{
			InitializeComponent();
			// The file is loaded in the constructor, so it must exist when the pane is created.
			edit_box.LoadFile(InstallerGlobals.PackagePath + "\\eula.rtf");
		}

		/// <summary>
		/// The Validator string names the method below, so the two must be renamed together.
		/// </summary>
		[InstallerField(Name = "EulaAccepted", Validator = "ValidateEula")]
		public bool IsAccepted
		{
			get { return accept_box.Checked; }
			set { accept_box.Checked = value; }
		}

		/// <summary>
		/// Shows a message and returns false while the box is unticked, and returns true once it is
		/// ticked.
		/// </summary>
		public bool ValidateEula()
		{
			if (!accept_box.Checked)
			{
				MessageBox.Show("You must accept the terms and conditions before installing!",
					InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return false;
			}

		    return true;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.edit_box = new System.Windows.Forms.RichTextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.accept_box = new System.Windows.Forms.CheckBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // edit_box
            // 
            this.edit_box.Dock = System.Windows.Forms.DockStyle.Fill;
            this.edit_box.Location = new System.Drawing.Point(0, 0);
            this.edit_box.Name = "edit_box";
            this.edit_box.ReadOnly = true;
            this.edit_box.Size = new System.Drawing.Size(504, 295);
            this.edit_box.TabIndex = 0;
            this.edit_box.Text = "";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.accept_box);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 295);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(504, 51);
            this.panel1.TabIndex = 1;
            // 
            // accept_box
            // 
            this.accept_box.AutoSize = true;
            this.accept_box.Location = new System.Drawing.Point(3, 6);
            this.accept_box.Name = "accept_box";
            this.accept_box.Size = new System.Drawing.Size(365, 17);
            this.accept_box.TabIndex = 0;
            this.accept_box.Text = "I have read and accepted the terms of this Software License Agreement";
            this.accept_box.UseVisualStyleBackColor = true;
            // 
            // EULAPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.edit_box);
            this.Controls.Add(this.panel1);
            this.Name = "EULAPane";
            this.Size = new System.Drawing.Size(504, 346);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

		#endregion
	}

    public class EULAStep : InstallerCommon.InstallerStep
    {
        readonly EULAPane _pane;

        public EULAStep()
            : base("EULAStep")
        {
            _pane = new EULAPane();
            // The step itself is the target until BuildGUI runs, which switches the target to the
            // pane.
            _target = this;
        }

        override public void BuildGUI(ref List<System.Windows.Forms.Control> controls, out string title, out string description)
        {
            title = "oblazo Synergy End User License Acceptance";

            description = "Please read the terms and conditions of use for oblazo Synergy. Installing this product is considered acceptance of this license.";
            // Fill makes the pane take up the whole area of the container it is added to.
            _pane.Dock = System.Windows.Forms.DockStyle.Fill;
            _target = _pane;
            controls.Add(_pane);
        }
    }

}
