/*
 * Tests the round trip of uploaded-file data through its serializer and the forwarding of
 * FileOperationLogger to an inner target and a client. Recorder implements IClient by turning each
 * call into one string line, so the exact order and form of the calls can be compared. The second
 * logger test shows that a missing target is passed over.
 */
using Contracts.Data;
using Contracts.ServiceContracts;
using SynergyFileServerContracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace SynergyFileServerContracts.Tests
{
    public class UploadedFileDataTests
    {
        private static string Xml(UploadedFileData d)
        {
            // Serializes into memory and decodes the bytes as UTF-8 to get text that can be
            // compared.
            var ms = new MemoryStream();
            d.Serialize(ms);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        [Fact]
        public void SerializeDeserialize_GivesBackEqualData()
        {
            var data = new UploadedFileData
            {
                index_file = "/tmp/index", doc_type = DocumentType.CAD, has_doc_type = true, file_size = 1234, file_server_id = Guid.NewGuid(), do_store = true,
                used_attributes = new List<EmbeddedFileAttribute> { new EmbeddedFileAttribute { attribute_id = new EntityID(4, 0, Guid.NewGuid()), full_name = "Title", value = "Plan" } },
                document_specific_data = new DocumentSpecificData(),
            };
            var xml = Xml(data);
            var back = UploadedFileData.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            // Matching the re-serialized text checks every serialized field at once; the tuple
            // then spot-checks values.
            Assert.Equal(xml, Xml(back));
            // index_file comes back null, so it does not survive the round trip.
            Assert.Equal((DocumentType.CAD, 1234L, data.file_server_id, "Plan", null), (back.doc_type, back.file_size, back.file_server_id, back.used_attributes[0].value, back.index_file));
        }
    }

    public class FileOperationLoggerTests
    {
        private class Recorder : IClient
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Level name first, then the message, e.g. Detailed:copy.
            /// </summary>
            public void LogMessage(string message, LogLevel level) => Lines.Add(level + ":" + message);
            public void LogException(string message, Exception ex) => Lines.Add(message + ":" + ex.Message);
            public void LogException(Exception exception) => Lines.Add(exception.Message);
        }

        [Fact]
        public void Logs_ToInnerWithThreadAndToClientPlain()
        {
            var inner = new Recorder();
            var client = new Recorder();
            // Suffix the inner target is expected to get; the logger runs on this test thread, so
            // it uses this thread's id.
            var thr = " [Thr " + Thread.CurrentThread.ManagedThreadId + "]";
            using (var log = new FileOperationLogger(inner, client))
            {
                log.LogMessage("copy", LogLevel.Detailed);
                log.LogException("failed", new Exception("e1"));
                log.LogException(new Exception("e2"));
                log.AddCompletedFile();
                log.AddCompletedFile();
                log.AddFailedFile();
                log.LogOperationComplete();
            }
            // The inner target gets the thread suffix after the message and before any exception
            // text, but the bare-exception overload gets none; the summary counts 2 completed and
            // 1 failed.
            Assert.Equal(new[] { "Detailed:copy" + thr, "failed" + thr + ":e1", "e2", "DEBUG_LEVEL2:Operation finished - Completed: 2 Failed: 1" + thr }, inner.Lines);
            Assert.Equal(new[] { "Detailed:copy", "failed:e1", "e2", "DEBUG_LEVEL2:Operation finished - Completed: 2 Failed: 1" }, client.Lines);
        }

        [Fact]
        public void MissingTargetsAreSkipped()
        {
            var client = new Recorder();
            // A null inner target is skipped, and with neither target the call still completes
            // without error.
            new FileOperationLogger(null, client).LogMessage("only client", LogLevel.Error);
            new FileOperationLogger(null).LogException(new Exception("nowhere"));
            Assert.Equal(new[] { "Error:only client" }, client.Lines);
        }
    }
}
