/*
 * Writes SAN configuration change notices to an event log through EventLogEx, logging any failure
 * to a text Logger. CreateLog must be called before either ReportChange, since both the event log
 * and the logger are created there.
 */
using System;
using System.Text;
using System.Diagnostics;
using SystemEx;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class TrapGenerator
    {
        public const uint SAN_CONFIG_CHANGE = 0xD000;        // Non-specific enterprise state change codes
        public const uint MINOR_CHANGE = 0xD001;             // Minor state change

        public EventLogEx m_logEx = null;

        private Logger log;

        public TrapGenerator()
        {
        }
        /// <summary>
        /// Repeat calls keep the first source and logger.
        /// </summary>
        public void CreateLog(string source)
        {
            if (m_logEx == null)
            {
                m_logEx = new EventLogEx(source);
                m_logEx.EnableRaisingEvents = true;
            }

            // new up the logger
            if (log == null)
            {
                log = new Logger();
                log.CreateLog("IxmeZo K2 Config");
            }
        }
        public void ReportChange(string description)
        {
            try
            {
                string[] changeMsg = { description };
                m_logEx.ReportEvent(EventLogEntryType.Information, 0, MINOR_CHANGE, changeMsg, System.Text.Encoding.ASCII.GetBytes(description));
            }
            catch (Exception ex)
            {
                log.Write("Error while sending SNMP trap: " + ex.Message);
            }
        }
        /// <summary>
        /// Unlike the one-argument form, sanID is the message string, description goes only into
        /// the data bytes, and the event ID is SAN_CONFIG_CHANGE; Encoding.ASCII turns non-ASCII
        /// characters into '?'.
        /// </summary>
        public void ReportChange(string sanID, string description)
        {
            try
            {
                string[] changeMsg = { sanID };
                m_logEx.ReportEvent(EventLogEntryType.Information, 0, SAN_CONFIG_CHANGE, changeMsg, System.Text.Encoding.ASCII.GetBytes(description));
            }
            catch (Exception ex)
            {
                log.Write("Error while sending SNMP trap: " + ex.Message);
            }
        }
    }
}
