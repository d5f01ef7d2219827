/*
 * Samples gibr port and buffer instances exposed through WMI under root\wmi, and reports
 * per-period averages, minimums and maximums. GibrMonitor.Initialize works out the sampling split
 * and builds one GibrPort for each port instance with a PortPerf property and one GibrBuffer for
 * each buffer instance. BaseMonitor's thread then calls InitializeList once, IntervalStatsList
 * once per sub-interval and PrintStatsList at the end of each report period; each list visits
 * ports before buffers. Ports turn the difference between two successive snapshots of cumulative
 * KB counters into KB/s, while buffers record the counts as read. Every PrintStats clears its
 * PerfStat totals for the next period.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;

namespace PerfStatus
{
    /// <summary>
    /// Sampler for one port. Initialize must run before IntervalStats, because the first delta is
    /// taken against the snapshot that Initialize stores.
    /// </summary>
    class GibrPort : BaseType
    {
        private String instanceName = "Unknown";
        private ManagementPath portPath;
        private ManagementPath portPerfPath;
        /// <summary>
        /// Previous snapshot of the port object. Each IntervalStats diffs its cumulative counters
        /// against this one and then replaces it.
        /// </summary>
        private ManagementObject lastPortMgmtObj;

        private PerfStat nClientsPerf;
        private PerfStat rRatePerf;
        private PerfStat wRatePerf;

        public GibrPort()
        {
            nClientsPerf = new PerfStat();
            rRatePerf = new PerfStat();
            wRatePerf = new PerfStat();

            ResetStats();
        }

        internal void SetName(string name)
        {
            instanceName = name;
        }

        internal void SetPortPath(ManagementPath name)
        {
            portPath = name;
        }

        internal void SetPortPerfPath(ManagementPath name)
        {
            portPerfPath = name;
        }

        private void ResetStats()
        {
            nClientsPerf.Reset();
            rRatePerf.Reset();
            wRatePerf.Reset();
        }

        internal void Initialize()
        {
            lastPortMgmtObj = new ManagementObject(portPath);
            lastPortMgmtObj.Get();
        }

        //
        // This one's a bit weird. for some of them, we seem to get an intererpreting exception/needs,
        // so we have to catch it separately to deal with the grammar correctly.

        internal void IntervalStats(UInt32 msecs)
        {
            ManagementObject portMgmtObj = new ManagementObject(portPath);

            try
            {
                portMgmtObj.Get();

                //
                // Client counts
                //
                UInt32 clientcount =  (UInt32)portMgmtObj["IscsiClients"];
                // Entered before the rate reads, so if a later read throws, this interval still
                // counts a client sample but adds no rate samples.
                nClientsPerf.Enter(clientcount);

                //
                // Read/Write rates
                //
                ManagementBaseObject perfData;
                ManagementBaseObject lastPerfData;
                // PortPerf is an embedded object, so the counters are read from it in both the new
                // and the previous snapshot.
                perfData = (ManagementBaseObject)portMgmtObj["PortPerf"];
                lastPerfData = (ManagementBaseObject)lastPortMgmtObj["PortPerf"];

                UInt64 value = 0;
                UInt64 lastvalue = 0;
                value = (UInt64)perfData["ReadDataKb"];
                lastvalue = (UInt64)lastPerfData["ReadDataKb"];
                // Delta treats a drop in the cumulative count as a counter wrap instead of
                // producing a negative value.
                value = base.Delta(value, lastvalue);
                // Scales before dividing. For example, 50000 KB over 20000 ms gives
                // 50000000 / 20000 = 2500 KB/s, and 15000 KB gives 750.
                UInt64 readrate = value * 1000 / msecs;
                rRatePerf.Enter(readrate);

                value = 0;
                lastvalue = 0;

                value = (UInt64)perfData["WriteDataKb"];
                lastvalue = (UInt64)lastPerfData["WriteDataKb"];
                value = base.Delta(value, lastvalue);
                UInt64 writerate = value * 1000 / msecs;
                wRatePerf.Enter(writerate);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("GibrPort-IntervalStats exception on {0} with: {1}", portPath.ToString(), e.Message));
            }

            // This sits outside the try, so the new object replaces the previous snapshot even
            // when this sample failed, and the next interval diffs against it.
            lastPortMgmtObj = portMgmtObj;
        }

        internal void PrintStats(UInt32 iterations, UInt32 intervalWaitMsecs)
        {

            // Averages divide the summed samples by the planned iteration count, not by how many
            // samples were entered, using integer division. Read rates of 2500 and 750 over 2
            // iterations print 1625, and a missed sample lowers the average.
            OutputLine("{0,-30}  Avg: RRate = {1, 6} KB/s  WRate = {2, 6} KB/s  nClients = {3, 2}", instanceName, rRatePerf.Interval / iterations, wRatePerf.Interval / iterations, nClientsPerf.Interval / iterations);

            OutputLine("{0,-30}  Min: RRate = {1, 6} KB/s  WRate = {2, 6} KB/s  nClients = {3, 2}", instanceName, rRatePerf.Minimum, wRatePerf.Minimum, nClientsPerf.Minimum);

            OutputLine("{0,-30}  Max: RRate = {1, 6} KB/s  WRate = {2, 6} KB/s  nClients = {3, 2}", instanceName, rRatePerf.Maximum, wRatePerf.Maximum, nClientsPerf.Maximum);

            // Clears min, max and sums so the next report period starts fresh.
            ResetStats();
        }
    }


    /// <summary>
    /// Samples the in-use counts of one gibr buffer pool. Unlike GibrPort it keeps no previous
    /// snapshot, since it records values as read.
    /// </summary>
    public class GibrBuffer : BaseType
    {
        private String instanceName = "Unknown";
        private ManagementPath bufferPath;

        private PerfStat buffersInUse;
        private PerfStat buffersMaxInUse;
        UInt64 bufferAllocated;
        UInt64 bufferLimit;

        public GibrBuffer(string name)
        {
            instanceName = name;
            buffersInUse = new PerfStat();
            buffersMaxInUse = new PerfStat();
            ResetStats();
        }

        public void SetBufferPath(ManagementPath gibrBufferPath)
        {
            this.bufferPath = gibrBufferPath;
        }

        private void ResetStats()
        {
            buffersInUse.Reset();
            buffersMaxInUse.Reset();
        }

        internal void Initialize()
        {

            ManagementObject bufferMgmtObj = new ManagementObject(bufferPath);

            try
            {
                bufferMgmtObj.Get();

                // These casts unbox the WMI values and succeed only if they are boxed as UInt32.
                // Otherwise the exception is traced and the fields keep their previous values.
                bufferAllocated = (UInt32)bufferMgmtObj["BufferAlloc"];
                bufferLimit = (UInt32)bufferMgmtObj["BufferLimit"];
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("GibrBuffer Initialize exception on {0} with: {1}", bufferPath.ToString(), e.Message));
            }
        }

        internal void IntervalStats(UInt32 msecs)
        {
            ManagementObject bufferMgmtObj = new ManagementObject(bufferPath);

            try
            {
                bufferMgmtObj.Get();

                // Both counts are entered as read, with no delta. A failure on the second read
                // leaves the first one entered for this interval.
                UInt32 inUse = (UInt32)bufferMgmtObj["BufferInUse"];
                buffersInUse.Enter(inUse);

                inUse = (UInt32)bufferMgmtObj["BufferMaxInUse"];
                buffersMaxInUse.Enter(inUse);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("GibrPort-IntervalStats exception on {0} with: {1}", bufferPath.ToString(), e.Message));
            }
        }

        internal void PrintStats(UInt32 iterations, UInt32 intervalWaitMsecs)
        {

            // Goes straight to Output.WriteLine with its arguments rather than through OutputLine.
            // Until a sample has been entered after a reset, Min prints as 18446744073709551615
            // and Max as 0.
            Output.WriteLine("{0,-30}  Bufs Allocated: Min = {1, 6}  Max = {2, 6}  Avg = {3, 6}", instanceName, buffersInUse.Minimum, buffersInUse.Maximum, buffersInUse.Interval / iterations);

            Output.WriteLine("{0,-30}  Absolute Max:   Min = {1, 6}  Max = {2, 6}", instanceName, buffersMaxInUse.Minimum, buffersMaxInUse.Maximum);
            ResetStats();
        }
    }

    /// <summary>
    /// Owns the port and buffer lists and fills in the period settings that BaseMonitor's thread
    /// relies on. Initialize must run before DumpStats, since the thread divides the report time by
    /// iterations.
    /// </summary>
    public class GibrMonitor : BaseMonitor
    {
        List<GibrPort> gibrPortsList;
        List<GibrBuffer> gibrBufferList;

        public GibrMonitor(UInt32 intervalSecs)
        {
            // Stored unchanged; all later arithmetic treats reportTimeMsecs as milliseconds.
            reportTimeMsecs = intervalSecs;

            gibrPortsList = new List<GibrPort>();
            gibrBufferList = new List<GibrBuffer>();
        }

        //
        // Set up to handle the monitoring - watmi queries go here
        public bool Initialize()
        {
            // Splits the period into about ten sub-intervals. Example: 60000 gives 6000 ms and 10
            // iterations, and BaseMonitor's thread then passes 60000 / 10 = 6000 as msecs to every
            // IntervalStats call.
            intervalWaitMsecs = reportTimeMsecs / 10;
            // Fails for a period shorter than 10 ms.
            if (intervalWaitMsecs == 0 || reportTimeMsecs <= intervalWaitMsecs)
            {
                Trace.WriteLine(String.Format("GibrMonitor: report time is shorter than the update time"));
                return false;
            }

            if (reportTimeMsecs % intervalWaitMsecs != 0)
            {
                // Recomputed when the period isn't an exact multiple. Example: 25 gives 2; 25 % 2
                // = 1, so the wait becomes 25 / (25 / 2) = 25 / 12 = 2 again, and iterations
                // becomes 25 / 2 = 12.
                intervalWaitMsecs = reportTimeMsecs / (reportTimeMsecs / intervalWaitMsecs);
            }

            iterations = reportTimeMsecs / intervalWaitMsecs;

            //////// PORT info

            try
            {
                ManagementClass gibrPortClass = new ManagementClass(@"\\.\root\wmi:GV_gibrPortInfo");
                // An exception anywhere in this enumeration ends port discovery but keeps the
                // ports already added. Buffer discovery below still runs.
                foreach (ManagementObject obj in gibrPortClass.GetInstances())
                {
                    // A null InstanceName throws here. That stops enumerating the remaining ports,
                    // but ports already added stay in the list.
                    Trace.WriteLine(String.Format("++++++++++++ Name {0}", obj["InstanceName"].ToString()));

                    string name = (String)obj["InstanceName"];

                    // Property list from the table
                    Trace.WriteLine(String.Format("Property usage for PortPerf: {0}", obj["PortPerf"]));
                    foreach (PropertyData prop in obj.Properties)
                    {
                        Trace.WriteLine(String.Format("             Name {0} = {1} / {2}", prop.Name, prop.Value, prop.Type.ToString()));

                        //
                        // PortPerf - stash a handle to it
                        //
                        if (prop.Name == "PortPerf")
                        {
                            // One GibrPort is created per instance that has a PortPerf property,
                            // using the instance's own path. The sampler reads PortPerf from a
                            // fresh copy of that object on each interval.
                            GibrPort gibrPort = new GibrPort();
                            gibrPort.SetName(name);
                            gibrPort.SetPortPath(obj.Path);

                            gibrPortsList.Add(gibrPort);
                            continue;
                        }

                        //
                        // ClientInfo - Iterate through it getting a handle for each
                        //
                        if (prop.Name == "XXXClientInfo")
                        {
                            // Only a property named exactly XXXClientInfo reaches this branch. It
                            // writes the embedded client objects to the trace and adds nothing to
                            // either list.
                            Trace.WriteLine("CLIENTINFO found");
                            Trace.WriteLine(String.Format("prop.Type: {0}", prop.Type));
                            foreach (QualifierData qd in prop.Qualifiers)
                                Trace.WriteLine("   " + qd.Name);

                            Trace.WriteLine(String.Format("ClientInfo[] prop.Value type is {0}", prop.Value.GetType().ToString()));
                            ManagementBaseObject[] test = (ManagementBaseObject[])prop.Value;

                            Trace.WriteLine(String.Format("ClientInfoList - Size is {0}", test.Length));
                            foreach (ManagementBaseObject o in test)
                            {
                                Trace.WriteLine("  Client Properties");
                                Trace.WriteLine(String.Format("    ID: {0} - Name {1}", o["InitiatorId"], o["ClientName"]));
                                ManagementBaseObject clientPerf = (ManagementBaseObject)o["ClientPerf"];
                                foreach (PropertyData pd in clientPerf.Properties)
                                {
                                    Trace.WriteLine(String.Format("    - ClientPerf: {0} -- {1}", pd.Name, pd.Value));
                                }
                            }
                        }
                    }
                }

                Trace.WriteLine("------------------------------------------------------");

            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Gibr Port exception: {0}", e.Message));
            }

            //////////// GIBR BUFFERS

            try
            {
                ManagementClass gibrBufferClass = new ManagementClass(@"\\.\root\wmi:GV_gibrBufferInfo");
                foreach (ManagementObject obj in gibrBufferClass.GetInstances())
                {
                    // The cast needs BufferSize boxed as UInt32; a failure ends buffer discovery
                    // but keeps the buffers already added. The size goes into the label, so 64
                    // gives "Gibr Buffers: 64KB".
                    uint bufferSize = (uint)obj["BufferSize"];
                    string str = "Gibr Buffers: " + bufferSize + "KB";
                    GibrBuffer gibrBuffer = new GibrBuffer(str);
                    gibrBuffer.SetBufferPath(obj.Path);

                    gibrBufferList.Add(gibrBuffer);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Gibr Buffer exception: {0}", e.Message));
            }

            // True if at least one port or buffer was found; either list may still be empty on its
            // own.
            return (gibrPortsList.Count + gibrBufferList.Count) > 0;
        }

        /// <summary>
        /// Takes the first port snapshot and reads the buffer settings. This runs on the caller's
        /// thread, before the monitor thread's first sleep.
        /// </summary>
        protected override void InitializeList()
        {
            for (int i = 0; i < gibrPortsList.Count; i++)
                gibrPortsList[i].Initialize();

            for (int i = 0; i < gibrBufferList.Count; i++)
                gibrBufferList[i].Initialize();
        }

        /// <summary>
        /// msecs is the report time divided by iterations, which is the length each sample's delta
        /// is scaled by.
        /// </summary>
        protected override void IntervalStatsList(UInt32 msecs)
        {
            for (int i = 0; i < gibrPortsList.Count; i++)
                gibrPortsList[i].IntervalStats(msecs);

            for (int i = 0; i < gibrBufferList.Count; i++)
                gibrBufferList[i].IntervalStats(msecs);
        }

        protected override void PrintStatsList()
        {
            // Passes iterations so that each average is the period sum divided by the planned
            // sample count.
            for (int i = 0; i < gibrPortsList.Count; i++)
                gibrPortsList[i].PrintStats(iterations, intervalWaitMsecs);

            for (int i = 0; i < gibrBufferList.Count; i++)
                gibrBufferList[i].PrintStats(iterations, intervalWaitMsecs);
        }
    }
}
