/*
 * Builds an XML summary of a K2 SAN's devices, as a MarshalByRefObject reached over an HTTP
 * remoting channel. GetConfiguration first empties three shared instance documents. It then loads
 * the SAN description, either from the server named in the local known-systems file or from a
 * cached copy. Next it asks the first reachable K2 server for its RAID storage tree. From these it
 * writes a SAN root with Label and UniqueId, plus one Device element per listed device and per
 * RAID controller with a non-empty PrimaryIP, marking primary file-system servers. The order
 * matters because GetRAIDXML and PopulateDevices read what GetXMLDocument loaded.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.IO;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;


using IxmeZo.Utility.SANConfig.SANCfgMgr;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

using IxmeZo.Utility.ServerUtil;

namespace IxmeZo.Utility.SANConfig.SANCfgMgr
{
    public class SANConfigMgr : MarshalByRefObject, ISANCfgMgr
    {
        /// <summary>
        /// Filled by the constructor from the channel settings; httpPort forms the SANServer URI in
        /// GetConfigurationFromServer.
        /// </summary>
        int httpPort;
        int tcpPort;

        Logger log;

        /// <summary>
        /// The three documents live for the life of the instance: xdocFromK2 holds the fetched SAN
        /// description, xdocFromRAID the storage tree, and xdocToReturn the result being built.
        /// </summary>
        XmlDocument xdocFromK2 = new XmlDocument();
        XmlDocument xdocFromRAID = new XmlDocument();
        XmlDocument xdocToReturn = new XmlDocument();

        public SANConfigMgr()
        {
            log = new Logger();
            log.CreateLog("IxmeZo K2 Config");

            xdocToReturn.CreateXmlDeclaration("1.0", null, null);

            int requestTimeout;
            ChannelSettings.GetSANConfigChannelSettings("IxmeZo K2 Config", out httpPort, out tcpPort, out requestTimeout);

            IDictionary props = new Hashtable();
            // The timeout setting is scaled by 1000 for the channel's timeout property, which is
            // in milliseconds, so 30 becomes 30000.
            props["timeout"] = requestTimeout * 1000;
            props["proxyName"] = null;
            props["proxyPort"] = -1;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // Low limits which types the binary formatter will deserialize on incoming calls.
            serverProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

            HttpChannel channel = new HttpChannel(props, clientProvider, serverProvider);
            // Registers the channel for the whole process, with the binary formatter used in both
            // directions.
            ChannelServices.RegisterChannel(channel);
        }

        
        #region ISANCfgMgr Implementation


        /// <summary>
        /// Returns the result document's XML, or an empty string when no SAN description could be
        /// loaded or it has no SAN root. An exception after the root is built is logged, and the
        /// devices added so far are returned.
        /// </summary>
        public string GetConfiguration(string sanId)
        {
            string sanConfigXml = string.Empty;
            // Each document is emptied because the instance reuses them between calls. Without
            // this, a second call would throw on appending a second SAN root, and a failed fetch
            // would leave the previous SAN or RAID data in place.
            if (null != xdocFromK2.DocumentElement)
            {
                XmlNode rootNode = xdocFromK2.DocumentElement;
                xdocFromK2.DocumentElement.RemoveAll();
                rootNode.ParentNode.RemoveChild(rootNode);
            }

            if (null != xdocFromRAID.DocumentElement)
            {
                XmlNode rootNode = xdocFromRAID.DocumentElement;
                xdocFromRAID.DocumentElement.RemoveAll();
                rootNode.ParentNode.RemoveChild(rootNode);
            }

            if (null != xdocToReturn.DocumentElement)
            {
                XmlNode rootNode = xdocToReturn.DocumentElement;
                xdocToReturn.DocumentElement.RemoveAll();
                rootNode.ParentNode.RemoveChild(rootNode);
            }

            try
            {
                // GetRAIDXML reads the K2 server hostnames from xdocFromK2, so it must run after
                // GetXMLDocument has filled it.
                GetXMLDocument(sanId);

                GetRAIDXML();

                // An empty OuterXml means neither the server nor the cached file supplied a
                // description; xdocToReturn then stays empty, and an empty string is returned.
                if (xdocFromK2.OuterXml != string.Empty)
                {
                    if (!CreateRootNodeInformation())
                    {
                        return string.Empty;
                    }
                    PopulateDevices();
                }
            }
            catch (Exception ex)
            {
                log.Write("GetConfiguration() failed : " + ex.Message);
            }

            sanConfigXml = xdocToReturn.OuterXml;

            return sanConfigXml;
        }

        #endregion


        #region Private Internal XML Manipulation

        /// <summary>
        /// Activator.GetObject only creates a proxy, so network errors surface at
        /// GetSANConfigurationFile. Those errors, and malformed XML from LoadXml, are logged and
        /// give false.
        /// </summary>
        private bool GetConfigurationFromServer(string serverName)
        {
            try
            {
                Type targetType = typeof(ISANServer);
                string targetUri = string.Format("http://{0}:{1}/SANServer", serverName, httpPort);

                ISANServer sanServerTarget = Activator.GetObject(targetType,targetUri) as ISANServer;
                string sanCfgFile = "";

                if (sanServerTarget.GetSANConfigurationFile(ref sanCfgFile) == true)
                {
                    xdocFromK2.LoadXml(sanCfgFile);
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                log.Write("GetConfigurationFromServer() failed " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the System entry in the local settings file that has a Name and whose UniqueId
        /// equals sanId. If the file cannot be loaded or nothing matches, xdocFromK2 is left empty.
        /// </summary>
        private void GetXMLDocument(string sanId)
        {
            XmlDocument xDocWork = new XmlDocument();
            XmlNode rootNode;
            try
            {
                xDocWork.Load(Utils.sanConfigFile);
                rootNode = xDocWork.DocumentElement;
            }
            catch (Exception e)
            {
                log.Write ("Unable to open configuration file '" + Utils.sanConfigFile + "' due to error: " + e.Message);
                return;
            }
            string XPath = string.Format("/Settings/KnownSystems/System[@Name and @UniqueId='{0}']", sanId);
            XmlElement serverRoot = rootNode.SelectSingleNode (XPath) as XmlElement;
            if (null != serverRoot)
            {
                string serverName = serverRoot.GetAttribute("Server");

                // The Server attribute is tried first; GetAttribute gives "" when it is absent. An
                // empty name or a failed fetch falls back to the cached copy, so Name "SAN1" reads
                // sanConfigFileDir\SAN1.xml.
                if (string.Empty == serverName || false == GetConfigurationFromServer(serverName))
                {
                    string cachedFileName = serverRoot.GetAttribute("Name");
                    string cachFilePath = Utils.sanConfigFileDir + "\\" + cachedFileName + ".xml";
                    if (File.Exists(cachFilePath))
                    {
                        try
                        {
                            xdocFromK2.Load(cachFilePath);
                        }
                        catch (Exception e)
                        {
                            log.Write("Failed to retrieve XML from " + cachFilePath + " due to error of type: " + e.GetType());
                        }
                    }
                    else
                    {
                        log.Write("Failed to retrieve XML from " + serverName + " or " + cachFilePath);
                    }
                }
            }
        }




        /// <summary>
        /// Copies Label and UniqueId from the fetched SAN root onto a new SAN root in the result,
        /// with absent attributes copied as empty strings. Returns false only when the fetched
        /// document has no /SAN element.
        /// </summary>
        private bool CreateRootNodeInformation()
        {
            string sanLabel = "";
            string sanUniqueId = "";

            XmlElement sanElement = xdocFromK2.SelectSingleNode("/SAN") as XmlElement;
            if (null != sanElement)
            {
                sanLabel = sanElement.GetAttribute("Label");
                sanUniqueId = sanElement.GetAttribute("UniqueId");
            }
            else
            {
                log.Write ("CreateRootNodeInformation() cannot get the SAN root element");
                return false;
            }

            XmlElement sanNode = xdocToReturn.CreateElement("SAN");
            XmlAttribute labelAttrib = xdocToReturn.CreateAttribute("Label");
            XmlAttribute uniqueIdAttrib = xdocToReturn.CreateAttribute("UniqueId");

            labelAttrib.Value = sanLabel;
            uniqueIdAttrib.Value = sanUniqueId;

            sanNode.Attributes.SetNamedItem(labelAttrib);
            sanNode.Attributes.SetNamedItem(uniqueIdAttrib);

            // This element becomes the DocumentElement that PopulateDevices selects with /SAN.
            xdocToReturn.AppendChild(sanNode);

            return true;
        }

        /// <summary>
        /// Adds one Device per /SAN/Device in document order, then one RAID device per controller.
        /// A K2Server whose Hostname contains '[' is skipped, the same rule GetRAIDXML applies.
        /// </summary>
        private bool PopulateDevices()
        {
            XmlNode toReturnRootNode = xdocToReturn.SelectSingleNode("/SAN");

            // The cast relies on /SAN existing, which CreateRootNodeInformation has just checked.
            string sanTypeString = ((XmlElement)xdocFromK2.SelectSingleNode("/SAN")).GetAttribute("SANType");

            XmlNodeList deviceNodeList = xdocFromK2.SelectNodes("/SAN/Device");

            foreach (XmlElement deviceElement in deviceNodeList)
            {
                string devType = deviceElement.GetAttribute("DeviceType");
                string hostName = deviceElement.GetAttribute("Hostname");

                if ((devType == DeviceTypeEnum.K2Server.ToString()) && (hostName.IndexOf("[") != -1))
                {
                    continue;
                }

                // First lets add the device as is

                // If we are MDC1 or MDC2 type then DeviceConfiguration may still exist, and we want to use the FSServer attributes for the primary determination.
                XmlNode FSSrvConfigNode = deviceElement.SelectSingleNode("DeviceConfiguration");

                // A device is primary only when the chosen server configuration has
                // FSServerPriority 0. Devices without DeviceConfiguration or without the chosen
                // child are added as not primary.
                if (null != FSSrvConfigNode)
                {
                    // for MDC1 or MDC2 SANs, primary server info will be stored in the Managed MetaData configuration and not the DeviceConfiguration.
                    XmlNode FSMdFSSvrConfigNode = null;
                    if ((sanTypeString.Equals(SANTypeEnum.SAN_TYPE_AXIOM_MDC1.ToString())) ||
                        (sanTypeString.Equals(SANTypeEnum.SAN_TYPE_AXIOM_MDC2.ToString())))
                    {
                        FSMdFSSvrConfigNode = FSSrvConfigNode.SelectSingleNode("IsolatedMetadataFileSystemServerConfiguration");
                    }
                    else
                    {
                        FSMdFSSvrConfigNode = FSSrvConfigNode.SelectSingleNode("FileSystemServerConfiguration");
                    }

                    if (null != FSMdFSSvrConfigNode)
                    {
                        // A missing or non-numeric FSServerPriority throws here. GetConfiguration
                        // logs it and returns only the devices added before this one.
                        int primaryFSSvr = Int32.Parse(FSMdFSSvrConfigNode.Attributes.GetNamedItem("FSServerPriority").Value);

                        if (0 == primaryFSSvr)
                        {
                            AddDeviceNode(toReturnRootNode, devType, hostName, true);
                            // Skips the non-primary add below, so the device appears once.
                            continue;
                        }
                    }
                }

                AddDeviceNode(toReturnRootNode, devType, hostName, false);
            }

            // Now Populate the RAID info if we need to and it's possible
            XmlNamespaceManager csNameSpaces = new XmlNamespaceManager(xdocFromRAID.NameTable);
            // Controllers are matched in the storage tree's namespace, bound here to the prefix
            // ns. When no RAID tree was loaded, the list is empty and no RAID devices are added.
            csNameSpaces.AddNamespace("ns", "x-schema:#Schema1");

            XmlNodeList raidControllerList = xdocFromRAID.SelectNodes("//ns:Controller", csNameSpaces);
            foreach (XmlNode raidController in raidControllerList)
            {
                string hostName = raidController.Attributes["PrimaryIP"].Value;

                // Controllers with an empty PrimaryIP are left out, and RAID devices are never
                // marked primary.
                if (string.Empty != hostName)
                {
                    AddDeviceNode(toReturnRootNode, "RAID", hostName, false);
                }
            }

            return true;
        }

        /// <summary>
        /// bool.ToString writes PrimaryServer as "True" or "False"; the method always returns true.
        /// </summary>
        private bool AddDeviceNode(XmlNode toReturnRootNode, string devType, string hostName, bool isPrimaryFSServer)
        {
            XmlElement deviceElement = xdocToReturn.CreateElement("Device");
            XmlAttribute devTypeAttrib = xdocToReturn.CreateAttribute("DeviceType");
            XmlAttribute hostNameAttrib = xdocToReturn.CreateAttribute("Hostname");
            XmlAttribute primaryAttrib = xdocToReturn.CreateAttribute("PrimaryServer");

            devTypeAttrib.Value = devType;
            hostNameAttrib.Value = hostName;
            primaryAttrib.Value = isPrimaryFSServer.ToString();

            deviceElement.Attributes.SetNamedItem(devTypeAttrib);
            deviceElement.Attributes.SetNamedItem(hostNameAttrib);
            deviceElement.Attributes.SetNamedItem(primaryAttrib);

            toReturnRootNode.AppendChild(deviceElement);

            return true;
        }

        #endregion


        #region GetRAIDXML Methods

        /// <summary>
        /// Tries K2Server devices in document order, skipping empty names and names containing '['.
        /// The first server that returns a non-empty storage tree wins; if none does, xdocFromRAID
        /// stays empty after the reset in GetConfiguration.
        /// </summary>
        private void GetRAIDXML()
        {
            // Loop through the K2 servers and return on the first one we can connect to.
            bool foundServer = false;
            XmlNodeList deviceList = xdocFromK2.SelectNodes("/SAN/Device[@DeviceType='K2Server']");
            foreach (XmlElement deviceNode in deviceList)
            {
                string serverName = deviceNode.GetAttribute("Hostname");

                if (string.Empty != serverName && serverName.IndexOf("[") == -1) 
                {
                    if (GetRAIDConfigFromServer(serverName))
                    {
                        foundServer = true;
                        break;
                    }
                }
            }
            if (!foundServer)
            {
                log.Write("Unable to locate a responsive K2 for RAID information.");
            }
        }

        private bool GetRAIDConfigFromServer(string serverName)
        {
            int storageMgrTimeoutSeconds;
            // The out value from GetStorageUtilityChannelSettings becomes the port of the tcp URI
            // below.
            ChannelSettings.GetStorageUtilityChannelSettings("IxmeZo K2 Config", out storageMgrTimeoutSeconds);

            try
            {
                IStorageMgr storageManager;
                Type targetType = typeof(IStorageMgr);
                string targetUri = string.Format("tcp://{0}:{1}/StorageMgr", serverName, storageMgrTimeoutSeconds);

                storageManager = Activator.GetObject(targetType, targetUri) as IStorageMgr;
                // Initialize runs on the proxy before PopulateStorageTree. An exception from
                // either call, or from parsing the returned XML, gives false so GetRAIDXML tries
                // the next server.
                storageManager.Initialize();
                string raidXml = storageManager.PopulateStorageTree();

                // An empty tree counts as a failure, so the next server is tried.
                if (raidXml.Length > 0)
                {
                    xdocFromRAID.LoadXml(raidXml);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Write("GetRAIDConfigFromServer() failed : " + ex.Message);
                return false;
            }

            return true;
        }


        #endregion

    }
}
