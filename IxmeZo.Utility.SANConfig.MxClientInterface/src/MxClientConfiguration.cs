/*
 * Answers remote configuration calls for a media client by reading and writing values under
 * HKEY_LOCAL_MACHINE and by calling the Win32 computer-name API. GetSoftwareConfiguration collects
 * one label, version and installed triple per software component, from helpers that probe registry
 * keys or system files, and joins them into one XML string. Setters for the FTP host, flushing
 * mode, QoS limits and proxy streaming ranges write to fixed registry keys, and Purge removes the
 * FTP host and flush-mode values again. The online-state methods report success without doing
 * anything. Failures are returned as false, and many of them are also written to the log opened in
 * the constructor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Xml;

using IxmeZo.Utility.SANConfig.CommonLib;

using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace IxmeZo.Utility.SANConfig.MxClientInterface
{
	/// <summary>
	/// Client configuration, exposed through .NET remoting.
	/// </summary>
	public class MxClientConfiguration : System.MarshalByRefObject, IMxConfiguration, IDeviceState, IPurge
	{
        private Logger m_log;
        /// <summary>
        /// FMF key, relative to HKEY_LOCAL_MACHINE, that holds the flush, coalescing and QoS
        /// values; it is public so other code can name the same path.
        /// </summary>
        public const string m_FMFKey = "Software\\IxmeZo Group\\FMF";
        private const string PROXY_STREAMING_REGISTRY = "Software\\IxmeZo Group\\Live Streaming";
        /// <summary>
        /// Value names for the proxy streaming ranges; SetProxyConfiguration writes both values and
        /// GetProxyConfiguration needs both to be present.
        /// </summary>
        private const string PROXY_IP_START_KEY = "IpAddressStart";
        private const string PROXY_PORT_START_KEY = "UdpPortStart";
        
        // Setting this value lower will get under 'Check' which is not what we want as a min.
        private const uint MIN_PROXY_IP_START = 192; // greater than 127 and less than 192 is under check...
        private const uint MAX_PROXY_IP_START = 255;
        /// <summary>
        /// Inclusive bounds checked by SetProxyConfiguration: the IP start must lie in 192..255 and
        /// the UDP port start in 31820..31825, so only six port starts are accepted.
        /// </summary>
        private const uint MIN_PROXY_PORT_START = 31820;
        private const uint MAX_PROXY_PORT_START = 31825;

		public MxClientConfiguration()
		{
            // Each instance opens its own Logger on the same log name used by the database and
            // write-filter classes.
            m_log = new Logger();
            m_log.CreateLog("IxmeZo K2 Config");
		}

		/// <summary>
		/// Determine if the system is online.
		/// </summary>
		/// <returns>If true, the system is online.</returns>
		public bool IsOnline()
		{
			// Always reports online; there is no state to check.
			return true;
		}

		/// <summary>
		/// Take the system offline.
		/// </summary>
		/// <returns></returns>
		public bool TakeOffline()
		{
			// Always succeeds without changing any state.
			return true;
		}

		/// <summary>
		/// Take the system online.
		/// </summary>
		/// <returns></returns>
		public bool BringOnline()
		{
			// Always succeeds without changing any state.
			return true;
		}
 
        // IMxConfiguration interface
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int SetComputerNameA(string lpComputerName);

		/// <summary>
		/// Sets the name for the system.
		/// </summary>
		/// <param name="newName">The name to set.</param>
		/// <returns>True if the function was successful.</returns>
		public bool ChangeHostname(string newName)
        {
            // An empty name is rejected before the Win32 call, while a null name throws here
            // because Equals is called on it.
            if (newName.Equals(string.Empty))
            {
                return false;
            }
            // SetComputerNameA returns zero on failure; the Win32 error code is not read, only the
            // zero return is logged.
            int returnCode = SetComputerNameA(newName);
            if (returnCode == 0)
            {
                m_log.Write("MxSanSvrConfiguration.ChangeHostname: SetComputerNameA returned " + returnCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method returns software configuration information for the K2 Media Client system.
        /// </summary>
        /// <param name="softwareConfiguration">Software configuration string.</param>
        /// <returns>true if able to retrieve information.</returns>
        public bool GetSoftwareConfiguration(ref string softwareConfiguration)
        {
            // Scratch values reused for every component: each getter overwrites all three before
            // its node is built, so nothing carries over from the previous component.
            string softwareComponentLabel = "";
            string softwareVersion = "";
            string isSoftwareInstalled = "false";

            // Cleared first so that an early return or an exception leaves the caller with an
            // empty string rather than the value it passed in.
            softwareConfiguration = string.Empty;

            bool bSuccess = true;
            try
            {
                //Create root node.
                XmlElement rootNode = null;

                // Create an Xml document.
                XmlDocument doc = new XmlDocument();

                //Create and append root node.
                XmlElement softwareConfigurationNode = doc.CreateElement(XmlElementToken.SOFTWARE_CONFIGURATION);
                // The root element receives one child per component, appended in this order:
                // operating system, file system client, MX server, appliance, iSCSI initiator,
                // MPIO.
                doc.AppendChild(softwareConfigurationNode);

                //Process NDL INF software component info 
                bSuccess = ConfigHelper.GetOperatingSystemInformation(ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                // A failed lookup ends the whole call with false and no partial XML.
                if (bSuccess == false)
                {
                    return bSuccess;
                }
                rootNode = ConfigHelper.CreateSoftwareComponentNode(doc, ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                softwareConfigurationNode.AppendChild(rootNode);

                // fs redirector and client is grouped together here is only one cab for it
                bSuccess = ConfigHelper.GetFileSystemClientSoftwareInformation(ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                if (bSuccess == false)
                {
                    return bSuccess;
                }
                rootNode = ConfigHelper.CreateSoftwareComponentNode(doc, ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                softwareConfigurationNode.AppendChild(rootNode);

                // When the private getters in this class return, they return true even if the
                // component is missing; a missing component yields installed "false" and an empty
                // version, not a failure.
                bSuccess = GetMXServerSoftwareInformation(ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                if (bSuccess == false)
                {
                    return bSuccess;
                }
                rootNode = ConfigHelper.CreateSoftwareComponentNode(doc, ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                softwareConfigurationNode.AppendChild(rootNode);

                bSuccess = GetK2ApplianceSoftwareInformation(ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                if (bSuccess == false)
                {
                    return bSuccess;
                }
                rootNode = ConfigHelper.CreateSoftwareComponentNode(doc, ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                softwareConfigurationNode.AppendChild(rootNode);

                bSuccess = GetIScsiSoftwareInformation(ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                if (bSuccess == false)
                {
                    return bSuccess;
                }
                rootNode = ConfigHelper.CreateSoftwareComponentNode(doc, ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                softwareConfigurationNode.AppendChild(rootNode);

                bSuccess = GetMPIOSoftwareInformation(ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                if (bSuccess == false)
                {
                    return bSuccess;
                }
                rootNode = ConfigHelper.CreateSoftwareComponentNode(doc, ref softwareComponentLabel, ref softwareVersion, ref isSoftwareInstalled);
                softwareConfigurationNode.AppendChild(rootNode);

                XmlNode softwareInfo = doc.DocumentElement;

                // The returned text is the OuterXml of the root element, so no XML declaration is
                // included.
                softwareConfiguration = softwareInfo.OuterXml;

            }
            catch (System.Exception ex)
            {
                // Any exception, including one thrown by a registry read in a getter, is logged
                // and turns the result into false; softwareConfiguration stays empty because it is
                // assigned only after every component succeeded.
                m_log.Write("MxSanSvrConfiguration.GetSoftwareConfiguration: " + ex.ToString());
                bSuccess = false;
            }

            return bSuccess;
        }
        /// <summary>
        /// Reports the MX server as installed only when the IxmeZo Group key exists and holds a
        /// version value, which becomes the version string.
        /// </summary>
        private bool GetMXServerSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = SoftwareDescription.GVMXSW;
            version = string.Empty;
            installed = "false";

            //registry key = path is rooted from HKEY_LOCAL_MACHINE

            string rootKey = "Software\\IxmeZo Group";
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKey))
            {
                if (regKey != null)
                {
                    if (regKey.GetValue("version") != null)
                    {
                        version = (string)regKey.GetValue("version");
                        installed = "true";
                    }
                }
                else
                {
                    version = "";
                    installed = "false";
                }
            }
            return true;
        }
        /// <summary>
        /// Scans the Uninstall entries whose key names contain a brace and marks the appliance
        /// installed when an entry's DisplayName contains the searched text; if several entries
        /// match, the version of the last one enumerated is kept.
        /// </summary>
        private bool GetK2ApplianceSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = SoftwareDescription.K2APPLIANCESW;
            version = string.Empty;
            installed = "false";

            //registry key = path is rooted from HKEY_LOCAL_MACHINE
            string[] topKeys;

            string rootKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKey))
            {
                topKeys = regKey.GetSubKeyNames();

                foreach (string keyName in topKeys)
                {
                    if (keyName.IndexOf("{") != -1)
                    {
                        // Open this key and check for IxmeZo
                        using (RegistryKey tstKey = regKey.OpenSubKey(keyName))
                        {

                            // Convert.ToString turns a missing DisplayName into an empty string,
                            // so entries without one simply do not match.
                            if ( System.Convert.ToString( tstKey.GetValue( "DisplayName" ) ).IndexOf("Grass") != -1 )
                            {
                                version = (string)tstKey.GetValue("DisplayVersion");
                                installed = "true";
                            }
                        }
                    }

                }
            }

            return true;
        }
        /// <summary>
        /// Looks for msxml4.dll and then msxml3.dll in the system directory; the first file found
        /// sets the version to "4.0" or "3.0", and if neither exists installed stays "false".
        /// </summary>
        private bool GetMSXMLSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = "MSXML";
            version = "";
            installed = "false";

            string msDir = System.Environment.SystemDirectory;
            string file = msDir + "\\msxml4.dll";

            if (File.Exists(file))
            {
                version = "4.0";
                installed = "true";
            }
            else
            {
                file = msDir + "\\msxml3.dll";
                if ( File.Exists( file ) )
                {
                    version = "3.0";
                    installed = "true";
                }
            }
            return true;
        }
        /// <summary>
        /// Reads FullInstallVer from the DataAccess key; when the key exists, the value's string
        /// form becomes the version and installed is "true".
        /// </summary>
        private bool GetMDACSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = "MDAC";
            version = "";
            installed = "false";

            //check the registry for mdac
            string rootKey = "Software\\Microsoft\\DataAccess";
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKey))
            {
                //if key not found it may be the uninstall was not clean
                if (regKey != null)
                {
                    version = regKey.GetValue("FullInstallVer").ToString();
                    installed = "true";
                }
                else
                {
                    version = "";
                    installed = "false";
                }
            }
            return true;
        }
        /// <summary>
        /// Needs the key, an InstallDir value and the player executable inside that folder; the
        /// version is only the file's major part, so a file version 7.6 gives "7".
        /// </summary>
        private bool GetQuickTimeSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = "Apple QuickTime";
            version = "";
            installed = "false";

            // check for the presence of the file QuickTimePlayer.exe
            string rootKey = "Software\\Apple Computer, Inc.\\QuickTime";
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKey))
            {
                //if key not found it may be the uninstall was not clean
                if (regKey != null)
                {
                    if (regKey.GetValue("InstallDir") != null)
                    {
                        string installDir = regKey.GetValue("InstallDir").ToString();
                        string qtFile = installDir + "\\QuickTimePlayer.exe";

                        if (File.Exists(qtFile))
                        {
                            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo( qtFile );
                            version = fileInfo.FileMajorPart.ToString();
                            installed = "true";
                        }
                    }
                }
                else
                {
                    version = "";
                    installed = "false";
                }
            }
            return true;
        }
        /// <summary>
        /// Only the presence of the iSCSI key is checked; no version is read, so version stays
        /// empty even when installed is "true".
        /// </summary>
        private bool GetIScsiSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = "Microsoft iSCSI Initiator";
            version = string.Empty;
            installed = "false";

            //native dll = none
            //registry key = path is rooted from HKEY_LOCAL_MACHINE

            string rootKey = "Software\\Microsoft\\Windows NT\\CurrentVersion\\iSCSI";
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKey))
            {
                if (regKey != null)
                {
                    version = "";
                    installed = "true";
                }
            }
            return true;
        }
        private bool GetMPIOSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = SoftwareDescription.MPIOSW;
            version = string.Empty;
            installed = "false";

            //native dll = none
            //registry key = path is rooted from HKEY_LOCAL_MACHINE

            // It's enough to check 'mpio' since they ship and deploy together.
            string rootKey = "SYSTEM\\CurrentControlSet\\Services\\mpio";
            string rootGVKey = "SYSTEM\\CurrentControlSet\\Services\\gdsm";

            // The component counts as installed only when both the mpio and the gdsm service keys
            // exist; the version is never filled in.
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKey))
            {
                if (regKey != null)
                {
                    using (RegistryKey gvKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootGVKey))
                    {
                        if (gvKey != null)
                        {
                            version = "";
                            installed = "true";
                        }
                    }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Reads the FTP server name from the registry.
        /// </summary>
        /// <param name="ftpServer">The passed in registry value.</param>
        /// <returns>False if the registry key could not be opened.</returns>
        public bool GetFTPHost( ref string ftpServer )
		{
            // Returns false only when the K2 registry key is missing; an existing key without an
            // FtpServer value returns true with an empty string.
            ftpServer = "";

            RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( K2RegistryMap.HMLMK2MANREGISTRY );
            if (regKey != null)
            {
                if (regKey.GetValue("FtpServer") != null)
                {
                    ftpServer = (String)regKey.GetValue("FtpServer");
                }
            }
            else
            {
                return false;
            }

			return true;
		}

		/// <summary>
		/// Sets the FTP host name if necessary.
		/// The assumption for the media client is that it will want to set this always.
        /// The user could go and delete it by hand putting the system into limbo. but purge 
        /// will then delete all keys...
		/// </summary>
		/// <returns></returns>
		public bool SetFTPHost(string ftpServer)
		{
			// Set the key locally
			RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey( K2RegistryMap.HMLMK2MANREGISTRY );
			// CreateSubKey opens the key or creates it, so the host can be written on a fresh
			// system; the value is stored as a string and is what Purge later deletes.
			if (regKey != null)
			{
				regKey.SetValue( "FtpServer", ftpServer );
			}
			else
			{
				m_log.Write("SetFTPHost() could not write to registry");
				return false;
			}

			return true;
		}

        // direct media file flushing/coalescing
        public bool SetFlushingMode(int mode)
        {
            // Mode 1 turns flushing on and coalescing off, mode 0 the reverse, and both branches
            // write the pair so the two values stay opposite; any other mode writes nothing yet
            // still returns true.
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(m_FMFKey))
            {
                if (regKey != null)
                {
                    if (mode == 1)  // flush
                    {
                        regKey.SetValue( "FlushMode", mode);
                        regKey.SetValue( "CoalMode" , 0);
                    }
                    else if (mode == 0)
                    {
                        regKey.SetValue( "FlushMode", mode);
                        regKey.SetValue("CoalMode" , 1);
                    }
                }
                else
                {
                    m_log.Write("SetFlushingMode() could not write to registry");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Set values under the IxmeZo FMF Key.  Creates those values:
        /// QosAudioLimit and QosAncLimit
        /// </summary>
        /// <param name="numAudioTrks">QosAudioLimit</param>
        /// <param name="numAncTrks">QosAncLimit</param>
        /// <returns>false if didn't succeed</returns>
		public bool SetQosValues(int numAudioTrks, int numAncTrks )
		{
            // Both limits are stored as integer values under the FMF key, which is created if
            // missing; any exception is logged and reported as false.
            m_log.Write( "In SetQosValues" );
			RegistryKey regKey;
			bool bSuccess = true;
			try
			{
                using (regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(m_FMFKey))
				{
					if (regKey == null)
					{
						m_log.Write("MxClientConfig.SetQosValues: Unable to find registry key " + m_FMFKey);
						bSuccess = false;
					}
					else
					{
						regKey.SetValue("QosAudioLimit", numAudioTrks);
						regKey.SetValue("QosAncLimit", numAncTrks );
					}
				}
			}
			catch (System.Exception ex)
			{
				m_log.Write("MxClientConfig.SetQosValues:  " + ex.Message);
				bSuccess = false;
			}
			return bSuccess;
		}

		/// <summary>
		/// Remove all the keys that we add.
		/// </summary>
		/// <returns>False if the delete failed.</returns>
		public bool Purge()
		{
			// The K2 key is opened writable and is required: if it is missing, false is returned
			// before the FMF key is examined.
			try
			{
				// Remove the FTP server key.
				RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(K2RegistryMap.HMLMK2MANREGISTRY, true);
				if (regKey == null)
				{
					m_log.Write("MxClientConfig.Purge: Unable to find registry key " + K2RegistryMap.HMLMK2MANREGISTRY);
					return false;
				}
				String[] valueNames = regKey.GetValueNames();
				// Value names are scanned first so DeleteValue is called only for a value that
				// exists, because the one-argument DeleteValue throws on a missing name.
				foreach (String value in valueNames)
				{
					if ("FtpServer" == value)
					{
						regKey.DeleteValue("FtpServer");
						break;
					}
				}

                // Remove the FMF flush mode value
                RegistryKey regKey2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(m_FMFKey, true);
                // A missing FMF key is not an error, and only FlushMode is removed from it.
                if (regKey2 != null)
                {
                    String[] fmfValueNames = regKey2.GetValueNames();
                    foreach (String value in fmfValueNames)
                    {
                        if ("FlushMode" == value)
                        {
                            regKey2.DeleteValue("FlushMode");
                            break;
                        }
                    }
                }
                
            }
			catch (Exception ex)
			{
                // Any exception while deleting is logged and reported as false; values already
                // deleted stay deleted.
                m_log.Write("MxClientConfig.Purge: Unable to delete values. " + ex.Message);
				return false;
			}

			return true;
		}

        /// <summary>
        /// The ref arguments change only when the key exists and both values are present; otherwise
        /// they keep the caller's values and false is returned.
        /// </summary>
        public bool GetProxyConfiguration(ref uint IPAddressStart, ref uint UDPPortStart)
        {
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PROXY_STREAMING_REGISTRY))
            {
                if (regKey != null)
                {
                    bool bIPValueSet = false;
                    bool bUDPValueSet = false;
                    String[] valueNames = regKey.GetValueNames();
                    foreach (String value in valueNames)
                    {
                        // Names are compared case-insensitively, so a value stored with different
                        // casing still counts as present.
                        if ( string.Compare(value, PROXY_IP_START_KEY, true ) == 0 ) // IpAddressStart
                        {
                            bIPValueSet = true;
                        }

                        if ( string.Compare(value, PROXY_PORT_START_KEY, true) == 0 )
                        {
                            bUDPValueSet = true;
                        }
                    }

                    // If one or the other registry key has not yet been set then the function fails
                    // This means that the configuration won't be set either
                    if (!bIPValueSet || !bUDPValueSet)
                    {
                        return false;
                    }
                    else
                    {
                        // else read from the registry and return the values.
                        IPAddressStart = (uint)((int)regKey.GetValue(PROXY_IP_START_KEY, 0));
                        // Each value is unboxed as int, the type a DWORD value has when read back,
                        // then reinterpreted as uint; SetProxyConfiguration writes DWORDs so these
                        // casts hold, and a stored 200 comes back as 200u.
                        UDPPortStart = (uint)((int)regKey.GetValue(PROXY_PORT_START_KEY, 0));
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Both starts are checked against the inclusive bounds before the registry is touched; the
        /// IP start is checked first, so when both are out of range only the IP error is logged.
        /// For example 191 fails and 192 passes, and port 31826 fails.
        /// </summary>
        public bool SetProxyConfiguration(uint IPAddressStart, uint UDPPortStart)
        {
            // Check bounds
            if ((IPAddressStart < MIN_PROXY_IP_START) || (IPAddressStart > MAX_PROXY_IP_START))
            {
                string logString = string.Format("SetProxyConfiguration() - Failed to set Proxy Configuration. IP start address what not between {0} and {1}. Value was: {2}.",
                    MIN_PROXY_IP_START, MAX_PROXY_IP_START, IPAddressStart);

                m_log.Write(logString, Logger.EventSeverity.Error);
                return false;
            }
            else if ((UDPPortStart < MIN_PROXY_PORT_START) || (UDPPortStart > MAX_PROXY_PORT_START))
            {
                string logString = string.Format("SetProxyConfiguration() - Failed to set Proxy Configuration. UDP port start what not between {0} and {1}. Value was: {2}.",
                    MIN_PROXY_PORT_START, MAX_PROXY_PORT_START, UDPPortStart);

                m_log.Write(logString, Logger.EventSeverity.Error);
                return false;
            }

            // Set the key locally
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(PROXY_STREAMING_REGISTRY))
            {
                // The key is created if missing and both values are written as DWORDs; only a null
                // key returns false, and that case is not logged.
                if (regKey != null)
                {
                    regKey.SetValue(PROXY_IP_START_KEY, IPAddressStart, RegistryValueKind.DWord);
                    regKey.SetValue(PROXY_PORT_START_KEY, UDPPortStart, RegistryValueKind.DWord);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
	}
}
