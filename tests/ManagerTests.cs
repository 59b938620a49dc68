/*
 * Tests how IOManager shares one handle per path. The lock belongs to the handle, and the handle
 * outlives a closed context while other contexts remain. ForceClose pulls it from under them, a
 * path that fails to open still yields a context, and Dispose closes.
 */
using System.IO;
using WBFSSync;
using Xunit;

namespace DiskIO.Tests
{
    public class ManagerTests : TempFiles
    {
        [Fact]
        public void ContextsOnOnePathShareTheHandleAndItsLock()
        {
            string path = NewFile(16);
            IIOContext a = Open(path), b = Open(path);

            Assert.Equal(a.Handle, b.Handle);
            Assert.Equal(IORet.RET_IO_OK, a.Lock());
            // b shares a's handle, so it sees a's lock as RET_IO_LOCKED, while a locking twice
            // gets RET_IO_ALREADY_LOCKED.
            Assert.Equal(IORet.RET_IO_LOCKED, b.Lock());
            Assert.Equal(IORet.RET_IO_ALREADY_LOCKED, a.Lock());
            Assert.Equal(IORet.RET_IO_OK, a.Unlock());
            Assert.Equal(IORet.RET_IO_OK, b.Lock());
            a.Close();
            b.Close();
        }

        [Fact]
        public void TheHandleClosesWithTheLastContext()
        {
            string path = NewFile(4);
            IIOContext a = Open(path), b = Open(path);
            a.Close();

            // b still works on the open handle, and a new context shares it with its cached size.
            Assert.Equal(IORet.RET_IO_OK, b.Lock());
            Assert.Equal(IORet.RET_IO_OK, b.Seek(4));
            Assert.Equal(IORet.RET_IO_OK, b.Write(7));
            IIOContext c = Open(path);
            Assert.Equal(b.Handle, c.Handle);
            // The int written through b grew the file to 8 bytes, yet c on the same handle reports
            // 4.
            Assert.Equal(4, c.Length);
            b.Close();
            c.Close();

            // With both gone the next context opens the path anew.
            IIOContext d = Open(path);
            // d opens the path afresh, so the size is read again: 4 plus the 4 byte int gives 8.
            Assert.Equal(8, d.Length);
            d.Close();
        }

        [Fact]
        public void ForceCloseClosesTheHandleUnderTheOtherContexts()
        {
            string path = NewFile(4);
            IIOContext a = Open(path), b = Open(path);
            a.ForceClose();

            // a closed the handle b shares, so b is refused. c gets a newly opened handle, since
            // ReleaseContext removed the path.
            Assert.Equal(IORet.RET_IO_HANDLE_CLOSED, b.Lock());
            IIOContext c = Open(path);
            Assert.Equal(IORet.RET_IO_OK, c.Lock());
            b.Close();
            c.Close();
        }

        [Fact]
        public void APathThatCantBeOpenedGivesAnInvalidContext()
        {
            IIOContext context = null;
            // Appending to a file's path names a child of a file, which can't be opened.
            string log = ErrorLog(() => context = IOManager.CreateIOContext("missing", NewFile(0) + "/none", FileAccess.Read, FileMode.Open));

            Assert.Contains("missing: ERROR_INVALID_HANDLE", log);
            Assert.Equal(IORet.RET_IO_INVALID_HANDLE, context.Lock());
            context.Close();
        }

        [Fact]
        public void DisposeClosesTheContext()
        {
            IIOContext context = Open(NewFile(4));
            Assert.Equal(IORet.RET_IO_OK, context.Lock());
            context.Dispose();

            Assert.True(context.Closed);
            Assert.Equal(IORet.RET_IO_CONTEXT_CLOSED, context.Lock());
        }
    }
}
