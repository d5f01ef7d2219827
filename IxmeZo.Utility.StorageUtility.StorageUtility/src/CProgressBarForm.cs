using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Small modal "please wait" window of the M-Series forms. The form that shows it hides it
	/// when its step completes or fails, which ends ShowDialog; Cancel hides it as well.
	/// </summary>
	public class CProgressBarForm : Form
	{
		private Label		textLabel;
		private ProgressBar	progressBar;
		private Button		cancelButton;

		public CProgressBarForm()
		{
			textLabel = new Label();
			progressBar = new ProgressBar();
			cancelButton = new Button();
			SuspendLayout();

			textLabel.Location = new Point(12, 12);
			textLabel.Size = new Size(376, 36);
			progressBar.Location = new Point(12, 52);
			progressBar.Size = new Size(376, 20);
			progressBar.Style = ProgressBarStyle.Marquee;
			cancelButton.Location = new Point(163, 82);
			cancelButton.Text = "Cancel";
			cancelButton.Enabled = false;
			cancelButton.Click += new EventHandler(cancelButton_Click);

			ClientSize = new Size(400, 114);
			Controls.Add(textLabel);
			Controls.Add(progressBar);
			Controls.Add(cancelButton);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = Utils.STR_TITLE_GVG;
			ResumeLayout(false);
		}

		/// <summary>
		/// Lets the user give up waiting; the step's worker thread is then joined and aborted
		/// by the form that started it.
		/// </summary>
		public bool EnableCancel
		{
			set { cancelButton.Enabled = value; }
		}

		public void SetText(string text)
		{
			textLabel.Text = text;
			textLabel.Refresh();
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			Hide();
		}

		/// <summary>
		/// Hiding the window ends its ShowDialog. Under Mono the other windows then stay disabled
		/// unless the dialog result is set, so it is set here.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e)
		{
			if (!Visible && Modal)
				DialogResult = DialogResult.Cancel;
			base.OnVisibleChanged(e);
		}
	}
}
