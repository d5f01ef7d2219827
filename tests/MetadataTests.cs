using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace K2Tools.Tests
{
    // A MetadataSrv.exe process on 127.0.0.1:50000 (or another loopback address) with its own
    // registry (MONO_REGISTRY_PATH) and a volume folder "<temp>/V:".
    public class MetadataServer : MetadataServerProcess
    {
        public MetadataServer() : base("127.0.0.1", 1) { }
    }

    /// <summary>
    /// Owns one server process and everything it reads: the constructor builds the root folder and
    /// registry, starts the server and returns only once it accepts connections, and Dispose ends
    /// it. Several instances can run together only if each has its own loopback address, because
    /// the port is fixed at 50000.
    /// </summary>
    public class MetadataServerProcess : IDisposable
    {
        /// <summary>
        /// Folder holding the built executables, one level above the test assembly's folder; the
        /// server executable, its config, Examples.exe and FsmHeartbeat.exe are all taken from
        /// here.
        /// </summary>
        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        /// <summary>
        /// Private temporary root per instance, named "mds" plus the first 8 hex digits of a new
        /// GUID, so parallel servers do not share registry, config or accounts files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "mds" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Volume;
        public readonly string Address;
        Process process;

        public MetadataServerProcess(string address, int referenceFileType, string volume = null, Action<MetadataServerProcess> configure = null)
        {
            Address = address;
            // Without a given volume the folder is "V:" under the root; the failover tests pass
            // one shared path so both servers of a pair see the same volume.
            Volume = volume ?? Path.Combine(Root, "V:");
            Directory.CreateDirectory(Volume);
            // The volume path is stored as value "0" of the vfs key in this server's registry,
            // before the process starts.
            Registry(@"software\ixmezo group\man\vfs", "0", "string", Volume);
            Registry(@"software\ixmezo group\man", "ReferenceFileType", "int", referenceFileType.ToString());
            // The executable is copied into the root so the working directory holds its own
            // config; MONO_PATH below still resolves the assemblies from Bin.
            File.Copy(Path.Combine(Bin, "MetadataSrv.exe"), Path.Combine(Root, "MetadataSrv.exe"));
            File.WriteAllText(Path.Combine(Root, "MetadataSrv.exe.config"),
                File.ReadAllText(Path.Combine(Bin, "MetadataSrv.exe.config")).Replace("127.0.0.1", address));
            // The callback runs after the base registry values are written and before the process
            // starts, so anything it writes is already in place at start-up.
            if (configure != null)
                configure(this);
            // First wait until nothing answers on the port, so a server still shutting down on
            // this address is not mistaken for the new one.
            WaitForPort(false);
            ProcessStartInfo start = new ProcessStartInfo("mono", "MetadataSrv.exe")
            {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_PATH"] = Bin;
            // Lets Mono resolve the Windows-style backslash paths that the server and clients use.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Points Mono's registry at the files written by Registry, keeping this server apart
            // from the machine's registry.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            start.EnvironmentVariables["K2_STATION"] = Root;           // accounts the logon stand-in accepts
            // The accounts file with one user, which the credential tests log on with; it is
            // written before the process starts.
            File.WriteAllText(Path.Combine(Root, "accounts"), "root:secret\n");
            process = Process.Start(start);
            // Standard output is collected into Log under a lock, because output events arrive on
            // another thread. Log is already set here, since field initializers run before the
            // constructor body despite its later position.
            process.OutputDataReceived += (s, e) => { lock (Log) Log.AppendLine(e.Data); };
            // Asynchronous reading keeps the server from blocking on a full output pipe.
            process.BeginOutputReadLine();
            // Blocks until the port accepts connections, so callers can use the server as soon as
            // the constructor returns.
            WaitForPort(true);
        }

        public readonly StringBuilder Log = new StringBuilder();

        // A value in this server's registry (the files of Mono's registry)
        public void Registry(string key, string name, string type, string value)
        {
            // Mono keeps each registry key as a folder under registry/LocalMachine with a
            // values.xml file; backslashes become folder separators, so "software\ixmezo
            // group\man" becomes three nested folders.
            string dir = Path.Combine(Root, "registry", "LocalMachine", key.Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "values.xml");
            // An existing file is reopened by stripping its closing tag so the new value can be
            // appended before it; a new file starts with the opening tag. A name written twice is
            // appended a second time rather than replaced.
            string values = File.Exists(file) ? File.ReadAllText(file).Replace("</values>", "") : "<values>\n";
            // Only the value is XML-escaped; name and type go in as given. For example name
            // "ReferenceFileType", type "int", value "1" adds <value name="ReferenceFileType"
            // type="int">1</value> and closes the list again.
            File.WriteAllText(file, values + string.Format("<value name=\"{0}\" type=\"{1}\">{2}</value>\n</values>", name, type, System.Security.SecurityElement.Escape(value)));
        }

        /// <summary>
        /// Opens and closes a TCP connection to port 50000 on Address every 200 ms, at most 150
        /// times (about 30 seconds), until its open state matches listening; a refused connection
        /// counts as closed. Throws if the state never matches.
        /// </summary>
        void WaitForPort(bool listening)
        {
            for (int i = 0; i < 150; i++)
            {
                bool open;
                try { using (new TcpClient(Address, 50000)) open = true; }
                catch (SocketException) { open = false; }
                if (open == listening) return;
                Thread.Sleep(200);
            }
            throw new InvalidOperationException("port 50000 on " + Address + (listening ? " never opened" : " stays busy"));
        }

        /// <summary>
        /// Writing a line to standard input ends the server's wait for a key; a server still
        /// running after 15 seconds is killed.
        /// </summary>
        public void Dispose()
        {
            process.StandardInput.WriteLine();                        // "Press any key to close"
            if (!process.WaitForExit(15000))
                process.Kill();
        }
    }

    // MetadataSrv/MetadataProxy/IxmeZo.Mseries.MetadataSrv metadata server through MetadataProxy
    public class MetadataTests : IClassFixture<MetadataServer>
    {
        readonly MetadataServer server;
        readonly string bin;

        public MetadataTests(MetadataServer server)
        {
            this.server = server;
            // A bin path unique to each test: xUnit creates a new instance of this class per test,
            // so each gets fresh random digits and tests on the shared server do not collide.
            bin = server.Volume + "\\b" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Connects a proxy to one volume of the server at address, registers an anonymous client
        /// with empty credentials, hands the proxy and the returned client id to use and returns
        /// its result. Disconnect runs in finally, so a failed assertion inside use still closes
        /// the connection.
        /// </summary>
        static T Connected<T>(string address, string volume, Func<MetadataProxy, string, T> use)
        {
            MetadataProxy proxy = new MetadataProxy();
            proxy.ConnectEx(address, null, new string[] { volume }, false);
            try
            {
                return use(proxy, proxy.RegisterClientEx("tests", "", "", "", false));
            }
            finally
            {
                proxy.Disconnect();
            }
        }

        /// <summary>
        /// Minimal asset XML with the given id and name, marked as finished and unlocked; both
        /// values are inserted without escaping.
        /// </summary>
        static string Clip(string id, string name = "clip")
        {
            return "<Asset AssetId='" + id + "' Name='" + name + "'><Attributes Construction='DoneConstruction' Locked='false'/></Asset>";
        }

        // Examples.exe MetadataProxy with these arguments and a server's registry, run to its end: its output and exit code
        internal static Tuple<string, int> Example(string args, MetadataServerProcess server)
        {
            // Run from Bin so Examples.exe finds its assemblies; with the server's registry path
            // it reads the same values the server does, including ones a test adds after start-up.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Examples.exe MetadataProxy " + args)
            {
                WorkingDirectory = MetadataServerProcess.Bin, UseShellExecute = false, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(server.Root, "registry");
            Process example = Process.Start(start);
            // A run gets 60 seconds; a hung example is killed and the test fails on the next
            // assertion instead of blocking.
            bool ended = example.WaitForExit(60000);
            if (!ended)
                example.Kill();
            Assert.True(ended);
            // Output is read after exit and returned with the exit code, as Item1 and Item2.
            return Tuple.Create(example.StandardOutput.ReadToEnd(), example.ExitCode);
        }

        [Fact]
        public void ConnectFromTheRegistryRunsTheExampleClient()
        {
            // FSM1 names the server host, so the example run without arguments finds localhost in
            // the registry and uses the volume registered under the vfs key.
            server.Registry(@"software\ixmezo group\man", "FSM1", "string", "localhost");
            Tuple<string, int> run = Example("", server);
            Assert.Contains("connected to the registry's servers, volume " + server.Volume, run.Item1);
            Assert.Contains("clip name now: edited", run.Item1);
            Assert.Contains("clip exists after delete: False", run.Item1);
            Assert.Equal(0, run.Item2);
        }

        [Fact]
        public void ExampleClientEndsAfterAServerError()
        {
            // Arguments are host, volume, user and password; the wrong password makes client
            // registration fail, and the example prints the exception and exits with code 1.
            Tuple<string, int> run = Example("localhost \"" + server.Volume + "\" root wrong", server);   // logon refused: registration fails
            Assert.Contains("COMException: Logon failure", run.Item1);
            Assert.Equal(1, run.Item2);
        }

        [Fact]
        public void RegisteredClientConnectsAndTheAdminAnswers()
        {
            // On an anonymous client the server must report the volume as connected, list exactly
            // that volume and report a missing path as no asset. The client id is returned so it
            // can be checked after the connection closes.
            string client = Connected("localhost", server.Volume, (proxy, id) =>
            {
                Assert.True(proxy.IsServerConnected(server.Volume));
                Assert.Equal(new[] { server.Volume }, (string[])proxy.GetVolumes());
                Assert.False(proxy.AssetExists(id, server.Volume + "\\nothing"));
                return id;
            });
            Assert.NotEmpty(client);
            // The admin object is reached directly through .NET Remoting over TCP, not through the
            // proxy; localhost reaches the fixture on 127.0.0.1.
            IMetadataSrvAdmin admin = (IMetadataSrvAdmin)Activator.GetObject(typeof(IMetadataSrvAdmin), "tcp://localhost:50000/IMetadataSrvAdmin");
            Assert.True(admin.IsOnline);
            Assert.True(admin.IsPrimary);                                // no file-system heartbeat: the only server
            Assert.False(admin.IsFailoverRunning);
        }

        [Fact]
        public void AssetsAreCreatedEditedFlushedListedAndDeleted()
        {
            string id = Guid.NewGuid().ToString(), clip = bin + "\\clip";
            Connected("localhost", server.Volume, (proxy, client) =>
            {
                proxy.CreateBin(client, bin);
                proxy.CreateAsset(client, clip, Clip(id));
                // Closing right after creation releases the asset before it is opened again for
                // writing below.
                proxy.CloseAsset(client, server.Volume, id);
                Assert.True(proxy.AssetExists(client, clip));
                bool readWrite, valid;
                proxy.OpenAsset(client, clip, proxy.OpenReadWrite, out readWrite);
                Assert.True(readWrite);
                // The first edit replaces the whole asset XML at offset 0, with the name "whole";
                // the second changes only the Name attribute through an XPath modify document.
                proxy.ModifyAsset(client, server.Volume, id, clip, 0, Clip(id, "whole"), null);
                proxy.ModifyAsset(client, server.Volume, id, clip, 0, "<Modify><Attrib xpath='Asset/@Name' value='edited'/></Modify>", null);
                // On disk the asset is a folder named after the clip with the .cmf suffix, holding
                // clip.xml; the loop gives the server up to 40 × 250 ms = 10 seconds to write the
                // edit.
                string file = Path.Combine(bin.Replace('\\', '/') + "/clip.cmf", "clip.xml");
                for (int i = 0; i < 40 && !File.ReadAllText(file).Contains("edited"); i++)
                    Thread.Sleep(250);                                   // flushed after 5 s
                Assert.Contains("Name=\"edited\"", File.ReadAllText(file));
                // An edit then at once a rename: the renamed asset's XML holds the edit.
                proxy.ModifyAsset(client, server.Volume, id, clip, 0, "<Modify><Attrib xpath='Asset/@Name' value='retitled'/></Modify>", null);
                // No wait comes before this check, so the rename must carry the pending, not yet
                // written edit into take2.xml. Renaming back keeps the path clip for the rest of
                // the test.
                proxy.RenameAsset(client, server.Volume, id, "take2");
                Assert.Contains("Name=\"retitled\"", File.ReadAllText(Path.Combine(bin.Replace('\\', '/') + "/take2.cmf", "take2.xml")));
                proxy.RenameAsset(client, server.Volume, id, "clip");

                // Thumbnail and attachment are stored and read back by asset id; the valid flag is
                // not asserted.
                proxy.WriteThumbnail(client, server.Volume, id, new byte[] { 1, 2, 3 });
                proxy.WriteAttachment(client, server.Volume, id, "note", "text");
                Assert.Equal("text", proxy.ReadAttachment(client, server.Volume, id, "note", out valid));
                Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])proxy.ReadThumbnail(client, server.Volume, id, clip, out valid));
                proxy.CloseAsset(client, server.Volume, id);

                int count;
                // Enumeration returns a result handle plus a row count; GetResultProperty reads
                // one column for rows 0 to count, and the bin must hold exactly the one clip.
                ushort result = proxy.EnumerateAssets(client, bin, out count);
                Assert.Equal(new[] { "clip" }, (string[])proxy.GetResultProperty(result, "Name", 0, count, out count));
                // The query combines a LIKE prefix with the exact id, so only this test's asset
                // matches even though the volume is shared.
                result = proxy.SelectAssets(client, server.Volume, "Name LIKE 'cl%' AND AssetId = '" + id + "'", out count);
                Assert.Equal(new[] { id }, (string[])proxy.GetResultProperty(result, "Id", 0, count, out count));
                proxy.DeleteAsset(client, clip);
                Assert.False(proxy.AssetExists(client, clip));
                return 0;
            });
        }

        [Fact]
        public void AssetFolderThatCannotBeDeletedIsRenamed()
        {
            string id = Guid.NewGuid().ToString(), clip = bin + "\\clip";
            // A file inside the asset's folder, created outside the server.
            string held = bin.Replace('\\', '/') + "/clip.cmf/held.dat";
            Connected("localhost", server.Volume, (proxy, client) =>
            {
                proxy.CreateBin(client, bin);
                proxy.CreateAsset(client, clip, Clip(id));
                proxy.CloseAsset(client, server.Volume, id);
                File.WriteAllText(held, "in use");
                // Setting the Linux immutable attribute with chattr, which needs root privileges,
                // makes the file undeletable, so removing the asset folder cannot succeed.
                Process.Start("chattr", "+i " + held).WaitForExit();     // a file the server cannot delete
                try
                {
                    // The delete must still succeed for clients: the asset no longer exists, and
                    // its folder, held file included, is found renamed to ~clip.bad.
                    proxy.DeleteAsset(client, clip);
                    Assert.False(proxy.AssetExists(client, clip));
                    Assert.True(File.Exists(bin.Replace('\\', '/') + "/~clip.bad/held.dat"));
                }
                finally
                {
                    // The attribute is cleared at both possible places, renamed and original, so
                    // the files can be removed later whichever way the delete went.
                    Process.Start("chattr", "-i " + held.Replace("clip.cmf", "~clip.bad")).WaitForExit();
                    Process.Start("chattr", "-i " + held).WaitForExit();
                }
                return 0;
            });
        }

        [Fact]
        public void BinsAreCreatedListedRenamedAndDeleted()
        {
            Connected("localhost", server.Volume, (proxy, client) =>
            {
                proxy.CreateBin(client, bin);
                proxy.CreateBin(client, bin + "\\sub");
                int count;
                ushort result = proxy.EnumerateBins(client, bin, out count);
                // EnumerateBins lists only the direct children of bin, here the single sub bin.
                Assert.Equal(new[] { "sub" }, (string[])proxy.GetResultProperty(result, "Name", 0, count, out count));
                proxy.RenameBin(client, bin + "\\sub", "renamed");
                Assert.True(proxy.BinExists(client, bin + "\\renamed"));
                Assert.False(proxy.BinExists(client, bin + "\\sub"));
                // The parent is deleted while it still holds the renamed child.
                proxy.DeleteBin(client, bin);
                Assert.False(proxy.BinExists(client, bin));
                return 0;
            });
        }

        [Fact]
        public void UnregisteredClientAndBadQueryFailAsComErrors()
        {
            Connected("localhost", server.Volume, (proxy, client) =>
            {
                // An unknown client id and a query with an operator the server rejects ("~") both
                // reach the caller as COMException.
                Assert.Throws<System.Runtime.InteropServices.COMException>(() => proxy.CreateBin("no-such-client", bin));
                int count;
                Assert.Throws<System.Runtime.InteropServices.COMException>(() => proxy.SelectAssets(client, server.Volume, "Name ~ 'x'", out count));
                return 0;
            });
        }

        [Fact]
        public void BinAccessRulesHoldForAClientRegisteredWithCredentials()
        {
            // Access rules name users as the host name plus \root, the account the client
            // registers with below.
            string user = System.Net.Dns.GetHostName() + "\\root";
            MetadataProxy proxy = new MetadataProxy();
            proxy.ConnectEx("localhost", null, new string[] { server.Volume }, false);
            try
            {
                // A wrong password fails registration with a COMException; the password from the
                // accounts file yields a client id.
                Assert.Throws<System.Runtime.InteropServices.COMException>(() => proxy.RegisterClientEx("tests", "root", "wrong", "", false));   // logon fails
                string client = proxy.RegisterClientEx("tests", "root", "secret", "", false);
                proxy.CreateBin(client, bin);
                proxy.CreateBin(client, bin + "\\sub");
                // The write deny is set on the parent only; the child's rules must show an entry
                // for the user followed by an Inherited element with the same deny, and the regex
                // checks them in that order.
                proxy.SetAccessRules(client, bin, "<Security><Permissions><Entity User='" + user + "' WriteDeny='1'/></Permissions></Security>");
                string rules = proxy.GetAccessRules(client, bin + "\\sub");
                Assert.Matches("User=\"" + Regex.Escape(user) + "\"[^>]*WriteDeny=\"1\"[^>]*>\\s*<Inherited[^>]*WriteDeny=\"1\"", rules);
                // The inherited write deny refuses Write on the child while Read stays allowed.
                Assert.False(proxy.VerifyPermission(client, bin + "\\sub", Permissions.Write));
                Assert.True(proxy.VerifyPermission(client, bin + "\\sub", Permissions.Read));
                proxy.CreateBin(client, bin + "\\other");
                proxy.SetAccessRules(client, bin + "\\other", "<Security><Permissions><Entity User='" + user + "' ExploreDeny='1'/></Permissions></Security>");
                Assert.False(proxy.VerifyPermission(client, bin + "\\other", Permissions.Read));   // a deny of part of Read refuses Read
            }
            finally
            {
                proxy.Disconnect();
            }
        }

        [Fact]
        public void CachedClipsFollowTheServerAndTheBinPermissions()
        {
            string user = System.Net.Dns.GetHostName() + "\\root";
            MetadataProxy proxy = new MetadataProxy();
            // Unlike the other tests, ConnectEx gets true as its last argument; the loop below
            // expects enumeration to count the new clip once the proxy's data catches up.
            proxy.ConnectEx("localhost", null, new string[] { server.Volume }, true);
            try
            {
                string client = proxy.RegisterClientEx("tests", "root", "secret", "", false);
                proxy.CreateBin(client, bin);
                string id = Guid.NewGuid().ToString();
                proxy.CreateAsset(client, bin + "\\clip", Clip(id));
                proxy.CloseAsset(client, server.Volume, id);
                int count = 0;
                // Tries up to 40 times, sleeping 250 ms after each try, until the enumeration
                // counts one asset; each result handle is released with CloseResults.
                for (int i = 0; i < 40 && count == 0; i++, Thread.Sleep(250))
                    proxy.CloseResults(proxy.EnumerateAssets(client, bin, out count));   // from the cache, kept current
                Assert.Equal(1, count);
                // GetAssetId takes no client id and maps the clip path to the id created above.
                Assert.Equal(id, proxy.GetAssetId(bin + "\\clip"));
                // An explore deny on the bin must hide its clip even from a select by id, so the
                // count drops to 0.
                proxy.SetAccessRules(client, bin, "<Security><Permissions><Entity User='" + user + "' ExploreDeny='1'/></Permissions></Security>");
                proxy.CloseResults(proxy.SelectAssets(client, server.Volume, "AssetId = '" + id + "'", out count));
                Assert.Equal(0, count);                                 // the bin may not be explored
            }
            finally
            {
                proxy.Disconnect();
            }
        }

        // The clip of QtCreator's tests, with its index files, as an asset of the server; its id
        static string ReferenceClip(MetadataProxy proxy, string client, string volume, string clip)
        {
            // Creates the clip, then places two index files in its .cmf folder before describing
            // the media.
            string id = Guid.NewGuid().ToString();
            proxy.CreateAsset(client, clip, Clip(id));
            string folder = clip.Replace('\\', '/') + ".cmf";
            foreach (string idx in new[] { "video_dv.idx", "audio1_pcm.idx" })
            {
                MemoryStream m = new MemoryStream();
                BinaryWriter w = new BinaryWriter(m);
                // Each index file starts with 13 fixed 32-bit values written in little-endian
                // order, 52 bytes in all; only the first value differs between the audio and the
                // video file.
                foreach (uint v in new uint[] { idx.StartsWith("audio") ? 2u : 1u, 0, 0, 120, 0, 0, 0, 2, 0, 0, 25000000, 1, 512 })
                    w.Write(v);
                // Extending the stream to 512 bytes pads the rest with zeros, so both files are
                // 512 bytes long.
                m.SetLength(512);
                File.WriteAllBytes(Path.Combine(folder, idx), m.ToArray());
            }
            // The full asset XML replaces the minimal one: marks from 0 to 120 and one video and
            // one audio track whose segments name the media files video.dv and audio1.pcm.
            proxy.ModifyAsset(client, volume, id, clip, 0, string.Format(@"<Asset xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' AssetId='{0}' MarkIn='0' MarkOut='120'>
  <Attributes Construction='DoneConstruction' Locked='false'/>
  <Track xsi:type='VideoTrack'><Segment xsi:type='VideoSegment' MediaIn='0' MediaOut='120'>
    <HiResFormat VideoType='Format525' VideoCompressionType='DVCPRO25'><MediaFile FileName='video.dv'/></HiResFormat></Segment></Track>
  <Track xsi:type='AudioTrack'><Segment xsi:type='AudioSegment' MediaIn='0' MediaOut='120'>
    <HiResFormat AudioType='Pcm16'><MediaFile FileName='audio1.pcm'/></HiResFormat></Segment></Track></Asset>", id), null);
            // The asset is closed once complete, and its id is returned for later edits.
            proxy.CloseAsset(client, volume, id);
            return id;
        }

        // The file once it is there and differs from the given bytes
        static byte[] WaitForFile(string path, byte[] before = null)
        {
            // Polls every 250 ms, at most 60 times (15 seconds), until the file exists and, when
            // before is given, its bytes differ from before.
            for (int i = 0; i < 60 && !(File.Exists(path) && (before == null || !File.ReadAllBytes(path).SequenceEqual(before))); i++)
                Thread.Sleep(250);
            // A further half second lets a file that has just appeared finish being written. If it
            // never appeared, the read below throws FileNotFoundException.
            Thread.Sleep(500);
            return File.ReadAllBytes(path);
        }

        [Fact]
        public void ClosedClipGetsItsReferenceMovieAtEachChangeAndIsDeletedWithIt()
        {
            string clip = bin + "\\clip", folder = bin.Replace('\\', '/') + "/clip.cmf";
            Connected("localhost", server.Volume, (proxy, client) =>
            {
                proxy.CreateBin(client, bin);
                string id = ReferenceClip(proxy, client, server.Volume, clip);
                // The .mov reference file is expected in the clip's folder after the complete clip
                // is closed.
                byte[] mov = WaitForFile(folder + "/clip.mov");
                // The first box's size is taken from its fourth byte, the low byte of the
                // big-endian size, and the next box's type lies 4 bytes past that offset. For
                // example a 20-byte first box puts the type at bytes 24 to 27.
                Assert.Equal("moov", Encoding.ASCII.GetString(mov, (int)(mov[3] + 4), 4));   // after ftyp
                bool readWrite;
                proxy.OpenAsset(client, clip, proxy.OpenReadWrite, out readWrite);
                // Moving MarkIn to 20 and closing again must write the reference file a second
                // time; WaitForFile waits until its bytes differ from the first copy.
                proxy.ModifyAsset(client, server.Volume, id, clip, 0, "<Modify><Attrib xpath='Asset/@MarkIn' value='20'/></Modify>", null);
                proxy.CloseAsset(client, server.Volume, id);
                Assert.NotEqual(mov, WaitForFile(folder + "/clip.mov", mov));                 // written again
                // Deleting the asset removes the whole .cmf folder, reference file included.
                proxy.DeleteAsset(client, clip);
                Assert.False(Directory.Exists(folder));
                return 0;
            });
        }

        [Fact]
        public void ReferenceFileType2WritesTheMxfReference()
        {
            using (MetadataServerProcess mxf = new MetadataServerProcess("127.0.0.2", 2))
            {
                // The clip sits directly in the volume, with no bin.
                string clip = mxf.Volume + "\\clip";
                Connected("127.0.0.2", mxf.Volume, (proxy, client) =>
                {
                    ReferenceClip(proxy, client, mxf.Volume, clip);
                    return 0;
                });
                byte[] file = WaitForFile(clip.Replace('\\', '/') + ".cmf/clip.mxf");
                // The reference file's first four bytes must equal this fixed sequence.
                Assert.Equal(new byte[] { 0x06, 0x0e, 0x2b, 0x34 }, file.Take(4));
                // The media file name is searched in the bytes decoded as UTF-16 big-endian from
                // offset 1 and from offset 0, so it is found at either byte alignment.
                Assert.Contains("video.dv", Encoding.BigEndianUnicode.GetString(file.Skip(1).ToArray()) + Encoding.BigEndianUnicode.GetString(file));
            }
        }
    }
}

namespace K2Tools.Tests
{
    // IxmeZo.Mseries.MetadataSrv's failover monitor with two servers (127.0.0.3 primary, 127.0.0.4
    // backup) on one volume: the StorNext heartbeat stand-in (FsmHeartbeat.exe) for each, the serial
    // link stand-in between them
    public class MetadataFailoverTests
    {
        /// <summary>
        /// Random digits appended to the file-system names keep each test's heartbeat processes
        /// apart.
        /// </summary>
        readonly string suffix = Guid.NewGuid().ToString("N").Substring(0, 6);
        /// <summary>
        /// One volume folder per test instance, shared by both servers of a pair; its parent, named
        /// pair plus six hex digits, also holds the registry path given to heartbeats started
        /// without a server.
        /// </summary>
        readonly string volume = Path.Combine(Path.GetTempPath(), "pair" + Guid.NewGuid().ToString("N").Substring(0, 6), "V:");

        // FsmHeartbeat.exe with these arguments, under the StorNext install of a server's registry if given
        // (else of an empty registry)
        Process Heartbeat(string args, MetadataServerProcess server = null)
        {
            // Started from Bin and left running; callers kill it to stop the heartbeat.
            ProcessStartInfo start = new ProcessStartInfo("mono", "FsmHeartbeat.exe " + args)
            {
                WorkingDirectory = MetadataServerProcess.Bin, UseShellExecute = false, RedirectStandardOutput = true
            };
            // With a server, the heartbeat reads that server's registry; without one it points at
            // a registry folder under the pair folder that nothing writes, so it sees an empty
            // registry.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(server != null ? server.Root : Path.GetDirectoryName(volume), "registry");
            return Process.Start(start);
        }

        /// <summary>
        /// Builds a failover server on the shared volume: peer, switch address and file-system name
        /// go into its registry, and a COM1 file in its root pairs its own address with the peer's,
        /// both on port 47001. The optional callback runs after these and still before the server
        /// starts.
        /// </summary>
        MetadataServerProcess Server(string address, string fileSystem, string peer, string switchAddress = "127.0.0.1", Action<MetadataServerProcess> configure = null)
        {
            return new MetadataServerProcess(address, 1, volume, s =>
            {
                s.Registry(@"software\ixmezo group\man", "RedundantFSM", "string", peer);
                s.Registry(@"software\ixmezo group\man", "EthernetSwitchIPAddress", "string", switchAddress);
                s.Registry(@"software\ixmezo group\man\vfs", "0FileSystemName", "string", fileSystem);
                File.WriteAllText(Path.Combine(s.Root, "COM1"), address + ":47001 " + peer + ":47001");
                if (configure != null)
                    configure(s);
            });
        }

        /// <summary>
        /// Remoting proxy to the admin object of the server at the given address.
        /// </summary>
        static IMetadataSrvAdmin Admin(string address)
        {
            return (IMetadataSrvAdmin)Activator.GetObject(typeof(IMetadataSrvAdmin), "tcp://" + address + ":50000/IMetadataSrvAdmin");
        }

        /// <summary>
        /// Checks the condition every 500 ms for up to seconds × 2 tries and then once more,
        /// returning that last answer; Within(30, …) waits about 30 seconds at most.
        /// </summary>
        static bool Within(int seconds, Func<bool> condition)
        {
            for (int i = 0; i < seconds * 2 && !condition(); i++)
                Thread.Sleep(500);
            return condition();
        }

        [Fact]
        public void BackupBecomesPrimaryWhenThePrimarysFileSystemHeartbeatStops()
        {
            Directory.CreateDirectory(volume);
            // a reports fsA as active; b reports fsB as standby for fsA.
            Process a = Heartbeat("fsA" + suffix + " active"), b = Heartbeat("fsB" + suffix + " standby fsA" + suffix);
            try
            {
                // The primary starts first; the using blocks dispose the backup, then the primary.
                using (Server("127.0.0.3", "fsA" + suffix, "127.0.0.4"))
                using (MetadataServerProcess backup = Server("127.0.0.4", "fsB" + suffix, "127.0.0.3"))
                {
                    Assert.True(Admin("127.0.0.3").IsFailoverRunning);
                    Assert.True(Admin("127.0.0.3").IsPrimary);
                    Assert.False(Admin("127.0.0.4").IsPrimary);
                    // A client connecting to the backup fails with the message checked below and
                    // exit code 1.
                    Tuple<string, int> run = MetadataTests.Example("127.0.0.4 \"" + volume + "\"", backup);   // the example ends after the connect error
                    Assert.Contains("does not think it is primary", run.Item1);
                    Assert.Equal(1, run.Item2);
                    a.Kill();                                            // the primary's file system stops
                    // With fsA's heartbeat gone, the backup must report primary and the former
                    // primary must not, within 30 seconds.
                    Assert.True(Within(30, () => Admin("127.0.0.4").IsPrimary && !Admin("127.0.0.3").IsPrimary));
                }
            }
            finally
            {
                // a may already have been killed by the test, so it is killed only if still
                // running.
                if (!a.HasExited) a.Kill();
                b.Kill();
            }
        }

        [Fact]
        public void ServerWithoutAPeerStaysPrimaryWhenItsFileSystemReportsBackup()
        {
            Directory.CreateDirectory(volume);
            // The only heartbeat reports standby, and the server below gets an empty peer address.
            Process fs = Heartbeat("fsS" + suffix + " standby");
            try
            {
                using (Server("127.0.0.3", "fsS" + suffix, ""))
                {
                    Assert.True(Admin("127.0.0.3").IsFailoverRunning);
                    Thread.Sleep(3000);                                  // the monitor polls every second
                    // With no peer to hand over to, the server must still report primary despite
                    // the standby report.
                    Assert.True(Admin("127.0.0.3").IsPrimary);
                }
            }
            finally
            {
                fs.Kill();
            }
        }

        [Fact]
        public void ClientCallsGoToTheBackupWhenThePrimaryStops()
        {
            Directory.CreateDirectory(volume);
            Process a = Heartbeat("fsA" + suffix + " active"), b = Heartbeat("fsB" + suffix + " standby fsA" + suffix);
            MetadataProxy proxy = new MetadataProxy();
            // The primary is kept outside a using block so the test can stop it midway; it is set
            // to null once stopped so finally does not dispose it twice.
            MetadataServerProcess primary = null;
            try
            {
                primary = Server("127.0.0.3", "fsA" + suffix, "127.0.0.4");
                using (MetadataServerProcess backup = Server("127.0.0.4", "fsB" + suffix, "127.0.0.3"))
                {
                    // The proxy is given both the primary and the backup address.
                    proxy.ConnectEx("127.0.0.3", "127.0.0.4", new string[] { volume }, false);
                    string client = proxy.RegisterClientEx("tests", "", "", "", false);
                    proxy.CreateBin(client, volume + "\\before");
                    primary.Dispose();                                   // the primary server and its file system stop
                    primary = null;
                    a.Kill();
                    proxy.CreateBin(client, volume + "\\after");       // waits for the backup to take over
                    // The new bin exists as a folder in the shared volume, written by the backup.
                    Assert.True(Directory.Exists(Path.Combine(volume, "after")));
                    Assert.True(Admin("127.0.0.4").IsPrimary);
                }
            }
            finally
            {
                proxy.Disconnect();
                if (primary != null) primary.Dispose();
                if (!a.HasExited) a.Kill();
                b.Kill();
            }
        }

        [Fact]
        public void ActiveServerHandsOverWhenItsSwitchStopsAnswering()
        {
            Directory.CreateDirectory(volume);
            // Both heartbeats start inside the server callbacks and exist only once those have
            // run, so finally checks for null.
            Process a = null, b = null;
            MetadataProxy proxy = new MetadataProxy();
            try
            {
                // the active server pings its own switch address; its StorNext install's rmsvc.exe stops its FSM
                using (Server("127.0.0.3", "fsA" + suffix, "127.0.0.4", "127.0.0.9", s =>
                {
                    // The primary gets a file-system install folder under its root, registered as
                    // CvfsRoot, holding an rmsvc.exe copied from the stubs folder beside Bin;
                    // fsA's heartbeat then starts with this server's registry so it finds that
                    // install.
                    string cvfs = Path.Combine(s.Root, "cvfs");
                    s.Registry(@"software\adic\centravision file system\1", "CvfsRoot", "string", cvfs);
                    Directory.CreateDirectory(Path.Combine(cvfs, "bin"));
                    File.Copy(Path.Combine(MetadataServerProcess.Bin, "..", "stubs", "Windows", "Tools", "rmsvc"), Path.Combine(cvfs, "bin", "rmsvc.exe"));
                    a = Heartbeat("fsA" + suffix + " active", s);
                }))
                using (Server("127.0.0.4", "fsB" + suffix, "127.0.0.3", configure: s => b = Heartbeat("fsB" + suffix + " standby fsA" + suffix)))
                {
                    proxy.ConnectEx("127.0.0.3", "127.0.0.4", new string[] { volume }, false);
                    string client = proxy.RegisterClientEx("tests", "", "", "", false);
                    Process.Start("ip", "route add blackhole 127.0.0.9 table local").WaitForExit();   // the switch stops answering
                    // The backup must take over within 60 seconds, and the client call after it is
                    // then served by the backup.
                    Assert.True(Within(60, () => Admin("127.0.0.4").IsPrimary && !Admin("127.0.0.3").IsPrimary));
                    proxy.CreateBin(client, volume + "\\after");
                    Assert.True(Directory.Exists(Path.Combine(volume, "after")));
                }
            }
            finally
            {
                Process.Start("ip", "route del blackhole 127.0.0.9 table local").WaitForExit();
                proxy.Disconnect();
                if (a != null && !a.HasExited) a.Kill();
                if (b != null) b.Kill();
            }
        }
    }
}
