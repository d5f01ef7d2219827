using System;
using System.Collections.Generic;
using System.Threading;
using PerfStatus;

namespace K2Tools.Examples
{
    /// <summary>
    /// PerfStatus: system, network and iSCSI bridge (GIBR) monitors print min/avg/max lines
    /// once per report period. Examples.exe PerfStatus [console|debug|log] [period ms] [reports]
    /// The period is in milliseconds, as the monitors take it; the network monitor samples every
    /// 20000 ms, so it reports only for periods above that.
    /// </summary>
    public static class PerfStatus
    {
        public static void Run(string[] args)
        {
            OutputType style = args.Length > 0 ? (OutputType)Enum.Parse(typeof(OutputType), args[0], true) : OutputType.Console;
            uint period = args.Length > 1 ? uint.Parse(args[1]) : 60000;
            int reports = args.Length > 2 ? int.Parse(args[2]) : 1;
            Output.SetOutputType(style);

            SystemMonitor system = new SystemMonitor(period);
            NetMonitor net = new NetMonitor(period);
            GibrMonitor gibr = new GibrMonitor(period);
            Console.WriteLine("SystemMonitor: {0}, NetMonitor: {1}, GibrMonitor: {2}", Start(system, system.Initialize()), Start(net, net.Initialize()), Start(gibr, gibr.Initialize()));

            Thread.Sleep((int)period * reports + (int)period / 2);
            // The monitor threads run until the process ends.
            Environment.Exit(0);
        }

        private static string Start(BaseMonitor monitor, bool initialized)
        {
            if (initialized)
                monitor.DumpStats();
            return initialized ? "started" : "nothing to monitor";
        }
    }
}
