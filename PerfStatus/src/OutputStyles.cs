using System;
using System.Diagnostics;


namespace PerfStatus
{
    /// <summary>
    /// SetOutputType must be called before any WriteLine, since outputDel starts null.
    /// </summary>
    static public class Output
    {
        private static OutputDelegate outputDel;

        // The specifics of managing this are in the caller; this

        public static bool SetOutputType(OutputType type)
        {
            switch (type)
            {
                case OutputType.Console:
                    Output.outputDel = OutputStyles.ConsoleWriteLine;
                    break;

                case OutputType.Debug:
                    Output.outputDel = OutputStyles.DebugWriteLine;
                    break;

                case OutputType.Log:
                    Output.outputDel = OutputStyles.LogWriteLine;
                    break;

                default:
                    // An unknown type leaves the current delegate unchanged.
                    return false;

            }

            return true;
        }
        public static void WriteLine(string s)
        {
            // The string is passed as a format with no arguments, so any literal brace in it must
            // be doubled.
            outputDel.Invoke(s, new object[0]);
        }

        public static void WriteLine(String format, params object[] objs)
        {
            outputDel.Invoke(format, objs);
        }
    }

    public class OutputStyles
    {
        // Loosely based on the HPA util, doesn't include the set/close stuff they use, but
        // doesn't use the old stuff, either - probably doesn't matter for this use, but 
        // can be added later.
        //
        public static void ConsoleWriteLine(String format, params object[] objs)
        {
            // Only console output carries a timestamp, in local time and current culture.
            String Time = DateTime.Now.ToString() + ": ";
            String outStr = (Time + format);
            Console.WriteLine(outStr, objs);
        }

        public static void DebugWriteLine(String format, params object[] objs)
        {
            // The "Log: " prefix marks these lines in the trace output.
            String outStr = String.Format("Log: " + format, objs);
            Trace.WriteLine(outStr);
        }

        public static void LogWriteLine(String format, params object[] objs)
        {
            String outStr = String.Format(format, objs);
            LogAccess.LogPerf(outStr);
        }
    }
}
