using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Log;

namespace WBFSSync
{
    /// <summary>
    /// Opens contexts on paths, one shared Handle per path, and takes them back when they close.
    /// </summary>
    public static class IOManager
    {
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ = 0x1;
        const uint FILE_SHARE_WRITE = 0x2;
        const int INVALID_HANDLE_VALUE = -1;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int CreateFile(string fileName, uint access, uint share, IntPtr security, uint creationDisposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int CloseHandle(int handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int GetFileSizeEx(int handle, ref long size);

        // The open handles by path, and every context not yet released.
        static Dictionary<string, Handle> handles = new Dictionary<string, Handle>();
        static List<IOContext> contexts = new List<IOContext>();

        /// <summary>
        /// Gives a context on path, sharing the Handle of any context already open on it. A path
        /// that can't be opened still gives a context, on a Handle that is not valid.
        /// </summary>
        public static IIOContext CreateIOContext(string name, string path, FileAccess access, FileMode mode)
        {
            lock (contexts)
            {
                Handle handle;
                if (!handles.TryGetValue(path, out handle))
                {
                    handle = new Handle();
                    handle.name = path;
                    uint rights = ((access & FileAccess.Read) != 0 ? GENERIC_READ : 0) | ((access & FileAccess.Write) != 0 ? GENERIC_WRITE : 0);
                    handle.handle = CreateFile(path, rights, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, (uint)mode, 0, IntPtr.Zero);
                    if (handle.handle == INVALID_HANDLE_VALUE)
                    {
                        Log.SendMessage(name, MessageIDs.ERROR_INVALID_HANDLE, Marshal.GetLastWin32Error(), LogMessageType.Error);
                    }
                    else
                    {
                        handle.valid = true;
                        GetFileSizeEx(handle.handle, ref handle.size);
                        handles.Add(path, handle);
                    }
                }
                IOContext context = new IOContext();
                context.name = name;
                context.handle = handle;
                contexts.Add(context);
                return context;
            }
        }

        /// <summary>
        /// Forgets a closing context. The handle is closed when no other context uses it, or at
        /// once with force.
        /// </summary>
        internal static void ReleaseContext(IOContext context, bool force)
        {
            lock (contexts)
            {
                contexts.Remove(context);
                Handle handle = context.handle;
                if (handle.closed || (!force && contexts.Exists(c => c.handle == handle)))
                    return;
                if (handle.valid)
                {
                    CloseHandle(handle.handle);
                    handles.Remove(handle.name);
                }
                handle.closed = true;
            }
        }
    }
}
