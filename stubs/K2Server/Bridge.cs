// Stand-in for the K2 server's Bridge object (URI Bridge): the iSCSI bridge's HBAs (this
// machine's adapters, with the settings given here), and the media drives it exposes as targets,
// taken from the file system configuration of the machine this K2Server.exe is (<CvfsRoot>/config/<fs>.cfg,
// where the Storage Utility server makes it); the rest kept per host in the station folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Xml;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace K2Server
{
    public class Bridge : MarshalByRefObject, IBridge, IPurge
    {
        const string HbaFile = "bridgehba.txt";
        const string ExposedFile = "bridgedrives.txt";
        const string TargetFile = "bridgetarget.txt";

        /// <summary>
        /// Exposes the drives of the file system configuration and withdraws those no longer in it.
        /// </summary>
        public bool ConfigureiSCSIMediaDrives(out int drivesAdded, out int drivesRemoved)
        {
            List<string> drives = ConfiguredDrives();
            List<string> exposed = HostState.ReadLines(ExposedFile);
            drivesAdded = drives.Except(exposed).Count();
            drivesRemoved = exposed.Except(drives).Count();
            HostState.WriteLines(ExposedFile, drives);
            return true;
        }

        public bool EnumerateiSCSIMediaDrives(ref ArrayList exposedDrives, ref ArrayList unexposedDrives)
        {
            List<string> exposed = HostState.ReadLines(ExposedFile);
            exposedDrives = new ArrayList(exposed);
            unexposedDrives = new ArrayList(ConfiguredDrives().Except(exposed).ToList());
            return true;
        }

        /// <summary>
        /// The [Disk name] sections of the file system configuration.
        /// </summary>
        static List<string> ConfiguredDrives()
        {
            string cfg = new FileSystemServer().GetFSConfigurationFile();
            return Regex.Matches(cfg, @"^\s*\[Disk\s+(\S+)\]", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        }

        /// <summary>
        /// The Fibre Channel host adapters of this machine, else those named for the host in its
        /// fchba.txt (the adapter to a RAID stand-in), or empty when there is none.
        /// </summary>
        public string GetFCHBAInformation()
        {
            const string fcHosts = "/sys/class/fc_host";
            string[] adapters = Directory.Exists(fcHosts) ? Directory.GetDirectories(fcHosts) : new string[0];
            return adapters.Length > 0
                ? string.Join(", ", adapters.Select(Path.GetFileName)) : (HostState.Read("fchba.txt") ?? string.Empty).Trim();
        }

        /// <summary>
        /// &lt;iSCSIBridgeConfiguration&gt;&lt;iSCSIHBA Label MACAddress IPAddress SubnetMask/&gt;...
        /// </summary>
        public bool GetISCSIHBAConfiguration(ref string hbaConfiguration)
        {
            Dictionary<string, string> settings = HostState.ReadValues(HbaFile);
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("iSCSIBridgeConfiguration");
            doc.AppendChild(root);
            foreach (XmlElement adapter in SANDevice.NetworkConfiguration().SelectNodes("/NetworkConfiguration/NetworkAdapter"))
            {
                string mac = adapter.GetAttribute("MACAddress");
                string[] set = settings.ContainsKey(mac) ? settings[mac].Split(' ') : null;
                XmlElement hba = doc.CreateElement("iSCSIHBA");
                hba.SetAttribute("Label", adapter.GetAttribute("Label"));
                hba.SetAttribute("MACAddress", mac);
                hba.SetAttribute("IPAddress", set == null ? adapter.GetAttribute("IPAddress") : set[0]);
                hba.SetAttribute("SubnetMask", set == null ? adapter.GetAttribute("SubnetMask") : set[1]);
                root.AppendChild(hba);
            }
            hbaConfiguration = doc.OuterXml;
            return true;
        }

        /// <summary>
        /// MB/s of this machine's fastest running adapter, from its link speed in Mb/s
        /// (/sys/class/net/&lt;name&gt;/speed; Mono gives no speed for a link that does not report
        /// one). A link of unknown speed (a virtual adapter) counts as gigabit, the speed of a
        /// bridge's TOE ports.
        /// </summary>
        public bool GetToeBandwidth(out int bandwidth)
        {
            bandwidth = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                .Select(n =>
                {
                    int mbps;
                    try { return int.TryParse(File.ReadAllText("/sys/class/net/" + n.Name + "/speed").Trim(), out mbps) && mbps > 0 ? mbps : 1000; }
                    catch (Exception) { return 1000; }
                })
                .DefaultIfEmpty(0).Max() / 8;
            return true;
        }

        public bool SetFSConfigurationFile(string configuration)
        {
            return new FileSystemServer().SetFSConfigurationFile(configuration);
        }

        public bool SetISCSIHBAConfiguration(string macAddress, string ipAddress, string subnetMask)
        {
            HostState.SetValue(HbaFile, macAddress, ipAddress + " " + subnetMask);
            return true;
        }

        public bool WritePersistentTargetName(string targetName)
        {
            HostState.Write(TargetFile, targetName);
            return true;
        }

        public bool Purge()
        {
            HostState.Delete(HbaFile, ExposedFile, TargetFile);
            return true;
        }
    }
}
