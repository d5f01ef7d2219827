/*
 * Polls a DG system's HTTP browse page for one compression type (SD, 720p or 1080i, picked in the
 * constructor) and tracks the newest spot arrival time seen there. The constructor builds the URL,
 * then Initialize makes one blocking request, so a failed fetch or parse throws out of the
 * constructor before any thread starts. Initialize seeds the arrival baseline from the first spot
 * in the reply and starts a background thread running DgMonitorProc, which polls until the owning
 * DGMonitor reports stopped. Every HTTP request is made under lock(this), so the poll thread,
 * EnumerateAssets and GetAssetXml never overlap on one instance.
 */
using System;
using System.Threading;
using System.Net;
using System.IO;
using System.Xml;
using IxmeZo.Mseries.AppServerLog;

namespace CatchServerObj
{
	/// <summary>
	/// Summary description for DGSubMonitor.
	/// </summary>
	internal class DGSubMonitor
	{
		// private member data
		private	DGMonitor		m_monitor;
		private	HttpWebRequest  m_webRequest;
		/// <summary>
		/// Newest arrival time seen so far; CheckSpot only moves it forward.
		/// </summary>
		private	DateTime		m_lastArrivalTime;
		private string			m_address;
		private string			m_baseAddress;
		private Thread			m_monitorThread;
		/// <summary>
		/// Written by the DGMonitor ping thread through SetAlive and read by the poll thread
		/// without a lock.
		/// </summary>
		private bool			m_bAlive;
		private IAppServerLog	m_log;

		public DGSubMonitor(DGMonitor monitor,
							string address, 
							string assetType)
		{
			m_monitor = monitor;
			m_bAlive = true;
			m_log = monitor.GetEventLogger();

			// convert tp http format address
			if (!(address.ToLower().StartsWith("http://")))
			{
				m_baseAddress = "http://" + address;
			}
			else
			{
				m_baseAddress = address;
			}

			// An unknown type throws here, before Initialize, so no poll thread is started for it.
			if (assetType.Equals(Utils.COMP_TYPE_SD))
			{
				m_address = m_baseAddress + "/cgi-bin/nph-wwwbrowse?filter_attrib=8&sortby=0";
			}
			else if (assetType.Equals(Utils.COMP_TYPE_720p))
			{
				m_address = m_baseAddress + "/cgi-bin/nph-wwwbrowse-hd720p?filter_attrib=8&sortby=0";
			}
			else if (assetType.Equals(Utils.COMP_TYPE_1080i))
			{
				m_address = m_baseAddress + "/cgi-bin/nph-wwwbrowse-hd1080i?filter_attrib=8&sortby=0";
			}
			else
			{
				throw new ArgumentException("Unknow compression type " + assetType + ".");
			}

			Initialize();
		}

		private void Initialize()
		{
			string bstrSpotsReply;
			
			lock (this)
			{
				m_webRequest = (HttpWebRequest)HttpWebRequest.Create(m_address);
				m_webRequest.Proxy = WebProxy.GetDefaultProxy();
				m_webRequest.Credentials = CredentialCache.DefaultCredentials;
				m_webRequest.Timeout = 2 * 60 * 1000; // 2 minutes
				m_webRequest.Headers.Set("Pragma", "no-cache");
				m_webRequest.Method = "GET";
				m_webRequest.KeepAlive = true;

				HttpWebResponse response = (HttpWebResponse)m_webRequest.GetResponse();
				StreamReader streamReader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.ASCII);
				bstrSpotsReply = streamReader.ReadToEnd();
				streamReader.Close();
				response.Close();
			}


			// get the latest time stamp
			int spotStart = bstrSpotsReply.IndexOf("<spot>");
			int spotEnd = bstrSpotsReply.IndexOf("</spot>");
			if (spotStart > 0 && spotEnd > 0)
			{
				// The +7 is the length of "</spot>", so the substring runs from the first <spot>
				// through its closing tag; e.g. spotStart 10 and spotEnd 40 give 37 characters,
				// ending at index 46.
				string spotXml = bstrSpotsReply.Substring(spotStart, spotEnd - spotStart + 7);
				m_lastArrivalTime = DateTime.Parse(GetAttribute(spotXml, Utils.ARRIVAL_TIME_TAG));
			}
			else
			{
				// With no spot to read, the baseline is set far in the past so that any spot
				// parsed later counts as newer.
				m_lastArrivalTime = DateTime.Parse("01/01/1900 00:00:00");
			}

			// start monitor task
			m_monitorThread = new Thread(new ThreadStart(this.DgMonitorProc));
			m_monitorThread.IsBackground = true;
			m_monitorThread.Start();
		}

		// enumerate all the asset from the DG system
		public void EnumerateAssets(out string assetsXml)
		{
			try
			{
				assetsXml = GetSpotsXml();

				// only sets of inventory
				int nStart = assetsXml.IndexOf("<inventory>");
				int nEnd = assetsXml.LastIndexOf("</inventory>");
				if ((nStart > 0) && (nEnd > 0))
				{
					// The +12 is the length of "</inventory>", keeping everything from the first
					// <inventory> through the last closing tag; e.g. nStart 5 and nEnd 100 give
					// 107 characters.
					assetsXml = assetsXml.Substring(nStart, nEnd-nStart+12);
				}
				else
				{
					assetsXml="";
				}
			}
			catch (Exception exp)
			{
				m_log.LogMsg(EntryPtMsgType.MSG_ERR,
							 0, 
							 string.Format("Failed to enumerate assets on catch server {0}. Ex: {1}", this.m_address, exp.Message));
				throw exp;
			}
		}

		// get the spot xml according to ISCI 
		public void GetAssetXml(string isci, out string assetXml)
		{
			lock (this)
			{
				// A single-asset lookup uses filter_attrib=9 with the ISCI code appended to the
				// URL as given.
				string strAddr = m_baseAddress + "/cgi-bin/nph-wwwbrowse?filter_attrib=9&isci=" + isci;

				HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(strAddr);
				webRequest.Proxy = WebProxy.GetDefaultProxy();
				webRequest.Credentials = CredentialCache.DefaultCredentials;
				webRequest.Headers.Set("Pragma", "no-cache");
				webRequest.Timeout = 2 * 60 * 1000; // 2 minute
				webRequest.KeepAlive = false;
				webRequest.Method = "GET";

				HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

				StreamReader streamReader = new StreamReader(webResponse.GetResponseStream(), System.Text.Encoding.ASCII);
				assetXml = streamReader.ReadToEnd();
				streamReader.Close();
				webResponse.Close();

				// An empty result means not found; DGMonitor.GetAssetXml relies on this to try the
				// next sub monitor.
				if (assetXml.IndexOf("<spot>") <= 0)
				{
					assetXml = "";
				}
			}
		}

		// used to set whether the DG system is alive
		public void SetAlive(bool bAlive)
		{
			m_bAlive = bAlive;
		}

		//
		// the internal monitor thread proc
		//
		public void DgMonitorProc()
		{
			while (!m_monitor.IsStopped())
			{
				if (!m_bAlive)
				{
					// While the server is marked dead, the thread waits 150 seconds between checks
					// instead of polling.
					Thread.Sleep(15*10*1000);
					continue;
				}

				try
				{
					string bstrSpotsReply = GetSpotsXml();

					// check if there is new spot arrived
					if (bstrSpotsReply.Length <= 0)
					{
						// An empty reply also waits 150 seconds; a normal pass waits 15 seconds at
						// the end of the loop.
						Thread.Sleep(15*10*1000);
						continue;
					}

					// get each spot tages << and check if it is new
					XmlTextReader xmlReader = new XmlTextReader(new System.IO.StringReader(bstrSpotsReply));
					while (!xmlReader.EOF)
					{
						switch (xmlReader.NodeType)
						{
							case XmlNodeType.Element:
								if ((xmlReader.Name.Equals("spot")))
								{
									// ReadOuterXml already moves the reader past the element, so
									// the loop continues without calling Read.
									CheckSpot(xmlReader.ReadOuterXml());
									continue;
								}
								break;
						}
						xmlReader.Read();
					} // while
					xmlReader.Close();
				}
				catch (Exception exp)
				{
					// A failed fetch or parse is logged and the loop still sleeps and retries.
					m_log.LogMsg(EntryPtMsgType.MSG_ERR,
								 0, 
							     string.Format("Failed to get new assets on the DG system at {0}. Ex: {1}", this.m_address, exp.Message));
				}

				Thread.Sleep(15*1000);
			} // while
		}

		//
		// compare the arrivel time of this spot
		//
		private void CheckSpot(string spotXml)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(spotXml);

			XmlNode node2 = xmlDoc.SelectSingleNode("descendant::arrival_date_time");
			DateTime time = DateTime.Parse(node2.InnerText);
			// Only a strictly later time replaces the baseline, so an equal or earlier spot leaves
			// it unchanged.
			if (DateTime.Compare(time, m_lastArrivalTime) <= 0)
			{
				// has not been arrived yet
				return;
			}
			m_lastArrivalTime = time;
		}

		//
		// get all the spots from DG
		//
		private string GetSpotsXml()
		{
			string bstrSpotsReply;
			lock (this)
			{
				m_webRequest = (HttpWebRequest)HttpWebRequest.Create(this.m_address);
				m_webRequest.Proxy = WebProxy.GetDefaultProxy();
				m_webRequest.Credentials = CredentialCache.DefaultCredentials;
				m_webRequest.Timeout = 2 * 60 * 1000; // 2 minutes
				m_webRequest.Headers.Set("Pragma", "no-cache");
				m_webRequest.Method = "GET";
				m_webRequest.KeepAlive = true;

				HttpWebResponse response = (HttpWebResponse)m_webRequest.GetResponse();
				StreamReader streamReader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.ASCII);
				bstrSpotsReply = streamReader.ReadToEnd();
				streamReader.Close();
				response.Close();
			}

			return bstrSpotsReply;
		}

		//
		// get the attribute in the spot tag
		//
		private string GetAttribute(string spot, string attrName)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(spot);

			// This finds the first descendant with that element name; if none exists, node is null
			// and InnerText throws.
			XmlNode node = xmlDoc.SelectSingleNode(".//" + attrName);
			return node.InnerText;
		}

	}//class DGSubMonitor
}
