using System;
using System.Threading;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Shows progress for a controller call that reports none (MegaRAID unbind, K2-RC6 microcode
	/// load): the row climbs steadily to 99% over the given number of seconds. The caller aborts
	/// the thread when the real call returns and sets the final state of the row.
	/// </summary>
	public class ThreadFakeUnbindProg
	{
		private CProgressForm m_progressForm;
		private string m_strItem;
		private string m_strTime;
		private int m_nSeconds;

		public ThreadFakeUnbindProg(CProgressForm progressForm, string strItem, string strTime, int nSeconds)
		{
			m_progressForm = progressForm;
			m_strItem = strItem;
			m_strTime = strTime;
			m_nSeconds = nSeconds;
		}

		public void UnbindProgProc()
		{
			try
			{
				for (int i = 1; i < 100; i++)
				{
					Thread.Sleep(m_nSeconds * 10);
					m_progressForm.UpdateItem(m_strItem, "In progress", m_strTime, i.ToString() + "%");
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch
			{
			}
		}
	}
}
