using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters;
using System.Windows.Forms;
using System.Threading; 
using System.Security.Permissions; 
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Globalization;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Loads firmware onto the disks of one controller, reporting through the shared progress form.
	/// </summary>
	public class ThreadLoadDiskFirmware
	{
		//The storage mgr
		private IStorageMgr m_su;

		// the CProgressForm box to bind to
		private CProgressForm m_progressForm;

		// FilePath
		private string m_fwFilePath;

		private string m_strVendorName;
		private string m_strControllerName;
		private Int32 m_nStartIndex;
		private Int32 m_nEndIndex;

		// guards the check and set of the progress form's loading flag
		private static readonly object s_loadFlagLock = new object();

		//constructor
		public ThreadLoadDiskFirmware(IStorageMgr su, 
			string strVendorName,
			string strControllerName,
			Int32 nStartIndex,
			Int32 nEndIndex,
			string strFilePath, CProgressForm bindProgForm)
		{
			// Set that IStorageMgr since it has the functions to check if a storage mgr has been set
			m_su = su;
			m_fwFilePath = strFilePath;
			m_strVendorName = strVendorName;
			m_strControllerName = strControllerName;
			m_progressForm = bindProgForm;
			m_nStartIndex = nStartIndex;
			m_nEndIndex = nEndIndex;
		}

		//Event that an loading is complete successfully
		public event LoadFwCompleteHandler onLoadFwComplete;
		public delegate void LoadFwCompleteHandler(object bindingThread, EventArgs args);

		[PermissionSet(SecurityAction.Demand, Name="FullTrust")] 
		public void LoadDiskFirmwareProc() 
		{	
			DateTime currentTime = DateTime.Now;
			string	progTime = currentTime.ToString("T",DateTimeFormatInfo.InvariantInfo);
			m_progressForm.AddItem(String.Format("Loading disk firmware on {0}",m_strControllerName), "", progTime, "0%");

			// Only one disk firmware load runs at a time; later threads poll the form's flag every
			// 5 seconds until it clears.
			while (true)
			{
				lock (s_loadFlagLock)
				{
					if (!m_progressForm.m_bLoadingDiskFirmware)
					{
						// The flag is set under the same lock as the check, so only one waiting
						// thread can pass at a time.
						m_progressForm.m_bLoadingDiskFirmware = true;
						break;
					}
				}
				Thread.Sleep(5000);
			}
			
			try
			{
				// Passes 255 as the disk number here; the start and end indexes held by this
				// object are not passed on.
				m_su.LoadDiskFirmware(m_strVendorName, m_strControllerName, m_fwFilePath, 255);
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				string sMsg = String.Format("Error: {0:x}, {1}.",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
				// Every exit path clears the busy flag, or all later loads would wait forever.
				m_progressForm.m_bLoadingDiskFirmware = false;
				m_progressForm.UpdateItem(String.Format("Loading disk firmware on {0}",m_strControllerName), sMsg, progTime, "");
				return;
			} 
			catch (Exception exp)
			{
				m_progressForm.m_bLoadingDiskFirmware = false;
				m_progressForm.UpdateItem(String.Format("Loading disk firmware on {0}",m_strControllerName), "Error: " + exp.Message, progTime, "");
				return;
			}
			
			try
			{
				m_progressForm.m_bLoadingDiskFirmware = false;
				m_progressForm.UpdateItem(String.Format("Loading disk firmware on {0}",m_strControllerName), "Done", progTime, "100%");
				if (onLoadFwComplete != null)
					onLoadFwComplete.Invoke(this, new EventArgs());
			}
			catch {}
		}
	}
}
