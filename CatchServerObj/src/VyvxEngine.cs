using IxmeZo.Mseries.TransferQueue;
using IxmeZo.Mseries.AppServerLog;
using Interop.LicenseServer;

namespace CatchServerObj
{
	/// <summary>
	/// Summary description for VyvxEngine.
	/// </summary>
	public class VyvxEngine : BaseEngine
	{
		public VyvxEngine(CatchServerObj manager, string address)
		{
			// The manager argument is not stored.
			m_address = address;
		}

		/// <summary>
		/// Has no body, so no pull or ingest threads are started.
		/// </summary>
		public void Initialze()
		{
		}

	} // class VyvxEngine
}
