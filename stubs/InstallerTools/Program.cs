// Stands in for the outside programs InstallerBuilder starts from its folder. One program that acts
// as the name it is copied to: 7z.exe hands on to Debian's 7-Zip (`7z`, package p7zip-full);
// signtool.exe, iconreplacer.exe and verinfolib.exe (which sign or edit Windows executables) are
// plain stand-ins that only check the files they are given exist.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

class Program
{
    static int Main(string[] args)
    {
        string tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
        switch (tool)
        {
            case "7z":
                var p = Process.Start(new ProcessStartInfo("7z", string.Join(" ", args.Select(a => "\"" + LocalPath(a) + "\"")))
                    { UseShellExecute = false });
                p.WaitForExit();
                return p.ExitCode;
            case "signtool": // sign [options] <file>
                return Exist(tool, args.Last());
            case "iconreplacer": // <id> <file> <icon>
                return Exist(tool, args[1], args[2]);
            case "verinfolib": // -u <file> <key> <value>
                return Exist(tool, args[1]);
        }
        Console.Error.WriteLine("Unknown tool " + tool);
        return 1;
    }

    static int Exist(string tool, params string[] files)
    {
        foreach (string f in files.Where(f => !File.Exists(LocalPath(f))))
        {
            Console.Error.WriteLine(tool + ": " + f + " not found");
            return 1;
        }
        return 0;
    }

    // A Windows path as this machine's: '/' for '\', and each missing part matched without case.
    static string LocalPath(string path)
    {
        path = path.Replace('\\', '/');
        string dir = Path.GetDirectoryName(path);
        if (File.Exists(path) || Directory.Exists(path) || string.IsNullOrEmpty(dir))
            return path;
        dir = LocalPath(dir);
        string name = Path.GetFileName(path);
        string hit = Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir)
            .FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) : null;
        return hit ?? Path.Combine(dir, name);
    }
}
