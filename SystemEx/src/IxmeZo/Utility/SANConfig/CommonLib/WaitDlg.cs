using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Modeless "please wait" window shown while a long call to a device runs on the UI thread.
    /// The caller shows it, calls Update() so it paints, changes WaitText as the work goes on and
    /// closes it at the end.
    /// </summary>
    public class WaitDlg : Form
    {
        private Label waitLabel;

        public WaitDlg()
        {
            waitLabel = new Label();
            SuspendLayout();
            waitLabel.Location = new Point(12, 12);
            waitLabel.Size = new Size(376, 40);
            waitLabel.TextAlign = ContentAlignment.MiddleCenter;
            ClientSize = new Size(400, 64);
            Controls.Add(waitLabel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Please wait";
            ResumeLayout(false);
        }

        public string WaitText
        {
            get { return waitLabel.Text; }
            set
            {
                waitLabel.Text = value;
                waitLabel.Refresh();
            }
        }
    }
}
