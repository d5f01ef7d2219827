using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// The progress window shared by the storage jobs (bind, unbind, microcode and firmware
	/// loads). Each job adds one row and updates it from its worker thread; a row is found by
	/// its item text and start time.
	/// </summary>
	public class CProgressForm : Form
	{
		/// <summary>
		/// Set while a disk firmware load runs; ThreadLoadDiskFirmware waits for it to clear.
		/// </summary>
		public bool m_bLoadingDiskFirmware;

		private ListView progressList;

		private delegate void ItemDelegate(string item, string status, string time, string progress);

		public CProgressForm()
		{
			m_bLoadingDiskFirmware = false;
			progressList = new ListView();
			progressList.Dock = DockStyle.Fill;
			progressList.View = View.Details;
			progressList.FullRowSelect = true;
			progressList.Columns.Add("Item", 260, HorizontalAlignment.Left);
			progressList.Columns.Add("Status", 300, HorizontalAlignment.Left);
			progressList.Columns.Add("Start Time", 80, HorizontalAlignment.Left);
			progressList.Columns.Add("Progress", 70, HorizontalAlignment.Left);
			ClientSize = new Size(720, 200);
			Controls.Add(progressList);
			ShowInTaskbar = false;
			Text = "Progress";
			// The rows are updated from worker threads through Invoke, which needs the handle.
			CreateHandle();
		}

		public void AddItem(string item, string status, string time, string progress)
		{
			if (InvokeRequired)
			{
				Invoke(new ItemDelegate(AddItem), new object[] { item, status, time, progress });
				return;
			}
			progressList.Items.Add(new ListViewItem(new string[] { item, status, time, progress }));
		}

		public void UpdateItem(string item, string status, string time, string progress)
		{
			if (InvokeRequired)
			{
				Invoke(new ItemDelegate(UpdateItem), new object[] { item, status, time, progress });
				return;
			}
			for (int i = progressList.Items.Count - 1; i >= 0; i--)
			{
				ListViewItem row = progressList.Items[i];
				if (row.SubItems[0].Text == item && row.SubItems[2].Text == time)
				{
					row.SubItems[1].Text = status;
					row.SubItems[3].Text = progress;
					return;
				}
			}
		}

		/// <summary>
		/// Closing only hides the window, so that running jobs can still report to it.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}
	}
}
