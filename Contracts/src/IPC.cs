using System;
using System.IO.Pipes;
using System.Threading;

namespace Contracts.IPC
{
    /// <summary>
    /// What a pipe server tells its owner: a client connected, bytes arrived, the client went.
    /// </summary>
    public interface IpcCallback
    {
        void OnAsyncConnect(PipeStream pipe, out object state);
        void OnAsyncMessage(PipeStream pipe, byte[] data, int bytes, object state);
        void OnAsyncDisconnect(PipeStream pipe, object state);
    }

    /// <summary>
    /// Listens on a named pipe from its constructor, with up to the given number of instances,
    /// each serving one client on a background thread.
    /// </summary>
    public class IpcServer
    {
        public static int SERVER_IN_BUFFER_SIZE = 0x1000;
        public static int SERVER_OUT_BUFFER_SIZE = 0x1000;

        private readonly string _pipe_name;
        private readonly IpcCallback _callback;
        private readonly int _instances;

        public IpcServer(string pipe_name, IpcCallback callback, int instances)
        {
            _pipe_name = pipe_name;
            _callback = callback;
            _instances = instances;
            for (var i = 0; i < instances; i++)
            {
                new Thread(Serve) { IsBackground = true }.Start();
            }
        }

        private void Serve()
        {
            // The pipe is left open after the client goes: the owner may still be writing its last
            // reply, and it ends the process on disconnect.
            var pipe = new NamedPipeServerStream(_pipe_name, PipeDirection.InOut, _instances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, SERVER_IN_BUFFER_SIZE, SERVER_OUT_BUFFER_SIZE);
            pipe.WaitForConnection();
            _callback.OnAsyncConnect(pipe, out var state);
            var buffer = new byte[SERVER_IN_BUFFER_SIZE];
            int read;
            while ((read = ReadSome(pipe, buffer)) > 0)
            {
                // The callback gets exactly the bytes of this read.
                var data = new byte[read];
                Array.Copy(buffer, data, read);
                _callback.OnAsyncMessage(pipe, data, read, state);
            }
            _callback.OnAsyncDisconnect(pipe, state);
        }

        private static int ReadSome(PipeStream pipe, byte[] buffer)
        {
            try
            {
                return pipe.Read(buffer, 0, buffer.Length);
            }
            catch (System.IO.IOException)
            {
                // A broken pipe is a disconnect.
                return 0;
            }
        }
    }
}
