/*
 * Dialog that shows and stores the configuration services host. The constructor opens the log and
 * fills the box from CommonServiceAccess. OK trims the text and passes it to SaveServicesHost,
 * which writes it as ServiceHost into a shared XML file under the common application data folder.
 * The dialog closes with OK only when that save succeeds; on failure the error is logged, a
 * message is shown and the dialog stays open.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Atlas.SoftwareConfiguration.ServiceAccess;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// STRATUS network settings of this control point: the host of the STRATUS configuration
	/// services, which the K2 configuration data store is reached on ("Sync to Control Panel" and
	/// every save). It is kept as ServiceHost in the shared STRATUS ServiceConfiguration.xml.
	/// </summary>
	public class NetworkConfigurationSettingsDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label hostLabel;
		private System.Windows.Forms.TextBox hostTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private Logger log = new Logger();

		public NetworkConfigurationSettingsDlg()
		{
			InitializeComponent();
			log.CreateLog("IxmeZo K2 Config");
			hostTextBox.Text = CommonServiceAccess.GetSoftwareConfigurationServicesHost();
		}

		/// <summary>
		/// Writes the services host into ServiceConfiguration.xml, making the file when it is missing.
		/// </summary>
		public bool SaveServicesHost(string host)
		{
			try
			{
				// The common application data folder gives one path for every user of the machine.
				string folder = string.Format("{0}\\Northwind Media\\STRATUS", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
				string fileName = string.Format("{0}\\ServiceConfiguration.xml", folder);
				if (!File.Exists(fileName))
				{
					Directory.CreateDirectory(folder);
					// A skeleton with an empty appSettings section gives
					// OpenMappedExeConfiguration a file it can load.
					File.WriteAllText(fileName, "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<configuration>\r\n<appSettings>\r\n</appSettings>\r\n</configuration>\r\n");
				}
				ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
				fileMap.ExeConfigFilename = fileName;
				Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
				if (config.AppSettings.Settings["ServiceHost"] == null)
					config.AppSettings.Settings.Add("ServiceHost", host);
				else
					config.AppSettings.Settings["ServiceHost"].Value = host;
				// Modified writes back only changed settings, so other entries of the shared file
				// stay as they were.
				config.Save(ConfigurationSaveMode.Modified);
				return true;
			}
			catch (Exception ex)
			{
				// Any failure, from creating the folder to saving, lands here; the caller gets
				// false and shows its own message.
				log.Write("Failed to save the STRATUS services host: " + ex.Message, Logger.EventSeverity.Error);
				return false;
			}
		}

		private void InitializeComponent()
		{
			this.hostLabel = new System.Windows.Forms.Label();
			this.hostTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			this.hostLabel.Location = new System.Drawing.Point(8, 8);
			this.hostLabel.Size = new System.Drawing.Size(296, 30);
			this.hostLabel.Text = "Name or IP address of the STRATUS configuration services host:";
			this.hostTextBox.Location = new System.Drawing.Point(8, 40);
			this.hostTextBox.Name = "hostTextBox";
			this.hostTextBox.Size = new System.Drawing.Size(296, 20);
			this.hostTextBox.TabIndex = 0;
			this.okButton.Location = new System.Drawing.Point(148, 72);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(229, 72);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(312, 104);
			this.Controls.Add(this.hostLabel);
			this.Controls.Add(this.hostTextBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NetworkConfigurationSettingsDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "STRATUS Network Configuration";
			this.ResumeLayout(false);
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			if (SaveServicesHost(hostTextBox.Text.Trim()))
				this.DialogResult = DialogResult.OK;
			else
				MessageBox.Show("The STRATUS network configuration could not be saved.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}
}
