// Example: the calling program's part. Starts the proxy; over its pipe makes the file if missing,
// opens it and prints its text.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Contracts.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: ProxyDocManagerExample <ProxyDocManager.exe> <XLSX|PDF|DOCX> <file>");
            return 2;
        }
        var file = Path.GetFullPath(args[2]);
        var pipe_name = "pdm-" + Guid.NewGuid().ToString("N");
        var temp = Path.GetTempPath();
        var proxy = Process.Start(args[0], string.Format("{0} {1} \"{2}\" \"{3}\"", pipe_name, args[1], temp, Path.Combine(temp, "pdm.log")));
        using (var pipe = new NamedPipeClientStream(".", pipe_name, PipeDirection.InOut))
        {
            pipe.Connect(30000);
            if (!File.Exists(file))
            {
                var made = Send(pipe, "CreateFile", w => w.Write(file));
                Console.WriteLine("CreateFile -> " + (made.ReadBoolean() ? "true" : "false: " + made.ReadString()));
            }
            var open = Send(pipe, "Open", w => { w.Write(file); w.Write(true); w.Write(false); });
            Console.WriteLine("Open -> " + (open.ReadBoolean() ? "true" : "false: " + open.ReadString()));
            var text = Send(pipe, "CreateIndexableFile", w => { });
            if (text != null)
                Console.WriteLine(File.ReadAllText(text.ReadString()));
        }
        // Closing the pipe ends the proxy.
        proxy.WaitForExit();
        return 0;
    }

    // A frame: the payload's length, then the payload (the command name, then its arguments).
    static SerializingBinaryReader Send(Stream pipe, string command, Action<SerializingBinaryWriter> write_args)
    {
        var payload = new MemoryStream();
        using (var w = new SerializingBinaryWriter(payload))
        {
            w.Write(command);
            write_args(w);
        }
        var frame = new BinaryWriter(pipe);
        frame.Write((int)payload.Length);
        frame.Write(payload.ToArray());
        frame.Flush();
        // The reply: true, its length and its payload; or false, true and the error message.
        var r = new BinaryReader(pipe);
        if (r.ReadBoolean())
            return new SerializingBinaryReader(new MemoryStream(r.ReadBytes(r.ReadInt32())));
        r.ReadBoolean();
        Console.WriteLine(command + " -> error: " + r.ReadString());
        return null;
    }
}
