/*
 * A wizard pane that collects a SQL Server instance and database name, offers a choice between
 * Windows and SQL Server security, and can test the settings. DBInstance and DBName wrap two text
 * boxes and carry InstallerField attributes naming ValidateInstance and ValidateName, which show a
 * stop message and return false on empty text. Choosing SQL Server security shows the login panel.
 * The Test Connection button passes the instance and name to the static TestConnection, which
 * reports its first failure through an out string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data.Odbc;
using System.Windows.Forms;

namespace ServerInstallation.DatabaseSetup
{
    public class DatabaseSetupStepPane : UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox instance_box;
        private System.Windows.Forms.TextBox db_box;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox sec_box;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private Panel sec_panel;
        private TextBox password_box;
        private TextBox login_box;
        private Label label7;
        private Button test_button;

        public DatabaseSetupStepPane()
        {
            // InitializeComponent must run first because it creates sec_box and wires its handler,
            // so setting SelectedIndex afterwards also runs sec_box_SelectedIndexChanged.
            InitializeComponent();
            // Index 0 is Windows Security, so the SQL login panel starts hidden.
            sec_box.SelectedIndex = 0; // windows
        }

        [InstallerCommon.InstallerField(Name = "DBInstance",
            Validator = "ValidateInstance")]
        public string DBInstance
        {
            get
            {
                return instance_box.Text;
            }
            set
            {
                instance_box.Text = value;
            }
        }
        [InstallerCommon.InstallerField(Name = "DBName",
            Validator = "ValidateName")]
        public string DBName
        {
            get
            {
                // The designer fills in oblazoSynergy, and only emptiness is checked, so a name
                // containing brackets or quotes reaches TestConnection unchanged and is escaped
                // there.
                return db_box.Text;
            }
            set
            {
                db_box.Text = value;
            }
        }

        public bool ValidateInstance()
        {
            // Whitespace-only text has a non-zero length and passes; for example, a single space
            // is accepted.
            if (DBInstance.Length == 0)
            {
                MessageBox.Show(this, "The instance must be defined!",
                    InstallerCommon.InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return false;
            }
            return true;
        }
        public bool ValidateName()
        {
            if (DBName.Length == 0)
            {
                MessageBox.Show(this, "You must supply a valid database!",
                    InstallerCommon.InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Not bound by any InstallerField attribute here, so it only runs when called directly.
        /// </summary>
        public bool ValidatePassword()
        {
            // Only the empty string fails, and the box is read directly, even while the SQL
            // security panel is hidden.
            if (password_box.Text == "")
            {
                MessageBox.Show(this, "You must supply a valid service account password!",
                    InstallerCommon.InstallerGlobals.InstallerName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return false;
            }
            return true;
        }

        private void sec_box_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 1 is SQL Server Security; only then are the login and password boxes shown.
            sec_panel.Visible = sec_box.SelectedIndex == 1;
        }

        /// <summary>
        /// Connects to the server without a database, creates the named database if it does not
        /// exist, then requires full text search; always uses Windows authentication, whatever
        /// security option is chosen.
        /// </summary>
        public static bool TestConnection(string server, string db, out string error)
        {
            // Assigned first because an out parameter must be set on every path, and callers see
            // empty text on success.
            error = "";
            // The builder quotes a server name that holds ';' or '='.
            using (OdbcConnection cn = new OdbcConnection(new OdbcConnectionStringBuilder("DRIVER={SQL Server}") { ["Server"] = server }.ConnectionString))
            {
                try
                {
                    // The connection string names no database, so the CREATE DATABASE below runs
                    // in the login's default database on that server.
                    cn.Open();
                }
                catch
                {
                    // Any failure to open gives this fixed message, whatever the cause, and the
                    // exception detail is dropped.
                    error = "Unable to connect to database! Are your settings correct or did it fail to install?";
                    return false;
                }
                try
                {
                    // Quotes are doubled for the string literal and closing brackets doubled for
                    // the bracketed name, so a name like a]b becomes [a]]b].
                    string dbLiteral = (db ?? "").Replace("'", "''");
                    string dbIdentifier = (db ?? "").Replace("]", "]]");
                    // The existence check and the create run as one batch; sysdatabases is
                    // searched with the literal form, while CREATE DATABASE uses the bracketed
                    // form.
                    var cmd = new OdbcCommand("IF  NOT EXISTS (SELECT name FROM master.dbo.sysdatabases WHERE name = N'" + dbLiteral + "') CREATE DATABASE [" + dbIdentifier + "]", cn);
                    cmd.ExecuteNonQuery();
                }
                catch(Exception e)
                {
                    error = "Unable to test if database exists / can be created. Error : " + e.Message;
                    return false;
                }
                try
                {
                    var cmd = new OdbcCommand("SELECT FULLTEXTSERVICEPROPERTY('IsFullTextInstalled')", cn);
                    // The property returns 1 only when full text is installed; a null result
                    // throws and is reported as undetectable.
                    if (cmd.ExecuteScalar().ToString() != "1")
                    {
                        error = "Full text search is required by oblazo Synergy but was not detected. Please update your SQL Server installation!";
                        return false;
                    }
                }
                catch
                {
                    error = "Unable to detect if full text search is installed!";
                    return false;
                }
                // Reached only when the connection opened, the database exists or was created, and
                // full text reported 1.
                return true;
            }
        }

        private void test_button_Click(object sender, EventArgs e)
        {
            // Reads the box text at click time without running the validators, so an empty
            // database name makes the create statement fail.
            string server = DBInstance;
            string db = DBName;
            string error;
            // Unlike the validators, these message boxes pass no owner window and use a fixed
            // caption instead of InstallerGlobals.InstallerName.
            if (TestConnection(server, db, out error))
                MessageBox.Show("Test successful!", "oblazo Synergy Server Installation", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("Unable to connect or create database! Error :- " + error, "oblazo Synergy Server Installation", MessageBoxButtons.OK, MessageBoxIcon.Stop);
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

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.instance_box = new System.Windows.Forms.TextBox();
            this.db_box = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.sec_box = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.sec_panel = new System.Windows.Forms.Panel();
            this.password_box = new System.Windows.Forms.TextBox();
            this.login_box = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.test_button = new System.Windows.Forms.Button();
            this.sec_panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(99, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Database instance:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 75);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(85, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Database name:";
            // 
            // instance_box
            // 
            this.instance_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.instance_box.Location = new System.Drawing.Point(125, 24);
            this.instance_box.Name = "instance_box";
            this.instance_box.Size = new System.Drawing.Size(341, 20);
            this.instance_box.TabIndex = 3;
            this.instance_box.Text = "localhost";
            // 
            // db_box
            // 
            this.db_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.db_box.Location = new System.Drawing.Point(125, 72);
            this.db_box.Name = "db_box";
            this.db_box.Size = new System.Drawing.Size(341, 20);
            this.db_box.TabIndex = 4;
            this.db_box.Text = "oblazoSynergy";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(122, 47);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(310, 22);
            this.label4.TabIndex = 6;
            this.label4.Text = "The SQL Server database server and instance";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 117);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(95, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "Database security:";
            // 
            // sec_box
            // 
            this.sec_box.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sec_box.FormattingEnabled = true;
            this.sec_box.Items.AddRange(new object[] {
            "Windows Security",
            "SQL Server Security"});
            this.sec_box.Location = new System.Drawing.Point(125, 114);
            this.sec_box.Name = "sec_box";
            this.sec_box.Size = new System.Drawing.Size(341, 21);
            this.sec_box.TabIndex = 8;
            this.sec_box.SelectedIndexChanged += new System.EventHandler(this.sec_box_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(11, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(65, 13);
            this.label5.TabIndex = 9;
            this.label5.Text = "Login name:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(11, 45);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(84, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "Login password:";
            // 
            // sec_panel
            // 
            this.sec_panel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sec_panel.Controls.Add(this.password_box);
            this.sec_panel.Controls.Add(this.login_box);
            this.sec_panel.Controls.Add(this.label5);
            this.sec_panel.Controls.Add(this.label6);
            this.sec_panel.Location = new System.Drawing.Point(3, 151);
            this.sec_panel.Name = "sec_panel";
            this.sec_panel.Size = new System.Drawing.Size(472, 70);
            this.sec_panel.TabIndex = 11;
            this.sec_panel.Visible = false;
            // 
            // password_box
            // 
            this.password_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.password_box.Location = new System.Drawing.Point(122, 42);
            this.password_box.Name = "password_box";
            this.password_box.PasswordChar = '*';
            this.password_box.Size = new System.Drawing.Size(341, 20);
            this.password_box.TabIndex = 12;
            // 
            // login_box
            // 
            this.login_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.login_box.Location = new System.Drawing.Point(122, 9);
            this.login_box.Name = "login_box";
            this.login_box.Size = new System.Drawing.Size(341, 20);
            this.login_box.TabIndex = 11;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(123, 94);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(201, 13);
            this.label7.TabIndex = 13;
            this.label7.Text = "Database will be created if it doesn\'t exist";
            // 
            // test_button
            // 
            this.test_button.Location = new System.Drawing.Point(126, 237);
            this.test_button.Name = "test_button";
            this.test_button.Size = new System.Drawing.Size(116, 27);
            this.test_button.TabIndex = 14;
            this.test_button.Text = "Test Connection";
            this.test_button.UseVisualStyleBackColor = true;
            this.test_button.Click += new System.EventHandler(this.test_button_Click);
            // 
            // DatabaseSetupStepPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.test_button);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.sec_panel);
            this.Controls.Add(this.sec_box);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.db_box);
            this.Controls.Add(this.instance_box);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "DatabaseSetupStepPane";
            this.Size = new System.Drawing.Size(478, 284);
            this.sec_panel.ResumeLayout(false);
            this.sec_panel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

    }
}
