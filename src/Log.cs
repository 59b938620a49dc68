using System;
using Log;

namespace Log
{
    public enum LogMessageType
    {
        Error
    }
}

namespace WBFSSync
{
    /// <summary>
    /// The ids that the I/O layer logs; the read and write errors are logged as the plain numbers
    /// -1011 and -1013.
    /// </summary>
    public enum MessageIDs
    {
        ERROR_CONTEXT_NOT_LOCKED = -1001,
        ERROR_SEEKING = -1002,
        ERROR_SETEOF = -1003,
        ERROR_CONTEXT_CLOSED = -1004,
        ERROR_HANDLE_CLOSED = -1005,
        ERROR_INVALID_HANDLE = -1006,
        ERROR_CONTEXT_LOCKED = -1007,
        ERROR_CONTEXT_ALREADY_LOCKED = -1008,
        ERROR_INVALID_BUFFERTYPE = -1009,
        ERROR_IOCTL = -1010
    }

    /// <summary>
    /// Writes one line per message to standard error: type, sender, id and parameter.
    /// </summary>
    public static class Log
    {
        public static void SendMessage(string sender, MessageIDs id, object param, LogMessageType type)
        {
            Console.Error.WriteLine("{0}: {1}: {2} ({3}) {4}", type, sender, id, (int)id, param);
        }

        public static void SendMessage(string sender, int id, object param, LogMessageType type)
        {
            SendMessage(sender, (MessageIDs)id, param, type);
        }
    }
}
