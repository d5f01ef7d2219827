using System.Diagnostics;

namespace SystemEx
{
    /// <summary>
    /// An Application event log for one source that reports events with their own event id,
    /// insertion strings and raw data, as the SNMP trap agent reads them.
    /// </summary>
    public class EventLogEx : EventLog, IRegistryPathProvider
    {
        public EventLogEx(string source) : base("Application", ".", source)
        {
            if (!SourceExists(source))
            {
                CreateEventSource(source, "Application");
            }
            // Only Dispose closes the log: its finaliser would stop the local log's file watcher,
            // which Mono may have finalised first at exit (a crash report and exit code 255).
            System.GC.SuppressFinalize(this);
        }

        //path of the source below the event-log root
        string IRegistryPathProvider.RegistryPath
        {
            get { return Log + "\\" + Source; }
        }

        public void ReportEvent(EventLogEntryType type, short category, uint eventId, string[] strings, byte[] data)
        {
            WriteEvent(new EventInstance(eventId, category, type), data, strings);
        }
    }
}
