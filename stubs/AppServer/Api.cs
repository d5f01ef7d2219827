// Stand-in for the K2 AppService client API (the AppService media server is not here).
// The interfaces hold the members the project's programs and plug-ins call; the classes in
// MediaStore.cs, MediaManager.cs, SimpleEditor.cs and XfrQueue.cs do the work on a media store
// kept in folders under the station folder (see MediaStore).
using System;
using System.Net;
using System.Net.NetworkInformation;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;

namespace IxmeZo.Mseries.AppServer
{
	public interface IAppServer
	{
		IMediaMgr CreateMediaMgr(string channelName);
		IAppServerLog CreateLog(string name);
		void CloseConnection();
	}

	/// <summary>
	/// Connects to the AppService of a host. The stand-in's media store lives on this machine, so
	/// only a host name that resolves to this machine connects.
	/// </summary>
	public class AppServerMgrProxy
	{
		string m_host = "localhost";
		string m_user, m_domain;
		bool m_connected;

		public void SetHost(string host)
		{
			m_host = host;
		}

		public void SetUserCredentials(string user, string password, string domain, bool encrypted)
		{
			// The stand-in has no sign-in service: the credentials are kept, not checked.
			m_user = user;
			m_domain = domain;
		}

		public bool Connect()
		{
			m_connected = false;
			try
			{
				IPAddress[] local = Dns.GetHostAddresses(Dns.GetHostName());
				foreach (IPAddress a in Dns.GetHostAddresses(m_host))
				{
					if (IPAddress.IsLoopback(a) || Array.IndexOf(local, a) >= 0)
						m_connected = true;
				}
			}
			catch (Exception)
			{
				m_connected = false;
			}
			return m_connected;
		}

		public IAppServer CreateAppServer(string sessionId, string channelName, ref bool connectedDefaultChannel)
		{
			if (!m_connected)
				throw new InvalidOperationException("Not connected to an AppService");
			connectedDefaultChannel = true;
			return new IxmeZo.AppServer.AppServerSession(StationFolder);
		}

		/// <summary>The media store's folder: $K2_STATION, else station/ beside the bin/ folder.</summary>
		public static string StationFolder
		{
			get
			{
				string station = Environment.GetEnvironmentVariable("K2_STATION");
				if (String.IsNullOrEmpty(station))
					station = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(AppServerMgrProxy).Assembly.Location), "..", "station");
				return station;
			}
		}
	}
}

namespace IxmeZo.AppServer
{
	/// <summary>
	/// One AppService session over the media store rooted at a folder (AppServerMgrProxy.StationFolder
	/// for a connection).
	/// </summary>
	public class AppServerSession : IxmeZo.Mseries.AppServer.IAppServer
	{
		public readonly IxmeZo.MediaMgr.MediaStore Store;

		public AppServerSession(string root)
		{
			Store = new IxmeZo.MediaMgr.MediaStore(root);
		}

		public IMediaMgr CreateMediaMgr(string channelName)
		{
			return new IxmeZo.MediaMgr.MediaManager(Store);
		}

		public IAppServerLog CreateLog(string name)
		{
			return new AppServerLogWriter(name);
		}

		public void CloseConnection()
		{
		}
	}

	/// <summary>Writes log entries to standard error, one line each.</summary>
	public class AppServerLogWriter : IAppServerLog
	{
		string m_name;

		public AppServerLogWriter(string name)
		{
			m_name = name;
		}

		public void LogMsg(EntryPtMsgType type, ushort code, string msg)
		{
			Console.Error.WriteLine("{0:HH:mm:ss} [{1}] {2}: {3}", DateTime.Now, m_name, type, msg);
		}
	}
}

namespace IxmeZo.Mseries.AppServerLog
{
	public interface IAppServerLog
	{
		void LogMsg(EntryPtMsgType type, ushort code, string msg);
	}

	/// <summary>Every name a caller uses; callers rely on no numeric value.</summary>
	public enum EntryPtMsgType
	{
		MSG_ERR, MSG_WARN, MSG_INFO, LogAlways, Error, Warning, FatalError,
		Information, ProgramError,
		eMsgDebug, eMsgInfo, eMsgWarning, eMsgError, eMsgFatal,
		Err_DebugMessage, Err_Info, Err_Warning, Err_Error, Err_CriticalError,
		MsgDiagnostic, MsgInformational, MsgWarning, MsgAlarm, MsgCoding
	}
}

namespace IxmeZo.Mseries.MediaMgr
{
	public interface IMediaMgr
	{
		bool AssetExists(string asset);
		bool BinExists(string bin);
		void CreateBin(string volume, string bin);
		void DeleteAsset(string asset);
		void CopyAsset(string srcAsset, string dstAsset);
		void CreateAssetFromXml(string asset, string xml);
		IxmeZo.Mseries.Editor.ISimpleEditor CreateEditor(string asset);
		object GetProperty(string asset, string properties);
		void GetCurrentBin(ref string location, ref string bin);
		int EnumerateVolumes(ref int count);
		int EnumerateAssets(string volume, string bin, ref int count);
		int SelectAssets(string query, ref int count);
		void GetResultProperty(int handle, string properties, int start, int count, ref int retrieved, ref object values);
		void CloseResults(int handle);
		void GetXmlChanges(int timeoutMs, ref int changes, ref string xml);
	}
}

namespace IxmeZo.Mseries.Editor
{
	public interface ISimpleEditor
	{
		void CreateExtension(string parent, int index, string vendor, string kind, string name, string version, object value);
		void StripeTimecode(string timecode);
		void CreateThumbnail(int frame);
		void GetXml(string query, ref string xml);
		void Detach();
	}

	public interface ISimpleEditor2 : ISimpleEditor
	{
		void FromXml(string xml);
		void SetProperty(string name, object value);
		object GetProperty(string name);
	}
}

namespace IxmeZo.Mseries.TransferQueue
{
	public interface IXfrQueue
	{
		void AddXfrItem(string srcUml, string dstUml, string type, out int token);
		void GetXfrItemProperty(int token, string property, out object value);
		void GetXfrItemXml(int token, out string xml);
	}
}
