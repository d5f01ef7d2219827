using System;
using System.Diagnostics;

namespace PerfStatus
{
    /// <summary>
    /// Writes the performance lines of the Log output style to the Application event log.
    /// </summary>
    static public class LogAccess
    {
        private const string source = "PerfStatus";

        public static void LogPerf(String text)
        {
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Application");
            EventLog.WriteEntry(source, text, EventLogEntryType.Information);
        }
    }
}
