/*
 * Holds the in-memory XML model of one storage system (sanCfgXML) and carries out every action the
 * configuration program takes on it. It saves the model to a local file, to the known-systems
 * list, to a file system server and to a remote data store. It counts and locates devices and
 * roles with XPath queries, and it launches and watches two helper programs. ConfigureStorage
 * records the chosen file system server in fsSvrConnected and its proxy in svrIf and then starts
 * StorageUtility.exe. When that process exits, its handler reads the exit code and may rename the
 * file system, copy the file system config to the other servers and bridges, reboot the server or
 * prepare an FTP server for restriping. Those later steps read fsSvrConnected and svrIf, so
 * ConfigureStorage, or VerifyFileSystemClientCount, must have set them first. Most methods catch
 * exceptions, log them and return a default such as false, zero or an empty string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Security.Permissions;
using System.Security;

using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Summary description for SANDescriptor.
	/// </summary>
	public class SANDescriptor : IDisposable
	{
        /// <summary>
        /// Values for the updateType argument of UpdateFTPClientCount; any value other than
        /// INCREMENT_FTP_CLIENT_COUNT is treated as a decrement there.
        /// </summary>
        public static int INCREMENT_FTP_CLIENT_COUNT = 1;
        public static int DECREMENT_FTP_CLIENT_COUNT = 2;
        private string sanName = "";
		private string sanType = "";
		private string customSanType = "";
		private bool sanPerfOption = false;
		private string uniqueId = "";
		private uint ipBase = 192;
		private uint portBase = 31820;
		/// <summary>
		/// Non-null from a launch in ConfigureStorage until StorageUtilProc_Exited closes it and
		/// sets it back to null, which is what lets one Storage Utility run at a time.
		/// </summary>
		private System.Diagnostics.Process storageUtilProc;
		/// <summary>
		/// Same single-instance pattern as storageUtilProc, for the FSMDisplay.exe process started
		/// by LaunchDbServerViewer and cleared by DbViewer_Exited.
		/// </summary>
		private System.Diagnostics.Process dbSrvProc;
		/// <summary>
		/// Hostname of the file system server Storage Utility was launched against;
		/// DistributeToFSServers skips it, and the exit handler renames and reboots through it.
		/// </summary>
		private string fsSvrConnected = "";
		/// <summary>
		/// Remoting proxy for fsSvrConnected; CopyToFSServer and ReconfigureiSCSITargets read the
		/// file system config file through it, so it must be set before they run.
		/// </summary>
		private SANServerInterface.IFileSystemServer  svrIf;
		/// <summary>
		/// Proxy to the FTP server being set up for restriping; replaced on each pass of the loop
		/// in SetupRestripeToolOnFTPServer.
		/// </summary>
		private SANServerInterface.IFtpServer ftpSvrIf;
		/// <summary>
		/// Progress dialog shared by the distribute helpers; each user creates it when it is null
		/// and sets it back to null after Close.
		/// </summary>
		private WaitDlg waitDlg;
		/// <summary>
		/// The SAN configuration document, with root element SAN and one Device element per
		/// machine; nearly every method queries or edits it in place.
		/// </summary>
		private System.Xml.XmlDocument sanCfgXML;
		private bool isRedundant = false;
		private CommonLib.Logger log;
		private TrapGenerator trapper;
		/// <summary>
		/// Disposed and cleared by DeleteSANConfiguration, and disposed by Dispose when still held.
		/// </summary>
		private SANLock sanLock = null;
		private IxmeZo.Mseries.Security.UserCredentials userCredentials = null;
		private bool isOnline = false;
        /// <summary>
        /// Copied from the rebootNeeded argument of ConfigureStorage and read when Storage Utility
        /// exits with FileSysChanged.
        /// </summary>
        private bool storageMgrRebootNeeded = false;

		/// <summary>
		/// Both the logger and the trap generator open their logs under the same product name, so
		/// every later log.Write and ReportChange has a target.
		/// </summary>
		public SANDescriptor()
		{
			// Create class to hold info regarding the SAN to be configured
			log = new Logger();
			log.CreateLog(Utils.GVAProductName);
			trapper = new TrapGenerator();
			trapper.CreateLog(Utils.GVAProductName);
		}

		/// <summary>
		/// Releases the SAN lock if one is held; the other resources are not released here.
		/// </summary>
		public void Dispose()
		{
			if(sanLock != null)
			{
				GC.SuppressFinalize(this);
				sanLock.Dispose();
			}
		}

		public string SANName 
		{
			get 
            { 
                return sanName; 
            }
			set 
            { 
                sanName = value;
            }
		}

		public string SANType
		{
			get 
            { 
                return sanType; 
            }
			set 
            { 
                sanType = value;
            }
		}

		public string CustomSANType
		{
			get 
            { 
                return customSanType; 
            }
			set 
            { 
                customSanType = value;
            }
		}

		public bool IsLiveProduction
		{
			get 
            { 
                return sanPerfOption; 
            }
			set 
            { 
                sanPerfOption = value;
            }
		}

		public bool Redundant
		{
			get 
            { 
                return isRedundant; 
            }
			set 
            { 
                isRedundant = value;
            }
		}

		public uint IPBase 
		{
			get 
            { 
                return ipBase; 
            }
			set 
            { 
                ipBase = value;
            }
		}

		public uint PortBase
		{
			get 
            { 
                return portBase; 
            }
			set 
            { 
                portBase = value;
            }
		}

		/// <summary>
		/// Most methods below query this document directly, so it must be assigned before they are
		/// called; with it null, the methods that catch exceptions log and return their default.
		/// </summary>
		public XmlDocument SANConfigXmlDoc
		{
			get 
            { 
                return sanCfgXML; 
            }
			set 
            { 
                sanCfgXML = value;
            }
		}

		public string UniqueId
		{
			get 
            { 
                return uniqueId; 
            }
			set 
            {
                uniqueId = value;
            }
		}

		public bool OnlineState
		{
			get 
            {
                return isOnline; 
            }
			set 
            { 
                isOnline = value; 
            }
		}

        /// <summary>
        /// Wraps a value as an XPath string literal so names containing quotes can go into a
        /// predicate. A value without an apostrophe is put in single quotes, and one with an
        /// apostrophe but no double quote is put in double quotes.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value.IndexOf('\'') < 0)
                return "'" + value + "'";
            if (value.IndexOf('"') < 0)
                return "\"" + value + "\"";
            // A value holding both kinds of quote is split at each apostrophe and joined with
            // concat. For example a'b"c becomes concat('a',"'",'b"c'), where the middle argument
            // supplies the apostrophe.
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Returns true when no KnownSystems/System entry in the known-systems file has this exact
        /// Name, compared case-sensitively by XPath.
        /// </summary>
        public bool CheckSANNameUniqueness(string sanName)
		{
			// Check whether SAN is unique or not
			XmlDocument sanList = new XmlDocument();
			XmlNode root;
			try
			{
				sanList.Load(Utils.sanConfigFile);
				root = sanList.DocumentElement;
			}
			catch(Exception ex)
			{
				log.Write(string.Format("Unable to open configuration file '{0}' due to error: {1}", 
                    Utils.sanConfigFile, ex.Message));
                // A known-systems file that cannot be loaded counts as unique, so a first system
                // can be created before the file exists or when it is unreadable.
                return true;
			}

            // The name is placed in the XPath expression as a quoted string literal.
            string xPathExprStr = string.Format("/Settings/KnownSystems/System[@Name={0}]", XPathLiteral(sanName));
			XmlNode sanNode = root.SelectSingleNode(xPathExprStr);
            if (null == sanNode)
            {
                return true;
            }

            return false;
		}
		
		/// <summary>
		/// Saves the current model in three places in order: the local file and known-systems list,
		/// then a file system server, then the remote data store. sendTrap decides whether a change
		/// trap is raised after the local save.
		/// </summary>
		public void SaveSanConfig(bool sendTrap)
		{
            // The file is named after the SAN: with sanName Sys1 it is sanConfigFileDir\Sys1.xml,
            // so a rename needs a new file, as RenameSAN does.
            string configFileName = string.Format("{0}\\{1}.xml",
                Utils.sanConfigFileDir, sanName);

			// Save the SAN configuration xml file to disk
			try
			{
				sanCfgXML.Save(configFileName);
				
				XmlDocument list = new XmlDocument();
                list.Load(Utils.sanConfigFile);
                XmlNode root = list.DocumentElement;
                
                XmlNode knownSysNode = root.SelectSingleNode("KnownSystems");
                XmlElement sanNode =  knownSysNode.SelectSingleNode(
                    "System[@Name=" + XPathLiteral(sanName) + "]") as XmlElement;
				// An entry is added only when none has this name, so repeated saves never
				// duplicate it and the UniqueId of an existing entry is never updated.
				if (sanNode == null)
				{
					sanNode = list.CreateElement("System");
					sanNode.SetAttribute("Name", sanName);
					sanNode.SetAttribute("UniqueId", uniqueId);
					knownSysNode.AppendChild(sanNode);
					// The list is written back only when an entry was added.
					list.Save(Utils.sanConfigFile);
				}
                if (sendTrap)
                {
                    trapper.ReportChange(uniqueId, "Configuration for " + sanName + " has been modified");
                }
			}
			catch(Exception ex)
            {
                MessageBox.Show(string.Format("Could not save K2 system configuration file {0}", configFileName),
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write("SaveSANConfig() " + ex.Message);
			}

            // The remote copy runs even if the local save above failed. When no primary file
            // system server is in the model, neither the server copy nor the data store copy is
            // made.
            string primaryFSServer = GetFSServerName(true);
            if (primaryFSServer != String.Empty)
            {
                // save the xml on one of fs server
                if (!SaveConfig(primaryFSServer))
                {
                    // The secondary server, priority 1, is tried only when saving to the primary
                    // fails.
                    string otherServer = GetFSServerName(false);
                    if (otherServer != String.Empty)
                    {
                        SaveConfig(otherServer);
                    }
                }
                // save the xml on any one of the fsservers and also save in the common data store location
                log.Write("Saving " + sanName + " to data server", Logger.EventSeverity.Information);
                // Runs whether or not either server accepted the file; the data store call returns
                // at once and its result only reaches the log through SaveComplete.
                SaveToDataServer(sanName, sanCfgXML.OuterXml);
            }
		}

        /// <summary>
        /// Removes the local file and the known-systems entry, starts removal from the data store
        /// and releases the SAN lock. It returns true when none of these steps threw.
        /// </summary>
        public bool DeleteSANConfiguration()
		{
			// Returns successful or not
			bool success = false;	

            string configFileName = string.Format("{0}\\{1}.xml",
                Utils.sanConfigFileDir, sanName);

			// File.Delete raises no error when the file itself is missing, so deleting a system
			// whose file is already gone still proceeds.
			try
			{
				// Delete the xml config file
				File.Delete(configFileName);

				// Also delete from system list
				XmlDocument sanList = new XmlDocument();
                sanList.Load(Utils.sanConfigFile);
                XmlNode root = sanList.DocumentElement;
                XmlNode knownSysNode = root.SelectSingleNode("KnownSystems");
                XmlNode sanNode = knownSysNode.SelectSingleNode("System[@Name=" + XPathLiteral(sanName) + "]");
				if (sanNode != null)
                    knownSysNode.RemoveChild(sanNode);
                // The list is saved even when no entry matched, which leaves it unchanged in
                // content.
                sanList.Save(Utils.sanConfigFile);
                //delete from the common location
                RemoveFromDataServer(this.uniqueId);
                // Data store removal is asynchronous and catches its own errors, so success here
                // does not depend on it; the lock is then released and cleared so Dispose will not
                // dispose it again.
                if (sanLock != null)
                {
                    sanLock.Dispose();
                    sanLock = null;
                }
                success = true;
			}
			catch(Exception ex)
			{
				log.Write(ex.Message);
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Returns the Hostname of the Device whose file system server configuration has
		/// FSServerPriority 0 when bPrimary is true, or 1 when it is false. It returns an empty
		/// string when there is no such device or when lookup throws.
		/// </summary>
		public string GetFSServerName(bool bPrimary)
		{
			string strServerName = string.Empty;

			try
			{
				XmlNode attrFsPriority = null;
                string roleNodePath = "";

                // The two content SAN types keep their file system server settings in
                // IsolatedMetadataFileSystemServerConfiguration, and every other type uses
                // FileSystemServerConfiguration; GetFSServerCount, LaunchStorageManager and
                // DistributeToFSServers make the same split.
                if (this.sanType == SANTypeEnum.SummitContent.ToString() || 
                    this.sanType == SANTypeEnum.StorNextContent.ToString())
                {
                    if (bPrimary)
                    {
                        roleNodePath = string.Format("/SAN/Device" +
                           "[DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration/@FSServerPriority='0']");
                    }
                    else
                    {
                        roleNodePath = string.Format("/SAN/Device" +
                           "[DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration/@FSServerPriority='1']");
                    }
                }
                else
                {

                    if (bPrimary)
                    {
                        roleNodePath = string.Format("/SAN/Device" +
                           "[DeviceConfiguration/FileSystemServerConfiguration/@FSServerPriority='0']");
                    }
                    else
                    {
                        roleNodePath = string.Format("/SAN/Device" +
                           "[DeviceConfiguration/FileSystemServerConfiguration/@FSServerPriority='1']");
                    }
                }
	
                // SelectSingleNode takes the first match in document order, so if two devices
                // share a priority the earlier one wins.
                attrFsPriority = sanCfgXML.SelectSingleNode(roleNodePath);

				if (attrFsPriority != null)
				{
					// A matched Device without a Hostname attribute throws here and is caught
					// below, so the caller gets an empty string.
					strServerName = attrFsPriority.Attributes.GetNamedItem("Hostname").Value;
				}

				return strServerName;
			}
			catch(Exception ex)
			{
				log.Write(ex.Message);
			}

			return strServerName;
		}

		/// <summary>
		/// Fills dbServers with the Hostname of each device holding a Database role. Returns false
		/// when there is none or a lookup throws, in which case the list may hold the names
		/// gathered before the failure.
		/// </summary>
		public bool GetDbServers(ref ArrayList dbServers)
		{
			// The caller's list is cleared first, so old entries never survive a call.
			dbServers.Clear();
			try
			{
                string roleNodePath = string.Format("/SAN/Device/Roles/Role" +
                    "[@RoleType = '" + RoleTypeEnum.Database.ToString() + "']");

				XmlNodeList roleList = sanCfgXML.SelectNodes(roleNodePath);
                if ((roleList != null) && (roleList.Count > 0))
				{
					foreach (XmlElement roleElem in roleList)
					{
						// A Role sits under Roles under Device, so two ParentNode steps reach the
						// Device element.
						XmlNode device = roleElem.ParentNode.ParentNode;
						if (device != null)
						{
							string devHostname = device.Attributes.GetNamedItem ("Hostname").Value;
							dbServers.Add(devHostname);
						}
					}
				}
				else
				{
					// Returning false here, rather than an empty list with true, is what
					// LaunchDbServerViewer tests first.
					return false; // no servers with db role
				}
			}
			catch(Exception ex)
			{
				log.Write(ex.Message);
				return false; 
			}

			return true;
		}

		// Save the xml config file to the specified server	
		private bool SaveConfig(string server)
		{
			// Pushes the model to the SANServer service on one host and, on success, records that
			// host as the Server attribute of the known-systems entry. It returns true only when
			// both the remote save and the entry update happen.
			bool retVal = false;
			
			// connect remote server and copy file over
			Type svrType = typeof(SANServerInterface.ISANServer);
			string svrPath = string.Format("http://{0}:{1}/SANServer",
                server, MainForm.sanConfigPort); 
			
			SANServerInterface.ISANServer svrIf = 
					Activator.GetObject(svrType, svrPath) as SANServerInterface.ISANServer;

			// remoting config file not available.  So use remoting call timeout instead.
			System.Collections.IDictionary properties = System.Runtime.Remoting.Channels.ChannelServices.GetChannelSinkProperties(svrIf);
			// The timeout is set to 10000 ms for this call only and put back to the shared
			// constant in finally, so other calls through the same channel keep the usual timeout.
			if (properties != null && !properties.IsReadOnly)
				properties["timeout"] = 10000;				

            try
            {
                // For third-party CIFS systems the server is first told to keep configuration
                // files under the CIFS share, so the save below lands there.
                if (SANTypeEnum.ThirdPartyCIFS.ToString() == this.sanType)
                {
                    SetXMLPathForCIFS(svrIf);
                }

                // The whole document is sent as text through OuterXml, not as a file path.
                if (svrIf.SaveSANConfigurationFile(sanCfgXML.OuterXml) == true)
                {
                    // Also update the known systems list to track where we are saving this to
                    XmlDocument list = new XmlDocument();
                    list.Load(Utils.sanConfigFile);
                    XmlNode root = list.DocumentElement;
                    XmlElement sanNode = root.SelectSingleNode(
                        "KnownSystems/System[@Name=" + XPathLiteral(sanName) + "]") as XmlElement;
                    if (sanNode != null)
                    {
                        // The Server attribute is what IsXMLOnSharedDrive later tests; if the
                        // system has no known-systems entry, nothing is recorded and false is
                        // returned although the remote save succeeded.
                        sanNode.SetAttribute("Server", server);
                        list.Save(Utils.sanConfigFile);
                        retVal = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                log.Write(e.Message);
            }
            finally
            {
                // Runs on success and on failure, so the short timeout never remains on the
                // channel.
                if (properties != null && !properties.IsReadOnly)
                    properties["timeout"] = ServerUtil.Constants.SAN_SERVER_TIMEOUT;
            }

			return retVal;
		}

        /// <summary>
        /// Starts an asynchronous save of the XML text to the configuration data store under the
        /// name sanName.xml. It returns before the save finishes; the outcome is only logged by
        /// SaveComplete.
        /// </summary>
        private void SaveToDataServer(string sanName, string xmlString)
        {
            try
            {
                Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService.IK2ConfigDataStoreAgent serviceProxy = 
                    new Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService.K2ConfigDataStoreAgent();
                string sanConfigFileName = string.Format("{0}.xml", sanName);
                // Only errors raised while creating the proxy or starting the call reach the catch
                // below; failures during the save arrive through SaveComplete.
                serviceProxy.SaveDataToStoreAsync(sanConfigFileName, xmlString,
                    new EventHandler<AsyncCompletedEventArgs>(SaveComplete));
                
            }
            catch (Exception saveDataToStoreEx)
            {
                log.Write("Exception when saving " + sanName + " XML to data server :" + saveDataToStoreEx.Message, Logger.EventSeverity.Error);
                if (saveDataToStoreEx.InnerException != null)
                {
                    log.Write("Inner Exception  :" + saveDataToStoreEx.InnerException.Message, Logger.EventSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Async Call back indicates if the save call was successful or not
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SaveComplete(object sender, AsyncCompletedEventArgs e)
        {
            // AsyncCompletedEventArgs.Error is non-null when the asynchronous save failed; its
            // inner exception is logged as well when present.
            if (e.Error != null)
            {
                log.Write("Error when saving to data server :" + e.Error.Message, Logger.EventSeverity.Error);
                if (e.Error.InnerException != null)
                {
                    log.Write("Inner Error when saving to data server :" + e.Error.InnerException.Message, Logger.EventSeverity.Error);
                }
            }
            else
            {
                log.Write("Successfully saved to data server", Logger.EventSeverity.Information);
            }
        }

		/// <summary>
		/// When the model has a ThirdPartyCIFSConfiguration element with a non-empty
		/// HiResShareUNCPath, points the remote server's default XML directory at the System\config
		/// folder of that share. Otherwise the server is left as it was.
		/// </summary>
		private void SetXMLPathForCIFS(SANServerInterface.ISANServer svrIf)
		{
            string thirdPartyHiresPath = null;
            const string path = "/SAN/Device/DeviceConfiguration/ThirdPartyCIFSConfiguration";
            XmlElement xmlElem2 = sanCfgXML.SelectSingleNode(path) as XmlElement;
            if (xmlElem2 != null)
            {
                thirdPartyHiresPath = xmlElem2.GetAttribute("HiResShareUNCPath");
                // Trailing backslashes are stripped so the join below gives exactly one separator;
                // for example \\srv\hires\ becomes \\srv\hires\System\config, and a path that was
                // only backslashes becomes empty and is skipped.
                thirdPartyHiresPath = thirdPartyHiresPath.TrimEnd('\\');

                if (!String.IsNullOrEmpty(thirdPartyHiresPath))
                {
                    thirdPartyHiresPath = thirdPartyHiresPath + @"\System\config";
                    svrIf.SetDefaultXMLDirectory(thirdPartyHiresPath);
                }
            }
		}

        /// <summary>
        /// Starts asynchronous removal of this system from the data store, keyed by the uniqueId
        /// passed in; RemoveComplete logs the result.
        /// </summary>
        private void RemoveFromDataServer(string sanId)
        {
            try
            {
                Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService.IK2ConfigDataStoreAgent serviceProxy = 
                    new Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService.K2ConfigDataStoreAgent();
                serviceProxy.RemoveDataFromStoreAsync(sanId ,
                    new EventHandler<Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService.RemoveK2ConfigDataCompletedEventArgs>(RemoveComplete));
            }
            catch (Exception exRemoving)
            {
                log.Write("Exception when removing " + sanName + " XML to data server :" + exRemoving.Message, Logger.EventSeverity.Error);
                if (exRemoving.InnerException != null)
                {
                    log.Write("Inner Exception  :" + exRemoving.InnerException.Message, Logger.EventSeverity.Error);
                }
            }
        }

        /// <summary>
        /// Async Call back indicates if the delete call was successful or not
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RemoveComplete(object sender, AsyncCompletedEventArgs e)
        {
            // The handler is declared for RemoveK2ConfigDataCompletedEventArgs; this method, which
            // takes the base AsyncCompletedEventArgs, fits through delegate parameter
            // contravariance.
            if (e.Error != null)
            {
                log.Write("Error when removing K2 config data to data server :" + e.Error.Message, Logger.EventSeverity.Error);
                if (e.Error.InnerException != null)
                {
                    log.Write("Inner Error when saving to data server :" + e.Error.InnerException.Message, Logger.EventSeverity.Error);
                }
            }
            else
            {
                log.Write("Successfully remove K2 config data to data server", Logger.EventSeverity.Information);
            }
        }

		// **************************
		// Return the count of each type of server in this SAN
		// **************************
		public int GetFSServerCount()
		{
			// Counts file system server configuration elements, choosing the element name by SAN
			// type as GetFSServerName does, so the count matches the servers the other methods
			// consider. Returns 0 on error.
			int nDevices = 0;
			try
			{
				XmlNodeList fsServers = null;
			    string fsserverNodePath;
                if (this.sanType == SANTypeEnum.SummitContent.ToString() ||
                    this.sanType == SANTypeEnum.StorNextContent.ToString())
                {
                    fsserverNodePath = string.Format("/SAN/Device" +
                                      "/DeviceConfiguration" +
                                      "/IsolatedMetadataFileSystemServerConfiguration");
                }
                else
                {
                    fsserverNodePath = string.Format("/SAN/Device" +
                                       "/DeviceConfiguration" +
                                       "/FileSystemServerConfiguration");
                }
                                                         
				fsServers = sanCfgXML.SelectNodes(fsserverNodePath);
				if (fsServers != null)
				{
					nDevices = fsServers.Count;
				}
			}
			catch(Exception ex)
			{
				log.Write("GetFSServerCount() " + ex.Message);
			}
			return nDevices;
		}

		/// <summary>
		/// Counts DatabaseServerConfiguration elements, one per configured media database server;
		/// returns 0 when there are none or on error.
		/// </summary>
		public int GetMediaDbServerCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList dbServers = null;
				string dbserverNodePath = string.Format("/SAN/Device" +
					"/DeviceConfiguration" +
					"/DatabaseServerConfiguration");

				dbServers = sanCfgXML.SelectNodes(dbserverNodePath);
				if (dbServers != null)
				{
					nDevices = dbServers.Count;
				}
			}
			catch(Exception ex)
			{
				log.Write("GetMediaDbServerCount() " + ex.Message);
			}
			return nDevices;
		}

		/// <summary>
		/// Counts iSCSIBridgeConfiguration elements, the same set DistributeToBridges reconfigures.
		/// </summary>
		public int GetBridgeCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList bridges = null;
				string iscsiBridgeNodePath = string.Format("/SAN/Device" +
					"/DeviceConfiguration" +
					"/iSCSIBridgeConfiguration");

				bridges = sanCfgXML.SelectNodes(iscsiBridgeNodePath);
				if (bridges != null)
				{
					nDevices = bridges.Count;
				}
			}
			catch(Exception ex)
			{
				log.Write("GetBridgeCount() " + ex.Message);
			}
			return nDevices;
		}

		/// <summary>
		/// Counts Device elements whose DeviceType is the EthernetSwitch enum name; the count
		/// methods of this kind compare against enum ToString values, so the XML must hold the
		/// exact enum names.
		/// </summary>
		public int GetEthernetSwitchCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList switches = null;
				string switchNodePath = string.Format("/SAN/Device" +
					"[@DeviceType='" + DeviceTypeEnum.EthernetSwitch.ToString() + "']");

				switches = sanCfgXML.SelectNodes(switchNodePath);
				if (switches != null)
				{
					nDevices = switches.Count;
				}
			}
			catch(Exception ex)
			{
				log.Write("GetEthernetSwitchCount() " +ex.Message);
			}
			return nDevices;
		}

		/// <summary>
		/// Counts devices by DeviceType attribute, as GetEthernetSwitchCount does.
		/// </summary>
		public int GetiSCSIClientCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList clients = null;
				string clientNodePath = string.Format("/SAN/Device" +
					"[@DeviceType='" + DeviceTypeEnum.iSCSIClient.ToString() + "']");
 
				clients = sanCfgXML.SelectNodes(clientNodePath);
				if (clients != null)
				{
					nDevices = clients.Count;				
				}
			}
			catch(Exception ex)
			{
				log.Write("GetiSCSIClientCount() " + ex.Message);
			}
			return nDevices;
		}

		public int GetMXiSCSIClientCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList clients = null;
				string clientNodePath = string.Format("/SAN/Device" +
					"[@DeviceType='" + DeviceTypeEnum.MXiSCSIClient.ToString() + "']");
 
				clients = sanCfgXML.SelectNodes(clientNodePath);
				if (clients != null)
				{
					nDevices = clients.Count;				
				}
			}
			catch(Exception ex)
			{
				log.Write("GetMXiSCSIClientCount() " + ex.Message);
			}
			return nDevices;
		}

		public int GetSummitSCSIClientCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList clients = null;
				string clientNodePath = string.Format("/SAN/Device" +
					"[@DeviceType='" + DeviceTypeEnum.SummitSCSIClient.ToString() + "']");
 
				clients = sanCfgXML.SelectNodes(clientNodePath);
				if (clients != null)
				{
					nDevices = clients.Count;				
				}
			}
			catch(Exception ex)
			{
				log.Write("GetSummitSCSIClientCount() " + ex.Message);
			}
			return nDevices;		}

		/// <summary>
		/// Counts devices whose DeviceType is exactly Server by walking every Device, which gives
		/// the same result as a DeviceType predicate; returns 0 on error.
		/// </summary>
		public int GetServerCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList servers = null;
				string serverNodePath = string.Format("/SAN/Device");
 
				servers = sanCfgXML.SelectNodes(serverNodePath);
                if (servers != null)
                {
                    string deviceType;
                    foreach (XmlElement server in servers)
                    {
                        deviceType = server.GetAttribute("DeviceType");
                        if (DeviceTypeEnum.Server.ToString() == deviceType)
                            nDevices += 1;
                    }
                }
			}
			catch(Exception ex)
			{
				log.Write("GetServerCount() " + ex.Message);
			}
			return nDevices;
		}

        /// <summary>
        /// Same walk as GetServerCount, matching the StratusServer device type.
        /// </summary>
        public int GetStratusServerCount()
        {
            int nDevices = 0;
            try
            {
                XmlNodeList servers = null;
                string serverNodePath = string.Format("/SAN/Device");

                servers = sanCfgXML.SelectNodes(serverNodePath);
                if (servers != null)
                {
                    string deviceType;
                    foreach (XmlElement server in servers)
                    {
                        deviceType = server.GetAttribute("DeviceType");
                        if (DeviceTypeEnum.StratusServer.ToString() == deviceType)
                            nDevices += 1;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Write("GetServerCount() " + ex.Message);
            }
            return nDevices;
        }

        /// <summary>
        /// Same walk as GetServerCount, matching the StratusIOAppliance device type.
        /// </summary>
        public int GetStratusIOApplianceCount()
        {
            int nDevices = 0;
            try
            {
                XmlNodeList servers = null;
                string serverNodePath = string.Format("/SAN/Device");

                servers = sanCfgXML.SelectNodes(serverNodePath);
                if (servers != null)
                {
                    string deviceType;
                    foreach (XmlElement server in servers)
                    {
                        deviceType = server.GetAttribute("DeviceType");
                        if (DeviceTypeEnum.StratusIOAppliance.ToString() == deviceType)
                            nDevices += 1;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Write("GetStratusIOApplianceCount() " + ex.Message);
            }
            return nDevices;
        }

		/// <summary>
		/// Counts devices of the K2Appliance device type by XPath predicate; 0 on error.
		/// </summary>
		public int GetK2ApplianceCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList k2 = null;
				string k2ApplianceNodePath = string.Format("/SAN/Device" +
					"[@DeviceType='" + DeviceTypeEnum.K2Appliance.ToString() + "']");
 
				k2 = sanCfgXML.SelectNodes(k2ApplianceNodePath);
				if (k2 != null)
				{
					nDevices = k2.Count;				
				}
			}
			catch(Exception ex)
			{
				log.Write("GetK2ApplianceCount() " + ex.Message);
			}
			return nDevices;
		}

		/// <summary>
		/// Counts devices of the MacClient device type by XPath predicate; 0 on error.
		/// </summary>
		public int GetMacClientCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList macClient = null;
				string macClientNodePath = string.Format("/SAN/Device" +
					"[@DeviceType='" + DeviceTypeEnum.MacClient.ToString() + "']");
 
				macClient = sanCfgXML.SelectNodes(macClientNodePath);
				if (macClient != null)
				{
					nDevices = macClient.Count;				
				}
			}
			catch(Exception ex)
			{
				log.Write("GetMacClientCount() " +ex.Message);
			}
			return nDevices;
		}

		/// <summary>
		/// Finds which file system server reports itself primary and opens Storage Utility on it
		/// with priority 0 and no reboot. If none answers as primary, it tells the user and stops.
		/// </summary>
		public void LaunchStorageManager()
		{
			string masterFSServer = string.Empty;
			// Get the primary FSServer
			string fsSvrPath = (this.sanType == SANTypeEnum.SummitContent.ToString() ||
				this.sanType == SANTypeEnum.StorNextContent.ToString()) ?
				"/SAN/Device[DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration]" :
				"/SAN/Device[DeviceConfiguration/FileSystemServerConfiguration]";
			// Selects Device elements, not their configuration children, so each Hostname
			// attribute is read straight from the match.
			XmlNodeList fsSvrs = sanCfgXML.SelectNodes(fsSvrPath);

			// Content SAN types are checked through the isolated metadata configuration, others
			// through FileSystemServerConfiguration.
			foreach(XmlElement fsSvr in fsSvrs)
			{
				try
				{
                    string device = fsSvr.GetAttribute("Hostname");
					
					// Connect to the FSServers
					Type svrType = typeof(SANServerInterface.ISANServer);
					string svrPath = string.Format("http://{0}:{1}/FileSystemServer",
						device, MainForm.sanConfigPort); 

					// Every server is asked; the loop does not stop at the first primary, so if
					// more than one answers true the last one in document order is used. A server
					// that cannot be reached is logged and skipped.
					SANServerInterface.IFileSystemServer iFsSvr = 
						Activator.GetObject(svrType, svrPath) as SANServerInterface.IFileSystemServer;
					// determine if its the primary file system server
					if (iFsSvr.IsPrimary())
					{
						masterFSServer = device;
					}
				}
				catch(Exception ex)
				{
					log.Write("LaunchStorageManager() " + ex.Message);
				}
			}// ~foreach
			{ //Satisfy Resharper: We need to scope the retVal string variable
                // An empty name means no server answered IsPrimary with true, including when every
                // call failed.
                if (string.Empty == masterFSServer)
                {
                    string retVal = "Unable to find an active primary file system server. " +
                        "Check if SNFS is functioning correctly on the " +
                        "file system server(s) and that it reports an active state : " +
                        "Run cvadmin from the command line and check for the asterisk next to the file system name. " +
                        "You can also choose to launch StorageUtility directly from File System Server property page.";

                    MessageBox.Show(retVal, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Priority 0 and rebootNeeded false: launching from here never reboots the server
                // after a file system change.
                ConfigureStorage(masterFSServer, 0, false);
			}
		}

        /// <summary>
        /// Asks the user to confirm the system is offline, records fsSvr as the connected server,
        /// and starts StorageUtility.exe against it unless an instance is already running. Its
        /// Exited event drives everything that happens after the utility closes.
        /// </summary>
        public void ConfigureStorage(string fsSvr, int fssPriority, bool rebootNeeded)
        {
            // The default button is Cancel, so pressing Enter aborts without changing any state.
            if (MessageBox.Show("You must take the system offline before performing " +
                "file system operations. Verify that the system is offline before launching Storage Utility.",
                "K2 System Configuration",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Cancel)
            {
                return;
            }
            // These fields are updated before the running-instance check, so a refused second
            // launch still repoints fsSvrConnected, svrIf and the reboot flag used when the
            // running utility exits.
            this.fsSvrConnected = fsSvr;

            // Connect to the FSServers
            Type svrType = typeof(SANServerInterface.ISANServer);
            string svrPath = string.Format("http://{0}:{1}/FileSystemServer",
                fsSvrConnected, MainForm.sanConfigPort);
            svrIf = Activator.GetObject(svrType, svrPath) as SANServerInterface.IFileSystemServer;
            // let global know if this needs to check for reboot...
            this.storageMgrRebootNeeded = rebootNeeded;

            // A new process is created only when none is tracked. If the old one has exited but
            // its Exited handler has not yet cleared the field, neither branch runs and nothing is
            // launched.
            if (storageUtilProc == null)
            {
                storageUtilProc = new Process();
                storageUtilProc.EnableRaisingEvents = true;
                storageUtilProc.Exited +=
                    new EventHandler(StorageUtilProc_Exited);

                try
                {
                    // The platform number passed to the utility is 1 for redundant systems and 0
                    // otherwise. The two SAN types in the first test below set 2, and the type in
                    // the second sets 3, in both cases whatever Redundant is.
                    int fsInitiatorPlatform = (Redundant == true) ? 1 : 0;
                    if (SANType == SANTypeEnum.XSanFCAttached.ToString() ||
                        SANType == SANTypeEnum.StorNextProduction.ToString())
                    {
                        fsInitiatorPlatform = 2;
                    }
                    else if (SANType == SANTypeEnum.SummitProduction.ToString())
                    {
                        fsInitiatorPlatform = 3;
                    }
                    int configType = 0;
                    // Seven space-separated arguments: server, platform, priority, configType
                    // (always 0 here), then user, password and domain. For example fs1 1 0 0
                    // followed by the three credential values.
                    string paramStr = "{0} {1} {2} {3} {4} {5} {6}";
                    string param = string.Format(paramStr, fsSvrConnected, fsInitiatorPlatform, fssPriority, configType, 
                        userCredentials.User, userCredentials.Password, userCredentials.Domain);
                    storageUtilProc.StartInfo.FileName = "StorageUtility.exe";
                    storageUtilProc.StartInfo.Arguments = param;
                    storageUtilProc.Start();
                }
                catch (Exception ex)
                {
                    log.Write("ConfigureStorage :" + ex.Message);
                    MessageBox.Show("Failed to launch the Storage Utility. See the event logs for more information",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // On a failed launch, including userCredentials being null, the field is reset
                    // so the next call tries again.
                    storageUtilProc = null;
                }
            }
            else if (storageUtilProc.HasExited == false)
            {
                MessageBox.Show("An instance of Storage Utility is already running.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

		/// <summary>
		/// Runs when Storage Utility exits and acts on its exit code. NoChange, Failure and
		/// FileSysConfigChange are only logged, and codes not listed are ignored. Only
		/// InvalidOperationException and Win32Exception are caught here.
		/// </summary>
		private void StorageUtilProc_Exited(Object sender, EventArgs e)
		{
            try
            {
                if (storageUtilProc.HasExited)
                {
                    // The exit code is read before Close, and the field is cleared before any
                    // follow-up work, so IsStorageManagerRunning reports false and a new launch is
                    // allowed during the dialogs below.
                    int exitCode = storageUtilProc.ExitCode;
                    storageUtilProc.Close();
                    storageUtilProc = null;
					if (exitCode == (int)StorageConfigurationCode.NoChange)
					{
                        log.Write("Storage Utility exited - no change", Logger.EventSeverity.Information);
					}
                    else if (exitCode == (int)StorageConfigurationCode.Failure)
					{
                        log.Write("Storage Utility exited - failed on startup");
					}
					// NOTE: File system clients need to be configured after the file system
					//       has been configured
                    else if (exitCode == (int)StorageConfigurationCode.FileSysChanged)
					{
                        // After a new file system, the name is checked first so the FSName
                        // attributes and remote client settings are updated before the config file
                        // is copied out.
                        log.Write("Storage Utility exited - created file system", Logger.EventSeverity.Information);

						// tell the world to find out the fsname 
						CheckIfFsNameChanged();

						// copy configuration(s) to the file system servers and bridges
                        DistributeModifiedConfiguration(exitCode);

						// Reboot the FS server running Storage Utility (aka fssvr worker thread)
						// to complete the fsm config
						if (storageMgrRebootNeeded == true)
						{
                            // The reboot request goes to the SANDevice endpoint on the same server
                            // the utility configured; failures of the call and a false result give
                            // the same manual-reboot message.
                            log.Write("Initiating reboot of " + fsSvrConnected); 
							try
							{
								Type workerThreadType = typeof(SANCfgCommonInterface.IDevice);
								string svrPath = string.Format(@"http://{0}:{1}/SANDevice",
									fsSvrConnected, MainForm.sanConfigPort); 
								SANCfgCommonInterface.IDevice device =
									(SANCfgCommonInterface.IDevice)Activator.GetObject(workerThreadType, svrPath);

                                // reboot everything - OS, fsservers, applicaitons, etc.
								if (device.Reboot() != true)
								{
									MessageBox.Show("Could not reboot '" + fsSvrConnected + "'. Manually reboot for changes to take effect",
										"K2 System Configuration",
										MessageBoxButtons.OK, MessageBoxIcon.Warning);
								}
								else
								{
									MessageBox.Show("Reboot initiated successfully.",
										"K2 System Configuration",
										MessageBoxButtons.OK, MessageBoxIcon.Information);
								}
							}
							catch (Exception ex)
							{
								log.Write("Failed to reboot '" + fsSvrConnected + "': " + ex.Message);
								MessageBox.Show("Could not reboot '" + fsSvrConnected + "'. Manually reboot for changes to take effect",
									"K2 System Configuration",
									MessageBoxButtons.OK, MessageBoxIcon.Warning);
							}
						}// ~if
					}// ~else if
					else if (exitCode == (int)StorageConfigurationCode.FileSysConfigChange)
					{
						// This code is only logged; no configuration is distributed for it.
						log.Write("Storage Utility exited - Failed to modify config file");
					}
                    else if (exitCode == (int)StorageConfigurationCode.FileRestripedChanged)
                    {

                        // copy configuration(s) to the file system servers and bridges
                        DistributeModifiedConfiguration(exitCode);

                        // let the user know the FTP Server needs to be rebooted.
                        this.SetupRestripeToolOnFTPServer();
                    }
                    else if (exitCode == (int)StorageConfigurationCode.ToeSlotChangeOnly)
                    {
                        // Toe slot changes and acceptable stripe group changes only need the
                        // config file copied; no rename, reboot or FTP setup follows.
                        DistributeModifiedConfiguration(exitCode);
                    }
                    else if (exitCode == (int)StorageConfigurationCode.StripeGroupChangeOkay)
                    {
                        DistributeModifiedConfiguration(exitCode);
                    }
                }
            }
			catch (System.InvalidOperationException ex)
			{
				// Any other exception type thrown by the follow-up work is not caught by this
				// handler.
				log.Write(ex.Message);
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				log.Write(ex.Message);
			}
		}

		/// <summary>
		/// Asks the FSClient service on fsSvrConnected for the current file system name and brings
		/// the FSName attributes in the model and the remote client settings in line with it.
		/// Changes are made to sanCfgXML in memory only; nothing here saves it.
		/// </summary>
		private void CheckIfFsNameChanged()
		{
			try // to get the new fsname
			{
				Type workerThreadType = 
					typeof(SANCfgCommonInterface.IFileSystemClient);

				string workerThreadPath = string.Format(@"http://{0}:{1}/FSClient",
					fsSvrConnected, MainForm.sanConfigPort);
				SANCfgCommonInterface.IFileSystemClient fsClient = 
					(SANCfgCommonInterface.IFileSystemClient)Activator.GetObject(
					workerThreadType, workerThreadPath);
				string fsName = string.Empty;
				// An empty name or a false result leaves the model untouched.
				if (fsClient.GetFileSystemName(out fsName) == true && fsName != string.Empty)
				{
					// check if it has been changed from what the models have
					string xPathExprStr = string.Format("/SAN/Device[@Hostname='{0}']" +
						"/DeviceConfiguration/FileSystemServerConfiguration[@FSName]", fsSvrConnected);
					// Matches only when this server's FileSystemServerConfiguration already
					// carries an FSName attribute; content SAN types, which use the isolated
					// element, always take the else branch.
					XmlElement fsSvrNode = sanCfgXML.SelectSingleNode(xPathExprStr) as XmlElement;

					if (fsSvrNode != null)
					{
						string oldName = fsSvrNode.GetAttribute("FSName");
						// An attribute that exists but is empty, or equals the reported name,
						// causes no change and no message.
						if ((oldName != String.Empty) && (oldName != fsName))
						{
							MessageBox.Show("File system name has been changed. You must ensure that " +
								"all file system clients recognize the new name by using the check functionality on all fs client pages",
								"K2 System Configuration",
								MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            log.Write("File sys made on " + fsSvrConnected + " with an fsName of " + fsName, 
                                Logger.EventSeverity.Information);
                            log.Write("Old fsName :" + oldName, Logger.EventSeverity.Information);

							// This server's attribute is set directly; EditFsNameOnAllFSMs then
							// sets the same value on every server and pushes it to each remotely.
							fsSvrNode.SetAttribute("FSName", fsName);
							EditFsNameOnAllFSMs(fsName);
						}
					}
					else
					{
                        // No FSName attribute on this server: the attribute is first added to
                        // every file system server element, because EditFsNameOnAllFSMs selects
                        // only elements that already have one.
                        log.Write("Creating fsname attribute on all FSMs", Logger.EventSeverity.Information);
						CreateFSNameAttibuteOnAllFSMs(fsName);
						EditFsNameOnAllFSMs(fsName);
						MessageBox.Show("File system name has been changed. You must ensure that " +
							"all file system clients recognize the new name by using the check functionality on all fs client pages",
							"K2 System Configuration",
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
						log.Write("File sys made on " + fsSvrConnected + " with an fsName of " + fsName, 
                            Logger.EventSeverity.Information);
					}
				}
			}
			catch (Exception ex)
			{
				log.Write("CheckIfFsNameChanged " + ex.Message);
			}
		}

		/// <summary>
		/// Sets FSName on every FileSystemServerConfiguration element, adding the attribute where
		/// missing; nothing is sent to any server.
		/// </summary>
		private void CreateFSNameAttibuteOnAllFSMs(string fileSysName)
		{
			// Set file system name on all file system managers
			string fsmListPath = string.Format("/SAN/Device" +
				"/DeviceConfiguration" +
				"/FileSystemServerConfiguration");

			XmlNodeList fsmList = sanCfgXML.SelectNodes(fsmListPath);
            foreach (XmlElement fsm in fsmList)
            {
                fsm.SetAttribute("FSName", fileSysName);
            }
		}


		/// <summary>
		/// For each file system server element that has an FSName attribute, sets the new name in
		/// the model, sends it to that host's FSClient service, then re-sends the host's
		/// FSServerPriority. One try wraps the loop, so the first exception stops the updates for
		/// the remaining servers.
		/// </summary>
		private void EditFsNameOnAllFSMs(string fileSysName)
		{
			// Edit file system name on all file system managers
			// Check if file system
			string fsmListPath = string.Format("/SAN/Device" +
				"/DeviceConfiguration" +
				"/FileSystemServerConfiguration[@FSName]");

			XmlNodeList fsmList = sanCfgXML.SelectNodes(fsmListPath);
			try
			{
				if (fsmList.Count != 0)
				{
					foreach (XmlElement fsm in fsmList)
					{
						// Priority is read before any remote call; a missing or non-numeric
						// FSServerPriority makes Convert.ToInt32 throw and ends the loop.
						int fsmPriority = Convert.ToInt32(fsm.GetAttribute("FSServerPriority"));
						fsm.SetAttribute("FSName", fileSysName);
						string device = fsm.ParentNode.ParentNode.Attributes.GetNamedItem("Hostname").Value;
						
						//-------------------------------
						// connect file system server 
						//-------------------------------
						Type workerThreadType = 
							typeof(SANCfgCommonInterface.IFileSystemClient);
						string workerThreadPath = string.Format(@"http://{0}:{1}/FSClient",
							device, MainForm.sanConfigPort); 
						SANCfgCommonInterface.IFileSystemClient fsClient = 
							(SANCfgCommonInterface.IFileSystemClient)Activator.GetObject(
							workerThreadType, workerThreadPath);
						// A false result is logged and the loop still goes on to the priority call
						// and the next server.
						if (fsClient.CreateFileSystemClientParametersEx(DeviceTypeEnum.Server, "V", fileSysName)) 
						{
							log.Write("Updated fsname to " + fileSysName + " on " + device, 
                                Logger.EventSeverity.Information);
						}
						else
						{
							log.Write("Failed to update fsname to " + fileSysName + " on " + device, 
                                Logger.EventSeverity.Error);
						}

						Type svrType = typeof(SANServerInterface.ISANServer);
						string svrPath = string.Format("http://{0}:{1}/FileSystemServer",
							device, MainForm.sanConfigPort); 

						SANServerInterface.IFileSystemServer iFsSvr = 
							Activator.GetObject(svrType, svrPath) as SANServerInterface.IFileSystemServer;
                        // Sends back the priority read from the model, e.g. 1 for a secondary,
                        // after the client parameters have been rewritten on that host.
                        iFsSvr.SetFileSystemServerPriority(fsmPriority);
					}
				}
			}
			catch(Exception ex)
			{
				log.Write("EditFsNames " + ex.Message);
			}
		}

		// Starts the MDB viewer applet
		public void LaunchDbServerViewer()
		{
			// Collects the database server names, builds the command line and starts
			// FSMDisplay.exe unless an instance is already running; with no database servers it
			// shows a message and returns.
			ArrayList dbSrvNames = new ArrayList();
			if (GetDbServers(ref dbSrvNames) == false)
			{
				MessageBox.Show("Could not locate database servers in the saved configuration. " + 
					"You must have configured database servers to launch this application.", 
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// A true result with an empty list can still happen when role elements match but no
			// name was added.
			if(0 >= dbSrvNames.Count)
			{
				MessageBox.Show("You must configure your K2 Media Servers as database servers before " + 
					"launching this application.", "Error");
				return;
			}
			// Only the first two servers are passed; any others are dropped. With servers db1 and
			// db2 and credentials set, the arguments are db1 db2 followed by user, password and
			// domain; without credentials only the names go.
			string cmdLineArgs = string.Empty;
			// Initially support two db servers
			if(dbSrvNames.Count > 0)
				cmdLineArgs = dbSrvNames[0].ToString();
			if(dbSrvNames.Count > 1)
				cmdLineArgs = cmdLineArgs + " " + dbSrvNames[1].ToString();
			// Parse the user credentials to pass on to FSMDisplay
			if(null != userCredentials)
				cmdLineArgs = cmdLineArgs + " " + userCredentials.User + 
                    " " + userCredentials.Password + " " + userCredentials.Domain;
           
			// As with Storage Utility, a process that has exited but not yet been cleared by
			// DbViewer_Exited makes this call do nothing.
			if (dbSrvProc == null)
			{
				dbSrvProc = new Process();
				dbSrvProc.EnableRaisingEvents = true;
				dbSrvProc.Exited +=
					new EventHandler(DbViewer_Exited);
				try
				{
					dbSrvProc.StartInfo.FileName = "FSMDisplay.exe";
					dbSrvProc.StartInfo.Arguments = cmdLineArgs;
					dbSrvProc.Start();
				}
				catch(Exception ex)
				{
					log.Write(ex.Message);
					MessageBox.Show("Failed to launch the Server Control Panel application. " + 
						"See the event logs for more information.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					dbSrvProc = null;
				}
			}
			else if (dbSrvProc.HasExited == false)
			{
				MessageBox.Show("An instance of the Server Control Panel is already running.",
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Closes the finished viewer process and clears the field so the next LaunchDbServerViewer
		/// starts a new one.
		/// </summary>
		private void DbViewer_Exited(Object sender, EventArgs e)
		{
            try
            {
                if (dbSrvProc.HasExited)
                {
                    dbSrvProc.Close();
                    dbSrvProc = null;
                }
            }
			catch (System.InvalidOperationException ex)
			{
				log.Write(ex.Message);
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				log.Write(ex.Message);
			}
		}

		// Copies over the xml config file over to the other servers
        // Call this function if the file system had been created or modified
        // This function distributes it to the file system servers and the iSCSI bridges
		private void DistributeModifiedConfiguration(int exitCode)
		{
            // FileSysChanged and the three other codes below run the same steps; any other code
            // does nothing. Servers are updated before bridges, and both read the file system
            // config from svrIf.
            if (exitCode == (int)StorageConfigurationCode.FileSysChanged)
			{
				// Configuration has copied to the file system server(s)
				// Now copy it to the rest of the appropriate places
				if(null == waitDlg)
                    waitDlg = new WaitDlg();
				// The dialog must exist before the two helpers run because both write WaitText on
				// it.
				waitDlg.WaitText = "Updating configuration on file system servers...";
				waitDlg.Show();
				waitDlg.Update();
				DistributeToFSServers();
				DistributeToBridges();

				waitDlg.Close();
				// Cleared after Close so the next caller creates a new dialog instead of reusing a
				// closed one.
				waitDlg = null;
			}
			else if ( (exitCode == (int)StorageConfigurationCode.FileRestripedChanged) ||
                      (exitCode == (int)StorageConfigurationCode.ToeSlotChangeOnly) || 
                      (exitCode == (int)StorageConfigurationCode.StripeGroupChangeOkay) ) 
			{
				if(null == waitDlg)
                    waitDlg = new WaitDlg();
				waitDlg.WaitText = "Updating configuration on file system servers...";
				waitDlg.Show();
				waitDlg.Update();
				DistributeToFSServers();
				DistributeToBridges();

				waitDlg.Close();
				waitDlg = null;
			}
		}

		/// <summary>
		/// Asks each device with a DatabaseServerConfiguration to clear its media database,
		/// reporting progress on waitDlg, which must already exist. A failure on one server is
		/// shown and logged and the loop goes on to the next.
		/// </summary>
		private void ClearMediaDatabase()
		{
			string refreshMediaDbNodePath = string.Format("/SAN/Device" +
				"[DeviceConfiguration/DatabaseServerConfiguration]");

			XmlNodeList dbSvrList = sanCfgXML.SelectNodes(refreshMediaDbNodePath);
			foreach(XmlElement sanDevice in dbSvrList)
			{
				string deviceName = sanDevice.GetAttribute("Hostname");

                // waitDlg is used without a null check, so callers must create it first.
                waitDlg.WaitText = string.Format("Clearing database entries on {0}...", deviceName);

				try
				{
					// Get the target pointer
					Type tcpType = typeof(SANServerInterface.IDbServer);
					string tcpPath = string.Format(@"http://{0}:{1}/DbServer",
						deviceName, MainForm.sanConfigPort);
					SANServerInterface.IDbServer ipc = 
						Activator.GetObject(tcpType, tcpPath) as SANServerInterface.IDbServer;

					// Clear the database on the database server
                    if (ipc.ClearMediaDatabase())
					{
						waitDlg.WaitText = "Cleared media database...";
					}
					else
					{
						MessageBox.Show(string.Format("Failed to clear the media database on the server {0}. " +
							"This must be done manually.", deviceName),
							"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        log.Write("SANDescriptor:ClearMediaDatabase - failed to clear media db");
					}
				}
				catch(Exception ex)
				{
					MessageBox.Show(string.Format("Failed to clear the media database on the server {0}. " +
						"This must be done manually.", deviceName),
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					log.Write(ex.Message);
				}
			}

		}

		// Copies over the new fsm configuration to all fs servers
		private void DistributeToFSServers()
		{
			// Copies the file system config from svrIf to every file system server in the model
			// except fsSvrConnected, which already has the file, showing one message per server
			// that fails.
			string fsSvrNodePath = "";
            if (this.sanType == SANTypeEnum.SummitContent.ToString() ||
                this.sanType == SANTypeEnum.StorNextContent.ToString())
            {
                fsSvrNodePath = string.Format("/SAN/Device" +
                   "[DeviceConfiguration/IsolatedMetadataFileSystemServerConfiguration]");
            }
            else
            {
                fsSvrNodePath = string.Format("/SAN/Device" +
                   "[DeviceConfiguration/FileSystemServerConfiguration]");
            }

			XmlNodeList fsSvrList = sanCfgXML.SelectNodes(fsSvrNodePath);
			foreach(XmlElement fsSvr in fsSvrList)
			{
				// Compared as exact strings; if the model spells the host differently from
				// fsSvrConnected, that server is copied to as well.
				string deviceName = fsSvr.GetAttribute("Hostname");
				// Already configured above
				if(deviceName != fsSvrConnected)
				{
                    waitDlg.WaitText = string.Format("Copying file system config file to {0}...", deviceName);

					// A failed copy does not stop the loop; the remaining servers are still tried.
					if(!CopyToFSServer(deviceName))
					{
						MessageBox.Show(string.Format("Failed to copy file system config file to the server {0}. " +
							"Copy the config file from this server to the SNFS config directory on {1}.", deviceName, deviceName),
							"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
					else
					{
						log.Write(string.Format("Successfully copied file system config file to {0}", deviceName),
                            Logger.EventSeverity.Information);
						waitDlg.WaitText = string.Format("Successfully copied file system config file to {0}", deviceName);
					}
				}
			}
		}

		// Copies over the new fsm configuration to all media bridges
		private void DistributeToBridges()
		{
			// Sends the file system config to every iSCSI bridge and asks each to reconfigure its
			// targets; a failure on one bridge is reported and the loop continues.
			string bridgeNodePath = string.Format("/SAN/Device" +
				"[DeviceConfiguration/iSCSIBridgeConfiguration]");

			XmlNodeList bridgeList = sanCfgXML.SelectNodes(bridgeNodePath);
			foreach(XmlElement bridge in bridgeList)
			{
				string deviceName = bridge.GetAttribute("Hostname");
				waitDlg.WaitText = string.Format("Reconfiguring iSCSI bridge {0}", deviceName);
				// ReconfigureiSCSITargets returns false on every failure path, so the message here
				// covers unreachable bridges too.
				if(!ReconfigureiSCSITargets(deviceName))
				{
					MessageBox.Show(string.Format("Failed to reconfigure iSCSI target drives on server {0}. " +
						"Check network connectivity and try to configure the iSCSI target drives using the " +
						"bridge configuration page for the server. Click the \"Check\" button on the bridge configuration page",
						deviceName),
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else
				{
					waitDlg.WaitText = string.Format
						("Successfully reconfigured iSCSI bridge {0} with the modified configuration", deviceName);
					log.Write(string.Format
						("Successfully reconfigured iSCSI bridge {0} with the modified configuration", deviceName),
                        Logger.EventSeverity.Information);
				}
			}
		}

		/// <summary>
		/// Copy configfile from primary to secondary FSM
		/// </summary>
		/// <param name="deviceName"></param>
		/// <returns></returns>
		private bool CopyToFSServer(string deviceName)
		{	
			// Reads the file system config text from svrIf, the server the utility ran on, and
			// writes it to deviceName. Returns false on a null result, a refused write or any
			// exception, including svrIf not yet set.
			try
			{	
				//-------------------------------
				// connect file system server 
				//-------------------------------
				Type fstype = typeof(SANServerInterface.ISANServer);
				string fspath = string.Format("http://{0}:{1}/FileSystemServer",
					deviceName, MainForm.sanConfigPort); 
				SANServerInterface.IFileSystemServer fssvr = 
					Activator.GetObject(fstype, fspath) as SANServerInterface.IFileSystemServer;

				// A null result means the source server could not find its config file; nothing is
				// sent.
				string filePath = svrIf.GetFSConfigurationFile();
				if(null == filePath)
				{
					MessageBox.Show("Could not locate file system config file in the SNFS install directory.",
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
				}

				// The returned string is handed to the target unchanged.
				if(false == fssvr.SetFSConfigurationFile(filePath))
				{
					MessageBox.Show("Unable to save file system config file to the root directory on " + deviceName,
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
				}
			}
			catch(Exception ex)
			{
				log.Write("CopyToFSServer :" + ex.Message);
				return false;
			}

			return true;
		}

        /// <summary>
        /// Tells the bridge to apply the modified file system configuration to its iscsi configuration
        /// </summary>
        /// <param name="deviceName"></param>
        /// <returns></returns>
		private bool ReconfigureiSCSITargets(string deviceName)
		{
			// Sends the file system config read from svrIf to the bridge, then asks it to
			// reconfigure its iSCSI media drives. Returns true only when both steps succeed.
			SANServerInterface.IBridge ipcBridgeSvrProxy = null;
			Type svrType = typeof(SANServerInterface.IBridge);
			string svrPath = string.Format(@"http://{0}:{1}/Bridge",
				deviceName, MainForm.sanConfigPort);
			ipcBridgeSvrProxy = Activator.GetObject(svrType, svrPath) as SANServerInterface.IBridge;

			try
			{
				// The proxy is built outside the try, but every remote call is inside it, so
				// connection failures surface here and return false.
				string filePath = svrIf.GetFSConfigurationFile();
				if(null == filePath)
				{
					MessageBox.Show("Could not locate file system config file in the SNFS install directory.",
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}

				if(false == ipcBridgeSvrProxy.SetFSConfigurationFile(filePath))
				{
					MessageBox.Show("Unable to save file system config file to the root directory on " + deviceName,
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
				}

                int numReinit = 0;
                int numDriverReinit = 0;
				// The two counts returned by the bridge are not used; only the boolean result
				// decides success.
				if(!ipcBridgeSvrProxy.ConfigureiSCSIMediaDrives(out numReinit, out numDriverReinit))
				{
                    log.Write("ReconfigureiSCSITargets failed : ConfigureiSCSIMediaDrives failed");
					return false;
				}
			}
			catch(Exception ex)
			{
				log.Write("ReconfigureiSCSITargets :" + ex.Message);
				return false;
			}

			return true;
		}

		// Indicates if the storage utility application is running 
		// We track this in our machines because it modifies a configuration file
		// used by the hi res media database service on both media servers
		// and this could cause problems if it's run simultaneously
		public bool IsStorageManagerRunning()
		{
            // True only while a launched Storage Utility process is tracked and has not exited;
            // querying a process that cannot be inspected counts as not running.
            bool retVal = false;
			try
			{
                if (storageUtilProc != null && storageUtilProc.HasExited == false)
				{
                    retVal = true;
				}
			}
			catch (System.InvalidOperationException)
			{
                retVal = false;
			}
			catch (System.ComponentModel.Win32Exception)
			{
                retVal = false;
			}
            return retVal;
		}

		// Recalculates a servers available and bandwidth subscribed
		public void RecalculateSubscribedBandwidth(XmlNode removeNode)
		{
			// Given a Device node being removed, subtracts its iSCSI bandwidth subscription from
			// the bridge HBA on each of its two subnets. Only sanCfgXML in memory is changed.
			string iscsiInitNodePath = "DeviceConfiguration/iSCSIInitiatorConfiguration";
			XmlElement iscsiInitElem = removeNode.SelectSingleNode(iscsiInitNodePath) as XmlElement;
			if(iscsiInitElem != null)
			{
				int nBandwidth = 0;
				string strBandwidth = iscsiInitElem.GetAttribute("BandwidthSubscription");

				try
				{
					// A missing attribute reads as an empty string and fails to parse like any
					// other bad text, so the method logs and returns; a value too large for int
					// throws OverflowException, which is not caught here.
					nBandwidth = int.Parse(strBandwidth);
				}
				catch(FormatException ex)
				{
					log.Write("Invalid BandwidthSubscription detected in XML: " + strBandwidth + " - " +
						ex.Message);
					return;
				}

				// Zero or negative subscriptions leave the bridges unchanged.
				if(nBandwidth <= 0)
					return;

				// Check the subnets to see which bridges are to be unsubscribed
				// There will be only one or none at all on each subnet
				XmlAttribute toe1Subnet = iscsiInitElem.SelectSingleNode("Toe1/@IPAddress") as XmlAttribute;
				XmlAttribute toe2Subnet = iscsiInitElem.SelectSingleNode("Toe2/@IPAddress") as XmlAttribute;
				
				// Better be safe than sorry
				if(null != toe1Subnet)
				{
					// The same amount is subtracted on both subnets; a client with Toe1 and Toe2
					// subscribed at 100 frees 100 on each matching HBA.
					UnsubscribeBandwidth(toe1Subnet.Value, nBandwidth);
				}
				if(null != toe2Subnet)
				{
					UnsubscribeBandwidth(toe2Subnet.Value, nBandwidth);
				}
			}
		}

		// Removes the bandwidth subscription from the xml
		private void UnsubscribeBandwidth(string svrIP, int clientSubscription)
		{
			// Finds the first iSCSIHBA whose IPAddress equals svrIP and lowers its
			// BandwidthSubscribed by clientSubscription, never below zero. When no HBA has that
			// address, the miss is only logged.
			string bridgeNodePath = string.Format("/SAN/Device" +
                "/DeviceConfiguration" +
                "/iSCSIBridgeConfiguration" +
                "/iSCSIHBA[@IPAddress='" + svrIP + "']");

			XmlElement xmlBridge = sanCfgXML.SelectSingleNode(bridgeNodePath) as XmlElement;
			if(xmlBridge != null)
			{
				int subscribed = -1;
				try
				{
					subscribed = int.Parse(xmlBridge.GetAttribute("BandwidthSubscribed"));
				}
				catch(FormatException ex)
				{
					log.Write("Invalid BandwidthSubscription detected in XML: " + xmlBridge.GetAttribute("BandwidthSubscribed") + " - " +
						ex.Message);
					return;
				}

				// For example 300 subscribed minus 120 leaves 180, while 100 minus 150 gives -50
				// and is stored as 0.
				int left = subscribed - clientSubscription;
				if(left >= 0)
					xmlBridge.SetAttribute("BandwidthSubscribed", (left).ToString());
				else
					xmlBridge.SetAttribute("BandwidthSubscribed", (0).ToString());
			}
			else
			{
				log.Write("Unable to find iSCSIBridgeConfiguration/iSCSIHBA node with IPAddress of " + svrIP);
			}
		}

		// Is it unique
		public bool IsDeviceUnique(string hostOrIP)
		{
			// Returns true when no Device in the model has a Hostname equal to hostOrIP; the
			// comparison is exact and case-sensitive, so an IP address only matches a Hostname
			// stored as that IP.
			string xPath = string.Format("/SAN/Device" +
				"[@Hostname='{0}']", hostOrIP);

            XmlNode sanNode = sanCfgXML.SelectSingleNode(xPath);
			if(null == sanNode)
			{
				return true;
			}
			return false;
		}

		// Renames the system in the known systems list
		public bool RenameSAN(string oldName, string newName)
		{
			// Renames the known-systems entry from oldName to newName and saves the model under
			// the new file name, then raises a change trap. The file for the old name is not
			// deleted, and the sanName field is not changed here.
			bool retVal = false;

			try
			{
				// We could try and edit the host in the known system list
				// but it is easier for use to just resave the xml file
				XmlDocument sanList = new XmlDocument();
				sanList.Load(Utils.sanConfigFile);
				XmlNode root = sanList.DocumentElement;
				XmlElement sanNode = root.SelectSingleNode(
					"KnownSystems/System[@Name=" + XPathLiteral(oldName) + "]") as XmlElement;
				if(null != sanNode)
				{
					sanNode.SetAttribute("Name", newName);
				}
				// Saved whether or not an entry with oldName existed.
				sanList.Save(Utils.sanConfigFile);
				// Set as soon as the list is saved, so a later failure writing the new XML file or
				// sending the trap still returns true.
				retVal = true;

				// Save the SAN configuration xml file to disk
				string sanXmlFile = string.Format("{0}\\{1}.xml", 
					Utils.sanConfigFileDir, newName);
				// Same naming rule as SaveSanConfig, but with newName.
				sanCfgXML.Save(sanXmlFile);
                // The trap text uses the sanName field, which holds whatever name the caller left
                // there.
                trapper.ReportChange(uniqueId, "Configuration for " + sanName + " has been modified (SAN renamed)");
			}
			catch (System.Security.SecurityException)
			{
				log.Write("Failed to rename system due to insufficient privileges for file " + Utils.sanConfigFile);
			}
			catch(Exception ex)
			{
				log.Write("Failed to rename system due to error: " + ex.Message);
			}
			
			return retVal;
		}

		/// <summary>
		/// Counts devices of the FCSwitch device type; 0 on error.
		/// </summary>
		public int GetFCSwitchCount()
		{
			int nDevices = 0;
			try
			{
				XmlNodeList fcSwitchesList = null;
				string fcswitchNodePath = string.Format("/SAN/Device" +
					"[@DeviceType='" + DeviceTypeEnum.FCSwitch.ToString() + "']");
 
				fcSwitchesList = sanCfgXML.SelectNodes(fcswitchNodePath);
				if (fcSwitchesList != null)
				{
					nDevices = fcSwitchesList.Count;				
				}
			}
			catch(Exception ex)
			{
				log.Write("GetFCSwitchCount() " + ex.Message);
			}
			return nDevices;
		}

		// **************************
		// Get File System Server Names
		// **************************
		public string GetFsName(int fsmPriority)
		{
			// Returns the FSName attribute of the FileSystemServerConfiguration with the given
			// priority, or an empty string when none matches or the attribute is absent. Only the
			// non-isolated element is searched.
			string serverName = string.Empty;
			try
			{
				string roleNodePath = string.Format("/SAN/Device" +
					"/DeviceConfiguration" +
					"/FileSystemServerConfiguration[@FSServerPriority='" + 
                    fsmPriority.ToString() + "']");
					
				XmlElement fsmElem = sanCfgXML.SelectSingleNode(roleNodePath) as XmlElement;

				if(null != fsmElem)
				{
					serverName = fsmElem.GetAttribute("FSName");
				}
			}
			catch(Exception ex)
			{
				log.Write("GetFsName() " + ex.Message);
			}
			return serverName;
		}

		// **************************
		// Return the K2 FTP server with the fewest FTP clients
		// **************************
		public string LocateFTPServerHost()
		{
            // Picks the FTP server host with the fewest clients according to each FTP role's
            // NumFTPClients attribute. Returns an empty string when no host can be chosen.
            string retVal = "";
            int nFTPclients = 0;
			int nMinFTPClients = 0;
			int nFTPservers = 0;
			
			string roleNodePath = string.Format("/SAN/Device/Roles/Role" +
				"[@RoleType = '" + RoleTypeEnum.FTP.ToString() + "']");

			XmlNodeList roleList = sanCfgXML.SelectNodes(roleNodePath);
			foreach(XmlNode roleNode in roleList) 
			{
				// With exactly one FTP role its host is returned at once, even without a
				// NumFTPClients attribute.
				if (roleList.Count == 1)
				{
					XmlNode device = roleNode.ParentNode.ParentNode;
					if (device != null)
					{
						retVal = device.Attributes.GetNamedItem ("Hostname").Value;
					}
					break;
				}
				else
				{
					// collect number of ftp clients each ftp server has
					if (roleNode.Attributes.GetNamedItem ("NumFTPClients") != null)
					{
                        // Roles without NumFTPClients are skipped entirely; if none has it, the
                        // result stays empty. A value that is not an integer throws, and nothing
                        // here catches it.
                        nFTPclients = int.Parse(roleNode.Attributes.GetNamedItem("NumFTPClients").Value);

						// exit loop, no need to check any other ftp servers since we are looking for a ftp server
						// with 0 clients on it.
						if (nFTPclients == 0)
						{
							XmlNode device = roleNode.ParentNode.ParentNode;
							if (device != null)
							{
								retVal = device.Attributes.GetNamedItem ("Hostname").Value;
                                break;
							}
						}
						else
						{
							// the first ftp server found is taken as the initial candidate
							if (nFTPservers == 0)
							{
								// The first role with a count becomes the starting candidate and
								// sets the running minimum.
								XmlNode device = roleNode.ParentNode.ParentNode;
								if (device != null)
								{
                                    retVal = device.Attributes.GetNamedItem("Hostname").Value;
									nMinFTPClients = nFTPclients;
								}
							}
							else
							{
								// let's establish the ftp server with the lowest number of existing FTP clients
                                if (nFTPclients <= nMinFTPClients)
								{
									// The comparison is less-or-equal, so ties go to the later
									// role: with counts 3, 2, 2 the third host is returned.
									XmlNode device = roleNode.ParentNode.ParentNode;
									if (device != null)
									{
                                        retVal = device.Attributes.GetNamedItem("Hostname").Value;
										nMinFTPClients = nFTPclients;
									}
								}
							}
						}

						//  number of ftp servers with a client count checked so far
						nFTPservers++;
					} // ~ if "NumFTPClients"
				}
			}// ~foreach
			
			return retVal;
		}

		// **************************
		// Return all instances of the K2 FTP server
		// **************************
        public ArrayList LocateFTPServers()
        {
            // Returns the host of every FTP role in document order, skipping empty names. A device
            // with two FTP roles appears twice, and on an error the names found so far are
            // returned.
            ArrayList hostnames = new ArrayList();
            try
            {
                string roleNodePath = string.Format("/SAN/Device/Roles/Role" +
                    "[@RoleType = '" + RoleTypeEnum.FTP.ToString() + "']");

                XmlNodeList roleList = sanCfgXML.SelectNodes(roleNodePath);
                foreach (XmlNode roleNode in roleList)
                {
                    // Role to Roles to Device, as in GetDbServers.
                    XmlNode device = roleNode.ParentNode.ParentNode;
                    if (device != null)
                    {
                        string hostname = device.Attributes.GetNamedItem("Hostname").Value;
                        if (!string.IsNullOrEmpty(hostname))
                        {
                            hostnames.Add(hostname);
                        }
                    }
                }// ~foreach
            }
			catch (Exception ex)
			{
				log.Write("LocateFTPServers() " + ex.Message);
			}

			return hostnames;
		}

		// **************************
		// Returns the number of FTP servers configured in the K2 SAN
		// **************************
		public int GetFTPServerCount()
		{

			// Counts FTP role elements, not distinct devices, so a device with two FTP roles
			// counts twice.
			int nDevices = 0;
			
			try
			{
				string roleNodePath = string.Format("/SAN/Device/Roles/Role" +
					"[@RoleType = '" + RoleTypeEnum.FTP.ToString() + "']");

				XmlNodeList roleList = sanCfgXML.SelectNodes(roleNodePath);
				if (roleList != null)
				{
					nDevices = roleList.Count;
				}
			}
			catch(Exception ex)
			{
				log.Write("GetFTPServerCount() " + ex.Message);
			}
			
			return nDevices;
		}

		// Property for SAN lock
		public SANLock SanLock
		{
			// Disposed by Dispose and by DeleteSANConfiguration, which also clears it.
			get 
			{ 
				return sanLock; 
			}
			set 
			{ 
				sanLock = value;
			}
		}

		// Property for initial user credentials (will be SYSTEM or user accounts)
		public IxmeZo.Mseries.Security.UserCredentials UserCredentials
		{
			// Passed on the command line of Storage Utility and the database viewer;
			// ConfigureStorage needs it non-null, while LaunchDbServerViewer omits it when null.
			get 
			{ 
				return userCredentials; 
			}
			set 
			{ 
				userCredentials = value;
			}
		}

		/// <summary>
		/// Whether the XML config file had been saved on the shared drive
		/// </summary>
		/// <returns></returns>
		public bool IsXMLOnSharedDrive()
		{
			// True when the known-systems entry for sanName has a Server attribute, which
			// SaveConfig writes after a successful remote save; any error, including a missing
			// list file, gives false.
			bool retVal = false;
			try
			{
				XmlDocument sanList = new XmlDocument();
				sanList.Load(Utils.sanConfigFile);
				XmlNode root = sanList.DocumentElement;
				string xPathExprStr = string.Format("KnownSystems/System[@Server and @Name={0}]", XPathLiteral(sanName));
				XmlNode sanNode = root.SelectSingleNode(xPathExprStr);
				if(null != sanNode)
				{
					retVal = true;
				}
			}
			catch(System.Exception) { }
			
			return retVal;
		}

		// Counts the FS Clients and raises the file system's MaxConnections
		// when the count reaches it
		public void VerifyFileSystemClientCount()
		{
			// ONLY TRY TO DO THIS IF SNFS IS INSTALLED
			// because of the local call to GetFSServerName...
			string securepath = GetFSServerName(true);
			// Nothing happens when the model names no primary file system server.
			if (securepath != String.Empty)
			{
				//-------------------------------
				// connect to file system server
				//-------------------------------
				try
				{
                    int nStorageUtilityPort;
					// The storage utility port comes from channel settings and the connection uses
					// a TCP endpoint, unlike the HTTP endpoints used elsewhere here.
					ServerUtil.ChannelSettings.GetStorageUtilityChannelSettings(Utils.GVAProductName, out nStorageUtilityPort);
					Type workerThreadType = typeof(StorageUtility.StorageUtilSrvInterfaces.IFileSystemMgr2);
					string workerThreadPath = string.Format(@"tcp://{0}:{1}/FileSystemMgr",
                        securepath, nStorageUtilityPort);

					StorageUtility.StorageUtilSrvInterfaces.IFileSystemMgr2 fsMgr = Activator.GetObject(
						workerThreadType, workerThreadPath) as StorageUtility.StorageUtilSrvInterfaces.IFileSystemMgr2;
					
					string maxConnectionstr = string.Empty;
					bool success = true;
					// THIS MAY FAIL IF THE SNFS FILE SYSTEM IS NOT CREATED.
					success = fsMgr.GetFileSystemParameter("MaxConnections", out maxConnectionstr);
					if (success == true)
					{
						// A MaxConnections value that is not a number throws here and is only
						// logged by the catch below.
						int maxConnection = Convert.ToInt32(maxConnectionstr);
						string fileClientNodePath = "/SAN/Device/DeviceConfiguration/FileSystemClientConfiguration";
						XmlNodeList fsClientList = sanCfgXML.SelectNodes(fileClientNodePath);
						// Raised by 16 once per call: 32 allowed with 32 clients becomes 48, 31
						// clients changes nothing, and 16 allowed with 40 clients becomes only 32.
						if (fsClientList.Count >= maxConnection)
						{
							maxConnection += 16;
							success = fsMgr.SetFileSystemParameter("MaxConnections", maxConnection.ToString());
							if (success == true)
							{
                                // DistributeToFSServers skips the host in fsSvrConnected, so it is
                                // set to the primary whose file was just changed, and svrIf, from
                                // which CopyToFSServer reads that file, is pointed at it too. This
                                // also repoints both for later calls.
                                fsSvrConnected = securepath;
                                svrIf = Activator.GetObject(typeof(SANServerInterface.ISANServer), string.Format("http://{0}:{1}/FileSystemServer",
                                    securepath, MainForm.sanConfigPort)) as SANServerInterface.IFileSystemServer;
								// DistributeToFSServers writes to waitDlg on each server other
								// than fsSvrConnected, so the dialog is created here when absent.
								if (null == waitDlg)
									waitDlg = new WaitDlg();
								waitDlg.Show();
								waitDlg.Update();
								DistributeToFSServers();
								waitDlg.Close();
								waitDlg = null;
								MessageBox.Show("The file system manager configuration has changed to increase the file system client count. Please reboot your file system server(s)", 
                                    "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                log.Write("Modified fsclient count to " + maxConnection.ToString(), Logger.EventSeverity.Information);
							}
						}	
					}

					// Stays true when the count was below the limit, so that case shows no
					// message; it is false only when the get or the set failed.
					if (success == false)
					{
						MessageBox.Show("Could not retrieve or set the file system client connection count on " + securepath + ". Make sure that the file system config file has the right MaxConnections property", 
                            "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
						log.Write("Failed to verify fsclient count - get or set failed");
					}
				}
				catch(Exception ex)
				{
					log.Write("VerifyFileSystemClientCount() " + ex.Message);
				}
			}
		}

        // Updates node in the XML which keeps track of the number of FTP clients in the 
        // K2 system to allow for even distribution amongst K2 FTP servers.
        public void UpdateFTPClientCount(string server, int updateType)
        {
            // select node with "NumFTPClients" attribute
            string roleNodePath = string.Format("/SAN/Device[@Hostname='" + server +"']" +
                    "/Roles/Role" +
                    "[@RoleType = '" + RoleTypeEnum.FTP.ToString() + "']");

            // Finds the FTP role of the given host; when the role or its NumFTPClients attribute
            // is missing, nothing changes.
            XmlNode roleNode = sanCfgXML.SelectSingleNode(roleNodePath);
            
            if((roleNode != null) && roleNode.Attributes.GetNamedItem ("NumFTPClients") != null)
            {
                // A non-numeric count throws here, and nothing in this method catches it.
                int numFTPClients = int.Parse(roleNode.Attributes.GetNamedItem ("NumFTPClients").Value);
                // set node as needed
                if (updateType == SANDescriptor.INCREMENT_FTP_CLIENT_COUNT)
                {
                    numFTPClients += 1;
                }
                else // SANDescriptor.DECREMENT_FTP_CLIENT_COUNT
                {
                    // There is no lower bound, so decrementing a count of 0 stores -1;
                    // LocateFTPServerHost would then treat that host as having the fewest clients.
                    numFTPClients -= 1;
                }

                // Only sanCfgXML in memory is changed; it reaches disk when the model is next
                // saved.
                roleNode.Attributes.GetNamedItem("NumFTPClients").Value = numFTPClients.ToString();

            }
        }

        /// <summary>
        /// Tries each FTP server in the model until one sets up the restripe tool, then asks the
        /// user to reboot that server. A message is shown when no server succeeds or when there are
        /// no FTP servers.
        /// </summary>
        private void SetupRestripeToolOnFTPServer()
        {
            bool bSuccess = false;

            // setup the restripe tool on the first FTP server that accepts it;
            // that FTP server must then be rebooted to complete the storage expansion
            if (this.GetFTPServerCount() > 0)
            {
                
                string roleNodePath = string.Format("/SAN/Device/Roles/Role" +
                        "[@RoleType = '" + RoleTypeEnum.FTP.ToString() + "']");

                XmlNodeList roleList = sanCfgXML.SelectNodes(roleNodePath);
                // Servers are tried in document order; the first success ends the loop, so at most
                // one server is set up per call.
                foreach (XmlNode roleNode in roleList)
                {
                    XmlNode device = roleNode.ParentNode.ParentNode;
                    if (device != null)
                    {
                        string device_hostname = device.Attributes.GetNamedItem("Hostname").Value;

                        // Connect to the FTP Server
                        Type svrType = typeof(SANServerInterface.IFtpServer);
                        string svrPath = string.Format("http://{0}:{1}/FtpServer",
                            device_hostname, MainForm.sanConfigPort);

                        // The proxy is stored in the field and overwritten for each server tried.
                        this.ftpSvrIf = Activator.GetObject(svrType, svrPath) as SANServerInterface.IFtpServer;

                        // validity check
                        if (this.svrIf != null)
                        {
                            bSuccess = this.ftpSvrIf.SetupRestripeTool(); // now, restripe tool is setup, but we need to  reboot all FTPServers.
                            if (bSuccess == true)
                            {
                                MessageBox.Show("Reboot " + device_hostname + " to complete your storage expansion",
                                    "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                this.log.Write("Setting up restripe tool on " + device_hostname, 
                                    Logger.EventSeverity.Information);
                                // Leaving here keeps bSuccess true, so the failure message below
                                // is skipped.
                                break; // on first success - no need to configure any others
                            }
                        }
                    } // ~node is found
                }// ~foreach roleNode

                // only poped up message if we couldn't find a valid ftp server to configure
                if (!bSuccess)
                {
                    // Shown once after every FTP server has been tried, not once per failed
                    // server.
                    MessageBox.Show("Cannot configure the restripe utility to expand your storage. " +
                        "Make sure at least one of your FTP servers are functional. Check event logs on the FTP server(s)",
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

            }
            else
            {
                // Write out that no configuration change has been made
                MessageBox.Show("Cannot configure the restripe utility to expand your storage since there are no FTP Servers " +
                    "on this K2 System. Configure an FTP server and retry.",
                                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

	}
}
