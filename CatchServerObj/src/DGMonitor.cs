using System;
using System.Threading;
using System.Net;
using System.IO;
using IxmeZo.Mseries.AppServerLog;

namespace CatchServerObj
{
	/// <summary>
	/// Summary description for DGMonitor.
	/// </summary>
	internal class DGMonitor : BaseMonitor
	{
		// private member data
		private	CatchServerObj				m_monitorMgr;
		/// <summary>
		/// One sub-monitor per compression type: SD, 720p and 1080i, in that order; the loops below
		/// rely on this fixed size of 3.
		/// </summary>
		private DGSubMonitor[]				m_subMonitors = new DGSubMonitor[3];
		
		private	HttpWebRequest		m_webRequest;
		private	bool				m_serverAlive;
		private	Thread				m_pingThread;
		private	string				m_httpAddress;	// address in http format
		private	IAppServerLog		m_log;
		
		public DGMonitor(CatchServerObj monitorMgr, string address)
		{
			m_monitorMgr = monitorMgr;
			m_address = address;
			m_serverAlive = true;

			m_log = monitorMgr.GetLog();

			// convert tp http format address
			if (!(address.ToLower().StartsWith("http://")))
			{
				m_httpAddress = "http://" + address;
			}
			else
			{
				m_httpAddress = address;
			}

			// construct the internal monitors
			m_subMonitors[0] = new DGSubMonitor(this, address, Utils.COMP_TYPE_SD);
			m_subMonitors[1] = new DGSubMonitor(this, address, Utils.COMP_TYPE_720p);
			m_subMonitors[2] = new DGSubMonitor(this, address, Utils.COMP_TYPE_1080i);

			// start ping task
			m_pingThread = new Thread(new ThreadStart(this.PingThreadProc));
			m_pingThread.IsBackground = true;
			m_pingThread.Start();
		}

		// check whether the DG system has been up
		public override bool IsAlive()
		{
			try
			{
				m_webRequest = (HttpWebRequest)HttpWebRequest.Create(this.m_httpAddress);
				m_webRequest.Proxy = WebProxy.GetDefaultProxy();
				m_webRequest.Credentials = CredentialCache.DefaultCredentials;
				m_webRequest.Timeout = 2 * 60 * 1000; // 2 minutes
				m_webRequest.Headers.Set("Pragma", "no-cache");
				m_webRequest.Method = "GET";
				m_webRequest.KeepAlive = true;

				HttpWebResponse response = (HttpWebResponse)m_webRequest.GetResponse();
				response.Close();
			}
			catch (Exception exp)
			{
				m_log.LogMsg(EntryPtMsgType.MSG_ERR,
							 0, 
							 string.Format("Failed to ping the DG system at {0}. Ex: {1}", this.m_address, exp.Message));
				return false;
			}

			return true;
		}

		// get all the assets from the DG system
		public override void EnumerateAssets(out string assetsXml)
		{
			string bstrSDAssets;
			m_subMonitors[0].EnumerateAssets(out bstrSDAssets);
			string bstr720Assets;
			m_subMonitors[1].EnumerateAssets(out bstr720Assets);
			string bstr1080Assets;
			m_subMonitors[2].EnumerateAssets(out bstr1080Assets);

			// The inventory fragments are concatenated in SD, 720p, 1080i order under one root so
			// they can be read as a single document.
			assetsXml = "<totalinventory>";
			assetsXml += bstrSDAssets;
			assetsXml += bstr720Assets;
			assetsXml += bstr1080Assets;
			assetsXml += "</totalinventory>";
		}

		// get i nformation about one asset
		public override void GetAssetXml(string isci,out string assetXml)
		{
			assetXml = "";

			for (int i = 0; i < 3; i++)
			{
				// The first sub-monitor that returns a non-empty spot wins, so SD is searched
				// before HD.
				this.m_subMonitors[i].GetAssetXml(isci, out assetXml);
				if (assetXml.Length > 0)
				{
					return;
				}
			}
		}

		// return the ip address of the server
		public override string GetAddress()
		{
			return m_address;
		}

		// return the system type
		public override string GetSysType()
		{
			return Utils.DG_SYSTEM;
		}

		// return catch server object reference
		public IAppServerLog GetEventLogger()
		{
			return m_log;
		}

		//
		// the proc function for ping thread
		//
		private void PingThreadProc()
		{
			int nTries=0;

			while (!IsStopped())
			{
				// Sleeps before each ping, so the first check comes five minutes after
				// construction.
				Thread.Sleep(5*60*1000);

				try
				{
					if (IsAlive())
					{
						if (!m_serverAlive)
						{
							m_monitorMgr.AddServerToList(m_address, "");
							m_serverAlive = true;
						}
						
						// set all the sub monitors alive
						for (int i = 0; i < 3; i++)
						{
							m_subMonitors[i].SetAlive(true);
						}

						nTries = 0;
						continue;
					}

					m_serverAlive = false;
					nTries++;
					// After three failed pings in a row (about 15 minutes), the server is removed
					// and its sub-monitors stop polling. The count then restarts.
					if (nTries == 3)
					{
						m_monitorMgr.RemoveServerFromList(m_address);
						nTries = 0;
						
						// set all the sub monitors dead
						for (int i = 0; i < 3; i++)
						{
							m_subMonitors[i].SetAlive(false);
						}
					}
				}
				catch (Exception exp)
				{
					m_log.LogMsg(EntryPtMsgType.MSG_ERR,
								 0, 
								 string.Format("Failed to ping the monitored DG system at {0}. Ex: {1}", this.m_address, exp.Message));
				}
			}
		}
	}//class DGMonitor
}
