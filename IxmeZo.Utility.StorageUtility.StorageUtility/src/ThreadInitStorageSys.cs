using System;
using System.Security.Permissions;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Runs storage discovery on a worker thread and reports the outcome through exactly one of two
	/// events.
	/// </summary>
	public class ThreadInitStorageSys
	{
		//The storage mgr
		private IStorageMgr m_su;
		private string m_strXml;

		//constructor
		public ThreadInitStorageSys(IStorageMgr su)
		{
			// Set that IStorageMgr since it has the functions to check if a storage mgr has been set
			m_su = su;
			m_strXml = "";
		}

		//Event that an loading is complete successfully
		public event InitCompleteHandler onInitComplete;
		public delegate void InitCompleteHandler(object initThread, EventArgs args);

		//Error Event triggered when installation aborts
		public event InitErrorHandler onInitError;
		public delegate void InitErrorHandler(object initThread, MsgEventArgs args);

		public void InitStorageSysProc()
		{
			try
			{
				m_su.Initialize();
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				// The COM error code is shown in hex so it can be compared with HRESULT values.
				string sMsg = String.Format("Failed to discover the storage system. Error code: {0:x}.",ex.ErrorCode);
				try
				{
					// Handler exceptions are swallowed so a faulty subscriber cannot bring down
					// the worker thread.
					if (onInitError != null)
						onInitError.Invoke(this, new MsgEventArgs(sMsg,0));
				}
				catch {}
				return;
			}
			catch (Exception exp) 
			{
				try
				{
					if (onInitError != null)
						onInitError.Invoke(this, new MsgEventArgs(exp.Message,0));
				}
				catch {}
				return;
			}
			
			try
			{
				// Runs only after Initialize succeeded; any failure leaves the stored XML as the
				// empty string from the constructor.
				m_strXml = m_su.PopulateStorageTree();
			}
			catch (Exception exp) 
			{
				try
				{
					if (onInitError != null)
						onInitError.Invoke(this, new MsgEventArgs(exp.Message,0));
				}
				catch {}
				return;
			}

			try
			{
				if (onInitComplete != null)
					onInitComplete.Invoke(this, new EventArgs());
			}
			catch {}

		}

		/// <summary>
		/// Holds the tree XML only after onInitComplete has fired; before that, or after an error,
		/// it is empty.
		/// </summary>
		public string GetXml() { return m_strXml; }
	}
}
