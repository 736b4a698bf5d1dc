/*
 * Builds a Windows installer from an XML project file named on the command line. Main reads the
 * first Project element into a ProjectInfo and copies the platform's installer and uninstaller
 * stubs from the Template folder beside this executable into a temporary setup folder. It stamps
 * those stubs with an icon and version strings through helper executables, signs them, writes
 * config.xml from the component tree, and zips every component's source files into
 * FILE_ARCHIVE.zip. It then joins the 7zsd.sfx stub, a config text and a 7z archive into a
 * self-extracting uninstaller.exe, and repeats the same assembly for installer.exe, which carries
 * that uninstaller inside it, before copying the result to OutputFile. Every message goes through
 * Log, whose buffer is written to LogFile at the end, and the finally block removes both temporary
 * folders whether or not the build succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ionic.Zip;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;

namespace InstallerBuilder
{
    class Program
    {
        /// <summary>
        /// Parsed from the project's Platform element with Enum.Parse, so "x86" and "x64" are
        /// accepted, as are the numeric forms "32" and "64". It picks the stub folders and the
        /// values that ResolveVariables substitutes.
        /// </summary>
        private enum BuildPlatform { x86 = 32, x64 = 64 };
        /// <summary>
        /// Read from the optional OtherVersion element and defaulting to None when it is absent;
        /// WriteConfigFile writes the member name, e.g. "AutoRemove", into config.xml.
        /// </summary>
        private enum PreviousVersionHandling { None = 0, AutoRemove = 1, Check = 2};

        /// <summary>
        /// Settings taken from the first Project element in Main. Optional text elements such as
        /// LogFile, InstallerAssembly and PluginDirectory become "" when absent, while
        /// InstallPluginDirectory and UninstallPluginDirectory stay null so that Main can fall back
        /// to PluginDirectory.
        /// </summary>
        private class ProjectInfo
        {

            public string Publisher { get; set; }

            public string Product { get; set; }

            /// <summary>
            /// Holds either the Version element's text or, when a VersionFromFile element exists,
            /// the product version read from that file, which then takes precedence over Version.
            /// </summary>
            public string Version { get; set; }

            public string PluginDirectory { get; set; }

            public string InstallerAssembly { get; set; }

            public string LogFile { get; set; }

            public string OutputFile { get; set; }

            public string IconFile { get; set; }

            public BuildPlatform Platform { get; set; }

            public string ApplicationName { get; set; }

            public string URL { get; set; }

            public string InstallationPath { get; set; }

            /// <summary>
            /// Either the deferred query from SelectComponents or null when the project has no
            /// Components element. Each enumeration, once for config.xml and once for the archive,
            /// rebuilds fresh Component objects from the XML.
            /// </summary>
            public IEnumerable<Component> Components { get; set; }

            public PreviousVersionHandling OtherVersion { get; set; }

            public string InstallPluginDirectory { get; set; }

            public string UninstallPluginDirectory { get; set; }

            /// <summary>
            /// Inserted verbatim between "sign" and the file path on every signtool call; it is
            /// null when absent, which leaves just "sign" and the path.
            /// </summary>
            public string SignToolArgs { get; set; }
        }

        /// <summary>
        /// One node of the component tree, read from a Component element and written back into
        /// config.xml. The flag fields keep the raw attribute text and are copied through
        /// unchanged; null means the attribute was absent, and it is then omitted on output.
        /// </summary>
        public class Component
        {
            public string name;
            public string display_name;
            public string visible;
            public string is_on;
            public string required;
            /// <summary>
            /// These initializers only apply to objects built elsewhere. SelectComponents sets
            /// sources to null when there is no Sources element and components to null when there
            /// is no Components element, so code that uses them checks for null.
            /// </summary>
            public IEnumerable<string> sources = new List<string>();
            public IEnumerable<Component> components = new List<Component>();
            /// <summary>
            /// SelectComponents sets this to null when the Destination attribute is absent, so the
            /// "" default does not survive parsing.
            /// </summary>
            public string destination = "";
            public IEnumerable<Shortcut> shortcuts = new List<Shortcut>();
        }

        /// <summary>
        /// A shortcut read from a Shortcut element and passed to config.xml attribute by attribute.
        /// </summary>
        public class Shortcut
        {
            public string name;
            public string target;
            public string path;
            /// <summary>
            /// This is "" when the attribute is absent, and WriteComponent leaves out empty or
            /// whitespace values.
            /// </summary>
            public string working_directory;
        }

        /// <summary>
        /// Returns the Path attribute of every Source element anywhere below the given element,
        /// because it uses Descendants rather than direct children. It returns null when there is
        /// no Sources element, and a Source without a Path yields a null entry.
        /// </summary>
        private static IEnumerable<string> SelectSources(XElement elem)
        {
            if (elem == null) return null;
            return (from source in elem.Descendants("Source") select (string)source.Attribute("Path"));
        }

        /// <summary>
        /// Unlike SelectSources, this reads only direct Shortcut children, and a missing Shortcuts
        /// element gives an empty list rather than null.
        /// </summary>
        private static IEnumerable<Shortcut> SelectShortcuts(XElement elem)
        {
            if (elem == null) return new List<Shortcut>();
            return (from scut in elem.Elements("Shortcut")
                    select new Shortcut()
                    {
                        name = (string)scut.Attribute("Name"),
                        target = (string)scut.Attribute("Target"),
                        path = (string)scut.Attribute("Path"),
                        working_directory = scut.Attribute("WorkingDirectory") != null ? (string)scut.Attribute("WorkingDirectory") : ""
                    });
        }

        /// <summary>
        /// Maps the direct Component children into Component objects and recurses into each one's
        /// own Components element. The result is a deferred query, so the attributes are read again
        /// each time it is enumerated.
        /// </summary>
        private static IEnumerable<Component> SelectComponents(XElement elem)
        {
            if (elem == null) return new List<Component>();
            return (from comp in elem.Elements("Component")
                    select new Component()
                    {
                        display_name = comp.Attribute("DisplayName") != null ? (string)comp.Attribute("DisplayName") : null,
                        name = (string)comp.Attribute("Name"),
                        sources = SelectSources(comp.Element("Sources")),
                        components = comp.Element("Components") != null ? SelectComponents(comp.Element("Components")) : null,
                        is_on = comp.Attribute("On") != null ? (string)comp.Attribute("On") : null,
                        visible = comp.Attribute("Visible") != null ? (string)comp.Attribute("Visible") : null,
                        required = comp.Attribute("Required") != null ? (string)comp.Attribute("Required") : null,
                        destination = comp.Attribute("Destination") != null ? (string)comp.Attribute("Destination") : null,
                        shortcuts = SelectShortcuts(comp.Element("Shortcuts"))
                    });
        }

        /// <summary>
        /// Keeps every Log line so that Main's finally block can write the whole run, including any
        /// error message, to LogFile.
        /// </summary>
        static StringBuilder log_data = new StringBuilder();
        static void Log(string data)
        {
            log_data.AppendLine(data);
            Console.WriteLine(data);
        }

        /// <summary>
        /// Appends a child element holding data as text. It creates the element through the owning
        /// document because an XmlNode cannot create nodes itself.
        /// </summary>
        private static void CreateDataNode(string node_name, string data, XmlNode elem)
        {
            XmlElement node = elem.OwnerDocument.CreateElement(node_name);
            node.InnerText = data;
            elem.AppendChild(node);
        }

        /// <summary>
        /// Writes one Component element under parent and recurses for sub-components, mirroring the
        /// layout that SelectComponents reads. DisplayName is skipped when it is blank, while the
        /// other optional attributes are written whenever they are non-null, even when they are
        /// empty.
        /// </summary>
        private static void WriteComponent(Component c, XmlNode parent)
        {
            XmlElement new_comp = parent.OwnerDocument.CreateElement("Component");
            parent.AppendChild(new_comp);
            new_comp.SetAttribute("Name", c.name);
            if (!string.IsNullOrWhiteSpace(c.display_name))
                new_comp.SetAttribute("DisplayName", c.display_name);
            if (c.visible != null)
                new_comp.SetAttribute("Visible", c.visible);
            if (c.is_on != null)
                new_comp.SetAttribute("On", c.is_on);
            if (c.required != null)
                new_comp.SetAttribute("Required", c.required);
            if (c.destination != null)
                new_comp.SetAttribute("Destination", c.destination);

            // write shortcuts
            if (c.shortcuts != null && c.shortcuts.Count() > 0)
            {
                // A Shortcuts element is written only when there is at least one shortcut, so an
                // empty Shortcuts element in the project does not appear in config.xml.
                XmlElement sc_collection = parent.OwnerDocument.CreateElement("Shortcuts");
                new_comp.AppendChild(sc_collection);
                foreach (Shortcut scut in c.shortcuts)
                {
                    
                    XmlElement node = parent.OwnerDocument.CreateElement("Shortcut");
                    node.SetAttribute("Name", scut.name);
                    node.SetAttribute("Target", scut.target);
                    node.SetAttribute("Path", scut.path);
                    if (!string.IsNullOrWhiteSpace(scut.working_directory))
                        node.SetAttribute("WorkingDirectory", scut.working_directory);
                    sc_collection.AppendChild(node);
                }
            }

            //write sub-components
            if (c.components != null)
            {
                // A Components element is written whenever the list is non-null, even when it is
                // empty.
                XmlElement comp_collection = parent.OwnerDocument.CreateElement("Components");
                new_comp.AppendChild(comp_collection);
                foreach (Component comp in c.components)
                {
                    WriteComponent(comp, comp_collection);
                }
            }
        }

        /// <summary>
        /// Builds config.xml under an InstallerConfig root, with the fixed data nodes first and the
        /// whole component tree after them. Main calls it before any packaging because the same
        /// file goes into both self-extracting archives. It returns the path it was given.
        /// </summary>
        private static string WriteConfigFile(ProjectInfo data, string config_file)
        {
            XmlDocument new_doc = new XmlDocument();
            XmlNode root = new_doc.CreateElement("InstallerConfig");
            new_doc.AppendChild(root);

            CreateDataNode("ApplicationName", data.ApplicationName, root);
            CreateDataNode("InstallationPath", data.InstallationPath, root);
            
            CreateDataNode("Publisher", data.Publisher, root);
            CreateDataNode("Version", data.Version, root);
            CreateDataNode("URL", data.URL, root);

            CreateDataNode("OtherVersion", data.OtherVersion.ToString(), root);

            // InstallerAssembly is "" when the project lacks it, and in that case no node is
            // written.
            if (data.InstallerAssembly != "")
                CreateDataNode("InstallerAssembly", data.InstallerAssembly, root);

            XmlElement comps_collection = new_doc.CreateElement("Components");
            root.AppendChild(comps_collection);
            // The Components element is always present, and it stays empty when the project
            // defines no components.
            if(data.Components != null)
                foreach (Component c in data.Components)
                {
                    WriteComponent(c, comps_collection);
                }
            new_doc.Save(config_file);
            return config_file;
        }

        /// <summary>
        /// Retrieves a file's product version using the FileVersionInfo class
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string GetVersionFromFile(string file)
        {
            // A relative path resolves against the project file's folder, because Main sets the
            // current directory before the query that calls this method runs.
            var assembly_info = FileVersionInfo.GetVersionInfo(file);
            if (assembly_info == null)
                throw new Exception("No version info in file " + file);
            return assembly_info.ProductVersion;
        }

        /// <summary>
        /// True unless the second argument is exactly "0"; it only decides whether a failed build
        /// waits for a key press.
        /// </summary>
        static bool _interactive = false;
        static void Main(string[] args)
        {
            // Expects the project file plus an optional interactive flag; any other argument count
            // prints the syntax and exits with -1.
            if(args.Length < 1 || args.Length > 2)
            {
                Console.WriteLine("Syntax: InstallerBuilder [projectfile] [Interactive(0/1)]");
                Environment.Exit(-1);
            }

            string projectfile = Path.GetFullPath(args[0]);
            _interactive = true;
            if (args.Length > 1 && args[1] == "0")
                _interactive = false;
            // From here on, relative paths in the project (sources, icon, plugin folders,
            // OutputFile and LogFile) resolve against the project file's folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(projectfile));

            // read project file
            var data = (from elem in XDocument.Load(projectfile).Descendants("Project")
                        select new ProjectInfo()
                            {
                                // Only the first Project element is used, and First throws if
                                // there is none. Platform is required: a missing element makes
                                // Enum.Parse throw here, before the try block, so no temporary
                                // folder has been created yet.
                                Publisher = (string)elem.Element("Publisher"),
                                Product = (string)elem.Element("Product"),
                                Version =  elem.Element("VersionFromFile") == null ? (string)elem.Element("Version") : GetVersionFromFile((string)elem.Element("VersionFromFile")),
                                ApplicationName = (string)elem.Element("ApplicationName"),
                                InstallationPath = (string)elem.Element("InstallationPath"),
                                URL = (string)elem.Element("URL"),
                                InstallerAssembly = elem.Element("InstallerAssembly") != null ? (string)elem.Element("InstallerAssembly") : "",
                                Platform = (BuildPlatform)Enum.Parse(typeof(BuildPlatform), (string)elem.Element("Platform")),
                                PluginDirectory = elem.Element("PluginDirectory") != null ? (string)elem.Element("PluginDirectory") : "",
                                InstallPluginDirectory = elem.Element("InstallPluginDirectory") != null ? (string)elem.Element("InstallPluginDirectory") : null,
                                UninstallPluginDirectory = elem.Element("UninstallPluginDirectory") != null ? (string)elem.Element("UninstallPluginDirectory") : null,
                                LogFile = elem.Element("LogFile") != null ? (string)elem.Element("LogFile") : "",
                                IconFile = (string)elem.Element("IconFile"),
                                OutputFile = (string)elem.Element("OutputFile"),
                                Components = elem.Element("Components") != null ? SelectComponents(elem.Element("Components")) : null,
                                OtherVersion = elem.Element("OtherVersion") != null ? (PreviousVersionHandling)Enum.Parse(typeof(PreviousVersionHandling), (string)elem.Element("OtherVersion")) : PreviousVersionHandling.None,
                                SignToolArgs = elem.Element("SignToolArgs")?.Value
                            }).First();

            // create temp directory to store installer
            string installer_dir = (new DirectoryInfo(Path.GetTempPath() + "\\" + Guid.NewGuid().ToString())).FullName;
            // Two GUID-named folders under the temp path. installer_dir receives the stubs and the
            // final executables, and archive_dir receives the per-component folders from
            // PrepareComponent; finally deletes both.
            string archive_dir = (new DirectoryInfo(Path.GetTempPath() + "\\" + Guid.NewGuid().ToString())).FullName;
            string sfx_config_file = "";

            // The stubs and shared files come from a Template folder beside this executable, not
            // beside the project.
            string template_dir = AppDomain.CurrentDomain.BaseDirectory + "\\Template";

            try
            {
                
                Directory.CreateDirectory(installer_dir);
                string setup_dir = installer_dir + "\\setup";
                Directory.CreateDirectory(setup_dir);
                
                Directory.CreateDirectory(archive_dir);

                // find installer and uninstaller stubs
                Log("Copying over installer stubs..");
                // Platform chooses the stub subfolders; for example, x64 copies
                // Template\Installer\x64 and Template\Uninstaller\x64. All three copies land in
                // one folder with overwrite on, so a same-named file from a later copy replaces an
                // earlier one, and Common is copied last.
                string platform = data.Platform == BuildPlatform.x86 ? "x86" : "x64";
                RecursiveCopy(template_dir + "\\Installer\\" + platform, setup_dir);
                RecursiveCopy(template_dir + "\\Uninstaller\\" + platform, setup_dir);
                RecursiveCopy(template_dir + "\\Common", setup_dir);

                // IconFile comes from an optional element: absent (null) or empty, no icon is set.
                if (!string.IsNullOrEmpty(data.IconFile))
                {
                    // The numeric resource id is passed to iconreplacer.exe as given, and both
                    // stubs receive the same icon.
                    UpdateIcon(32512, setup_dir + "\\installer.exe", data.IconFile);
                    UpdateIcon(32512, setup_dir + "\\uninstaller.exe", data.IconFile);
                }

                // These strings are written by verinfolib.exe into installer.exe's version
                // resource. Publisher, Product and Version come straight from the project, and
                // PrivateBuild is the build time.
                Dictionary<string, string> version_info = new Dictionary<string, string>()
                {
                    {"CompanyName",  data.Publisher},
                    {"FileDescription", "Installer for " + data.Product},
                    {"FileVersion", data.Version},
                    {"ProductVersion", data.Version},
                    {"OriginalFilename", "Installer.exe"},
                    
                    {"PrivateBuild", DateTime.Now.ToString("G")},
                    {"ProductName", data.Product},
                    {"LegalCopyright", "Copyright © " + DateTime.Now.Year + " " + data.Publisher },
                    {"InternalName", data.Product + " " + data.Version + " install"}
                };

                // The version info and icon are changed before signing, because altering the file
                // after signing would leave its signature not matching its contents. Only
                // installer.exe gets version info at this point.
                UpdateVersionInfo(setup_dir + "\\installer.exe", version_info);
                Sign(setup_dir + "\\installer.exe", data.SignToolArgs);
                Sign(setup_dir + "\\uninstaller.exe", data.SignToolArgs);

                Log("Packaging installer config");
                // config.xml must exist before both 7z file lists are built, since each list
                // includes it.
                WriteConfigFile(data, setup_dir + "\\config.xml");

                string archive = setup_dir + "\\FILE_ARCHIVE.zip";
                // Component files go into this zip straight from their source locations, and it is
                // saved once, after every component has been added.
                using (ZipFile archive_zf = new ZipFile())
                {
                    archive_zf.CompressionLevel =
                        Ionic.Zlib.CompressionLevel.BestCompression;
                    archive_zf.CompressionMethod = CompressionMethod.Deflate;
                    // A threshold of -1 turns off DotNetZip's parallel deflate, so each entry is
                    // compressed on a single thread.
                    archive_zf.ParallelDeflateThreshold = -1;

                    // copy all source files to archivedir
                    Log("Copying files pre compression");
                    if (data.Components != null)
                        foreach (Component c in data.Components)
                        {
                            // Each top-level component recurses into its own sub-components inside
                            // PrepareComponent.
                            PrepareComponent(c, archive_dir, data, archive_zf);
                        }

                    Log("Packaging files to be installed");
                    // Any file with this name already in setup_dir, for instance one copied in
                    // from the template, is removed before saving.
                    if (File.Exists(archive))
                    {
                        File.Delete(archive);
                    }
                    archive_zf.Save(archive);
                }

                // INSTALLER PLUGINS

                if (data.InstallPluginDirectory == null)
                    data.InstallPluginDirectory = data.PluginDirectory;
                // Both plugin folders fall back to PluginDirectory, which is "" when absent.
                // Below, "" means no plugin archive is made.
                if (data.UninstallPluginDirectory == null)
                    data.UninstallPluginDirectory = data.PluginDirectory;

                Log("Packaging installer plugins");
                string installer_plugin = setup_dir + "\\InstallerPlugin\\INSTALLER.zip";
                if (!Directory.Exists(setup_dir + "\\InstallerPlugin"))
                    Directory.CreateDirectory(setup_dir + "\\InstallerPlugin");

                if(data.InstallPluginDirectory != "")
                {
                    if (File.Exists(installer_plugin))
                        File.Delete(installer_plugin);
                    // A relative plugin path resolves against the project folder. If the folder
                    // does not exist, no INSTALLER.zip is made, and the File.Exists check later
                    // keeps it out of the package.
                    var plugin_dir = new DirectoryInfo(data.InstallPluginDirectory).FullName;
                    if (Directory.Exists(plugin_dir))
                    {
                        using (var outfile = File.OpenWrite(installer_plugin))
                        {
                            SevenZip.SevenZipCompressor compressor = new SevenZip.SevenZipCompressor();
                            compressor.ArchiveFormat = SevenZip.OutArchiveFormat.Zip;
                            // The SevenZip compressor needs 7z.dll, loaded from beside the entry
                            // assembly, before it can compress. The folder's contents are then
                            // written in zip format into INSTALLER.zip.
                            SevenZip.SevenZipBase.SetLibraryPath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\7z.dll");
                            compressor.CompressDirectory(plugin_dir, outfile);
                        }
                    }
                    
                }
                Log("Packaging uninstaller plugins");
                string uninstaller_plugin = setup_dir + "\\UninstallerPlugin\\INSTALLER.zip";
                if (!Directory.Exists(setup_dir + "\\UninstallerPlugin"))
                    Directory.CreateDirectory(setup_dir + "\\UninstallerPlugin");
                if (data.UninstallPluginDirectory != "")
                {
                    if (File.Exists(uninstaller_plugin))
                        File.Delete(uninstaller_plugin);
                    // Same steps as for the installer plugin, using the uninstaller's folder and
                    // output path.
                    var plugin_dir = new DirectoryInfo(data.UninstallPluginDirectory).FullName;
                    if (Directory.Exists(plugin_dir))
                    {
                        using (var outfile = File.OpenWrite(uninstaller_plugin))
                        {
                            SevenZip.SevenZipCompressor compressor = new SevenZip.SevenZipCompressor();
                            compressor.ArchiveFormat = SevenZip.OutArchiveFormat.Zip;
                            SevenZip.SevenZipBase.SetLibraryPath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\7z.dll");
                            compressor.CompressDirectory(plugin_dir, outfile);
                        }
                    }
                    
                }

                /////////////////////////////////////////////////
                // build uninstaller

                Log("Building uninstaller");
                // Every $Product in the template becomes the project's Product value. This text
                // becomes the configuration block placed between the SFX stub and the archive.
                string uninstaller_config_text = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\Uninstaller_Config_Template.txt");
                uninstaller_config_text = uninstaller_config_text.Replace("$Product", data.Product);

                File.WriteAllText(installer_dir + "\\uninstaller_config.txt", uninstaller_config_text);

                List<string> all_files = new List<string>();
                // Lists only the top-level files of Template\Common, pointing at their copies in
                // setup_dir; Common's subfolders are not included.
                foreach (string f in Directory.GetFiles(template_dir + "\\Common"))
                {
                    string filename = Path.GetFileName(f);
                    all_files.Add(setup_dir + "\\" + filename);
                }
                
                // The uninstaller plugin is added only if a zip was actually produced above.
                if (File.Exists(uninstaller_plugin))
                    all_files.Add(uninstaller_plugin);
                all_files.Add(setup_dir + "\\Uninstaller.exe");
                all_files.Add(setup_dir + "\\config.xml");

                string uninstaller_zip = installer_dir + "\\uninstaller_zip.7z";
                // 7z.exe packs all listed files into a new 7z archive in a single call.
                SevenZipIt(all_files, uninstaller_zip);

                version_info = new Dictionary<string, string>()
                {
                    {"CompanyName",  data.Publisher},
                    {"FileDescription", "Uninstaller for " + data.Product},
                    {"FileVersion", data.Version},
                    {"ProductVersion", data.Version},
                    {"OriginalFilename", "Uninstaller.exe"},
                    
                    {"PrivateBuild", DateTime.Now.ToString("G")},
                    {"ProductName", data.Product},
                    {"LegalCopyright", "Copyright © " + DateTime.Now.Year + " " + data.Publisher },
                    {"InternalName", data.Product + " " + data.Version + " uninstall"}
                };
                // The SFX stub takes the uninstaller's version strings now. The second
                // UpdateVersionInfo call replaces them with the installer's strings, but only
                // after the uninstaller bytes have already been copied out.
                UpdateVersionInfo(setup_dir + "\\7zsd.sfx", version_info);
                
                Log("Setting icon for self extractor");
                if (!string.IsNullOrEmpty(data.IconFile))
                {
                    // Resource id 101 is passed to iconreplacer.exe as given.
                    UpdateIcon(101, setup_dir + "\\7zsd.sfx", data.IconFile);
                }

                // The self-extracting uninstaller is the byte concatenation of stub, config text
                // and 7z archive, in that order, since a 7z SFX stub expects its configuration and
                // archive to follow it in the same file.
                using(var outfile = File.OpenWrite(installer_dir + "\\uninstaller.exe" ))
                {
                    byte[] buffer = File.ReadAllBytes(setup_dir + "\\7zsd.sfx");
                    outfile.Write(buffer, 0, buffer.Length);

                    buffer = File.ReadAllBytes(installer_dir + "\\uninstaller_config.txt");
                    outfile.Write(buffer, 0, buffer.Length);

                    using (var infile = File.OpenRead(uninstaller_zip))
                    {
                        // Copies the archive in 32000-byte chunks until Read returns 0, writing
                        // only the bytes actually read on each pass; for example, a 70000-byte
                        // archive is written as 32000, 32000 and 6000.
                        buffer = new byte[32000];
                        int read = infile.Read(buffer, 0, buffer.Length);
                        while (read > 0)
                        {
                            outfile.Write(buffer, 0, read);
                            read = infile.Read(buffer, 0, buffer.Length);
                        }
                    }
                    outfile.Flush();
                    outfile.Close();
                }

                // Signed only after all three parts are joined, so the signature covers the
                // finished file. This signed file is the one the installer package carries.
                Sign(installer_dir + "\\uninstaller.exe", data.SignToolArgs);
                string sfx_setup_file = installer_dir + "\\installer.exe";
                // Making the installer!!

                Log("Building installer");
                string installer_config_text = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\installer_Config_Template.txt");
                installer_config_text = installer_config_text.Replace("$Product", data.Product);

                File.WriteAllText(installer_dir + "\\installer_config.txt", installer_config_text);

                // Reuses all_files for the installer: the Common files again, the signed installer
                // stub, the self-extracting uninstaller just built and config.xml, then the plugin
                // and component zips when they exist.
                all_files.Clear();
                foreach (string f in Directory.GetFiles(template_dir + "\\Common"))
                {
                    string filename = Path.GetFileName(f);
                    all_files.Add(setup_dir + "\\" + filename);
                }
                
                all_files.Add(setup_dir + "\\installer.exe");
                all_files.Add(installer_dir + "\\uninstaller.exe");
                all_files.Add(setup_dir + "\\config.xml");
                if (File.Exists(installer_plugin))
                    all_files.Add(installer_plugin);
                if (File.Exists(archive))
                    all_files.Add(archive);

                string installer_zip = installer_dir + "\\installer_zip.7z";
                SevenZipIt(all_files, installer_zip);

                version_info = new Dictionary<string, string>()
                {
                    {"CompanyName",  data.Publisher},
                    {"FileDescription", "Installer for " + data.Product},
                    {"FileVersion", data.Version},
                    {"ProductVersion", data.Version},
                    {"OriginalFilename", "Installer.exe"},
                    
                    {"PrivateBuild", DateTime.Now.ToString("G")},
                    {"ProductName", data.Product},
                    {"LegalCopyright", "Copyright © " + DateTime.Now.Year + " " + data.Publisher },
                    {"InternalName", data.Product + " " + data.Version + " install"}
                };
                // Restamps the same 7zsd.sfx with the installer's strings. The icon set earlier
                // stays, so the installer and uninstaller share it.
                UpdateVersionInfo(setup_dir + "\\7zsd.sfx", version_info);

                int offset = 0;
                // Same three-part assembly as the uninstaller, now using the installer config and
                // archive.
                using (var outfile = File.OpenWrite(sfx_setup_file))
                {
                    byte[] buffer = File.ReadAllBytes(setup_dir + "\\7zsd.sfx");
                    outfile.Write(buffer, 0, buffer.Length);
                    offset += buffer.Length;

                    buffer = File.ReadAllBytes(installer_dir + "\\installer_config.txt");
                    outfile.Write(buffer, 0, buffer.Length);
                    offset += buffer.Length;

                    using (var infile = File.OpenRead(installer_zip))
                    {
                        buffer = new byte[32000];
                        int read = infile.Read(buffer, 0, buffer.Length);
                        while (read > 0)
                        {
                            outfile.Write(buffer, 0, read);
                            offset += read;
                            read = infile.Read(buffer, 0, buffer.Length);
                        }
                    }
                    outfile.Flush();
                    outfile.Close();
                }

                Log("Copying installer to output");
                // Overwrites any existing output file, and afterwards both of its timestamps are
                // set to the current time.
                File.Copy(sfx_setup_file, data.OutputFile, true);
                File.SetCreationTime(data.OutputFile, DateTime.Now);
                File.SetLastWriteTime(data.OutputFile, DateTime.Now);
                
                Log("Installer created!");
            }
            catch (Exception ex)
            {
                // Any failure inside try ends up here. The message is printed in red and logged,
                // and the process exit code is set to 1, while the finally block still cleans up.
                Console.ForegroundColor = ConsoleColor.Red;
                Log("ERROR! " + ex.Message);
                Environment.ExitCode = 1;

                // On a failure the tool waits for a key only in interactive mode.
                if (_interactive)
                {
                    Console.WriteLine("Press any key!");
                    Console.ReadKey();
                }
            }
            finally
            {
                if (sfx_config_file != "")
                    File.Delete(sfx_config_file);
                
                // The temporary folders are removed recursively on both success and failure. The
                // log file is written last so that it holds every line, including any error.
                Directory.Delete(installer_dir, true);

                Directory.Delete(archive_dir, true);
                if(data.LogFile != "")
                    File.WriteAllText(data.LogFile, log_data.ToString());
            }
        }

        /// <summary>
        /// Runs signtool.exe from this executable's folder with "sign", the project's SignToolArgs
        /// and the quoted file, then blocks until it exits. For example, args "/a" for x.exe
        /// produce: sign /a "x.exe".
        /// </summary>
        private static void Sign(string file_to_sign, string sign_args)
        {
            string args = "sign " + sign_args + " \"" + file_to_sign + "\"";
            // call the signing tool
            Process process = new Process()
            {
                StartInfo = {
                    FileName = AppDomain.CurrentDomain.BaseDirectory + "\\signtool.exe",
                    Arguments = args,
                    CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Builds a single 7z.exe command line, e.g. a -t7z "out.7z" "a.txt" "b.exe", then waits
        /// for the process. The "a" command adds each listed file to output_file.
        /// </summary>
        private static void SevenZipIt(List<string> files_to_zip, string output_file)
        {
            string args = "a -t7z \"" + output_file + "\" ";
            foreach (string file in files_to_zip)
            {
                args += "\"" + file + "\" ";
            }
            // call the zip tool
            Process process = new Process()
            {
                StartInfo = {
                    FileName = AppDomain.CurrentDomain.BaseDirectory + "\\7z.exe",
                    Arguments = args,
                    CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            process.Start();
            process.WaitForExit();

        }

        /// <summary>
        /// Runs iconreplacer.exe with the resource id, the quoted target and the quoted icon path,
        /// and waits for it so the file is updated before the next step edits or signs it.
        /// </summary>
        private static void UpdateIcon(int id, string file, string icon)
        {

            Log("Setting icon");
            Process process = new Process();
            process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\iconreplacer.exe";
            process.StartInfo.Arguments = id.ToString() + " \"" + file + "\" \"" + icon + "\"";
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden ;
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Starts verinfolib.exe once per key, one call after another, each with -u, the quoted
        /// file, the key and the quoted value, e.g. -u "installer.exe" ProductVersion "1.2.0".
        /// </summary>
        private static void UpdateVersionInfo(string file, Dictionary<string, string> v_info)
        {
            foreach (string key in v_info.Keys)
            {
                Log("Setting " + key + " -> " + v_info[key]);
                Process process = new Process();
                process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\verinfolib.exe";
                process.StartInfo.Arguments = "-u \"" + file + "\" " + key + " \"" + v_info[key] + "\"";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                process.WaitForExit();
            }
        }
        static int console_line = 0;
        static void archive_zf_SaveProgress(object sender, SaveProgressEventArgs e)
        {
            if (e.EventType == ZipProgressEventType.Saving_EntryBytesRead)
            {
                Console.SetCursorPosition(1, console_line);
                Console.WriteLine(e.EntriesSaved.ToString() + " / " + e.EntriesTotal.ToString() + " files packaged");
                console_line = Console.CursorTop - 1;
            }
        }

        /// <summary>
        /// Adds one component's source files to the zip under a folder named after the component,
        /// then recurses into its sub-components. It also creates a matching folder under
        /// archive_dir, but files are not copied there; DotNetZip reads them from their sources
        /// when the zip is saved.
        /// </summary>
        private static void PrepareComponent(Component c, string archive_dir, ProjectInfo info, ZipFile zf)
        {
            string c_dir = archive_dir + "\\" + c.name;
            if (!Directory.Exists(c_dir))
            {
                Directory.CreateDirectory(c_dir);
            }

            if (c.sources != null)
            {
                foreach (string source in c.sources)
                {
                    // Platform placeholders are replaced before the path is split into folder and
                    // pattern.
                    string res_source = ResolveVariables(source, info);
                    // Each source is a folder plus a file pattern; for example,
                    // "bin\$Platform\*.dll" on x64 becomes "bin\x64\*.dll", giving the folder
                    // bin\x64 and the pattern *.dll.
                    string source_dir = Path.GetDirectoryName(res_source);
                    // A source with no folder part is in the project file's folder.
                    if (source_dir == "")
                        source_dir = ".";


                    // A missing folder aborts the whole build through Main's catch.
                    if (!Directory.Exists(source_dir))
                        throw new Exception(source_dir + " not found!");
                    source_dir = Path.GetFullPath(source_dir);
                    string file_search = Path.GetFileName(res_source);
                    // The pattern is matched in the folder and all of its subfolders, so
                    // bin\x64\sub\a.dll also matches *.dll.
                    foreach (string file in Directory.GetFiles(source_dir, file_search, SearchOption.AllDirectories))
                    {
                        Log("Archiving " + file);

                        // Takes the path below the source folder; for example,
                        // C:\p\bin\x64\sub\a.dll under C:\p\bin\x64 gives sub\a.dll once the
                        // leading separator is dropped.
                        string dest_sub = file.Substring(source_dir.Length);
                        if (dest_sub.StartsWith("\\") || dest_sub.StartsWith("/"))
                            dest_sub = dest_sub.Substring(1);


                        // Any existing entry with the same path, either bare or under the
                        // component folder, is removed first, so when two sources yield the same
                        // relative path the later one wins.
                        if (zf.ContainsEntry(dest_sub))
                        {
                            zf.RemoveEntry(dest_sub);
                        }
                        if (zf.ContainsEntry(c.name + "\\" + dest_sub))
                        {
                            zf.RemoveEntry(c.name + "\\" + dest_sub);
                        }

                        // The entry folder is the component name plus the relative folder, e.g.
                        // Core and sub give Core\sub, and AddFile keeps the file's own name inside
                        // it.
                        string entry_dir = Path.GetDirectoryName(dest_sub);
                        string dest_final = c.name;
                        if (entry_dir != "")
                            dest_final += "\\" + entry_dir;
                        try
                        {
                            zf.AddFile(file, dest_final);
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                }
            }

            if (c.components != null)
            {
                foreach (Component sub_c in c.components)
                {
                    // Sub-components get the parent's folder on disk, but their zip entries use
                    // only their own name. A sub-component Docs under Core therefore goes to
                    // archive_dir\Core\Docs on disk, while its entries sit under Docs in the zip.
                    PrepareComponent(sub_c, c_dir, info, zf);
                }
            }
        }

        /// <summary>
        /// Replaces $Platform3264 before $Platform because the shorter token is a prefix of the
        /// longer one: "lib$Platform3264" on x64 gives "lib64", whereas the reverse order would
        /// give "libx643264".
        /// </summary>
        private static string ResolveVariables(string data, ProjectInfo info)
        {
            return data.Replace("$Platform3264", info.Platform == BuildPlatform.x86 ? "32" : "64").Replace("$Platform", info.Platform.ToString());

        }
        private static void Iconize(string project_file, string icon_file)
        {
            // icon stuff

            XmlDocument doc = new XmlDocument();
            XmlNamespaceManager man = new XmlNamespaceManager(doc.NameTable);
            man.AddNamespace("msbuild", "http://schemas.microsoft.com/developer/msbuild/2003");
            doc.Load(project_file);
            XmlElement img_node = doc.SelectSingleNode("msbuild:Project/msbuild:PropertyGroup/msbuild:ApplicationIcon", man) as XmlElement;
            if (img_node == null)
            {
                // create icon
                var proj_node = doc.SelectSingleNode("msbuild:Project", man);
                XmlElement prop_group = doc.CreateElement("PropertyGroup", "http://schemas.microsoft.com/developer/msbuild/2003");
                proj_node.AppendChild(prop_group);
                XmlElement app_icon = doc.CreateElement("ApplicationIcon", "http://schemas.microsoft.com/developer/msbuild/2003");
                app_icon.InnerText = icon_file;
                prop_group.AppendChild(app_icon);
            }
            else
            {
                img_node.InnerText = icon_file;
            }
            doc.Save(project_file);

        }

        /// <summary>
        /// Copies every file and, recursively, every subfolder of start into dest. It creates
        /// folders as needed and overwrites existing files, so dest mirrors the source tree by
        /// folder name.
        /// </summary>
        private static void RecursiveCopy(string start, string dest)
        {
            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }

            foreach (string file in Directory.GetFiles(start))
            {
                File.Copy(file, dest + "\\" + Path.GetFileName(file), true);
            }
            foreach (string dir in Directory.GetDirectories(start))
            {
                RecursiveCopy(dir, dest + "\\" + (new DirectoryInfo(dir)).Name);
            }
        }

        private static void WriteAssemblyInfo(ProjectInfo data, string outfile)
        {
            string template = @"
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle(""$ASMTITLE"")]
[assembly: AssemblyDescription("""")]
[assembly: AssemblyConfiguration("""")]
[assembly: AssemblyCompany(""$ASMCOMPANY"")]
[assembly: AssemblyProduct(""$ASMPRODUCT"")]
[assembly: AssemblyCopyright(""Copyright © $ASMCOMPANY $ASMYEAR"")]
[assembly: AssemblyTrademark("""")]
[assembly: AssemblyCulture("""")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid(""97293199-b9f1-414e-b1db-76359a7ebb5d"")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
// You can specify all the values or you can default the Build and Revision Numbers 
// by using the '*' as shown below:
// [assembly: AssemblyVersion(""1.0.*"")]
[assembly: AssemblyVersion(""$ASMVERSION"")]
[assembly: AssemblyFileVersion(""$ASMVERSION"")]
[assembly: AssemblyInformationalVersion(""$ASMVERSION"")]
";
            template = template.Replace("$ASMTITLE", data.Product).Replace("$ASMCOMPANY", data.Publisher);
            template = template.Replace("$ASMPRODUCT", data.Product).Replace("$ASMYEAR", DateTime.Now.Year.ToString());
            template = template.Replace("$ASMVERSION", data.Version);
            File.WriteAllText(outfile, template);
        }
    }


}
