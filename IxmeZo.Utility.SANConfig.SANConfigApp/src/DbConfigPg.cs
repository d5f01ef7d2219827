using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANConfigApp;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Wizard page that configures the metadata servers of a SAN server.
	/// </summary>
	public class DbConfigPg : IxmeZo.Utility.SANConfig.SANConfigApp.WizardPage
	{
		// --- Private members ---
		private SANDescriptor sanDesc;
		private SANServer device;
		/// <summary>
		/// Set by whichever of OnWizardBack or OnWizardNext runs first. Later calls refresh the
		/// RedundantDBServer attribute with the current text.
		/// </summary>
		private bool xmlNodeCreated = false;
		private XmlElement dbSvrConfigNode;
		private string svrIfName;
		private ValidationReportFrm report = new ValidationReportFrm();
		
		// --- GUI Components ---
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.TextBox dbServer2;
		private System.Windows.Forms.TextBox dbServer1;
		private System.Windows.Forms.Label labelDbServer2;
		private System.Windows.Forms.Label labelDbServer1;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Constructor
		/// 1. Sets up GUI
		/// </summary>

		public DbConfigPg()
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

		#region Wizard page intialization
		/// <summary>
		/// Required method for Designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.dbServer2 = new System.Windows.Forms.TextBox();
			this.labelDbServer2 = new System.Windows.Forms.Label();
			this.dbServer1 = new System.Windows.Forms.TextBox();
			this.labelDbServer1 = new System.Windows.Forms.Label();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.dbServer2);
			this.groupBox2.Controls.Add(this.labelDbServer2);
			this.groupBox2.Controls.Add(this.dbServer1);
			this.groupBox2.Controls.Add(this.labelDbServer1);
			this.groupBox2.Location = new System.Drawing.Point(8, 25);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(540, 299);
			this.groupBox2.TabIndex = 6;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Metadata servers";
			// 
			// dbServer2
			// 
			this.dbServer2.Location = new System.Drawing.Point(192, 120);
			this.dbServer2.Name = "dbServer2";
			this.dbServer2.Size = new System.Drawing.Size(160, 20);
			this.dbServer2.TabIndex = 13;
			// 
			// labelDbServer2
			// 
			this.labelDbServer2.Location = new System.Drawing.Point(32, 120);
			this.labelDbServer2.Name = "labelDbServer2";
			this.labelDbServer2.Size = new System.Drawing.Size(152, 16);
			this.labelDbServer2.TabIndex = 12;
			this.labelDbServer2.Text = "Redundant metadata server:";
			// 
			// dbServer1
			// 
			this.dbServer1.Enabled = false;
			this.dbServer1.Location = new System.Drawing.Point(192, 88);
			this.dbServer1.Name = "dbServer1";
			this.dbServer1.Size = new System.Drawing.Size(160, 20);
			this.dbServer1.TabIndex = 11;
			// 
			// labelDbServer1
			// 
			this.labelDbServer1.Location = new System.Drawing.Point(64, 88);
			this.labelDbServer1.Name = "labelDbServer1";
			this.labelDbServer1.Size = new System.Drawing.Size(120, 16);
			this.labelDbServer1.TabIndex = 10;
			this.labelDbServer1.Text = "This metadata server:";
			// 
			// DbConfigPg
			// 
			this.Controls.Add(this.groupBox2);
			this.Name = "DbConfigPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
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

			sanDesc = Wizard.GetSANConfig();
			device = Wizard.GetDeviceConfig() as SANServer;
			if (device == null)
				return false;

			svrIfName = device.Hostname;

			if (Wizard.IsNavigableWizard)
			{
				Wizard.SetWizardButtons (WizardButton.Back | WizardButton.Next);
				Wizard.Text = "Metadata Server Configuration - " + device.Hostname;
			}

			// This server is always the first metadata server.
			dbServer1.Text = device.Hostname;

			// find the other db server - try it first then look for names of 
			// servers that have db svr configs. The other server may not be configured yet.
			if (this.sanDesc.Redundant)
			{
				// Takes the first other device that already has a DatabaseServerConfiguration
				// node. With none, the field is left for the user to fill.
				string redundantDBServerXpath
					= "/SAN/Device[@Hostname != '"
					+ device.Hostname + 
					"' and DeviceConfiguration/DatabaseServerConfiguration]";

				XmlNode redundantDBServer = sanDesc.SANConfigXmlDoc.SelectSingleNode (redundantDBServerXpath);
				if (redundantDBServer != null)
				{
					dbServer2.Text = ((XmlElement) redundantDBServer).GetAttribute ("Hostname");
					// A partner found this way stays editable only on an SnFs SAN.
					if (SANTypeEnum.SnFs.ToString () != this.sanDesc.SANType)
						dbServer2.Enabled = false;
				}
			}
			else
			{
				// Without redundancy only this server's own name is shown.
				dbServer1.Enabled = false;
				dbServer2.Visible = false;
				labelDbServer2.Visible = false;
			}

			return true;
		}

		/// <summary>
		/// Disables the page controls and leaves only the Back button active.
		/// </summary>
		private void DisablePage()
		{
			dbServer1.Enabled = false;
			dbServer2.Enabled = false;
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
			report.ClearAll();
			this.ValidateInfo();
			// The XML node is created before ConfigDbServers writes to the device. Write failures
			// appear in ConfigDbServers' own message box.
			if (report.AllSuccess)
			{
				CreateDbSvrConfigurationNode();
				ConfigDbServers ();
				return ""; // advance to the next wizard page
			}
			else
			{
				report.ShowDialog ();
				return null; // remain in this wizard page
			}
		}

		/// <summary>
		/// are the parameters valid (frm the user's perspective)
		/// </summary>
		/// <returns>true if no errors found</returns>
		private bool ValidateInfo()
		{
			try
			{
				// The only check is that a redundant SAN needs a second name. OnWizardNext clears
				// the report first, so AllSuccess is true otherwise.
				if (sanDesc.Redundant && dbServer2.Text.Length == 0)
				{
					report.AddLine (false, "You must enter the name or IP address of the redundant database server.");
					return false;
				}
			}
			catch (System.Exception)
			{
				return true;
			}
			return report.AllSuccess;
		}

		/// <summary>
		/// Saves the current page content before moving back to the previous page.
		/// </summary>
		/// <returns>an empty string to allow the Wizard to move to the previuos page</returns>
		protected internal override string OnWizardBack()
		{
			// save current configuration page content
			CreateDbSvrConfigurationNode ();
			return ""; // true to allow wizard to move to previous page
		}

		/// <summary>
		/// Stores the SAN and device configuration back into the wizard.
		/// </summary>
		/// <returns>true</returns>
		protected internal override bool OnKillActive ()
		{
			// Both stay null until an OnSetActive gets past the device check. Until then nothing
			// is pushed back.
			if (sanDesc != null && device != null)
			{
				Wizard.SetSANConfig (sanDesc);
				Wizard.SetDeviceConfig (device);
			}
			return true;
		}
		#endregion

		/// <summary>
		/// Create a new XML node slot for the db server config.
		/// (has to be before we try to set the DB servers)
		/// </summary>
		#region Add Xml node
		private void CreateDbSvrConfigurationNode ()
		{
			if (!xmlNodeCreated)
			{
				string xpath 
					= "/SAN/Device[@Hostname='" + this.device.Hostname + "']/DeviceConfiguration";
				XmlElement deviceNode 
					= (XmlElement)this.sanDesc.SANConfigXmlDoc.SelectSingleNode(xpath);
				XmlElement fsConfiguration = this.sanDesc.SANConfigXmlDoc.CreateElement ("DatabaseServerConfiguration");
				// A non-redundant SAN gets the node without the RedundantDBServer attribute.
				if (this.sanDesc.Redundant)
				{
					fsConfiguration.SetAttribute ("RedundantDBServer", this.dbServer2.Text);
				}
				deviceNode.AppendChild (fsConfiguration);
				this.dbSvrConfigNode = fsConfiguration;
				this.xmlNodeCreated = true;
			}
			else if (this.sanDesc.Redundant && this.dbSvrConfigNode != null)
			{
				this.dbSvrConfigNode.SetAttribute ("RedundantDBServer", this.dbServer2.Text);
			}
		}
		#endregion

		/// <summary>
		/// Writes the metadata server names to the device.
		/// </summary>
		public bool ConfigDbServers ()
		{
			try
			{
				// Passes the text box contents. dbServer2 is normally "" on a non-redundant SAN.
				if (!device.FtpConfiguration.SetDatabaseServers (dbServer1.Text, dbServer2.Text))
				{
					MessageBox.Show ("There was an error writing the metadata server values. Check the windows event log on '" + 
						device.Hostname + "' for more details.",
						"Error",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return false;
				}
			}
			catch (System.Exception e)
			{
				MessageBox.Show ("There was an error writing the metadata server values. See the windows event log for more details.",
					"Error",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				log.Write("Unable to save metadata servers: " + e.Message);
				return false;
			}

			return true;
		}
	}
}
