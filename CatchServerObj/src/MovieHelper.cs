using System;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;
using IxmeZo.Mseries.Editor;

// this class implement some help methods for operate with movies
//

namespace CatchServerObj
{
	/// <summary>
	/// Summary description for MovieHelper.
	/// </summary>
	public class MovieHelper
	{
		// private member data
		private  IMediaMgr	   m_mediaMgr;
		private  IAppServerLog m_log;
		private  int		   m_numClipsToRemove;
		private  int		   m_originNumClipsToRemove;

		public MovieHelper(int numClipsToRemove, IAppServerLog log, IMediaMgr mediaMgr)
		{
			m_numClipsToRemove = numClipsToRemove;
			m_originNumClipsToRemove = numClipsToRemove;
			m_log = log;
			m_mediaMgr = mediaMgr;
		}

		// delete the specified movie
		public bool DeleteClip(string groupName, string movieName)
		{
			try
			{
				string bstrAssetName = string.Format("edl/cmf//localhost/V:/{0}/{1}", groupName, movieName);
				m_mediaMgr.DeleteAsset(bstrAssetName);
			}
			catch
			{
				return false;
			}

			return true;
		}

		// get the total number of clips in the bin specified
		public void GetNumOfClips(string catchServerBin, out int count)
		{
			int nErrorCode = (int)Utils.HRESULT.S_OK;

			// The count is whatever value EnumerateAssets writes back into the ref argument, not
			// its return value.
			m_mediaMgr.EnumerateAssets("V:", catchServerBin, ref nErrorCode);
			count = nErrorCode;
		}

		// create a shallow copy in the 'default' bin corresponding to the catch server bin.
		public void CreateShallowCopy(string catchServerBin, string shallowCopyBin, string movieName)
		{
			string srcAssetName = string.Format("edl/cmf//localhost/V:/{0}/{1}", catchServerBin, movieName);
			string dstAssetName = string.Format("edl/cmf//localhost/V:/{0}/{1}", shallowCopyBin, movieName);

			m_mediaMgr.CopyAsset(srcAssetName, dstAssetName);
		}

		//
		// use to remove clips if there are too much clips in catch server bin
		//
		public void RemoveOldClips(string catchServerBin)
		{
			int nErrorCode = (int)Utils.HRESULT.S_OK;
			string binName = string.Format("bin/cmf//localhost/V:/{0}", catchServerBin);

			binName = (string)m_mediaMgr.GetProperty(binName, "binId");

			// Oldest changes come first and names starting with '~' are never selected, so the
			// first m_numClipsToRemove rows are the oldest clips.
			string bstrQuery = string.Format("Movie.name not like '~%' and Movie.binId = '{0}' ORDER BY Movie.lastChangedTime ASC", binName);

			int nHandle = m_mediaMgr.SelectAssets(bstrQuery, ref nErrorCode);

			bstrQuery = "name";
			object assetNames = null;
			// Fetches rows 0 to m_numClipsToRemove; each row is an array whose element 0 is the
			// name.
			m_mediaMgr.GetResultProperty(nHandle, bstrQuery, 0, m_numClipsToRemove, ref nErrorCode, ref assetNames);

			object[] assetArray = (object[])assetNames;
			bool allSuccess = true;
			foreach (object asset in assetArray)
			{
				object[] assetFields = (object[])asset;
				try
				{
					m_mediaMgr.DeleteAsset(string.Format("edl/cmf//localhost/V:/{0}/{1}", catchServerBin, assetFields[0]));
				}
				catch (Exception)
				{
					m_log.LogMsg(EntryPtMsgType.MSG_ERR,
								 0, 
								 string.Format("Failed to delete movie V:/{0}/{1}",catchServerBin, assetFields[0]));

					// try to remove one more movie next time
					allSuccess = false;
					// Each failed delete makes the next run remove one more clip. After a pass
					// with no failures, the count goes back to the configured value.
					m_numClipsToRemove++;
				}
			}
			m_mediaMgr.CloseResults(nHandle);

			if (allSuccess)
			{
				m_numClipsToRemove = m_originNumClipsToRemove;
			}
		}

		//
		// check if a bin is existed
		// 
		public bool BinExist(string groupName)
		{
			//
			// Check if we the bin exists.
			//

			string bstrBin = "edl/cmf//localhost/V:/" + groupName;
			return m_mediaMgr.BinExists(bstrBin);
		}

		//
		// check if a asset is existed
		//
		public bool AssetExist(string groupName, string clipName)
		{
			string bstrAsset = string.Format("edl/cmf//localhost/V:/{0}/{1}", groupName, clipName);
			return m_mediaMgr.AssetExists(bstrAsset);
		}

		// 
		// add a metadata extension to the movie
		//
		public void SetMovieExtension(string catchServerBin, string clipName, string extensionXml)
		{
			string bstrMovie = string.Format("edl/cmf//localhost/V:/{0}/{1}", catchServerBin, clipName);

			ISimpleEditor simpleEditor = m_mediaMgr.CreateEditor(bstrMovie);
			// Attaches the wrapped spot XML as a metadata property extension named "Catch Server
			// Attributes".
			simpleEditor.CreateExtension("", -1, "Minerex", "MetadataProperty", "Catch Server Attributes", "1", extensionXml); 
		}

		// 
		// create a new bin for catch server.
		//
		public void CreateBin(string catchServerBin)
		{
			m_mediaMgr.CreateBin("V:", catchServerBin);
		}

	}
}
