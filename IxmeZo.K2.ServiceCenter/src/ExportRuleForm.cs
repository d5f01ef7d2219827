/*
 * Collects one export rule in a fixed dialog, with OK and Cancel also mapped to Enter and Escape.
 * After ShowDialog, the caller calls GetExportRule, which builds an ExportRule with a fresh Source
 * and Destination from the controls. It returns null instead when a required field is blank.
 * Clicking OK checks nothing, so that null reaches the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.K2.ServiceCenter
{
	/// <summary>
	/// Asks for one HotBinExport rule: the K2 bin to watch and the folder and file type that its
	/// new clips are exported to.
	/// </summary>
	public class ExportRuleForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblBin;
		private System.Windows.Forms.Label lblCriteria;
		private System.Windows.Forms.Label lblFolder;
		private System.Windows.Forms.Label lblType;
		private System.Windows.Forms.Label lblOption;
		private System.Windows.Forms.TextBox tbxBin;
		private System.Windows.Forms.CheckBox chkSubBins;
		private System.Windows.Forms.TextBox tbxCriteria;
		private System.Windows.Forms.TextBox tbxFolder;
		private System.Windows.Forms.ComboBox cbxType;
		private System.Windows.Forms.TextBox tbxOption;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		public ExportRuleForm()
		{
			InitializeComponent();
			// Starts on the first file type; the combo box keeps its default editable style, so
			// other text can be typed in.
			cbxType.SelectedIndex = 0;
		}

		private void InitializeComponent()
		{
			this.lblBin = new System.Windows.Forms.Label();
			this.lblCriteria = new System.Windows.Forms.Label();
			this.lblFolder = new System.Windows.Forms.Label();
			this.lblType = new System.Windows.Forms.Label();
			this.lblOption = new System.Windows.Forms.Label();
			this.tbxBin = new System.Windows.Forms.TextBox();
			this.chkSubBins = new System.Windows.Forms.CheckBox();
			this.tbxCriteria = new System.Windows.Forms.TextBox();
			this.tbxFolder = new System.Windows.Forms.TextBox();
			this.cbxType = new System.Windows.Forms.ComboBox();
			this.tbxOption = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblBin
			// 
			this.lblBin.Location = new System.Drawing.Point(16, 18);
			this.lblBin.Name = "lblBin";
			this.lblBin.Size = new System.Drawing.Size(112, 16);
			this.lblBin.Text = "Source K2 Bin:";
			// 
			// tbxBin
			// 
			this.tbxBin.Location = new System.Drawing.Point(136, 16);
			this.tbxBin.Name = "tbxBin";
			this.tbxBin.Size = new System.Drawing.Size(200, 20);
			this.tbxBin.TabIndex = 0;
			this.tbxBin.Text = "V:/default";
			// 
			// chkSubBins
			// 
			this.chkSubBins.Location = new System.Drawing.Point(136, 44);
			this.chkSubBins.Name = "chkSubBins";
			this.chkSubBins.Size = new System.Drawing.Size(200, 20);
			this.chkSubBins.TabIndex = 1;
			this.chkSubBins.Text = "Include sub bins";
			// 
			// lblCriteria
			// 
			this.lblCriteria.Location = new System.Drawing.Point(16, 74);
			this.lblCriteria.Name = "lblCriteria";
			this.lblCriteria.Size = new System.Drawing.Size(112, 16);
			this.lblCriteria.Text = "Criteria:";
			// 
			// tbxCriteria
			// 
			this.tbxCriteria.Location = new System.Drawing.Point(136, 72);
			this.tbxCriteria.Name = "tbxCriteria";
			this.tbxCriteria.Size = new System.Drawing.Size(200, 20);
			this.tbxCriteria.TabIndex = 2;
			// 
			// lblFolder
			// 
			this.lblFolder.Location = new System.Drawing.Point(16, 106);
			this.lblFolder.Name = "lblFolder";
			this.lblFolder.Size = new System.Drawing.Size(112, 16);
			this.lblFolder.Text = "Destination Folder:";
			// 
			// tbxFolder
			// 
			this.tbxFolder.Location = new System.Drawing.Point(136, 104);
			this.tbxFolder.Name = "tbxFolder";
			this.tbxFolder.Size = new System.Drawing.Size(200, 20);
			this.tbxFolder.TabIndex = 3;
			// 
			// lblType
			// 
			this.lblType.Location = new System.Drawing.Point(16, 138);
			this.lblType.Name = "lblType";
			this.lblType.Size = new System.Drawing.Size(120, 16);
			this.lblType.Text = "Generated File Type:";
			// 
			// cbxType
			// 
			this.cbxType.Items.AddRange(new object[] {
			"MXF",
			"P2"});
			this.cbxType.Location = new System.Drawing.Point(136, 136);
			this.cbxType.Name = "cbxType";
			this.cbxType.Size = new System.Drawing.Size(200, 21);
			this.cbxType.TabIndex = 4;
			// 
			// lblOption
			// 
			this.lblOption.Location = new System.Drawing.Point(16, 170);
			this.lblOption.Name = "lblOption";
			this.lblOption.Size = new System.Drawing.Size(112, 16);
			this.lblOption.Text = "Option:";
			// 
			// tbxOption
			// 
			this.tbxOption.Location = new System.Drawing.Point(136, 168);
			this.tbxOption.Name = "tbxOption";
			this.tbxOption.Size = new System.Drawing.Size(200, 20);
			this.tbxOption.TabIndex = 5;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(136, 208);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(88, 24);
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(248, 208);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(88, 24);
			this.btnCancel.TabIndex = 7;
			this.btnCancel.Text = "Cancel";
			// 
			// ExportRuleForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(352, 248);
			this.Controls.Add(this.lblBin);
			this.Controls.Add(this.tbxBin);
			this.Controls.Add(this.chkSubBins);
			this.Controls.Add(this.lblCriteria);
			this.Controls.Add(this.tbxCriteria);
			this.Controls.Add(this.lblFolder);
			this.Controls.Add(this.tbxFolder);
			this.Controls.Add(this.lblType);
			this.Controls.Add(this.cbxType);
			this.Controls.Add(this.lblOption);
			this.Controls.Add(this.tbxOption);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ExportRuleForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Export Rule";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Returns the rule entered, or null when the bin, the folder or the type is empty.
		/// </summary>
		public ExportRule GetExportRule()
		{
			// Only bin, folder and type are required, and whitespace alone counts as blank.
			// Criteria and option pass through untrimmed and may be empty.
			if (tbxBin.Text.Trim().Length == 0 || tbxFolder.Text.Trim().Length == 0 || cbxType.Text.Trim().Length == 0)
			{
				return null;
			}

			ExportRule rule = new ExportRule();
			rule.source = new Source();
			rule.source.bin = tbxBin.Text.Trim();
			rule.source.includeSubBins = chkSubBins.Checked ? "1" : "0";
			rule.source.rule = tbxCriteria.Text;
			rule.destination = new Destination();
			rule.destination.folder = tbxFolder.Text.Trim();
			rule.destination.type = cbxType.Text.Trim();
			rule.destination.option = tbxOption.Text;
			return rule;
		}
	}
}
