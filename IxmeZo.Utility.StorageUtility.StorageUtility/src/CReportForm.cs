/*
 * Shows report text read-only in a dialog and hands text back through GetReportContent. The
 * constructor stores the text, Load copies it into the text box, and OK copies the box's text back
 * before closing.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Dialog that shows the content of a report.
    /// </summary>
    public class CReportForm : Form
    {
        private System.Windows.Forms.TextBox reportBox;
        private System.Windows.Forms.Label descriptionLabel;
        private System.Windows.Forms.Button okBtn;

        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Holds the constructor's text until OK replaces it with the text box's contents.
        /// </summary>
        private string m_strReportContent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="strReportContent">report content</param>
        /// <param name="strReportDescription">report short description in one line</param>
        /// <param name="strCaption">title of this window</param>
        public CReportForm(string strReportContent, string strReportDescription, string strCaption)
        {
            // Controls are created first because the description label is set right after.
            this.InitializeComponent();
            this.m_strReportContent = strReportContent;
            this.Text = strCaption;
            this.descriptionLabel.Text = strReportDescription;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.reportBox = new System.Windows.Forms.TextBox();
            this.descriptionLabel = new System.Windows.Forms.Label();
            this.okBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // reportBox
            // 
            this.reportBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right);
            this.reportBox.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,
                ((byte)(0)));
            this.reportBox.HideSelection = false;
            this.reportBox.Location = new System.Drawing.Point(24, 36);
            this.reportBox.Multiline = true;
            this.reportBox.Name = "reportBox";
            this.reportBox.ReadOnly = true;
            this.reportBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.reportBox.Size = new System.Drawing.Size(668, 270);
            this.reportBox.TabIndex = 1;
            this.reportBox.WordWrap = false;
            // 
            // descriptionLabel
            // 
            this.descriptionLabel.AutoSize = true;
            this.descriptionLabel.Location = new System.Drawing.Point(21, 9);
            this.descriptionLabel.Name = "descriptionLabel";
            this.descriptionLabel.Size = new System.Drawing.Size(94, 13);
            this.descriptionLabel.TabIndex = 2;
            this.descriptionLabel.Text = "Content of Report:";
            // 
            // okBtn
            // 
            this.okBtn.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.okBtn.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.okBtn.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.okBtn.Location = new System.Drawing.Point(304, 313);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new System.Drawing.Size(97, 23);
            this.okBtn.TabIndex = 0;
            this.okBtn.Text = "OK";
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            // 
            // CReportForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.AutoScroll = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(704, 348);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.descriptionLabel);
            this.Controls.Add(this.reportBox);
            this.MinimumSize = new System.Drawing.Size(720, 386);
            this.Name = "CReportForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "File System Report";
            this.Load += new System.EventHandler(this.CReportForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void okBtn_Click(object sender, System.EventArgs e)
        {
            // Copied back so GetReportContent returns what the box shows once OK is used.
            this.m_strReportContent = reportBox.Text;
            Close();
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Get report content out when OK button clicked
        /// </summary>
        /// <returns> report content</returns>
        public string GetReportContent()
        {
            // Returns the constructor's text unless OK was clicked, in which case it returns the
            // text box's contents.
            return this.m_strReportContent;
        }

        private void CReportForm_Load(object sender, System.EventArgs e)
        {
            // The text reaches the box on Load, not in the constructor.
            reportBox.Text = this.m_strReportContent;
            // Places the caret after the last character, with nothing selected.
            reportBox.Select(reportBox.Text.Length, 0);
        }
    }
}
