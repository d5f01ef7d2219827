using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Modal progress window shown while a worker thread runs a long step. The worker's
    /// completion and error handlers close it, which ends ShowDialog.
    /// </summary>
    public class ProgressBarForm : Form
    {
        private Label textLabel;
        private ProgressBar progressBar;

        public ProgressBarForm()
        {
            textLabel = new Label();
            progressBar = new ProgressBar();
            SuspendLayout();
            textLabel.Location = new Point(12, 12);
            textLabel.Size = new Size(376, 36);
            progressBar.Location = new Point(12, 52);
            progressBar.Size = new Size(376, 20);
            progressBar.Style = ProgressBarStyle.Marquee;
            ClientSize = new Size(400, 84);
            Controls.Add(textLabel);
            Controls.Add(progressBar);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "K2 System Configuration";
            ResumeLayout(false);
        }

        public void SetText(string text)
        {
            textLabel.Text = text;
        }
    }
}
