// Stand-in for the "IxmeZo Import Service" (a Windows service, not here) that hosts the import
// plug-ins: it creates the AppService stand-in and its transfer queue on the station folder,
// constructs each plug-in the service loads (HotK2BinObj, MovieHotBin, P2Import, GarleVik,
// CatchServerObj) in its own try, logging a refusal or failure and going on, and stops them when
// Enter is pressed or standard input closes.
// The plug-ins read their settings where the code reads them: the registry and the
// C:\profile\config files under the working folder (run it from the station folder).
using System;
using System.Collections.Generic;
using IxmeZo.AppServer;
using IxmeZo.MediaMgr;
using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.AppServerLog;

namespace IxmeZo.ImportService
{
	static class ImportServiceHost
	{
		static int Main(string[] args)
		{
			AppServerSession appServer = new AppServerSession(AppServerMgrProxy.StationFolder);
			XfrQueue xfrQueue = new XfrQueue(appServer.Store);
			IAppServerLog log = appServer.CreateLog("ImportService");
			List<object> plugIns = new List<object>();

			Start(log, plugIns, "HotBinExport", () => new HotK2BinObj.HotK2Bin(appServer, xfrQueue));
			Start(log, plugIns, "MovieHotBin", () => new MovieHotBin.MovieHotBin(appServer, xfrQueue));
			Start(log, plugIns, "P2Import", () => new P2Import.P2Import(appServer, xfrQueue));
			Start(log, plugIns, "MelletorBin", () => new GarleVik.GarleVik(appServer, xfrQueue));
			Start(log, plugIns, "CatchServerEngine", () => new CatchServerObj.CatchServerObj(appServer, xfrQueue));

			Console.WriteLine("Import service running with {0} plug-in(s). Press Enter to stop.", plugIns.Count);
			Console.ReadLine();

			foreach (object plugIn in plugIns)
			{
				// CatchServerObj has no stop call; it ends with the process.
				System.Reflection.MethodInfo stop = plugIn.GetType().GetMethod("StopImportMonitor");
				if (stop != null)
					stop.Invoke(plugIn, null);
			}
			return 0;
		}

		static void Start(IAppServerLog log, List<object> plugIns, string name, Func<object> create)
		{
			try
			{
				plugIns.Add(create());
				log.LogMsg(EntryPtMsgType.Information, 0, name + " started");
			}
			catch (Exception e)
			{
				log.LogMsg(EntryPtMsgType.Error, 0, name + " not started: " + e.Message);
			}
		}
	}
}
