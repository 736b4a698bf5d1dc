// Stands in for SQL Server's Setup.exe: installs nothing, records how it was run in
// setup_run.log beside itself (its arguments and the configuration file it was given).
using System;
using System.IO;
using System.Linq;

static class Setup
{
    static int Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup_run.log");
        using (var w = File.AppendText(log))
        {
            w.WriteLine("Arguments: " + string.Join(" ", args.Select(a => "[" + a + "]")));
            string cfg = args.FirstOrDefault(a => a.StartsWith("/ConfigurationFile=", StringComparison.OrdinalIgnoreCase));
            if (cfg != null)
            {
                string path = cfg.Substring("/ConfigurationFile=".Length).Trim('"');
                w.WriteLine("ConfigurationFile " + path + ":");
                w.WriteLine(File.Exists(path) ? File.ReadAllText(path) : "(missing)");
            }
        }
        return 0;
    }
}
