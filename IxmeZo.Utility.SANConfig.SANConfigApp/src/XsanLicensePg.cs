/*
 * A wizard page that reads a Mac client's Xsan registration, lets the user edit it and registers
 * changes on the device. OnSetActive takes the SAN descriptor and device from the host and fills
 * the fields unless the OS is too new, in which case it disables them. Both Next and Check run
 * CheckXsanLicenseInformation, which records failures in a shared report. A successful Next
 * appends an XsanLicenseInformation element once. OnKillActive writes its attributes and hands the
 * descriptor and device back to the host.
 */
using System;
using System.Xml;
using System.Windows.Forms;
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class XsanLicensePg : WizardPage
	{
		private SANDescriptor sanDesc;
		private MacClient device;
		private XsanLicenseConfiguration xsanConfig;
		/// <summary>
		/// Guards CreateLicensingClientNode so the license element is appended at most once per
		/// page instance, even when Next is pressed repeatedly.
		/// </summary>
		private bool xmlNodeCreated;
		ValidationReportFrm report = new ValidationReportFrm();
		/// <summary>
		/// These hold the last values read from or registered to the device;
		/// CheckXsanLicenseInformation compares the text boxes with them to decide whether
		/// registration is needed.
		/// </summary>
		private string serialNumber = string.Empty;
		private string registeredTo = string.Empty;
		private string organization = string.Empty;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button checkButton;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox serialTextBox;
		private System.Windows.Forms.TextBox registeredToBox;
		private System.Windows.Forms.TextBox organizationBox;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public XsanLicensePg()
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
			this.registeredToBox = new System.Windows.Forms.TextBox();
			this.organizationBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.checkButton = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.serialTextBox = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// registeredToBox
			// 
			this.registeredToBox.Location = new System.Drawing.Point(192, 112);
			this.registeredToBox.Name = "registeredToBox";
			this.registeredToBox.Size = new System.Drawing.Size(112, 20);
			this.registeredToBox.TabIndex = 0;
			this.registeredToBox.Text = "";
			// 
			// organizationBox
			// 
			this.organizationBox.Location = new System.Drawing.Point(192, 152);
			this.organizationBox.Name = "organizationBox";
			this.organizationBox.Size = new System.Drawing.Size(112, 20);
			this.organizationBox.TabIndex = 1;
			this.organizationBox.Text = "";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(104, 112);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 24);
			this.label1.TabIndex = 2;
			this.label1.Text = "Registered To";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(112, 152);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "Organization";
			// 
			// checkButton
			// 
			this.checkButton.Location = new System.Drawing.Point(472, 296);
			this.checkButton.Name = "checkButton";
			this.checkButton.TabIndex = 4;
			this.checkButton.Text = "Check";
			this.checkButton.Click += new System.EventHandler(this.checkButton_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.serialTextBox);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.registeredToBox);
			this.groupBox1.Controls.Add(this.organizationBox);
			this.groupBox1.Location = new System.Drawing.Point(8, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(544, 264);
			this.groupBox1.TabIndex = 5;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Xsan Licensing Information";
			// 
			// serialTextBox
			// 
			this.serialTextBox.Location = new System.Drawing.Point(192, 72);
			this.serialTextBox.Name = "serialTextBox";
			this.serialTextBox.Size = new System.Drawing.Size(304, 20);
			this.serialTextBox.TabIndex = 6;
			this.serialTextBox.Text = "";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(104, 72);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(80, 23);
			this.label4.TabIndex = 5;
			this.label4.Text = "Serial Number";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(32, 24);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(304, 32);
			this.label3.TabIndex = 4;
			this.label3.Text = "Xsan will be licensed with the information listed here.";
			// 
			// XsanLicensePg
			// 
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.checkButton);
			this.Name = "XsanLicensePg";
			this.Size = new System.Drawing.Size(556, 376);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		protected internal override bool OnSetActive()
		{
			if(! base.OnSetActive())
				return false;

			// get SAN descriptor
			sanDesc = Wizard.GetSANConfig();
			// The host's device must be a MacClient, because the next line dereferences the cast
			// result outside the try block.
			device = Wizard.GetDeviceConfig() as MacClient;
			xsanConfig = device.XsanLicenseInformation;
			if( Wizard.IsNavigableWizard )
			{
				this.checkButton.Enabled = true;
				Wizard.SetWizardButtons( WizardButton.Back | WizardButton.Next );
				Wizard.Text = "Xsan Licensing Information - "+ device.Hostname;
			}
			try
			{
				// For 10.6 and lower, the current registration is read into the cached fields and
				// shown. For newer or undeterminable versions, the fields are disabled instead.
				if( ! IsNewOS() )
				{
					// get the serial number from the device
					xsanConfig.GetXsanRegistration( ref serialNumber, ref registeredTo, ref organization );
					serialTextBox.Text = serialNumber;
					registeredToBox.Text = registeredTo;
					organizationBox.Text = organization;
				}
				else
				{
					this.serialTextBox.Enabled = false;
					this.registeredToBox.Enabled = false;
					this.organizationBox.Enabled = false;
					this.label3.Text = "XSan does not need to be licenced for OS X 10.7 and higher.";
				}
			}
			catch (Exception ex)
			{
				// On failure the page still returns true, with the message left in
				// receiveFocusMessage and all inputs disabled; in navigable mode only Back is
				// enabled.
				receiveFocusMessage = string.Format("Unable to retrieve the Xsan licensing information from '{0}'. Please check the name of the device and connectivity to the machine.",device.Hostname);
				if( Wizard.IsNavigableWizard )
				{
					string fullMsg = ex.ToString();
					// Keeps only the exception text before the first inner-trace end marker,
					// dropping the outer stack trace that follows it.
					if ( fullMsg.Contains("--- End of inner") )
						fullMsg = fullMsg.Substring(0,fullMsg.IndexOf("--- End of inner") );
					receiveFocusMessage = string.Format("Unable to retrieve the Xsan licensing information from '{0}'. Please check the name of the device and connectivity to the machine. {1}",device.Hostname, fullMsg);
					Wizard.SetWizardButtons(WizardButton.Back);
				}
				this.checkButton.Enabled = false;
				this.serialTextBox.Enabled = false;
				this.registeredToBox.Enabled = false;
				this.organizationBox.Enabled = false;
				return true;
			}
			return true;
		}

		protected internal override String OnWizardNext()
		{
			// The report is cleared first so that lines from an earlier Check or Next don't count.
			// The method returns an empty string when every check passed and null after showing
			// the failed lines.
			report.ClearAll();
			CheckXsanLicenseInformation();
			if( report.AllSuccess )
			{
				CreateLicensingClientNode();
				return "";
			}
			else
			{
				report.ShowDialog();
				return null;
			}
		}

		protected internal override bool OnKillActive()
		{
			// Acts only after OnSetActive has loaded both objects. The XPath picks this device's
			// license element by Hostname, which CreateLicensingClientNode appends on a successful
			// Next. The serial attribute is always written as NA, while registeredTo and
			// organization take the cached values.
			if( sanDesc != null && device != null ) 
			{
				// see if the xsan license node exists
				string xpathStr = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration/XsanLicenseInformation", device.Hostname );
				XmlElement el = sanDesc.SANConfigXmlDoc.SelectSingleNode( xpathStr ) as XmlElement;
				if( el != null ) 
				{
					el.SetAttribute("serial", "NA" );
					el.SetAttribute("registeredTo", registeredTo );
					el.SetAttribute("organization", organization );
				}
				Wizard.SetSANConfig(sanDesc);
				Wizard.SetDeviceConfig(device);
			}
			return true;
		}

		/// <summary>
		/// Returns true unless the version parses with major of 10 or less and minor of 6 or less.
		/// For example, "10.6.8" gives false, while "10.7" and "10.8.1" give true. A failed query
		/// or an empty, single-part or non-numeric version also gives true.
		/// </summary>
		private bool IsNewOS() // OS too new?
		{
			//Check General Info
			bool result = true;
			string OS_Type = string.Empty;
			string OS_Version = string.Empty;
			if (device.SoftwareConfiguration.GetOperatingSystemInformation(ref OS_Type, ref OS_Version))
			{
				if (OS_Version == null || OS_Version == string.Empty)
					return result;

				string[] versionArray = OS_Version.Split('.'); //10.8.1
				if (versionArray.Length <= 1)
					return result;

				try
				{
					int Major = int.Parse(versionArray[0]); //10
					int Minor = int.Parse(versionArray[1]); //8

					if (Major <= 10 && Minor <= 6)
						result = false; //NOT too new
				}
				catch
				{
					// OS_Version cannot be determined by program
				}
			}
			return result;
		}

		private void CreateLicensingClientNode()
		{
			if( ! xmlNodeCreated )
			{
				// see if the xsan license node exists
				string xpathStr = string.Format("/SAN/Device[@Hostname='{0}']/DeviceConfiguration", device.Hostname );
				XmlElement el = sanDesc.SANConfigXmlDoc.SelectSingleNode( xpathStr ) as XmlElement;
				XmlElement xsanLicenseEl = sanDesc.SANConfigXmlDoc.CreateElement( "XsanLicenseInformation" );
				XmlAttribute attr = null;
				XmlAttribute serial = null;
				XmlAttribute registered = null;

				attr = sanDesc.SANConfigXmlDoc.CreateAttribute("serial" );
				xsanLicenseEl.Attributes.SetNamedItem( attr );
				serial = sanDesc.SANConfigXmlDoc.CreateAttribute("registeredTo" );
				xsanLicenseEl.Attributes.SetNamedItem( serial );
				registered = sanDesc.SANConfigXmlDoc.CreateAttribute("organization" );
				xsanLicenseEl.Attributes.SetNamedItem( registered );
		
				el.AppendChild( xsanLicenseEl );
				xmlNodeCreated = true;
			}
		}

		private void CheckXsanLicenseInformation()
		{
			try
			{
				if( ! IsNewOS() )
				{
					// Registration runs only when a trimmed field differs from its cached value.
					// The cache is updated before the call, so a later check with unchanged
					// entries does not register again.
					if ( serialNumber.Trim() != serialTextBox.Text.Trim() 
						|| registeredTo.Trim() != registeredToBox.Text.Trim() 
						|| organization.Trim() != organizationBox.Text.Trim() )
					{
						// need a valid fs name to register
						string fsname = sanDesc.GetFsName(0);
						if ( fsname == string.Empty )
							fsname = "default";
						serialNumber = serialTextBox.Text.Trim();
						registeredTo = registeredToBox.Text.Trim();
						organization = organizationBox.Text.Trim();
						if (! xsanConfig.RegisterXsanEX( serialNumber, registeredTo, organization, fsname))
						{
							report.AddLine(false, "Could not register Xsan. Check the log on the client for more details.");
							return ;
						}
					}
					else if( serialNumber == string.Empty )
					{
						report.AddLine(false, "A serial number must be entered.");
						return ;
					}
				}
			}
			catch ( Exception ex )
			{
				// Exceptions are not added to the report. The message goes to receiveFocusMessage,
				// and in navigable mode only Back is offered and Check is disabled.
				receiveFocusMessage = string.Format("Unable to check the Xsan licensing information from '{0}'. Please check the name of the device and connectivity to the machine."
					+ " {1}",device.Hostname , ex.ToString() );
				if( Wizard.IsNavigableWizard )
				{
					Wizard.SetWizardButtons(WizardButton.Back);
					this.checkButton.Enabled = false;
				}
			}
		}

		/// <summary>
		/// Runs the same check as Next but always shows the report, adding a success line when
		/// nothing failed.
		/// </summary>
		private void checkButton_Click(object sender, System.EventArgs e)
		{
			report.ClearAll();
			CheckXsanLicenseInformation();
			if( report.AllSuccess )
				report.AddLine(true, "All checks passed successfully.");
			report.ShowDialog();
		}
	}
}
