using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Contracts
{
    public static class DictionaryHelper
    {
        /// <summary>
        /// Adds the key when it is missing; an existing key keeps its value unless replace is set.
        /// Returns true when the value was stored.
        /// </summary>
        public static bool TryAdd<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, TValue value, bool replace = false)
        {
            if (dictionary.ContainsKey(key) && !replace)
            {
                return false;
            }
            dictionary[key] = value;
            return true;
        }
    }

    /// <summary>
    /// The folder the product keeps its temporary files in: the TEMP_PATH setting when given,
    /// else the system's temporary folder. It is created on first use.
    /// </summary>
    public class TempPathHelper
    {
        public static TempPathHelper Instance { get; } = new TempPathHelper();

        public string TempPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("TEMP_PATH");
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = System.IO.Path.GetTempPath();
                }
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public static class StreamHelper
    {
        /// <summary>
        /// A reader that leaves the stream open when it is disposed.
        /// </summary>
        public static BinaryReader CreateBinaryReader(Stream stream)
        {
            return new BinaryReader(stream, Encoding.UTF8, true);
        }

        /// <summary>
        /// A writer that leaves the stream open when it is disposed.
        /// </summary>
        public static BinaryWriter CreateBinaryWriter(Stream stream)
        {
            return new BinaryWriter(stream, Encoding.UTF8, true);
        }
    }

    public class RijndaelParameters
    {
        public int block_size;
        public byte[] iv;
        public int key_length;
        public byte[] key;
    }

    /// <summary>
    /// Encrypts what is written to the wrapped stream and decrypts what is read from it, with the
    /// given Rijndael parameters. Each direction is one encrypted stream for the whole connection:
    /// Flush passes on the complete blocks written so far, and the final block is written on Dispose.
    /// </summary>
    public class EncryptingStream : Stream
    {
        private readonly Stream _inner;
        private readonly RijndaelManaged _rijndael;
        private CryptoStream _reader;
        private CryptoStream _writer;

        public EncryptingStream(Stream stream, RijndaelParameters parameters)
        {
            _inner = stream;
            _rijndael = new RijndaelManaged
            {
                BlockSize = parameters.block_size,
                KeySize = parameters.key_length * 8,
                Key = parameters.key,
                IV = parameters.iv,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanWrite => _inner.CanWrite;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_reader == null)
            {
                _reader = new CryptoStream(new NonClosingStream(_inner), _rijndael.CreateDecryptor(), CryptoStreamMode.Read);
            }
            return _reader.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_writer == null)
            {
                _writer = new CryptoStream(new NonClosingStream(_inner), _rijndael.CreateEncryptor(), CryptoStreamMode.Write);
            }
            _writer.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            _inner.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _writer?.Dispose();
                _inner.Flush();
                _reader?.Dispose();
                _rijndael.Dispose();
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Keeps a CryptoStream from closing the wrapped stream when a block ends.
        /// </summary>
        private class NonClosingStream : Stream
        {
            private readonly Stream _s;
            public NonClosingStream(Stream s) { _s = s; }
            public override bool CanRead => _s.CanRead;
            public override bool CanWrite => _s.CanWrite;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => _s.Read(buffer, offset, count);
            public override void Write(byte[] buffer, int offset, int count) => _s.Write(buffer, offset, count);
            public override void Flush() => _s.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Writes each known type under its full CLR name and assembly, so data contracts from any of
    /// the product's assemblies read back without a known-types list.
    /// </summary>
    public class CustomDataContractResolver : DataContractResolver
    {
        public override bool TryResolveType(Type type, Type declared_type, DataContractResolver known_type_resolver, out XmlDictionaryString type_name, out XmlDictionaryString type_namespace)
        {
            if (known_type_resolver.TryResolveType(type, declared_type, null, out type_name, out type_namespace))
            {
                return true;
            }
            var dictionary = new XmlDictionary();
            type_name = dictionary.Add(type.FullName);
            type_namespace = dictionary.Add(type.Assembly.FullName);
            return true;
        }

        public override Type ResolveName(string type_name, string type_namespace, Type declared_type, DataContractResolver known_type_resolver)
        {
            return known_type_resolver.ResolveName(type_name, type_namespace, declared_type, null)
                ?? Type.GetType(type_name + ", " + type_namespace);
        }
    }

    /// <summary>
    /// Runs the external project tool of a given version. Its path comes from the setting
    /// TD_PROJECT_TOOL_&lt;version&gt; (an environment variable).
    /// </summary>
    public static class TDProjectVersionHelper
    {
        public static void RunTDProjectTool(int version, string args)
        {
            var tool = Environment.GetEnvironmentVariable("TD_PROJECT_TOOL_" + version);
            if (string.IsNullOrWhiteSpace(tool))
            {
                throw new InvalidOperationException("No project tool is set up for version " + version);
            }
            using (var process = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
