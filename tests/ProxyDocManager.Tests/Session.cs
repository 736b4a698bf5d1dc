using System;
using System.IO;
using System.Reflection;
using Contracts.DocManagement;
using Contracts.Serialization;

namespace ProxyDocManager.Tests
{
    /// <summary>
    /// Runs commands as the program does: on a Proxy over the manager Program.CreateManager makes
    /// for the type, each command found by name, its arguments and reply in the wire format.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pdm-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IDocManager _manager;
        private readonly Proxy _proxy;

        public Session(string manager_type)
        {
            Directory.CreateDirectory(Dir);
            _manager = (IDocManager)typeof(Program).GetMethod("CreateManager", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new Program(), new object[] { manager_type, Dir });
            _proxy = new Proxy(_manager);
        }

        public string File(string name) => Path.Combine(Dir, name);

        // A failing command throws what the program catches (a TargetInvocationException).
        public SerializingBinaryReader Call(string command, Action<SerializingBinaryWriter> args = null)
        {
            var request = new MemoryStream();
            using (var w = new SerializingBinaryWriter(request))
            {
                w.Write(command);
                args?.Invoke(w);
            }
            request.Position = 0;
            var reader = new SerializingBinaryReader(request);
            reader.ReadString();
            var reply = new MemoryStream();
            typeof(Proxy).GetMethod(command).Invoke(_proxy, new object[] { reader, new SerializingBinaryWriter(reply) });
            reply.Position = 0;
            return new SerializingBinaryReader(reply);
        }

        public void Open(string file)
        {
            var reply = Call("Open", w => { w.Write(file); w.Write(false); w.Write(false); });
            if (!reply.ReadBoolean())
                throw new Exception(reply.ReadString());
        }

        public void Dispose()
        {
            _manager.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
