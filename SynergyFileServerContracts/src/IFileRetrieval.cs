/*
 * A disposable contract for reading a stored file whole, in buffered chunks, from a set position,
 * as a Stream, or into another file.
 */
using System;
using System.IO;

namespace SynergyFileServerContracts
{
    public interface IFileRetrieval : IDisposable
    {
        byte[] ReadAllBytes();
        bool Read(byte[] buf, out int read, out bool more_data);
        void SetPosition(long position);
        void SaveTo(string file);
        long Length { get; }
        bool HasLength { get; }
        long Position { get; }
        Stream GetStream();
    }
}
