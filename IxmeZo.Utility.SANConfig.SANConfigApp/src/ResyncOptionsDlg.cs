/*
 * A modal dialog that pushes the SAN configuration on disk into the K2 config data store. Sync Now
 * loads the main SAN config file and requests an asynchronous resync of the SAN list, either
 * overwriting the list or adding to it. It then sends each listed SAN's own XML file to the store.
 * Errors are logged and not shown to the user.
 */
using System;
using System.Windows.Forms;
using System.Xml;

using IxmeZo.Utility.SANConfig.CommonLib;
using Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class ResyncOptionsDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.RadioButton radioOverwrite;
		private System.Windows.Forms.RadioButton radioAddOnly;
		private System.Windows.Forms.Label labelSync;
		private System.Windows.Forms.Label labelRefresh;
		private System.Windows.Forms.Button btnSyncNow;
		private System.Windows.Forms.Button btnCancel;
		private System.ComponentModel.IContainer components;

		private Logger log = new Logger();

		public ResyncOptionsDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}


		private void btnSync_Click(object sender, System.EventArgs e)
		{
			// Overwrite is the default because radioOverwrite starts checked; its negation is
			// passed below as the add-only flag, so picking the second option keeps previously
			// configured SANs.
			bool overwrite = radioOverwrite.Checked;

			XmlDocument xDoc = null;
			IK2ConfigDataStoreAgent agent = null;
			try
			{
				xDoc = new XmlDocument();
				agent = new K2ConfigDataStoreAgent();

				// Load the san config file
				xDoc.Load( CommonLib.Utils.sanConfigFile );

				// Initiate an async call to resync the SAN list in the data store
				agent.ResyncSANListFromStoreAsync( xDoc.InnerXml, !overwrite, null );
				// Each System element's Name attribute names a per-SAN file: Name "SAN1" gives
				// SAN1.xml inside sanConfigFileDir, whose full XML is saved to the store under the
				// bare file name.
				XmlNodeList sansInFile = xDoc.DocumentElement.SelectNodes( "KnownSystems/System" );
				foreach( XmlElement sanNode in sansInFile )
				{
					String sansFilename = String.Format("{0}.xml", sanNode.GetAttribute("Name") );
					String sanConfigFileName = String.Format("{0}\\{1}", CommonLib.Utils.sanConfigFileDir, sansFilename );

					XmlDocument		sanXDoc = new XmlDocument();;

					// Load the san config file
					sanXDoc.Load( sanConfigFileName );
					agent.SaveDataToStoreAsync( sansFilename, sanXDoc.OuterXml, null );
				}
			}
			catch(Exception ex)
			{
				// Failures are only logged. A failure partway through the loop leaves later SAN
				// files unsent after the list resync was already requested, and the Sync Now
				// button still closes the dialog with OK.
				log.Write("Exception resyncing SAN list. Error: " + ex.Message, Logger.EventSeverity.Error );
				if( ex.InnerException != null )
				{
					log.Write("Inner Exception  :" + ex.InnerException.Message, Logger.EventSeverity.Error );
				}
			}

		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null ) 
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.radioOverwrite = new System.Windows.Forms.RadioButton();
			this.radioAddOnly = new System.Windows.Forms.RadioButton();
			this.labelSync = new System.Windows.Forms.Label();
			this.btnSyncNow = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.labelRefresh = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// radioOverwrite
			// 
			this.radioOverwrite.Checked = true;
			this.radioOverwrite.Location = new System.Drawing.Point(12, 32);
			this.radioOverwrite.Name = "radioOverwrite";
			this.radioOverwrite.Size = new System.Drawing.Size(385, 24);
			this.radioOverwrite.TabIndex = 4;
			this.radioOverwrite.TabStop = true;
			this.radioOverwrite.Text = "Overwrite the list and remove any previously configured K2 SANs";
			// 
			// radioAddOnly
			// 
			this.radioAddOnly.Location = new System.Drawing.Point(12, 62);
			this.radioAddOnly.Name = "radioAddOnly";
			this.radioAddOnly.Size = new System.Drawing.Size(385, 24);
			this.radioAddOnly.TabIndex = 5;
			this.radioAddOnly.Text = "Add to the list and retain any previously configured K2 SANs";
			// 
			// labelSync
			// 
			this.labelSync.AutoSize = true;
			this.labelSync.Location = new System.Drawing.Point(9, 9);
			this.labelSync.Name = "labelSync";
			this.labelSync.Size = new System.Drawing.Size(461, 13);
			this.labelSync.TabIndex = 1;
			this.labelSync.Text = "How do you want to synchronize the list of K2 SANs in the STRATUS Control Panel ap" +
    "plication?";
			// 
			// btnSyncNow
			// 
			this.btnSyncNow.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnSyncNow.Location = new System.Drawing.Point(317, 132);
			this.btnSyncNow.Name = "btnSyncNow";
			this.btnSyncNow.Size = new System.Drawing.Size(112, 23);
			this.btnSyncNow.TabIndex = 2;
			this.btnSyncNow.Text = "Sync Now";
			this.btnSyncNow.UseVisualStyleBackColor = true;
			this.btnSyncNow.Click += new System.EventHandler(this.btnSync_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(435, 132);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// labelRefresh
			// 
			this.labelRefresh.AutoSize = true;
			this.labelRefresh.Location = new System.Drawing.Point(9, 99);
			this.labelRefresh.Name = "labelRefresh";
			this.labelRefresh.Size = new System.Drawing.Size(382, 13);
			this.labelRefresh.TabIndex = 6;
			this.labelRefresh.Text = "After synchronization, refresh the list in the STRATUS Control Panel application" +
    ".";
			// 
			// ResyncOptionsDlg
			// 
			this.ClientSize = new System.Drawing.Size(522, 167);
			this.Controls.Add(this.labelRefresh);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnSyncNow);
			this.Controls.Add(this.labelSync);
			this.Controls.Add(this.radioOverwrite);
			this.Controls.Add(this.radioAddOnly);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ResyncOptionsDlg";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Synch to STRATUS Control Panel";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
