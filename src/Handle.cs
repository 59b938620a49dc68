namespace WBFSSync
{
    /// <summary>
    /// An open file or disk, shared by every context that IOManager opens on the same path.
    /// </summary>
    class Handle
    {
        public string name = "";
        public int handle = -1;
        public long size = 0;
        // The cached file pointer; it always mirrors the real one.
        public long position = 0;
        public bool locked = false;
        public bool closed = false;
        public bool valid = false;
    }
}
