using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANConfigApp;
using System.Xml;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Wizard page that configures the database servers used by a K2 client.
	/// </summary>
	public class DbClientPg : WizardPage
	{	
		// --- Private members ---
		private SANDescriptor sanDesc;
		/// <summary>
		/// Set on every activation from the wizard's device. OnSetActive returns false when that
		/// device is not a K2Appliance.
		/// </summary>
		private K2Appliance device;
		private string firstDbServer = "";
		private string secondDbServer = "";
		/// <summary>
		/// Stops CreateClientConfigurationNode from appending a second DatabaseClientConfiguration
		/// node when Next is pressed again on the same page instance.
		/// </summary>
		private bool xmlNodeCreated = false;
		private string svrIfName;
		/// <summary>
		/// Every action on this page reuses one report, so each action clears it first. AllSuccess
		/// then reflects only the current run.
		/// </summary>
		private ValidationReportFrm report = new ValidationReportFrm();

		// --- GUI Components ---
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.TextBox dbServer2;
		private System.Windows.Forms.TextBox dbServer1;
		private System.Windows.Forms.Label dbsvr2Label;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Constructor
		/// 1. Sets up GUI
		/// </summary>
		public DbClientPg()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support.
		/// </summary>
		#region Page initialization
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DbClientPg));
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.label5 = new System.Windows.Forms.Label();
			this.dbServer2 = new System.Windows.Forms.TextBox();
			this.dbsvr2Label = new System.Windows.Forms.Label();
			this.dbServer1 = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.groupBox2.Controls.Add(this.pictureBox2);
			this.groupBox2.Controls.Add(this.label5);
			this.groupBox2.Controls.Add(this.dbServer2);
			this.groupBox2.Controls.Add(this.dbsvr2Label);
			this.groupBox2.Controls.Add(this.dbServer1);
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Location = new System.Drawing.Point(8, 72);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(540, 136);
			this.groupBox2.TabIndex = 3;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Database client configuration";
			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.Location = new System.Drawing.Point(40, 64);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(32, 32);
			this.pictureBox2.TabIndex = 5;
			this.pictureBox2.TabStop = false;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(32, 32);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(448, 24);
			this.label5.TabIndex = 4;
			this.label5.Text = "This client will connect to the media database server(s) listed here. ";
			// 
			// dbServer2
			// 
			this.dbServer2.Enabled = false;
			this.dbServer2.Location = new System.Drawing.Point(216, 96);
			this.dbServer2.Name = "dbServer2";
			this.dbServer2.Size = new System.Drawing.Size(120, 20);
			this.dbServer2.TabIndex = 1;
			this.dbServer2.Text = "";
			this.dbServer2.Leave += new System.EventHandler(this.dbServer2_Leave);
			// 
			// dbsvr2Label
			// 
			this.dbsvr2Label.Location = new System.Drawing.Point(88, 96);
			this.dbsvr2Label.Name = "dbsvr2Label";
			this.dbsvr2Label.Size = new System.Drawing.Size(120, 23);
			this.dbsvr2Label.TabIndex = 3;
			this.dbsvr2Label.Text = "Database server #2";
			// 
			// dbServer1
			// 
			this.dbServer1.Enabled = false;
			this.dbServer1.Location = new System.Drawing.Point(216, 64);
			this.dbServer1.Name = "dbServer1";
			this.dbServer1.Size = new System.Drawing.Size(120, 20);
			this.dbServer1.TabIndex = 0;
			this.dbServer1.Text = "";
			this.dbServer1.Leave += new System.EventHandler(this.dbServer1_Leave);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(88, 64);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(120, 23);
			this.label3.TabIndex = 3;
			this.label3.Text = "Database server #1";
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.button1.Location = new System.Drawing.Point(471, 224);
			this.button1.Name = "button1";
			this.button1.TabIndex = 2;
			this.button1.Text = "Check";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// DbClientPg
			// 
			this.Controls.Add(this.button1);
			this.Controls.Add(this.groupBox2);
			this.Name = "DbClientPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Sets both wizard buttons visible and
		/// gets redundancy/IP information from the control wizard storage classes.
		/// </summary>
		/// <returns>true when complete.</returns>
		#region Wizard navigation handlers
		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
			{
				return false;
			}

			// Reread on each activation so the page follows changes made on other pages.
			sanDesc = Wizard.GetSANConfig();
			device = Wizard.GetDeviceConfig() as K2Appliance;
			if (device == null)
				return false;
			svrIfName = device.Hostname;

			if (Wizard.IsNavigableWizard)
			{
				Wizard.SetWizardButtons (WizardButton.Back | WizardButton.Next);
				Wizard.Text = "Database Client Configuration - " + device.Hostname;
			}

			// The text boxes start disabled in the designer and become editable only when the page
			// runs outside the navigable wizard.
			if (!Wizard.IsNavigableWizard)
			{
				dbServer1.Enabled = true;
				dbServer2.Enabled = true;
			}
            
			ArrayList list = new ArrayList();
			// With no servers configured the page is disabled but still returns true, so it is
			// shown with the message and only Back stays active.
			if (!sanDesc.GetDbServers (ref list))
			{
				receiveFocusMessage = "No database servers have been configured.";
				DisablePage();
				return true;
			}

			// The first configured server is the primary. A redundant SAN takes the second from
			// index 1.
			firstDbServer = (string) list[0];
			if (sanDesc.Redundant)
			{
				// A redundant SAN needs at least two entries. A list of one disables the page.
				if (2 > list.Count)
				{
					receiveFocusMessage = "Two databases must be configured for this redundant SAN. Please check the database server configuration.";
					DisablePage();
					return true;
				}
				secondDbServer = (string) list[1];
			}
			else
			{
				// Without redundancy, secondDbServer keeps its value, normally "", and the second
				// field is hidden.
				dbsvr2Label.Visible = false;
				dbServer2.Visible = false;
			}

			// The navigable wizard shows the SAN configuration values. Outside it, the values are
			// read back from the client itself.
			if (Wizard.IsNavigableWizard)
			{
				dbServer1.Text = firstDbServer;
				dbServer2.Text = secondDbServer;
			}
			else // non-navigable mode: get the values in the K2System node (updated by other wizards)
			{
				string clientDbServer1 = "";
				string clientDbServer2 = "";
				if (GetClientDbServerConfiguration (ref clientDbServer1, ref clientDbServer2))
				{
					this.dbServer1.Text = clientDbServer1;
					if (this.sanDesc.Redundant)
						this.dbServer2.Text = clientDbServer2;
				}
				else
				{
					// If the client cannot be read, the SAN configuration values are shown instead
					// so the fields are not left empty.
					receiveFocusMessage = "An error occurred while connected to '"+svrIfName+"'. Check the network and the K2 Config service on the remote machine.";
					DisablePage();
					if (!Wizard.IsNavigableWizard)
					{
						this.dbServer1.Text = this.firstDbServer;
						if (this.sanDesc.Redundant)
							this.dbServer2.Text = this.secondDbServer;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Disables the page controls and leaves only the Back button active.
		/// </summary>
		private void DisablePage()
		{
			button1.Enabled = false;
			dbServer1.Enabled = false;
			dbServer2.Enabled = false;
			// In the navigable wizard only Back remains, so the user cannot move on from a
			// disabled page.
			if (Wizard.IsNavigableWizard)
			{
				Wizard.SetWizardButtons (WizardButton.Back);
			}
		}

		/// <summary>
		/// The wizard passes the user along to the next page by clicking on the
		/// Next button.  In this case, we simply want to save the database server values
		/// into the XmlDocument representing the object graph of the SAN. This object graph
		/// will be serialized out to XML in the the final configuration file.
		/// </summary>
		/// <returns>null to cancel navigation or "" to allow the wizard to move on</returns>
		protected internal override string OnWizardNext()
		{
			// The client is written before the XML node is created. The node is created only if
			// every report line succeeded; otherwise the report is shown and null keeps the wizard
			// here.
			report.ClearAll();
			AddDatabaseHosts();
			if (this.report.AllSuccess)
			{
				CreateClientConfigurationNode();
				return ""; // advance to the next wizard page
			}
			else
			{
				report.ShowDialog();
				return null; // remain in this wizard page
			}
		}

		/// <summary>
		/// Allows the wizard to move back to the previous page.
		/// </summary>
		/// <returns>an empty string to allow the Wizard to move to the previuos page</returns>
		protected internal override string OnWizardBack()
		{
			return ""; // true to allow wizard to move to previous page
		}
		#endregion
		
		/// <summary>
		/// Applies the given database servers to the client, replacing the
		/// existing entries where they differ.
		/// </summary>
		/// <returns>true if the configuration is OK</returns>
		private bool ApplyConfiguration (string svr1, string svr2)
		{
			// get the existing configuration
			string existingDbServer1 = "";
			string existingDbServer2 = "";
			// Reads the current entries first. On failure the report holds both this line and the
			// one added by GetClientDbServerConfiguration.
			if (!GetClientDbServerConfiguration(ref existingDbServer1, ref existingDbServer2))
			{
				report.AddLine (false,
					String.Format ("An error occurred while retrieving database client configuration from {0}. Check for network connectivity and that the K2 Configuration service running on the remote machine.",	 
					this.svrIfName));
				return false;
			}

			try
			{
				// Names match case-insensitively. added becomes true when svr1 already is the
				// primary or has just replaced it. It stays false when svr1 already sits in the
				// second slot.
				bool added = false;

				// does svr1 exist as the primary or the secondary? if so, don't add it
				if (String.Compare (svr1, existingDbServer1, true) == 0)
								added = true;
				else if (String.Compare (svr1, existingDbServer2, true) != 0)
				{
					// doesn't exist - delete the old one and add this one
					if (existingDbServer1 != null)
						device.DbclientConfiguration.DeleteDatabaseServer (existingDbServer1);
				
					// A failure here returns at once, so svr2 is not applied.
					if (!device.DbclientConfiguration.AddDatabaseServer (svr1))
					{
						report.AddLine (false, 
						                "Unable to add " + svr1 + 
						                " to the client registry. See the event log on the client for more information.");
					
						return false;
					}
					else
					{
						report.AddLine (true,
							String.Format ("Added {0} as a database server for this client. Client applications will now be able to connect to the database server.",
							svr1));
						trapper.ReportChange (
							String.Format ("Added {0} as a database server for {1}",
							               svr1, device.Hostname));
					}
					added = true;
				}

				// An empty svr2, as on a non-redundant SAN, leaves the second entry untouched.
				if (svr2.Length > 0)
				{
					// does svr2 exist as the primary or the secondary? if so, don't add it
					if ((String.Compare (svr2, existingDbServer1, true) != 0 || (added && String.Compare (svr1, existingDbServer1, true) != 0))
						&& String.Compare (svr2, existingDbServer2, true) != 0)
					{
						// doesn't exist - delete the redundant and add this one
						if (added) // don't delete primary data if its been added already (this is not the IP of the client)
						{
							// svr1 now holds the primary slot, so the old second entry is the one
							// replaced.
							if (existingDbServer2 != null)
								device.DbclientConfiguration.DeleteDatabaseServer (existingDbServer2);
							// A failure adding svr2 adds a false report line but the method still
							// returns true; callers read report.AllSuccess.
							if (!device.DbclientConfiguration.AddDatabaseServer (svr2))
							{
								report.AddLine (false,
									"Unable to add " + svr2 +
									" to the client registry. See the event log on the client for more information.");
							}
							else
							{
								report.AddLine (true,	
									String.Format ("Added {0} as a database server for this client. Client applications will now be able to connect to the database server.",
									svr2));	
								trapper.ReportChange (
									String.Format ("Added {0} as a database server for {1}",
									               svr2, device.Hostname));
							}
						}
						else
						{
							// svr1 already occupies the second slot, so svr2 replaces the old
							// primary. Example: existing A and B with svr1 = "B" and svr2 = "C"
							// end as B and C.
							if (existingDbServer1 != null)
								device.DbclientConfiguration.DeleteDatabaseServer (existingDbServer1);
							if (!device.DbclientConfiguration.AddDatabaseServer (svr2))
							{
								report.AddLine (false,	
								                "Unable to add " + svr2 + 
								                " to the client. See the event log on the client for more information.");
							}
							else
							{
								report.AddLine (true,	
									String.Format ("Added {0} as a database server for this client. Client applications will now be able to connect to the database server.",
									svr2)
									);	
								trapper.ReportChange (
									String.Format ("Added {0} as a database server for {1}",
									               svr2, device.Hostname));
							}
						}
					}
					else
					{
						report.AddLine (true,
							String.Format ("The backup server '{0}' is already in place.",	svr2));
					}
				}
			}
			catch (Exception exc)
			{
				// Any exception from the device calls is reported as a connection error and
				// written to the log.
				report.AddLine (false, 
					String.Format("A connection error occurred while connecting to '{0}' . Check network connectivity to the client.",
					this.svrIfName));
				log.Write("ApplyConfiguration: " + exc.Message );
				return false;
			}

			return true; // add succeeded
		}

		/// <summary>
		/// Adds the database client configuration node to the SAN configuration document.
		/// </summary>
		#region Add database server XML node
		private void CreateClientConfigurationNode ()
		{
			if (!xmlNodeCreated)
			{
				// Records the SAN configuration values, not the text box contents. DbServer2 is ""
				// on a non-redundant SAN.
				string xpath
					= "/SAN/Device[@Hostname='" + this.device.Hostname + "']/DeviceConfiguration";
				XmlElement deviceNode = (XmlElement)this.sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
				XmlElement dbClntCfgNode
					= this.sanDesc.SANConfigXmlDoc.CreateElement ("DatabaseClientConfiguration");
				dbClntCfgNode.SetAttribute ("DbServer1", this.firstDbServer);
				dbClntCfgNode.SetAttribute ("DbServer2", this.secondDbServer);
				deviceNode.AppendChild (dbClntCfgNode);
				this.xmlNodeCreated = true;
			}
		}
		#endregion

		/// <summary>
		/// check to see if the DB client registry is correct
		/// </summary>
		#region Validation methods
		private void button1_Click(object sender, System.EventArgs e)
		{
			report.ClearAll();
			// The navigable wizard writes both SAN servers in one call. Otherwise the entries are
			// applied one by one and then checked against the SAN. The report is shown either way.
			if (Wizard.IsNavigableWizard)
				AddDatabaseHosts();
			else
			{
				ApplyConfiguration (firstDbServer, secondDbServer);
				ValidateDbClientConfiguration ();
			}
			report.ShowDialog();
		}

		/// <summary>
		/// Reads the database servers configured on the client.
		/// </summary>
		/// <param name="svr1">primary database server</param>
		/// <param name="svr2">secondary database server (if redundant)</param>
		/// <returns>true if the values could be read from the destination machine</returns>
		private bool GetClientDbServerConfiguration (ref string svr1, ref string svr2)
		{
			try
			{
				// Exceptions from the remote read become a false return with a report line and a
				// log entry.
				this.device.DbclientConfiguration.GetDatabaseServers (ref svr1, ref svr2);
			}
			catch (Exception e)
			{
				report.AddLine (false, 
					String.Format("A connection error occurred while connecting to '{0}' . Check network connectivity to the client.",
					this.svrIfName));
				log.Write("GetClientDbServerConfiguration: " + e.Message );
				return false;
			}

			return true;
		}

		/// <summary>
		/// A bit odd:
		///	This is written as if you can change the definition of the db 
		/// servers on this wizard page - but the real purpose is just to allow you to change the 
		/// InterfaceFromClient field on the current client without redoing the entire client wizard.
		/// </summary>

		private void dbServer1_Leave(object sender, System.EventArgs e)
		{
			// Only an unchanged name, ignoring case, is applied. A different name only shows the
			// warning and nothing is written to the client.
			if (String.Compare(this.firstDbServer, this.dbServer1.Text, true) != 0)
			{
				MessageBox.Show	("The database server for this K2 system is " 
					+ this.firstDbServer + 
					". If you are attempting to change the database server that this client will communicate with, rename the database server first and then modify this value to reflect the new name",
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return;
			}

			report.ClearAll();
			// Both text boxes are passed, so leaving either field reapplies both entries. The
			// report appears only on failure.
			ApplyConfiguration(this.dbServer1.Text, this.dbServer2.Text);
			if (!report.AllSuccess)
				report.ShowDialog();
		}

		/// <summary>
		/// A bit odd:
		///	This is written as if you can change the definition of the db 
		/// servers on this wizard page - but the real purpose is just to allow you to change the 
		/// InterfaceFromClient field on the current client without redoing the entire client wizard.
		/// </summary>
		private void dbServer2_Leave(object sender, System.EventArgs e)
		{
			if (String.Compare(this.secondDbServer, this.dbServer2.Text, true) != 0)
			{
					MessageBox.Show	("The database server for this K2 system is " 
					+ this.secondDbServer + 
						". If you are attempting to change the database server that this client will communicate with, rename the database server first and then modify this value to reflect the new name",
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
				return;
			}

			// Same rule as dbServer1_Leave, checked against the second SAN server.
			report.ClearAll();
			ApplyConfiguration (this.dbServer1.Text, this.dbServer2.Text);
			if (!report.AllSuccess)
				report.ShowDialog();
		}

		/// <summary>
		/// Whether we must verify that the database server values OK - if this is a
		///		redundant system and the config is not consistent, then there is
		///		an Error.
		/// </summary>
		private void ValidateDbClientConfiguration ()
		{
			ArrayList list = new ArrayList();

			string svr1 = "";
			string svr2 = "";
			// && skips the client read when the SAN list cannot be read. In either failure case
			// this method adds no line of its own.
			if (this.sanDesc.GetDbServers (ref list) && this.GetClientDbServerConfiguration (ref svr1, ref svr2))
			{
				if (!this.sanDesc.Redundant)
				{
					// ArrayList.IndexOf uses Equals, so this match is exact and case-sensitive,
					// unlike the comparisons in ApplyConfiguration.
					if (list.IndexOf (svr1) != -1)
						this.report.AddLine (true,
							String.Format ("This Media database client is configured to use the database server {0}",
							svr1));
					else
						this.report.AddLine (false,
							String.Format ("This client is configured to use {0} as its database server. This does not appear to be the database server for the K2 system. Manually configure the database server in this client's registry",
							svr1));
				}
				else
				{
					// Both client entries must appear in the SAN list. Their order is not checked.
					if ((list.IndexOf (svr1) != -1) && (list.IndexOf (svr2) != -1))
						this.report.AddLine (true,
							String.Format ("This Media database client is configured to use the database servers - {0} and {1}",
							svr1, svr2));
					else
						this.report.AddLine (false,
							String.Format ("This client is configured to use {0} and {1} as its database servers." + 
							"This does not appear to match the database servers for the K2 system. Manually configure the database servers in this client's registry",
							svr1, svr2));
				}
			}
		}

		/// <summary>
		/// Adds the two database server names to the client and reports the result.
		/// </summary>
		private void AddDatabaseHosts()
		{
			try
			{
				if (!this.device.DbclientConfiguration.AddDatabaseServers(this.firstDbServer, this.secondDbServer))
				{
					this.report.AddLine (false, 
						"There was an error while adding database servers. Check the windows event log on '" + 
						this.device.Hostname + "' for more details.");
				}
				else
				{
					// Success lines are added only for non-empty names, so a non-redundant SAN
					// reports one server.
					if (firstDbServer != System.String.Empty)
						this.report.AddLine (true, "Added " + firstDbServer + " as a database server host");
					
					if (secondDbServer != System.String.Empty)
						this.report.AddLine (true, "Added " + secondDbServer + " as a database server host");
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged and reported, not rethrown.
				this.report.AddLine (false, "There was an error while adding database servers. See the windows event log for more details.");
				this.log.Write("Unable to save database servers: " + e.Message);
			}
		}
		#endregion
	}
}
