/*
 * Drives the DWG2PDF converter end to end by launching it as a separate process and checking its
 * exit code, its standard-error text and the PDF it leaves behind. Each test writes a small XML
 * drawing through Drawing, whose active attribute selects the layout to export. It then calls Run
 * with the input and output paths and reads the resulting PDF with PdfPig.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using Xunit;

namespace DWG2PDF.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder for
        /// drawing.xml and out.pdf.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        // Runs DWG2PDF.exe as a user does, in its own process under Mono (CodeBase: the runner shadow-copies).
        static (int code, string error) Run(params string[] args)
        {
            var exe = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(ProgramTests).Assembly.CodeBase).LocalPath), "DWG2PDF.exe");
            // Every argument is wrapped in double quotes, so a path containing spaces still
            // reaches the program as one argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (var p = Process.Start(info))
            {
                // Standard error is read to its end before WaitForExit, so a child that fills the
                // pipe cannot stall while the test waits for it to exit.
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, error);
            }
        }

        string Drawing(string active)
        {
            var file = Path.Combine(_dir, "drawing.xml");
            // The model block holds 'Model note' and the paper layout 'Sheet 1' holds two texts on
            // 297 by 210 paper. Passing 'Sheet 1' selects the paper layout, while a name that
            // matches no layout makes the export fail.
            File.WriteAllText(file, "<drawing active=\"" + active + "\">" +
                "<block name=\"*Model_Space\" layout=\"Model\" tab=\"0\"><text value=\"Model note\"/></block>" +
                "<block name=\"*Paper_Space\" layout=\"Sheet 1\" tab=\"1\" paper=\"297,210\"><text value=\"Site plan\"/>" +
                "<mtext value=\"Drawn by JB\"/></block></drawing>");
            return file;
        }

        [Fact]
        public void ConvertsTheActiveLayoutToAPdfOfItsText()
        {
            var pdf = Path.Combine(_dir, "out.pdf");

            Assert.Equal(0, Run(Drawing("Sheet 1"), pdf).code);

            using (var doc = PdfDocument.Open(pdf))
            {
                var page = Assert.Single(doc.GetPages());
                Assert.Contains("Site plan", page.Text);
                Assert.Contains("Drawn by JB", page.Text);
                // Only the active layout is exported, so the model-space text must be absent from
                // the page.
                Assert.DoesNotContain("Model note", page.Text);
            }
        }

        [Fact]
        public void WrongArgumentCountGivesTheSyntaxAndExitCode1()
        {
            var (code, error) = Run("only-one.xml");

            Assert.Equal(1, code);
            Assert.Contains("Invalid syntax! Expecting DWG2PDF InputFile OutputFile", error);
        }

        [Fact]
        public void MissingInputOrFailedExportLeavesNoPdf()
        {
            var pdf = Path.Combine(_dir, "out.pdf");

            var (code, error) = Run(Path.Combine(_dir, "none.xml"), pdf);
            Assert.Equal(1, code);
            Assert.Contains("Unknown error, Input file does not exist!", error);
            // A missing input must fail before any output file exists.
            Assert.False(File.Exists(pdf));

            // The export fails (the active layout is not in the drawing) after the output was created.
            (code, error) = Run(Drawing("Gone"), pdf);
            Assert.Equal(1, code);
            Assert.Contains("Unknown error, Error number : ", error);
            // The converter must delete the file it had begun writing, not merely avoid creating
            // it.
            Assert.False(File.Exists(pdf));
        }
    }
}
