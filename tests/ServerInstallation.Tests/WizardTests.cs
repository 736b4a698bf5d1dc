/*
 * Drives the installer wizard through its Next method and its controls, with each test inside
 * Harness.Ui so it runs on the shared UI thread and its message boxes are answered and recorded.
 * Tests check which step is current, the exact refusal texts, and the values each step writes into
 * the global custom variables. A version written to the record file in the installation folder
 * switches the mode step to upgrading. The final step tries an upgrade, which fails here with no
 * database reachable, and that failure is read from Output. One test starts a local download stub
 * before a full install and stops it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using InstallerCommon;
using ServerInstallation.Eula;
using ServerInstallation.HostSetup;
using ServerInstallation.ModeSetup;
using Xunit;
using static ServerInstallation.Tests.Harness;

namespace ServerInstallation.Tests
{
    public class WizardTests
    {
        /// <summary>
        /// Showing the wizard creates its panes, so Visible checks on controls mean something.
        /// </summary>
        static WizardForm Start(string assembly, string installation, bool zipped = false)
        {
            var w = new WizardForm(Package(assembly, installation, zipped));
            w.Show();
            return w;
        }

        static string StepName(WizardForm w) { return w.CurrentStep.Name; }

        /// <summary>From the EULA to the host setup step with every value as it stands.</summary>
        static void ToHostSetup(WizardForm w)
        {
            // Only the EULA step needs input to pass; each later step keeps its defaults, and a
            // refused Next fails the assert with the name of the step it stopped on.
            if (StepName(w) == "EULAStep")
                Find<EULAPane>(w).IsAccepted = true;
            while (StepName(w) != "HostSetupStep")
                Assert.True(w.Next(), StepName(w));
        }

        [Fact]
        public void Eula_ShowsTheRtfAndNeedsTheBoxTicked()
        {
            Ui(b =>
            {
                var w = Start("ServerInstallation.dll", Temp("inst"));
                Assert.Equal("EULAStep", StepName(w));
                Assert.Contains("End User License Agreement", Find<RichTextBox>(w).Text);
                // Next returns false when a step refuses, and the step shows exactly one box
                // explaining why.
                Assert.False(w.Next());
                Assert.Equal(new[] { "You must accept the terms and conditions before installing!" }, b.Take());
                ((CheckBox)Find(w, "accept_box")).Checked = true;
                Assert.True(w.Next());
                Assert.Equal("ModeSetupStep", StepName(w));
                // Accepting stores the boolean true, not a string.
                Assert.Equal(true, InstallerGlobals.CustomVariables.GetVariable("EulaAccepted"));
                Assert.Empty(b.Take());
            });
        }

        [Fact]
        public void Mode_AgainstAnInstalledVersionOrNone()
        {
            Ui(b =>
            {
                // No version installed: install passes, upgrading the installed one is refused.
                var w = Start("ServerInstallation.dll", Temp("inst"));
                Find<EULAPane>(w).IsAccepted = true;
                w.Next();
                var pane = Find<ModeSetupStepPane>(w);
                Assert.Equal("Install", pane.InstallMode);
                // With no recorded version, upgrading the installed one is refused, and switching
                // back to Install lets the wizard go on.
                pane.InstallMode = "Upgrade installed";
                Assert.False(w.Next());
                Assert.Contains("installed! Please install again or use the uninstalled upgrade!", Assert.Single(b.Take()));
                pane.InstallMode = "Install";
                Assert.True(w.Next());
                Assert.Equal("DatabaseServerModeStep", StepName(w));

                // Version 4.2 recorded by an earlier install.
                string inst = Temp("inst");
                // An older recorded version makes the mode step default to upgrading the installed
                // one and shows that radio button.
                File.WriteAllText(Path.Combine(inst, InstallerManager.RECORD_FILE), "4.2.0.12");
                w = Start("ServerInstallation.dll", inst);
                Find<EULAPane>(w).IsAccepted = true;
                w.Next();
                pane = Find<ModeSetupStepPane>(w);
                Assert.Equal("Upgrade installed", pane.InstallMode);
                Assert.True(Find(w, "upgrade_installed_radio").Visible);
                pane.InstallMode = "Upgrade uninstalled";
                Assert.False(w.Next());
                Assert.Contains("is already installed!", Assert.Single(b.Take()));
                pane.InstallMode = "Upgrade installed";
                // The upgrade asks a yes or no question; No keeps the wizard on the step, and Yes
                // moves on and stores the mode.
                b.Answer = DialogResult.No;
                Assert.False(w.Next());
                Assert.Contains("server! Are you sure you wish to continue?", Assert.Single(b.Take()));
                b.Answer = DialogResult.Yes;
                Assert.True(w.Next());
                Assert.Equal("Upgrade installed", InstallerGlobals.CustomVariables.GetVariable("InstallMode"));
            });
        }

        [Fact]
        public void DatabaseSteps_ValuesRefusalsAndTestConnection()
        {
            Ui(b =>
            {
                var w = Start("ServerInstallation.dll", Temp("inst"));
                Find<EULAPane>(w).IsAccepted = true;
                w.Next();
                // These pass the mode step with Install and the database server mode step with its
                // default, stored as NoInstall.
                w.Next();
                Assert.True(w.Next());
                Assert.Equal("NoInstall", InstallerGlobals.CustomVariables.GetVariable("DBServerMode"));
                Assert.Equal("DatabaseSetupStep", StepName(w));

                var instance = Find(w, "instance_box");
                var db = Find(w, "db_box");
                // Each empty field refuses Next with its own box, and both texts are then taken
                // together in order.
                instance.Text = "";
                Assert.False(w.Next());
                instance.Text = "localhost";
                db.Text = "";
                Assert.False(w.Next());
                Assert.Equal(new[] { "The instance must be defined!", "You must supply a valid database!" }, b.Take());

                // The security choice shows the login panel.
                var sec = Find(w, "sec_panel");
                Assert.False(sec.Visible);
                ((ComboBox)Find(w, "sec_box")).SelectedIndex = 1;
                Assert.True(sec.Visible);

                // No SQL Server here: Test Connection reports its error path.
                db.Text = "FileServer";
                ((Button)Find(w, "test_button")).PerformClick();
                Assert.Equal(new[] { "Unable to connect or create database! Error :- Unable to connect to database! Are your settings correct or did it fail to install?" }, b.Take());

                Assert.True(w.Next());
                Assert.Equal("FileServer", InstallerGlobals.CustomVariables.GetVariable("DBName"));
                ((ComboBox)Find(w, "recovery_box")).SelectedIndex = 2;
                Assert.True(w.Next());
                Assert.Equal("Simple", InstallerGlobals.CustomVariables.GetVariable("DBRecoveryMode"));
                Assert.Equal("HostSetupStep", StepName(w));
            });
        }

        [Fact]
        public void HostSetup_DefaultsAndRefusals()
        {
            Ui(b =>
            {
                var w = Start("ServerInstallation.dll", Temp("inst"));
                ToHostSetup(w);
                var pane = Find<HostSetupStepPane>(w);
                Assert.Equal(Environment.MachineName, pane.HostAddress);
                pane.HostAddress = "";
                Assert.False(w.Next());
                // Each fix clears one refusal and exposes the next: host address, then master
                // server, then a numeric port, then an existing seed file, giving four boxes in
                // that order.
                pane.HostAddress = "frs1";
                Assert.False(w.Next());
                pane.MasterServer = "master";
                pane.MasterServerPort = "12x";
                Assert.False(w.Next());
                pane.MasterServerPort = "1250";
                pane.SeedFile = Path.Combine(Temp("seed"), "missing.seed");
                Assert.False(w.Next());
                Assert.Equal(new[] { "Please specify a host address!", "Please specify a master server!",
                    "Please specify a valid master server port!", "Please specify a valid seed file!" }, b.Take());
                File.WriteAllText(pane.SeedFile, "seed");
                Assert.True(w.Next());
                // With every value valid, Next returns true even though the upgrade fails; the
                // failure shows only in Output and Succeeded.
                Assert.Contains("Unable to upgrade! Error :- ", w.Output);
                Assert.False(w.Succeeded);
            });
        }

        [Fact]
        public void Help_ForEachStepThatHasIt()
        {
            Ui(b =>
            {
                // Loads the package without a wizard and reads the steps straight from the plugin.
                var steps = Package("ServerInstallation.dll", Temp("inst")).GetSteps();
                string css = File.ReadAllText(Path.Combine(Repo, "ServerInstallation", "src", "HelpStyles.css"));
                foreach (var s in steps.Where(s => s.HasHelp))
                {
                    // Each help page must contain the whole stylesheet and must have no $STYLE
                    // placeholder left.
                    Assert.Contains(css, s.HTMLHelp);
                    Assert.DoesNotContain("$STYLE", s.HTMLHelp);
                }
            });
        }

        [Fact]
        public void ServerInstaller_SkipsStepsWhoseSettingsAreHeld()
        {
            Ui(b =>
            {
                var w = new WizardForm(Package("ServerInstallation.dll", Temp("inst")));
                // These are set after Package, which resets the variables, and before Show, so the
                // steps see them as held settings.
                foreach (var v in new[] { "DBServerMode=NoInstall", "DBInstance=", "DBName=FileServer", "DBRecoveryMode=Full" })
                    InstallerGlobals.CustomVariables.SetVariable(v.Split('=')[0], v.Split('=')[1]);
                w.Show();
                Find<EULAPane>(w).IsAccepted = true;
                w.Next();
                // The held settings are still checked: the empty instance stops on its step.
                Assert.False(w.Next());
                Assert.Equal(new[] { "The instance must be defined!" }, b.Take());
                Assert.Equal("DatabaseSetupStep", StepName(w));
                Find(w, "instance_box").Text = "db1";
                Assert.True(w.Next());
                Assert.Equal("HostSetupStep", StepName(w));
            });
        }

        [Fact]
        public void Install_WithSqlServer_DownloadsRunsSetupThenUpgrades()
        {
            // start.sh brings up the download stub; stop.sh runs in finally, even when the test
            // fails.
            Script("start.sh");
            try
            {
                Ui(b =>
                {
                    string inst = Temp("inst");
                    string percent = null;
                    // The download window is reported through FormSeen, and hooking its private
                    // percentage label keeps the last text shown, which must end at (100%).
                    b.FormSeen += f =>
                    {
                        if (f.Text != "Downloading SQL Server Installation Files")
                            return;
                        var label = (Label)Field(f, "label_percentage");
                        label.TextChanged += (s, e) => percent = label.Text;
                    };
                    var w = Start("ServerInstallation.dll", inst);
                    Find<EULAPane>(w).IsAccepted = true;
                    w.Next();
                    w.Next();
                    ((RadioButton)Find(w, "install_radio")).Checked = true;
                    ToHostSetup(w);
                    var pane = Find<HostSetupStepPane>(w);
                    pane.MasterServer = "master";
                    pane.SeedFile = Path.Combine(inst, "seed.seed");
                    File.WriteAllText(pane.SeedFile, "seed");
                    Assert.True(w.Next());
                    Assert.Empty(b.Take());
                    Assert.Equal("(100%)", percent);

                    // The stubbed setup writes its command line to this log; Wait polls for it for
                    // up to 30 seconds.
                    string log = Path.Combine(Path.GetTempPath(), "SQLServer2019", "setup_run.log");
                    Wait(() => File.Exists(log));
                    string run = File.ReadAllText(log);
                    Assert.Contains("/IACCEPTSQLSERVERLICENSETERMS]", run);
                    // The instance directory must be a SQLServer folder beside the installation
                    // folder, under the parent of inst.
                    Assert.Contains("INSTANCEDIR=\"" + Path.GetFullPath(Path.Combine(inst, "..", "SQLServer")) + "\"", run);
                    Assert.Contains("SQLSYSADMINACCOUNTS=\"" + Environment.UserDomainName + "\\" + Environment.UserName + "\"", run);
                    // X86 is True only on a 32-bit operating system.
                    Assert.Contains("X86=\"" + (Environment.Is64BitOperatingSystem ? "False" : "True") + "\"", run);
                    Assert.Contains("Installing SQL Server", w.Output);
                    // The install runs first, and then the upgrade after it fails and is logged as
                    // an ERROR line.
                    Assert.Contains("ERROR: Unable to upgrade! Error :- ", w.Output);
                });
            }
            finally
            {
                Script("stop.sh");
            }
        }

        [Fact]
        public void Upgrader_ShowsEveryStepAndAsksNoSeedFile()
        {
            Ui(b =>
            {
                string inst = Temp("inst");
                File.WriteAllText(Path.Combine(inst, InstallerManager.RECORD_FILE), "4.2.0.12");
                // Loads the upgrader from the zipped plugin layout, with an older recorded version
                // so the mode defaults to upgrading the installed one.
                var w = new WizardForm(Package("ServerUpgrader.dll", inst, zipped: true));
                // Stored settings are shown for revision.
                InstallerGlobals.CustomVariables.SetVariable("DBName", "Stored");
                w.Show();
                // Yes answers the upgrade question asked after host setup.
                b.Answer = DialogResult.Yes;
                Find<EULAPane>(w).IsAccepted = true;
                w.Next();
                Assert.Equal("Upgrade installed", Find<ModeSetupStepPane>(w).InstallMode);
                w.Next();
                w.Next();
                Assert.Equal("Stored", Find(w, "db_box").Text);
                w.Next();
                w.Next();
                Assert.Equal("HostSetupStep", StepName(w));
                Find<HostSetupStepPane>(w).MasterServer = "master";
                // No seed file is given, yet Next is accepted, and the upgrade question is the
                // only box.
                Assert.True(w.Next());
                Assert.Contains("server! Are you sure you wish to continue?", Assert.Single(b.Take()));
                Assert.Contains("Unable to upgrade! Error :- ", w.Output);
            });
        }
    }
}
