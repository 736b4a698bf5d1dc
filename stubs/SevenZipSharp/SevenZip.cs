// Stands in for SevenZipSharp (namespace SevenZip): only the members InstallerBuilder calls.
// Zipping is handed on to DotNetZip instead of the native 7z.dll.
using System.IO;
using Ionic.Zip;

namespace SevenZip
{
    public enum OutArchiveFormat { Zip }

    public class SevenZipBase
    {
        // DotNetZip needs no native library.
        public static void SetLibraryPath(string path) { }
    }

    public class SevenZipCompressor : SevenZipBase
    {
        public OutArchiveFormat ArchiveFormat { get; set; }

        // Writes every file below directory, by its path relative to it, as a zip to stream.
        public void CompressDirectory(string directory, Stream stream)
        {
            using (var zip = new ZipFile())
            {
                zip.AddDirectory(directory);
                zip.Save(stream);
            }
        }
    }
}
