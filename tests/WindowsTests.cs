/*
 * Drives the credentials class, NetworkHelper and the performance monitors against plain files in
 * a station folder that StationFile finds. Sign-in reads an accounts file of user:password lines,
 * which WithAccount grows by one line for the length of a test. GibrMonitor samples a gibr file of
 * port and buffer counters that the test rewrites while the monitor's thread reports through
 * Trace, so the test polls the collected lines until the awaited report appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SnfsCommonUtil;
using PerfStatus;
using Xunit;

namespace K2Tools.Tests
{
    // Security's credentials, SnfsCommonUtil's NetworkHelper and PerfStatus, through the stand-ins of stubs/Windows
    public class WindowsTests
    {
        static string StationFile(string name)
        {
            // K2_STATION wins when set; otherwise the folder is two levels above the test
            // binaries, e.g. BaseDirectory "/x/bin/Debug/" is trimmed to "/x/bin/Debug", giving
            // "/x/station".
            string root = Environment.GetEnvironmentVariable("K2_STATION");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))), "station");
            Directory.CreateDirectory(root);
            return Path.Combine(root, name);
        }

        // A sign-in account for the user running the tests, removed again when done.
        static void WithAccount(Action<string, string> test)
        {
            // A fresh GUID password makes the added line unique, so the finally removes exactly
            // that line and keeps any others in the file.
            string user = Environment.UserName, password = Guid.NewGuid().ToString("N"), accounts = StationFile("accounts");
            File.AppendAllText(accounts, user + ":" + password + "\n");
            try { test(user, password); }
            finally { File.WriteAllLines(accounts, File.ReadAllLines(accounts).Where(l => l != user + ":" + password).ToArray()); }
        }

        [Fact]
        public void CredentialsLogOnImpersonateAndCheckRoles()
        {
            WithAccount((user, password) =>
            {
                UserCredentials creds = new UserCredentials(user, password, "", false);
                // User and Password are expected not to hold the plain values passed to the
                // constructor.
                Assert.NotEqual(user, creds.User);
                Assert.NotEqual(password, creds.Password);
                // A nonzero token means the sign-in succeeded; the wrong-password and unknown-user
                // cases below expect 0.
                Assert.NotEqual(0, creds.GetUserToken());
                using (creds.Authenticate()) { }
                // Only inside this scope is the current Windows identity the signed-in account.
                using (creds.Impersonate())
                    Assert.Equal(user, WindowsIdentity.GetCurrent().Name);
                // The user's own name counts as a role here, while an unknown group must throw.
                using (creds.IsInRole(user)) { }
                Assert.Throws<NotInRoleException>(() => creds.IsInRole("k2-no-such-group"));
            });
        }

        [Fact]
        public void WrongPasswordOrUserIsRefused()
        {
            WithAccount((user, password) =>
            {
                Assert.Equal(0, new UserCredentials(user, "wrong", "", false).GetUserToken());
                Assert.Equal(0, new UserCredentials("k2-no-such-user", password, "", false).GetUserToken());
                Assert.Throws<AuthenticationException>(() => new UserCredentials(user, "wrong", "", false).Authenticate());
            });
        }

        [Fact]
        public void NetworkHelperFindsTheControlAdapter()
        {
            // The control adapter is taken to be the interface holding the first address DNS gives
            // for this host's name.
            IPAddress host = Dns.GetHostByName(Dns.GetHostName()).AddressList[0];
            NetworkInterface control = NetworkInterface.GetAllNetworkInterfaces().First(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(host)));
            // sysfs gives the MAC in lower case, so it is upper-cased before comparing with
            // NetworkHelper's text.
            string mac = File.ReadAllText("/sys/class/net/" + control.Name + "/address").Trim().ToUpperInvariant();

            Assert.Equal(mac, NetworkHelper.GetControlMacAddr());
            string xml = null;
            Assert.True(NetworkHelper.GetNetworkAdapterInformation(ref xml));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // The control adapter must come first among the NetworkAdapter elements.
            XmlElement first = (XmlElement)doc.SelectSingleNode("/NetworkConfiguration/NetworkAdapter");
            Assert.Equal(mac, first.GetAttribute("MACAddress"));
            Assert.Equal(host.ToString(), first.GetAttribute("IPAddress"));
            Assert.Equal(control.Name, first.GetAttribute("Label"));
        }

        /// <summary>
        /// The monitor's thread adds lines while the test reads them, so All is locked on every
        /// add.
        /// </summary>
        class Lines : TraceListener
        {
            public readonly List<string> All = new List<string>();
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (All) All.Add(message); }
        }

        static void WriteGibr(string text)
        {
            string file = StationFile("gibr");
            // Writing to a side file and then swapping it in keeps the monitor from reading a
            // half-written gibr.
            File.WriteAllText(file + ".new", text);
            if (File.Exists(file)) File.Replace(file + ".new", file, null);
            else File.Move(file + ".new", file);
        }

        [Fact]
        public void GibrMonitorReportsTheDriverRates()
        {
            WriteGibr("port P0 2 0 0\nbuffer B64 64 100 200 5 9\n");
            Lines lines = new Lines();
            Trace.Listeners.Add(lines);
            // The report lines are read from Trace listeners, where Lines collects them.
            Output.SetOutputType(OutputType.Debug);
            GibrMonitor monitor = new GibrMonitor(1000);
            try
            {
                Assert.True(monitor.Initialize());
                monitor.DumpStats();
                // Gives the monitor time to sample the zero counters before they change.
                Thread.Sleep(300);
                // 5000 KB read within one 100 ms sample: 50000 KB/s at the peak
                WriteGibr("port P0 2 5000 0\nbuffer B64 64 100 200 7 9\n");
                string peak = "P0", max = "Max: RRate =  50000 KB/s  WRate =      0 KB/s  nClients =  2";
                // The buffer lines end the report, after the port lines.
                for (int i = 0; i < 50 && !lines.All.ToArray().Any(l => l.Contains("Bufs Allocated:") && l.Contains("Max =      7")); i++)
                    Thread.Sleep(100);
                // Taken once the buffer line of a report appears, so the port lines of that report
                // are already present.
                string[] all = lines.All.ToArray();
                Assert.Contains(all, l => l.Contains(peak) && l.Contains(max));
                Assert.Contains(all, l => l.Contains("Min: RRate =      0 KB/s"));
                Assert.Contains(all, l => l.Contains("Bufs Allocated:") && l.Contains("Max =      7"));

                // 150 KB more within one 100 ms sample: 1500 KB/s, not cut to a multiple of 1000
                WriteGibr("port P0 2 5150 0\nbuffer B64 64 100 200 7 9\n");
                max = "Max: RRate =   1500 KB/s";
                // Waits up to 50 × 100 ms = 5 s for a report carrying the new peak.
                for (int i = 0; i < 50 && !lines.All.ToArray().Any(l => l.Contains(peak) && l.Contains(max)); i++)
                    Thread.Sleep(100);
                Assert.Contains(lines.All.ToArray(), l => l.Contains(peak) && l.Contains(max));
                // A period under 10 ms leaves no sampling interval
                Assert.False(new GibrMonitor(5).Initialize());
                Assert.False(new SystemMonitor(5).Initialize());
            }
            finally
            {
                Trace.Listeners.Remove(lines);
                ((Thread)typeof(BaseMonitor).GetField("statusThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(monitor)).Abort();
                File.Delete(StationFile("gibr"));
            }
        }
    }
}
