// Plain stand-in for the installer runtime's binaries that InstallerBuilder packs: installer.exe,
// uninstaller.exe and the self-extractor stub 7zsd.sfx. Run as a built installer (this stub, then
// the config text, then the 7z archive), it prints the self-extractor config that follows it.
using System;
using System.IO;
using System.Reflection;
using System.Text;

class Program
{
    static int Main()
    {
        string self = File.ReadAllText(Assembly.GetEntryAssembly().Location, Encoding.GetEncoding(28591));
        int start = self.LastIndexOf(";!@Install@!UTF-8!", StringComparison.Ordinal);
        int end = self.LastIndexOf(";!@InstallEnd@!", StringComparison.Ordinal);
        if (start < 0 || end < start)
        {
            Console.WriteLine("Installer runtime stand-in: no self-extractor config attached.");
            return 1;
        }
        Console.WriteLine(self.Substring(start, end - start).TrimEnd());
        return 0;
    }
}
