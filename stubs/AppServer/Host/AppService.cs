// Stand-in host of the K2 AppService's remoting side, which is not here: it publishes the project's
// ScheduleEditor over the EventServer stand-in (stubs/Interop/EventServerLib) on loopback TCP,
// as the AppService does for SyncView clients. Each call is served by a new ScheduleEditor over the
// host's one EventServer, so an editor's lease ending or a client's Detach ends that editor alone.
// The remoting settings of AppService.exe.config apply (e.g. <lifetime leaseTime=".."/>).
//   AppService.exe [port]     port 0 or none: a free port. Prints the object's URL, then runs
//                             until Enter is pressed or standard input closes.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Interop.EventServerLib;

namespace IxmeZo.AppServer
{
	static class AppServiceHost
	{
		static int Main(string[] args)
		{
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
			Hashtable props = new Hashtable();
			props["name"] = "AppService";
			props["port"] = args.Length > 0 ? Int32.Parse(args[0]) : 0;
			props["bindTo"] = "127.0.0.1";
			props["machineName"] = "127.0.0.1";
			TcpChannel channel = new TcpChannel(props, null, null);
			ChannelServices.RegisterChannel(channel, false);

			RemotingConfiguration.RegisterWellKnownServiceType(typeof(HostedScheduleEditor), "ScheduleEditor", WellKnownObjectMode.SingleCall);
			string url = ((ChannelDataStore)channel.ChannelData).ChannelUris[0] + "/ScheduleEditor";
			Console.WriteLine("ScheduleEditor: {0}", url);
			Console.WriteLine("Press Enter to stop.");
			Console.ReadLine();

			ChannelServices.UnregisterChannel(channel);
			return 0;
		}
	}

	public class HostedScheduleEditor : IxmeZo.Mseries.ScheduleEditor.ScheduleEditor
	{
		static readonly ScheduleEditorClass EventServer = new ScheduleEditorClass();

		public HostedScheduleEditor() : base(EventServer)
		{
		}
	}
}
