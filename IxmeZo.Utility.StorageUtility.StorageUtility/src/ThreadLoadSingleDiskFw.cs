using System;
using System.Security.Permissions;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Loads firmware onto one disk and reports through either onLoadComplete or onLoadError.
	/// </summary>
	public class ThreadLoadSingleDiskFw
	{
		//The storage mgr
		private IStorageMgr m_su;
		private string m_vendor;
		private string m_controller;
		private string m_filePath;
		private int m_diskNum;

		//constructor
		public ThreadLoadSingleDiskFw(IStorageMgr su, string vendor, string controller, string filePath, int diskNum)
		{
			// Set that IStorageMgr since it has the functions to check if a storage mgr has been set
			m_su = su;
			m_vendor = vendor;
			m_controller = controller;
			m_filePath = filePath;
			m_diskNum = diskNum;
		}

		//Event that an loading is complete successfully
		public event LoadCompleteHandler onLoadComplete;
		public delegate void LoadCompleteHandler(object loadThread, EventArgs args);

		//Error Event triggered when installation aborts
		public event LoadErrorHandler onLoadError;
		public delegate void LoadErrorHandler(object loadThread, MsgEventArgs args);

		[PermissionSet(SecurityAction.Demand, Name="FullTrust")] 
		public void LoadFwProc() 
		{
			try
			{
				// The disk number is passed through unchanged; no range check is made here.
				m_su.LoadDiskFirmware(m_vendor, m_controller, m_filePath, m_diskNum);
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				// The hex code and its lookup text are both shown so the user sees the raw HRESULT
				// as well as its meaning.
				string sMsg = String.Format("Error: {0:x}, {1}", ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
				try
				{
					// Handler exceptions are swallowed so a failing subscriber cannot end the
					// worker thread with an unhandled exception.
					if (onLoadError != null)
						onLoadError.Invoke(this, new MsgEventArgs(sMsg,0));
				}
				catch {}
				return;
			}
			catch (Exception exp) 
			{
				try
				{
					if (onLoadError != null)
						onLoadError.Invoke(this, new MsgEventArgs(exp.Message,0));
				}
				catch {}
				return;
			}

			try
			{
				if (onLoadComplete != null)
					onLoadComplete.Invoke(this, new EventArgs());
			}
			catch {}
		}
	}
}
