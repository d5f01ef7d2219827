/*
 * Discovers network adapters and TCP counters through WMI and reports per-period rates for them.
 * NetMonitor.Initialize collects adapter configurations that have an IP address, deduplicated by
 * MAC address. It pairs them with Win32_NetworkAdapter entries that have a connection ID and a
 * matching MAC, and builds a NetAdapter for each pair, named after the connection and keyed by the
 * configuration's description. It then adds three SystemInfo counters for each TCP performance
 * instance. BaseMonitor's thread calls InitializeList, which finds each adapter's raw performance
 * row, then IntervalStatsList for every sub-interval, where byte-counter deltas become rates, and
 * PrintStatsList at each period end.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;

namespace PerfStatus
{
	static class ListExtensions
	{
		/// <summary>
		/// Linear scan comparing MacAddress text. A later object whose MAC is already in the list
		/// is dropped, so the first one seen wins.
		/// </summary>
		public static void AddUnique(this List<ManagementObject> list, ManagementObject mo)
		{
			for (int i = 0; i < list.Count; i++)
				if (list[i]["MacAddress"].ToString() == mo["MacAddress"].ToString())
					return;

			list.Add(mo);
		}
	}

    /// <summary>
    /// Sampler for one adapter. The name set by SetIfaceName selects its
    /// Win32_PerfRawData_Tcpip_NetworkInterface row in Initialize, and each IntervalStats diffs the
    /// raw byte counters against the previous row.
    /// </summary>
    public class NetAdapter : BaseType
    {
        private String instanceName = "Unknown";
        private String ifName = "Unknown";
        private String ifPerfName = "Unknown";
        private ManagementPath adapterPath;
        private ManagementPath configPath;
        private ManagementPath perfPath;
        /// <summary>
        /// Last performance row read successfully; it stays null when Initialize finds no matching
        /// row.
        /// </summary>
        private ManagementObject lastPerfMgmtObj;

        private PerfStat tRatePerf;
        private PerfStat rRatePerf;
        private PerfStat wRatePerf;

        public NetAdapter(string name)
        {
            instanceName = name;
            tRatePerf = new PerfStat();
            rRatePerf = new PerfStat();
            wRatePerf = new PerfStat();
        }

        public NetAdapter() : this("Unknown") {}

        //
        // For IFLIST parsing.  Need to change the chars to match for WMI.  
        public void SetIfaceName(String name)
        {
            // Example: "Adapter (R) #2" becomes "Adapter [R] _2" in ifPerfName, while ifName keeps
            // the text as given.
            ifName = name;
            ifPerfName = name.Replace("#", "_");
            ifPerfName = ifPerfName.Replace("/", "_");
            ifPerfName = ifPerfName.Replace("(", "[");
            ifPerfName = ifPerfName.Replace(")", "]");
        }

        //
        // WMI paths to the things we need to query
        public void SetAdapterPath(ManagementPath name)
        {
            adapterPath = name;
        }

        public void SetConfigPath(ManagementPath name)
        {
            configPath = name;
        }

        public void SetPerfPath(ManagementPath name)
        {
            perfPath = name;
        }

        private void ResetStats()
        {
            tRatePerf.Reset();
            rRatePerf.Reset();
            wRatePerf.Reset();
        }

        //
        // Get things set for some of the run due to limitations in 
        // the WMI for this
        internal void Initialize()
        {
            // Escapes backslashes first, then single quotes, so the name fits inside the quoted
            // WQL literal; a'b becomes a\'b.
            String escapedName = ifPerfName.Replace("\\", "\\\\").Replace("'", "\\'");
            String query = String.Format("SELECT * FROM Win32_PerfRawData_Tcpip_NetworkInterface WHERE Name = '{0}'", escapedName);
            Trace.WriteLine(String.Format("Initing {0} using {1}", instanceName, query));

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject obj in searcher.Get())
                {
                    Trace.WriteLine(String.Format("{0} --> {1}", instanceName, obj["Name"].ToString()));
                    // Every matching row overwrites these values, so with several matches the last
                    // one wins. The stored row is the baseline for the first delta.
                    lastPerfMgmtObj = obj;
                    perfPath = obj.Path;
                }
            } catch  (Exception e)
            {
                Trace.WriteLine(String.Format("Exception in Initialize: {0}", e.Message));
            }
        }

        internal void IntervalStats(UInt32 msecs)
        {
            // A fresh object is fetched from the stored path on each interval, while the previous
            // one stays as the baseline.
            ManagementObject perfMgmtObj = new ManagementObject(perfPath);

            try
            {
                perfMgmtObj.Get();

                // Overall rate for adapter
                UInt64 value = (UInt64)perfMgmtObj["BytesTotalPersec"];
                // Unlike the read and write counters below, this one is unboxed only as UInt64, so
                // a value boxed as another type ends the sample here.
                UInt64 lastvalue = (UInt64)lastPerfMgmtObj["BytesTotalPersec"];
                value = base.Delta(value, lastvalue);
                // The result is bytes per millisecond, which is the value printed as KB/s.
                // Example: a delta of 12000000 bytes over 6000 ms gives 2000.
                UInt64 tRate = value / msecs; // thruput should calculate in KB, but for this 
                // queries exactly 1024 where it doesn't with GetHostStatistics.  below
                tRatePerf.Enter(tRate);

                // read rate - This is about the only difference between things I've seen.
                // I guess the WMI people imported what they got .Net made it into 32bit
                // integers and kept the rest.  So in the case of 32bits,
                try
                {
                    // Tries the value as a boxed UInt32 first and falls back to UInt64 only on
                    // InvalidCastException; any other failure ends this sample.
                    value = (UInt32)perfMgmtObj["BytesReceivedPersec"];
                    lastvalue = (UInt32)lastPerfMgmtObj["BytesReceivedPersec"];
                }
                catch (InvalidCastException)
                {
                    value = (UInt64)perfMgmtObj["BytesReceivedPersec"];
                    lastvalue = (UInt64)lastPerfMgmtObj["BytesReceivedPersec"];
                }
                // Delta wraps at 2^32 when the previous value is at most 2^32. Example: a previous
                // value of 4294967000 and a current value of 704 give 1000 bytes.
                value = base.Delta(value, lastvalue);
                UInt64 rRate = value / msecs; 
                rRatePerf.Enter(rRate);

                // Write rate
                try
                {
                    value = (UInt32)perfMgmtObj["BytesSentPersec"];
                    lastvalue = (UInt32)lastPerfMgmtObj["BytesSentPersec"];
                }
                catch (InvalidCastException)
                {
                    value = (UInt64)perfMgmtObj["BytesSentPersec"];
                    lastvalue = (UInt64)lastPerfMgmtObj["BytesSentPersec"];
                }
                value = base.Delta(value, lastvalue);
                UInt64 wRate = value / msecs; 
                wRatePerf.Enter(wRate);

                // Reached only when every read above succeeded. After a failed sample, the next
                // delta therefore spans more than one interval but is still divided by a single
                // interval's msecs.
                lastPerfMgmtObj = perfMgmtObj;

            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("IntervalStats exception on {0} with: {1}", perfPath, e.Message));
            }
        }

        internal void PrintStats(UInt32 iterations, UInt32 intervalWaitMsecs)
        {

            // Averages divide by the planned iteration count with integer division. Min prints
            // 18446744073709551615 when no sample was entered since the last reset.
            OutputLine("{0,-30}  Avg: RRate = {1, 6} KB/s  WRate = {2, 6} KB/s  TRate = {3, 6} KB/s", instanceName, rRatePerf.Interval/iterations, wRatePerf.Interval / iterations, tRatePerf.Interval / iterations);

            OutputLine("{0,-30}  Min: RRate = {1, 6} KB/s  WRate = {2, 6} KB/s  TRate = {3, 6} KB/s", instanceName, rRatePerf.Minimum, wRatePerf.Minimum, tRatePerf.Minimum);

            OutputLine("{0,-30}  Max: RRate = {1, 6} KB/s  WRate = {2, 6} KB/s  TRate = {3, 6} KB/s", instanceName, rRatePerf.Maximum, wRatePerf.Maximum, tRatePerf.Maximum);

            // Clears the three PerfStats so the next period's min, max and sums start over.
            ResetStats();
        }
    }


    /// <summary>
    /// Holds the adapter samplers and TCP counters and sets the period values that BaseMonitor's
    /// thread needs. Initialize has to run before DumpStats.
    /// </summary>
    public class NetMonitor : BaseMonitor
    {
        // A pair of lists, one for the network stuff and one for
        // generic TCP numbers.
        List<NetAdapter> netAdaptersList;
        List<SystemInfo> tcpInfoList;


        public NetMonitor(uint intervalSecs)
        {
            netAdaptersList = new List<NetAdapter>();
            tcpInfoList = new List<SystemInfo>();

            reportTimeMsecs = intervalSecs;
        }

        public NetMonitor() : this(60000) {}
 
        //
        // Set up to handle the monitoring - watmi queries go here
        public bool Initialize()
        {
            // Used to track the MAC address association between configs and interfaces
            List<ManagementObject> md = new List<ManagementObject>();


            // intervalWaitMsecs keeps the base value of 20000 here, so the period must be longer
            // than 20000 ms.
            if (reportTimeMsecs <= intervalWaitMsecs)
            {
                Trace.WriteLine("NetMonitor: report time is shorter than the update time");
                return false;
            }

            if (reportTimeMsecs % intervalWaitMsecs != 0)
            {
                // Example: 50000 % 20000 = 10000, so the wait becomes 50000 / 2 = 25000 with 2
                // iterations. 60000 divides evenly and gives 3 iterations of 20000.
                intervalWaitMsecs = reportTimeMsecs / (reportTimeMsecs / intervalWaitMsecs);
            }

            iterations = reportTimeMsecs / intervalWaitMsecs;

            ////////////// NETWORK QUERIES ///////////////

            try
            {

                ManagementScope scope;
                ObjectQuery query;
                ManagementObjectSearcher searcher;
                string[] adname;

                // Configuration interfaces
                scope = new ManagementScope(@"\\.\root\cimv2");
                query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration");
                searcher = new ManagementObjectSearcher(scope, query);

               
                foreach (ManagementObject WmiObject in searcher.Get())
                {
                    try
                    { 
                        // A null IPAddress or an empty array throws on adname[0], and the empty
                        // catch skips that configuration, so only entries with an address reach
                        // md.
                        adname = (string[])WmiObject["IPAddress"];
                        Trace.WriteLine(String.Format("*** Nic Name = {0}", adname[0]));
                        md.AddUnique(WmiObject);
                    }
                    catch (Exception)
                    {
                    }

                }

                // Network adapter 
                String connectionType = String.Format("SELECT * FROM Win32_NetworkAdapter");

                ObjectQuery configQuery = new ObjectQuery(connectionType);
                ManagementObjectSearcher connSearcher = new ManagementObjectSearcher(scope, configQuery);

                try
                {
                    // A failure here ends adapter matching but keeps the adapters already built.
                    // The performance and TCP queries still run.
                    foreach (ManagementObject con_WmiObject in connSearcher.Get())
                    {
                        // Nonephysical things don't expose themselves this way.
                        if (con_WmiObject["NetConnectionID"] == null)
                            continue;

                        // The name is in pieces in the config class - something we do - but
                        // not in the adapter
                        String conName = con_WmiObject["NetConnectionID"].ToString();
                        if (conName != null)
                        { 
                            if (con_WmiObject["MacAddress"] != null)
                            {
                                // Each configuration in md with the same MAC text yields its own
                                // NetAdapter.
                                foreach (ManagementObject obj in md)
                                {
                                    // Try to tie the result entries back to the serial config stuff
                                    if (obj["MacAddress"].ToString() != con_WmiObject["MacAddress"].ToString())
                                        continue;
                                   
                                    Trace.WriteLine(String.Format("Adapter is '{0}'", conName));
                                    // Named after the connection ID, which PrintStats shows in its
                                    // first column.
                                    NetAdapter netAdapter = new NetAdapter(conName);
                                    netAdaptersList.Add(netAdapter);

                                    // The configuration's Description becomes the name that
                                    // NetAdapter.Initialize matches against the performance rows.
                                    netAdapter.SetIfaceName(obj["Description"].ToString());
                                    netAdapter.SetAdapterPath(con_WmiObject.Path);
                                    netAdapter.SetConfigPath(obj.Path);
                                }
                           }
                        }


                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(String.Format("Can't get Adapter info: {0}", e.Message));
                }

                // Performance interface (for metrics)
                query = new ObjectQuery("SELECT * FROM Win32_PerfFormattedData_Tcpip_NetworkInterface");
                searcher = new ManagementObjectSearcher(scope, query);
                // Only traces the names and paths of the formatted performance rows; nothing is
                // stored from them.
                foreach (ManagementObject WmiObject in searcher.Get())
                {
                    try
                    {
                        Trace.WriteLine(String.Format("*** Nic Name = {0}", WmiObject["Name"].ToString()));
                        Trace.WriteLine(String.Format("    Path = {0}", WmiObject.Path.ToString()));
                    }
                    catch (Exception)
                    {
                    }

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Exception: {0}", e.Message));
            }

            // TCP/IP
            try
            {
                ManagementObjectCollection tcpMgmtObj;
                ManagementObjectSearcher tcpSearcher;

                // Some OSes have one named "TCP" - older WS2003 - and others, _v4
                tcpMgmtObj = null;
                tcpSearcher = null;

                // The fallback depends on Count below raising a ManagementException. Any other
                // exception type goes to the outer catch, and no TCP counters are added.
                tcpSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PerfRawData_Tcpip_TCP");
                tcpMgmtObj = tcpSearcher.Get();
                try
                {
                    int count = tcpMgmtObj.Count; // force an exception to happen if it's a browser issue w iexplore
                }
                catch (ManagementException)
                {
                    // try v4
                    tcpSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PerfRawData_Tcpip_TCPv4");
                    tcpMgmtObj = tcpSearcher.Get();
                }

                // Each TCP instance yields three SystemInfo entries on the same path: established
                // connections as an absolute unit value, and passive and active opens as
                // per-second deltas.
                foreach (ManagementObject obj in tcpMgmtObj)
                {
                  // Current Established Connections
                    SystemInfo tcpInfo = new SystemInfo("TCP Current Connections");
                    tcpInfo.SetSystemPath(obj.Path);
                    tcpInfoList.Add(tcpInfo);

                    // This metric - tells something about the on that reports it
                    tcpInfo.SetPropertyName("ConnectionsEstablished");
                    tcpInfo.SetStyle(ValueStyle.Unit);
                    tcpInfo.SetType(ValueType.Absolute);


                    // In connections
                    tcpInfo = new SystemInfo("TCP New In Connections");
                    tcpInfo.SetSystemPath(obj.Path);
                    tcpInfoList.Add(tcpInfo);

                    tcpInfo.SetPropertyName("ConnectionsPassive");
                    tcpInfo.SetStyle(ValueStyle.DeltaCountps);
                    tcpInfo.SetType(ValueType.Delta);

                    // Out connections
                    tcpInfo = new SystemInfo("TCP New Out Connections");
                    tcpInfo.SetSystemPath(obj.Path);
                    tcpInfoList.Add(tcpInfo);

                    tcpInfo.SetPropertyName("ConnectionsActive");
                    tcpInfo.SetStyle(ValueStyle.DeltaCountps);
                    tcpInfo.SetType(ValueType.Delta);
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("TCP WMI exception: {0}", e.Message));
            }
            // True if at least one adapter or TCP counter was set up.
            return (netAdaptersList.Count + tcpInfoList.Count) > 0;

        }

        //
        // Call the list call back to do the job - this class has
        // separated all the pieces to attempt to share code w other
        // monitors.

        protected override void InitializeList() 
        {
            // Adapters look up their performance rows before the TCP counters initialize. Both run
            // on the caller's thread before sampling starts.
            for (int i = 0; i < netAdaptersList.Count; i++)
                netAdaptersList[i].Initialize();

            for (int i = 0; i < tcpInfoList.Count; i++)
                tcpInfoList[i].Initialize();
        }

        protected override void IntervalStatsList(UInt32 msecs) 
        {
            // msecs is reportTimeMsecs / iterations, e.g. 60000 / 3 = 20000, which is the span
            // each delta is divided by.
            for (int i = 0; i < netAdaptersList.Count; i++)
                netAdaptersList[i].IntervalStats(msecs);

            for (int i = 0; i < tcpInfoList.Count; i++)
                tcpInfoList[i].IntervalStats(msecs);
        }

        protected override void PrintStatsList()
        {
            // Each list prints in order under the output semaphore that BaseMonitor holds around
            // PrintStatsList.
            for (int i = 0; i < netAdaptersList.Count; i++)
                netAdaptersList[i].PrintStats(iterations, intervalWaitMsecs);

            for (int i = 0; i < tcpInfoList.Count; i++)
                tcpInfoList[i].PrintStats(iterations, intervalWaitMsecs);
        }

    }
}
