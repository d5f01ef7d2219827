using System.Security;

// from Media Mgr
using IxmeZo.Mseries.TransferQueue;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;
using IxmeZo.Mseries.Editor;
using IxmeZo.Mseries.AppServer;

namespace CatchServerObj
{
	//
	// Catch Server event type define
	//
	public enum CATCH_SERVER_EVENT_TYPE
	{
		/// <summary>
		/// The numeric values are explicit, so existing members must keep their numbers. Add new
		/// events with new values.
		/// </summary>
		NONE = 0,
		ASSET_CREATE = 1,
		SERVER_UP = 2,
		SERVER_DOWN = 3,
		SERVER_ADDED = 4,
		SERVER_REMOVED = 5,
	}
}
