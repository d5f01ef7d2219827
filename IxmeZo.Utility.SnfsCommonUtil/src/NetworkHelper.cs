/*
 * Reads the machine's IP-enabled network adapters through WMI and reports either the control
 * adapter's MAC address or an XML description of all adapters. GetNetworkAdapterArray is the
 * shared first step. It marks as control the adapter whose first IP equals the first DNS address
 * of the host name, and returns the adapter list with that adapter at the front.
 * GetNetworkAdapterInformation passes this list to GetNetworkAdapter. That method matches each
 * entry by MAC against Win32_NetworkAdapter to find a connection name, and appends one
 * NetworkAdapter element per match under a NetworkConfiguration root.
 */
using System;
using System.Collections;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Xml;

namespace IxmeZo.Utility.SnfsCommonUtil 
{
	/// <summary>
	/// helper functions to get network information
	/// </summary>
	public static class NetworkHelper
	{
		/// <summary>
		/// returns a mac address of control network adaptor
		/// </summary>
		/// <returns></returns>
		public static string GetControlMacAddr()
		{
      NWAdapter controlAdapter = new NWAdapter();			
      ArrayList networkAdapters = new ArrayList();

      // Only controlAdapter is used here. If no adapter's IP matched the DNS address, its mac is
      // still string.Empty, so the caller gets an empty string.
      GetNetworkAdapterArray(ref networkAdapters, ref controlAdapter);
      return controlAdapter.mac;
		}

		/// <summary>
		/// gets the network information including connection names, MAC addresses, 
		/// IP addresses, subnet mask, DHCP status, control network adaptor
		/// </summary>
		/// <param name="networkConfiguration"></param>
		/// <returns></returns>
		public static bool GetNetworkAdapterInformation( ref string networkConfiguration )
		{
      NWAdapter controlAdapter = new NWAdapter();
      ArrayList networkAdapters = new ArrayList();

			XmlDocument xdoc = new XmlDocument();
			XmlElement rootNode = xdoc.CreateElement("NetworkConfiguration");
			xdoc.AppendChild(rootNode);

			GetNetworkAdapterArray(ref networkAdapters, ref controlAdapter);

			// The adapter list must be filled first, because GetNetworkAdapter only adds nodes for
			// adapters already in it.
			GetNetworkAdapter(ref networkAdapters, xdoc, ref rootNode);

			XmlNode node = xdoc.DocumentElement;
			// OuterXml of the root gives the whole document as a string, such as
			// <NetworkConfiguration><NetworkAdapter Label="..." .../></NetworkConfiguration>. The
			// method returns true whatever was found.
			networkConfiguration = node.OuterXml;

			return true;
		}

		/// <summary>
		/// gets connection names, and create them into xml node
		/// </summary>
		/// <param name="adpArr"></param>
		/// <param name="xdoc"></param>
		/// <param name="root"></param>
		/// <returns></returns>
		static bool GetNetworkAdapter(ref ArrayList adpArr, XmlDocument xdoc, ref XmlElement root)
		{
      ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
			// This counter is used only on Windows 2000 and gives labels Port #0, Port #1 and so
			// on in list order, so a found control adapter becomes Port #0.
			int nAdaptorLabel = 0;
                        
			foreach( NWAdapter nwa in adpArr  )
			{
             // searcher.Get() runs the WMI query again for each adapter in the list. The break
             // after a match stops at the first Win32_NetworkAdapter with the same MAC.
             foreach (ManagementObject queryObj in searcher.Get())
                {
				//if Windows 2000
				if(Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 0 )
				{
					// if  address does not match move to next outer object
					if( nwa.mac != Convert.ToString(queryObj["MACAddress"]))
						continue;

                                        // On Windows 2000 (NT 5.0) the label comes from the
                                        // adapter's position, not a connection name, and the node
                                        // is added even when NetConnectionId is empty.
                                        string strLabel = string.Format( "Port #{0}", nAdaptorLabel );
                                        XmlElement xAdpNode = CreateNetworkAdapterNode(xdoc,
                                                            strLabel,
                                                            nwa.mac,
                                                            nwa.ip,
                                                            nwa.subnetmask,
                                                            nwa.bDHCPEnabled);
                                        root.AppendChild(xAdpNode);
                                        ++nAdaptorLabel;
                                        break;
				}
				else if(nwa.mac == Convert.ToString(queryObj["MACAddress"]) && Convert.ToString(queryObj["NetConnectionId"]) != string.Empty)
				{
                                        // On other systems an adapter is left out of the XML when
                                        // no WMI entry has its MAC, or when the matching entry has
                                        // an empty NetConnectionId.
                                        XmlElement xAdpNode = CreateNetworkAdapterNode(xdoc,
                                                            Convert.ToString(queryObj["NetConnectionId"]),
                                                            nwa.mac,
                                                            nwa.ip,
                                                            nwa.subnetmask,
                                                            nwa.bDHCPEnabled);
                                        root.AppendChild(xAdpNode);
                                        break;
				}
                                
                }
			}
			return true;
		}

		/// <summary>
		/// Create a new network adapter node 
		/// </summary>
		/// <param name="xdoc"></param>
		/// <param name="strAdapter">Connection Name</param>
		/// <param name="MACAddress"></param>
		/// <param name="IPAddress"></param>
		/// <param name="subnetMask"></param>
		/// <param name="bDHCP"></param>
		/// <returns></returns>
		static XmlElement CreateNetworkAdapterNode(XmlDocument xdoc, string strAdapter, 
            string MACAddress, string IPAddress, string subnetMask, bool bDHCP)
		{
			XmlElement rootNode = xdoc.CreateElement("NetworkAdapter");

			XmlAttribute labelAttr = xdoc.CreateAttribute("Label");
			XmlAttribute MACAddressAttr = xdoc.CreateAttribute("MACAddress");
			XmlAttribute IPAddressAttr = xdoc.CreateAttribute("IPAddress");
			XmlAttribute subnetMaskAttr = xdoc.CreateAttribute("SubnetMask");
			XmlAttribute DHCPEnabledAttr = xdoc.CreateAttribute("DHCPEnabled");

			labelAttr.Value			= strAdapter;
			MACAddressAttr.Value	= MACAddress;
			IPAddressAttr.Value		= IPAddress;
			subnetMaskAttr.Value	= subnetMask;
			// bool.ToString produces "True" or "False" for the attribute.
			DHCPEnabledAttr.Value	= bDHCP.ToString();

			rootNode.Attributes.SetNamedItem(labelAttr);
			rootNode.Attributes.SetNamedItem(MACAddressAttr);
			rootNode.Attributes.SetNamedItem(IPAddressAttr);
			rootNode.Attributes.SetNamedItem(subnetMaskAttr);
			rootNode.Attributes.SetNamedItem(DHCPEnabledAttr);

			return rootNode;
		}

		/// <summary>
		/// gets addresstable and control adaptor
		/// </summary>
		/// <param name="networkAdapters"></param>
		/// <returns>bool for success</returns>
        static bool GetNetworkAdapterArray(ref ArrayList networkAdapters, ref NWAdapter controlAdapter)
		{
			string strControlAdaptorIP = string.Empty;	// Control network adaptor IP

			try
			{
				String strMyHostName		= Dns.GetHostName();
				// The first address returned for the host name decides which adapter counts as
				// control. If the lookup throws or returns none, strControlAdaptorIP stays empty
				// and is compared as it is.
				IPHostEntry entry	= Dns.GetHostByName(strMyHostName);
				if( entry.AddressList.Length > 0 )
				{
					strControlAdaptorIP = entry.AddressList[0].ToString();
				}
			}
			catch (Exception)
			{
			}
            
			ArrayList adpArr = new ArrayList();	// Temporary container for network adaptors.
            // Only IP-enabled configurations are queried, and each one's IPAddress and IPSubnet
            // arrays are read as string arrays.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
			ManagementObjectCollection moc = searcher.Get();
			bool bSkip;
			bool bFoundControlInMoc = false;
			string strDescription, strMac, strIP, strSubnetMask;
			string[] arrIP, arrIPSubnet;
			bool bDHCPEnabled;
			NWAdapter nwa;
            // Its fields start empty, so callers get empty strings and index 0 when no adapter
            // matches the control IP.
            NWAdapter controlNWAdapter = new NWAdapter();
			UInt32 adapterIdx;

            controlNWAdapter.adapterIdx = 0;
            controlNWAdapter.ip = string.Empty;
            controlNWAdapter.mac = string.Empty; 
            controlNWAdapter.subnetmask = string.Empty;
            controlNWAdapter.bDHCPEnabled = false;

            foreach (ManagementObject queryObj in moc)
			{
                    strDescription = Convert.ToString(queryObj["Description"]).Trim();
                    // Skip a "Microsoft Loopback Adapter".
                    if( String.Compare(strDescription, "Microsoft Loopback Adapter", true) == 0 )
                        continue;

					strMac		= Convert.ToString(queryObj["MACAddress"]);
					arrIP		= (string[]) queryObj["IPAddress"];
					strIP		= arrIP[0];
					arrIPSubnet	= (string[]) queryObj["IPSubnet"];
					strSubnetMask = arrIPSubnet[0];
					bDHCPEnabled = (bool)queryObj["DHCPEnabled"]; 
					adapterIdx	= (UInt32)queryObj["Index"];

					bSkip = false;

					// An adapter whose MAC is already in adpArr is skipped, so the first
					// configuration seen for a MAC wins.
					foreach( NWAdapter nw in adpArr )
					{
						if( strMac == nw.mac )
						{
							bSkip = true;
							break;
						}
					}
					if( !bSkip )
					{
						// The control adapter is held apart rather than added to adpArr. If
						// several adapters match, the last one seen replaces the earlier ones.
						if( strIP == strControlAdaptorIP )
						{
							controlNWAdapter.adapterIdx = adapterIdx;
							controlNWAdapter.ip			= strIP;
							controlNWAdapter.mac		= strMac;
							controlNWAdapter.subnetmask	= strSubnetMask;
							controlNWAdapter.bDHCPEnabled = bDHCPEnabled;
							bFoundControlInMoc = true;
						}
						else
						{
							nwa.adapterIdx	= adapterIdx;
							nwa.ip			= strIP;
							nwa.mac			= strMac;
							nwa.subnetmask	= strSubnetMask;
							nwa.bDHCPEnabled = bDHCPEnabled;
							adpArr.Add(nwa);
						}
					}
			}
            if (bFoundControlInMoc)
            {
                // Putting the control adapter at index 0 makes it the first node in the XML, and
                // Port #0 on Windows 2000.
                adpArr.Insert(0, controlNWAdapter);
            }
			networkAdapters = adpArr;
            controlAdapter  = controlNWAdapter;
			return true;
		}
	}
}
