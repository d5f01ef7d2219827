// Stand-in for the WMI providers the K2 tools query (part of the System.Management stand-in):
// each class is answered from this Linux machine when it is read (/proc, /sys, NetworkInterface,
// the service files of station/services). The iSCSI bridge driver's root\wmi classes
// (GV_gibrPortInfo, GV_gibrBufferInfo) belong to a device that is not here: they are read from the
// state file station/gibr, lines "port <InstanceName> <IscsiClients> <ReadDataKb> <WriteDataKb>"
// and "buffer <InstanceName> <BufferSize> <BufferAlloc> <BufferLimit> <BufferInUse> <BufferMaxInUse>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using K2Tools.Stubs.Windows;

namespace System.Management
{
    internal static class WmiClasses
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, long[]> lastCpu = new Dictionary<string, long[]>();

        public static string KeyOf(Dictionary<string, object> instance) { return (string)instance["__KEY"]; }

        public static ManagementPath PathOf(string className, Dictionary<string, object> instance) { return new ManagementPath((string)instance["__PATH"]); }

        public static List<Dictionary<string, object>> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_networkadapterconfiguration": return Adapters(className, "Index");
                case "win32_networkadapter": return Adapters(className, "DeviceID");
                case "win32_perfrawdata_tcpip_networkinterface": return Adapters(className, "Name");
                case "win32_perfformatteddata_tcpip_networkinterface": return Adapters(className, "Name");
                case "win32_perfrawdata_tcpip_tcpv4": return Tcp(className);
                case "win32_perfformatteddata_perfos_processor": return Processors(className);
                case "win32_perfformatteddata_perfos_memory": return Memory(className);
                case "win32_perfformatteddata_perfos_system": return SystemCounts(className);
                case "win32_perfrawdata_perfos_system": return SystemCounts(className);
                case "win32_perfformatteddata_perfproc_process": return Processes(className);
                case "win32_service": return Services(className);
                case "win32_logicaldisk": return LogicalDisks(className);
                case "win32_diskdrive": return DiskDrives(className);
                case "win32_pnpentity": return PciDevices(className);
                case "gv_gibrportinfo": return Gibr(className, "port");
                case "gv_gibrbufferinfo": return Gibr(className, "buffer");
                default: throw new ManagementException("Invalid class");
            }
        }

        public static object InvokeMethod(string className, Dictionary<string, object> instance, string method, object[] args)
        {
            // Only Win32_Service has methods here. Calling a method of any other class, such as
            // EnableDHCP on Win32_NetworkAdapterConfiguration, throws Invalid method, where
            // Windows runs it.
            if (!className.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid method");
            string file = ServiceFile.Find((string)instance["Name"], ".");
            // Change here honours only the seventh argument, StartName, which it writes to the
            // service file. Display name, path, start mode, password and the other arguments are
            // ignored, and it returns 0 without any check, where Windows applies every non-null
            // argument and can return an error code.
            if (method == "Change")
            {
                if (args.Length > 6 && args[6] != null)
                    ServiceFile.Write(file, "StartName", (string)args[6]);
                return 0u;
            }
            if (method == "ChangeStartMode")
            {
                string mode = (string)args[0] == "Automatic" ? "Auto" : (string)args[0];
                if (!new[] { "Boot", "System", "Auto", "Manual", "Disabled" }.Contains(mode))
                    return 21u;  // Invalid Parameter
                ServiceFile.Write(file, "StartMode", mode);
                return 0u;
            }
            throw new ManagementException("Invalid method");
        }

        private static Dictionary<string, object> New(string className, string keyName, object keyValue, string ns = @"root\cimv2")
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string key = keyName == null ? null : Convert.ToString(keyValue, Inv);
            d["__KEY"] = key;
            d["__PATH"] = string.Format(@"\\{0}\{1}:{2}", Environment.MachineName, ns, className) + (keyName == null ? "=@"
                : keyValue is string ? "." + keyName + "=\"" + key.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"" : "." + keyName + "=" + key);
            if (keyName != null)
                d[keyName] = keyValue;
            return d;
        }

        private static string ReadOr(string path, string otherwise)
        {
            try { return File.ReadAllText(path).Trim(); }
            catch (Exception) { return otherwise; }
        }

        private static ulong Stat(string iface, string counter)
        {
            return ulong.Parse(ReadOr("/sys/class/net/" + iface + "/statistics/" + counter, "0"), Inv);
        }

        /// <summary>
        /// One instance per network interface, for the adapter, its configuration and its counters.
        /// </summary>
        private static List<Dictionary<string, object>> Adapters(string className, string keyName)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                string name = ni.Name;
                uint index = uint.Parse(ReadOr("/sys/class/net/" + name + "/ifindex", "0"), Inv);
                string mac = ReadOr("/sys/class/net/" + name + "/address", null);
                mac = string.IsNullOrEmpty(mac) ? null : mac.ToUpperInvariant();
                UnicastIPAddressInformation[] v4 = ni.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                object key = keyName == "Index" ? (object)index : keyName == "DeviceID" ? index.ToString(Inv) : name;
                Dictionary<string, object> d = New(className, keyName, key);
                d["Index"] = index;
                d["Description"] = d["Caption"] = name;
                d["MACAddress"] = mac;
                if (className.IndexOf("Perf", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    d["Name"] = name;
                    // Only the raw class gets byte counters, the running totals from /sys. The
                    // formatted network interface class carries no BytesReceivedPersec,
                    // BytesSentPersec or BytesTotalPersec here, where Windows gives per-second
                    // rates.
                    if (className.StartsWith("Win32_PerfRaw", StringComparison.OrdinalIgnoreCase))
                    {
                        d["BytesReceivedPersec"] = Stat(name, "rx_bytes");
                        d["BytesSentPersec"] = Stat(name, "tx_bytes");
                        d["BytesTotalPersec"] = Stat(name, "rx_bytes") + Stat(name, "tx_bytes");
                    }
                }
                else if (keyName == "DeviceID")
                {
                    d["Name"] = name;
                    d["NetConnectionID"] = name;
                    d["NetEnabled"] = ni.OperationalStatus != OperationalStatus.Down;
                }
                else
                {
                    bool dhcp = false;
                    try { dhcp = ni.GetIPProperties().GetIPv4Properties().IsDhcpEnabled; }
                    catch (Exception) { }
                    d["SettingID"] = name;
                    d["IPEnabled"] = v4.Length > 0 && ni.OperationalStatus != OperationalStatus.Down;
                    // Only IPv4 addresses and masks are listed, where Windows also puts IPv6
                    // addresses in IPAddress and their prefix lengths in IPSubnet.
                    d["IPAddress"] = v4.Length > 0 ? v4.Select(u => u.Address.ToString()).ToArray() : null;
                    d["IPSubnet"] = v4.Length > 0 ? v4.Select(u => u.IPv4Mask.ToString()).ToArray() : null;
                    d["DHCPEnabled"] = dhcp;
                }
                list.Add(d);
            }
            return list;
        }

        private static List<Dictionary<string, object>> Tcp(string className)
        {
            string[] lines = File.ReadAllLines("/proc/net/snmp").Where(l => l.StartsWith("Tcp:")).ToArray();
            string[] names = lines[0].Split(' '), values = lines[1].Split(' ');
            Func<string, uint> field = n => uint.Parse(values[Array.IndexOf(names, n)], Inv);
            Dictionary<string, object> d = New(className, null, null);
            d["ConnectionsEstablished"] = field("CurrEstab");
            d["ConnectionsActive"] = field("ActiveOpens");
            d["ConnectionsPassive"] = field("PassiveOpens");
            return new List<Dictionary<string, object>> { d };
        }

        /// <summary>
        /// Busy share of each CPU (and _Total) since the previous reading, from /proc/stat.
        /// </summary>
        private static List<Dictionary<string, object>> Processors(string className)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (string line in File.ReadAllLines("/proc/stat").Where(l => l.StartsWith("cpu")))
            {
                string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long[] now = f.Skip(1).Select(v => long.Parse(v, Inv)).ToArray();
                long total = now.Take(8).Sum(), idle = now[3] + now[4];
                long[] last;
                lock (lastCpu)
                {
                    if (!lastCpu.TryGetValue(f[0], out last))
                        last = new long[2];
                    lastCpu[f[0]] = new[] { total, idle };
                }
                long dt = total - last[0], di = idle - last[1];
                Dictionary<string, object> d = New(className, "Name", f[0] == "cpu" ? "_Total" : f[0].Substring(3));
                d["PercentProcessorTime"] = dt > 0 ? (ulong)(100 * (dt - di) / dt) : 0UL;
                list.Add(d);
            }
            return list;
        }

        private static Dictionary<string, ulong> MemInfo()
        {
            return File.ReadAllLines("/proc/meminfo").Select(l => l.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length >= 2).ToDictionary(f => f[0], f => ulong.Parse(f[1], Inv));
        }

        private static List<Dictionary<string, object>> Memory(string className)
        {
            Dictionary<string, object> d = New(className, null, null);
            d["AvailableMBytes"] = MemInfo()["MemAvailable"] / 1024;
            return new List<Dictionary<string, object>> { d };
        }

        private static List<Dictionary<string, object>> SystemCounts(string className)
        {
            Dictionary<string, object> d = New(className, null, null);
            d["Processes"] = (uint)Directory.GetDirectories("/proc").Count(p => Path.GetFileName(p).All(char.IsDigit));
            d["Threads"] = uint.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[3].Split('/')[1], Inv);
            d["ContextSwitchesPersec"] = ulong.Parse(File.ReadAllLines("/proc/stat").First(l => l.StartsWith("ctxt ")).Substring(5), Inv);
            d["SystemCallsPersec"] = null;  // Linux keeps no system call count
            return new List<Dictionary<string, object>> { d };
        }

        /// <summary>
        /// One instance per process, named as Windows does: the program name, then name#1, name#2...
        /// A program run by mono is named after its .exe.
        /// </summary>
        private static List<Dictionary<string, object>> Processes(string className)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            Dictionary<string, int> seen = new Dictionary<string, int>();
            foreach (int pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Select(int.Parse).OrderBy(p => p))
            {
                try
                {
                    string dir = "/proc/" + pid + "/";
                    Dictionary<string, string> status = File.ReadAllLines(dir + "status").Where(l => l.Contains(":"))
                        .ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(':') + 1).Trim());
                    string name = status["Name"];
                    string exe = File.ReadAllText(dir + "cmdline").Split('\0').FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (name.StartsWith("mono") && exe != null)
                        name = Path.GetFileNameWithoutExtension(exe);
                    int n;
                    n = seen.TryGetValue(name, out n) ? n + 1 : 0;
                    seen[name] = n;
                    Dictionary<string, object> d = New(className, "Name", n == 0 ? name : name + "#" + n);
                    d["IDProcess"] = (uint)pid;
                    d["ThreadCount"] = uint.Parse(status["Threads"], Inv);
                    // HandleCount counts the open file descriptors in /proc/<pid>/fd, not Windows
                    // handles. When that folder cannot be read, as for another user's process, the
                    // exception drops the process from the list, where Windows lists every
                    // process.
                    d["HandleCount"] = (uint)Directory.GetFileSystemEntries(dir + "fd").Length;
                    string vm;
                    d["VirtualBytes"] = status.TryGetValue("VmSize", out vm) ? ulong.Parse(vm.Split(' ')[0], Inv) * 1024 : 0UL;
                    list.Add(d);
                }
                catch (Exception)
                {
                    // the process ended while it was read
                }
            }
            return list;
        }

        private static List<Dictionary<string, object>> Services(string className)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            if (!Directory.Exists(ServiceFile.Folder))
                return list;
            foreach (string file in Directory.GetFiles(ServiceFile.Folder))
            {
                Dictionary<string, object> d = New(className, "Name", Path.GetFileName(file));
                d["State"] = ServiceFile.Read(file, "State") ?? "Stopped";
                d["Started"] = (string)d["State"] == "Running";
                d["StartMode"] = ServiceFile.Read(file, "StartMode") ?? "Manual";
                d["StartName"] = ServiceFile.Read(file, "StartName") ?? "LocalSystem";
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Mounted file systems: DriveType 4 (network, with the share as ProviderName) or 3 (local disk).
        /// </summary>
        private static List<Dictionary<string, object>> LogicalDisks(string className)
        {
            string[] network = { "nfs", "nfs4", "cifs", "smbfs", "smb3", "fuse.sshfs", "9p" };
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (string[] m in File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')))
            {
                bool remote = network.Contains(m[2]);
                if (!remote && !m[0].StartsWith("/dev/"))
                    continue;
                // DeviceID and Name are mount points, with \040 turned back into a space, not
                // drive letters such as C: as on Windows. Only mounts of /dev devices or of
                // network file systems are listed.
                Dictionary<string, object> d = New(className, "DeviceID", m[1].Replace(@"\040", " "));
                d["Name"] = d["DeviceID"];
                d["DriveType"] = remote ? 4u : 3u;
                d["ProviderName"] = remote ? m[0] : null;
                d["FileSystem"] = m[2];
                list.Add(d);
            }
            return list;
        }

        private static List<Dictionary<string, object>> DiskDrives(string className)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            string[] skip = { "loop", "ram", "zram", "dm-", "sr", "md" };
            uint index = 0;
            foreach (string dev in Directory.GetDirectories("/sys/block").Select(Path.GetFileName).Where(n => !skip.Any(n.StartsWith)).OrderBy(n => n))
            {
                string target = ReadLink("/sys/block/" + dev);
                Dictionary<string, object> d = New(className, "DeviceID", "/dev/" + dev);
                d["Index"] = index++;
                d["InterfaceType"] = target.Contains("/usb") ? "USB" : target.Contains("/ata") ? "IDE" : "SCSI";
                d["Partitions"] = (uint)Directory.GetDirectories("/sys/block/" + dev).Count(p => File.Exists(p + "/partition"));
                list.Add(d);
            }
            return list;
        }

        private static string ReadLink(string path)
        {
            System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("readlink", "-f " + path) { UseShellExecute = false, RedirectStandardOutput = true });
            string target = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return target;
        }

        private static List<Dictionary<string, object>> PciDevices(string className)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            if (!Directory.Exists("/sys/bus/pci/devices"))
                return list;
            foreach (string dev in Directory.GetDirectories("/sys/bus/pci/devices"))
            {
                Func<string, int> hex = f => Convert.ToInt32(ReadOr(dev + "/" + f, "0"), 16);
                // Only PCI devices are listed, each with nothing but a DeviceID built from the
                // sysfs ids, where Win32_PnPEntity on Windows covers every Plug and Play device
                // and also gives Name, Status and more.
                list.Add(New(className, "DeviceID", string.Format(@"PCI\VEN_{0:X4}&DEV_{1:X4}&SUBSYS_{2:X4}{3:X4}&REV_{4:X2}\{5}",
                    hex("vendor"), hex("device"), hex("subsystem_device"), hex("subsystem_vendor"), hex("revision"), Path.GetFileName(dev))));
            }
            return list;
        }

        private static List<Dictionary<string, object>> Gibr(string className, string kind)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            string file = Station.PathOf("gibr");
            if (!File.Exists(file))
                return list;
            foreach (string[] f in File.ReadAllLines(file).Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length > 1 && f[0] == kind))
            {
                Dictionary<string, object> d = New(className, "InstanceName", f[1], @"root\wmi");
                d["Active"] = true;
                if (kind == "port")
                {
                    d["IscsiClients"] = uint.Parse(f[2], Inv);
                    Dictionary<string, object> perf = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    perf["ReadDataKb"] = ulong.Parse(f[3], Inv);
                    perf["WriteDataKb"] = ulong.Parse(f[4], Inv);
                    d["PortPerf"] = new ManagementBaseObject(perf);
                }
                else
                {
                    string[] names = { "BufferSize", "BufferAlloc", "BufferLimit", "BufferInUse", "BufferMaxInUse" };
                    for (int i = 0; i < names.Length; i++)
                        d[names[i]] = uint.Parse(f[i + 2], Inv);
                }
                list.Add(d);
            }
            return list;
        }
    }
}
