/*
 * Dialog that lists the outcome of each check as a Passed or Failed row and tracks whether all
 * rows passed. AddLine appends rows and clears the flag on any failure; ClearAll empties the list
 * and resets the flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Report of the checks a configuration page has made: one line per step, marked as passed or
	/// failed. The pages clear it, add their lines and show it when a step failed.
	/// </summary>
	public class ValidationReportFrm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListView reportListView;
		private System.Windows.Forms.ColumnHeader statusColumn;
		private System.Windows.Forms.ColumnHeader messageColumn;
		private System.Windows.Forms.Button okButton;
		/// <summary>
		/// Starts true, so an empty report counts as all passed; only ClearAll sets it back after a
		/// failure.
		/// </summary>
		private bool allSuccess = true;

		public ValidationReportFrm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// False once any line has been added as failed since the last ClearAll.
		/// </summary>
		public bool AllSuccess
		{
			get { return allSuccess; }
		}

		public void AddLine(bool success, string text)
		{
			ListViewItem item = new ListViewItem(success ? "Passed" : "Failed");
			item.SubItems.Add(text);
			reportListView.Items.Add(item);
			if (!success)
				allSuccess = false;
		}

		public void ClearAll()
		{
			reportListView.Items.Clear();
			allSuccess = true;
		}

		private void InitializeComponent()
		{
			this.reportListView = new System.Windows.Forms.ListView();
			this.statusColumn = new System.Windows.Forms.ColumnHeader();
			this.messageColumn = new System.Windows.Forms.ColumnHeader();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// reportListView
			// 
			this.reportListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.statusColumn,
				this.messageColumn});
			this.reportListView.FullRowSelect = true;
			this.reportListView.Location = new System.Drawing.Point(8, 8);
			this.reportListView.Name = "reportListView";
			this.reportListView.Size = new System.Drawing.Size(520, 264);
			this.reportListView.TabIndex = 0;
			this.reportListView.View = System.Windows.Forms.View.Details;
			this.statusColumn.Text = "Status";
			this.statusColumn.Width = 60;
			this.messageColumn.Text = "Message";
			this.messageColumn.Width = 440;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(453, 280);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			// 
			// ValidationReportFrm
			// 
			this.AcceptButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(536, 312);
			this.Controls.Add(this.reportListView);
			this.Controls.Add(this.okButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ValidationReportFrm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Validation Report";
			this.ResumeLayout(false);
		}
	}
}
