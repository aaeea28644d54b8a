/*
 * The service's trace: each line goes, with its time and thread, to the trace file beside the
 * executable. A line given with no arguments is written as is, braces included.
 */
using System;
using System.IO;
using System.Threading;

namespace TWS_Logger
{
    public static class ClTrace
    {
        #region Members

        private static readonly object _lock = new object();
        private static readonly string _fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MediaService.trace.log");

        #endregion

        #region Methods

        public static void WriteLine(string format, params object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Write("TRACE", text);
        }

        internal static void Write(string level, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, level, text);
            lock (_lock)
            {
                try
                {
                    // shared for reading and writing, so that a reader of the trace never makes a line fail
                    using (StreamWriter writer = new StreamWriter(new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)))
                    {
                        writer.WriteLine(line);
                    }
                }
                catch (IOException)
                {
                    // a trace that can't be written never stops the service
                }
            }
        }

        #endregion
    }
}
