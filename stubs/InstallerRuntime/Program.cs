// Plain stand-in for the installer runtime's binaries that InstallerBuilder packs: installer.exe,
// uninstaller.exe and the self-extractor stub 7zsd.sfx. It only has to exist and run.
class Program
{
    static void Main()
    {
        System.Console.WriteLine("Installer runtime stand-in: nothing is installed.");
    }
}
