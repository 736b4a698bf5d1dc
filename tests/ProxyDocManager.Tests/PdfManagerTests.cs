/*
 * Exercises the PDF manager through a Session: each test builds small PDFs with PdfPig in the
 * session folder, opens them or passes them to a command, then checks the reply fields and the
 * files written. Reply fields are read one at a time in the order the command writes them, so each
 * read must match that command's reply layout.
 */
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace ProxyDocManager.Tests
{
    // The PDF jobs; an unsupported command's error reply is in PipeTests.
    public class PdfManagerTests
    {
        /// <summary>
        /// Builds one A4 page per string, each holding only that text in 12-point Helvetica at (50,
        /// 700), so a page's extracted text equals its string.
        /// </summary>
        private static string Pdf(Session s, string name, params string[] pages)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var text in pages)
                builder.AddPage(PageSize.A4).AddText(text, 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
            var file = s.File(name);
            File.WriteAllBytes(file, builder.Build());
            return file;
        }

        [Fact]
        public void CreateIndexableFile_HoldsTheTextOfEveryPage()
        {
            using (var s = new Session("PDF"))
            {
                s.Open(Pdf(s, "a.pdf", "First page", "Second page"));
                // The reply string is the path of the text file. Page texts are joined with no
                // separator, so the pages "First page" and "Second page" give "First pageSecond
                // page".
                var text = File.ReadAllText(s.Call("CreateIndexableFile").ReadString());
                Assert.Equal("First pageSecond page", text);
            }
        }

        [Fact]
        public void CreateIndexableFile_OfAFileTheLibraryCannotOpen_Fails()
        {
            using (var s = new Session("PDF"))
            {
                var file = s.File("damaged.pdf");
                // The file has only a header line and no body, so the library cannot parse it.
                File.WriteAllText(file, "%PDF-1.4 damaged");
                s.Open(file);
                // The failure reaches the test wrapped in TargetInvocationException. The next
                // assert checks that the session folder still holds only the damaged file, so no
                // partial output was left.
                Assert.Throws<System.Reflection.TargetInvocationException>(() => s.Call("CreateIndexableFile"));
                Assert.Equal(new[] { file }, Directory.GetFiles(s.Dir));
            }
        }

        [Fact]
        public void CreateLINZTiffFrom_WritesEveryPageAt300Dpi()
        {
            using (var s = new Session("PDF"))
            {
                s.Open(Pdf(s, "a.pdf", "One", "Two", "Three"));
                var tiff_file = s.File("out.tif");
                s.Call("CreateLINZTiffFrom", w => w.Write(tiff_file));
                using (var tiff = Tiff.Open(tiff_file, "r"))
                {
                    // Three pages give three TIFF directories, one image per page.
                    Assert.Equal(3, tiff.NumberOfDirectories());
                    Assert.Equal(300.0, tiff.GetField(TiffTag.XRESOLUTION)[0].ToDouble());
                    // A4 here is 595 points wide: 595 / 72 * 300.
                    Assert.Equal(2479, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                }
            }
        }

        [Fact]
        public void GetPreview_RendersPageOneAsPng()
        {
            using (var s = new Session("PDF"))
            {
                var pdf = Pdf(s, "a.pdf", "One", "Two");
                var png = s.File("preview.png");
                // GetPreview takes a source path and a PNG path rather than using the opened
                // document, and replies with a success flag. Bytes 16 to 19 hold the width because
                // the PNG signature takes 8 bytes and the IHDR length and type take 4 bytes each.
                Assert.True(s.Call("GetPreview", w => { w.Write(pdf); w.Write(png); }).ReadBoolean());
                var bytes = File.ReadAllBytes(png);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4));
                // Width at 96 dpi (big-endian in the IHDR chunk): 595 points -> 793 pixels.
                Assert.Equal(793, (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19]);

                // A missing source gives false rather than an exception.
                Assert.False(s.Call("GetPreview", w => { w.Write(s.File("missing.pdf")); w.Write(png); }).ReadBoolean());
            }
        }

        [Fact]
        public void MergeFiles_KeepsTheListOrder()
        {
            using (var s = new Session("PDF"))
            {
                var a = Pdf(s, "a.pdf", "A1", "A2");
                var b = Pdf(s, "b.pdf", "B1");
                var merged = s.File("merged.pdf");
                // The count comes first, then the sources in merge order, then the output path.
                // Sending b before a makes the expected page order B1, A1, A2 rather than
                // file-name order.
                s.Call("MergeFiles", w => { w.Write(2); w.Write(b); w.Write(a); w.Write(merged); });
                using (var doc = PdfDocument.Open(merged))
                    Assert.Equal(new[] { "B1", "A1", "A2" }, doc.GetPages().Select(p => p.Text));
            }
        }

        [Fact]
        public void CreateFile_IsRefusedWithItsMessage()
        {
            using (var s = new Session("PDF"))
            {
                // The reply is a false flag followed by the message, and the target file must not
                // be created.
                var reply = s.Call("CreateFile", w => w.Write(s.File("new.pdf")));
                Assert.False(reply.ReadBoolean());
                Assert.Equal("This file type does not support automatic document creation!", reply.ReadString());
                Assert.False(File.Exists(s.File("new.pdf")));
            }
        }
    }
}
