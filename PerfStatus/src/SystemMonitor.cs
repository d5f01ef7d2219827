/*
 * Builds a list of SystemInfo trackers from WMI performance classes and drives them through the
 * BaseMonitor hooks. Initialize first splits the report time into shorter waits. It then queries
 * the processor, memory, system and per-process classes, adding one tracker per property to show.
 * Each query sits in its own try block, so a failing class is only traced and skipped. The
 * overridden hooks each pass over every tracker in list order, resetting, sampling or printing it.
 * The formatted classes feed values that are shown as they are, while the raw system class feeds
 * cumulative counters that are reported as a per-second rate.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;

// Collects system statistics

namespace PerfStatus
{
    public class SystemMonitor : BaseMonitor
    {
        /// <summary>
        /// Trackers in the order they are printed; filled only by Initialize.
        /// </summary>
        List<SystemInfo> systemInfoList;

        /// <summary>
        /// The argument is stored as the report time in milliseconds, so the default of 60000 is
        /// one minute.
        /// </summary>
        public SystemMonitor(uint intervalSecs) {
            this.reportTimeMsecs = intervalSecs;
            systemInfoList = new List<SystemInfo>();
        }

        public SystemMonitor()
            : this(60000) {
        }

        public bool Initialize() {
            // With 60000 ms the wait is 6000 ms; any report time under 10 ms gives a wait of zero,
            // and Initialize fails.
            this.intervalWaitMsecs = this.reportTimeMsecs / 10;  // Brief 10 percent intervals
            if (intervalWaitMsecs == 0 || reportTimeMsecs <= intervalWaitMsecs) {
                Console.WriteLine("SystemMonitor: report time is shorter than the update time");
                return false;
            }

            // Comfortable multiple
            if (this.reportTimeMsecs / this.intervalWaitMsecs * intervalWaitMsecs != reportTimeMsecs) {
                uint times = this.reportTimeMsecs / this.intervalWaitMsecs;
                this.intervalWaitMsecs = this.reportTimeMsecs / (this.reportTimeMsecs / this.intervalWaitMsecs);
            }

            // Number of waits per report, which is 10 for the default one-minute report.
            this.iterations = this.reportTimeMsecs / this.intervalWaitMsecs;

            // Processor Time

            try {
                ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor");

                ManagementObjectCollection c = s.Get();
                foreach (ManagementObject m in c) {
                    // Only the _Total instance is tracked, so one line shows the combined load of
                    // all processors instead of one line per processor.
                    if ((string)m["Name"] == "_Total") {
                        SystemInfo info = new SystemInfo("Cpu");
                        info.SetSystemPath(m.Path);
                        info.SetPropertyName("PercentProcessorTime");
                        info.SetStyle(ValueStyle.Percent);
                        info.SetType(ValueType.Absolute);
                        this.systemInfoList.Add(info);
                    }
                }
            }
            catch (Exception e) {
                Trace.WriteLine("Processor WMI exception" + e.Message);
            }
            // Memory available bytes
            try{
                ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_Memory");
                foreach (ManagementObject m in s.Get()) {
                    SystemInfo info = new SystemInfo("Memory");
                    info.SetSystemPath(m.Path);
                    // The tracker is added before its property is set; the list holds the
                    // reference, so the setup that follows still applies.
                    this.systemInfoList.Add(info);

                    info.SetPropertyName("AvailableMBytes");
                    info.SetStyle(ValueStyle.MB);
                    info.SetType(ValueType.Absolute);
                }
            }
            catch (Exception e) {
                Trace.WriteLine("Memory WMI exception" + e.Message);
            }

            try {
                ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfOS_System");

                ManagementObjectCollection c = s.Get();
                foreach (ManagementObject m in c) {
                    SystemInfo info = new SystemInfo("Total Threads");
                    info.SetSystemPath(m.Path);
                    this.systemInfoList.Add(info);

                    info.SetPropertyName("Threads");
                    info.SetStyle(ValueStyle.Unit);
                    info.SetType(ValueType.Absolute);

                    SystemInfo info2 = new SystemInfo("Total Processes");
                    info2.SetSystemPath(m.Path);
                    this.systemInfoList.Add(info2);
                    info2.SetPropertyName("Processes");
                    info2.SetStyle(ValueStyle.Unit);
                    info2.SetType(ValueType.Absolute);
                }
            }
            catch (Exception e) {
                Trace.WriteLine("Total Threads WMI exception" + e.Message);
            }
            try {
                // The raw class is used here because its counters are cumulative, so the change
                // over one wait, scaled by PrintStats, gives switches or calls per second.
                ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PerfRawData_PerfOS_System");

                ManagementObjectCollection c = s.Get();
                foreach (ManagementObject m in c) {
                    SystemInfo info = new SystemInfo("Context Switches per Sec");
                    info.SetSystemPath(m.Path);
                    info.SetPropertyName("ContextSwitchesPersec");
                    info.SetStyle(ValueStyle.Unit);
                    info.SetType(ValueType.PerSec);
                    this.systemInfoList.Add(info);

                    SystemInfo info2 = new SystemInfo("System Calls per Sec");
                    info2.SetSystemPath(m.Path);
                    info2.SetPropertyName("SystemCallsPersec");
                    info2.SetStyle(ValueStyle.Unit);
                    info2.SetType(ValueType.PerSec);
                    this.systemInfoList.Add(info2);
                }
            }
            catch (Exception e) {
                Trace.WriteLine("Total Processes WMI exception" + e.Message);
            }

            // Process names to follow; each adds handle, thread and virtual memory lines for the
            // first matching instance.
            string[] processesToTrack = { "FmfChannelHost" };

            foreach (string trackedProcessName in processesToTrack) {
                try {
                    ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PerfFormattedData_PerfProc_Process");

                    ManagementObjectCollection c = s.Get();
                    foreach (ManagementObject m in c) {
                        // Instance names may carry a suffix, hence the prefix match
                        if (m["Name"].ToString().StartsWith(trackedProcessName, StringComparison.OrdinalIgnoreCase)) {

                            SystemInfo info = new SystemInfo(String.Format("Handles({0})", trackedProcessName));
                            info.SetSystemPath(m.Path);
                            info.SetPropertyName("HandleCount");
                            info.SetStyle(ValueStyle.Unit);
                            info.SetType(ValueType.Absolute);
                            this.systemInfoList.Add(info);

                            SystemInfo info2 = new SystemInfo(String.Format("Threads({0})", trackedProcessName));
                            info2.SetSystemPath(m.Path);
                            info2.SetPropertyName("ThreadCount");
                            info2.SetStyle(ValueStyle.Unit);
                            info2.SetType(ValueType.Absolute);
                            this.systemInfoList.Add(info2);

                            SystemInfo info3 = new SystemInfo(String.Format("Virtual Memory({0})", trackedProcessName));
                            info3.SetSystemPath(m.Path);
                            // VirtualBytes is in bytes; dividing by 1024*1024 prints MB, so
                            // 209715200 becomes 200. Set before the property name, whose starting
                            // value is converted too.
                            info3.SetConversion(ValueConversion.Divide, 1024 * 1024);
                            info3.SetPropertyName("VirtualBytes");
                            info3.SetStyle(ValueStyle.MB);
                            info3.SetType(ValueType.Absolute);
                            this.systemInfoList.Add(info3);

                            // Stops at the first match, so further instances sharing the prefix
                            // are not tracked.
                            break;
                        }
                    }
                }
                catch (Exception e) {
                    Trace.WriteLine(String.Format("{0} WMI exception: {1}", trackedProcessName, e.Message));
                }
            }

            // Succeeds when at least one tracker was added, even if some queries failed.
            return this.systemInfoList.Count > 0;           
        }

        protected override void InitializeList() {
            for (int i = 0; i < this.systemInfoList.Count; i++)
            {
                // Resets each tracker's largest change, so the extremes start again from zero.
                systemInfoList[i].Initialize();
            }
        }

        protected override void IntervalStatsList(uint msecs) {
            for (int i = 0; i < this.systemInfoList.Count; i++)
            {
                systemInfoList[i].IntervalStats(msecs);
            }
        }

        protected override void PrintStatsList() {
            for (int i = 0; i < this.systemInfoList.Count; i++)
            {
                // Passes the wait length, which PerSec trackers use to scale their largest change
                // to one second.
                systemInfoList[i].PrintStats(this.iterations, this.intervalWaitMsecs);
            }
        }
    }
}
