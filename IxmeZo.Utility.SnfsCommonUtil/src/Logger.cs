/*
 * Writes messages to the Windows Application event log under a given source name, registering that
 * source when it does not yet exist. The constructor calls CreateLog, so an instance can write
 * entries as soon as it is built. Both Write overloads discard any exception raised while writing,
 * so logging failures never reach callers.
 */
using System;
using System.Diagnostics;

namespace IxmeZo.Utility.SnfsCommonUtil
{
    internal class Logger
    {
        private EventLog m_log = null;
        public enum EventSeverity
        {
            EventError,
            EventWarning,
            EventInformation
        }

        public Logger(string source)
        {
            m_log = new EventLog();
            CreateLog(source);
        }

        public void CreateLog(string source)
        {
            // SourceExists is checked first so that an existing source is reused and
            // CreateEventSource runs only for a new name.
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, "Application");
            }
            m_log.Log = "Application";
            m_log.Source = source;
        }

        public void Write(string message, EventSeverity severity)
        {
            try
            {
                switch (severity)
                {
                    case EventSeverity.EventError:
                        m_log.WriteEntry(message, EventLogEntryType.Error);
                        break;
                    case EventSeverity.EventWarning:
                        m_log.WriteEntry(message, EventLogEntryType.Warning);
                        break;
                    case EventSeverity.EventInformation:
                        m_log.WriteEntry(message, EventLogEntryType.Information);
                        break;
                    // A value outside the enum, such as (EventSeverity)7, falls back to an
                    // Information entry.
                    default:
                        m_log.WriteEntry(message, EventLogEntryType.Information);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This overload always writes an Error entry, unlike the severity overload's Information
        /// default.
        /// </summary>
        public void Write(string message)
        {
            try
            {
                m_log.WriteEntry(message, EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }
    }
}
