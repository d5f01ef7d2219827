/*
 * Runs one LUN bind through the storage manager and follows it to the end. The constructor only
 * stores the bind settings. BindLunProc adds a progress row, starts the bind with BindLun, then
 * polls GetStatus every five seconds and rewrites the same row until the bind ends or the status
 * checks keep failing. The result goes both to the progress form and to the onBindingError or
 * onBindingComplete event, which is raised on whatever thread runs BindLunProc.
 */
using System;
using System.Collections;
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
	public class ThreadBindLun
	{
		// the main form to communicate status, errors
		private CMainForm	 m_mainForm;
		//The storage mgr
		private IStorageMgr m_su;
		
		// the CProgressForm box to bind to
		private CProgressForm m_progressForm;
		private ArrayList m_selDisksList;
		private string m_strVendorName;
		private string m_strControllerName;
		/// <summary>
		/// These settings and the disk list are only read when they are passed unchanged to
		/// BindLun.
		/// </summary>
		private int m_nBindType;
		private int m_fullBind;
		private int m_sysType;
		private int m_lunsPerRank;

		//constructor
		public ThreadBindLun(CMainForm mainForm, 
			IStorageMgr su,
			string strVendorName,
			string strControllerName, 
			int nBindType, 
			ArrayList selDisksList, 
			int fullBind,
			int lunsPerRank,
			int sysType,
			CProgressForm bindProgForm)
		{
			m_mainForm = mainForm;
			m_su = su;
			m_strVendorName = strVendorName;
			m_strControllerName = strControllerName;
			m_progressForm = bindProgForm;
			m_selDisksList = selDisksList;
			m_nBindType = nBindType;
			m_fullBind = fullBind;
			m_sysType = sysType;
			m_lunsPerRank = lunsPerRank;
		}

		//Event that an loading is complete successfully
		public event BindingCompleteHandler onBindingComplete;
		public delegate void BindingCompleteHandler(object bindingThread, EventArgs args);

		//Error Event triggered when installation aborts
		public event BindingErrorHandler onBindingError;
		public delegate void BindingErrorHandler(object bindingThread, EventArgs args);

		[PermissionSet(SecurityAction.Demand, Name="FullTrust")] 
		public void BindLunProc() 
		{
			// The start time is taken once and reused in every row update, so the row keeps
			// showing when the bind began.
			DateTime currentTime = DateTime.Now;
			string progTime = currentTime.ToString("T",DateTimeFormatInfo.InvariantInfo);
			// BindLun fills this through ref, and GetStatus then uses it to name the bind being
			// polled.
			long nProgressIdentifier = -1;
			try
			{
				// The form appears to find the row by this text, so every later UpdateItem passes
				// the same "Binding on " plus controller string.
				m_progressForm.AddItem("Binding on " + m_strControllerName, "", progTime, "0%");
				m_su.BindLun(m_strVendorName, m_strControllerName, m_nBindType, m_selDisksList, m_fullBind, m_lunsPerRank, m_sysType, ref nProgressIdentifier);
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				// The error code is shown in hex, followed by the message Utils.GetErrMsg gives
				// for it.
				string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
				try
				{
					// An exception thrown by an event handler is swallowed so the progress row is
					// still updated with the error.
					if (onBindingError != null)							
						onBindingError.Invoke(this, new EventArgs());
				}
				catch {}
				m_progressForm.UpdateItem("Binding on " + m_strControllerName, sMsg, progTime, "");
				return;
			} 
			catch (Exception exp)
			{
				try
				{
					if (onBindingError != null)							
						onBindingError.Invoke(this, new EventArgs());
				}
				catch {}
				m_progressForm.UpdateItem("Binding on " + m_strControllerName, "Error: " + exp.Message, progTime, "");
				return;
			}
			

			// loop forever until some "bailout value" is reached.
			int nStatusCount = 0;
			int nMaximum;
			int nPercentage;
			// Both break conditions lead to the same "Done" update and completion event after the
			// loop.
			while (true)
			{	
				try
				{
					Thread.Sleep(5000);
					m_su.GetStatus(nProgressIdentifier, out nMaximum, out nPercentage);
					// A good poll resets the counter, so only failures in a row count. For
					// example, fail, fail, good, fail leaves it at 1, and only a fourth failure in
					// a row gives up.
					nStatusCount = 0;
					string strPercentage = nPercentage.ToString() + "%";
					m_progressForm.UpdateItem("Binding on " + m_strControllerName, "In progress", progTime, strPercentage);
					if (nMaximum > 0)
						break; //successful
					if (nPercentage >= 100)
						break; //aborted
				}
				catch (System.Runtime.InteropServices.COMException ex)
				{
					nStatusCount++;
					if (nStatusCount>3)
					{
						string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
						try
						{
							if (onBindingError != null)
								onBindingError.Invoke(this, new EventArgs());
							//have to do this last
							if (-2147219452 == ex.ErrorCode)
							{
								m_progressForm.UpdateItem("Binding on " + m_strControllerName, "Failed.", progTime, "");
							}
							else
							{
								m_progressForm.UpdateItem("Binding on " + m_strControllerName, "Failed to check the binding progress. " + sMsg, progTime, "");
							}
						}
						catch {}
						return;
					}//try 3 times
				}
				catch (Exception exp)
				{
					nStatusCount++;
					if (nStatusCount>3)
					{
						try
						{
							if (onBindingError != null)							
								onBindingError.Invoke(this, new EventArgs());
							m_progressForm.UpdateItem("Binding on " + m_strControllerName, "Failed to check the binding progress: " + exp.Message, progTime, "");
						}
						catch {}
						return;
					}//try 3 times
				}
			}
			
			try
			{
				// This is reached only through a break from the polling loop.
				m_progressForm.UpdateItem("Binding on " + m_strControllerName, "Done", progTime, "100%");
				if (onBindingComplete != null)
					onBindingComplete.Invoke(this, new EventArgs());
			}
			catch {}

		}
	}
}
