// Stands in for the installer host program: loads the plug-in a package's config.xml names
// and walks its steps in one window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace InstallerCommon
{
    public static class Host
    {
        /// <summary>Usage: InstallerCommon.exe package_folder [Name=Value ...]</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Syntax: InstallerCommon [package folder] [Name=Value ...]");
                return -1;
            }
            var plugin = Load(args[0]);
            // The settings a finished install stored come first, so arguments given now win.
            string stored = Path.Combine(InstallerGlobals.InstallationLocation, InstallerManager.SETTINGS_FILE);
            var settings = (File.Exists(stored) ? File.ReadAllLines(stored) : new string[0]).Concat(args.Skip(1));
            foreach (string a in settings.Where(a => a.Contains("=")))
                InstallerGlobals.CustomVariables.SetVariable(a.Substring(0, a.IndexOf('=')), a.Substring(a.IndexOf('=') + 1));
            Application.EnableVisualStyles();
            var form = new WizardForm(plugin);
            Application.Run(form);
            return form.Succeeded ? 0 : 1;
        }

        /// <summary>Reads config.xml, sets the globals and creates the plug-in's installer class.</summary>
        public static InstallerPlugin Load(string package_folder)
        {
            string pkg = Path.GetFullPath(package_folder);
            var cfg = XDocument.Load(Path.Combine(pkg, "config.xml")).Root;
            InstallerGlobals.PackagePath = pkg;
            InstallerGlobals.InstallerName = (string)cfg.Element("ApplicationName");
            InstallerGlobals.InstallationLocation = Environment.ExpandEnvironmentVariables((string)cfg.Element("InstallationPath"));
            InstallerGlobals.Version = (string)cfg.Element("Version");
            InstallerGlobals.CustomVariables.SetVariable("ServiceAccount", Environment.UserDomainName + "\\" + Environment.UserName);

            // The plug-in comes packed as INSTALLER.zip (in InstallerPlugin or at the top); a loose copy also does.
            string name = (string)cfg.Element("InstallerAssembly");
            string plugin_dir = Path.Combine(pkg, "InstallerPlugin");
            string zip = Path.Combine(plugin_dir, "INSTALLER.zip");
            // An unpacked installer archive holds it at its top level.
            if (!File.Exists(zip))
                zip = Path.Combine(pkg, "INSTALLER.zip");
            if (File.Exists(zip) && new FileInfo(zip).Length > 0)
            {
                plugin_dir = Path.Combine(Path.GetTempPath(), "installer_plugin_" + Guid.NewGuid());
                ZipFile.ExtractToDirectory(zip, plugin_dir);
            }
            string path = new[] { plugin_dir, pkg }.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
            if (path == null)
                throw new FileNotFoundException("Installer assembly not found", name);
            string dir = Path.GetDirectoryName(path);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var an = new AssemblyName(e.Name);
                if (an.Name == typeof(Host).Assembly.GetName().Name)
                    return typeof(Host).Assembly;
                string f = Path.Combine(dir, an.Name + ".dll");
                return File.Exists(f) ? Assembly.LoadFrom(f) : null;
            };
            Type t = Assembly.LoadFrom(path).GetTypes()
                .First(x => !x.IsAbstract && x.IsPublic && typeof(InstallerPlugin).IsAssignableFrom(x));
            return (InstallerPlugin)Activator.CreateInstance(t);
        }
    }

    /// <summary>The wizard window: title, description, the step's controls, Help/Next.</summary>
    public class WizardForm : Form
    {
        class Page { public List<Control> controls = new List<Control>(); public string title, description; }

        readonly InstallerPlugin _plugin;
        readonly List<InstallerStep> _steps;
        readonly Dictionary<InstallerStep, Page> _pages = new Dictionary<InstallerStep, Page>();
        int _index = -1;
        bool _done;
        readonly Label _title = new Label { Dock = DockStyle.Top, Height = 24, Font = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold) };
        readonly Label _description = new Label { Dock = DockStyle.Top, Height = 36 };
        readonly Panel _content = new Panel { Dock = DockStyle.Fill };
        readonly Button _help = new Button { Text = "Help" }, _next = new Button { Text = "Next >" };
        readonly TextBox _output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public WizardForm(InstallerPlugin plugin)
        {
            _plugin = plugin;
            _steps = plugin.GetSteps();
            Text = InstallerGlobals.InstallerName;
            ClientSize = new Size(560, 460);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { _next, _help });
            Controls.AddRange(new Control[] { _content, buttons, _description, _title });
            _next.Click += (s, e) => { if (_done) Close(); else Next(); };
            _help.Click += (s, e) => ShowHelp();
            Load += (s, e) => Next();
        }

        public InstallerStep CurrentStep { get { return _index >= 0 && _index < _steps.Count ? _steps[_index] : null; } }
        public string Output { get { return _output.Text; } }
        public bool Succeeded { get; private set; }

        /// <summary>Commits the current step, then moves to the next step ShouldShow lets through;
        /// steps it holds back are committed on the way. After the last step the install runs.</summary>
        public bool Next()
        {
            if (CurrentStep != null && !CurrentStep.Commit())
                return false;
            for (int i = _index + 1; i < _steps.Count; i++)
            {
                ShowStep(i);
                if (_plugin.ShouldShow(_steps[i]))
                    return true;
                if (!_steps[i].Commit())
                    return false;
            }
            RunInstall();
            return true;
        }

        void ShowStep(int i)
        {
            var step = _steps[i];
            Page page;
            if (!_pages.TryGetValue(step, out page))
            {
                page = new Page();
                step.BuildGUI(ref page.controls, out page.title, out page.description);
                step.Prefill();
                _pages[step] = page;
            }
            _index = i;
            _title.Text = page.title;
            _description.Text = page.description;
            _content.Controls.Clear();
            _content.Controls.AddRange(page.controls.ToArray());
            _help.Visible = step.HasHelp;
        }

        void ShowHelp()
        {
            // The help page's text; no HTML renderer is at hand.
            string text = Regex.Replace(CurrentStep.HTMLHelp, "</dt>", ": ");
            text = Regex.Replace(text, "</(h1|dd|p|li)>", "\r\n");
            text = Regex.Replace(text, "<style.*?</style>|<[^>]+>|^\n", "", RegexOptions.Singleline | RegexOptions.Multiline);
            using (var f = new Form { Text = "Help", ClientSize = new Size(420, 300) })
            {
                f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = System.Net.WebUtility.HtmlDecode(text.Trim()) });
                f.ShowDialog(this);
            }
        }

        void Log(string line, bool is_error)
        {
            Console.WriteLine((is_error ? "ERROR: " : "") + line);
            _output.AppendText((is_error ? "ERROR: " : "") + line + Environment.NewLine);
        }

        void RunInstall()
        {
            _index = _steps.Count;
            _title.Text = "Installing";
            _description.Text = "";
            _content.Controls.Clear();
            _content.Controls.Add(_output);
            _next.Enabled = _help.Visible = false;
            Succeeded = _plugin.Install(Log);
            if (Succeeded)
                InstallerManager.Instance.WriteRecord();
            Log(Succeeded ? "Installation finished." : "Installation failed.", !Succeeded);
            _done = true;
            _next.Text = "Finish";
            _next.Enabled = true;
        }
    }
}
