// Part of the K2 server stand-in: the state of the stand-in objects, kept per host name (the
// name the caller used in the URL) in files under station/K2Server/<host>/, so that what one call
// sets the next call reads. The StorNext state of the machine this K2Server.exe is stays where the
// Storage Utility server (StorageUtilSrv, through SnfsCommon) keeps it: the SNFS registry key and <CvfsRoot>/config.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using IxmeZo.Utility.SnfsCommonUtil;

namespace K2Server
{
    public static class HostState
    {
        public static string Root = Path.Combine("station", "K2Server");
        const string HostSlot = "K2Server.Host";

        /// <summary>
        /// The host name of the current call ("localhost" outside a call).
        /// </summary>
        public static string HostName
        {
            get { return (CallContext.GetData(HostSlot) as string) ?? "localhost"; }
            set { CallContext.SetData(HostSlot, value); }
        }

        static readonly object sync = new object();

        static string PathOf(string name)
        {
            string dir = Path.Combine(Root, HostName);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        public static bool Exists(string name)
        {
            return File.Exists(PathOf(name));
        }

        public static string Read(string name)
        {
            lock (sync)
            {
                string path = PathOf(name);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
        }

        public static void Write(string name, string text)
        {
            lock (sync) { File.WriteAllText(PathOf(name), text); }
        }

        public static void Delete(params string[] names)
        {
            lock (sync)
            {
                foreach (string name in names)
                    File.Delete(PathOf(name));
            }
        }

        /// <summary>
        /// A file of name=value lines.
        /// </summary>
        public static Dictionary<string, string> ReadValues(string name)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string text = Read(name);
            if (text != null)
            {
                foreach (string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            return values;
        }

        public static void WriteValues(string name, Dictionary<string, string> values)
        {
            Write(name, string.Concat(values.Select(kv => kv.Key + "=" + kv.Value + "\n")));
        }

        public static string GetValue(string name, string key)
        {
            string value;
            return ReadValues(name).TryGetValue(key, out value) ? value : null;
        }

        public static void SetValue(string name, string key, string value)
        {
            lock (sync)
            {
                Dictionary<string, string> values = ReadValues(name);
                values[key] = value;
                WriteValues(name, values);
            }
        }

        /// <summary>
        /// A file of this machine's StorNext configuration: &lt;CvfsRoot&gt;/config/&lt;name&gt;.
        /// </summary>
        public static string SnfsConfig(string name)
        {
            return Path.Combine(SnfsCommon.GetCvfsRoot(), "config", name);
        }

        /// <summary>
        /// The configuration file of the file system this machine serves or mounts.
        /// </summary>
        public static string FileSystemConfig
        {
            get { return SnfsConfig(SnfsCommon.GetFileSystemName() + ".cfg"); }
        }

        public static List<string> ReadLines(string name)
        {
            string text = Read(name);
            return text == null ? new List<string>() : text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public static void WriteLines(string name, IEnumerable<string> lines)
        {
            Write(name, string.Concat(lines.Select(l => l + "\n")));
        }
    }

    /// <summary>
    /// Puts the host name of each request's URL (its Host header, without the port) where the
    /// objects of the call read it.
    /// </summary>
    public class HostNameSinkProvider : IServerChannelSinkProvider
    {
        public IServerChannelSinkProvider Next { get; set; }

        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            return new HostNameSink(Next.CreateSink(channel));
        }
    }

    public class HostNameSink : IServerChannelSink
    {
        readonly IServerChannelSink next;

        public HostNameSink(IServerChannelSink next)
        {
            this.next = next;
        }

        public IServerChannelSink NextChannelSink
        {
            get { return next; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
            out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            string host = requestHeaders["Host"] as string;
            HostState.HostName = string.IsNullOrEmpty(host) ? null : host.Split(':')[0].ToLowerInvariant();
            return next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            next.AsyncProcessResponse(sinkStack, state, msg, headers, stream);
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
    }
}
