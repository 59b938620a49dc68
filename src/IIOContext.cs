/*
 * Declares what each context offers: positioning, locking and closing, blocking and background
 * array I/O, disk queries, and typed reads and writes. Most calls answer with an IORet. The typed
 * reads and disk queries return a value instead and, as the tests check, leave their code in
 * Result.
 */
using System;
using System.IO;

namespace WBFSSync
{
    /// <summary>
    /// A named view on a file or disk, as IOManager hands it out; see IOContext.
    /// </summary>
    public interface IIOContext : IDisposable
    {
        string Name { get; }
        string Path { get; }
        int Handle { get; }
        long Position { get; }
        long Length { get; }
        int Result { get; }
        /// <summary>
        /// True while a background request runs. Callers poll it before reading Result or starting
        /// another request, which is refused with RET_IO_ALREADY_WORKING meanwhile.
        /// </summary>
        bool Working { get; }
        bool Closed { get; }
        bool CanWork { get; }
        bool Locked { get; }

        IORet Seek(long pos, SeekOrigin origin);
        IORet Seek(long pos);
        IORet SetEOF();

        IORet Close();
        IORet ForceClose();
        IORet PrepareForAsync();
        IORet FreeAsync();
        IORet Lock();
        IORet Unlock();

        /// <summary>
        /// Counts are in elements, not bytes. The tests use byte, sbyte, short, ushort, int, uint,
        /// long, ulong and char arrays, and get RET_IO_INVALIDARG for float.
        /// </summary>
        IORet Read(Array buffer, long pos, int count);
        IORet Read(Array buffer, int count);
        IORet Write(Array buffer, long pos, int count);
        IORet Write(Array buffer, int count);
        IORet ReadAsync(Array buffer, long pos, int count);
        IORet ReadAsync(Array buffer, int count);
        IORet WriteAsync(Array buffer, long pos, int count);
        IORet WriteAsync(Array buffer, int count);

        PARTITION_INFORMATION GetPartitionInformation();
        DISK_GEOMETRY GetDiskGeometry();

        byte ReadByte();
        char ReadChar();
        int ReadInt32();
        uint ReadUInt32();
        short ReadInt16();
        ushort ReadUInt16();
        long ReadInt64();
        ulong ReadUInt64();
        string ReadString(bool unicode);
        string ReadString(bool unicode, int max);

        IORet Write(byte v);
        IORet Write(char v);
        IORet Write(short v);
        IORet Write(ushort v);
        IORet Write(int v);
        IORet Write(uint v);
        IORet Write(long v);
        IORet Write(ulong v);
        IORet Write(string s, bool unicode);
    }
}
