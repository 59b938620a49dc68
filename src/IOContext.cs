/*
 * Wraps one shared Handle in a per-context cursor that reads and writes typed data through Win32
 * ReadFile, WriteFile, SetFilePointerEx, SetEndOfFile and DeviceIoControl. Each context keeps its
 * own position, while the Handle caches the OS file pointer in handle.position, so a seek reaches
 * the OS only when the two differ. Each read, write, seek and device query first checks that this
 * context holds the handle's lock, taken with Lock and dropped with Unlock. PrepareForAsync starts
 * a polling worker that runs the same synchronous Read and Write for ReadAsync and WriteAsync,
 * with the THREADINFO field as the mailbox. Close or ForceClose stops the worker, unlocks, hands
 * the context back to IOManager and clears all state.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
using Log;

// The I/O Context

namespace WBFSSync
{
    /// <summary>
    /// One context is a cursor over a Handle that other contexts can also use. handle.locked lives
    /// on the shared Handle and lockedByMe on this context, and CantWorkInLock tells the two cases
    /// apart. Outcomes come back as IORet values, and the Win32 error code or 0 is kept in result
    /// for Result.
    /// </summary>
    class IOContext:IIOContext, IDisposable
    {
        #region Background Thread Code

        /// <summary>
        /// Mailbox shared by the caller's thread and the worker. It is a struct held in a field and
        /// always reached as threadinfo.x, so both threads change the same field in place rather
        /// than copies.
        /// </summary>
        struct THREADINFO
        {
            /// <summary>
            /// Buffer the worker hands to Read or Write. It is held only by reference, so the
            /// caller's array is filled or sent directly.
            /// </summary>
            public Array array;
            /// <summary>
            /// Element count of array, not bytes; Read and Write multiply it by the element size.
            /// </summary>
            public int count;
            /// <summary>
            /// 0 means idle, 1 means read and 2 means write. Setting it to 1 or 2 is the signal
            /// that starts the worker.
            /// </summary>
            public byte operation;
            /// <summary>
            /// Read only at the top of the worker loop, so a request that is already running
            /// finishes before the thread exits.
            /// </summary>
            public bool kill_thread;

            /// <summary>
            /// Set by the worker as its last action. FreeAsync waits on it, and PrepareForAsync
            /// clears it by building a fresh THREADINFO.
            /// </summary>
            public bool thread_returned;
        }

        /// <summary>
        /// Replaced wholesale by PrepareForAsync, which discards any request left over from an
        /// earlier worker.
        /// </summary>
        THREADINFO threadinfo = new THREADINFO();
        /// <summary>
        /// Stays null until PrepareForAsync runs, and FreeAsync sets it back to null. Close and
        /// ForceClose only call Abort on it while working is true.
        /// </summary>
        Thread asyncThread = null;

        /// <summary>
        /// Worker loop. It polls operation about once a millisecond and runs the synchronous Read
        /// or Write at the current position. Those calls do their own lock check and advance
        /// position and handle.position. The IORet they return is dropped, so a caller learns the
        /// outcome from Result and Position once Working turns false.
        /// </summary>
        private void AsyncRoutine()
        {
            
            while (!threadinfo.kill_thread)
            {
                if(threadinfo.operation == 1)
                {
                    Read(threadinfo.array, threadinfo.count);
                    // operation is cleared before working. If the order were swapped, a caller
                    // that sees Working false could post a new request, and this line would then
                    // wipe it out.
                    threadinfo.operation = 0;
                    working = false;
                }
                else if (threadinfo.operation == 2)
                {
                    // Same path as the read branch, but with operation 2 from WriteAsync.
                    Write(threadinfo.array, threadinfo.count);
                    threadinfo.operation = 0;
                    working = false;
                }
                else
                    System.Threading.Thread.Sleep(1);
            }
            // Runs only after kill_thread has been seen, never while a request is in progress.
            threadinfo.thread_returned = true;
        }
        #endregion
        /// <summary>
        /// Used as the source name in every log message. Close blanks it.
        /// </summary>
        public string name = "";
        /// <summary>
        /// The shared OS handle record. This class uses its handle, name, size, position, locked,
        /// closed and valid members. Close sets the field to null, so Path, Handle and Length
        /// dereference null after Close.
        /// </summary>
        public Handle handle = null;
        /// <summary>
        /// This context's own byte offset. It can differ from handle.position when another context
        /// has moved the shared pointer, and Seek brings the two back in line.
        /// </summary>
        public long position = 0;
        /// <summary>
        /// 0 after success. On failure it holds the Win32 last error, or the
        /// ERROR_CONTEXT_NOT_LOCKED MessageIDs value in the read helpers and device queries.
        /// </summary>
        public int result = 0;
        /// <summary>
        /// True from the moment ReadAsync or WriteAsync posts a request until the worker finishes
        /// it.
        /// </summary>
        public bool working = false;
        /// <summary>
        /// True only between a successful Lock and the next Unlock, Close or ForceClose.
        /// </summary>
        public bool lockedByMe = false;
        /// <summary>
        /// Once set, it only changes if the object is used again after Close, since Close and
        /// ForceClose do nothing when it is already true.
        /// </summary>
        public bool closed = false;

        #region Properties
        public string Name
        {
            get
            {
                return name;
            }
        }
        /// <summary>
        /// File or device name stored on the shared Handle.
        /// </summary>
        public string Path
        {
            get
            {
                return handle.name;
            }
        }
        /// <summary>
        /// Raw OS handle value passed to every P/Invoke call.
        /// </summary>
        public int Handle
        {
            get
            {
                return handle.handle;
            }
        }
        public long Position
        {
            get
            {
                return position;
            }
        }
        /// <summary>
        /// Cached size from the Handle. Writes in this class never change it; SetEOF sets it.
        /// </summary>
        public long Length
        {
            get
            {
                return handle.size;
            }
        }
        /// <summary>
        /// Last Win32 error, or 0. Check it after GetPartitionInformation, GetDiskGeometry and the
        /// Read* helpers, whose return values alone don't show a failure.
        /// </summary>
        public int Result
        {
            get
            {
                return result;
            }
        }
        /// <summary>
        /// Poll this after ReadAsync or WriteAsync; the buffer belongs to the worker until it turns
        /// false.
        /// </summary>
        public bool Working
        {
            get
            {
                return working;
            }
        }
        public bool Closed
        {
            get
            {
                return closed;
            }
        }
        /// <summary>
        /// closed is tested first and the &amp;&amp; short-circuits, so after Close this returns
        /// false without touching the null handle.
        /// </summary>
        public bool CanWork
        {
            get
            {
                return !closed && !handle.closed && handle.valid;
            }
        }
        public bool Locked
        {
            get
            {
                return lockedByMe;
            }
        }
        /// <summary>
        /// True when some other context holds the shared Handle's lock.
        /// </summary>
        private bool CantWorkInLock
        {
            get
            {
                return handle.locked && !lockedByMe;
            }
        }
        #endregion
        #region Seek and SetEOF
        /// <summary>
        /// Works out the new absolute offset from origin and this context's position, not from
        /// handle.position. For example, with handle.size 1000, End and -16 give 984, and Current
        /// adds pos to position. Any other origin value leaves position unchanged. position is
        /// updated before the OS call, so on failure it holds the requested offset while
        /// handle.position keeps the old one.
        /// </summary>
        public IORet Seek(long pos, System.IO.SeekOrigin origin)
        {
            if (!lockedByMe)
            {
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_NOT_LOCKED, null, LogMessageType.Error);
                return IORet.RET_IO_UNLOCKED;
            }
            if (origin == SeekOrigin.Begin)
                position = pos;
            else if (origin == SeekOrigin.End)
                position = handle.size + pos;
            else if (origin == SeekOrigin.Current)
                position += pos;
            // Skips the system call when the cached pointer already matches. Otherwise it seeks
            // absolutely and the OS writes the new pointer straight into handle.position. Seek
            // origins Begin, Current and End share the values 0, 1 and 2 with the Win32 move
            // methods. A zero return means failure.
            if (handle.position != position && SetFilePointerEx(handle.handle, position, ref handle.position, SeekOrigin.Begin) == 0)
            {
                // Valid only because the import sets SetLastError = true.
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, MessageIDs.ERROR_SEEKING, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_SEEKING;
            }
            result = 0;
            return IORet.RET_IO_OK;
        }

        /// <summary>
        /// Absolute-offset form of Seek, with the same skip-when-equal rule and failure handling.
        /// </summary>
        public IORet Seek(long pos)
        {
            if (!lockedByMe)
            {
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_NOT_LOCKED, null, LogMessageType.Error);
                return IORet.RET_IO_UNLOCKED;
            }
            position = pos;
            if (handle.position != position && SetFilePointerEx(handle.handle, position, ref handle.position, SeekOrigin.Begin) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, MessageIDs.ERROR_SEEKING, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_SEEKING;
            }
            result = 0;
            return IORet.RET_IO_OK;
        }
        /// <summary>
        /// Truncates or extends the file at this context's position. The Seek first puts the OS
        /// pointer there, since another context may have moved it, and SetEndOfFile acts at the OS
        /// pointer.
        /// </summary>
        public IORet SetEOF()
        {
            if (!lockedByMe)
            {
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_NOT_LOCKED, null, LogMessageType.Error);
                return IORet.RET_IO_UNLOCKED;
            }
            Seek(position, SeekOrigin.Begin);
            if (SetEndOfFile(handle.handle) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, MessageIDs.ERROR_SETEOF, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_SET_EOF;
            }
            // The OS pointer is now the new end of file. For example, position 4096 gives size
            // 4096, so Length and End-relative seeks follow.
            handle.size = handle.position;
            return IORet.RET_IO_OK;
        }
        #endregion
        #region Context Functions
        /// <summary>
        /// Stops the worker, releases the lock, returns the context to IOManager and resets every
        /// field. A second call finds closed set and just returns RET_IO_OK. It does not wait for
        /// the worker; FreeAsync does that.
        /// </summary>
        public IORet Close()
        {
            if (!closed)
            {
                if (working)
                {
                    // Only a running request is aborted; an idle worker is covered by the kill
                    // flag below.
                    asyncThread.Abort();
                }
                // An idle worker leaves its loop at the next poll.
                threadinfo.kill_thread = true;
                // Unlocking before ReleaseContext keeps the shared Handle from staying locked for
                // other contexts after this one is gone.
                if (lockedByMe)
                    Unlock();
                // The false argument is the only difference from ForceClose, which passes true.
                IOManager.ReleaseContext(this, false);
                name = "";
                handle = null;
                position = 0;
                result = 0;
                working = false;
                lockedByMe = false;
                closed = true;
            }
            return IORet.RET_IO_OK;
        }
        /// <summary>
        /// Same sequence as Close, except that IOManager.ReleaseContext gets true.
        /// </summary>
        public IORet ForceClose()
        {
            if (!closed)
            {
                if (working)
                {
                    asyncThread.Abort();
                }
                threadinfo.kill_thread = true;
                if (lockedByMe)
                    Unlock();
                IOManager.ReleaseContext(this, true);
                name = "";
                handle = null;
                position = 0;
                result = 0;
                working = false;
                lockedByMe = false;
                closed = true;
            }
            return IORet.RET_IO_OK;
        }
        /// <summary>
        /// Must run before ReadAsync or WriteAsync. Without a worker, a posted request is never
        /// picked up and Working stays true. The fresh THREADINFO resets thread_returned and any
        /// stale operation before the new thread starts reading it.
        /// </summary>
        public IORet PrepareForAsync()
        {
            threadinfo = new THREADINFO();
            threadinfo.operation = 0;
            threadinfo.kill_thread = false;
            asyncThread = new Thread(AsyncRoutine);
            asyncThread.Start();            
            return IORet.RET_IO_OK;
        }

        /// <summary>
        /// Asks the worker to stop and waits until it reports it has left its loop. A request still
        /// running finishes first; a worker aborted by Close is waited for until it has ended.
        /// Calling it without a prior PrepareForAsync does nothing.
        /// </summary>
        public IORet FreeAsync()
        {
            if (asyncThread != null)
            {
                threadinfo.kill_thread = true;
                // Also ends when the thread is no longer alive, which covers a worker that was
                // aborted and so never set thread_returned.
                while (!threadinfo.thread_returned && asyncThread.IsAlive)
                    System.Threading.Thread.Sleep(1);
                asyncThread = null;
            }
            return IORet.RET_IO_OK;
        }

        /// <summary>
        /// Checks run in this order: context closed, handle closed, handle invalid, locked by
        /// another context, already locked by this one. Each case returns its own IORet and logs.
        /// Only when all checks pass are both lock flags set.
        /// </summary>
        public IORet Lock()
        {
            if (!CanWork)
            {
                // CanWork failed, so one of its three conditions is the reason; closed is tested
                // first so that handle is not touched after Close.
                if (closed)
                {
                    Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_CLOSED, null, LogMessageType.Error);
                    return IORet.RET_IO_CONTEXT_CLOSED;
                }
                else if (handle.closed)
                {
                    Log.SendMessage(name, MessageIDs.ERROR_HANDLE_CLOSED, null, LogMessageType.Error);
                    return IORet.RET_IO_HANDLE_CLOSED;
                }
                else
                {
                    Log.SendMessage(name, MessageIDs.ERROR_INVALID_HANDLE, null, LogMessageType.Error);
                    return IORet.RET_IO_INVALID_HANDLE;
                }
            }
            if (CantWorkInLock)
            {
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_LOCKED, null, LogMessageType.Error);
                return IORet.RET_IO_LOCKED;
            }
            // A second Lock from the owner is refused rather than counted, so one Unlock always
            // releases it.
            if (lockedByMe)
            {
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_ALREADY_LOCKED, null, LogMessageType.Error);
                return IORet.RET_IO_ALREADY_LOCKED;
            }
            lockedByMe = true;
            handle.locked = true;
            return IORet.RET_IO_OK;
        }

        /// <summary>
        /// Clears both flags without checking ownership. Close and ForceClose call it only when
        /// lockedByMe is set.
        /// </summary>
        public IORet Unlock()
        {
            lockedByMe = false;
            handle.locked = false;
            return IORet.RET_IO_OK;
        }
        #endregion
        #region Input and Output Functions

        #region Native Win32 Functions
        /// <summary>
        /// The OS handle is passed as an int. newPtr receives the resulting absolute offset, and a
        /// nonzero return means success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int SetFilePointerEx(int handle, long offset, ref long newPtr, SeekOrigin seekmode);

        /// <summary>
        /// Sets the end of file at the OS pointer, not at a passed offset; SetEOF seeks first for
        /// this reason.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int SetEndOfFile(int handle);

        /// <summary>
        /// Output goes into the struct by reference, and Marshal.SizeOf gives its size in bytes.
        /// There is no input buffer, and 0 for lpOverlapped makes the call synchronous.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int DeviceIoControl(int hDevice, uint dwIoControlCode, IntPtr InBuffer, int nInBufferSize, ref DISK_GEOMETRY OutBuffer, int nOutBufferSize, ref int pBytesReturned, int lpOverlapped);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int DeviceIoControl(int hDevice, uint dwIoControlCode, IntPtr InBuffer, int nInBufferSize, ref PARTITION_INFORMATION OutBuffer, int nOutBufferSize, ref int pBytesReturned, int lpOverlapped);

        /// <summary>
        /// Array overloads pass a pointer to the first element, and count is always in bytes. Read
        /// and Write turn element counts into bytes before calling.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, byte[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, sbyte[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        /// <summary>
        /// Unicode char set so a char[] marshals as 2-byte UTF-16 units, matching the count * 2
        /// byte size used by Read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int ReadFile(int handle, char[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, short[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ushort[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, int[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, uint[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, long[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ulong[] buffer, uint count, ref uint bytesRead, int lpOverlapped);

        /// <summary>
        /// Single-value overloads read straight into the referenced variable; the helpers pass that
        /// variable's size in bytes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref byte v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref sbyte v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref char v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref short v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref ushort v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref int v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref uint v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref long v, uint count, ref uint bytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int ReadFile(int handle, ref ulong v, uint count, ref uint bytesRead, int lpOverlapped);

        /// <summary>
        /// Write-side twins of the ReadFile overloads, with the same pointer, byte-count and
        /// synchronous rules.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, byte[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, sbyte[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int WriteFile(int handle, char[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, short[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ushort[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, int[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, uint[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, long[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ulong[] buffer, uint count, ref uint bytesWritten, int lpOverlapped);

        /// <summary>
        /// Single-value write overloads used by the typed Write helpers and by Write(string, bool),
        /// which passes 1 or 2 bytes of a char.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref byte v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref sbyte v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref char v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref short v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref ushort v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref int v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref uint v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref long v, uint count, ref uint bytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int WriteFile(int handle, ref ulong v, uint count, ref uint bytesWritten, int lpOverlapped);
        #endregion

        /// <summary>
        /// Seeks, then reads. When the context is unlocked, both steps log and Read returns
        /// RET_IO_UNLOCKED.
        /// </summary>
        public IORet Read(System.Array buffer, long pos, int count)
        {
            Seek(pos);
            return Read(buffer, count);
        }

        /// <summary>
        /// count is in elements of the buffer's type, and each branch scales it to bytes. For
        /// example, a uint[] with count 128 reads 512 bytes. The runtime lets same-sized signed and
        /// unsigned arrays pass each other's is test, so the first matching branch wins, but the
        /// byte count comes out the same. float[], double[] and other array types are rejected.
        /// </summary>
        public IORet Read(System.Array buffer, int count)
        {
            if (!lockedByMe)
            {
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_NOT_LOCKED, null, LogMessageType.Error);
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            int ret = 0;
            uint c = (uint)count;
            if (buffer is byte[])
                ret = ReadFile(handle.handle, (byte[])buffer, c, ref cnt, 0);
            else if (buffer is ushort[])
                ret = ReadFile(handle.handle, (ushort[])buffer, c * 2, ref cnt, 0);
            else if (buffer is uint[])
                ret = ReadFile(handle.handle, (uint[])buffer, c * 4, ref cnt, 0);
            else if (buffer is ulong[])
                ret = ReadFile(handle.handle, (ulong[])buffer, c * 8, ref cnt, 0);
            else if (buffer is short[])
                ret = ReadFile(handle.handle, (short[])buffer, c * 2, ref cnt, 0);
            else if (buffer is int[])
                ret = ReadFile(handle.handle, (int[])buffer, c * 4, ref cnt, 0);
            else if (buffer is long[])
                ret = ReadFile(handle.handle, (long[])buffer, c * 8, ref cnt, 0);
            else if (buffer is sbyte[])
                ret = ReadFile(handle.handle, (sbyte[])buffer, c, ref cnt, 0);
            else if (buffer is char[])
                ret = ReadFile(handle.handle, (char[])buffer, c * 2, ref cnt, 0);
            else
            {
                // Rejected before any I/O, so position and result are left at known values.
                result = 0;
                Log.SendMessage(name, MessageIDs.ERROR_INVALID_BUFFERTYPE, "typeof(buffer)", LogMessageType.Error);
                return IORet.RET_IO_INVALIDARG;
            }
            // position and handle.position advance by the bytes the kernel reports even when the
            // call fails, so this context's position and the shared handle's cached offset follow
            // the real file pointer after a partial transfer; this must come before the ret check
            // for that reason.
            position += cnt;
            handle.position += cnt;
            // A zero return means failure, but any bytes already counted above stay counted.
            if (ret == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1013, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_READING;
            }
            result = 0;
            return IORet.RET_IO_OK;
        }

        /// <summary>
        /// Seeks, then writes. Same lock and logging behaviour as the Read pair.
        /// </summary>
        public IORet Write(System.Array buffer, long pos, int count)
        {
            Seek(pos);
            return Write(buffer, count);
        }
        /// <summary>
        /// Same type dispatch and element-to-byte scaling as Read. Bytes written past the end do
        /// not change handle.size, so Length keeps the old size until SetEOF.
        /// </summary>
        public IORet Write(System.Array buffer, int count)
        {
            if (!lockedByMe)
            {
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_NOT_LOCKED, null, LogMessageType.Error);
                return IORet.RET_IO_UNLOCKED;
            }

            uint cnt = 0;
            int ret = 0;
            uint c = (uint)count;
            if (buffer is byte[])
                ret = WriteFile(handle.handle, (byte[])buffer, c, ref cnt, 0);
            else if (buffer is ushort[])
                ret = WriteFile(handle.handle, (ushort[])buffer, 2*c, ref cnt, 0);
            else if (buffer is uint[])
                ret = WriteFile(handle.handle, (uint[])buffer, 4*c, ref cnt, 0);
            else if (buffer is ulong[])
                ret = WriteFile(handle.handle, (ulong[])buffer, 8*c, ref cnt, 0);
            else if (buffer is short[])
                ret = WriteFile(handle.handle, (short[])buffer, 2*c, ref cnt, 0);
            else if (buffer is int[])
                ret = WriteFile(handle.handle, (int[])buffer, 4*c, ref cnt, 0);
            else if (buffer is long[])
                ret = WriteFile(handle.handle, (long[])buffer, 8*c, ref cnt, 0);
            else if (buffer is sbyte[])
                ret = WriteFile(handle.handle, (sbyte[])buffer, c, ref cnt, 0);
            else if (buffer is char[])
                ret = WriteFile(handle.handle, (char[])buffer, 2*c, ref cnt, 0);
            else
            {
                result = 0;
                Log.SendMessage(name, MessageIDs.ERROR_INVALID_BUFFERTYPE, "typeof(buffer)", LogMessageType.Error);
                return IORet.RET_IO_INVALIDARG;
            }
            position += cnt;
            handle.position += cnt;
            // Only the return value decides the outcome; cnt has already moved both offsets.
            if(ret == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1013, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            return IORet.RET_IO_OK;

        }
        public IORet ReadAsync(System.Array buffer, long pos, int count)
        {
            // The shared file pointer must not move under a request that is still running.
            if (working)
                return IORet.RET_IO_ALREADY_WORKING;
            // The seek runs synchronously on the caller's thread, so the worker starts at this
            // offset.
            Seek(pos);
            return ReadAsync(buffer, count);
        }

        /// <summary>
        /// Unlike the synchronous methods, these refusals are not logged. The worker's Read also
        /// checks the lock, so a lock dropped before it runs turns into an unlocked failure that
        /// shows only in the log.
        /// </summary>
        public IORet ReadAsync(System.Array buffer, int count)
        {
            if (!lockedByMe)
                return IORet.RET_IO_UNLOCKED;
            if (working)
                return IORet.RET_IO_ALREADY_WORKING;


            // Buffer, count and working are set before operation, because the worker starts as
            // soon as it sees operation set and clears working when done; the caller must keep the
            // buffer alive and untouched until Working turns false.
            threadinfo.array = buffer;
            threadinfo.count = count;
            working = true;
            // Written last: once the worker sees 1, array and count must already be in place.
            threadinfo.operation = 1;
            return IORet.RET_IO_OK;
        }
        public IORet WriteAsync(System.Array buffer, long pos, int count)
        {
            // The shared file pointer must not move under a request that is still running.
            if (working)
                return IORet.RET_IO_ALREADY_WORKING;
            Seek(pos);
            return WriteAsync(buffer, count);
        }
        /// <summary>
        /// Posts a write the same way ReadAsync posts a read, with operation 2 written last.
        /// </summary>
        public IORet WriteAsync(System.Array buffer, int count)
        {
            if (!lockedByMe)
                return IORet.RET_IO_UNLOCKED;
            if (working)
                return IORet.RET_IO_ALREADY_WORKING;


            threadinfo.array = buffer;
            threadinfo.count = count;
            working = true;
            threadinfo.operation = 2;
            return IORet.RET_IO_OK;

        }
        #region Device Queries
        /// <summary>
        /// On failure it still returns the default-initialised struct, so callers must check
        /// Result. When unlocked, Result gets the MessageIDs value; when the control call fails, it
        /// gets the Win32 error.
        /// </summary>
        public PARTITION_INFORMATION GetPartitionInformation()
        {
            PARTITION_INFORMATION ret = new PARTITION_INFORMATION();

            int sizeOfRet = Marshal.SizeOf(ret);
            int bytesret = 0;
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_NOT_LOCKED, null, LogMessageType.Error);
                return ret;
            }
            result = 0;
            // No input buffer. The OS fills ret and reports the bytes written in bytesret, which
            // is not checked afterwards.
            if (DeviceIoControl(handle.handle, 0x00074004, System.IntPtr.Zero, 0, ref ret, sizeOfRet, ref bytesret, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, MessageIDs.ERROR_IOCTL, result, LogMessageType.Error);
            }

            return ret;
        }
        /// <summary>
        /// Same pattern as GetPartitionInformation, with a different control code and output
        /// struct.
        /// </summary>
        public DISK_GEOMETRY GetDiskGeometry()
        {
            DISK_GEOMETRY ret = new DISK_GEOMETRY();
            
            int sizeOfRet = Marshal.SizeOf(ret);
            int bytesret = 0;
            if(!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                Log.SendMessage(name, MessageIDs.ERROR_CONTEXT_NOT_LOCKED, null, LogMessageType.Error);
                return ret;
            }
            result = 0;
            if(DeviceIoControl(handle.handle, 0x00070000, System.IntPtr.Zero, 0, ref ret, sizeOfRet, ref bytesret, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, MessageIDs.ERROR_IOCTL, result, LogMessageType.Error);
            }

            return ret;
        }
        #endregion
        #region Helper I/O

        //////////////////////////////////////
        // Read functions
        public byte ReadByte()
        {
            // Each typed read moves both this context's position and the shared handle's offset by
            // the bytes read, so later seeks to the same offset are skipped. On failure the
            // pointers are not advanced and the zero default or partial value is returned with
            // Result set.
            if (!lockedByMe)
            {
                // The read helpers do not log this case, unlike the IORet methods. Result is the
                // only signal.
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return 0;
            }
            byte b = 0;
            uint cnt = 0;
            // At end of file ReadFile succeeds with cnt 0. The helper then returns 0 with Result
            // 0, and only an unchanged Position shows that nothing was read.
            if (ReadFile(handle.handle, ref b, 1, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return b;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return b;
        }
        public char ReadChar()
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return '\0';
            }
            char c = '\0';
            uint cnt = 0;
            // Reads one 2-byte UTF-16 code unit.
            if (ReadFile(handle.handle, ref c, 2, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return c;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return c;
        }
        public int ReadInt32()
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return 0;
            }
            int i = 0;
            uint cnt = 0;
            // The 4 bytes land directly in the int, so the value is in the machine's byte order.
            // The other fixed-size helpers work the same way with 2 or 8 bytes.
            if (ReadFile(handle.handle, ref i, 4, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return i;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return i;
        }
        public uint ReadUInt32()
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return 0;
            }
            uint i = 0;
            uint cnt = 0;
            if (ReadFile(handle.handle, ref i, 4, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return i;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return i;
        }
        public short ReadInt16()
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return 0;
            }
            short i = 0;
            uint cnt = 0;
            if (ReadFile(handle.handle, ref i, 2, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return i;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return i;
        }
        public ushort ReadUInt16()
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return 0;
            }
            ushort i = 0;
            uint cnt = 0;
            if (ReadFile(handle.handle, ref i, 2, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return i;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return i;
        }
        public long ReadInt64()
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return 0;
            }
            long l = 0;
            uint cnt = 0;
            if (ReadFile(handle.handle, ref l, 8, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return l;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return l;
        }
        public ulong ReadUInt64()
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return 0;
            }
            ulong l = 0;
            uint cnt = 0;
            if (ReadFile(handle.handle, ref l, 8, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return l;
            }
            result = 0;
            position += cnt;
            handle.position += cnt;
            return l;
        }

        /// <summary>
        /// Reads 1- or 2-byte units until a zero unit and consumes the terminator without appending
        /// it. For example, ASCII bytes 'A', 'B', 0 give "AB" and move Position by 3. On a failed
        /// read it returns the characters gathered so far, with Result set.
        /// </summary>
        public string ReadString(bool unicode)
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return "";
            }
            StringBuilder sb = new StringBuilder();
            char c = '\0';
            uint cnt = 0;
            uint size = (uint)(unicode ? 2 : 1);
            while (true)
            {
                // Reset on every pass, so a read that returns no bytes at end of file leaves it
                // '\0' and the loop ends instead of spinning.
                c = '\0';
                if (ReadFile(handle.handle, ref c, size, ref cnt, 0) == 0)
                {
                    result = Marshal.GetLastWin32Error();
                    Log.SendMessage(name, -1011, result, LogMessageType.Error);
                    return sb.ToString();
                }
                // Advances per unit read, so Position is right even if a later unit fails.
                position += cnt;
                handle.position += cnt;
                if (c == '\0')
                    break;
                sb.Append(c);
            }
            result = 0;
            return sb.ToString();
        }
        /// <summary>
        /// Like ReadString(bool), but the limit is checked after each appended character, so at
        /// most max characters are read when max is positive. For example, with max 4 and ASCII
        /// "ABCDEF", it returns "ABCD" and moves 4 bytes, and no terminator is consumed. A
        /// terminator met earlier is consumed as usual.
        /// </summary>
        public string ReadString(bool unicode, int max)
        {
            if (!lockedByMe)
            {
                result = (int)MessageIDs.ERROR_CONTEXT_NOT_LOCKED;
                return "";
            }
            StringBuilder sb = new StringBuilder();
            char c = '\0';
            uint cnt = 0;
            uint size = (uint)(unicode ? 2 : 1);
            int i = 0;
            do
            {
                c = '\0';
                if (ReadFile(handle.handle, ref c, size, ref cnt, 0) == 0)
                {
                    result = Marshal.GetLastWin32Error();
                    Log.SendMessage(name, -1011, result, LogMessageType.Error);
                    return sb.ToString();
                }
                position += cnt;
                handle.position += cnt;
                if (c == '\0')
                    break;
                sb.Append(c);
                ++i;
            }
            while (i != max);

            result = 0;
            return sb.ToString();
        }
        //////////////////////////////////////
        // Write functions
        public IORet Write(byte v)
        {
            // These write helpers return RET_IO_UNLOCKED without logging or touching Result.
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 1, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            // Advances by the value's size, not by cnt, so a successful call is taken as a full
            // write.
            position++;
            handle.position++;
            return IORet.RET_IO_OK;
        }
        public IORet Write(char v)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 2, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            // A char is written as its 2-byte UTF-16 unit, which ReadChar reads back.
            position += 2;
            handle.position += 2;
            return IORet.RET_IO_OK;
        }
        public IORet Write(short v)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 2, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            position += 2;
            handle.position += 2;
            return IORet.RET_IO_OK;
        }
        public IORet Write(ushort v)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 2, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            position += 2;
            handle.position += 2;
            return IORet.RET_IO_OK;
        }
        public IORet Write(int v)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 4, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            position += 4;
            handle.position += 4;
            return IORet.RET_IO_OK;
        }
        public IORet Write(uint v)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 4, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            position += 4;
            handle.position += 4;
            return IORet.RET_IO_OK;
        }
        public IORet Write(long v)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 8, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            position += 8;
            handle.position += 8;
            return IORet.RET_IO_OK;
        }
        public IORet Write(ulong v)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            uint cnt = 0;
            if (WriteFile(handle.handle, ref v, 8, ref cnt, 0) == 0)
            {
                result = Marshal.GetLastWin32Error();
                Log.SendMessage(name, -1011, result, LogMessageType.Error);
                return IORet.RET_IO_ERROR_WRITING;
            }
            result = 0;
            position += 8;
            handle.position += 8;
            return IORet.RET_IO_OK;
        }

        /// <summary>
        /// Writes each character separately and adds no terminator, though ReadString stops only at
        /// one. For example, "Hi" writes 2 bytes in single-byte mode and 4 in unicode mode. If a
        /// write fails partway, earlier characters stay written and are already counted in
        /// Position.
        /// </summary>
        public IORet Write(string s, bool unicode)
        {
            if (!lockedByMe)
            {
                return IORet.RET_IO_UNLOCKED;
            }
            char c;
            // In single-byte mode only the first in-memory byte of each char is sent.
            uint size = (uint)(unicode ? 2 : 1);
            uint cnt = 0;
            for (int i = 0; i < s.Length; i++)
            {
                c = s[i];
                if (WriteFile(handle.handle, ref c, size, ref cnt, 0) == 0)
                {
                    result = Marshal.GetLastWin32Error();
                    Log.SendMessage(name, -1011, result, LogMessageType.Error);
                    return IORet.RET_IO_ERROR_WRITING;
                }
                position += size;
                handle.position += size;
            }
            result = 0;
            return IORet.RET_IO_OK;
        }
        #endregion
        #endregion
        /// <summary>
        /// Close alone: it sets kill_thread, which an idle worker sees at its next poll, but it
        /// does not wait the way FreeAsync does.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
