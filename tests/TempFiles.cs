using System;
using System.IO;
using WBFSSync;
using Xunit;

// IOManager and the log on standard error are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskIO.Tests
{
    /// <summary>
    /// Temporary files for the tests, removed when the test class is done.
    /// </summary>
    public abstract class TempFiles : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "diskio-tests-" + Guid.NewGuid().ToString("N"));

        protected TempFiles()
        {
            Directory.CreateDirectory(folder);
        }

        protected string NewFile(long size)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            using (FileStream stream = File.Create(path))
                stream.SetLength(size);
            return path;
        }

        protected static IIOContext Open(string path, FileAccess access = FileAccess.ReadWrite)
        {
            return IOManager.CreateIOContext(System.IO.Path.GetFileName(path), path, access, FileMode.Open);
        }

        /// <summary>
        /// Runs action with standard error caught, and gives what was written to it.
        /// </summary>
        protected static string ErrorLog(Action action)
        {
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return log.ToString();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
