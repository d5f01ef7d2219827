using System;

namespace IxmeZo.Mseries.QtCreator
{
    /// <summary>
    /// Log of the movie writer: messages and traces go to the console of the hosting program.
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

        private static void Write(string kind, string format, params object[] args)
        {
            string msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} QtCreator {1}{2}", DateTime.Now, kind, msg);
        }
    }
}
