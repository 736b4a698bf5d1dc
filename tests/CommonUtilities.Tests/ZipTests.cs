/*
 * Exercises Zipper's static compress, list, extract and detect methods, plus ZipOutputStream and
 * ZipFileReader, against real files. Each test instance gets its own temporary folder, created in
 * the constructor and deleted recursively in Dispose, which xUnit calls after every test. Write
 * creates parent folders as needed. Read extracts one entry into memory as UTF-8 text, which lets
 * assertions compare contents directly. The password test opens the archive with Ionic.Zip to
 * prove the content was encrypted rather than lost.
 */
using Common.Utilities;
using Contracts.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CommonUtilities.Tests
{
    public class ZipTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps concurrent or leftover runs from sharing a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cu_zip_" + Guid.NewGuid().ToString("N"));

        public ZipTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        private string P(string rel) => Path.Combine(_dir, rel);

        private string Write(string rel, string text)
        {
            var p = P(rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        private string Read(string zip, string entry)
        {
            using (var ms = new MemoryStream())
            {
                Zipper.ExtractFile(zip, entry, ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Entry order from GetFilesList isn't what these tests check, so names are compared after
        /// ordinal sorting.
        /// </summary>
        private static List<string> Sorted(IEnumerable<string> names) => names.OrderBy(n => n, StringComparer.Ordinal).ToList();

        [Fact]
        public void CompressFileDictionary_StoresEachFileUnderItsKey()
        {
            var zip = P("out.zip");
            // The key "sub\\b.txt" is stored as "sub/b.txt": backslashes in keys become forward
            // slashes.
            Zipper.CompressFileDictionary(zip, new Dictionary<string, string> { ["a.txt"] = Write("one.txt", "one"), ["sub\\b.txt"] = Write("two.txt", "two") }, CompressionLevel.Maximum);
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, Sorted(Zipper.GetFilesList(zip)));
            Assert.Equal("two", Read(zip, "sub/b.txt"));
        }

        [Fact]
        public void CompressDirectory_WalksSubfolders()
        {
            Write("d/x.txt", "x");
            Write("d/inner/y.txt", "y");
            var zip = P("d.zip");
            Zipper.CompressDirectory(zip, P("d"));
            // Entry names are relative to the compressed folder, so "d" itself doesn't appear.
            Assert.Equal(new[] { "inner/y.txt", "x.txt" }, Sorted(Zipper.GetFilesList(zip)));
            Assert.Equal("y", Read(zip, "inner/y.txt"));
        }

        [Fact]
        public void CompressFiles_PutsLooseFilesAtTheRoot()
        {
            var zip = P("f.zip");
            Zipper.CompressFiles(zip, Write("p/a.txt", "a"), Write("q/b.txt", "b"));
            // Files from folders p and q are stored by file name only.
            Assert.Equal(new[] { "a.txt", "b.txt" }, Sorted(Zipper.GetFilesList(zip)));
        }

        [Fact]
        public void CompressDirectoryWithPassword_EncryptsEntries()
        {
            Write("s/secret.txt", "hidden");
            var zip = P("p.zip");
            Zipper.CompressDirectory(zip, P("s"), false, "pw");
            // Entry names stay listable without the password.
            var name = Assert.Single(Zipper.GetFilesList(zip));
            Assert.Equal("secret.txt", name);
            // Reading through Zipper supplies no password, so the encrypted entry throws.
            Assert.Throws<Ionic.Zip.BadPasswordException>(() => Read(zip, name));
            using (var z = new Ionic.Zip.ZipFile(zip) { Password = "pw" })
            {
                Assert.Equal("hidden", new StreamReader(z[name].OpenReader()).ReadToEnd());
            }
        }

        [Fact]
        public void Extract_WritesAllFilesAndReportsRisingPercentToHundred()
        {
            var zip = P("e.zip");
            Zipper.CompressFiles(zip, Write("e/1.txt", "1"), Write("e/2.txt", "2"), Write("e/3.txt", "3"));
            var outDir = P("out");
            Write("out/2.txt", "old");
            var reports = new List<int>();
            // With three entries the percent is done*100/total truncated: 100/3 = 33, 200/3 = 66,
            // then 100.
            Zipper.Extract(zip, outDir, p => reports.Add(p.percent_extracted));
            Assert.Equal(new[] { 33, 66, 100 }, reports);
            // The existing "old" file is overwritten, not kept or renamed.
            Assert.Equal("2", File.ReadAllText(Path.Combine(outDir, "2.txt")));
        }

        [Fact]
        public void ExtractFile_MatchesBackslashNamesInAnyCase_AndIgnoresMissing()
        {
            var zip = P("x.zip");
            Zipper.CompressFileDictionary(zip, new Dictionary<string, string> { ["Dir\\File.txt"] = Write("x.txt", "content") });
            // "DIR\\file.TXT" finds "Dir/File.txt", so matching ignores case and accepts
            // backslashes.
            Assert.Equal("content", Read(zip, "DIR\\file.TXT"));
            // A missing entry writes nothing and doesn't throw, so the text comes back empty.
            Assert.Equal("", Read(zip, "nothing.txt"));
        }

        [Fact]
        public void IsZipFile_TellsZipFromOtherFiles()
        {
            var zip = P("z.zip");
            var txt = Write("plain.txt", "not a zip");
            // The text file is compressed so the archive has an entry. The same text file then
            // serves as the non-zip case.
            Zipper.CompressFiles(zip, txt);
            Assert.True(Zipper.IsZipFile(zip));
            Assert.False(Zipper.IsZipFile(txt));
        }

        // Builds an archive through ZipOutputStream.AddEntry: b.txt, a.txt and a folder entry.
        private MemoryStream MakeArchive()
        {
            var ms = new MemoryStream();
            // The stream must stay open after this block, since its Position is reset and it is
            // read afterwards.
            using (var zos = new ZipOutputStream(ms, true))
            {
                zos.AddEntry("b.txt", new MemoryStream(Encoding.UTF8.GetBytes("B")));
                // An empty entry ending in "/" is a folder. The tests below expect Process and
                // GetFileNames to skip it.
                zos.AddEntry("dir/", new MemoryStream());
                zos.AddEntry("a.txt", new MemoryStream(Encoding.UTF8.GetBytes("A")));
            }
            // Rewinds so a reader starts at the archive's beginning.
            ms.Position = 0;
            return ms;
        }

        private static List<string> Run(ZipFileReader r, List<string> order = null, Func<bool> cancel = null)
        {
            var seen = new List<string>();
            // Each processed file is recorded as "name=content".
            Action<string, Stream> proc = (n, s) => seen.Add(n + "=" + new StreamReader(s).ReadToEnd());
            if (order == null) r.Process(proc, cancel); else r.Process(order, proc, cancel);
            return seen;
        }

        [Fact]
        public void ZipOutputStream_AddEntry_CopiesFromTheStreamsPosition()
        {
            var zip = P("o.zip");
            using (var zos = new ZipOutputStream(zip))
            {
                var src = new MemoryStream(Encoding.UTF8.GetBytes("skipKEPT"));
                // AddEntry copies from the current position without rewinding, so "skip" is left
                // out.
                src.Position = 4;
                zos.AddEntry("k.txt", src);
            }
            Assert.Equal("KEPT", Read(zip, "k.txt"));
        }

        [Fact]
        public void ZipFileReader_Process_ArchiveOrder_GivenOrder_Cancellation()
        {
            using (var r = new ZipFileReader(MakeArchive()))
            {
                Assert.Equal(new[] { "b.txt=B", "a.txt=A" }, Run(r));
                // The given order is followed, and the "dir/" folder yields nothing. The same
                // reader serves all three runs, so Process can run repeatedly.
                Assert.Equal(new[] { "a.txt=A", "b.txt=B" }, Run(r, new List<string> { "dir/", "a.txt", "b.txt" }));
                int calls = 0;
                // Only the first check returns false, so cancel is consulted before b.txt is
                // processed and is already true before a.txt would be.
                Assert.Equal(new[] { "b.txt=B" }, Run(r, cancel: () => ++calls > 1));
            }
        }

        [Fact]
        public void ZipFileReader_GetFileNames_SkipsFolders()
        {
            var zip = P("r.zip");
            // Writes the in-memory archive to disk to test the constructor that takes a path.
            File.WriteAllBytes(zip, MakeArchive().ToArray());
            using (var r = new ZipFileReader(zip))
            {
                // The folder entry is skipped and archive order is kept.
                Assert.Equal(new[] { "b.txt", "a.txt" }, r.GetFileNames());
            }
        }
    }
}
