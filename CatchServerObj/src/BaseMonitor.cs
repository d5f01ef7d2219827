/*
 * Base for the per-address monitors that CatchServerObj keeps: it holds the address and a stop
 * flag that StopMonitoring sets and IsStopped reports. Its virtual members default to reporting
 * alive, returning empty asset XML and returning an empty system type.
 */
namespace CatchServerObj
{
	/// <summary>
	/// Summary description for BaseMonitor.
	/// </summary>
	internal class BaseMonitor
	{
		protected string m_address;
		
		/// <summary>
		/// Set by StopMonitoring; nothing here clears it after construction.
		/// </summary>
		protected bool m_stop;

		public BaseMonitor()
		{
			m_stop = false;
		}

		public BaseMonitor(string address, string sysType)
		{
			m_address = address;
			m_stop = false;
		}

		public bool IsStopped()
		{
			return m_stop;
		}

		public void StopMonitoring()
		{
			m_stop = true;
		}

		public virtual string GetCatchServerAddress()
		{
			return m_address;
		}

		public virtual bool IsAlive()
		{
			return true;
		}

		public virtual void EnumerateAssets(out string assetsXml)
		{
			assetsXml = "";
		}

		public virtual void GetAssetXml(string isci, out string assetXml)
		{
			assetXml = "";
		}

		public virtual string GetAddress()
		{
			return m_address;
		}

		public virtual string GetSysType()
		{
			return "";
		}
	}
}
