/*
 * Serves remoted clients over the asset folders of up to three registry-listed volumes. Each
 * client call is wrapped by Run, so any failure reaches the caller as a MetadataException. Open
 * assets live in _assets keyed by asset id, and a background thread flushes them once a second
 * until Dispose clears _online. Each asset or bin change is posted as an XML row through Changed
 * into _db, from which caching clients read their changes. Cache queries call Refresh first, which
 * rescans every volume and attaches a fresh snapshot, so their answers follow the disk rather than
 * only the posted rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// The metadata server: clients registered as UserProxy objects, assets opened through
    /// AssetWriteFilter (one a clip folder, flushed by a background thread), bins as folders of the
    /// volumes, and the clip database of the volumes (DBCacheAccess) that answers the IMetadataCache
    /// queries and hands caching clients a snapshot and the changes since. The failover monitor tells
    /// whether this server is primary; without a SAN file-system heartbeat it does not run and the
    /// server serves as the only one.
    /// </summary>
    public class MetadataServer : MarshalByRefObject, IMetadataSrvAdmin, IMetadataSrv3, IMetadataCache, IDisposable
    {
        /// <summary>
        /// Error code given to a MetadataException when an asset id is null or not in _assets.
        /// </summary>
        private const int ErrorNotOpened = -2147200476;
        /// <summary>
        /// Error code given to a MetadataException when a client id is null or not in _clients.
        /// </summary>
        private const int ErrorNotRegistered = -2147200401;

        /// <summary>
        /// Keyed by client id with the default case-sensitive comparer. It is locked on itself
        /// whenever it is read or changed.
        /// </summary>
        private Dictionary<string, UserProxy> _clients = new Dictionary<string, UserProxy>();
        /// <summary>
        /// Keyed by the id AssetWriteFilter reports, compared case-insensitively, and locked on
        /// itself. The flush thread copies its values under the lock and flushes them outside it.
        /// </summary>
        private Dictionary<string, AssetWriteFilter> _assets = new Dictionary<string, AssetWriteFilter>(StringComparer.OrdinalIgnoreCase);
        private DBCacheAccess _db = new DBCacheAccess(false);
        /// <summary>
        /// Filled once in the constructor from the registry and never changed afterwards.
        /// </summary>
        private List<string> _volumes = new List<string>();
        private FailoverMonitor _failoverMonitor;
        /// <summary>
        /// True only when FailoverMonitor.Initialize succeeded. It decides whether IsPrimary asks
        /// the monitor and whether Dispose disposes it.
        /// </summary>
        private bool _failoverRunning;
        /// <summary>
        /// Loop condition of RunFlush. Once Dispose sets it false, the thread stops after its
        /// current pass and sleep.
        /// </summary>
        private bool _online;
        private Thread _flushThread;

        /// <summary>
        /// Folder of the proxy (browse) media of the assets, one sub-folder an asset id; deleted with the asset.
        /// </summary>
        public static string ProxyPath = string.Empty;

        /// <summary>
        /// Set by a host that runs the server without a SAN (an emulator): no reference files are made.
        /// </summary>
        public static bool IsEmulator;

        public MetadataServer()
        {
            // The volumes are the values "0", "1" and "2", read in order. Reading stops at the
            // first missing one, so with "0" and "2" set but not "1", only "0" is served.
            RegistryKey vfs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxmeZo Group\MAN\vfs");
            if (vfs != null)
            {
                foreach (string n in new string[] { "0", "1", "2" })
                {
                    string volume = vfs.GetValue(n) as string;
                    if (volume == null)
                        break;
                    _volumes.Add(volume);
                }
                vfs.Close();
            }
            // Registry.GetValue returns null when the key is absent, so the ?? keeps ProxyPath a
            // non-null string.
            ProxyPath = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxmeZo Group\Proxy", "ProxyPath", "") as string) ?? "";
            // Database notices posted through DBCoreAccess.PostUpdate, including those from
            // AddNotice, end up as log lines.
            DBCoreAccess.NoticeHandler = notice => LogAccess.LogMsg("Notice {0}", notice);
            // Attaches the volume snapshots before any client can query the cache.
            Refresh();

            _failoverMonitor = new FailoverMonitor();
            // If Initialize throws, _failoverRunning stays false, IsPrimary then returns true, and
            // this server acts as primary.
            try
            {
                _failoverMonitor.Initialize();
                _failoverRunning = true;
            }
            catch (Exception e)
            {
                LogAccess.WarningMsg("Failover monitor not running ({0}); serving as the only metadata server", e.Message);
            }

            // The thread is a background thread so it does not keep the process alive. _online is
            // set before Start, so the first loop test passes.
            _flushThread = new Thread(RunFlush);
            _flushThread.IsBackground = true;
            _online = true;
            _flushThread.Start();
            LogAccess.LogMsg("Metadata server online, volumes: {0}", string.Join(", ", _volumes.ToArray()));
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoted object alive for as long as its application domain
            // lives, instead of expiring after the default lease time.
            return null;
        }

        public void Dispose()
        {
            // Cleared first so the flush thread stops looping while the assets are being closed.
            _online = false;
            if (_failoverRunning)
                _failoverMonitor.Dispose();
            lock (_assets)
            {
                // Each open asset is closed with a null client id, as DeleteAsset does, before the
                // table is emptied.
                foreach (AssetWriteFilter asset in _assets.Values)
                    asset.Close(null);
                _assets.Clear();
            }
            lock (_clients)
            {
                foreach (UserProxy user in _clients.Values)
                    user.Dispose();
                _clients.Clear();
            }
        }

        #region Helpers

        /// <summary>
        /// Runs a call for a client; an error reaches the client as a MetadataException.
        /// </summary>
        private static T Run<T>(string entry, Func<T> call)
        {
            // An exception that is already a MetadataException is rethrown as it is, so it is
            // logged once and keeps its code. For example, an IOException thrown by Directory.Move
            // becomes a MetadataException whose InnerError is the IOException's HResult, logged
            // under the entry name.
            try
            {
                return call();
            }
            catch (MetadataException)
            {
                throw;
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint(entry);
                throw me;
            }
        }

        private static void Run(string entry, Action call)
        {
            // Adapts a void call to Run<T>, discarding the null result.
            Run<object>(entry, () => { call(); return null; });
        }

        private UserProxy User(string clientId)
        {
            lock (_clients)
            {
                UserProxy user;
                // A null id is checked first because TryGetValue throws on a null key.
                if (clientId == null || !_clients.TryGetValue(clientId, out user))
                    throw new MetadataException(string.Format("Client '{0}' is not registered", clientId), ErrorNotRegistered);
                return user;
            }
        }

        private AssetWriteFilter OpenedAsset(string assetId)
        {
            lock (_assets)
            {
                AssetWriteFilter asset;
                // Same null check as User, for the same reason.
                if (assetId == null || !_assets.TryGetValue(assetId, out asset))
                    throw new MetadataException(string.Format("Asset '{0}' is not open", assetId), ErrorNotOpened);
                return asset;
            }
        }

        /// <summary>
        /// Linear search that normalizes both the given path and each open asset's path and
        /// compares them case-insensitively. It returns null when nothing matches, so callers must
        /// test for null.
        /// </summary>
        private AssetWriteFilter OpenedAssetAt(string assetPath)
        {
            string path = DBCacheAccess.NormalizePath(assetPath);
            lock (_assets)
            {
                return _assets.Values.FirstOrDefault(a => string.Equals(DBCacheAccess.NormalizePath(a.AssetPath), path, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The folder of an asset: its path with the .cmf extension.
        /// </summary>
        private static string AssetFolder(string assetPath)
        {
            // A path already ending in the asset extension is kept as it is, whatever its case.
            // Otherwise the extension is appended: "V:\News\Clip" becomes "V:\News\Clip" followed
            // by AssetWriteFilter.AssetExtension.
            return assetPath.EndsWith(AssetWriteFilter.AssetExtension, StringComparison.OrdinalIgnoreCase) ? assetPath : assetPath + AssetWriteFilter.AssetExtension;
        }

        private static string BinId(string binPath)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The id is an MD5 hash of the normalized, lower-cased path, so it needs no stored
                // state. The same bin gets the same id on every scan and in every casing, but a
                // moved bin gets a new id.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(DBCacheAccess.NormalizePath(binPath).ToLowerInvariant()));
                // MD5 yields exactly the 16 bytes the Guid constructor requires. The "B" format
                // adds braces, giving a 38-character upper-case id.
                return new Guid(hash).ToString("B").ToUpperInvariant();
            }
        }

        private static string AssetIdOf(XmlDocument doc)
        {
            // An XPath of "Asset" on the document matches only a root element named Asset. If the
            // document has another root, the namespaced Movie element's MovieId is used instead,
            // and if neither is present the id is "".
            XmlElement asset = doc.SelectSingleNode("Asset") as XmlElement;
            if (asset != null)
                return asset.GetAttribute("AssetId");
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("ns", "PdrDB__1.0");
            XmlElement movie = doc.SelectSingleNode("./ns:XML/ns:Data/ns:Movie", nsmgr) as XmlElement;
            return movie == null ? "" : movie.GetAttribute("MovieId");
        }

        /// <summary>
        /// The rows of the bins and assets below a folder of a volume.
        /// </summary>
        private static void Scan(string folder, string path, string parentId, StringBuilder rows)
        {
            // A missing folder adds no rows. Folders are visited in case-insensitive name order,
            // so repeated scans produce rows in the same order.
            if (!Directory.Exists(folder))
                return;
            foreach (string dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                string name = Path.GetFileName(dir);
                // Child paths are built from the path argument, not from the disk folder name.
                // This lets BinChanged scan the raw folder while reporting normalized paths.
                string childPath = path + "\\" + name;
                if (name.EndsWith(AssetWriteFilter.AssetExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // The metadata file is named after the asset folder, without its extension,
                    // plus MetadataExtension. An asset folder without that file is left out of the
                    // rows.
                    string xmlFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + AssetWriteFilter.MetadataExtension);
                    if (!File.Exists(xmlFile))
                        continue;
                    XmlDocument doc = new XmlDocument();
                    try
                    {
                        // ReadWrite and Delete sharing lets the file be read while an open asset
                        // holds it for writing.
                        using (FileStream fs = new FileStream(xmlFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            doc.Load(fs);
                    }
                    catch (Exception e)
                    {
                        // An unreadable or malformed metadata file drops only that asset from the
                        // rows; the rest of the scan continues.
                        LogAccess.WarningMsg("Asset '{0}' not listed: {1}", childPath, e.Message);
                        continue;
                    }
                    rows.Append(DBCacheAccess.ToRow(false, childPath, AssetIdOf(doc), parentId, doc.DocumentElement.OuterXml));
                }
                else if (!(name.StartsWith("~") && name.EndsWith(".bad")))
                {
                    string id = BinId(childPath);
                    rows.Append(DBCacheAccess.ToRow(true, childPath, id, parentId, null));
                    Scan(dir, childPath, id, rows);
                }
            }
        }

        private static string Snapshot(string volume)
        {
            StringBuilder rows = new StringBuilder();
            // At the top level the parent id is "", the same value AssetChanged and BinChanged use
            // for items directly under a volume.
            Scan(volume, volume, "", rows);
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Snapshot");
            root.SetAttribute("Volume", volume);
            // InnerXml parses the joined rows, so every row ToRow produces must be a well-formed
            // XML fragment.
            root.InnerXml = rows.ToString();
            doc.AppendChild(root);
            return doc.OuterXml;
        }

        /// <summary>
        /// Reads the volumes' bins and assets anew.
        /// </summary>
        private void Refresh()
        {
            // Every call rescans all volumes in full, so each cache query that calls Refresh costs
            // a walk of every bin folder.
            foreach (string volume in _volumes)
                _db.Attach(volume, 0, Snapshot(volume));
        }

        /// <summary>
        /// Records a change for the clients that cache clips.
        /// </summary>
        private void Changed(string row)
        {
            _db.ClientUpdate(row);
        }

        private void AssetChanged(AssetWriteFilter asset)
        {
            string path = DBCacheAccess.NormalizePath(asset.AssetPath);
            string parent = DBCacheAccess.ParentOf(path);
            // The parent id is "" when the parent is the volume itself, and otherwise the parent's
            // path hash. This matches the ids Scan gives, so cache rows from both sources agree.
            string parentId = string.Equals(parent, DBCacheAccess.VolumeOf(path), StringComparison.OrdinalIgnoreCase) ? "" : BinId(parent);
            Changed(DBCacheAccess.ToRow(false, path, asset.AssetId, parentId, asset.AssetXml));
        }

        /// <summary>
        /// A bin's rows after it was made or moved: the bin and all it holds.
        /// </summary>
        private void BinChanged(string binPath)
        {
            string path = DBCacheAccess.NormalizePath(binPath);
            string parent = DBCacheAccess.ParentOf(path);
            string parentId = string.Equals(parent, DBCacheAccess.VolumeOf(path), StringComparison.OrdinalIgnoreCase) ? "" : BinId(parent);
            StringBuilder rows = new StringBuilder();
            rows.Append(DBCacheAccess.ToRow(true, path, BinId(path), parentId, null));
            // Scans from the raw binPath on disk but reports under the normalized path, using the
            // new bin's id as parent.
            Scan(binPath, path, BinId(path), rows);
            XmlDocument doc = new XmlDocument();
            // The rows are wrapped in one element only so they can be parsed and split. Each row
            // is then posted as its own change.
            doc.LoadXml("<Rows>" + rows + "</Rows>");
            foreach (XmlElement row in doc.DocumentElement.ChildNodes)
                Changed(row.OuterXml);
        }

        private void Removed(string id)
        {
            // A null or empty id is ignored, which covers DeleteAsset when the cache has no id for
            // the path. The id is escaped because it is written into an XML attribute.
            if (!string.IsNullOrEmpty(id))
                Changed(string.Format("<Remove Id=\"{0}\"/>", System.Security.SecurityElement.Escape(id)));
        }

        private void RunFlush()
        {
            while (_online)
            {
                List<AssetWriteFilter> assets;
                lock (_assets)
                {
                    // Copies the values under the lock so slow flushes do not block client calls
                    // that lock _assets.
                    assets = _assets.Values.ToList();
                }
                foreach (AssetWriteFilter asset in assets)
                {
                    try
                    {
                        bool timeout;
                        asset.Flush(out timeout);
                    }
                    catch (Exception e)
                    {
                        // A failed flush is logged and the loop moves on to the next asset, so one
                        // bad asset does not stop the others.
                        LogAccess.WarningMsg("Flush of '{0}' failed: {1}", asset.AssetPath, e.Message);
                    }
                }
                Thread.Sleep(1000);
            }
        }

        #endregion

        #region IMetadataSrvAdmin

        public bool IsOnline
        {
            get { return _online; }
        }

        public bool IsPrimary
        {
            // Without a running failover monitor this server always reports itself as primary.
            get { return !_failoverRunning || _failoverMonitor.IsActiveServer(); }
        }

        public bool IsFailoverRunning
        {
            get { return _failoverRunning; }
        }

        #endregion

        #region IMetadataSrv

        public void RegisterClient(string machine, string name, string password, string clientId)
        {
            // A plain registration is a registration with an empty domain and an unencrypted
            // password.
            RegisterClientEx(machine, name, password, "", false, clientId);
        }

        public void RegisterClientEx(string machine, string name, string password, string domain, bool encrypted, string clientId)
        {
            Run("MetadataServer.RegisterClientEx", () =>
            {
                // The UserProxy is built before the lock is taken. If a client registers again
                // under the same id, the previous proxy is disposed and replaced.
                UserProxy user = new UserProxy(machine, name, password, domain, encrypted, clientId);
                lock (_clients)
                {
                    UserProxy old;
                    if (_clients.TryGetValue(clientId, out old))
                        old.Dispose();
                    _clients[clientId] = user;
                }
                LogAccess.LogMsg("Client '{0}' registered from '{1}' as '{2}'", clientId, machine, user.Name);
            });
        }

        public void RevokeClient(string clientId)
        {
            Run("MetadataServer.RevokeClient", () =>
            {
                // Throws for an unknown client before anything is closed.
                UserProxy user = User(clientId);
                lock (_assets)
                {
                    // Iterates over a copy so entries can be removed from the live table. An asset
                    // is dropped when Close returns 0.
                    foreach (KeyValuePair<string, AssetWriteFilter> asset in _assets.ToList())
                    {
                        if (asset.Value.Close(clientId) == 0)
                            _assets.Remove(asset.Key);
                    }
                }
                lock (_clients)
                {
                    _clients.Remove(clientId);
                }
                user.Dispose();
            });
        }

        public bool AssetExists(string clientId, string assetPath)
        {
            // The asset path is extended to its folder name before the existence check.
            return Run("MetadataServer.AssetExists", () => AssetWriteFilter.AssetExists(User(clientId), AssetFolder(assetPath)));
        }

        public bool BinExists(string clientId, string binPath)
        {
            return Run("MetadataServer.BinExists", () => AssetWriteFilter.BinExists(User(clientId), binPath));
        }

        public void AddNotice(object noticeObj)
        {
            // Accepts a string array as it is, treats null as no notices, and posts any other
            // object as one notice from its ToString. No client check is made.
            string[] notices = noticeObj as string[] ?? (noticeObj == null ? new string[0] : new string[] { noticeObj.ToString() });
            foreach (string notice in notices)
                DBCoreAccess.PostUpdate(notice);
        }

        public void CreateAsset(string clientId, string assetPath, string xml)
        {
            Run("MetadataServer.CreateAsset", () =>
            {
                UserProxy user = User(clientId);
                AssetWriteFilter asset = new AssetWriteFilter();
                // Create returns the asset's id, and the new filter is kept open under that id.
                string id = asset.Create(user, user, assetPath, xml);
                lock (_assets)
                {
                    _assets[id] = asset;
                }
                AssetChanged(asset);
            });
        }

        public void CreateBin(string clientId, string binPath)
        {
            Run("MetadataServer.CreateBin", () =>
            {
                AssetWriteFilter.CreateBin(User(clientId), binPath);
                BinChanged(binPath);
            });
        }

        public void CloseAsset(string clientId, string assetId)
        {
            Run("MetadataServer.CloseAsset", () =>
            {
                // Throws when the id is not open. The client id is passed to Close without a
                // registration check.
                AssetWriteFilter asset = OpenedAsset(assetId);
                lock (_assets)
                {
                    if (asset.Close(clientId) == 0)
                        _assets.Remove(assetId);
                }
            });
        }

        public void DeleteAsset(string clientId, string assetPath)
        {
            Run("MetadataServer.DeleteAsset", () =>
            {
                UserProxy user = User(clientId);
                string id = null;
                lock (_assets)
                {
                    // An open asset at that path is closed and dropped, and its id is kept for the
                    // removal notice.
                    AssetWriteFilter open = OpenedAssetAt(AssetFolder(assetPath));
                    if (open != null)
                    {
                        id = open.AssetId;
                        open.Close(null);
                        _assets.Remove(id);
                    }
                }
                if (id == null)
                {
                    // When the asset is not open, the volumes are rescanned so the cache can give
                    // the id of the asset still on disk before it is deleted.
                    Refresh();
                    id = _db.GetAssetId(assetPath);
                }
                AssetWriteFilter.Delete(user, user, assetPath);
                Removed(id);
            });
        }

        public void DeleteAttachment(string clientId, string assetId, string extensionId)
        {
            Run("MetadataServer.DeleteAttachment", () => OpenedAsset(assetId).DeleteAttachment(clientId, extensionId));
        }

        public void DeleteBin(string clientId, string binPath)
        {
            Run("MetadataServer.DeleteBin", () =>
            {
                AssetWriteFilter.DeleteBin(User(clientId), binPath);
                Removed(BinId(binPath));
            });
        }

        public void DeleteFiles(string clientId, string assetId, object fileList)
        {
            // fileList must be a string array; any other type throws InvalidCastException, which
            // Run wraps.
            Run("MetadataServer.DeleteFiles", () => OpenedAsset(assetId).DeleteFiles(clientId, (string[])fileList));
        }

        public object GetServerChanges(ref uint iterCount, ref int index)
        {
            // Same as GetChanges with maxCount 0 and all set to false.
            return _db.GetChanges(ref iterCount, ref index, 0, false);
        }

        public object GetVolumes()
        {
            // Returns a copy, so the caller cannot change the server's volume list.
            return _volumes.ToArray();
        }

        /// <summary>
        /// A whole asset document, or &lt;Modify&gt;&lt;Attrib xpath value/&gt;&lt;/Modify&gt; edits. An asset
        /// the client has not opened is opened with openFlags for the change.
        /// </summary>
        public void ModifyAsset(string clientId, string assetId, string assetPath, uint openFlags, string xml, object noticeList)
        {
            Run("MetadataServer.ModifyAsset", () =>
            {
                AssetWriteFilter asset;
                bool opened = false;
                lock (_assets)
                {
                    // The lookup is by asset id only; a null id is replaced by "" because
                    // TryGetValue throws on null.
                    _assets.TryGetValue(assetId ?? "", out asset);
                }
                if (asset == null)
                {
                    bool readWrite;
                    // OpenAsset returns the XML rather than the id, so the newly opened filter is
                    // found again by its path. Its MetadataException passes through the outer Run
                    // unchanged.
                    OpenAsset(clientId, assetPath, openFlags, out readWrite);
                    asset = OpenedAssetAt(AssetFolder(assetPath));
                    opened = true;
                }
                asset.Modify(xml);
                AssetChanged(asset);
                // Only an asset opened by this call is closed again; one that was already open
                // stays open.
                if (opened)
                    CloseAsset(clientId, asset.AssetId);
                if (noticeList != null)
                    AddNotice(noticeList);
            });
        }

        public void MoveAsset(string clientId, string assetId, string newBinId, string newAssetPath)
        {
            Run("MetadataServer.MoveAsset", () =>
            {
                AssetWriteFilter asset = OpenedAsset(assetId);
                // The asset keeps its id, so the posted row carries the same id with its new path.
                asset.Move(clientId, newBinId, newAssetPath);
                AssetChanged(asset);
            });
        }

        public void MoveBin(string clientId, string binPath, string newPath)
        {
            Run("MetadataServer.MoveBin", () =>
            {
                UserProxy user = User(clientId);
                // The folder is moved under the client's impersonation, so the client's own file
                // system rights apply to the move.
                using (Impersonator2 imp = user.Impersonate())
                {
                    Directory.Move(binPath, newPath);
                }
                // Bin ids are path hashes, so a move is posted as the removal of the old bin id
                // followed by new rows, with new ids, for the bin and everything inside it.
                Removed(BinId(binPath));
                BinChanged(newPath);
            });
        }

        public string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite)
        {
            // Lambdas cannot assign out parameters, so the result travels through this local.
            // ReadAttachment and the Enumerate/Select methods use the same pattern.
            bool write = false;
            string xml = Run("MetadataServer.OpenAsset", () =>
            {
                UserProxy user = User(clientId);
                // The proxy's open modes are all 0: no mode asked is the read-write open the asset files get.
                if (openFlags == 0)
                    openFlags = AssetWriteFilter.PdrOpenReadWrite;
                // Write access is wanted when the flags include read-write or exclusive. For
                // example, flags of 0 become PdrOpenReadWrite, so wantWrite is true.
                bool wantWrite = (openFlags & (AssetWriteFilter.PdrOpenReadWrite | AssetWriteFilter.PdrOpenExclusive)) != 0;
                lock (_assets)
                {
                    AssetWriteFilter asset = OpenedAssetAt(AssetFolder(assetPath));
                    if (asset != null)
                    {
                        // A second opener gets write access only when no primary user holds the
                        // asset and its file is not read-only. Otherwise it is added as a reader,
                        // and both kinds of opener receive the same in-memory XML.
                        if (wantWrite && !asset.HasPrimaryUser && !asset.IsReadOnlyFile)
                        {
                            asset.AddPrimaryUser(user);
                            write = true;
                        }
                        else
                        {
                            asset.AddUser(user);
                        }
                        return asset.AssetXml;
                    }
                    asset = new AssetWriteFilter();
                    string text;
                    // Write access is granted only when Open returns true and write access was
                    // asked for. The new filter is then stored under the id Open assigned.
                    write = asset.Open(user, assetPath, openFlags, false, out text) && wantWrite;
                    _assets[asset.AssetId] = asset;
                    return text;
                }
            });
            readWrite = write;
            return xml;
        }

        public object ReadAttachment(string clientId, string assetId, string extensionId, out bool valid)
        {
            bool v = false;
            object data = Run("MetadataServer.ReadAttachment", () => OpenedAsset(assetId).ReadAttachment(clientId, extensionId, out v));
            valid = v;
            return data;
        }

        public object ReadThumbnail(string clientId, string assetId, string assetPath, out bool valid)
        {
            byte[] image = null;
            valid = Run("MetadataServer.ReadThumbnail", () =>
            {
                UserProxy user = User(clientId);
                AssetWriteFilter asset;
                lock (_assets)
                {
                    _assets.TryGetValue(assetId ?? "", out asset);
                }
                // An open asset gives its in-memory thumbnail; otherwise the thumbnail is read
                // from the path. The returned bool becomes valid.
                return asset != null ? asset.GetThumbnail(user, out image) : AssetWriteFilter.TryGetThumbnail(user, assetPath, out image);
            });
            return image;
        }

        public void RenameAsset(string clientId, string assetId, string newName)
        {
            Run("MetadataServer.RenameAsset", () =>
            {
                AssetWriteFilter asset = OpenedAsset(assetId);
                asset.Rename(clientId, newName);
                AssetChanged(asset);
            });
        }

        public void RenameBin(string clientId, string binPath, string newName)
        {
            string path = DBCacheAccess.NormalizePath(binPath);
            // The new name replaces the last path segment: "V:\News\Old" renamed to "New" moves to
            // "V:\News\New". A path without a backslash gives just the new name.
            MoveBin(clientId, binPath, path.Substring(0, path.LastIndexOf('\\') + 1) + newName);
        }

        public uint OpenReadOnly
        {
            // The open modes are exposed so clients pass the server's own flag values to OpenAsset
            // and ModifyAsset.
            get { return AssetWriteFilter.PdrOpenReadOnly; }
        }

        public uint OpenReadWrite
        {
            get { return AssetWriteFilter.PdrOpenReadWrite; }
        }

        public uint OpenExclusive
        {
            get { return AssetWriteFilter.PdrOpenExclusive; }
        }

        public void WriteAttachment(string clientId, string assetId, string extensionId, object data)
        {
            Run("MetadataServer.WriteAttachment", () => OpenedAsset(assetId).WriteAttachment(clientId, extensionId, data));
        }

        public void WriteThumbnail(string clientId, string assetId, object image)
        {
            // image must be a byte array; any other type fails the cast inside Run.
            Run("MetadataServer.WriteThumbnail", () => OpenedAsset(assetId).SetThumbnail(clientId, (byte[])image));
        }

        #endregion

        #region IMetadataSrv2, IMetadataSrv3

        public string GetAccessRules(string clientId, string path)
        {
            // Each access-rule call first checks registration through User, then delegates to that
            // client's UserProxy.
            return Run("MetadataServer.GetAccessRules", () => User(clientId).GetAccessRules(path));
        }

        public void SetAccessRules(string clientId, string path, string rulesXml)
        {
            Run("MetadataServer.SetAccessRules", () => User(clientId).SetAccessRules(path, rulesXml));
        }

        public bool VerifyPermission(string clientId, string path, Permissions permission)
        {
            return Run("MetadataServer.VerifyPermission", () => User(clientId).VerifyPermission(path, permission));
        }

        /// <summary>
        /// Whether the asset exists, is open, by how many clients, with a writer, and is locked.
        /// </summary>
        public string GetAssetState(string clientId, string assetId, string assetPath, uint flags)
        {
            return Run("MetadataServer.GetAssetState", () =>
            {
                // Called only to reject unregistered clients.
                User(clientId);
                AssetWriteFilter asset = null;
                lock (_assets)
                {
                    // The asset is looked up by id first, then by path when the id is missing or
                    // not open.
                    if (!string.IsNullOrEmpty(assetId))
                        _assets.TryGetValue(assetId, out asset);
                    if (asset == null && !string.IsNullOrEmpty(assetPath))
                        asset = OpenedAssetAt(AssetFolder(assetPath));
                }
                XmlDocument doc = new XmlDocument();
                XmlElement state = doc.CreateElement("AssetState");
                state.SetAttribute("Open", asset != null ? "1" : "0");
                state.SetAttribute("Writer", asset != null && asset.HasPrimaryUser ? "1" : "0");
                state.SetAttribute("Locked", asset != null && asset.IsReadOnlyFile ? "1" : "0");
                // Exists is "1" for an open asset or an existing asset folder. For example, a
                // closed asset whose folder exists gives Open="0" Writer="0" Locked="0"
                // Exists="1".
                state.SetAttribute("Exists", (asset != null || (assetPath != null && Directory.Exists(AssetFolder(assetPath)))) ? "1" : "0");
                doc.AppendChild(state);
                return doc.OuterXml;
            });
        }

        #endregion

        #region IMetadataCache

        /// <summary>
        /// These calls go straight to the cache; the lookups that read bins or assets rescan the
        /// volumes first.
        /// </summary>
        public string CreatePath(string volume, string bin, string name) { return _db.CreatePath(volume, bin, name); }
        public string GetAssetId(string assetPath) { Refresh(); return _db.GetAssetId(assetPath); }
        public string GetAssetPath(string volume, string assetId) { Refresh(); return _db.GetAssetPath(volume, assetId); }
        public string GetBaseDir(string volume) { return _db.GetBaseDir(volume); }
        public string GetBinId(string binPath) { Refresh(); return _db.GetBinId(binPath); }
        public string GetBinPath(string volume, string binId) { Refresh(); return _db.GetBinPath(volume, binId); }
        public void ClientUpdate(string notice) { Run("MetadataServer.ClientUpdate", () => _db.ClientUpdate(notice)); }
        public void CloseAllResults(string clientId) { _db.CloseAllResults(clientId); }
        public void CloseResults(ushort resultCode) { _db.CloseResults(resultCode); }

        public void Copy(string volume, uint flags, out object snapshot, out uint iterCount, out int index)
        {
            // Rescans first so the snapshot handed to a caching client matches the disk at that
            // moment.
            Refresh();
            _db.Copy(volume, flags, out snapshot, out iterCount, out index);
        }

        public ushort EnumerateAssets(string clientId, string binPath, out int count)
        {
            int n = 0;
            // The count is carried out of the lambda through a local. Refresh runs inside Run, so
            // scan errors reach the client as MetadataException.
            ushort code = Run("MetadataServer.EnumerateAssets", () => { Refresh(); return _db.EnumerateAssets(clientId, binPath, out n); });
            count = n;
            return code;
        }

        public ushort EnumerateBins(string clientId, string parentPath, out int count)
        {
            int n = 0;
            ushort code = Run("MetadataServer.EnumerateBins", () => { Refresh(); return _db.EnumerateBins(clientId, parentPath, out n); });
            count = n;
            return code;
        }

        public ushort EnumerateVolumes(string clientId, out int count)
        {
            // No rescan here, because the volume list never changes after the constructor.
            return _db.EnumerateVolumes(clientId, out count);
        }

        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid)
        {
            // Rescans before the property read, as the other path-based lookups do.
            Refresh();
            return _db.GetAssetProperty(assetPath, propertyQuery, out valid);
        }

        public object GetBinProperty(string binPath, string propertyQuery, out bool valid)
        {
            Refresh();
            return _db.GetBinProperty(binPath, propertyQuery, out valid);
        }

        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all)
        {
            // Reads only the posted changes, with no rescan, so the iteration counters stay in
            // step with the change list.
            return _db.GetChanges(ref iterCount, ref index, maxCount, all);
        }

        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid)
        {
            return _db.GetExtensionProperty(volume, extensionId, propertyQuery, out valid);
        }

        public string GetInstanceId(out uint updateCount) { return _db.GetInstanceId(out updateCount); }
        public int GetNumAssets(string binPath) { Refresh(); return _db.GetNumAssets(binPath); }

        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count)
        {
            int n = 0;
            // The result code comes from an earlier Enumerate or Select call, whose results this
            // reads without rescanning.
            object values = Run("MetadataServer.GetResultProperty", () => _db.GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out n));
            count = n;
            return values;
        }

        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count)
        {
            int n = 0;
            object values = Run("MetadataServer.GetXmlResults", () => _db.GetXmlResults(resultCode, startIndex, maxCount, out n));
            count = n;
            return values;
        }

        public ushort Select(string clientId, string volume, string query, out int count)
        {
            int n = 0;
            // The Select, SelectAssets and SelectBins calls rescan inside Run, so failures are
            // logged with the entry name.
            ushort code = Run("MetadataServer.Select", () => { Refresh(); return _db.Select(clientId, volume, query, out n); });
            count = n;
            return code;
        }

        public ushort SelectAssets(string clientId, string volume, string where, out int count)
        {
            int n = 0;
            ushort code = Run("MetadataServer.SelectAssets", () => { Refresh(); return _db.SelectAssets(clientId, volume, where, out n); });
            count = n;
            return code;
        }

        public ushort SelectBins(string clientId, string volume, string where, out int count)
        {
            int n = 0;
            ushort code = Run("MetadataServer.SelectBins", () => { Refresh(); return _db.SelectBins(clientId, volume, where, out n); });
            count = n;
            return code;
        }

        public ushort SelectExtension(string clientId, string volume, string where, out int count)
        {
            return _db.SelectExtension(clientId, volume, where, out count);
        }

        /// <summary>
        /// Edits the cache entries directly, without touching the disk or rescanning.
        /// </summary>
        public void RemoveId(string id) { _db.RemoveId(id); }
        public void RenameId(string id, string newPath) { _db.RenameId(id, newPath); }

        public bool TryGetAssetId(string assetPath, out string assetId, out string binId)
        {
            // Rescans so an asset made on disk outside this server is still found.
            Refresh();
            return _db.TryGetAssetId(assetPath, out assetId, out binId);
        }

        public bool TryGetBinId(string binPath, out string binId, out string parentId)
        {
            Refresh();
            return _db.TryGetBinId(binPath, out binId, out parentId);
        }

        #endregion
    }
}

// Namespaces the server's files name in using directives and take nothing from.
namespace IxmeZo.Mseries.MetadataProxy
{
}

namespace IxmeZo.AGTAdmin.Common
{
}

namespace IxmeZo.AGTAdmin.Common.Types
{
}
