/*
 * Builds installers from a small project XML with InstallerBuilder.exe and checks the
 * self-extracting result byte by byte. Each test gets a unique work folder, created with a tmp
 * subfolder in the constructor and deleted recursively in Dispose. Project writes the project file
 * and its side files there, and Build runs the builder under Mono with TMPDIR pointed at tmp.
 * Unpack splits the output into the stub, the config text and the archive, then extracts the
 * archive with the 7z command. Entries lists the archive's paths, sorted, so tests can compare
 * them exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// Runs InstallerBuilder.exe as a process under Mono, as its user does, and checks its output with 7-Zip.
public class InstallerBuilderTests : IDisposable
{
    /// <summary>
    /// TrimEnd removes every trailing slash before one is added back, so Bin always ends in exactly
    /// one slash and can be joined to file names directly.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
    readonly string work = Path.Combine(Path.GetTempPath(), "ibtest-" + Guid.NewGuid());
    readonly string tmp;

    public InstallerBuilderTests()
    {
        tmp = Directory.CreateDirectory(Path.Combine(work, "tmp")).FullName;
    }

    public void Dispose() { Directory.Delete(work, true); }

    static (int code, string output) Run(string file, string args, string tmp = null)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
        // MONO_IOMAP=all lets Mono resolve the project's backslash paths and case differences on a
        // Unix file system.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (tmp != null) info.EnvironmentVariables["TMPDIR"] = tmp; // where the builder makes its temporary folders
        using (var p = Process.Start(info))
        {
            // Output is read to its end before waiting, so a child that fills the pipe cannot
            // block the test.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    (int code, string output) Build(params string[] args) =>
        Run("mono", "\"" + Bin + "InstallerBuilder.exe\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")), tmp);

    string Write(string path, string text)
    {
        path = Path.Combine(work, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    string Project(string components)
    {
        File.Copy(Bin + "InstallerBuilder.exe", Path.Combine(work, "InstallerBuilder.exe")); // the VersionFromFile
        Write("app.ico", "icon");
        // The &amp; must decode to 'Pub & Co' in config.xml. Components is the only part that
        // differs between tests, and one test removes that element entirely.
        return Write("project.xml", @"<Project>
  <Publisher>Pub &amp; Co</Publisher><Product>Demo</Product><ApplicationName>Demo App</ApplicationName>
  <InstallationPath>C:\Demo</InstallationPath><URL>http://localhost/</URL><Platform>x64</Platform>
  <VersionFromFile>InstallerBuilder.exe</VersionFromFile><OtherVersion>AutoRemove</OtherVersion>
  <InstallerAssembly>Plugin.dll</InstallerAssembly><InstallPluginDirectory>plugin</InstallPluginDirectory>
  <LogFile>build.log</LogFile><IconFile>app.ico</IconFile><OutputFile>Setup.exe</OutputFile>
  <Components>" + components + "</Components></Project>");
    }

    // The 7z archive that follows the stub and the config text in a built self-extractor, extracted.
    string Unpack(string sfx, string config, string dir)
    {
        byte[] all = File.ReadAllBytes(sfx), stub = File.ReadAllBytes(Bin + "Template/Common/7zsd.sfx");
        // The output must begin with exactly the stub's bytes; Assert.Equal compares the two
        // sequences element by element.
        Assert.Equal(stub, all.Take(stub.Length));
        // config.Length counts characters, which equals the UTF-8 byte count only while the
        // template and product name are ASCII.
        Assert.Equal(config, System.Text.Encoding.UTF8.GetString(all, stub.Length, config.Length));
        // Everything after the stub and the config is written as a standalone archive beside the
        // target folder, for example work/setup.7z for work/setup.
        File.WriteAllBytes(dir + ".7z", all.Skip(stub.Length + config.Length).ToArray());
        // -bso0 silences 7-Zip's normal output; only the exit code is checked.
        Assert.Equal(0, Run("7z", "x -bso0 -o\"" + dir + "\" \"" + dir + ".7z\"").code);
        return dir;
    }

    // Entry names as 7-Zip lists them.
    static string[] Entries(string archive) => Run("7z", "l -slt \"" + archive + "\"").output.Split('\n')
        .Where(l => l.StartsWith("Path = ")).Skip(1).Select(l => l.Substring(7)).OrderBy(l => l).ToArray();

    [Fact]
    public void BuildsInstallerFromProject()
    {
        Write("bin/x64/app.dll", "app");
        Write("bin/x64/sub/lib.dll", "lib");
        Write("bin/x86/wrong.dll", "x86");
        Write("lib64/native.so", "native");
        Write("docs/guide.txt", "guide");
        Write("plugin/Plugin.dll", "plugin");
        Write("notes.md", "notes");
        // $Platform is expected to become x64, so bin/x86/wrong.dll must stay out, and
        // $Platform3264 is expected to become 64, which picks lib64. The nested Docs component has
        // On=false but is still packed.
        string project = Project(@"<Component Name=""Main"" DisplayName=""Main files"" Required=""true"">
      <Sources><Source Path=""bin\$Platform\*.dll"" /><Source Path=""lib$Platform3264\*"" /><Source Path=""notes.md"" /></Sources>
      <Shortcuts><Shortcut Name=""Demo"" Target=""app.dll"" Path=""Desktop"" /></Shortcuts>
      <Components><Component Name=""Docs"" On=""false""><Sources><Source Path=""docs\*.txt"" /></Sources></Component></Components>
    </Component>");

        // The second argument, 0, runs the builder non-interactively.
        var (code, output) = Build(project, "0");

        Assert.Equal(0, code);
        Assert.Contains("Installer created!", output);
        // The builder must remove every temporary folder it made under TMPDIR, even on success.
        Assert.Empty(Directory.GetFileSystemEntries(tmp));
        Assert.Contains("Installer created!", File.ReadAllText(Path.Combine(work, "build.log")));
        // The expected config text is the template with $Product replaced by the project's
        // Product, here Demo.
        string setup = Unpack(Path.Combine(work, "Setup.exe"), File.ReadAllText(Bin + "installer_Config_Template.txt").Replace("$Product", "Demo"), Path.Combine(work, "setup"));
        foreach (string f in new[] { "installer.exe", "uninstaller.exe", "config.xml", "FILE_ARCHIVE.zip", "INSTALLER.zip" })
            Assert.True(File.Exists(Path.Combine(setup, f)), f);

        // Each component's files sit under a folder named after the component. A file found below
        // a wildcard root keeps its relative subfolder, as sub/lib.dll does.
        Assert.Equal(new[] { "Docs/guide.txt", "Main/app.dll", "Main/native.so", "Main/notes.md", "Main/sub/lib.dll" }, Entries(setup + "/FILE_ARCHIVE.zip"));
        // INSTALLER.zip holds only the InstallerAssembly taken from InstallPluginDirectory.
        Assert.Equal(new[] { "Plugin.dll" }, Entries(setup + "/INSTALLER.zip"));

        var config = XElement.Load(Path.Combine(setup, "config.xml"));
        Assert.Equal("Demo App", (string)config.Element("ApplicationName"));
        Assert.Equal("Pub & Co", (string)config.Element("Publisher"));
        // Version is the product version of the copied VersionFromFile, which is this same
        // executable.
        Assert.Equal(FileVersionInfo.GetVersionInfo(Bin + "InstallerBuilder.exe").ProductVersion, (string)config.Element("Version"));
        Assert.Equal("AutoRemove", (string)config.Element("OtherVersion"));
        Assert.Equal("Plugin.dll", (string)config.Element("InstallerAssembly"));
        var main = config.Element("Components").Element("Component");
        Assert.Equal("Main", (string)main.Attribute("Name"));
        Assert.Equal("Demo", (string)main.Element("Shortcuts").Element("Shortcut").Attribute("Name"));
        Assert.Equal("false", (string)main.Element("Components").Element("Component").Attribute("On"));

        // The uninstaller inside is itself a self-extractor holding the uninstaller stub and config.xml.
        string uninstall = Unpack(Path.Combine(setup, "uninstaller.exe"), File.ReadAllText(Bin + "Uninstaller_Config_Template.txt").Replace("$Product", "Demo"), Path.Combine(work, "uninstall"));
        Assert.True(File.Exists(Path.Combine(uninstall, "uninstaller.exe")));
        Assert.True(File.Exists(Path.Combine(uninstall, "config.xml")));
    }

    [Fact]
    public void MissingSourceFolderStopsTheBuild()
    {
        string project = Project(@"<Component Name=""Main""><Sources><Source Path=""missing\*.dll"" /></Sources></Component>");

        var (code, output) = Build(project, "0");

        Assert.Equal(1, code);
        Assert.Contains("ERROR! missing not found!", output);
        Assert.Contains("ERROR! missing not found!", File.ReadAllText(Path.Combine(work, "build.log")));
        Assert.False(File.Exists(Path.Combine(work, "Setup.exe")));
        // A failed build must clean up its temporary folders as well.
        Assert.Empty(Directory.GetFileSystemEntries(tmp));
    }

    [Fact]
    public void ProjectWithoutComponentsBuilds()
    {
        string project = Project("");
        // Removing the empty Components element checks that a project with no such element at all
        // still builds.
        File.WriteAllText(project, File.ReadAllText(project).Replace("<Components></Components>", ""));

        var (code, output) = Build(project, "0");

        Assert.Equal(0, code);
        Assert.Contains("Installer created!", output);
    }

    [Fact]
    public void WrongArgumentCountShowsSyntax()
    {
        // Both zero and three arguments are wrong; only exactly two are accepted.
        foreach (var args in new[] { new string[0], new[] { "a.xml", "0", "extra" } })
        {
            var (code, output) = Build(args);
            Assert.Equal(255, code); // exit code -1 as the process sees it
            Assert.Contains("Syntax: InstallerBuilder [projectfile] [Interactive(0/1)]", output);
        }
    }
}
