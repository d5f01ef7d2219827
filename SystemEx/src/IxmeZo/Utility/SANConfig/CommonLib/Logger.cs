using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using SystemEx;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Implementation to read and write to event logs
    /// </summary>
    public class Logger
    {
        //Member variables
        EventLog m_log;     //Event Log variable

        public enum EventSeverity
        {
            EventError,
            EventWarning,
            EventInformation,
            // The names the SAN configuration callers use.
            Error = EventError,
            Warning = EventWarning,
            Information = EventInformation,
            Informational = EventInformation
        };

        public Logger()
        {
            m_log = new EventLog();
        }
		/// <summary>
		/// Function to create the log
		/// </summary>
		/// <param name="source">Source for the event</param>
        public void CreateLog(string source)
        {
            // Creating a source writes under the machine's event-log registry, so it may need
            // administrative rights.
            if (!EventLog.SourceExists(source))
            {
                //An event log source should not be created and immediately used.
                //There is a latency time to enable the source, it should be created
                //prior to executing the application that uses the source.
                EventLog.CreateEventSource(source, "Application");
            }

            // Until this runs no Source is set, so entries written earlier fail and are swallowed
            // by Write.
            m_log.Log = "Application";
            m_log.Source = source;
        }

        /// <summary>
        /// Any logging failure is swallowed so that logging never stops the caller.
        /// </summary>
        public void Write(string message, EventSeverity severity)
        {
            try
            {
                //debug log
                switch(severity)
                {
                    case EventSeverity.EventError: m_log.WriteEntry(message,EventLogEntryType.Error);break;
                    case EventSeverity.EventWarning: m_log.WriteEntry(message,EventLogEntryType.Warning);break;
                    case EventSeverity.EventInformation: m_log.WriteEntry(message,EventLogEntryType.Information);break;
                    // Reached only by values cast outside the enum; these are logged as
                    // Information.
                    default: m_log.WriteEntry(message,EventLogEntryType.Information);break;
                }
            }
            catch (Exception)
            {
                //fail silently
            }
        }

        /// <summary>
        /// The single-argument form always logs as Error.
        /// </summary>
        public void Write(string message)
        {
            try
            {
                //debug log
                m_log.WriteEntry(message, EventLogEntryType.Error);
            }
            catch (Exception)
            {
                //fail silently
            }
        }
    }
}
