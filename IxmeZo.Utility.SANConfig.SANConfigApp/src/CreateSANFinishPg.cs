/*
 * Fills a read-only summary each time the wizard activates this page. OnSetActive reads the
 * descriptor from the hosting wizard, writes its name, type and redundancy into the label and
 * lists each /SAN/Device element of its XML, so the page shows whatever the earlier pages left
 * there.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Last page of the New K2 System wizard: shows the system and the devices the two earlier
	/// pages put into its XML. Finish hands the descriptor back to the tree view, which saves it.
	/// </summary>
	public class CreateSANFinishPg : WizardPage
	{
		private System.Windows.Forms.Label titleLabel;
		private System.Windows.Forms.Label summaryLabel;
		private System.Windows.Forms.ListView deviceListView;
		private System.Windows.Forms.ColumnHeader typeColumn;
		private System.Windows.Forms.ColumnHeader hostColumn;

		public CreateSANFinishPg()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.titleLabel = new System.Windows.Forms.Label();
			this.summaryLabel = new System.Windows.Forms.Label();
			this.deviceListView = new System.Windows.Forms.ListView();
			this.typeColumn = new System.Windows.Forms.ColumnHeader();
			this.hostColumn = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			this.titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
			this.titleLabel.Location = new System.Drawing.Point(16, 16);
			this.titleLabel.Size = new System.Drawing.Size(520, 24);
			this.titleLabel.Text = "Completing the New K2 System wizard";
			this.summaryLabel.Location = new System.Drawing.Point(16, 48);
			this.summaryLabel.Name = "summaryLabel";
			this.summaryLabel.Size = new System.Drawing.Size(520, 48);
			this.deviceListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.typeColumn, this.hostColumn });
			this.deviceListView.Location = new System.Drawing.Point(16, 100);
			this.deviceListView.Name = "deviceListView";
			this.deviceListView.Size = new System.Drawing.Size(520, 188);
			this.deviceListView.View = System.Windows.Forms.View.Details;
			this.typeColumn.Text = "Device type";
			this.typeColumn.Width = 200;
			this.hostColumn.Text = "Name";
			this.hostColumn.Width = 300;
			this.Controls.Add(this.titleLabel);
			this.Controls.Add(this.summaryLabel);
			this.Controls.Add(this.deviceListView);
			this.Name = "CreateSANFinishPg";
			this.ResumeLayout(false);
		}

		protected internal override bool OnSetActive()
		{
			if (!base.OnSetActive())
				return false;

			Wizard.SetWizardButtons(WizardButton.Back | WizardButton.Finish);
			Wizard.Text = "New K2 system - Finish";

			SANDescriptor sanDesc = Wizard.GetSANConfig();
			// {1} is the line break and is used twice; {3} adds ", redundant" only for a redundant
			// system, giving e.g. "Type: X, redundant".
			summaryLabel.Text = String.Format("Name: {0}{1}Type: {2}{3}{1}Click Finish to create the K2 system.",
				sanDesc.SANName, Environment.NewLine, sanDesc.SANType, sanDesc.Redundant ? ", redundant" : "");
			// Clearing first keeps rows from piling up when the user goes Back and returns.
			deviceListView.Items.Clear();
			foreach (XmlElement dev in sanDesc.SANConfigXmlDoc.SelectNodes("/SAN/Device"))
			{
				ListViewItem item = new ListViewItem(dev.GetAttribute("DeviceType"));
				item.SubItems.Add(dev.GetAttribute("Hostname"));
				deviceListView.Items.Add(item);
			}
			return true;
		}
	}
}
