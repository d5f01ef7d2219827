/*
 * Represents one SAN in the configuration tree and keeps its device nodes in step with the SAN's
 * XML document. Initialize fills a new SANDescriptor, either from the /SAN element or from another
 * descriptor, and then adds a DeviceNode child for each /SAN/Device element. Commands exposes the
 * actions shown for the node, and AddDevice appends both a Device element and a tree node. Devices
 * are configured in sequence. ResetEnableConfigFlag disables each unconfigured device.
 * FindNextDeviceToConfigure then enables the next servers or clients and hooks their completion
 * and removal events. Those events save the XML and run the sequence again.
 */
using System;
using System.Windows.Forms;

using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Collections;

using IxmeZo.Utility.SANConfig.CommonLib;

#pragma warning disable 1591

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class SANNode : SANTreeNodeBase, IDisposable
	{
		/// <summary>
		/// Null until one of the Initialize overloads runs. Both overloads do nothing once it is
		/// set, so a node is filled only once. Most other members use it without a null check, so
		/// Initialize must come first.
		/// </summary>
		public SANDescriptor sanDesc;
		IxmeZo.Utility.SANConfig.CommonLib.Logger log;
		
		string nextDeviceToConfigure = "";
		/// <summary>
		/// Records whether the media clients were last taken offline. It keeps TakeSANOffline and
		/// BringSANOnline from repeating and is copied to sanDesc.OnlineState.
		/// </summary>
		bool   isOnline = true;

		public SANNode()
		{
			ImageIndex = 13;
			SelectedImageIndex = 13;
			log = new IxmeZo.Utility.SANConfig.CommonLib.Logger();
			log.CreateLog("IxmeZo K2 Config");
		}

		public void Dispose()
		{
			if(sanDesc != null)
				sanDesc.Dispose();
		}

		/// <summary>
		/// The returned host shows a single summary page bound to this SAN's descriptor.
		/// </summary>
		public override System.Windows.Forms.Form GetConfigurationPage()
		{	
			WizardPageHost host = new WizardPageHost(false);
			WizardPage[] pages;

			WizardPage[] tmpPages = { new SANSummaryPg() };
			pages = tmpPages;
			
			host.AddControls(pages);
			host.SetSANConfig(sanDesc);
			return host;
		}

		/// <summary>
		/// Requires a /SAN element whose IsRedundant attribute parses as a boolean. Otherwise a
		/// NullReferenceException or a FormatException from Boolean.Parse leaves this method.
		/// </summary>
		public void Initialize(XmlDocument xdoc)
		{
			if(sanDesc == null)
			{
				sanDesc = new SANDescriptor();
				sanDesc.SANConfigXmlDoc = xdoc;
				XmlElement sanElem = (XmlElement)xdoc.SelectSingleNode("/SAN");
				sanDesc.SANName             = sanElem.GetAttribute("Label");
				sanDesc.Redundant           = Boolean.Parse(sanElem.GetAttribute("IsRedundant"));
				sanDesc.SANType             = sanElem.GetAttribute("SANType");
				sanDesc.CustomSANType       = sanElem.GetAttribute("CustomSANType");
				// A SAN without a LiveProduction attribute counts as live production.
				if (sanElem.HasAttribute("LiveProduction"))
				{
					sanDesc.IsLiveProduction = Boolean.Parse(sanElem.GetAttribute("LiveProduction"));
				}
				else
				{
					sanDesc.IsLiveProduction = true;
				}//end if-else
				
				sanDesc.UniqueId            = sanElem.GetAttribute("UniqueId");
				// The multicast bases are read only when both attributes exist. If IPBase parses
				// but PortBase does not, only IPBase is set, and a failing IPBase leaves both
				// untouched.
				if (sanElem.HasAttribute("MulticastIPBase") && sanElem.HasAttribute("MulticastPortBase"))
				{
					string MulticastIPBase = sanElem.GetAttribute("MulticastIPBase");
					string MulticastPortBase = sanElem.GetAttribute("MulticastPortBase");

					try
					{
						sanDesc.IPBase    = UInt32.Parse(MulticastIPBase);
						sanDesc.PortBase  = UInt32.Parse(MulticastPortBase);
					}
					catch(Exception)
					{
					}
				}//end if
				// Tag gives tree code access to the descriptor. Devices are populated last because
				// PopulateDevices reads sanDesc.
				this.Tag = sanDesc;
				PopulateDevices();
			}
		}
		/// <summary>
		/// Copies field by field into a new descriptor instead of keeping the given one. The
		/// XmlDocument is assigned by reference, so both descriptors edit the same document.
		/// </summary>
		public void Initialize(SANDescriptor descriptor)
		{
			if(sanDesc == null)
			{
				sanDesc = new SANDescriptor();
				sanDesc.SANType             = descriptor.SANType;
				sanDesc.SANName             = descriptor.SANName;
				sanDesc.Redundant           = descriptor.Redundant;
				sanDesc.SANConfigXmlDoc     = descriptor.SANConfigXmlDoc;
				sanDesc.UniqueId            = descriptor.UniqueId;
				sanDesc.CustomSANType       = descriptor.CustomSANType;
				sanDesc.IsLiveProduction    = descriptor.IsLiveProduction;
				sanDesc.PortBase            = descriptor.PortBase;
				sanDesc.IPBase              = descriptor.IPBase;
				this.Tag = sanDesc;
				PopulateDevices();
			}
		}
		/// <summary>
		/// A new list is built on each read. The server control panel command appears only when
		/// GetDbServers succeeds and returns at least one server.
		/// </summary>
		public override CommandsList Commands
		{
			get
			{
				CommandsList cmdList = new CommandsList();
				SANTreeNodeCommand removeCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(RemoveSAN),"Remove");
				cmdList.Add(removeCmd);
				removeCmd.ImageIndex = 16;
				removeCmd.ToolBarBtnText = "Remove";

				SANTreeNodeCommand addDevCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(AddDevice),"Add Device");
				cmdList.Add(addDevCmd);
				addDevCmd.ImageIndex = 17;
				addDevCmd.ToolBarBtnText = "Add Device";

				SANTreeNodeCommand storageMgrCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(LaunchStorageMgr), "Storage Utility");
				cmdList.Add(storageMgrCmd);
				storageMgrCmd.ImageIndex = 22;
				storageMgrCmd.ToolBarBtnText = "Storage Utility";

				SANTreeNodeCommand renameCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(RenameSAN),"Rename");
				cmdList.Add(renameCmd);
				renameCmd.ImageIndex = 15;
				renameCmd.ToolBarBtnText = "Rename";

				ArrayList servers = new ArrayList();
				if (sanDesc.GetDbServers(ref servers) && servers.Count > 0)
				{
					SANTreeNodeCommand dbCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate(LaunchDbServerDisplay), "Server Control Panel");
					cmdList.Add(dbCmd);
					dbCmd.ImageIndex = 23;
					dbCmd.ToolBarBtnText = "Server Control Panel";
				}

				SANTreeNodeCommand portAssignmentCmd = new SANTreeNodeCommand(new SANTreeNodeCommand.CommandMethodDelegate( PortAssignments), "iSCSI Assignments");
				cmdList.Add(portAssignmentCmd); 
				portAssignmentCmd.ImageIndex = 27;
				portAssignmentCmd.ToolBarBtnText = "iSCSI Assignments";

				return cmdList;
			}
		}

		public void RemoveSAN()
		{
			if( MessageBox.Show(
				String.Format("Confirm if you would like to remove configuration information for this SAN. " +
				"This does not affect the configuration on the devices on this SAN. Continue ?"),
				"", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == 
				DialogResult.Yes)
			{
				// If the XML is not on the shared drive, a second confirmation is asked, with No
				// as its default. The message warns that the saved system information cannot be
				// recovered.
				if (sanDesc.IsXMLOnSharedDrive())
				{
					RemoveSANNode();
				}
				else
				{
					if (MessageBox.Show(String.Format("It appears that the K2 system configuration file has not been saved to the V: drive on a configured server. " + 
						"If you choose to continue, you will not be able to recover K2 system information saved so far. Continue ?"),
						"", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
					{
						RemoveSANNode();
					}
				}

			}
		}

		/// <summary>
		/// Does nothing unless the node sits in a SANTreeView. The open page is closed before the
		/// stored configuration is deleted and the node removed. Afterwards the top node is
		/// selected, or the menus and toolbar are reset when the tree is empty.
		/// </summary>
		private void RemoveSANNode()
		{
			SANTreeView sanTreeView = this.TreeView as SANTreeView;
			if( sanTreeView != null )
			{
				sanTreeView.CloseActivePage();
				sanDesc.DeleteSANConfiguration();
				Remove();

				//  After removing, select the top node
				//
				if( sanTreeView.Nodes.Count > 0 )
				{
					sanTreeView.SelectedNode = sanTreeView.TopNode;
				}
				else
				{
					sanTreeView.ResetMenuAndToolbar();
				}
			}
		}

		public void RenameSAN()
		{
			RenameSANDlg renameDlg = new RenameSANDlg(this.sanDesc);
			DialogResult result = renameDlg.ShowDialog();
			if( result == DialogResult.OK )
			{
				// Nothing is written when the name is unchanged.
				if( renameDlg.SANName != sanDesc.SANName )
				{
					try
					{
						XmlNode sanNameNode = sanDesc.SANConfigXmlDoc.SelectSingleNode("/SAN");

						if (sanNameNode != null)
						{
							// The in-memory name, the XML Label attribute and the node text change
							// only after sanDesc.RenameSAN reports success. Its failure message
							// blames the registry write.
							if (sanDesc.RenameSAN(sanDesc.SANName, renameDlg.SANName))
							{
								SANTreeView sanTreeView = this.TreeView as SANTreeView;
								if( sanTreeView != null )
									sanTreeView.CloseActivePage();

								sanDesc.SANName = renameDlg.SANName;
								sanNameNode.Attributes.GetNamedItem("Label").Value = renameDlg.SANName;
								this.Text = renameDlg.SANName;
								sanTreeView.SelectedNode = this;
							}
							else
							{
								MessageBox.Show("Could not rename the K2 system because of failure to write to the registry", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
							}
						}
						else
						{
							MessageBox.Show("Could not update the K2 system name.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
					}
					catch( Exception exc )
					{
						log.Write("SANNode:RenameSAN() " + exc.Message);
						MessageBox.Show("Could not update the K2 system name.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
			}
		}

		public void LaunchStorageMgr()
		{
			sanDesc.LaunchStorageManager();
		}

		public void LaunchDbServerDisplay()
		{
			sanDesc.LaunchDbServerViewer();
		}

		public void AddDevice()
		{
			AddDeviceDlg addDeviceDlg = new AddDeviceDlg();
			addDeviceDlg.SANType = sanDesc.SANType;
			DialogResult result = addDeviceDlg.ShowDialog();
			if( result == DialogResult.OK )
			{
				DeviceTypeEnum devType = addDeviceDlg.DeviceType;

				// CanAddDevice shows its own error, so a refused add just returns and nothing is
				// created.
				if (!CanAddDevice(devType))
					return;

				XmlElement sanNode = (XmlElement)sanDesc.SANConfigXmlDoc.SelectSingleNode("/SAN");
				XmlElement deviceNode = sanDesc.SANConfigXmlDoc.CreateElement("Device");
				XmlAttribute devTypeAttr = sanDesc.SANConfigXmlDoc.CreateAttribute("DeviceType");
				XmlAttribute hostnameAttr = sanDesc.SANConfigXmlDoc.CreateAttribute("Hostname");
				// The placeholder hostname is a bracketed label plus the current count of that
				// type plus one. For example, with two servers already present, the new one
				// becomes [K2 Server3]. The count is taken before the new element is appended.
				if( devType == DeviceTypeEnum.K2Server )
				{
					devTypeAttr.Value = DeviceTypeEnum.K2Server.ToString();	
					hostnameAttr.Value = String.Format("[K2 Server{0}]", (sanDesc.GetServerCount() + 1));
				}
				else if( devType == DeviceTypeEnum.EthernetSwitch )
				{
					devTypeAttr.Value = DeviceTypeEnum.EthernetSwitch.ToString();	
					hostnameAttr.Value = String.Format("[EthernetSwitch{0}]", (sanDesc.GetEthernetSwitchCount() + 1));
				}
				else if( devType == DeviceTypeEnum.iSCSIClient )
				{
					devTypeAttr.Value = DeviceTypeEnum.iSCSIClient.ToString();	
					hostnameAttr.Value = String.Format("[GenericClient{0}]", (sanDesc.GetiSCSIClientCount() + 1));
				}
				else if( devType == DeviceTypeEnum.MXiSCSIClient )
				{
					devTypeAttr.Value = DeviceTypeEnum.MXiSCSIClient.ToString();	
					hostnameAttr.Value = String.Format("[K2 Media Client{0}]", (sanDesc.GetMXiSCSIClientCount() + 1));
				}
				else if( devType == DeviceTypeEnum.FibreChannelSwitch )
				{
					devTypeAttr.Value = DeviceTypeEnum.FibreChannelSwitch.ToString();	
					hostnameAttr.Value = String.Format("[FibreChannelSwitch{0}]", (sanDesc.GetFCSwitchCount() + 1));
				}
				else if( devType == DeviceTypeEnum.K2Appliance )
				{
					devTypeAttr.Value = DeviceTypeEnum.K2Appliance.ToString();	
					hostnameAttr.Value = String.Format("[K2Appliance{0}]", (sanDesc.GetK2ApplianceCount() + 1));
				}
				else if( devType == DeviceTypeEnum.SummitClient )
				{
					devTypeAttr.Value = DeviceTypeEnum.SummitClient.ToString();	
					hostnameAttr.Value = String.Format("[K2 Summit{0}]", (sanDesc.GetSummitSCSIClientCount() + 1));
				}
				else if( devType == DeviceTypeEnum.MacClient )
				{
					devTypeAttr.Value = DeviceTypeEnum.MacClient.ToString();	
					hostnameAttr.Value = String.Format("[MacClient{0}]", (sanDesc.GetMacClientCount() + 1));
				}
				else if( devType == DeviceTypeEnum.StratusServer )
				{
					devTypeAttr.Value = DeviceTypeEnum.StratusServer.ToString();	
					hostnameAttr.Value = String.Format("[STRATUS Server{0}]", (sanDesc.GetStratusServerCount() + 1));
				}

				else if( devType == DeviceTypeEnum.StratusIOAppliance )
				{
					devTypeAttr.Value = DeviceTypeEnum.StratusIOAppliance.ToString();	
					hostnameAttr.Value = String.Format("[STRATUS IO Appliance{0}]", (sanDesc.GetStratusIOApplianceCount() + 1));
				}

				deviceNode.Attributes.SetNamedItem(devTypeAttr);
				deviceNode.Attributes.SetNamedItem(hostnameAttr);
				sanNode.AppendChild(deviceNode);

				// The Device element is already in the document when the tree node is created and
				// initialized from that document. The sequence is then reset and recomputed, so
				// the new device is enabled only when its turn comes.
				AddDeviceNode(devTypeAttr.Value, hostnameAttr.Value);
				ResetEnableConfigFlag();
				FindNextDeviceToConfigure();
			}
		
		}


		public void PortAssignments ()
		{
			// Both paths come from the current directory. The writer below opens the relative name
			// PortAssignments.html, which resolves to the same file.
			string xslFileName = Environment.CurrentDirectory + "\\PortAssignments.xsl";
			string htmlFileName = Environment.CurrentDirectory + "\\PortAssignments.html";

			if (!File.Exists(xslFileName))
			{
				MessageBox.Show ("Cannot locate file " + xslFileName + " to generate the iSCSI port assignments report",
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}//end if

			XmlTextWriter xlsTest = null;
			try
			{
				XmlElement doc = sanDesc.SANConfigXmlDoc.DocumentElement;
				System.Xml.XPath.XPathNavigator xnav = doc.CreateNavigator();

				XslTransform xslt = new XslTransform();
				xslt.Load(xslFileName);

				xlsTest = new XmlTextWriter("PortAssignments.html", null);
				// Transforms the whole SAN document into HTML and opens the result in a browser
				// process. Any failure, including a bad stylesheet, shows a message and logs the
				// exception text.
				xslt.Transform(xnav, null, xlsTest, null);

				System.Diagnostics.Process ExProcess = new System.Diagnostics.Process();
				ExProcess.StartInfo.FileName = "IExplore.exe";
				ExProcess.StartInfo.Arguments = "\"" + htmlFileName + "\"";
				ExProcess.Start();
			}
			catch (Exception e)
			{
				MessageBox.Show ("Cannot display " + htmlFileName + " to generate the iSCSI port assignments report",
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				log.Write (e.Message);
			}
			finally
			{
				// The writer is closed in finally, so the file handle is released after a failed
				// transform as well.
				if (xlsTest != null)
				{
					xlsTest.Close();
				}//end if
			}//end try-catch-finally
		}//end method

		private void AddDeviceNode(string devType, string nameOfDevice)
		{
			DeviceNode node = new DeviceNode(devType, nameOfDevice);
			Nodes.Add(node);
			node.Initialize(sanDesc.SANConfigXmlDoc);
			// Removal is reported to DeviceRemoved for each device, whether or not configuration
			// is enabled for it.
			node.onRemoved += new DeviceNode.OnDeviceRemoved(DeviceRemoved);
		}

		private void PopulateDevices()
		{
			this.Text = sanDesc.SANName;
			// Devices are added in document order, which is also the order the configuration
			// sequence walks through them.
			XmlNodeList nodes = sanDesc.SANConfigXmlDoc.SelectNodes("/SAN/Device");
			foreach (XmlElement devElem in nodes)
			{
				string devType = devElem.GetAttribute("DeviceType");
				string nameOfDevice = devElem.GetAttribute("Hostname");
				AddDeviceNode(devType, nameOfDevice);
			}
			ResetEnableConfigFlag();
			FindNextDeviceToConfigure();
		}

		/// <summary>
		/// Runs when an enabled device finishes configuring. The XML is saved with sendTrap true
		/// first. The file system client count is then checked unless the device just finished is
		/// the one GetFSServerName(true) names, and the next device is chosen.
		/// </summary>
		public void CompletedDeviceConfig()
		{
			this.SaveConfiguration(true);
			
			if (nextDeviceToConfigure != sanDesc.GetFSServerName(true))
				sanDesc.VerifyFileSystemClientCount();
				
			FindNextDeviceToConfigure();
		}

		public void DeviceRemoved()
		{
			// Device changed, save and reset device nodes.
			this.SaveConfiguration(true);
			// Removing a device can change which device is next, so all unconfigured devices are
			// disabled before the sequence is recomputed.
			ResetEnableConfigFlag();
			FindNextDeviceToConfigure();
		}

		/// <summary>
		/// Disabling every unconfigured device here leaves FindNextDeviceToConfigure to enable only
		/// those whose turn it is. Configured devices keep their state.
		/// </summary>
		public void ResetEnableConfigFlag()
		{
			// This method is to manage configuring device in sequence.
			nextDeviceToConfigure  = String.Empty;
			// Disable configuration for all the device nodes which are not configured.
			foreach( DeviceNode node in Nodes )
			{
				if( !node.IsConfigured() )
				{
					node.DisableConfiguration();
				}
			}
		}

		/// <summary>
		/// Example: with Server1 configured, Server2 unconfigured and Client1 unconfigured, only
		/// Server2 is enabled and selected. Once both servers are configured, each unconfigured
		/// non-server is enabled and the first one is selected. With no servers at all, servConfig
		/// stays false and no client is enabled, so the SAN node is selected.
		/// </summary>
		private void FindNextDeviceToConfigure()
		{
			// This method is to manage configuring device in sequence.
			bool servFound = false;
			bool servConfig = false;

			foreach( DeviceNode node in Nodes )
			{
				if ( node.IsServer() )
				{
					if (!node.IsConfigured())
					{
						node.EnableConfiguration();
						nextDeviceToConfigure = node.Text;
						node.onComplete += new DeviceNode.OnConfigComplete(CompletedDeviceConfig);
						node.onRemoved += new DeviceNode.OnDeviceRemoved(DeviceRemoved);
						this.TreeView.SelectedNode = node;
						servFound = true;
						// Only the first unconfigured server is enabled, so servers are configured
						// one at a time in tree order.
						break;
					}
					else
					{
						servConfig = true;
					}
				}
			}
			bool foundDevice = false;
			// all servers configured, enable all non-servers
			if (!servFound && servConfig)
			{
				foreach (DeviceNode node in Nodes)
				{
					if (!node.IsServer() && !node.IsConfigured())
					{
						if (!foundDevice)
						{
							foundDevice = true;
							nextDeviceToConfigure = node.Text;
							node.EnableConfiguration();
							node.onComplete += new DeviceNode.OnConfigComplete(CompletedDeviceConfig);
							node.onRemoved += new DeviceNode.OnDeviceRemoved(DeviceRemoved);
							this.TreeView.SelectedNode = node;
						}
						else
						{
							node.EnableConfiguration();
							node.onComplete += new DeviceNode.OnConfigComplete(CompletedDeviceConfig);
							node.onRemoved += new DeviceNode.OnDeviceRemoved(DeviceRemoved);
						}
					}
				}
			}
			// no devices to configure, bring up SAN Node
			if (!servFound && !foundDevice)
			{
				this.TreeView.SelectedNode = this;
			}
		}

		public void SaveConfiguration(bool sendTrap)
		{
			sanDesc.SaveSanConfig(sendTrap);
		}

		/// <summary>
		/// Asks once, then takes each configured media client offline in tree order and stops at
		/// the first failure. isOnline changes only if every call succeeded, and the descriptor
		/// gets the resulting state either way.
		/// </summary>
		public void TakeSANOffline()
		{
			if (!isOnline)
				return;
			
			bool SuccessfulOffline = true;

			DialogResult Res = MessageBox.Show (
				"This will take all of the configured K2 Media clients offline.  Do you wish to continue with taking this K2 System offline?",
				"",
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question);
			if (Res == DialogResult.Yes)
			{
				foreach(DeviceNode node in Nodes)
				{
					if( DeviceTypeEnum.MXiSCSIClient.ToString() == node.DeviceType)
					{
						if (node.IsConfigured())
						{
							SuccessfulOffline = node.TakeMxDeviceOffline();
							if (! SuccessfulOffline)
								//  Don't keep trying if something goes wrong
								break;
						}
					}
				}

				if (SuccessfulOffline)
					isOnline = false;
			
				sanDesc.OnlineState = isOnline;
				// Selecting the parent and then this node makes the tree register a selection
				// change, so this node's view is shown again with the new state.
				TreeView.SelectedNode = Parent;
				TreeView.SelectedNode = this;
			}

		}

		/// <summary>
		/// There is no confirmation here. A failing client stops the loop and leaves isOnline
		/// false, so the call can be repeated.
		/// </summary>
		public void BringSANOnline()
		{
			if (isOnline)
				return;
			
			bool SuccessfulOnline = true;

			foreach(DeviceNode node in Nodes)
			{
				if( DeviceTypeEnum.MXiSCSIClient.ToString() == node.DeviceType)
				{
					if (node.IsConfigured())
					{
						SuccessfulOnline = node.BringMxDeviceOnline();
						if (!SuccessfulOnline)
							//  Don't keep trying if something goes wrong
							break;
					}
				}
			}

			isOnline = SuccessfulOnline;
					
			sanDesc.OnlineState = isOnline;
			TreeView.SelectedNode = Parent;
			TreeView.SelectedNode = this;
		}

		/// <summary>
		/// Only server additions are limited. Level2 and Level2AppServer allow one server, or two
		/// when redundant. Level3 allows two, or four when redundant. Other SAN types and device
		/// types always pass, and each refusal shows its own message.
		/// </summary>
		private bool CanAddDevice( DeviceTypeEnum deviceTypeToAdd )
		{
			bool canAdd = true;

			if (deviceTypeToAdd == DeviceTypeEnum.K2Server)
			{
				if ((sanDesc.SANType == SANTypeEnum.Level2.ToString() || sanDesc.SANType == SANTypeEnum.Level2AppServer.ToString()))
				{
					if (!this.sanDesc.Redundant)
					{
						//  Only one KSM allowed
						if ( this.sanDesc.GetServerCount()== 1 )
						{
							System.Windows.Forms.MessageBox.Show("This K2 system already has a K2 Server. You cannot add another K2 Server", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
							canAdd = false;
						}
						//end if
					}
					else
					{
						//  MAX 2 servers
						if (this.sanDesc.GetServerCount() == 2 )
						{
							System.Windows.Forms.MessageBox.Show("This K2 system already has 2 redundant K2 Servers. You cannot add another K2 Server", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
							canAdd = false;		
						}
						//end if
					}
					//end if-else
				}
				//end if
			}
			//end if
			if (deviceTypeToAdd == DeviceTypeEnum.K2Server &&
				sanDesc.SANType == SANTypeEnum.Level3.ToString())
			{
				if (!this.sanDesc.Redundant)
				{
					//  MAX 2 servers
					if (this.sanDesc.GetServerCount() == 2 )
					{
						System.Windows.Forms.MessageBox.Show("This Level 3 K2 system already has 2 K2 Server. You cannot add another K2 Server", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
						canAdd = false;
					}
					//end if
				}
				else
				{
					//  MAX 4 servers
					if (this.sanDesc.GetServerCount() == 4 )
					{
						System.Windows.Forms.MessageBox.Show("This K2 system already has 4 K2 Servers. You cannot add another K2 Server", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
						canAdd = false;
					}
					//end if
				}
				//end if-else
			}
			//end if

			return canAdd;

		}

	}//end class

}//end namespace
