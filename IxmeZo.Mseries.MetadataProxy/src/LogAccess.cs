using System;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Log of the metadata server and its client proxy: one time-stamped line a message on the console.
    /// </summary>
    public static class LogAccess
    {
        public static void LogMsg(string format, params object[] args)
        {
            Write("", format, args);
        }

        public static void Trace(string format, params object[] args)
        {
            Write("Trace: ", format, args);
        }

        public static void WarningMsg(string format, params object[] args)
        {
            Write("Warning: ", format, args);
        }

        private static void Write(string kind, string format, object[] args)
        {
            string msg = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} MetadataSrv {1}{2}", DateTime.Now, kind, msg);
        }
    }
}
