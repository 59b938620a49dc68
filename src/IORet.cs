namespace WBFSSync
{
    /// <summary>
    /// What an I/O call on a context answers.
    /// </summary>
    public enum IORet
    {
        RET_IO_OK = 0,
        RET_IO_UNLOCKED,
        RET_IO_ERROR_SEEKING,
        RET_IO_ERROR_SET_EOF,
        RET_IO_CONTEXT_CLOSED,
        RET_IO_HANDLE_CLOSED,
        RET_IO_INVALID_HANDLE,
        RET_IO_LOCKED,
        RET_IO_ALREADY_LOCKED,
        RET_IO_INVALIDARG,
        RET_IO_ERROR_READING,
        RET_IO_ERROR_WRITING,
        RET_IO_ALREADY_WORKING
    }
}
