/*
 * Wraps the Ionic (DotNetZip) library for reading, extracting and creating zip archives. IZipFile
 * and IonicZipFile keep one archive open until disposed, while the static Zipper methods open and
 * close an archive on each call. CompressDirectory walks a folder into a name-to-path map and
 * hands it to CompressFileDictionary, which opens each source file only while Save writes it.
 * ZipFileReader streams entries to a callback, and ZipOutputStream writes entries one after
 * another to a file or stream.
 */
using Contracts;
using Contracts.Data;
using Ionic.Zip;
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CompressionLevel = Contracts.Data.CompressionLevel;
using IO = Contracts.IO;

namespace Common.Utilities
{
    /// <summary>
    /// Carries a whole-number percentage from 0 to 100 to the callback passed to Zipper.Extract.
    /// </summary>
    public class ZipProgress
    {
        // Progress as percent
        public int percent_extracted;
    }

    /// <summary>
    /// Wraps Ionic Zip file to avoid its use in code completely.
    /// This means that we can completely change the library later
    /// without affecting users of this code. Code owner can choose
    /// how to change its use and only need to change these wrappers.
    /// </summary>
    /// <remarks>
    /// Allowing for loose coupling means others' implementations can
    /// be swapped out without changing the rest of the code base.
    /// Specifically, Ionic.Zip is slow in this specific implementation.
    /// </remarks>
    public interface IZipFile : IDisposable
    {
        /// <summary>
        /// Names of files contained within a zip file.
        /// </summary>
        IReadOnlyCollection<string> Files { get; }
        /// <summary>
        /// In the Ionic implementation, a name with no matching entry returns without writing
        /// anything to the stream.
        /// </summary>
        void ExtractFile(string file_name, Stream output_stream);
    }
    /// <summary>
    /// Keeps the archive open for its whole lifetime, so the caller must dispose it.
    /// </summary>
    public class IonicZipFile : IZipFile
    {
        private readonly ZipFile _zip;
        public IonicZipFile(string zip_file)
        {
            _zip = new ZipFile(zip_file);
        }
        public void Dispose()
        {
            _zip?.Dispose();
        }
        public IReadOnlyCollection<string> Files
        {
            get
            {
                var files = _zip.EntryFileNames;
                // ToArray copies the names, so callers get a fixed snapshot rather than the
                // library's collection.
                return files?.ToArray();
            }
        }
        public void ExtractFile(string file_name, Stream output_stream)
        {
            // Matching ignores case but does not convert backslashes, unlike Zipper.ExtractFile.
            var file = _zip.Entries?.FirstOrDefault(z => string.Equals(z.FileName, file_name, System.StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                return;
            }
            file.Extract(output_stream);
        }
    }
    /// <summary>
    /// Handles different types of zip methods and serves as a wrapper/manager
    /// for the primary zip library choice along with interop which is
    /// available, such as SharpZip Lib. At the moment, we can only rely on
    /// Ionic.
    /// </summary>
    public static class Zipper
    {
        /// <summary>
        /// Ownership passes to the caller, who must dispose the returned archive.
        /// </summary>
        public static IZipFile GetZipFile(string zip_file)
        {
            return new IonicZipFile(zip_file);
        }

        // Static functions can be provided for more typical/general cases or for testing
        // quickly which routines to use.
        public static bool IsZipFile(string zip_file)
        {
            return ZipFile.IsZipFile(zip_file);
        }
        public static IReadOnlyCollection<string> GetFilesList(string zip_file)
        {
            // The array is built before the using block disposes the archive, so the names remain
            // usable afterwards.
            using (var zip = new ZipFile(zip_file))
            {
                var files = zip.EntryFileNames;
                return files?.ToArray();
            }
        }
        public static void Extract(string zip_file, string output, Action<ZipProgress> extract_progress = null)
        {
            using (var zip = new ZipFile(zip_file, Encoding.UTF8))
            {
                if (extract_progress != null)
                {
                    // last_percent is captured by the handler and starts at 0, so the callback
                    // fires only when the whole percentage changes and a 0% update is never sent.
                    // For example, 3 of 8 entries gives 37.5, which is truncated to 37.
                    int last_percent = 0;
                    zip.ExtractProgress += (sender, args) =>
                    {
                        // This skips events with no entry total and avoids dividing by zero.
                        if (args.EntriesTotal == 0)
                        {
                            return;
                        }

                        var percent = (int)((double)args.EntriesExtracted / args.EntriesTotal * 100);
                        if (last_percent == percent)
                        {
                            return;
                        }
                        last_percent = percent;

                        extract_progress.Invoke(new ZipProgress
                        {
                            percent_extracted = percent
                        });
                    };
                }
                // Files already present in the output folder are replaced without prompting.
                zip.ExtractAll(output, ExtractExistingFileAction.OverwriteSilently);
            }
        }
        public static void ExtractFile(string zip_file, string file_name, Stream output_stream)
        {
            // Backslashes become forward slashes before matching, so "dir\a.txt" finds the entry
            // "dir/a.txt". Matching ignores case, and a missing entry writes nothing.
            string sanitised_file_name = file_name.Replace('\\', '/');
            using (var zip = new ZipFile(zip_file, Encoding.UTF8))
            {
                var file = zip.Entries.FirstOrDefault(z => string.Equals(z.FileName, sanitised_file_name, System.StringComparison.OrdinalIgnoreCase));
                if (file == null)
                {
                    return;
                }
                file.Extract(output_stream);
            }
        }

        /// <summary>Iterates over a dictionary where Key is the Value in the Zip and Value is the location
        /// of a file on disk.
        /// 
        /// Everything is based around System.IO.Stream. It's RAM light.</summary>
        public static void CompressFileDictionary(string output_file,
                                                  Dictionary<string, string> file_dictionary,
                                                  CompressionLevel compression_level = CompressionLevel.Normal,
                                                  Action<string, LogLevel> logger = null,
                                                  EventHandler<SaveProgressEventArgs> save_handler = null,
                                                  EventHandler<AddProgressEventArgs> add_handler = null)
        {
            logger?.Invoke($"Zip: Starting to compress file dictionary - {file_dictionary.Keys.Count} entries found", LogLevel.Detailed);

            // The path names the archive to be written; Save below writes the file there.
            using (ZipFile zip = new ZipFile(output_file, Encoding.UTF8))
            {
                if (save_handler != null)
                {
                    zip.SaveProgress += save_handler;
                }
                if (add_handler != null)
                {
                    zip.AddProgress += add_handler;
                }
                
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                zip.CompressionLevel = GetCompressionLevel(compression_level);

                // Passed to each entry as its closer, so a failure to close a source stream is
                // reported with that entry's name.
                void Closer(string file, Stream stream)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Unexpected error in compress file dictionary: close stream failed for file " + file, e);
                    }
                }

                // Based on the file dictionary we've been given, scan through adding files which exist at the expected file location into the Zip.
                foreach (var file_name in file_dictionary.Keys)
                {
                    // The opener runs during Save, not here, so only one source file is open at a
                    // time. It first looks up the entry name as given, then with '/' turned into
                    // '\', because keys built by GatherDirectoryFiles use backslashes.
                    zip.AddEntry(file_name, opener: file =>
                    {
                        if (!file_dictionary.TryGetValue(file, out var orig_file_position) &&
                            !file_dictionary.TryGetValue(file.Replace("/", "\\"), out orig_file_position)) // Might be windows
                        {
                            throw new Exception("Unexpected error in compress file dictionary: cannot find key " + file_name);
                        }

                        return IO.File.OpenRead(orig_file_position);
                    }, Closer);
                }

                logger?.Invoke("Zip: Saving file dictionary", LogLevel.Detailed);
                // The actual process to push through compression
                zip.Save();
                logger?.Invoke("Zip: File dictionary saved", LogLevel.Detailed);

                // The handlers are detached after saving so the archive does not keep references
                // to the caller's delegates.
                if (save_handler != null)
                {
                    zip.SaveProgress -= save_handler;
                }
                if (add_handler != null)
                {
                    zip.AddProgress -= add_handler;
                }
            }
        }

        /// <summary>
        /// Recursively maps zip entry names to disk paths. A nested file gets a key such as
        /// "sub\a.txt". The indexer overwrites any earlier key with the same name.
        /// </summary>
        private static void GatherDirectoryFiles(Dictionary<string, string> file_map, string cur_directory, string path_in_zip, Action<string, LogLevel> logger = null)
        {
            logger?.Invoke("Zip: Gathering directory files in " + cur_directory, LogLevel.Detailed);
            foreach (var file in IO.Directory.GetFiles(path: cur_directory, searchPattern: "*", searchOption: System.IO.SearchOption.TopDirectoryOnly))
            {
                var short_name = IO.Path.GetFileName(file);
                file_map[path_in_zip + short_name] = file;
            }
            foreach (var dir in IO.Directory.GetDirectories(cur_directory))
            {
                var dir_name = IO.Path.GetFileName(dir);
                GatherDirectoryFiles(file_map, dir, path_in_zip + dir_name + "\\", logger);
            }
        }

        public static void CompressDirectory(string output_file,
                                            string directory,
                                            CompressionLevel compression_level = CompressionLevel.Normal,
                                            Action<string, LogLevel> logger = null,
                                            EventHandler<SaveProgressEventArgs> save_handler = null,
                                            EventHandler<AddProgressEventArgs> add_handler = null)
        {
            logger?.Invoke($"Zip: Compressing files in {directory}", LogLevel.Detailed);
            Dictionary<string, string> file_map = new Dictionary<string, string>();
            // An empty prefix places top-level files at the root of the archive.
            GatherDirectoryFiles(file_map, directory, "" /* Relative to the root of the Zip file */, logger);

            CompressFileDictionary(output_file, file_map, compression_level, logger, save_handler, add_handler);
        }

        public static void CompressFiles(string output_file, params string[] file_full_names)
        {
            using (ZipFile zip = new ZipFile(output_file, Encoding.UTF8))
            {
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                // Every file is placed at the archive root with the library's default compression
                // level, so two files with the same name in different folders will clash.
                zip.AddFiles(file_full_names, "");

                zip.Save();
            }
        }
        /// <summary>
        /// With recursion the whole directory tree is added; without it, only the top-level files
        /// go in, at the root.
        /// </summary>
        public static void CompressDirectory(string output_file,
                                            string directory,
                                            bool recursion,
                                            string password)
        {
            using (ZipFile zip = new ZipFile(output_file, Encoding.UTF8))
            {
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                // The password is set before the entries are added: each entry takes it when added.
                zip.Password = password;
                if (recursion)
                {
                    zip.AddDirectory(directory);
                }
                else
                {
                    IO.DirectoryInfo di = new IO.DirectoryInfo(directory);
                    var files = di.GetFiles();
                    foreach (var f in files)
                    {
                        zip.AddFile(f.FullName, "");
                    }
                }

                zip.Save();
            }
        }
        /// <summary>
        /// Fast maps to Level3 and BestCompression to Level7, while Maximum maps to the library's
        /// BestCompression. Any other value falls back to Default.
        /// </summary>
        public static Ionic.Zlib.CompressionLevel GetCompressionLevel(Contracts.Data.CompressionLevel level)
        {
            switch (level)
            {
                case Contracts.Data.CompressionLevel.None:
                    return Ionic.Zlib.CompressionLevel.None;
                case Contracts.Data.CompressionLevel.BestSpeed:
                    return Ionic.Zlib.CompressionLevel.BestSpeed;
                case Contracts.Data.CompressionLevel.Fast:
                    return Ionic.Zlib.CompressionLevel.Level3;
                case Contracts.Data.CompressionLevel.BestCompression:
                    return Ionic.Zlib.CompressionLevel.Level7;
                case Contracts.Data.CompressionLevel.Maximum:
                    return Ionic.Zlib.CompressionLevel.BestCompression;
                default:
                    return Ionic.Zlib.CompressionLevel.Default;
            }
        }
    }

    /// <summary>
    /// Reads an archive from a path or a stream and hands each entry to a callback as a
    /// decompressing stream.
    /// </summary>
    public class ZipFileReader : IDisposable
    {
        private List<string> _file_names;
        private ZipFile _zip_file;

        public ZipFileReader(string file)
        {
            _zip_file = new ZipFile(file);
        }
        public ZipFileReader(Stream blob_stream)
        {
            _zip_file = ZipFile.Read(blob_stream);
        }
        public void Dispose()
        {
            // The field is set to null so a second Dispose call does nothing.
            if (_zip_file != null)
            {
                _zip_file.Dispose();
                _zip_file = null;
            }
        }

        /// <summary>
        /// Processes entries in the order they appear in the archive.
        /// </summary>
        public void Process(Action<string, Stream> processor, Func<bool> cancellation_check = null)
        {
            var order = _zip_file.Entries.Select(x => x.FileName).ToList();
            Process(order, processor, cancellation_check);
        }
        /// <summary>
        /// Names are matched exactly, including case. Directory entries are skipped, and the
        /// cancellation check runs before each file entry, so a true result stops all remaining
        /// entries.
        /// </summary>
        public void Process(List<string> order, Action<string, Stream> processor, Func<bool> cancellation_check = null)
        {
            foreach (string file_to_extract in order)
            {
                var entry = _zip_file.Entries.FirstOrDefault(x => x.FileName == file_to_extract);
                if (entry.IsDirectory) continue;

                if (cancellation_check != null && cancellation_check()) break;

                string file_name = entry.FileName;

                // https://stackoverflow.com/a/11929080
                using (var crc_stream = entry.OpenReader())
                {
                   processor?.Invoke(file_name, crc_stream);
                }
            }
        }

        internal void Extract(string file_in_archive, Action<Stream> processor)
        {
            var entry_to_process = _zip_file.Entries.FirstOrDefault(x => x.FileName == file_in_archive);
            // A missing entry is ignored, and the processor is not called.
            if (entry_to_process == null) return;
            using (var entry_stream = entry_to_process.OpenReader())
            {
                processor?.Invoke(entry_stream);
            }
        }

        /// <summary>The file names, relative to this file as the root, stored in this Zip file. E.g. "dir/file.txt"</summary>
        public List<string> GetFileNames()
        {
            // The list is built once and cached, so later calls return the same instance, and
            // changes made to it by a caller persist.
            if (_file_names != null) return _file_names;

            _file_names = new List<string>();
            foreach (var zipEntry in _zip_file.Entries)
            {
                if (zipEntry.IsDirectory) continue;
                _file_names.Add(zipEntry.FileName);
            }
            return _file_names;
        }
    }
    /// <summary>
    /// Writes entries in sequence to a file or stream, using Zip64 only when sizes require it.
    /// </summary>
    public class ZipOutputStream : IDisposable
    {
        private Ionic.Zip.ZipOutputStream _stream;

        public ZipOutputStream(string file)
        {
            _stream = new Ionic.Zip.ZipOutputStream(file);
            _stream.EnableZip64 = Ionic.Zip.Zip64Option.AsNecessary;
        }
        public ZipOutputStream(Stream destination_stream, bool leave_open)
        {
            // leave_open is passed to the library so the destination stream can stay open after
            // this wrapper is disposed.
            _stream = new Ionic.Zip.ZipOutputStream(destination_stream, leave_open);
            _stream.EnableZip64 = Ionic.Zip.Zip64Option.AsNecessary;
        }

        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }

        public void AddEntry(string name, Stream file_stream)
        {
            // PutNextEntry starts a new entry named by the caller, and the copy reads file_stream
            // from its current position to the end. Entries appear in call order, and file_stream
            // is not disposed here.
            _stream.PutNextEntry(name);
            file_stream.CopyTo(_stream);
        }
    }
}
