/*
 * A settings pane with one drop-down list for choosing a database recovery mode. The constructor
 * builds the controls and selects the first entry. The DBRecoveryMode property, tagged with an
 * InstallerField attribute that names ValidateRecovery, reads and writes the list's text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ServerInstallation.DatabaseRecoveryMode
{
    public class DatabaseRecoveryModePane : UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox recovery_box;

        public DatabaseRecoveryModePane()
        {
            InitializeComponent();
            // Index 0 is "Use System Default".
            recovery_box.SelectedIndex = 0;
        }

        /// <summary>
        /// Stored under DBRecoveryMode; the value is the visible text, one of "Use System Default",
        /// "Full" or "Simple".
        /// </summary>
        [InstallerCommon.InstallerField(Name = "DBRecoveryMode",
            Validator = "ValidateRecovery")]
        public string DBRecoveryMode
        {
            get
            {
                return recovery_box.Text;
            }
            set
            {
                recovery_box.Text = value;
            }
        }

        public bool ValidateRecovery()
        {
            // Returns true for any value, because the DropDownList style lets the user pick only
            // one of the three listed items.
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose, not from a finalizer,
            // then lets the base control release its child controls.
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
            this.label3 = new System.Windows.Forms.Label();
            this.recovery_box = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(7, 15);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(85, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "Recovery mode:";
            // 
            // recovery_box
            // 
            this.recovery_box.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.recovery_box.FormattingEnabled = true;
            this.recovery_box.Items.AddRange(new object[] {
            "Use System Default",
            "Full",
            "Simple"});
            this.recovery_box.Location = new System.Drawing.Point(118, 12);
            this.recovery_box.Name = "recovery_box";
            this.recovery_box.Size = new System.Drawing.Size(341, 21);
            this.recovery_box.TabIndex = 8;
            // 
            // DatabaseRecoveryModePane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.recovery_box);
            this.Controls.Add(this.label3);
            this.Name = "DatabaseRecoveryModePane";
            this.Size = new System.Drawing.Size(478, 284);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
