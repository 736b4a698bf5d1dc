/*
 * Builds temporary installer package folders, loads them through the host, and runs every test
 * body on one background STA thread that owns all WinForms state. While a body runs, a Boxes
 * instance polls the open forms on a timer. It answers each message box with a chosen result and
 * records its text, and it hands other newly visible forms to subscribers. Ui queues work onto
 * that thread and blocks the calling test thread until the work finishes, then rethrows any
 * failure. Test parallelization is off because all tests share that thread and the global
 * installer variables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InstallerCommon;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ServerInstallation.Tests
{
    /// <summary>Closes every MessageBox that opens while it runs and keeps its text.</summary>
    sealed class Boxes : IDisposable
    {
        /// <summary>
        /// Text of each message box in the order the boxes were closed; Take clears it.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// Result given to every message box; tests set Yes or No before a step that asks a
        /// question.
        /// </summary>
        public DialogResult Answer = DialogResult.Cancel;
        /// <summary>
        /// Forms already handled, so each box is answered and each other form is reported only
        /// once, although the timer sees it on every tick.
        /// </summary>
        readonly HashSet<Form> _done = new HashSet<Form>();
        /// <summary>
        /// A WinForms timer ticks on the thread that created it, so the handler runs on the UI
        /// thread, including inside the modal loop of a message box that is showing.
        /// </summary>
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 20 };
        public event Action<Form> FormSeen;

        public Boxes()
        {
            _timer.Tick += (s, e) =>
            {
                // The list is copied first because closing a box changes OpenForms during the
                // loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Hidden forms are skipped without being recorded, so a form is picked up on
                    // the first tick after it becomes visible.
                    if (!f.Visible || !_done.Add(f))
                        continue;
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        Seen.Add((string)Harness.Field(f, "msgbox_text"));
                        // Setting DialogResult ends the box's modal loop, so the code under test
                        // gets Answer back from MessageBox.Show.
                        f.DialogResult = Answer;
                    }
                    else
                        FormSeen?.Invoke(f);
                }
            };
            _timer.Start();
        }

        /// <summary>The texts seen since the last call.</summary>
        public string[] Take()
        {
            var r = Seen.ToArray();
            Seen.Clear();
            return r;
        }

        /// <summary>
        /// After this, boxes that open are no longer answered.
        /// </summary>
        public void Dispose() { _timer.Dispose(); }
    }

    static class Harness
    {
        public static string Bin(string f) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f); }

        public static string Temp(string name)
        {
            // The GUID suffix gives every call its own folder, so tests never see each other's
            // files.
            string d = Path.Combine(Path.GetTempPath(), "si_tests", name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>A package folder as InstallerBuilder lays it out, loaded by the host.</summary>
        public static InstallerPlugin Package(string assembly, string installation, bool zipped = false)
        {
            string pkg = Temp("pkg");
            File.Copy(Bin("eula.rtf"), Path.Combine(pkg, "eula.rtf"));
            File.WriteAllText(Path.Combine(pkg, "config.xml"),
                "<InstallerConfig><ApplicationName>Test Setup</ApplicationName><InstallationPath>" + installation +
                "</InstallationPath><Version>4.3.0.9</Version><OtherVersion>Check</OtherVersion><InstallerAssembly>" +
                assembly + "</InstallerAssembly><Components /></InstallerConfig>");
            // Distinct stops ServerInstallation.dll from being copied twice when it is itself the
            // installer assembly.
            var dlls = new[] { assembly, "ServerInstallation.dll" }.Distinct();
            if (zipped)
            {
                Directory.CreateDirectory(Path.Combine(pkg, "InstallerPlugin"));
                using (var z = ZipFile.Open(Path.Combine(pkg, "InstallerPlugin", "INSTALLER.zip"), ZipArchiveMode.Create))
                    foreach (var d in dlls)
                        z.CreateEntryFromFile(Bin(d), d);
            }
            else
                foreach (var d in dlls)
                    File.Copy(Bin(d), Path.Combine(pkg, d));
            // Resets the global variables before the load, so values from an earlier test do not
            // leak into this package.
            InstallerGlobals.CustomVariables = new VariableCollection();
            return Host.Load(pkg);
        }

        // One UI thread for every test: Mono's WinForms sync context stays on the first one.
        static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        static Harness()
        {
            // Runs the queued actions one at a time on a background thread, so a stuck body does
            // not keep the process alive.
            var t = new Thread(() => { foreach (var a in _work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Runs a test body on the UI thread, with a MessageBox closer.</summary>
        public static void Ui(Action<Boxes> body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            _work.Add(() =>
            {
                try { using (var b = new Boxes()) body(b); }
                catch (Exception e) { error = e; }
                // Runs even after a failure, so the next test starts with no forms open.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    f.Dispose();
                done.Set();
            });
            // On a timeout the worker is still running the stuck action, so later tests queue
            // behind it.
            if (!done.Wait(TimeSpan.FromSeconds(90)))
                throw new TimeoutException("UI test did not finish");
            if (error != null)
                throw new Exception("UI test failed", error);
        }

        public static T Find<T>(Control root) where T : Control
        {
            // Depth-first: returns root if it is a T, otherwise the first match among the children
            // in order, or null.
            return root as T ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
        }

        public static Control Find(Control root, string name)
        {
            // Searches all descendants by control Name and throws if none matches.
            return root.Controls.Find(name, true).First();
        }

        public static void Wait(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            // Gives up silently after 30 seconds; DoEvents keeps the timers, including the Boxes
            // one, running while it waits.
            while (!done() && sw.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static string Repo { get { return Path.GetFullPath(Bin("../../../../..")); } }

        public static void Script(string name)
        {
            // Runs a script from stubs/DownloadHost under the repository root; a non-zero exit
            // code throws.
            var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(Repo, "stubs", "DownloadHost", name)) { UseShellExecute = false });
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new Exception(name + " failed");
        }
    }
}
