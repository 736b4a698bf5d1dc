/*
 * Runs the built ProxyDocManager executable as a separate process and drives it over a named pipe.
 * Each command is a length-prefixed frame holding the command name and its arguments, and each
 * reply starts with a one-byte success flag. Every test instance gets its own temp folder and pipe
 * name from a Guid, so repeated or parallel runs do not collide, and the folder is deleted on
 * dispose. One test calls Program.OnAsyncMessage directly and reads its private queue by
 * reflection instead of starting the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Contracts.Serialization;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace ProxyDocManager.Tests
{
    // The started program over its named pipe, as the calling program drives it.
    public class PipeTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pdm-pipe-" + Guid.NewGuid().ToString("N"));
        private readonly string _pipe_name = "pdm-" + Guid.NewGuid().ToString("N");

        public PipeTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The arguments are the pipe name, the manager type, the working folder and the exception
        /// log path. The two paths are quoted because the temp path may contain spaces.
        /// </summary>
        private Process Start(string manager_type)
        {
            // Beside the test dll (the runner may run a shadow copy of the assemblies).
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProxyDocManager.exe");
            return Process.Start(new ProcessStartInfo(exe, string.Format("{0} {1} \"{2}\" \"{3}\"",
                _pipe_name, manager_type, _dir, Path.Combine(_dir, "exceptions.log"))) { UseShellExecute = false });
        }

        /// <summary>
        /// Serializes the command name and then the arguments into a payload, then prefixes it with
        /// its length as a 4-byte little-endian Int32 from BinaryWriter. For example, a 20-byte
        /// payload becomes a 24-byte frame.
        /// </summary>
        private static byte[] Frame(string command, Action<SerializingBinaryWriter> args)
        {
            var payload = new MemoryStream();
            using (var w = new SerializingBinaryWriter(payload))
            {
                w.Write(command);
                args(w);
            }
            var frame = new MemoryStream();
            using (var w = new BinaryWriter(frame))
            {
                w.Write((int)payload.Length);
                w.Write(payload.ToArray());
            }
            return frame.ToArray();
        }

        private static void Send(Stream pipe, byte[] bytes, int from, int count)
        {
            // Flushing after each write makes each piece go out on its own, so the split sends
            // below reach the program as separate pieces.
            pipe.Write(bytes, from, count);
            pipe.Flush();
        }

        // Waits for a reply's first byte, the success flag (from a read already begun, if given); the
        // rest of the reply comes in the same write.
        private static BinaryReader Reply(Stream pipe, bool ok, byte[] flag = null, Task<int> read = null)
        {
            flag = flag ?? new byte[1];
            read = read ?? pipe.ReadAsync(flag, 0, 1);
            // The 30-second limit makes a program that never answers fail the test instead of
            // hanging it.
            Assert.True(read.Wait(30000), "no reply");
            Assert.Equal(1, read.Result);
            Assert.Equal(ok, flag[0] != 0);
            // The reader wraps the pipe itself, so the caller's next reads take the rest of this
            // reply straight from the stream.
            return new BinaryReader(pipe);
        }

        [Fact]
        public void Program_ServesFramesUntilTheClientGoes()
        {
            var pdf = Path.Combine(_dir, "a.pdf");
            var builder = new PdfDocumentBuilder();
            builder.AddPage(PageSize.A4).AddText("Hello pipe", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700),
                builder.AddStandard14Font(Standard14Font.Helvetica));
            File.WriteAllBytes(pdf, builder.Build());

            var proxy = Start("PDF");
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _pipe_name, PipeDirection.InOut))
                {
                    pipe.Connect(30000);

                    // A frame split across reads, the size prefix itself in two pieces.
                    var open = Frame("Open", w => { w.Write(pdf); w.Write(true); w.Write(false); });
                    // The frame goes out as bytes 0-1, then 2-6, then the rest. The 4-byte size
                    // prefix therefore arrives as 2 + 2 bytes, and the second piece also carries
                    // the payload's first 3 bytes.
                    Send(pipe, open, 0, 2);
                    // The pauses give the program time to take in each piece before the next one
                    // is sent.
                    System.Threading.Thread.Sleep(200);
                    Send(pipe, open, 2, 5);
                    System.Threading.Thread.Sleep(200);
                    Send(pipe, open, 7, open.Length - 7);
                    var reply = Reply(pipe, true);
                    Assert.Equal(1, reply.ReadInt32());
                    Assert.True(reply.ReadBoolean());

                    // An unknown command gets no reply: the read waiting gets the next command's.
                    var unknown = Frame("NoSuchCommand", w => w.Write("x"));
                    Send(pipe, unknown, 0, unknown.Length);
                    var flag = new byte[1];
                    var read = pipe.ReadAsync(flag, 0, 1);
                    // No byte within a second shows that the unknown frame got no reply. The
                    // pending read is then handed to Reply, so the byte it receives is counted as
                    // the CreateIndexableFile reply.
                    Assert.False(read.Wait(1000));
                    var index = Frame("CreateIndexableFile", w => { });
                    Send(pipe, index, 0, index.Length);
                    reply = Reply(pipe, true, flag, read);
                    reply.ReadInt32();
                    Assert.Equal("Hello pipe", File.ReadAllText(reply.ReadString()));

                    // A failing command: false, true, then the message with the inner messages.
                    var csv = Frame("CreateCSV", w => w.Write(Path.Combine(_dir, "a.csv")));
                    Send(pipe, csv, 0, csv.Length);
                    reply = Reply(pipe, false);
                    Assert.True(reply.ReadBoolean());
                    // Splitting on the newline must give exactly two lines: the outer message,
                    // then the inner one.
                    var lines = reply.ReadString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    Assert.Equal(2, lines.Length);
                    Assert.Equal("Can't convert to CSV for this file format", lines[1]);
                }
                // The client has gone: the program ends.
                Assert.True(proxy.WaitForExit(30000));
                // Exit code 0 shows the program ended normally once the client disconnected.
                Assert.Equal(0, proxy.ExitCode);
            }
            finally
            {
                // Kills a program still running after a failed assert, so it does not outlive the
                // test while holding the pipe.
                if (!proxy.HasExited)
                    proxy.Kill();
            }
        }

        [Fact]
        public void Program_QueuesOnlyTheBytesOfARead()
        {
            // One read: a frame's size prefix and its 3-byte payload, in a larger buffer.
            var buffer = Enumerable.Repeat((byte)0xEE, 64).ToArray();
            // The buffer holds size 3 in little-endian at bytes 0-3 and the payload at bytes 4-6.
            // Bytes 7-63 stay as 0xEE filler.
            BitConverter.GetBytes(3).CopyTo(buffer, 0);
            new byte[] { 1, 2, 3 }.CopyTo(buffer, 4);
            var program = new Program();
            // The value 7 is the number of bytes read (4 + 3). The queued payload must stop there
            // and carry none of the filler.
            program.OnAsyncMessage(null, buffer, 7, null);
            // The queue is private, so it is read by reflection, and renaming _pipe_ops breaks
            // this test.
            var ops = (List<Program.PipeOp>)typeof(Program).GetField("_pipe_ops", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);
            Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(ops).Data);
        }

        [Fact]
        public void Program_UnknownManagerType_WritesTheExceptionLog()
        {
            // ODT is a manager type the program does not accept. The program is expected to exit
            // on its own and write the log path given as its last argument.
            var proxy = Start("ODT");
            Assert.True(proxy.WaitForExit(30000));
            var log = File.ReadAllText(Path.Combine(_dir, "exceptions.log"));
            Assert.StartsWith("Unhandled exception in proxy doc manager!", log);
            Assert.Contains("Unknown manager type!", log);
        }
    }
}
