// Stand-in for the K2 machine's SANDevice object (URI SANDevice): reboot and shutdown are
// recorded, and a reboot brings the write filter's next-session state in; the network
// configuration starts from this machine's adapters and keeps what is set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace K2Server
{
    public class SANDevice : MarshalByRefObject, IDevice
    {
        const string PowerFile = "power.txt";
        const string NetworkFile = "network.xml";
        const string SystemTypeFile = "systemtype.txt";

        /// <summary>
        /// The next session starts: the write filter's next-session state (FBWF/state in the
        /// station, "current next") becomes the current one.
        /// </summary>
        public bool Reboot()
        {
            string filter = Path.Combine(Environment.GetEnvironmentVariable("K2_STATION") ?? "", "FBWF", "state");
            if (File.Exists(filter))
            {
                string next = File.ReadAllText(filter).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)[1];
                File.WriteAllText(filter, next + " " + next + "\n");
            }
            return RecordPowerRequest("Reboot");
        }

        public bool Shutdown()
        {
            return RecordPowerRequest("Shutdown");
        }

        static bool RecordPowerRequest(string request)
        {
            List<string> requests = HostState.ReadLines(PowerFile);
            requests.Add(DateTime.Now.ToString("s") + " " + request);
            HostState.WriteLines(PowerFile, requests);
            return true;
        }

        public bool GetNetworkConfiguration(ref string networkConfiguration)
        {
            networkConfiguration = NetworkConfiguration().OuterXml;
            return true;
        }

        public bool SetNetworkConfiguration(string macAddress, string ipAddress, string subnetMask, bool enableDhcp, out bool rebootRequired)
        {
            rebootRequired = false;
            XmlDocument doc = NetworkConfiguration();
            XmlElement adapter = doc.SelectSingleNode(string.Format("/NetworkConfiguration/NetworkAdapter[@MACAddress='{0}']", macAddress)) as XmlElement;
            if (adapter == null)
                return false;
            adapter.SetAttribute("IPAddress", ipAddress);
            adapter.SetAttribute("SubnetMask", subnetMask);
            adapter.SetAttribute("DHCPEnabled", enableDhcp.ToString());
            HostState.Write(NetworkFile, doc.OuterXml);
            return true;
        }

        public bool SetK2SystemType(string systemType)
        {
            HostState.Write(SystemTypeFile, systemType);
            return true;
        }

        /// <summary>
        /// &lt;NetworkConfiguration&gt;&lt;NetworkAdapter Label MACAddress IPAddress SubnetMask DHCPEnabled/&gt;...:
        /// the saved one, or this machine's IPv4 adapters.
        /// </summary>
        internal static XmlDocument NetworkConfiguration()
        {
            XmlDocument doc = new XmlDocument();
            string saved = HostState.Read(NetworkFile);
            if (saved != null)
            {
                doc.LoadXml(saved);
                return doc;
            }
            XmlElement root = doc.CreateElement("NetworkConfiguration");
            doc.AppendChild(root);
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                UnicastIPAddressInformation ip = nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                XmlElement adapter = doc.CreateElement("NetworkAdapter");
                adapter.SetAttribute("Label", nic.Name);
                adapter.SetAttribute("MACAddress", string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))));
                adapter.SetAttribute("IPAddress", ip == null ? "" : ip.Address.ToString());
                adapter.SetAttribute("SubnetMask", ip == null || ip.IPv4Mask == null ? "" : ip.IPv4Mask.ToString());
                adapter.SetAttribute("DHCPEnabled", false.ToString());
                root.AppendChild(adapter);
            }
            return doc;
        }
    }
}
