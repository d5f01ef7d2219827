using System;
using System.Drawing;
using System.Windows.Forms;

using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Asks which kind of device to add to a K2 system. A nearline system takes only K2 Media
	/// Servers and Ethernet switches, and a proxy storage system only STRATUS servers and Ethernet
	/// switches, as on the New K2 System wizard.
	/// </summary>
	public class AddDeviceDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label promptLabel;
		private System.Windows.Forms.ListBox typesListBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private string sanType = string.Empty;

		// The device types SANNode.AddDevice can add, with the names shown for them.
		private static readonly DeviceTypeEnum[] deviceTypes = {
			DeviceTypeEnum.K2Server, DeviceTypeEnum.EthernetSwitch, DeviceTypeEnum.iSCSIClient,
			DeviceTypeEnum.MXiSCSIClient, DeviceTypeEnum.FibreChannelSwitch, DeviceTypeEnum.K2Appliance,
			DeviceTypeEnum.SummitClient, DeviceTypeEnum.MacClient, DeviceTypeEnum.StratusServer,
			DeviceTypeEnum.StratusIOAppliance };
		private static readonly string[] deviceNames = {
			"K2 Media Server", "Ethernet Switch", "Generic Client",
			"K2 Media Client", "Fibre Channel Switch", "K2 Appliance",
			"K2 Summit Client", "Mac Client", "STRATUS Server",
			"STRATUS IO Appliance" };

		public AddDeviceDlg()
		{
			InitializeComponent();
			SANType = string.Empty;
		}

		/// <summary>
		/// The type of the K2 system the device is added to; it decides which devices are offered.
		/// </summary>
		public string SANType
		{
			set
			{
				sanType = value;
				typesListBox.Items.Clear();
				for (int i = 0; i < deviceTypes.Length; i++)
				{
					if (sanType == SANTypeEnum.Nearline.ToString() && deviceTypes[i] != DeviceTypeEnum.K2Server && deviceTypes[i] != DeviceTypeEnum.EthernetSwitch)
						continue;
					if (sanType == SANTypeEnum.ProxyStorage.ToString() && deviceTypes[i] != DeviceTypeEnum.StratusServer && deviceTypes[i] != DeviceTypeEnum.EthernetSwitch)
						continue;
					typesListBox.Items.Add(deviceNames[i]);
				}
				typesListBox.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// The device type chosen.
		/// </summary>
		public DeviceTypeEnum DeviceType
		{
			get { return deviceTypes[Array.IndexOf(deviceNames, (string)typesListBox.SelectedItem)]; }
		}

		private void InitializeComponent()
		{
			this.promptLabel = new System.Windows.Forms.Label();
			this.typesListBox = new System.Windows.Forms.ListBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// promptLabel
			// 
			this.promptLabel.Location = new System.Drawing.Point(8, 8);
			this.promptLabel.Name = "promptLabel";
			this.promptLabel.Size = new System.Drawing.Size(272, 16);
			this.promptLabel.Text = "Select the type of device to add:";
			// 
			// typesListBox
			// 
			this.typesListBox.Location = new System.Drawing.Point(8, 28);
			this.typesListBox.Name = "typesListBox";
			this.typesListBox.Size = new System.Drawing.Size(272, 160);
			this.typesListBox.TabIndex = 0;
			this.typesListBox.DoubleClick += new System.EventHandler(this.typesListBox_DoubleClick);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(124, 196);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(205, 196);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			// 
			// AddDeviceDlg
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(288, 228);
			this.Controls.Add(this.promptLabel);
			this.Controls.Add(this.typesListBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddDeviceDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Device";
			this.ResumeLayout(false);
		}

		private void typesListBox_DoubleClick(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
	}
}
