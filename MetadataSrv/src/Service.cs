using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace IxmeZo.Mseries.MetadataSrv
{
	class Service
	{
		private const string channelName = "MetadataService";
		/// <summary>
		/// Listen on a .Net TCP port for other apps to use this object.
		/// </summary>
		static void Main(string[] args)
		{
			MetadataServer metadataServer = new MetadataServer();
			int port = 50000;

			// Read remoting settings from configuration file.
			// Channel settings within config file may override port setting.
			string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			if (configFile.Length == 0)
				throw new Exception ("configuration file not found");

			// This must run before the channel lookup so that a channel from the configuration
			// file takes precedence over the default.
			RemotingConfiguration.Configure(configFile);

			// A default channel on port 50000 is built only when the configuration registered none
			// named "MetadataService".
			if (ChannelServices.GetChannel(channelName) == null)
			{
				IDictionary props = new Hashtable();
				props["name"] = channelName;
				props["port"] = port;
				BinaryServerFormatterSinkProvider binServerProvider = new BinaryServerFormatterSinkProvider();
				BinaryClientFormatterSinkProvider binClientProvider = new BinaryClientFormatterSinkProvider();
				// Low limits the server formatter to deserializing basic remoting types; passing
				// object references or delegates from clients would need Full.
				binServerProvider.TypeFilterLevel = TypeFilterLevel.Low;
				TcpChannel tcpChannel = new TcpChannel(props, binClientProvider, binServerProvider);
				ChannelServices.RegisterChannel(tcpChannel);
			}

			// Allow the Admin object to exist locally or remotely.
			RemotingServices.Marshal(metadataServer, "IMetadataSrvAdmin");

			Console.WriteLine("{0} running on TCP port {1}...", Environment.CommandLine, port);
			Console.WriteLine("Press any key to close...");
			Console.Read();

			// Dropping the channel first stops new remote calls before the object is disconnected
			// and disposed.
			IChannel tcpServerChannel = ChannelServices.GetChannel(channelName);
			if (tcpServerChannel != null)
			{
				ChannelServices.UnregisterChannel(tcpServerChannel);
			}

			RemotingServices.Disconnect(metadataServer);
			metadataServer.Dispose();
			metadataServer = null;
		}
	}
}
