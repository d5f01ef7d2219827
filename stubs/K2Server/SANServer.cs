// Stand-in for the K2 server's SANServer object (URI SANServer): keeps the SAN description and the
// server roles of each host in the station folder.
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace K2Server
{
    public class SANServer : MarshalByRefObject, ISANServer, IPurge
    {
        const string SanFile = "san.xml";
        const string RolesFile = "roles.txt";
        const string SettingsFile = "sanserver.txt";

        public bool GetSANConfigurationFile(ref string sanConfiguration)
        {
            string xml = HostState.Read(SanFile);
            if (xml == null)
                return false;
            sanConfiguration = xml;
            return true;
        }

        public bool SaveSANConfigurationFile(string sanConfiguration)
        {
            try
            {
                new XmlDocument().LoadXml(sanConfiguration);
            }
            catch (XmlException)
            {
                return false;
            }
            HostState.Write(SanFile, sanConfiguration);
            return true;
        }

        public void SetDefaultXMLDirectory(string path)
        {
            HostState.SetValue(SettingsFile, "DefaultXMLDirectory", path);
        }

        public bool GetSoftwareConfiguration(ref string softwareConfiguration)
        {
            softwareConfiguration = SoftwareConfiguration(true);
            return true;
        }

        /// <summary>
        /// This machine's operating system and file-system client (and a K2 server's own software), as the SAN-config objects list them.
        /// </summary>
        internal static string SoftwareConfiguration(bool k2Server)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(XmlElementToken.SOFTWARE_CONFIGURATION);
            doc.AppendChild(root);
            string label = "", version = "", installed = "";
            ConfigHelper.GetOperatingSystemInformation(ref label, ref version, ref installed);
            root.AppendChild(ConfigHelper.CreateSoftwareComponentNode(doc, ref label, ref version, ref installed));
            ConfigHelper.GetFileSystemClientSoftwareInformation(ref label, ref version, ref installed);
            root.AppendChild(ConfigHelper.CreateSoftwareComponentNode(doc, ref label, ref version, ref installed));
            if (k2Server)
            {
                // A K2 server: its own software (the K2 software's version key) and the file
                // system server, installed with the file system's client.
                label = SoftwareDescription.FSSSW;
                root.AppendChild(ConfigHelper.CreateSoftwareComponentNode(doc, ref label, ref version, ref installed));
                label = SoftwareDescription.GVK2SRVSW;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group"))
                    version = key == null ? "" : Convert.ToString(key.GetValue("version"));
                installed = (version != "").ToString().ToLower();
                root.AppendChild(ConfigHelper.CreateSoftwareComponentNode(doc, ref label, ref version, ref installed));
            }
            return doc.OuterXml;
        }

        public bool SaveRoleConfiguration(bool isDbServer, bool isFsServer, bool isBridgeServer, bool isFtpServer, bool isNasServer)
        {
            Dictionary<string, string> roles = new Dictionary<string, string>();
            roles["Database"] = isDbServer.ToString();
            roles["FileSystem"] = isFsServer.ToString();
            roles["Bridge"] = isBridgeServer.ToString();
            roles["FTP"] = isFtpServer.ToString();
            roles["NAS"] = isNasServer.ToString();
            HostState.WriteValues(RolesFile, roles);
            return true;
        }

        public bool SaveStratusRoleConfiguration(bool isFsServer, bool isHttpServer, bool isAdvancedEncoder, bool isCoreServices, bool isFtpServer, bool isNasServer)
        {
            Dictionary<string, string> roles = new Dictionary<string, string>();
            roles["FileSystem"] = isFsServer.ToString();
            roles["HTTP"] = isHttpServer.ToString();
            roles["AdvancedEncoder"] = isAdvancedEncoder.ToString();
            roles["CoreServices"] = isCoreServices.ToString();
            roles["FTP"] = isFtpServer.ToString();
            roles["NAS"] = isNasServer.ToString();
            HostState.WriteValues(RolesFile, roles);
            return true;
        }

        public bool RemoveRoleConfiguration()
        {
            HostState.Delete(RolesFile);
            return true;
        }

        public bool Purge()
        {
            HostState.Delete(SanFile, RolesFile, SettingsFile);
            return true;
        }
    }
}
