/*
 * A wizard page that sets which metadata (database) servers and which FTP host a client device
 * uses, working from the SAN descriptor and the device's configuration. OnSetActive must run
 * first, because it sets sanDesc and device, and every other member uses them. In a navigable
 * wizard the server boxes only show the SAN's list; the servers and the FTP host are written to
 * the device on Next and then recorded in the SAN XML. Otherwise the boxes are editable, and edits
 * are applied at once by ApplyConfiguration when a box loses focus or Check is pressed. Results
 * from each action collect in the shared report form, which is cleared first and shown on failure
 * or on request.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml ;

using DeviceBase = IxmeZo.Utility.SANConfig.SANConfigApp.MX;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class iScsiClientDbClientPg : WizardPage
	{
        private GroupBox groupBox2;
        private Label label3;
        private Label label5;
        private Button button1;
        private PictureBox pictureBox2;
        private TextBox dbServer2;
        private TextBox dbServer1;
		private Label dbsvr2Label;
        private GroupBox groupBox1;
        private Label label1;
        private TextBox ftpSvrHost;
        private Label label2;
        /// <summary>
        /// Filled from the SAN descriptor's server list in OnSetActive; secondDbServer is assigned
        /// only when the SAN is redundant, so on a plain SAN it keeps its empty start value.
        /// </summary>
        private string firstDbServer = "";
        private string secondDbServer = "";
		/// <summary>
		/// Collects success and failure lines; each action clears it first, and AllSuccess decides
		/// whether Next may proceed.
		/// </summary>
		private ValidationReportFrm report = new ValidationReportFrm();
		/// <summary>
		/// True once this page has written the FTP host to the device and incremented that server's
		/// client count; it stops Next from writing twice and tells Cancel to undo the count.
		/// </summary>
		private bool ftpHostAdded = false;
		private SANDescriptor sanDesc = null;
		private DeviceBase device = null;
		private Button changeServerBtn;
		/// <summary>
		/// Guards CreateClientConfigurationNode so a second Next does not append a second
		/// DatabaseClientConfiguration element.
		/// </summary>
		private bool xmlNodeCreated = false;
		private string svrIfName = "";
        private CheckBox autoAssignCB;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

		public iScsiClientDbClientPg()
		{
			// This call is required by the Windows.Forms Designer.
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(iScsiClientDbClientPg));
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.label5 = new System.Windows.Forms.Label();
            this.dbServer2 = new System.Windows.Forms.TextBox();
            this.dbsvr2Label = new System.Windows.Forms.Label();
            this.dbServer1 = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.changeServerBtn = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.ftpSvrHost = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.autoAssignCB = new System.Windows.Forms.CheckBox();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.pictureBox2);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.dbServer2);
            this.groupBox2.Controls.Add(this.dbsvr2Label);
            this.groupBox2.Controls.Add(this.dbServer1);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Location = new System.Drawing.Point(8, 16);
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
            this.label5.Text = "This client will connect to the metadata server(s) listed here. ";
            // 
            // dbServer2
            // 
            this.dbServer2.Enabled = false;
            this.dbServer2.Location = new System.Drawing.Point(216, 96);
            this.dbServer2.Name = "dbServer2";
            this.dbServer2.Size = new System.Drawing.Size(120, 20);
            this.dbServer2.TabIndex = 1;
            this.dbServer2.Leave += new System.EventHandler(this.dbServer2_Leave);
            // 
            // dbsvr2Label
            // 
            this.dbsvr2Label.Location = new System.Drawing.Point(88, 96);
            this.dbsvr2Label.Name = "dbsvr2Label";
            this.dbsvr2Label.Size = new System.Drawing.Size(120, 23);
            this.dbsvr2Label.TabIndex = 3;
            this.dbsvr2Label.Text = "Metadata server #2";
            // 
            // dbServer1
            // 
            this.dbServer1.Enabled = false;
            this.dbServer1.Location = new System.Drawing.Point(216, 64);
            this.dbServer1.Name = "dbServer1";
            this.dbServer1.Size = new System.Drawing.Size(120, 20);
            this.dbServer1.TabIndex = 0;
            this.dbServer1.Leave += new System.EventHandler(this.dbServer1_Leave);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(88, 64);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(120, 23);
            this.label3.TabIndex = 3;
            this.label3.Text = "Metadata server #1";
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.button1.Location = new System.Drawing.Point(471, 280);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "Check";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.autoAssignCB);
            this.groupBox1.Controls.Add(this.changeServerBtn);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.ftpSvrHost);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(8, 160);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(540, 112);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "FTP host configuration";
            // 
            // changeServerBtn
            // 
            this.changeServerBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.changeServerBtn.Location = new System.Drawing.Point(256, 63);
            this.changeServerBtn.Name = "changeServerBtn";
            this.changeServerBtn.Size = new System.Drawing.Size(88, 23);
            this.changeServerBtn.TabIndex = 3;
            this.changeServerBtn.Text = "Assign Server";
            this.changeServerBtn.Click += new System.EventHandler(this.changeServerBtn_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(32, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(424, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "This client will use the server listed below as the FTP host.";
            // 
            // ftpSvrHost
            // 
            this.ftpSvrHost.Enabled = false;
            this.ftpSvrHost.Location = new System.Drawing.Point(144, 64);
            this.ftpSvrHost.Name = "ftpSvrHost";
            this.ftpSvrHost.Size = new System.Drawing.Size(100, 20);
            this.ftpSvrHost.TabIndex = 1;
            this.ftpSvrHost.Text = "<Unknown>";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(32, 64);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "FTP Server :";
            // 
            // autoAssignCB
            // 
            this.autoAssignCB.AutoSize = true;
            this.autoAssignCB.Checked = true;
            this.autoAssignCB.CheckState = System.Windows.Forms.CheckState.Checked;
            this.autoAssignCB.Location = new System.Drawing.Point(355, 66);
            this.autoAssignCB.Name = "autoAssignCB";
            this.autoAssignCB.Size = new System.Drawing.Size(120, 17);
            this.autoAssignCB.TabIndex = 4;
            this.autoAssignCB.Text = "Select automatically";
            this.autoAssignCB.UseVisualStyleBackColor = true;
            this.autoAssignCB.CheckedChanged += new System.EventHandler(this.autoAssignCB_CheckedChanged);
            // 
            // iScsiClientDbClientPg
            // 
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.groupBox2);
            this.Name = "iScsiClientDbClientPg";
            this.Size = new System.Drawing.Size(556, 376);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Returns false, so the page is not entered, only when the base refuses or the device
		/// config is not a DeviceBase; server-list problems instead return true with
		/// receiveFocusMessage set and the page disabled, so the user sees the reason.
		/// </summary>
		protected internal override bool OnSetActive()
		{
			if( ! base.OnSetActive() )
				return false;
			sanDesc = Wizard.GetSANConfig();
			device = Wizard.GetDeviceConfig() as DeviceBase;
			if( device == null )
				return false;
			svrIfName = device.Hostname;
			if(Wizard.IsNavigableWizard)
			{
				Wizard.SetWizardButtons(WizardButton.Back|WizardButton.Next);
				Wizard.Text = "Database and FTP Client Configuration - " + device.Hostname;
			}
			// The designer leaves the server boxes disabled; they become editable only outside the
			// navigable wizard, where edits apply immediately.
			if( ! Wizard.IsNavigableWizard)
			{
				dbServer1.Enabled = true;
				dbServer2.Enabled = true;
			}
            ArrayList dbSvr = new ArrayList();
			// With no configured servers the page stays reachable but disabled, and Next is
			// removed in navigable mode.
			if( ! sanDesc.GetDbServers(ref dbSvr) )
			{
				receiveFocusMessage = "No database servers have been configured.";
				DisablePage();
				return true;
			}
            // Taking index 0 relies on GetDbServers returning at least one entry whenever it
            // returns true.
            firstDbServer = (string)dbSvr[0];
            if (sanDesc.Redundant)
            {
                // A redundant SAN needs two servers; with dbSvr.Count of 1 the page shows the
                // message and disables itself instead of reading dbSvr[1].
                if (2 > dbSvr.Count)
                {
                    receiveFocusMessage = "Two databases must be configured for this redundant SAN. Please check the database " +
                                          "server configuration.";
                    DisablePage();
                    return true;
                }
                secondDbServer = (string)dbSvr[1];
            }
            else
            {
                // Without redundancy only one server applies, so the second row is hidden and
                // ApplyConfiguration later gets an empty second name.
                dbsvr2Label.Visible = false;
                dbServer2.Visible = false;
            }
			if(Wizard.IsNavigableWizard)
			{
				dbServer1.Text = firstDbServer;
				dbServer2.Text = secondDbServer;
				// The assign button is hidden here because the FTP host is written on Next; the
				// auto-select box drives the choice instead.
				changeServerBtn.Hide();
				// After an earlier Next has written the host, the device is read back; otherwise
				// the SAN's suggested host is shown, with an empty suggestion shown as
				// "<Unknown>", the text OnWizardNext treats as no FTP server.
				if(ftpHostAdded)
					GetHost();
				else
				{
					string ftpSvr = sanDesc.LocateFTPServerHost();
					if(ftpSvr == string.Empty)
					{
						ftpSvrHost.Text = "<Unknown>";
					}
					else
					{
						ftpSvrHost.Text = ftpSvr;
					}
				}
			}
			else
			{
				string svr1 = "";
				string svr2 = "";
				// Outside the wizard the boxes show what the device currently holds; if it cannot
				// be read, the SAN list values are shown instead.
				if( GetClientDbServerConfiguration(ref svr1, ref svr2) )
				{
					dbServer1.Text = svr1;
					if(sanDesc.Redundant)
					{
						dbServer2.Text = svr2;
					}
				}
				else
				{
					receiveFocusMessage = "An error occurred while connected to '" + svrIfName + "'. Check the network and the K2 Config service on the remote machine.";
					DisablePage();
					if( ! Wizard.IsNavigableWizard)
					{
						dbServer1.Text = firstDbServer;
						if(sanDesc.Redundant)
						{
							dbServer2.Text = secondDbServer;
						}
					}
				}
				GetHost();
			}
			return true;
		}

		/// <summary>
		/// Only the metadata server controls and Check are disabled; the FTP controls stay as they
		/// are. In navigable mode Back is the only button left.
		/// </summary>
		private void DisablePage()
		{
			dbServer1.Enabled = false;
			dbServer2.Enabled = false;
			button1.Enabled = false;
			if(Wizard.IsNavigableWizard)
			{
				Wizard.SetWizardButtons(WizardButton.Back);
			}
		}

		/// <summary>
		/// Returns "" to move on or null to stay on the page after showing the report. The database
		/// servers are always written; the FTP host is written only once, and its client count goes
		/// up only when the write succeeds.
		/// </summary>
		protected internal override string OnWizardNext()
		{
			report.ClearAll();
			AddDatabaseHosts();
			if(String.Compare(ftpSvrHost.Text, "<Unknown>", true) == 0)
			{
                // Logged as a success line, so a missing FTP server does not block Next.
                report.AddLine(true, "Cannot locate an FTP server to assign as host for this client. You can configure your K2 server to be an FTP server and then assign MX clients to the server. This wizard will continue without configuring an FTP server.");
			}
			else if(! ftpHostAdded)
			{
				if(WriteFTPHostKey(ftpSvrHost.Text))
				{
					report.AddLine(true, "Configured this client to use " + ftpSvrHost.Text + " as the FTP server");
					sanDesc.UpdateFTPClientCount(ftpSvrHost.Text, SANDescriptor.INCREMENT_FTP_CLIENT_COUNT);
					ftpHostAdded = true;
				}
				else
				{
					report.AddLine(false, "Failed to set the FTP server for this client");
				}
			}
			// The XML record is added only when every report line succeeded, so a failed write is
			// never recorded in the SAN document.
			if(report.AllSuccess)
			{
				CreateClientConfigurationNode();
				return "";
			}
			report.ShowDialog();
			return null;
		}

		protected internal override string OnWizardBack()
		{
			return "";
		}

		/// <summary>
		/// Undoes the client-count increment made on Next, using the host name still shown in the
		/// box.
		/// </summary>
		protected internal override void OnWizardCancel()
		{
			if(ftpHostAdded)
				sanDesc.UpdateFTPClientCount(ftpSvrHost.Text, SANDescriptor.DECREMENT_FTP_CLIENT_COUNT);
		}

		/// <summary>
		/// Reconciles the device's two stored servers with svr1 and svr2. Current (A,B) with svr1=A
		/// keeps A; with svr2=C, B is deleted and C added. Current (B,A) with svr1=A leaves A in
		/// place; then svr2=C deletes B and adds C, so A survives. Returns false when the current
		/// pair cannot be read, svr1 cannot be added or an exception occurs; a failed svr2 add is
		/// only reported.
		/// </summary>
		private bool ApplyConfiguration(string svr1, string svr2)
		{
			string currSvr1 = "";
			string currSvr2 = "";
			if( ! GetClientDbServerConfiguration(ref currSvr1, ref currSvr2) )
			{
				report.AddLine(false, "An error occurred while retrieving database client configuration from " + svrIfName +
												". Check for network connectivity and that the K2 Configuration service running on the remote machine.");
				return false;
			}

			try
			{
				bool firstServerSet = false;

				// All server name matching here ignores case.
				if( String.Compare(svr1, currSvr1, true) == 0 )	// first server is the same
				{
					firstServerSet =  true;
				}
				else if(String.Compare(svr1, currSvr2, true) == 0) // first server the same as second server
				{
					// leave first server be
				}
				else	// first server different
				{
					// remove current first server if there is one
					if(currSvr1 != null)
						device.DbclientConfiguration.DeleteDatabaseServer(currSvr1);
					// and add the new first server
					if(! device.DbclientConfiguration.AddDatabaseServer(svr1))
					{
						report.AddLine(false, "Unable to add " + svr1 + " to the client registry. See the event log on the client for more information.");
						return false;
					}
					else
					{
						report.AddLine(true, "Added " + svr1 + " as a database server for this client. Client applications will now be able to connect to the database server.");
						trapper.ReportChange("Added " + svr1 + " as a database server for " + device.Hostname);
						firstServerSet = true;
						// From here on currSvr1 names the new first server, so the second-server
						// check below compares against it.
						currSvr1 = svr1;
					}
				}

				// check second machine
				// don't check for svr2 if null
				if(svr2.Length > 0)
				{
					// A new second server is added only when svr2 matches neither stored entry.
					if(String.Compare(svr2, currSvr1, true) != 0 && String.Compare(svr2, currSvr2, true) != 0)
					{
						// set the second -- preserve the first !!
						if(firstServerSet)
						{
							// delete the current second if there is one
							if(currSvr2 != null)
								device.DbclientConfiguration.DeleteDatabaseServer(currSvr2);
							// add it if it doesn't exist
							if( ! device.DbclientConfiguration.AddDatabaseServer( svr2 ) )
							{
								report.AddLine(false, "Unable to add " + svr2 + " to the client registry. See the event log on the client for more information.");
							}
							else
							{
								report.AddLine(true, "Added " + svr2 + " as a database server for this client. Client applications will now be able to connect to the database server.");
								trapper.ReportChange("Added " + svr2 + " as a database server for " + device.Hostname);
							}
						}
						else
						{
							// delete the current first server if there is one
							if(currSvr1 != null)
								device.DbclientConfiguration.DeleteDatabaseServer(currSvr1);
							// and add the first server
							if(! device.DbclientConfiguration.AddDatabaseServer(svr2))
							{
								report.AddLine(false, "Unable to add " + svr2 + " to the client. See the event log on the client for more information.");
							}
							else
							{
								report.AddLine(true, "Added " + svr2 + " as a database server for this client. Client applications will now be able to connect to the database server.");
								trapper.ReportChange("Added " + svr2 + " as a database server for " + device.Hostname);
							}
						}
					}
					else
					{
						// leave it be, it's fine
						report.AddLine(true, "The backup server '" + svr2 + "' is already in place.");
					}
				}
			}
			catch(Exception x)
			{
				report.AddLine(false, "A connection error occurred while connecting to '" + svrIfName + "' . Check network connectivity to the client.");
				log.Write("ApplyConfiguration: " + x.Message);
				return false;
			}
			return true;
		}

	
		/// <summary>
		/// Records the SAN-list server names and the shown FTP host under the device's
		/// DeviceConfiguration element. It assumes that element exists for device.Hostname, since
		/// the result of SelectSingleNode is used without a check.
		/// </summary>
		private void CreateClientConfigurationNode()
		{
			if(! xmlNodeCreated)
			{
				string xpath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname);	
				XmlElement deviceConfiguration = sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath) as XmlElement;
				XmlElement clientConfig = sanDesc.SANConfigXmlDoc.CreateElement("DatabaseClientConfiguration");
				clientConfig.SetAttribute("DbServer1", firstDbServer);
				clientConfig.SetAttribute("DbServer2", secondDbServer);
				clientConfig.SetAttribute("FTPHost",  ftpSvrHost.Text);
				deviceConfiguration.AppendChild(clientConfig);
				xmlNodeCreated = true;
			}
		}

		/// <summary>
		/// The Check button: in navigable mode it writes the SAN list servers; otherwise it applies
		/// them and then validates what the device reports. In both modes it always shows the
		/// report.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			report.ClearAll();
			if(Wizard.IsNavigableWizard)
			{
				AddDatabaseHosts();
			}
			else
			{
				ApplyConfiguration(firstDbServer, secondDbServer);
				ValidateDbClientConfiguration();
			}
			report.ShowDialog();
		}

		/// <summary>
		/// Turns any exception from the device read into false plus a report line, so callers can
		/// fall back without their own try block.
		/// </summary>
		private bool GetClientDbServerConfiguration(ref string svr1, ref string svr2)
		{
			try
			{
				device.DbclientConfiguration.GetDatabaseServers(ref svr1, ref svr2);
			}
			catch(Exception x)
			{
				report.AddLine(false, "A connection error occurred while connecting to '" + svrIfName + "' . Check network connectivity to the client.");
				log.Write("GetClientDbServerConfiguration: " + x.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Applies nothing unless the box still matches the SAN's first server, ignoring case; for
		/// example, typing a new name only shows the warning. When it matches, both boxes' current
		/// text is applied.
		/// </summary>
		private void dbServer1_Leave(object sender, System.EventArgs e)
		{
            #region warning
            if (String.Compare(firstDbServer, dbServer1.Text, true) != 0)
            {
                MessageBox.Show("The metadata server for this K2 system is " + firstDbServer + ". If you are attempting" +
                     " to change the metadata server that this client will communicate with, rename the metadata server first" +
                     " and then modify this value to reflect the new name", "Error",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            #endregion warning
			report.ClearAll();
			ApplyConfiguration(dbServer1.Text, dbServer2.Text);
			if( ! report.AllSuccess)
				report.ShowDialog();
		}

		/// <summary>
		/// Same check as the first box, made against the SAN's second server.
		/// </summary>
		private void dbServer2_Leave(object sender, System.EventArgs e)
		{
            #region warning
            if (String.Compare(secondDbServer, dbServer2.Text, true) != 0)
            {
                MessageBox.Show("The metadata server for this K2 system is " + secondDbServer + ". If you are attempting" +
                    " to change the metadata server that this client will communicate with, rename the metadata server first" +
                     " and then modify this value to reflect the new name", "Error",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return;
            }
            #endregion warning
			report.ClearAll();
			ApplyConfiguration(dbServer1.Text, dbServer2.Text);
			if( ! report.AllSuccess)
				report.ShowDialog();
		}

		/// <summary>
		/// Both a false result and an exception are logged and give false; a true result is
		/// returned as is.
		/// </summary>
		private bool WriteFTPHostKey(string ftpSvr)
		{
			bool retVal = false;
			try
			{
				retVal = device.SetFTPServerHost(ftpSvr);
				if(! retVal)
					log.Write("WriteFTPHostKey() could not set the FTP server on " + device.Hostname);
				return retVal;
			}
			catch
			{
				log.Write("WriteFTPHostKey() could not set the FTP server on " + device.Hostname);
				return retVal;
			}
		}

		/// <summary>
		/// Failures show "&lt;Cannot retrieve&gt;" rather than "&lt;Unknown&gt;", so OnWizardNext's
		/// "&lt;Unknown&gt;" check does not match this text.
		/// </summary>
		private void GetHost()
		{
			string host = "";
			try
			{
				if( ! device.GetFTPServerHost(ref host) )
				{
					ftpSvrHost.Text = "<Cannot retrieve>";
					log.Write("GetHost() could not get the FTP host");
				}
				else
				{
					ftpSvrHost.Text = host;
				}
			}
			catch
			{
				ftpSvrHost.Text = "<Cannot retrieve>";
				log.Write("GetHost() could not get the FTP host");
			}
		}

		/// <summary>
		/// Used outside the navigable wizard, where this button stays visible. It chooses a host,
		/// either the SAN's suggestion or one picked in ChangeServer (cancelling does nothing), and
		/// asks for confirmation. It writes the host to the device before anything else; the client
		/// counts, the text box and the XML attribute change only when that write succeeds.
		/// </summary>
		private void changeServerBtn_Click(object sender, System.EventArgs e)
		{
			if(sanDesc.GetFTPServerCount() == 0)
			{
				MessageBox.Show("There are no FTP servers configured on this K2 system. You will have to configure an FTP " +
					"server and then assign K2 Media Clients to the FTP server",
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			string ftpSvr = sanDesc.LocateFTPServerHost();
            bool autoSelect = autoAssignCB.Checked;
            if (!autoSelect)
            {
                ArrayList ftpSvrs = sanDesc.LocateFTPServers();
                using (ChangeServer csFrm = new ChangeServer(ftpSvrs, ftpSvr))
                {
                    if (DialogResult.OK == csFrm.ShowDialog() && !string.IsNullOrEmpty(csFrm.Server))
                    {
                        ftpSvr = csFrm.Server;
                    }
                    else
                    {
                        return;
                    }
                }
            }
			// Matching ignores case, so "ftp1" against "FTP1" counts as already assigned and
			// nothing is written.
			if( String.Compare(ftpSvr, ftpSvrHost.Text, true) == 0)
			{
                string message;
                if (autoSelect)
                {
                    message = "The client is already configured to use to the most appropriate FTP server";
                }
                else
                {
                    message = "The client is already configured to use to this FTP server";
                }
				MessageBox.Show(message,
					"No", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
            string msg;
            // show the message in both the cases
            if (autoSelect)
            {
                msg = "The application will automatically identify the appropriate FTP server and configure the K2 Media Client. You will have to restart the K2 Media Client for changes to take effect. \r\nAre you sure you want to change the FTP server that this K2 Media Client will connect to ?";
            }
            else
            {
                msg = string.Format("The application will configure the K2 Media Client to use {0}. You will have to restart the K2 Media Client for changes to take effect. \r\nAre you sure you want to continue?", ftpSvr);
            }

			// Button2 makes No the default answer.
			DialogResult choice = MessageBox.Show(msg, "K2 System Configuration",
				MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
			if(choice == DialogResult.Yes)
			{
				if(! string.IsNullOrEmpty(ftpSvr))
				{
					if(WriteFTPHostKey( ftpSvr) )
					{
						MessageBox.Show("Successfully configured " + ftpSvr + " as the FTP server for this client",
							"Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
						sanDesc.UpdateFTPClientCount(ftpSvr, SANDescriptor.INCREMENT_FTP_CLIENT_COUNT);
						// The count is taken off the host still shown, before the box is
						// overwritten with the new name.
						sanDesc.UpdateFTPClientCount(ftpSvrHost.Text, SANDescriptor.DECREMENT_FTP_CLIENT_COUNT);
						ftpSvrHost.Text = ftpSvr;
						WriteFTPHostToXml(ftpSvr);
					}
					else
					{
						MessageBox.Show("Failed to configure " + ftpSvr + " as the FTP server for this client",
							"Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
				else
				{
					MessageBox.Show("Cannot locate an FTP server to assign as host for this client. You can configure your K2 server to be an FTP server and then assign K2 Media Clients to the server. This wizard will continue without configuring an FTP server.",
						"Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		/// <summary>
		/// Updates only an existing FTPHost attribute; if CreateClientConfigurationNode has not yet
		/// added the element, nothing is changed.
		/// </summary>
		private void WriteFTPHostToXml(string server)
		{
			string xpath = String.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/DatabaseClientConfiguration", device.Hostname);	
			XmlNode clientConfig = sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
			if(clientConfig != null)
			{
				if(clientConfig.Attributes.GetNamedItem("FTPHost") != null)
				{
					clientConfig.Attributes.GetNamedItem("FTPHost").Value = server;
				}
			}
		}

		/// <summary>
		/// Checks the device's stored servers against the SAN list. ArrayList.IndexOf uses Equals,
		/// so this match is case-sensitive, unlike the comparisons elsewhere. If either read fails,
		/// no validation line is added.
		/// </summary>
		private void ValidateDbClientConfiguration()
		{
            ArrayList masterMxList = new ArrayList();
			string mcSvr1 = "";
			string mcSvr2 = "";
			// get master MX list
			if( sanDesc.GetDbServers(ref masterMxList) )
			{
				// get client MX config
				if( GetClientDbServerConfiguration(ref mcSvr1, ref mcSvr2) )
				{
					if( ! sanDesc.Redundant )	// simple validation
					{
						if(masterMxList.IndexOf(mcSvr1) != -1)
							report.AddLine(true, "This client is configured to use the server " + mcSvr1);
						else
							report.AddLine(false, "This client is configured to use " + mcSvr1 + 
								" as its metadata server. This does not appear to be the metadata server " + 
								"for the K2 system. Manually configure the database server in this client's registry");
					}
					else
					{
						// On a redundant SAN both stored servers must appear in the list; one
						// stray name fails the whole line.
						if(masterMxList.IndexOf(mcSvr1) != -1 && masterMxList.IndexOf(mcSvr2) != -1)
							report.AddLine(true, "This client is configured to use the metadata servers - " + 
								mcSvr1 + " and " + mcSvr2);
						else
							report.AddLine(false, "This client is configured to use " + mcSvr1 + 
								" and " + mcSvr2 + " as its metadata servers." +
								"This does not appear to match the metadata servers " + 
								"for the K2 system. Manually configure the metadata servers in this client's registry");
					}
				}
			}
		}

		/// <summary>
		/// Writes both SAN-list servers in one call; success lines are added only for non-empty
		/// names, so a plain SAN reports one server.
		/// </summary>
		private void AddDatabaseHosts()
		{	// the actual ipaddress or hostname is in firstdbserver etc
			try
			{
				if(! device.DbclientConfiguration.AddDatabaseServers(firstDbServer, secondDbServer) )
				{
					report.AddLine(false, "There was an error while adding metadata servers. "+
						"Check the windows event log on '" + device.Hostname + "' for more details.");
				}
				else
				{
					if(firstDbServer != string.Empty)
						report.AddLine(true, "Added " + firstDbServer + " as a metadata server host");
					if(secondDbServer != string.Empty)
						report.AddLine(true, "Added " + secondDbServer + " as a metadata server host");
				}
			}
			catch(Exception x)
			{
				report.AddLine(false, "There was an error while adding database servers. See the windows event log for more details.");
                log.Write("Unable to save database servers: " + x.Message);
			}
		}

        /// <summary>
        /// Acts only in navigable mode. Unchecking opens the picker; cancelling it re-checks the
        /// box, which raises this handler again with the automatic choice. A change of host after
        /// Next has run undoes the count and clears ftpHostAdded, so the next Next writes the new
        /// host.
        /// </summary>
        private void autoAssignCB_CheckedChanged(object sender, EventArgs e)
        {
            if (Wizard.IsNavigableWizard)
            {
                string ftpSvr = sanDesc.LocateFTPServerHost();
                if (!autoAssignCB.Checked)
                {
                    ArrayList ftpSvrs = sanDesc.LocateFTPServers();
                    using (ChangeServer csFrm = new ChangeServer(ftpSvrs, ftpSvr))
                    {
                        if (DialogResult.OK == csFrm.ShowDialog() && !string.IsNullOrEmpty(csFrm.Server))
                        {
                            ftpSvr = csFrm.Server;
                        }
                        else
                        {
                            this.autoAssignCB.Checked = true;
                        }
                    }
                }
                // Case is ignored here, so "ftp1" against "FTP1" keeps the existing count and
                // flag.
                if (ftpHostAdded && !ftpSvr.Equals(ftpSvrHost.Text, StringComparison.OrdinalIgnoreCase))
                {
                    sanDesc.UpdateFTPClientCount(ftpSvrHost.Text, SANDescriptor.DECREMENT_FTP_CLIENT_COUNT);
                    ftpHostAdded = false;
                }
                if (ftpSvr == string.Empty)
                {
                    ftpSvrHost.Text = "<Unknown>";
                }
                else
                {
                    ftpSvrHost.Text = ftpSvr;
                }

            }
        }
    }
}
