/*
 * The service's log of information and errors, written to the trace file with their level.
 */
using System;

namespace TWS_Logger
{
    public static class CLogger
    {
        #region Methods

        public static void Info(string format, params object[] args)
        {
            ClTrace.Write("INFO", (args == null || args.Length == 0) ? format : string.Format(format, args));
        }

        public static void Error(Exception ex)
        {
            ClTrace.Write("ERROR", ex.ToString());
        }

        #endregion
    }
}
