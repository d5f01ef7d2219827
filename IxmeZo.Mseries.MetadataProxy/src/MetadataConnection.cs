/*
 * Keeps a .NET Remoting TCP client connection to one metadata server, watches it on a background
 * thread, and forwards client calls to the remote admin object. Connect registers a process-wide
 * client channel and starts RunConnectionMonitor. The monitor obtains a proxy through
 * RunAsyncConnection, which ConnectToServer waits on for up to 45 seconds. When the server is
 * primary, it fills a local clip cache for the assigned volumes, then polls server health every
 * half second. Whenever the server becomes primary, client credentials and recent notices held in
 * static collections are replayed to it. Most forwarding methods catch exceptions and return them
 * through an out parameter alongside a default result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace IxmeZo.Mseries.MetadataSrv {
    /// <summary>
    /// _connectionLock guards _metadataAdmin, _connected, _primary and _cachingClips, so the
    /// monitor thread and caller threads see them change together. The three static collections are
    /// shared by every instance in the process.
    /// </summary>
    public class MetadataConnection {
        /// <summary>
        /// True only while the monitor is copying a volume snapshot into the local cache; it is
        /// cleared again when the connection is marked connected.
        /// </summary>
        public bool IsCachingClips {
            get {
                lock(_connectionLock) {
                    return (_cachingClips);
                }
            }
            set {
                lock(_connectionLock) {
                    _cachingClips = value;
                }
            }
        }

        public bool IsConnected {
            get {
                lock(_connectionLock) {
                    return (_connected);
                }
            }
            // Clearing the connected flag also clears the primary flag, so a disconnected
            // connection never reports itself as primary.
            set {
                lock(_connectionLock) {
                    _connected = value;
                    if(value == false) {
                        _primary = false;
                    }
                }
            }
        }

        /// <summary>
        /// Read without the lock. It stays true until the first successful connect, which decides
        /// between "connected" and "reconnected" log wording and the startup flag passed to
        /// PrepareNewPrimary.
        /// </summary>
        public bool IsConnectionPending {
            get {
                return (_connectionPending);
            }
        }

        public bool IsPrimary {
            get {
                lock(_connectionLock) {
                    return (_primary);
                }
            }
            set {
                lock(_connectionLock) {
                    _primary = value;
                }
            }
        }

        /// <summary>
        /// Returns null after FailConnection or Disconnect. Forwarding methods that call through a
        /// null proxy get a NullReferenceException, which they catch and hand back in their err
        /// parameter.
        /// </summary>
        public IMetadataSrvAdmin MetadataAdmin {
            get {
                lock(_connectionLock) {
                    return (_metadataAdmin);
                }
            }
        }

        /// <summary>
        /// The same remote object as MetadataAdmin, viewed through its cache interface; no separate
        /// proxy is created.
        /// </summary>
        public IMetadataCache MetadataCache {
            get {
                lock(_connectionLock) {
                    return ((IMetadataCache)_metadataAdmin);
                }
            }
        }

        /// <summary>
        /// The same remote object again, viewed through its service interface; every IMetadataSrv3
        /// forwarding method below goes through this property.
        /// </summary>
        public IMetadataSrv3 MetadataSrv {
            get {
                lock(_connectionLock) {
                    return ((IMetadataSrv3)_metadataAdmin);
                }
            }
        }

        public String ServerName {
            get {
                return (_serverName);
            }
        }

        /// <summary>
        /// Channel names are registered process-wide, so all instances share one channel under this
        /// name. Connect registers it only if it is absent.
        /// </summary>
        private const String TCPChanName = "MetadataServiceClient";

        /// <summary>
        /// Port used in the tcp URL that RunAsyncConnection builds.
        /// </summary>
        private int _servicePort = 50000;

        private IMetadataSrvAdmin _metadataAdmin;
        private Object _connectionLock = new Object();
        /// <summary>
        /// Result of the last connection attempt: -1 means no usable connection, 0 means online as
        /// backup, and 1 means online as primary. RunAsyncConnection writes it and ConnectToServer
        /// reads it.
        /// </summary>
        private int _connectionStatus = -1;
        private bool _primary;
        private bool _connected;
        private bool _cachingClips;
        private bool _connectionPending = true;
        private String _serverName = "";
        /// <summary>
        /// Change cursor passed by ref to GetServerChanges. Copy sets it from a snapshot, and
        /// PrepareNewPrimary resets it to 0 and 0 on a takeover after startup.
        /// </summary>
        private uint _chgIterCount = 0;
        private int _chgIndex = -1;
        private bool _useClipCache;
        /// <summary>
        /// Set by Disconnect; the monitor loops test it to stop.
        /// </summary>
        private bool _exitThreads;
        private Thread _connectionThread;
        /// <summary>
        /// Volume aliases appended by Connect; nothing here removes them.
        /// </summary>
        private List<String> _volumes = new List<string>();

        /// <summary>
        /// Credentials keyed by client id, kept so they can be replayed to a newly primary server.
        /// The first registration for an id is kept.
        /// </summary>
        private static Dictionary<String, UserCredentialInfo> _userMap = new Dictionary<String, UserCredentialInfo>();
        /// <summary>
        /// At most the 1000 most recent notices, replayed to a new primary and then cleared.
        /// </summary>
        private static List<String> _recentNoticeList = new List<String>();
        /// <summary>
        /// One local metadata cache shared by all connections in the process.
        /// </summary>
        private static DBCacheAccess _dbCacheAccess = new DBCacheAccess(true);

        /// <summary>
        /// Returns before any connection exists. IsConnected stays false until the monitor thread
        /// succeeds, so callers must not assume the proxy is ready.
        /// </summary>
        public void Connect(String serverName, List<String> volumeAliasList, bool useClipCache) {
            _serverName = serverName;
            _useClipCache = useClipCache;

            foreach(String volume in volumeAliasList) {
                _volumes.Add(volume);
            }

            if(ChannelServices.GetChannel(TCPChanName) == null) {
                IDictionary chanProps = new Hashtable();
                chanProps["name"] = TCPChanName;
                // set max connection wait time; 0(zero) is infinite wait, does not timeout
                chanProps["timeout"] = (uint)60000; // one minute
                // A null sink provider gives the channel its default client sink chain.
                TcpClientChannel curChan = new TcpClientChannel(chanProps, null);
                // The false argument registers the channel without the channel-level security
                // option enabled.
                ChannelServices.RegisterChannel(curChan, false);
            }

            // The thread is not marked as a background thread, so it keeps the process alive until
            // Disconnect stops it.
            _connectionThread = new Thread(RunConnectionMonitor);
            _connectionThread.Start();
        }

        /// <summary>
        /// The wait can last as long as the monitor's current 15-second pause or 45-second
        /// connection attempt, because the exit flag is only checked between those steps.
        /// </summary>
        public void Disconnect() {
            _exitThreads = true;

            while((_connectionThread != null) && (_connectionThread.IsAlive == true)) {
                Thread.Sleep(100);
            }

            foreach(String volume in _volumes) {
                // Each assigned volume is detached from the shared local cache with the same flag
                // value, 0, that the monitor uses when attaching.
                _dbCacheAccess.Detach(volume, 0);
            }

            // Unregistering by name removes the shared channel that every instance in the process
            // uses.
            IChannel curChan = ChannelServices.GetChannel(TCPChanName);
            if(curChan != null) {
                ChannelServices.UnregisterChannel(curChan);
            }

            _metadataAdmin = null;
        }

        /// <summary>
        /// Clears all three fields in one locked step. The monitor's inner loop sees IsConnected
        /// false on its next pass and goes back to reconnecting.
        /// </summary>
        public void FailConnection() {
            lock(_connectionLock) {
                _connected = false;
                _primary = false;
                _metadataAdmin = null;
            }
        }

        /// <summary>
        /// Comparison lowercases both sides with the current culture; for example "Media1" matches
        /// an assigned "media1". A null value throws.
        /// </summary>
        public bool IsAssignedVolume(string value) {
            foreach(String vol in _volumes) {
                if(value.ToLower() == vol.ToLower()) {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// All buffered notices go out as one array. The list is cleared only if the remote call
        /// returns, so after a failure (swallowed here) they are kept for the next attempt. The
        /// lock is held during the remote call, which blocks AddRecentNotice until it finishes.
        /// </summary>
        public void ResendRecentNotices() {
            try {
                lock(_recentNoticeList) {
                    MetadataSrv.AddNotice(_recentNoticeList.ToArray());
                    _recentNoticeList.Clear();
                }
            }
            catch {
            }
        }

        /// <summary>
        /// _userMap stays locked for the whole replay, so RegisterClient and RevokeClient wait
        /// until every remote call returns.
        /// </summary>
        public void ResendRegisteredClients() {
            lock(_userMap) {
                foreach(KeyValuePair<String, UserCredentialInfo> item in _userMap) {
                    // One client the server refuses does not keep the others from being registered.
                    try {
                        MetadataSrv.RegisterClientEx(item.Value.Machine, item.Value.User, item.Value.Password, item.Value.Domain, item.Value.Encrypted, item.Value.ClientId);
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a single string or a string array; any other type is ignored without error.
        /// </summary>
        private void AddRecentNotice(Object noticeObj) {
            if(noticeObj == null) {
                return;
            }

            lock(_recentNoticeList) {
                if(noticeObj.GetType() == typeof(String)) {
                    _recentNoticeList.Add((String)noticeObj);
                }
                else if(noticeObj.GetType() == typeof(String[])) {
                    foreach(String notice in (String[])noticeObj) {
                        _recentNoticeList.Add(notice);
                    }
                }

                // Trims from the front so the newest notices survive. For example, 995 entries
                // plus 10 new ones make 1005, and RemoveRange(0, 5) drops the five oldest.
                if(_recentNoticeList.Count > 1000) {
                    _recentNoticeList.RemoveRange(0, _recentNoticeList.Count - 1000);
                }
            }
        }

        /// <summary>
        /// Runs RunAsyncConnection on its own thread so a hung remote call cannot stall the
        /// monitor. It polls 90 times at 500 ms, about 45 seconds, then aborts the attempt. Status
        /// -1 maps to false, 0 to connected as backup, and 1 to connected as primary. Any exception
        /// yields false.
        /// </summary>
        private bool ConnectToServer(out bool primary) {
            primary = false;
            bool connected = false;

            try {
                Thread tempConnectionThread = new Thread(RunAsyncConnection);
                tempConnectionThread.Start();

                for(int i = 0; (i < 90) && tempConnectionThread.IsAlive; i++) {
                    Thread.Sleep(500);
                }

                if(tempConnectionThread.IsAlive == true) {
                    LogAccess.LogMsg("Aborting connection thread for {0}", _serverName);
                    tempConnectionThread.Abort();
                }
                else {
                    // Read only once the worker has finished, so it reflects that attempt's final
                    // status rather than a value still being written.
                    connected = (_connectionStatus != -1);
                    primary = (_connectionStatus == 1);
                }
            }
            catch {
            }

            return (connected);
        }

        /// <summary>
        /// Replays clients and then notices so the new primary knows every registered client before
        /// receiving their notices. At startup the cursor from the snapshot Copy is kept. On a
        /// later takeover it is reset to 0 and 0. When called from the monitor this runs inside
        /// _connectionLock, and IsPrimary takes the same lock again, which is allowed because C#
        /// locks are reentrant.
        /// </summary>
        private void PrepareNewPrimary(bool startup) {
            ResendRegisteredClients();
            ResendRecentNotices();

            if(!startup) {
                _chgIterCount = 0;
                _chgIndex = 0;
            }

            IsPrimary = true;
        }

        /// <summary>
        /// Resets status to -1 first, so a failed ping, an offline server or an exception all leave
        /// the attempt counted as failed.
        /// </summary>
        private void RunAsyncConnection() {
            try {
                _connectionStatus = -1;
                Ping ping = new Ping();
                PingReply pr = ping.Send(_serverName);

                if(pr.Status == IPStatus.Success) {
                    String objectAdmin = "tcp://" + _serverName + ":" + _servicePort + "/IMetadataSrvAdmin";
                    // Activator.GetObject only builds a proxy. The first network round trip is the
                    // IsOnline read below, and that is where an unreachable service throws.
                    IMetadataSrvAdmin metadataAdmin = Activator.GetObject(typeof(IMetadataSrvAdmin), objectAdmin) as IMetadataSrvAdmin;

                    // The proxy is published even when the server reports offline; status then
                    // stays -1, so ConnectToServer still reports failure.
                    lock(_connectionLock) {
                        _metadataAdmin = metadataAdmin;
                    }

                    if(metadataAdmin.IsOnline) {
                        bool bPrimary = metadataAdmin.IsPrimary;
                        _connectionStatus = bPrimary ? 1 : 0;
                    }
                }
            }
            catch {
                // An exception here, from the ping or a remote call, clears the proxy and the
                // flags.
                FailConnection();
            }
        }

        /// <summary>
        /// The outer loop runs until Disconnect. The inner loop runs while connected and checks the
        /// server every 500 ms. After each loss it logs, pauses 15 seconds, and tries
        /// ConnectToServer again.
        /// </summary>
        private void RunConnectionMonitor() {
            bool bConnectionLost = false;
            Ping ping = new Ping();

            while(!_exitThreads) {
                while(IsConnected) {
                    if(_exitThreads) {
                        return;
                    }

                    Thread.Sleep(500);
                    // Set on every inner pass, so the loss message and the 15-second pause happen
                    // only after an established connection drops, not after a failed attempt.
                    bConnectionLost = true;

                    try {
                        if(MetadataAdmin.IsOnline) {
                            bool bPrimary = IsPrimary;
                            bool serverPrimary = MetadataAdmin.IsPrimary;

                            // A backup that the server now reports as primary takes over by
                            // replaying state and restarting the change cursor. A primary demoted
                            // by the server only drops its flag.
                            if((bPrimary == false) && (serverPrimary == true)) {
                                LogAccess.LogMsg("RunConnectionMonitor: '{0}' taking over as primary server", _serverName);
                                PrepareNewPrimary(false);
                            }
                            else if((bPrimary == true) && (serverPrimary == false)) {
                                LogAccess.LogMsg("RunConnectionMonitor: '{0}' is now a backup server", _serverName);
                                IsPrimary = false;
                            }

                            // Only the primary is polled for changes. The by-ref cursor fields
                            // advance with each call, and the result is applied to the shared
                            // local cache.
                            if(serverPrimary && _useClipCache) {
                                Object curChanges = MetadataSrv.GetServerChanges(ref _chgIterCount, ref _chgIndex);
                                _dbCacheAccess.Update(curChanges);
                            }
                        }
                        else {
                            // A server that answers but reports offline is treated the same as an
                            // unreachable one.
                            FailConnection();
                        }
                    }
                    catch {
                        FailConnection();
                    }
                }

                if(bConnectionLost) {
                    LogAccess.LogMsg("RunConnectionMonitor: connection lost to server '{0}'", _serverName);
                    bConnectionLost = false;
                    Thread.Sleep(15000);
                }

                bool connectedAsPrimary = false;

                // On a failed attempt the connection is marked failed and the monitor waits 15
                // seconds before retrying, so one retry cycle can take about a minute.
                if(!ConnectToServer(out connectedAsPrimary) && !_exitThreads) {
                    FailConnection();
                    Thread.Sleep(15000);
                }
                else {
                    try {
                        // The cache is filled only when connected to a primary, and only for
                        // volumes the local cache does not already verify.
                        if((connectedAsPrimary == true) && (_exitThreads == false)) {
                            foreach(String volume in _volumes) {
                                if(!_dbCacheAccess.Verify(volume)) {
                                    Object snapshot = null;

                                    if(_useClipCache) {
                                        IsCachingClips = true;
                                        LogAccess.LogMsg("Caching clips from {0} for '{1}'", _serverName, volume);
                                        // Copy returns the snapshot and sets the member change
                                        // cursor, so later GetServerChanges calls continue from
                                        // that snapshot.
                                        MetadataCache.Copy(volume, 0, out snapshot, out _chgIterCount, out _chgIndex);
                                        _dbCacheAccess.Attach(volume, 0, snapshot);
                                    }

                                    if(_useClipCache) {
                                        LogAccess.LogMsg("Done caching clips from {0} for '{1}'", _serverName, volume);
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex) {
                        LogAccess.LogMsg("RunConnectionMonitor: could not cache clips. " + ex.ToString());
                    }

                    // Connection state is published under the lock, so readers never see connected
                    // true with a stale primary flag. For a primary, the replay in
                    // PrepareNewPrimary runs while the lock is held, so property readers wait for
                    // those remote calls.
                    lock(_connectionLock) {
                        _connected = true;
                        _primary = connectedAsPrimary;
                        _cachingClips = false;
                        String prefix = "backup ";

                        if(_primary) {
                            prefix = "primary ";
                            // While the first connect is still pending, this passes true, so the
                            // cursor set by the snapshot copy is not reset.
                            PrepareNewPrimary(_connectionPending);
                        }

                        if(_connectionPending) {
                            LogAccess.LogMsg("Successfully connected to {0}server '{1}'", prefix, _serverName);
                            _connectionPending = false;
                        }
                        else {
                            LogAccess.LogMsg("Successfully reconnected to {0}server '{1}'", prefix, _serverName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A notice is buffered only after the server accepts it. A notice whose send failed is not
        /// kept for replay.
        /// </summary>
        public void AddNotice(Object noticeObj, out Exception err) {
            err = null;

            try {
                MetadataSrv.AddNotice(noticeObj);
                AddRecentNotice(noticeObj);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// False is returned both when the asset is absent and when the call failed; only err tells
        /// them apart. Most forwarding methods below follow this pattern.
        /// </summary>
        public bool AssetExists(String clientId, String assetPath, out Exception err) {
            err = null;
            bool exists = false;

            try {
                exists = MetadataSrv.AssetExists(clientId, assetPath);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (exists);
        }

        public bool BinExists(String clientId, String binPath, out Exception err) {
            err = null;
            bool exists = false;

            try {
                exists = MetadataSrv.BinExists(clientId, binPath);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (exists);
        }

        public void CloseAsset(String clientId, String assetId, out Exception err) {
            err = null;

            try {
                MetadataSrv.CloseAsset(clientId, assetId);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void CreateAsset(String clientId, String assetPath, String xml, out Exception err) {
            err = null;

            try {
                MetadataSrv.CreateAsset(clientId, assetPath, xml);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void CreateBin(String clientId, String binPath, out Exception err) {
            err = null;

            try {
                MetadataSrv.CreateBin(clientId, binPath);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void DeleteAsset(String clientId, String assetPath, out Exception err) {
            err = null;

            try {
                MetadataSrv.DeleteAsset(clientId, assetPath);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void DeleteAttachment(String clientId, String assetId, String attachmentId, out Exception err) {
            err = null;

            try {
                MetadataSrv.DeleteAttachment(clientId, assetId, attachmentId);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void DeleteBin(String clientId, String binPath, out Exception err) {
            err = null;

            try {
                MetadataSrv.DeleteBin(clientId, binPath);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void DeleteFiles(String clientId, String assetId, Object fileList, out Exception err) {
            err = null;

            try {
                MetadataSrv.DeleteFiles(clientId, assetId, fileList);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// An empty string is returned on failure, which callers cannot tell from an empty rule set
        /// without checking err.
        /// </summary>
        public String GetAccessRules(String clientId, String path, out Exception err) {
            err = null;
            String rulesXml = "";

            try {
                rulesXml = MetadataSrv.GetAccessRules(clientId, path);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (rulesXml);
        }

        public String GetAssetState(String clientId, String assetId, String assetPath, uint flags, out Exception err) {
            err = null;
            String assetXml = "";

            try {
                assetXml = MetadataSrv.GetAssetState(clientId, assetId, assetPath, flags);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (assetXml);
        }

        /// <summary>
        /// Uses and advances the same member cursor that the monitor's polling loop uses.
        /// </summary>
        public void GetServerChanges(out Exception err) {
            err = null;

            try {
                Object curChanges = MetadataSrv.GetServerChanges(ref _chgIterCount, ref _chgIndex);
                _dbCacheAccess.Update(curChanges);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// Null is returned on failure.
        /// </summary>
        public Object GetVolumes(out Exception err) {
            err = null;
            Object volumeList = null;

            try {
                volumeList = MetadataSrv.GetVolumes();
            }
            catch(Exception ex) {
                err = ex;
            }

            return (volumeList);
        }

        /// <summary>
        /// The notice list is buffered for replay only after the server accepts the modification,
        /// using the same string or string array rules as AddNotice.
        /// </summary>
        public void ModifyAsset(String clientId, String assetId, String assetPath, uint openFlags, String xml, Object noticeList, out Exception err) {
            err = null;

            try {
                MetadataSrv.ModifyAsset(clientId, assetId, assetPath, openFlags, xml, noticeList);
                AddRecentNotice(noticeList);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void MoveAsset(String clientId, String assetId, String newBinId, String newAssetPath, out Exception err) {
            err = null;

            try {
                MetadataSrv.MoveAsset(clientId, assetId, newBinId, newAssetPath);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void MoveBin(String clientId, String binPath, String newPath, out Exception err) {
            err = null;

            try {
                MetadataSrv.MoveBin(clientId, binPath, newPath);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// On failure readWrite stays false and the asset XML is empty.
        /// </summary>
        public String OpenAsset(String clientId, String assetPath, uint openFlags, out bool readWrite, out Exception err) {
            err = null;
            readWrite = false;
            String assetXml = "";

            try {
                assetXml = MetadataSrv.OpenAsset(clientId, assetPath, openFlags, out readWrite);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (assetXml);
        }

        /// <summary>
        /// Unlike the methods, these flag properties have no try block, so a missing proxy or
        /// remote failure throws to the caller.
        /// </summary>
        public uint OpenExclusive {
            get {
                return (MetadataSrv.OpenExclusive);
            }
        }

        public uint OpenReadOnly {
            get {
                return (MetadataSrv.OpenReadOnly);
            }
        }

        public uint OpenReadWrite {
            get {
                return (MetadataSrv.OpenReadWrite);
            }
        }

        /// <summary>
        /// valid stays false and the attachment null when the call throws.
        /// </summary>
        public Object ReadAttachment(String clientId, String assetId, String attachmentId, out bool valid, out Exception err) {
            Object attachment = null;
            valid = false;
            err = null;

            try {
                attachment = MetadataSrv.ReadAttachment(clientId, assetId, attachmentId, out valid);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (attachment);
        }

        public Object ReadThumbnail(String clientId, String assetId, String assetPath, out bool valid, out Exception err) {
            err = null;
            valid = false;
            Object thumbnail = null;

            try {
                thumbnail = MetadataSrv.ReadThumbnail(clientId, assetId, assetPath, out valid);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (thumbnail);
        }

        /// <summary>
        /// The credential is stored before the remote call, so it is kept and replayed to the next
        /// primary even if this server rejects it. A client id already in the map keeps its
        /// original credential.
        /// </summary>
        public void RegisterClient(String machine, String name, String password, String domain, bool encrypted, String clientId, out Exception err) {
            err = null;

            try {
                lock(_userMap) {
                    if(!_userMap.ContainsKey(clientId)) {
                        UserCredentialInfo userCredential = new UserCredentialInfo(machine, name, password, domain, encrypted, clientId);
                        _userMap.Add(clientId, userCredential);
                    }
                }

                MetadataSrv.RegisterClientEx(machine, name, password, domain, encrypted, clientId);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void RenameAsset(String clientId, String assetId, String newName, out Exception err) {
            err = null;

            try {
                MetadataSrv.RenameAsset(clientId, assetId, newName);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void RenameBin(String clientId, String binPath, String newName, out Exception err) {
            err = null;

            try {
                MetadataSrv.RenameBin(clientId, binPath, newName);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// The map entry is removed only after the server accepts the revoke. If the revoke fails,
        /// the credential stays and is replayed on the next takeover.
        /// </summary>
        public void RevokeClient(String clientId, out Exception err) {
            err = null;

            try {
                MetadataSrv.RevokeClient(clientId);

                lock(_userMap) {
                    if(_userMap.ContainsKey(clientId)) {
                        _userMap.Remove(clientId);
                    }
                }
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void SetAccessRules(String clientId, String path, String rulesXml, out Exception err) {
            err = null;

            try {
                MetadataSrv.SetAccessRules(clientId, path, rulesXml);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public bool VerifyPermission(String clientId, String path, Permissions permission, out Exception err) {
            err = null;
            bool granted = false;

            try {
                granted = MetadataSrv.VerifyPermission(clientId, path, permission);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (granted);
        }

        public void WriteAttachment(String clientId, String assetId, String attachmentId, Object data, out Exception err) {
            err = null;

            try {
                MetadataSrv.WriteAttachment(clientId, assetId, attachmentId, data);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void WriteThumbnail(String clientId, String assetId, Object image, out Exception err) {
            err = null;

            try {
                MetadataSrv.WriteThumbnail(clientId, assetId, image);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// The methods from here on reach the same remote object through its cache interface.
        /// </summary>
        public void ClientUpdate(String notice, out Exception err) {
            err = null;

            try {
                MetadataCache.ClientUpdate(notice);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void CloseResults(ushort resultCode, out Exception err) {
            err = null;

            try {
                MetadataCache.CloseResults(resultCode);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void CloseAllResults(String clientId, out Exception err) {
            err = null;

            try {
                MetadataCache.CloseAllResults(clientId);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// The snapshot and cursor go to the caller only and leave the member cursor untouched,
        /// unlike the monitor's own Copy call. All outputs default to null or 0 on failure.
        /// </summary>
        public void Copy(String volume, uint flags, out Object snapshot, out uint iterCount, out int index, out Exception err) {
            err = null;
            snapshot = null;
            iterCount = 0;
            index = 0;

            try {
                MetadataCache.Copy(volume, flags, out snapshot, out iterCount, out index);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// A result code of 0 is returned on failure. Codes returned here are the kind taken by
        /// GetXmlResults, GetResultProperty and CloseResults.
        /// </summary>
        public ushort EnumerateAssets(String clientId, String binPath, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;

            try {
                resultCode = MetadataCache.EnumerateAssets(clientId, binPath, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (resultCode);
        }

        public ushort EnumerateBins(String clientId, String parentPath, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;

            try {
                resultCode = MetadataCache.EnumerateBins(clientId, parentPath, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (resultCode);
        }

        /// <summary>
        /// count stays 0 when the call throws.
        /// </summary>
        public ushort EnumerateVolumes(String clientId, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;

            try {
                resultCode = MetadataCache.EnumerateVolumes(clientId, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (resultCode);
        }

        /// <summary>
        /// valid is false and the result null when the call throws, the same as when the server
        /// finds nothing.
        /// </summary>
        public Object GetAssetProperty(String assetPath, String propertyQuery, out bool valid, out Exception err) {
            err = null;
            valid = false;
            Object results = null;

            try {
                results = MetadataCache.GetAssetProperty(assetPath, propertyQuery, out valid);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (results);
        }

        public Object GetBinProperty(String binPath, String propertyQuery, out bool valid, out Exception err) {
            err = null;
            valid = false;
            Object results = null;

            try {
                results = MetadataCache.GetBinProperty(binPath, propertyQuery, out valid);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (results);
        }

        /// <summary>
        /// The cursor belongs to the caller and is passed through by ref. It is separate from the
        /// member cursor used by the monitor.
        /// </summary>
        public Object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all, out Exception err) {
            err = null;
            Object results = null;

            try {
                results = MetadataCache.GetChanges(ref iterCount, ref index, maxCount, all);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (results);
        }

        public Object GetExtensionProperty(String volume, String extensionId, String propertyQuery, out bool valid, out Exception err) {
            err = null;
            valid = false;
            Object results = null;

            try {
                results = MetadataCache.GetExtensionProperty(volume, extensionId, propertyQuery, out valid);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (results);
        }

        /// <summary>
        /// Returns an empty id and an update count of 0 on failure.
        /// </summary>
        public String GetInstanceId(out uint updateCount, out Exception err) {
            err = null;
            updateCount = 0;
            String instanceId = "";

            try {
                instanceId = MetadataCache.GetInstanceId(out updateCount);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (instanceId);
        }

        public int GetNumAssets(String binPath, out Exception err) {
            err = null;
            int count = 0;

            try {
                count = MetadataCache.GetNumAssets(binPath);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (count);
        }

        /// <summary>
        /// Pages through a result set, starting at startIndex and taking at most maxCount entries;
        /// count reports how many came back, and is 0 on failure.
        /// </summary>
        public Object GetResultProperty(ushort resultCode, String propertyQuery, int startIndex, int maxCount, out int count, out Exception err) {
            err = null;
            count = 0;
            Object properties = null;

            try {
                properties = MetadataCache.GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (properties);
        }

        public Object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count, out Exception err) {
            err = null;
            count = 0;
            Object results = null;

            try {
                results = MetadataCache.GetXmlResults(resultCode, startIndex, maxCount, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (results);
        }

        /// <summary>
        /// The query text is passed to the server as given; a result code of 0 and a count of 0
        /// mean failure or nothing selected unless err is set.
        /// </summary>
        public ushort Select(String clientId, String volume, String query, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;

            try {
                resultCode = MetadataCache.Select(clientId, volume, query, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (resultCode);
        }

        public ushort SelectAssets(String clientId, String volume, String where, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;

            try {
                resultCode = MetadataCache.SelectAssets(clientId, volume, where, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (resultCode);
        }

        public ushort SelectBins(String clientId, String volume, String where, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;

            try {
                resultCode = MetadataCache.SelectBins(clientId, volume, where, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (resultCode);
        }

        public ushort SelectExtension(String clientId, String volume, String where, out int count, out Exception err) {
            err = null;
            count = 0;
            ushort resultCode = 0;

            try {
                resultCode = MetadataCache.SelectExtension(clientId, volume, where, out count);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (resultCode);
        }

        /// <summary>
        /// An empty path is returned on failure.
        /// </summary>
        public String CreatePath(String volume, String bin, String name, out Exception err) {
            err = null;
            String newPath = "";

            try {
                newPath = MetadataCache.CreatePath(volume, bin, name);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (newPath);
        }

        public String GetAssetId(String assetPath, out Exception err) {
            err = null;
            String assetId = "";

            try {
                assetId = MetadataCache.GetAssetId(assetPath);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (assetId);
        }

        public String GetAssetPath(String volume, String assetId, out Exception err) {
            err = null;
            String assetPath = "";

            try {
                assetPath = MetadataCache.GetAssetPath(volume, assetId);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (assetPath);
        }

        public String GetBaseDir(String volume, out Exception err) {
            err = null;
            String baseDir = "";

            try {
                baseDir = MetadataCache.GetBaseDir(volume);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (baseDir);
        }

        public String GetBinId(String binPath, out Exception err) {
            err = null;
            String binId = "";

            try {
                binId = MetadataCache.GetBinId(binPath);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (binId);
        }

        public String GetBinPath(String volume, String binId, out Exception err) {
            err = null;
            String binPath = "";

            try {
                binPath = MetadataCache.GetBinPath(volume, binId);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (binPath);
        }

        /// <summary>
        /// Nothing reports success except a null err.
        /// </summary>
        public void RemoveId(String id, out Exception err) {
            err = null;

            try {
                MetadataCache.RemoveId(id);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        public void RenameId(String id, String newPath, out Exception err) {
            err = null;

            try {
                MetadataCache.RenameId(id, newPath);
            }
            catch(Exception ex) {
                err = ex;
            }
        }

        /// <summary>
        /// On failure both ids are empty and false is returned, the same as for a missing asset;
        /// err tells the two apart.
        /// </summary>
        public bool TryGetAssetId(String assetPath, out String assetId, out String binId, out Exception err) {
            err = null;
            binId = "";
            assetId = "";
            bool assetExists = false;

            try {
                assetExists = MetadataCache.TryGetAssetId(assetPath, out assetId, out binId);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (assetExists);
        }

        /// <summary>
        /// The same pattern as TryGetAssetId, with parentId empty on failure.
        /// </summary>
        public bool TryGetBinId(String binPath, out String binId, out String parentId, out Exception err) {
            err = null;
            binId = "";
            parentId = "";
            bool binExists = false;

            try {
                binExists = MetadataCache.TryGetBinId(binPath, out binId, out parentId);
            }
            catch(Exception ex) {
                err = ex;
            }

            return (binExists);
        }
    }
}
