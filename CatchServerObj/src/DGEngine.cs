using System;
using System.Xml;
using System.Collections;
using System.Threading; 
using IxmeZo.Mseries.TransferQueue;
using IxmeZo.Mseries.AppServerLog;

namespace CatchServerObj
{
	/// <summary>
	/// Summary description for DGEngine.
	/// </summary>
	public class DGEngine : BaseEngine
	{
		// private member data
		private CatchServerObj m_manager;
		private IXfrQueue	   m_xfrQueue;
		private Hashtable	   m_spotList;
		private Hashtable	   m_metadataList;
		private Thread		   m_pullThread;
		private Thread		   m_ingestThread;

		// main interface for DGEngine class
		public DGEngine(CatchServerObj manager, string address)
		{
			// Spot names map to retry counts; m_metadataList holds the wrapped spot XML under the
			// same name. Both are guarded by locking m_spotList.
			m_spotList		= new Hashtable();
			m_metadataList  = new Hashtable();
			m_address		= address;
			m_manager		= manager;
			m_xfrQueue		= manager.GetXfrQueue();
		}

		// initialize the system, creat pull and ingest tasks
		public void Initialize()
		{
			// Both loops run until Stop is called; as background threads they do not keep
			// it alive on shutdown.
			m_pullThread = new Thread(new ThreadStart(this.PullThreadProc));
			m_pullThread.IsBackground = true;
			m_pullThread.Start();

			m_ingestThread = new Thread(new ThreadStart(this.IngestThreadProc));
			m_ingestThread.IsBackground = true;
			m_ingestThread.Start();
		}

		// 
		// the thread proc for pull task of the DGEngine
		//
		private void PullThreadProc()
		{
			while (!m_stop)
			{
				try
				{
					string bstrTimeStamp;
					string bstrSpotXml;
					try
					{
						// Enumeration failure waits 30 seconds before trying again; a parse
						// failure waits only 10.
						m_manager.EnumerateAssets(m_address, out bstrTimeStamp, out bstrSpotXml);
					}
					catch (Exception exp)
					{
						m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
												  0,
												  string.Format("Failed to enumerate spots from catch server at {0}. Ex: {1}",
																m_address, exp.Message));
						Thread.Sleep(30*1000);
						continue;
					}

					try
					{
						// get the spots from this result set
						int nNumSpots = 0;
						string mediaPath = "";
						// A header must come before the spots in the reply, because each spot is
						// stored with the media path from the most recent header. Spots before any
						// header get an empty path.
						XmlTextReader xmlReader = new XmlTextReader(new System.IO.StringReader(bstrSpotXml));
						while (!xmlReader.EOF)
						{
							switch (xmlReader.NodeType)
							{
								case XmlNodeType.Element:
									if (xmlReader.Name.Equals("header"))
									{
										ParseHeader(xmlReader.ReadOuterXml(), out nNumSpots,out mediaPath);
										continue;
									}
									else if (xmlReader.Name.Equals("spot"))
									{
										AddAsset(xmlReader.ReadOuterXml(), mediaPath);
										continue;
									}
									break;
							}
							xmlReader.Read();
						}
						xmlReader.Close();
					}
					catch (Exception exp)
					{
						m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
												  0,
												  string.Format("Failed to parse the spots enumerated from catch server at {0}. Ex: {1}",
																m_address, exp.Message));
						Thread.Sleep(10*1000);
						continue;
					}

					Thread.Sleep(30*1000);
				}
				catch (Exception exp)
				{
					m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
											  0,
											  string.Format("Failed to enumerate spots from catch server at {0}. Ex: {1}",
															m_address, exp.Message));
					Thread.Sleep(30*1000);
				}
			} // while
		}

		// 
		// the thread proc for ingest task of the DGEngine
		//
		private void IngestThreadProc()
		{
			while (!m_stop)
			{
				string strSpotName = "";

				bool bEnable = true;

				try
				{
					// find the spot does not ingest
					lock (m_spotList)
					{
						// Picks the first key in hashtable order, which is not arrival order. The
						// first spot that is not already in a bin is chosen; a spot already in a
						// bin is dropped and that pass ends without ingesting anything.
						IEnumerator it = m_spotList.Keys.GetEnumerator();
						while (it.MoveNext())
						{
							bEnable = true;

							strSpotName = (string)it.Current;

							// The check runs while m_spotList is locked, so AddAsset and
							// HandleXfrErr wait on these media manager calls.
							if (ExistInCatchServerBin(m_manager.GetCatchServerBin(),
													  m_manager.GetShallowCopyBin(),
													  strSpotName))
							{
								m_spotList.Remove(strSpotName);
								m_metadataList.Remove(strSpotName);
								m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_WARN,
														  0,
														  string.Format("A clip with same name '{0}' has already existed in the catch server bin or 'default' bin. Will not ingest this spot.", 
																		strSpotName));

								bEnable = false;

								break;
							}

							if (bEnable)
							{
								break;
							}
						}
					}

					// there is spot does not ingest, otherwise sleep 5 seconds
					if (strSpotName.Length > 0 && bEnable != false)
					{
						int nToken = 0;
						try
						{
							// Only one transfer is in flight per engine, because the wait below
							// blocks this thread until the item finishes.
							IngestAsset(strSpotName, (string)m_metadataList[strSpotName], out nToken);
							// Waits only for a transfer that was queued.
							WaitForXfrComplete(nToken);
						}
						catch (System.Runtime.InteropServices.COMException comExp)
						{
							// A full queue leaves the spot in the list untouched, so it is tried
							// again without counting against its retries.
							if ((int)Utils.EXCEED_QUEUE_CAPACITY_ERR == comExp.ErrorCode)
							{
								m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_WARN,
														  0,
														  "The transfer queue is full. Will retry ingest later.");
								Thread.Sleep(5*1000);
							}
							else
							{
								HandleXfrErr(strSpotName);
							}
						}
						catch
						{
							HandleXfrErr(strSpotName);
						}

					}
					else
					{
						Thread.Sleep(5*1000);
					}
				}
				catch (Exception exp)
				{
					m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
											  0,
											  string.Format("Unknown error in IngestThreadProc(). Ex: {0}", exp.Message));
				}
			} // while
		}

		//
		// wait for the transfer complete
		//
		private void WaitForXfrComplete(int token)
		{
			while (true)
			{
				string bstrXfrItemXml = "";
				string bstrStatus = "";
				string bstrClipName = "";

				try
				{
					// Don't call ExecuteAndWait() on xfr queue. It hangs if we delete one of the movies initiate the xfr, and it can potentially
					// cause a slow down of the reporter while the user does move or delete asset on the reporter.
					m_xfrQueue.GetXfrItemXml(token, out bstrXfrItemXml);
					// The status is read by polling instead of ExecuteAndWait, as the comment
					// above explains.
					GetXfrItemInfo(bstrXfrItemXml, out bstrClipName, out bstrStatus);

					// step 1: check the status of the queried item
					if (bstrStatus.Equals("Pending"))
					{
						Thread.Sleep(5*1000);
						continue;
					}
					else if (bstrStatus.Equals("Transferring"))
					{
						Thread.Sleep(2*1000);
						continue;
					}
					else if (bstrStatus.Equals("Done"))
					{
						// step 2: remove from the spot list and create the shadow copy
						string bstrSpotXml;
						lock (m_spotList)
						{
							// The spot is taken out of the list before the metadata is attached,
							// so a failed extension never triggers another transfer.
							m_spotList.Remove(bstrClipName);
							bstrSpotXml = GetSpotXml(bstrClipName);
							m_metadataList.Remove(bstrClipName);
							try
							{
								if (bstrSpotXml.Length > 0)
								{
									m_manager.GetMovieHelper().SetMovieExtension(m_manager.GetCatchServerBin(),
																				 bstrClipName, 
																				 bstrSpotXml);
									m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_INFO,
															  0,
															  string.Format("Succeeded to ingest the spot --- {0}", bstrClipName));
								}
								else
								{
									m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_WARN,
															  0,
															  string.Format("Succeeded to ingest the spot --- {0}, but failed to set the XML extension.",
															                bstrClipName));
								}
							}
							catch (Exception exp)
							{
								m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
														  0,
														  string.Format("Succeeded to ingest the spot --- {0}, but failed to set the XML extension. Ex: {1}",
																		bstrClipName, exp.Message));
							}
						} // lock

						// step 3: create a shadow copy of this asset
						try
						{
							// Runs outside the lock, so list updates are not held up by the copy.
							// A copy failure is only logged and never retried.
							m_manager.GetMovieHelper().CreateShallowCopy(m_manager.GetCatchServerBin(),
											                             m_manager.GetShallowCopyBin(),
											                             bstrClipName);
						}
						catch (Exception exp)
						{
							m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
													  0,
													  string.Format("Failed to create a shallow copy of clip '{0}' in the 'default' bin. Ex: {1}",
																	bstrClipName, exp.Message));
						}

						break;
					}
					else if (bstrStatus.Equals("Error") || bstrStatus.Equals("Aborted"))
					{
						// The clip name comes from the item's destination path, which matches the
						// spot name only if IngestAsset used the spot name as the destination.
						HandleXfrErr(bstrClipName);
						break;
					}
					else
					{
						Thread.Sleep(2*1000);
					}
				}
				catch
				{
					// If the query or parse fails, bstrClipName may still be empty, and the retry
					// count is then charged to an empty name.
					HandleXfrErr(bstrClipName);
					break;
				}
			} // while
		}

		//
		// Add a spot to the list
		//
		public void AddAsset(string spotXml, string mediaPath)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(spotXml);

			// The house_id becomes the clip name and the key in both lists. Spots without one are
			// ignored.
			XmlNode node = xmlDoc.SelectSingleNode("//spot/house_id");
			if (node != null)
			{
				string bstrClipName = node.InnerText;
				if (bstrClipName.Length > 0)
				{
					// check if the spot has already exist
					if (ExistInCatchServerBin(m_manager.GetCatchServerBin(), 
						                      m_manager.GetShallowCopyBin(),
						                      bstrClipName))
					{
						return;
					}

					// if it is not in the 'default' bin, check if it is in the spot list
					lock (m_spotList)
					{
						foreach (string item in m_spotList.Keys)
						{
							if (item == bstrClipName)
							{
								return;
							}
						}

						// put it into the list
						m_spotList.Add(bstrClipName, 0);
						// Wraps the spot so IngestAsset can read //spotxml/media_path and
						// //spotxml/spot/file_name from one document.
						m_metadataList.Add(bstrClipName, "<spotxml><media_path>" + System.Security.SecurityElement.Escape(mediaPath) + "</media_path>" + spotXml + "</spotxml>");
					}
				}
			}
		}

		//
		// get the corresponding spot xml
		// 
		private string GetSpotXml(string clipName)
		{
			if (!m_metadataList.ContainsKey(clipName))
			{
				return "";
			}
			else
			{
				foreach (DictionaryEntry item in m_metadataList)
				{
					if (item.Key.Equals(clipName))
					{
						return (string)item.Value;
					}
				}
			}

			return "";
		}

		//
		// get assid and status from the xfr item xml
		//
		private void GetXfrItemInfo(string xml, out string clipName, out string state)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(xml);

			XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
			nsmgr.AddNamespace("ns", "x-schema:#Schema1");

			XmlNode node = xmlDoc.SelectSingleNode("//TransferItems/ns:Data/ns:TransferItem", nsmgr);

			state = node.Attributes.GetNamedItem("State").Value;
			string logicalPath = node.Attributes.GetNamedItem("DestUml").Value; // movie archive path: UMLM://Default/B1/b_a211
			int nPos = logicalPath.LastIndexOf("/");
			clipName = logicalPath.Substring(nPos+1, logicalPath.Length - nPos - 1);
		}

		//
		// check if the asset has already exist on the desk
		//
		private bool ExistInCatchServerBin(string groupName, string shallowCopyBin, string clipName)
		{
			// check on the editor
			if (m_manager.AssetExist(groupName, clipName))
			{
				return true;
			}
			// check if it is already in the 'default' bin
			else if (m_manager.AssetExist(shallowCopyBin, clipName))
			{
				return true;
			}

			return false;
		}

		//
		// transfer the spot
		//
		private void IngestAsset(string clipName, string spotXml, out int token)
		{
			// get the media path
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(spotXml);
			XmlNode node = xmlDoc.SelectSingleNode("//spotxml/media_path");
			XmlNode node2 = xmlDoc.SelectSingleNode("//spotxml/spot/file_name");

			// get the remaining [relative] media path
			string mediaPath = node.InnerText;
			int nPos = mediaPath.IndexOf(":");
			if (nPos >= 0)
			{
				// Drops the colon and the character after it, e.g. "D:\ads\new" becomes "ads\new"
				// and then "ads/new".
				mediaPath = mediaPath.Substring(nPos+2, mediaPath.Length-nPos-2);
			}

			mediaPath = mediaPath.Replace("\\", "/");
			if (!(mediaPath.EndsWith("/")))
			{
				mediaPath = mediaPath + "/" + node2.InnerText;
			}
			else
			{
				mediaPath += node2.InnerText;
			}

			string bstrURN = "dgsdel:dgsdel@" + m_address + "/mpgFile/" + mediaPath;

			m_manager.IngestAsset(bstrURN, clipName, out token);
		}

		//
		// deal with transfer error
		//
		private void HandleXfrErr(string clipName)
		{
			try
			{
				int nTries;
				lock (m_spotList)
				{
					// A name no longer in the list is added back with count 1 only while its spot
					// XML is still held; an empty name or a dropped spot is not queued again.
					if (!(m_spotList.ContainsKey(clipName)))
					{
						if (m_metadataList.ContainsKey(clipName))
							m_spotList.Add(clipName, 1);
						return;
					}

					foreach (DictionaryEntry item in m_spotList)
					{
						if (item.Key.ToString().Equals(clipName))
						{
							nTries = (int)(item.Value);
							m_spotList.Remove(clipName);
							// Counts start at 0 and grow by one per failure. The spot is dropped
							// on the failure after its count reaches 2, so it gets three tries in
							// all.
							if (nTries >= 2) // do not retry for more than 2 times
							{
								m_metadataList.Remove(clipName);
								m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
														  0,
														  string.Format("Failed to ingest the clip '{0}' from catch server at {1}",
																		clipName, m_address));
							}
							else
							{
								m_spotList.Add(clipName, (nTries+1));
							}
							break;
						}
					}
				} // lock
			}
			catch (Exception)
			{
				m_manager.GetLog().LogMsg(EntryPtMsgType.MSG_ERR,
										  0,
										  "HandleXfrErr() failed for catch server at " + m_address);
			}
		}

		//
		// parse the header
		//
		private void ParseHeader(string headerXml, out int numSpots, out string mediaPath)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(headerXml);

			XmlNode node = xmlDoc.SelectSingleNode("//header/num_spots");
			numSpots = Convert.ToInt32(node.InnerText);

			XmlNode node2 = xmlDoc.SelectSingleNode("//header/media_path");
			mediaPath = node2.InnerText;
		}

	} //class DGEngine
}
