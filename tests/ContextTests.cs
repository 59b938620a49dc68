/*
 * Tests single contexts against temporary files: seeking and truncating, and array and typed round
 * trips checked against the bytes on disk. They also cover background requests and their end on
 * close, and geometry derived from an image's size. The last tests check refusals when writing
 * read-only or working without the lock. Most tests lock through Locked first, since positioning
 * and data calls expect the lock. They close the context at the end so IOManager can drop the
 * shared handle.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WBFSSync;
using Xunit;

namespace DiskIO.Tests
{
    public class ContextTests : TempFiles
    {
        /// <summary>
        /// Opens and locks in one step, failing the test at once if the lock is refused.
        /// </summary>
        IIOContext Locked(string path)
        {
            IIOContext context = Open(path);
            Assert.Equal(IORet.RET_IO_OK, context.Lock());
            return context;
        }

        [Fact]
        public void SeekFromEachOriginAndSetEOF()
        {
            string path = NewFile(0);
            byte[] bytes = new byte[100];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)i;
            File.WriteAllBytes(path, bytes);
            IIOContext context = Locked(path);

            Assert.Equal(IORet.RET_IO_OK, context.Seek(10, SeekOrigin.Begin));
            // Current adds to where the Begin seek left off, 10 + 5 = 15, and each byte holds its
            // own offset, so the read returns 15.
            Assert.Equal(IORet.RET_IO_OK, context.Seek(5, SeekOrigin.Current));
            Assert.Equal(15, context.ReadByte());
            // End counts back from the 100 byte length: 100 - 8 = 92, and the byte there is 92.
            Assert.Equal(IORet.RET_IO_OK, context.Seek(-8, SeekOrigin.End));
            Assert.Equal(92, context.Position);
            Assert.Equal(92, context.ReadByte());

            Assert.Equal(IORet.RET_IO_OK, context.Seek(-8, SeekOrigin.End));
            // SetEOF cuts the file at the position, and Length reflects the 92 bytes at once.
            Assert.Equal(IORet.RET_IO_OK, context.SetEOF());
            Assert.Equal(92, context.Length);
            // Seeking past the end is allowed, and SetEOF there grows the file to 200, which
            // FileInfo confirms after the close.
            Assert.Equal(IORet.RET_IO_OK, context.Seek(200));
            Assert.Equal(IORet.RET_IO_OK, context.SetEOF());
            Assert.Equal(200, context.Length);
            context.Close();
            Assert.Equal(200, new FileInfo(path).Length);
        }

        /// <summary>
        /// Writes data at pos and reads it into a new array, checking the values and that Position
        /// ends pos plus the byte span. It then compares a raw copy of the array's bytes with what
        /// a separate FileStream reads, so element size and byte order on disk are checked too.
        /// </summary>
        static void RoundTrip<T>(IIOContext context, string path, long pos, T[] data)
        {
            byte[] expected = new byte[Buffer.ByteLength(data)];
            Assert.Equal(IORet.RET_IO_OK, context.Write(data, pos, data.Length));
            Assert.Equal(pos + expected.Length, context.Position);
            T[] back = new T[data.Length];
            Assert.Equal(IORet.RET_IO_OK, context.Read(back, pos, data.Length));
            Assert.Equal(pos + expected.Length, context.Position);
            Assert.Equal(data, back);

            Buffer.BlockCopy(data, 0, expected, 0, expected.Length);
            byte[] onDisk = new byte[expected.Length];
            // FileShare.ReadWrite lets this stream open while the context still holds the file for
            // reading and writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = pos;
                stream.Read(onDisk, 0, onDisk.Length);
            }
            Assert.Equal(expected, onDisk);
        }

        [Fact]
        public void ArraysOfEachElementTypeRoundTrip()
        {
            string path = NewFile(0);
            IIOContext context = Locked(path);

            // Regions leave gaps and never overlap: the shorts at 11 end at 15, and the longs at
            // 43 end at 59. That way each write is checked on its own bytes.
            RoundTrip(context, path, 3, new byte[] { 1, 255, 3 });
            RoundTrip(context, path, 7, new sbyte[] { -1, 2, -128 });
            RoundTrip(context, path, 11, new short[] { -2, 30000 });
            RoundTrip(context, path, 17, new ushort[] { 65535, 1 });
            RoundTrip(context, path, 23, new int[] { -5, int.MaxValue });
            RoundTrip(context, path, 33, new uint[] { uint.MaxValue, 9 });
            RoundTrip(context, path, 43, new long[] { long.MinValue, 11 });
            RoundTrip(context, path, 61, new ulong[] { ulong.MaxValue, 13 });
            // The chars take two bytes each on disk, including ones outside ASCII.
            RoundTrip(context, path, 79, new char[] { 'ł', 'b', '€' });

            Assert.Equal(IORet.RET_IO_INVALIDARG, context.Write(new float[] { 1 }, 0, 1));
            Assert.Equal(IORet.RET_IO_INVALIDARG, context.Read(new float[1], 0, 1));
            context.Close();
        }

        /// <summary>
        /// Polls Working every millisecond with no timeout, so a request that never finishes hangs
        /// the test.
        /// </summary>
        static void WaitWhileWorking(IIOContext context)
        {
            while (context.Working)
                Thread.Sleep(1);
        }

        [Fact]
        public void BackgroundWriteThenRead()
        {
            IIOContext context = Locked(NewFile(0));
            // 1 << 20 ints is 4,194,304 bytes, a write large enough that it is still running when
            // the next request is made, which the next assertion depends on.
            int[] data = new int[1 << 20];
            for (int i = 0; i < data.Length; i++)
                data[i] = i * 7;
            int[] back = new int[data.Length];

            context.PrepareForAsync();
            try
            {
                Assert.Equal(IORet.RET_IO_OK, context.WriteAsync(data, 0, data.Length));
                Assert.Equal(IORet.RET_IO_ALREADY_WORKING, context.ReadAsync(back, 8, data.Length));
                WaitWhileWorking(context);
                Assert.Equal(0, context.Result);
                // After the write, Position stands past all the data, 4,194,304 bytes.
                Assert.Equal(data.Length * 4L, context.Position);

                Assert.Equal(IORet.RET_IO_OK, context.ReadAsync(back, 0, data.Length));
                WaitWhileWorking(context);
                Assert.Equal(0, context.Result);
                Assert.Equal(data, back);
            }
            finally
            {
                // FreeAsync is in finally so the worker is released even when an assertion fails.
                context.FreeAsync();
            }
            context.Close();
        }

        [Fact]
        public void CloseStopsTheBackgroundWorker()
        {
            IIOContext idle = Locked(NewFile(0));
            idle.PrepareForAsync();
            // Reflection reaches the private asyncThread field to check that Close lets the worker
            // end, so renaming that field breaks this test.
            Thread worker = (Thread)idle.GetType().GetField("asyncThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(idle);
            idle.Close();
            // The 5 second limit turns a worker that keeps running into a failure instead of a
            // hang.
            Assert.True(worker.Join(5000));

            // A request still running is aborted; FreeAsync afterwards must not wait for it.
            IIOContext busy = Locked(NewFile(0));
            busy.PrepareForAsync();
            // 1 << 22 ints, 16 MiB, so the request is still running when Close comes.
            Assert.Equal(IORet.RET_IO_OK, busy.WriteAsync(new int[1 << 22], 0, 1 << 22));
            busy.Close();
            // Running FreeAsync on a task with a 5 second limit makes a wait on the aborted
            // request fail the test rather than hang it.
            Assert.True(Task.Run(() => busy.FreeAsync()).Wait(5000));
        }

        [Fact]
        public void TypedValuesAndStringsRoundTrip()
        {
            IIOContext context = Locked(NewFile(0));
            Assert.Equal(IORet.RET_IO_OK, context.Write((byte)0xAB));
            Assert.Equal(IORet.RET_IO_OK, context.Write('ł'));
            Assert.Equal(IORet.RET_IO_OK, context.Write((short)-12345));
            Assert.Equal(IORet.RET_IO_OK, context.Write((ushort)54321));
            Assert.Equal(IORet.RET_IO_OK, context.Write(-123456789));
            Assert.Equal(IORet.RET_IO_OK, context.Write(3000000000u));
            Assert.Equal(IORet.RET_IO_OK, context.Write(-1234567890123L));
            Assert.Equal(IORet.RET_IO_OK, context.Write(18000000000000000000ul));
            Assert.Equal(IORet.RET_IO_OK, context.Write("bytes é", false));
            // Write(string) adds no terminator, and ReadString stops at the zero written after
            // each string.
            Assert.Equal(IORet.RET_IO_OK, context.Write((byte)0));
            Assert.Equal(IORet.RET_IO_OK, context.Write("wide ł", true));
            Assert.Equal(IORet.RET_IO_OK, context.Write('\0'));
            Assert.Equal(IORet.RET_IO_OK, context.Write("capped", false));
            long end = context.Position;
            // Byte 1, char 2, short 2, ushort 2, int 4, uint 4, long 8, ulong 8. Then "bytes é" as
            // 7 bytes plus its zero byte is 8. "wide ł" as 12 bytes plus its 2 byte '\0' is 14.
            // "capped" is 6 with no terminator.
            Assert.Equal(1 + 2 + 2 + 2 + 4 + 4 + 8 + 8 + 8 + 14 + 6, end);

            Assert.Equal(IORet.RET_IO_OK, context.Seek(0));
            Assert.Equal(0xAB, context.ReadByte());
            Assert.Equal('ł', context.ReadChar());
            Assert.Equal(-12345, context.ReadInt16());
            Assert.Equal(54321, context.ReadUInt16());
            Assert.Equal(-123456789, context.ReadInt32());
            Assert.Equal(3000000000u, context.ReadUInt32());
            Assert.Equal(-1234567890123L, context.ReadInt64());
            Assert.Equal(18000000000000000000ul, context.ReadUInt64());
            Assert.Equal("bytes é", context.ReadString(false));
            Assert.Equal("wide ł", context.ReadString(true));
            // With a maximum the read stops after 3 of the 6 bytes, so Position ends 3 short of
            // end.
            Assert.Equal("cap", context.ReadString(false, 3));
            Assert.Equal(end - 3, context.Position);
            context.Close();
        }

        [Fact]
        public void GeometryAndPartitionComeFromTheImageSize()
        {
            // Exactly 2 cylinders of 255 tracks of 63 sectors of 512 bytes, plus 1024 bytes that
            // fill no whole cylinder. Expecting 2 shows the remainder is dropped.
            long size = 2L * 255 * 63 * 512 + 1024;
            IIOContext context = Locked(NewFile(size));

            DISK_GEOMETRY geometry = context.GetDiskGeometry();
            Assert.Equal(0, context.Result);
            Assert.Equal(2, geometry.Cylinders);
            Assert.Equal(255u, geometry.TracksPerCylinder);
            Assert.Equal(63u, geometry.SectorsPerTrack);
            Assert.Equal(512u, geometry.BytesPerSector);
            Assert.Equal(12, geometry.MediaType);

            PARTITION_INFORMATION partition = context.GetPartitionInformation();
            Assert.Equal(0, context.Result);
            Assert.Equal(0, partition.StartingOffset);
            // The partition spans the whole image, including the 1024 bytes the geometry leaves
            // out.
            Assert.Equal(size, partition.PartitionLength);
            context.Close();
        }

        [Fact]
        public void AnArrayWriteThroughAReadOnlyContextFails()
        {
            // Opened read-only, so the lock succeeds but the write itself fails.
            IIOContext context = Open(NewFile(4), FileAccess.Read);
            Assert.Equal(IORet.RET_IO_OK, context.Lock());

            IORet ret = IORet.RET_IO_OK;
            // ErrorLog captures standard error, where Log writes, so the logged id can be checked.
            string log = ErrorLog(() => ret = context.Write(new byte[] { 1, 2 }, 0, 2));
            Assert.Equal(IORet.RET_IO_ERROR_WRITING, ret);
            Assert.NotEqual(0, context.Result);
            Assert.Contains("-1013", log);
            context.Close();
        }

        [Fact]
        public void WorkWithoutTheLockIsRefusedAndLogged()
        {
            IIOContext context = Open(NewFile(8));
            string log = ErrorLog(() =>
            {
                Assert.Equal(IORet.RET_IO_UNLOCKED, context.Seek(0, SeekOrigin.End));
                Assert.Equal(IORet.RET_IO_UNLOCKED, context.SetEOF());
                Assert.Equal(IORet.RET_IO_UNLOCKED, context.Read(new byte[1], 0, 1));
                Assert.Equal(IORet.RET_IO_UNLOCKED, context.Write(new byte[1], 1));
                Assert.Equal(IORet.RET_IO_UNLOCKED, context.WriteAsync(new byte[1], 1));
                Assert.Equal(IORet.RET_IO_UNLOCKED, context.Write(1));
                // A typed read can't answer with an IORet, so the refused read gives 0 and leaves
                // the refusal's id in Result.
                Assert.Equal(0, context.ReadInt64());
                Assert.Equal((int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED, context.Result);
                // Called only so it logs too; its result is not checked.
                context.GetDiskGeometry();
            });
            // The sender in the log line is the file name, because Open names each context after
            // its file.
            Assert.Contains(Path.GetFileName(context.Path) + ": ERROR_CONTEXT_NOT_LOCKED (-1001)", log);
            context.Close();
        }
    }
}
