/*
 * Shows a summary of one device from the wizard: its hostname, whether it is configured, a
 * readable device type, and how it reaches shared storage. The storage access is found from the
 * child nodes under that device's entry in the SAN XML. For a configured Summit production client,
 * it reads the write-filter state from the device through a .NET remoting proxy on
 * MainForm.sanConfigPort. The write-filter checkbox and button appear only if that read succeeds.
 * The button reads the remote state again and compares it with the checkbox. It asks for
 * confirmation, enables or disables the filter, and then asks the device to reboot.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.Remoting;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.MxClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

using System.ComponentModel;

using System.Net.Sockets;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Summary description for iScsiClientSummaryPg.
	/// </summary>
	public class iScsiClientSummaryPg : WizardPage
	{
		/// <summary>
		/// Holds the hostname shown at the top; OnSetActive also uses its text as the Hostname key
		/// in its XPath queries and as the host in the write-filter URL.
		/// </summary>
		private System.Windows.Forms.Label deviceName;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label configState;
		private System.Windows.Forms.Label storageAccessTxt;
		private System.Windows.Forms.Label devTypeLabel;
		private System.Windows.Forms.Button writeFilterButton;
		private System.Windows.Forms.CheckBox writeFilterCheckBox;

		private System.ComponentModel.IContainer components;

		public iScsiClientSummaryPg()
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
				if (components != null) 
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
			this.deviceName = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.writeFilterButton = new System.Windows.Forms.Button();
			this.writeFilterCheckBox = new System.Windows.Forms.CheckBox();
			this.devTypeLabel = new System.Windows.Forms.Label();
			this.storageAccessTxt = new System.Windows.Forms.Label();
			this.configState = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// deviceName
			// 
			this.deviceName.BackColor = System.Drawing.SystemColors.Control;
			this.deviceName.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.deviceName.Location = new System.Drawing.Point(16, 24);
			this.deviceName.Name = "deviceName";
			this.deviceName.Size = new System.Drawing.Size(160, 23);
			this.deviceName.TabIndex = 0;
			this.deviceName.Text = "<Unknown>";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.groupBox1.Controls.Add(this.writeFilterButton);
			this.groupBox1.Controls.Add(this.writeFilterCheckBox);
			this.groupBox1.Controls.Add(this.devTypeLabel);
			this.groupBox1.Controls.Add(this.storageAccessTxt);
			this.groupBox1.Controls.Add(this.configState);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new System.Drawing.Point(8, 80);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(540, 240);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Client Configuration Summary";
			// 
			// writeFilterButton
			// 
			this.writeFilterButton.Location = new System.Drawing.Point(151, 176);
			this.writeFilterButton.Name = "writeFilterButton";
			this.writeFilterButton.Size = new System.Drawing.Size(106, 23);
			this.writeFilterButton.TabIndex = 5;
			this.writeFilterButton.Text = "Apply Write Filter";
			this.writeFilterButton.UseVisualStyleBackColor = true;
			this.writeFilterButton.Visible = false;
			this.writeFilterButton.Click += new System.EventHandler(this.writeFilterButton_Click);
			// 
			// writeFilterCheckBox
			// 
			this.writeFilterCheckBox.AutoSize = true;
			this.writeFilterCheckBox.Location = new System.Drawing.Point(27, 180);
			this.writeFilterCheckBox.Name = "writeFilterCheckBox";
			this.writeFilterCheckBox.Size = new System.Drawing.Size(118, 17);
			this.writeFilterCheckBox.TabIndex = 4;
			this.writeFilterCheckBox.Text = "Write Filter Enabled";
			this.writeFilterCheckBox.UseVisualStyleBackColor = true;
			this.writeFilterCheckBox.Visible = false;
			// 
			// devTypeLabel
			// 
			this.devTypeLabel.Location = new System.Drawing.Point(24, 48);
			this.devTypeLabel.Name = "devTypeLabel";
			this.devTypeLabel.Size = new System.Drawing.Size(318, 23);
			this.devTypeLabel.TabIndex = 3;
			this.devTypeLabel.Text = "<Unknown>";
			// 
			// storageAccessTxt
			// 
			this.storageAccessTxt.Location = new System.Drawing.Point(24, 136);
			this.storageAccessTxt.Name = "storageAccessTxt";
			this.storageAccessTxt.Size = new System.Drawing.Size(496, 23);
			this.storageAccessTxt.TabIndex = 2;
			// 
			// configState
			// 
			this.configState.Location = new System.Drawing.Point(184, 92);
			this.configState.Name = "configState";
			this.configState.Size = new System.Drawing.Size(168, 23);
			this.configState.TabIndex = 1;
			this.configState.Text = "<Unknown>";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(24, 92);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(152, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Current configuration state :";
			// 
			// iScsiClientSummaryPg
			// 
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.deviceName);
			this.Name = "iScsiClientSummaryPg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Rebuilds every label from the wizard's current device each time the page is shown, and
		/// always returns true, so the page never blocks activation.
		/// </summary>
		protected internal override bool OnSetActive() 
		{
			// Hidden first so that controls shown for an earlier device disappear unless the
			// write-filter read below succeeds for this one.
			writeFilterCheckBox.Visible = false;
			writeFilterButton.Visible = false;

			deviceName.Text = Wizard.GetDeviceConfig().Hostname;
			if(!Wizard.GetDeviceConfig().Configured)
			{
				configState.Text = "Not configured";
			}
			else
			{
				configState.Text = "Configured";
			}
			// DeviceType is a string compared against each enum member's name; a value matching
			// none of the six falls through to "Unknown device type".
			if(Wizard.GetDeviceConfig().DeviceType == DeviceTypeEnum.K2MEDIACLIENT.ToString())
			{
				devTypeLabel.Text = "K2 Media Client";
			}
			else if(Wizard.GetDeviceConfig().DeviceType == DeviceTypeEnum.K2SUMMITPRODUCTIONCLIENT.ToString())
			{
				devTypeLabel.Text = "K2 Summit Production Client";
			}
			else if(Wizard.GetDeviceConfig().DeviceType == DeviceTypeEnum.APPLIANCE.ToString())
			{
				devTypeLabel.Text = "K2 Appliance";
			}
			else if(Wizard.GetDeviceConfig().DeviceType == DeviceTypeEnum.GENERICISCSIINITIATOR.ToString())
			{
				devTypeLabel.Text = "Generic iSCSI Client";
			}
			else if(Wizard.GetDeviceConfig().DeviceType == DeviceTypeEnum.MACINTOSH.ToString())
			{
				devTypeLabel.Text = "Mac Client";
			}
			else if (Wizard.GetDeviceConfig().DeviceType == DeviceTypeEnum.GVIO.ToString())
            {
                devTypeLabel.Text = "GV I/O Live Ingest & Playout";
            }
			else
			{
				devTypeLabel.Text = "Unknown device type";
			}
			// Tests the label text set just above, so this branch runs exactly when the device's
			// Configured flag is true.
			if(configState.Text == "Configured")
			{
				// Selects the Device element whose Hostname attribute equals the shown name; a
				// matching iSCSIInitiatorConfiguration child means iSCSI access.
				string xpath = "/SAN/Device[@Hostname='" + deviceName.Text + "']/DeviceConfiguration/iSCSIInitiatorConfiguration";
				XmlNode srcNode = Wizard.GetSANConfig().SANConfigXmlDoc.SelectSingleNode(xpath);
				if(srcNode != null)
				{
					storageAccessTxt.Text = "This client uses iSCSI to access shared storage";
				}
				else 
				{
					xpath = "/SAN/Device[@Hostname='" + deviceName.Text + "']/DeviceConfiguration/ThirdPartyCIFSConfiguration";
					srcNode = Wizard.GetSANConfig().SANConfigXmlDoc.SelectSingleNode(xpath);
					if(srcNode != null)
					{
						storageAccessTxt.Text = "This client uses SMB (CIFS) to access shared storage";
					}
					else
					{
						// Fibre Channel is chosen only by elimination, when the device has neither
						// an iSCSI nor a CIFS configuration node.
						storageAccessTxt.Text = "This client uses Fiber Channel to access shared storage";
					}
				}
				// A configured Summit shows its write filter as the device reports it; one that
				// cannot be reached shows none.
				if (Wizard.GetDeviceConfig().DeviceType == DeviceTypeEnum.K2SUMMITPRODUCTIONCLIENT.ToString())
				{
					try
					{
						// If GetWriteFilter throws, the two Visible assignments after it are
						// skipped, so the controls stay hidden.
						GetWriteFilter(deviceName.Text);
						writeFilterCheckBox.Visible = true;
						writeFilterButton.Visible = true;
					}
					catch (Exception)
					{
					}
				}
			}
			return true; 
		}

		/// <summary>
		/// Activator.GetObject only builds a proxy for the WriteFilterMgr endpoint; the network is
		/// first used by GetState. GetState signals success through its return value and the state
		/// through the ref argument. A false return shows the checkbox unchecked. Exceptions are
		/// not caught here and reach OnSetActive.
		/// </summary>
		private void GetWriteFilter(string hostName)
		{
			Type oType = typeof(IWriteFilter);
			string url = string.Format("http://{0}:{1}/WriteFilterMgr", hostName, MainForm.sanConfigPort);
			IWriteFilter writeFilter = (IWriteFilter)Activator.GetObject(oType, url);
			bool enabled = false;
				if(!(writeFilter.GetState(ref enabled)))
		{
					enabled = false;
				}
			writeFilterCheckBox.Checked = enabled;
		}

		/// <summary>
		/// Reads the live state and acts only if it differs from the checkbox. Returns true when
		/// the state cannot be read or already matches. Every other path returns false, including a
		/// change that succeeded, a declined prompt and any exception.
		/// </summary>
		private bool SetWriteFilter(string hostName) 
		{
			bool bRetInitio = false;
			bool currEnabled = true;
			try
			{
				Type oType = typeof(IWriteFilter);
				string url = string.Format("http://{0}:{1}/WriteFilterMgr", hostName, MainForm.sanConfigPort);
				IWriteFilter writeFilter = (IWriteFilter)Activator.GetObject(oType, url);
				// A device that cannot report its state gets its write-filter controls disabled
				// and hidden, without a prompt.
				if(!(writeFilter.GetState(ref currEnabled)))
				{
					currEnabled = false;
					writeFilterCheckBox.Enabled = false;
					writeFilterCheckBox.Checked = false;
					writeFilterButton.Enabled = false;
					writeFilterButton.Visible = false;
					return true;
				}

				//if we are actually attemption to change the write filter settings
				if(currEnabled != writeFilterCheckBox.Checked)
				{
					if(MessageBox.Show("You are attempting to change the write filter settings. This will require a reboot. Continue ?", "K2 System Condfiguration", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						if(writeFilterCheckBox.Checked)
						{
							if(writeFilter.Enable())
							{
								// Shutdown shows its own success or failure message, so neither
								// result needs a message here.
								if(Shutdown(hostName))
								{
									bRetInitio = false;
								}
								else
								{
									bRetInitio = false;
								}
							}
							else
							{
								MessageBox.Show("Cannot enable the write filter. Cannot proceed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
								bRetInitio = false;
							}
						}
						else
						{
							if(writeFilter.Disable())
							{
								if(Shutdown(hostName))
								{
									bRetInitio = false;
								}
								else
								{
									bRetInitio = false;
								}
							}
							else
							{
								MessageBox.Show("Cannot disable the write filter. Cannot proceed.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
								bRetInitio = false;
							}
						}
					}
					else
					{
						bRetInitio = false;
					}
				}
				else
				{
					// The states match, so nothing is changed; the user is told the current state,
					// such as "on".
					string currState = currEnabled ? "on" : "off";
					MessageBox.Show("The write filter is already " + currState + ". No changes need to be made to write filter.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
					bRetInitio = true;
				}
			}
			catch (Exception e)
			{
				// Any remoting or connection failure is shown as the raw exception message.
				MessageBox.Show(e.Message);
				bRetInitio = false;
			}
			return bRetInitio;
		}

		/// <summary>
		/// Asks the device's SANDevice remoting object to reboot. Returns false with a warning if
		/// Reboot returns false or any exception occurs, and true with a wait notice otherwise.
		/// </summary>
		private bool Shutdown(string hostname)
		{
			bool bRetInitio = true;
			Type oType = typeof(IDevice);
			string url = string.Format("http://{0}:{1}/SANDevice", hostname, MainForm.sanConfigPort);
			IDevice device = Activator.GetObject(oType, url) as IDevice;
			try
			{
				if(!device.Reboot())
				{
					MessageBox.Show("Unable to reboot the device. Manually reboot the K2 Summit Client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					bRetInitio = false;
				}
				else
				{
					MessageBox.Show("Reboot initiated successfully. Please wait until the device reboots before resuming.", "K2 System Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch(Exception)
			{
				bRetInitio = false;
				MessageBox.Show("Unable to reboot the device. Manually reboot the K2 Summit Client.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			return bRetInitio;
		}

		/// <summary>
		/// Takes the hostname from the wizard's device config rather than the label;
		/// SetWriteFilter's result is ignored because it already reports to the user.
		/// </summary>
		private void writeFilterButton_Click(object sender, System.EventArgs e)
		{
			string hostName = Wizard.GetDeviceConfig().Hostname;
			SetWriteFilter(hostName);
		}
	}

}
