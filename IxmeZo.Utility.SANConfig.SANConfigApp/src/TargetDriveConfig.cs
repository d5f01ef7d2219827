/*
 * A modal dialog that lists a bridge server's drives in two boxes: those exposed as iSCSI targets
 * and those that are not. BridgeServer and Log must be set before the form loads, since Load uses
 * the server name and the error paths write to the log. On Load the form builds a remote IBridge
 * proxy for that server, and EnumerateDrives fills both list boxes and the backing ArrayLists,
 * whose sizes the two count properties report. exposeBtn_Click asks the bridge to configure media
 * drives as targets and re-enumerates on success. Failures are logged and shown as placeholder
 * entries rather than thrown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Dialog listing the drives exposed and not exposed as iSCSI targets.
	/// </summary>
	public class TargetDriveConfig : System.Windows.Forms.Form
	{
		/// <summary>
		/// Remote proxy created in TargetDriveConfig_Load; every bridge call goes through it.
		/// </summary>
		IxmeZo.Utility.SANConfig.SANServerInterface.IBridge svrBrIf;
		IxmeZo.Utility.SANConfig.CommonLib.Logger log;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ListBox exposedList;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListBox unexposedList;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button closeBtn;
		private System.ComponentModel.Container components = null;

		string bridgeServer = "";
		/// <summary>
		/// Both lists are passed by reference to the bridge, so after an enumeration they hold
		/// whatever lists the call left; both start empty.
		/// </summary>
		ArrayList exposedDr = new ArrayList();
		ArrayList unexposedDr = new ArrayList();

		public TargetDriveConfig()
		{
			// Required for Windows Form Designer support
			InitializeComponent();
		}

		//**************************************************************************
		//*	<property> ExposedDriveCount
		//*	
		//*	<funcprops>
		//*		<funcType> public</funcType>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		public int ExposedDriveCount
		{
			// Reflects exposedDr as left by the last enumeration, and is 0 before the form loads.
			get {return exposedDr.Count;}
		}

		//**************************************************************************
		//*	<property> UnexposedDriveCount
		//*	
		//*	<funcprops>
		//*		<funcType> public</funcType>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		public int UnexposedDriveCount
		{
			get {return unexposedDr.Count;}
		}

		//**************************************************************************
		//*	<property> BridgeServer
		//*	
		//*	<funcprops>
		//*		<funcType> public</funcType>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		public string BridgeServer
		{
			// Write-only. With the default empty string, the URL built on Load has no host part.
			set { bridgeServer = value; }
		}

		//**************************************************************************
		//*	<property> Log
		//*	
		//*	<funcprops>
		//*		<funcType> public</funcType>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		public IxmeZo.Utility.SANConfig.CommonLib.Logger Log
		{
			// Write-only. EnumerateDrives and exposeBtn_Click call log.Write on errors, so it must
			// be set before either of them can fail.
			set {log = value;}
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

		#region Windows Form Designer generated code

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.unexposedList = new System.Windows.Forms.ListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.exposedList = new System.Windows.Forms.ListBox();
			this.closeBtn = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.unexposedList);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.exposedList);
			this.groupBox1.Location = new System.Drawing.Point(8, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(424, 192);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = " iSCSI target drives";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 112);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(192, 23);
			this.label2.TabIndex = 3;
			this.label2.Text = "Drives not exposed as iSCSI targets :";
			// 
			// unexposedList
			// 
			this.unexposedList.Location = new System.Drawing.Point(208, 106);
			this.unexposedList.Name = "unexposedList";
			this.unexposedList.Size = new System.Drawing.Size(200, 69);
			this.unexposedList.TabIndex = 2;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 26);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(176, 23);
			this.label1.TabIndex = 1;
			this.label1.Text = "Drives exposed as iSCSI targets :";
			// 
			// exposedList
			// 
			this.exposedList.Location = new System.Drawing.Point(208, 18);
			this.exposedList.Name = "exposedList";
			this.exposedList.Size = new System.Drawing.Size(200, 69);
			this.exposedList.TabIndex = 0;
			// 
			// closeBtn
			// 
			this.closeBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeBtn.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.closeBtn.Location = new System.Drawing.Point(8, 224);
			this.closeBtn.Name = "closeBtn";
			this.closeBtn.TabIndex = 2;
			this.closeBtn.Text = "&Close";
			// 
			// TargetDriveConfig
			// 
			this.AcceptButton = this.closeBtn;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.closeBtn;
			this.ClientSize = new System.Drawing.Size(440, 266);
			this.ControlBox = false;
			this.Controls.Add(this.closeBtn);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TargetDriveConfig";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "iSCSI Target Drives";
			this.Load += new System.EventHandler(this.TargetDriveConfig_Load);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#endregion

		//**************************************************************************
		//*	<method> Event handler TargetDriveConfig_Load
		//*	
		//*	<funcprops>
		//*		<funcType> private</funcType>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		private void TargetDriveConfig_Load(object sender, System.EventArgs e)
		{
			//*  Create a remote object of GvsBridges using the "Bridge" interface
			Type IBridgeType = typeof(SANServerInterface.IBridge);
			string uriName = String.Format("http://{0}:{1}/Bridge", bridgeServer, MainForm.sanConfigPort);
			// Activator.GetObject only builds a remoting proxy and contacts no server. An
			// unreachable host therefore surfaces on the first call inside EnumerateDrives, where
			// it is caught.
			svrBrIf = Activator.GetObject(IBridgeType, uriName) as IxmeZo.Utility.SANConfig.SANServerInterface.IBridge;
			//*	enumerate drives
			EnumerateDrives();
		}

		//**************************************************************************
		//*	<method> EnumerateDrives
		//*	
		//*	<funcprops>
		//*		<funcType> Private</funcType>
		//*		<virtual></virtual>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		private bool EnumerateDrives()
		{
			bool ret = true;
			// Without a proxy the boxes are left as they are and false is returned.
			if (svrBrIf == null)
				return false;
			// Both boxes are cleared first so that a repeat enumeration replaces their contents
			// instead of appending to them.
			exposedList.Items.Clear();
			unexposedList.Items.Clear();
			try
			{
				if (svrBrIf.EnumerateiSCSIMediaDrives(ref exposedDr, ref unexposedDr) == true)
				{
					// Each drive string becomes one list entry, in the order the bridge returned
					// them.
					if (exposedDr.Count > 0)
					{
						foreach (string s in exposedDr)
							exposedList.Items.Add(s);
					}

					if (unexposedDr.Count > 0)
					{
						foreach (string s in unexposedDr)
							unexposedList.Items.Add(s);
					}
				}
				else
				{
					// A false result from the bridge puts a placeholder in both boxes, while
					// exposedDr and unexposedDr keep whatever the call left in them.
					ret = false;
					exposedList.Items.Add("<Cannot get target drive information>");
					unexposedList.Items.Add("<Cannot get target drive information>");
				}
			}
			catch (Exception ex)
			{
				// Exceptions from the remote call, including connection failures, are logged and
				// then handled like a false result.
				log.Write(ex.Message);
				exposedList.Items.Add("<Cannot get target drive information>");
				unexposedList.Items.Add("<Cannot get target drive information>");
				ret = false;
			}

			// True only when the bridge call succeeded without an exception.
			return ret;
		}

		//**************************************************************************
		//*	<method> Event handler exposeBtn_Click
		//*	
		//*	<funcprops>
		//*		<funcType> private</funcType>
		//*	</funcprops>
		//*	
		//*	<remarks>
		//*	</remarks>
		//**************************************************************************
		private void exposeBtn_Click(object sender, System.EventArgs e)
		{
			// Out values filled by the bridge; this handler doesn't read them after the call.
			int drivesMountedAsiSCSI = 0;
			int dFoundCount = 0;
			if (svrBrIf != null)
			{
				try
				{
					// On success the boxes are refreshed before the reboot notice is shown.
					if (svrBrIf.ConfigureiSCSIMediaDrives(out drivesMountedAsiSCSI, out dFoundCount) == true)
					{
						EnumerateDrives();
						MessageBox.Show("iSCSI media drive targets have been successfully modified. Reboot the server for changes to take effect.");
					}
					else
						MessageBox.Show("Could not add media drives as iSCSI targets.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				catch (Exception ex)
				{
					// An exception is only logged; unlike a false result, no message box tells the
					// user.
					log.Write(ex.Message);
				}
			}
		}

	}
}
