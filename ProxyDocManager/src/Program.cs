/*
 * Runs as a separate process that serves one document manager over a named pipe. Main takes the
 * pipe name, manager type, temp path and exception-log path from its arguments, and Run builds the
 * manager, wraps it in a Proxy and starts an IpcServer. Pipe callbacks pass raw bytes to
 * OnAsyncMessage, which rebuilds messages framed as a 4-byte length followed by that many bytes
 * and queues each complete one. The Run loop drains that queue on its own thread, and ProcessData
 * calls the Proxy method named in each message and writes a reply. A disconnect signals
 * _stop_running, which ends the loop and disposes the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Contracts;
using Contracts.DocManagement;
using Contracts.IO;
using Contracts.IPC;
using Contracts.Responses;
using Contracts.Serialization;
using ProxyDocManager.Managers;


namespace ProxyDocManager
{
	internal class Program : IpcCallback
	{
		private enum State
		{
			WaitingForSize,
			WaitingForData
		};

		private static string _exception_log = null;
		private readonly List<byte> _current_data = new List<byte>();
		/// <summary>
		/// Starts at 4 because every message begins with its Int32 length; it counts the bytes
		/// still needed for the current part.
		/// </summary>
		private int _expected_size = sizeof(int);
		private readonly List<PipeOp> _pipe_ops = new List<PipeOp>();
		/// <summary>
		/// Signalled whenever the queue has items, and reset under the same lock when the queue is
		/// drained.
		/// </summary>
		private readonly ManualResetEvent _pipe_ops_ready = new ManualResetEvent(false);
		private Proxy _p;
		private readonly ManualResetEvent _stop_running = new ManualResetEvent(false);
		private IpcServer _server;
		private State _state;

		public void OnAsyncConnect(PipeStream pipe, out object state)
		{
			state = new object();
		}

		public void OnAsyncDisconnect(PipeStream pipe, object state)
		{
			_stop_running.Set();
		}

		public void OnAsyncMessage(PipeStream pipe, byte[] data, int bytes, object state)
		{
			// Example: while waiting for the size, a 10-byte callback queues 4 bytes and reads a
			// length of, say, 20, then adds the other 6, leaving 14 to wait for; a later 14-byte
			// callback completes the message.
			var amount_to_queue = Math.Min(bytes, _expected_size);
			_current_data.AddRange(data.Take(amount_to_queue));
			_expected_size -= amount_to_queue;
			if (_expected_size > 0)
				return;

			if (_state == State.WaitingForSize)
			{
				var message_size = BitConverter.ToInt32(_current_data.ToArray(), 0);
				_current_data.Clear();
				// A negative length discards the prefix and waits for a fresh 4-byte prefix.
				if (message_size < 0)
				{
					_expected_size = sizeof(int);
					return;
				}
				_expected_size = message_size;
				_state = State.WaitingForData;

				// The callback held only the prefix, so the body has to come in later callbacks.
				if (amount_to_queue == bytes)
					return;

				_current_data.AddRange(data.Skip(amount_to_queue).Take(bytes - amount_to_queue));
				_expected_size -= _current_data.Count;
				if (_expected_size > 0)
					return;
			}

			try
			{
				QueueOp(pipe, _current_data.ToArray());
			}
			finally
			{
				// Done in finally so the framing restarts at a new length prefix even if queuing
				// throws.
				_state = State.WaitingForSize;
				_expected_size = sizeof(int);
				_current_data.Clear();
			}
		}

		[STAThread]
		private static void Main(string[] args)
		{
			// The argument order is pipe name, manager type, temp path, log path; the log path is
			// stored first so any failure after this point can be logged.
			_exception_log = args[3];
			try
			{
				var pd = new Program();
				AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
				pd.Run(args[0], args[1], args[2]);
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		private static void CurrentDomainOnUnhandledException(object sender,
			UnhandledExceptionEventArgs unhandled_exception_event_args)
		{
			// ExceptionObject may not be an Exception, in which case only the header line is
			// written.
			LogException(unhandled_exception_event_args.ExceptionObject as Exception);
			Environment.Exit(-1);
		}

		private static void LogException(Exception ex)
		{
			var sb = new StringBuilder();
			sb.AppendLine("Unhandled exception in proxy doc manager!");
			if (ex != null)
			{
				sb.AppendLine("Exception:");
				sb.AppendLine(ex.Message);
				sb.AppendLine(ex.StackTrace);
			}
			Contracts.IO.File.AppendAllText(_exception_log, sb.ToString());
		}

		private void QueueOp(PipeStream stream, byte[] data)
		{
			// Locked because callbacks add to the queue on the server's thread while Run drains it
			// on the main thread.
			lock (_pipe_ops)
			{
				_pipe_ops.Add(new PipeOp(stream, data));
				_pipe_ops_ready.Set();
			}
		}

		public void Run(string pipe_name, string manager_type, string temp_path)
		{
			var mgr = CreateManager(manager_type, temp_path);
			_p = new Proxy(mgr);

			// Both pipe buffers are 0x10000 = 65536 bytes, and they are set before the server is
			// constructed.
			IpcServer.SERVER_IN_BUFFER_SIZE = 0x10000;
			IpcServer.SERVER_OUT_BUFFER_SIZE = 0x10000;

			_server = new IpcServer(pipe_name, this, 1);

			while (true)
			{
				// WaitAny returns the lowest signalled index, so queued work (0) is handled before
				// a disconnect (1) when both are set.
				var wait_idx = WaitHandle.WaitAny(new WaitHandle[] {_pipe_ops_ready, _stop_running});
				if (wait_idx == 0)
				{
					List<PipeOp> to_process = null;
					lock (_pipe_ops)
					{
						// Takes a copy and clears the queue under the lock, then processes outside
						// it so callbacks can keep queuing.
						to_process = _pipe_ops.ToList();
						_pipe_ops.Clear();
						_pipe_ops_ready.Reset();
					}
					foreach (var pi in to_process)
						ProcessData(pi.Pipe, pi.Data);
				}
				else if (wait_idx == 1)
					break;
			}
			mgr.Dispose();
			DWGManager.Unitialise();
		}

		private IDocManager CreateManager(string manager_type, string temp_path)
		{
			// Both libraries are licensed before any manager is constructed.
			PDFManager.SetPDFKey("YOUR-PDF-LIBRARY-LICENSE-KEY");
			GemBox.Spreadsheet.SpreadsheetInfo.SetLicense(
				"YOUR-GEMBOX-SPREADSHEET-LICENSE-KEY");

			// DST also needs DWGManager initialised, matching the Unitialise call at the end of
			// Run; an unknown type throws, and Main logs it.
			if (manager_type == "DWG")
			{
				DWGManager.Initialise();
				return new DWGManager(temp_path);
			} 
			if (manager_type == "PDF")
				return new PDFManager(temp_path);
			if (manager_type == "XLSX")
				return new XLSXManager(temp_path);
			if (manager_type == "DOCX")
				return new DOCXManager(temp_path);
			if (manager_type == "DST")
			{
				DWGManager.Initialise();
				return new DSTManager(temp_path);
			} 
			throw new Exception("Unknown manager type!");
		}

		private void ProcessData(PipeStream pipe, byte[] data)
		{
			using (var data_ms = new MemoryStream(data))
			using (var sbr = new SerializingBinaryReader(data_ms))
			{
				var command_name = sbr.ReadString();

				// The first string names a public Proxy method; if no such method exists, the
				// message is dropped and no reply is written.
				var method = _p.GetType().GetMethod(command_name);
				if (method == null)
					return;

				using (var result_ms = new MemoryStream())
				{
					using (var bw = new BinaryWriter(result_ms))
					using (var data_response_ms = new MemoryStream())
					using (var sbw = new SerializingBinaryWriter(data_response_ms))
					{
						// Success reply: true, the payload length as Int32, then the payload
						// bytes. Failure reply: false, true, then the message.
						try
						{
							method.Invoke(_p, new object[] {sbr, sbw});
							bw.Write(true);
							var bytes = data_response_ms.ToArray();
							bw.Write(bytes.Length);
							bw.Write(bytes, 0, bytes.Length);
						}
						catch (Exception ex)
						{
							bw.Write(false);

							// Reflection wraps the method's exception in
							// TargetInvocationException, so walking the inner chain brings in the
							// real cause, with each message on a new line.
							var message = ex.Message;
							var inner_ex = ex.InnerException;
							while (inner_ex != null)
							{
								message += Environment.NewLine + inner_ex.Message;
								inner_ex = inner_ex.InnerException;
							}

							bw.Write(true);
							bw.Write(message);
						}
					}

					// MemoryStream.ToArray still works after the writer has closed result_ms.
					var bytes_to_use = result_ms.ToArray();
					pipe.Write(bytes_to_use, 0, bytes_to_use.Length);
				}
			}
		}

		/// <summary>
		/// Pairs one complete message with the pipe it came from, so the reply goes back on the
		/// same pipe.
		/// </summary>
		public class PipeOp
		{
			public PipeOp(PipeStream p, byte[] data)
			{
				Pipe = p;
				Data = data;
			}

			public PipeStream Pipe { get; set; }
			public byte[] Data { get; set; }
		}
	}
}
