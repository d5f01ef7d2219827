using System;
using System.Net;
using IxmeZo.Mseries.MetadataSrv;

namespace K2Tools.Examples
{
    /// <summary>
    /// MetadataProxy as a client of the running metadata server (MetadataSrv.exe):
    /// MetadataProxy [server volume [user password]]. With a server and volume it connects with
    /// ConnectEx, else with Connect() from the registry (MAN FSM1/FSM2, MAN\vfs). Then it registers,
    /// makes a bin and a clip in it, opens, edits and reads the clip, lists the bin, writes and reads a
    /// thumbnail and an attachment, reads the bin's access rules, renames the bin, deletes all and
    /// disconnects.
    /// </summary>
    public static class MetadataProxy
    {
        public static void Run(string[] args)
        {
            IxmeZo.Mseries.MetadataSrv.MetadataProxy proxy = new IxmeZo.Mseries.MetadataSrv.MetadataProxy();
            try
            {
                if (args.Length >= 2)
                    proxy.ConnectEx(args[0], null, new string[] { args[1] }, false);
                else
                    proxy.Connect(false);
                Use(proxy, args);
            }
            finally
            {
                proxy.Disconnect();                  // its connection threads, also those of a failed connect, would keep the program running
            }
        }

        static void Use(IxmeZo.Mseries.MetadataSrv.MetadataProxy proxy, string[] args)
        {
            string volume = ((string[])proxy.GetVolumes())[0];
            string client = proxy.RegisterClientEx(Dns.GetHostName(), args.Length > 3 ? args[2] : "", args.Length > 3 ? args[3] : "", "", false);
            Console.WriteLine("connected to {0}, volume {1}, client {2}, admin online: {3}", args.Length >= 2 ? args[0] : "the registry's servers", volume, client, proxy.IsServerConnected(volume));

            string bin = volume + "\\example" + DateTime.Now.Ticks;
            string clip = bin + "\\clip";
            string id = Guid.NewGuid().ToString();
            proxy.CreateBin(client, bin);
            proxy.CreateAsset(client, clip, "<Asset AssetId='" + id + "' Name='clip'><Attributes Construction='DoneConstruction' Locked='false'/></Asset>");
            proxy.CloseAsset(client, volume, id);
            bool readWrite;
            string xml = proxy.OpenAsset(client, clip, proxy.OpenReadWrite, out readWrite);
            Console.WriteLine("opened {0} (read-write {1}): {2}", clip, readWrite, xml);
            proxy.ModifyAsset(client, volume, id, clip, proxy.OpenReadWrite, "<Modify><Attrib xpath='Asset/@Name' value='edited'/></Modify>", null);
            proxy.WriteThumbnail(client, volume, id, new byte[] { 0xff, 0xd8, 0xff, 0xd9 });
            proxy.WriteAttachment(client, volume, id, "note", "an attachment");
            bool valid;
            Console.WriteLine("attachment: {0}", proxy.ReadAttachment(client, volume, id, "note", out valid));
            Console.WriteLine("thumbnail bytes: {0}", ((byte[])proxy.ReadThumbnail(client, volume, id, clip, out valid)).Length);
            proxy.CloseAsset(client, volume, id);

            int count;
            ushort result = proxy.EnumerateAssets(client, bin, out count);
            Console.WriteLine("bin {0} holds {1}: {2}", bin, count, string.Join(", ", (string[])proxy.GetResultProperty(result, "Name", 0, count, out count)));
            Console.WriteLine("clip name now: {0}", proxy.GetAssetProperty(clip, "Asset/@Name", out valid));
            proxy.CloseResults(result);
            Console.WriteLine("access rules of the bin: {0}", Try(() => proxy.GetAccessRules(client, bin)));
            Console.WriteLine("explore permission: {0}", Try(() => proxy.VerifyPermission(client, bin, Permissions.Explore).ToString()));

            proxy.DeleteAsset(client, clip);
            Console.WriteLine("clip exists after delete: {0}", proxy.AssetExists(client, clip));
            string renamed = "renamed" + DateTime.Now.Ticks;
            proxy.RenameBin(client, bin, renamed);
            Console.WriteLine("renamed bin exists: {0}", proxy.BinExists(client, volume + "\\" + renamed));
            proxy.DeleteBin(client, volume + "\\" + renamed);
            proxy.RevokeClient(client);
        }

        static string Try(Func<string> call)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                return "failed: " + e.Message;
            }
        }
    }
}
