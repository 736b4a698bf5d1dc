/*
 * User control with two radio buttons that ask whether SQL Server is already installed or should
 * be installed. It exposes the choice to the installer as the DBServerMode string field. The
 * designer code checks the already-installed option at start, so DBServerMode reads NoInstall
 * until the user picks the install option.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ServerInstallation.DatabaseServerMode
{
    public class DatabaseServerModePane : UserControl
    {
        private System.ComponentModel.IContainer components;
        private RadioButton already_installed_radio;
        private RadioButton install_radio;
        private Label label1;
        private Label label2;

        public DatabaseServerModePane()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The attribute names the installer field and the validator method by strings, so renaming
        /// ValidateDBServermode requires changing this Validator value as well.
        /// </summary>
        [InstallerCommon.InstallerField(Name = "DBServerMode",
            Validator = "ValidateDBServermode")]
        public string DBServerMode
        {
            get
            {
                // Only these two strings are produced: Install when install_radio is checked, and
                // NoInstall otherwise.
                return install_radio.Checked ? "Install" : "NoInstall";
            }
            set
            {
                // Any value other than exactly "Install", including null or a different case,
                // selects the already-installed option.
                if (value == "Install")
                {
                    install_radio.Checked = true;
                }
                else
                    already_installed_radio.Checked = true;
            }
        }
        /// <summary>
        /// Accepts every state, since one of the two radios is checked from construction onward.
        /// </summary>
        public bool ValidateDBServermode()
        {
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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
            this.already_installed_radio = new System.Windows.Forms.RadioButton();
            this.install_radio = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // already_installed_radio
            // 
            this.already_installed_radio.AutoSize = true;
            this.already_installed_radio.Checked = true;
            this.already_installed_radio.Location = new System.Drawing.Point(31, 81);
            this.already_installed_radio.Name = "already_installed_radio";
            this.already_installed_radio.Size = new System.Drawing.Size(217, 17);
            this.already_installed_radio.TabIndex = 6;
            this.already_installed_radio.TabStop = true;
            this.already_installed_radio.Text = "Microsoft SQL Server is already installed.";
            this.already_installed_radio.UseVisualStyleBackColor = true;
            // 
            // install_radio
            // 
            this.install_radio.AutoSize = true;
            this.install_radio.Location = new System.Drawing.Point(31, 104);
            this.install_radio.Name = "install_radio";
            this.install_radio.Size = new System.Drawing.Size(223, 17);
            this.install_radio.TabIndex = 5;
            this.install_radio.Text = "Install Microsoft SQL Server Express 2019";
            this.install_radio.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(28, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(435, 47);
            this.label1.TabIndex = 4;
            this.label1.Text = "oblazo Synergy requires a version of Microsoft SQL Server to run. If you don\'t have o" +
                "ne already, this installation can install one for you. This is not recommended f" +
                "or large installations.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(49, 124);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(330, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Please note that your database will be set to SIMPLE recovery mode";
            // 
            // DatabaseServerModePane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.already_installed_radio);
            this.Controls.Add(this.install_radio);
            this.Controls.Add(this.label1);
            this.Name = "DatabaseServerModePane";
            this.Size = new System.Drawing.Size(478, 240);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
