/*
 * Manages one media asset, which is a folder ending in .cmf holding an XML metadata file, an
 * optional thumbnail, QuickTime or MXF reference files and an attachments database. An instance
 * keeps the metadata file open and the parsed document in memory. It tracks which clients have the
 * asset open and which one may write, and marks changes dirty so that periodic Flush calls, or the
 * last Close, write them back. Reference-file building and proxy-folder deletion run on two static
 * background threads, fed by shared queues under their own locks. Create or Open must run before
 * any method that relies on _assetPath, the open handles or the user map.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Threading;
using IxmeZo.Mseries.Security;
using IxmeZo.Mseries.QtCreator;
using IxmeZo.Mseries.MetadataProxy;
using Interop.MxfRefFileGenerator;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Each instance stands for one open asset folder. The static members are shared by all
    /// instances, so reference-file building and proxy deletion are serialized across every asset
    /// in the process.
    /// </summary>
    public class AssetWriteFilter
    {
        /// <summary>
        /// Asset folders carry this suffix, and ValidateAssetPath appends it when it is missing.
        /// The metadata, movie and MXF files inside a folder are named after the folder without the
        /// suffix, so folder "Clip.cmf" holds "Clip.xml", "Clip.mov" and "Clip.mxf".
        /// </summary>
        public const string AssetExtension        = ".cmf";
        public const string MetadataExtension     = ".xml";
        public const string QuickTimeExtension    = ".mov";
        public const string MxfExtension          = ".mxf";
        public const string ThumbnailExtension    = ".jpg";
        public const uint PdrLocked               = 0x000000004;    // attribute for locking a file from modification
        public const uint PdrOpenExclusive        = 0x000040000;    // open for exclusive access
        public const uint PdrOpenReadWrite        = 0x000020000;    // open for read-write access
        public const uint PdrOpenReadOnly         = 0x000080000;    // open for read-only access
        /// <summary>
        /// This value contains the PdrOpenReadOnly bit. OpenAssetFiles tests that bit first, so
        /// these flags open the metadata file with read access.
        /// </summary>
        public const uint PdrOpenMultiple         = 0x0000A0000;    // open for first writer, then multiple readers (share read)
        public const uint PdrCodecConstruction    = 0x020000000;    // Clip is Passalink under construction
        public const uint PdrStreamConstruction   = 0x000800000;    // Clip is either not yet stabilized or finalized
        public const uint PdrUnderConstruction    = (PdrCodecConstruction|PdrStreamConstruction);  // Clip is under construction in some way

        /// <summary>
        /// These are the values expected in the ReferenceFileType registry value. The worker thread
        /// builds QuickTime references for 1 and MXF references for 2, and stops at once for any
        /// other value.
        /// </summary>
        public const int QTReferenceFile = 1;
        public const int MxfReferenceFile = 2;

        /// <summary>
        /// These error codes are handed to MetadataException so callers can tell failures apart.
        /// The last two are compared with MetadataException.InnerError in Move and Rename to turn a
        /// failed folder move into an in-use or illegal-name error.
        /// </summary>
        private const int ErrorAccessDenied  = -2147200401;
        private const int ErrorAlreadyExists = -2147200509;
        private const int ErrorInUse         = -2147200508;
        private const int ErrorLocked        = -2147200493;
        private const int ErrorNotExist      = -2147200479;
        private const int ErrorIllegalName   = -2147200478;
        private const int ErrorNotOpened     = -2147200476;
        private const int ErrorNoAccess      = -2147200494;
        private const int HResultIO          = -2146232800;
        private const int HResultException   = -2146233088;

        #region Member Data
        /// <summary>
        /// Full path of the asset folder, ending in the asset suffix once Create, Open, Move or
        /// Rename has set it. It stays empty until then.
        /// </summary>
        private string                          _assetPath        = string.Empty;
        /// <summary>
        /// Clients that have the asset open, keyed by ClientId. The dictionary object is also the
        /// lock that guards both itself and _primaryUser.
        /// </summary>
        private Dictionary<string, UserProxy>   _userMap          = new Dictionary<string, UserProxy>();
        /// <summary>
        /// The only client that VerifyPrimaryUser lets write. It is null when every opener got
        /// read-only access, or after the primary client closes.
        /// </summary>
        private UserProxy                       _primaryUser      = null;
        /// <summary>
        /// The flags the caller asked for in Open. Modify restores them as the actual flags when an
        /// asset is unlocked.
        /// </summary>
        private uint                            _openFlagsRequest = 0;
        /// <summary>
        /// The flags the files are really open with. Open falls back to PdrOpenReadOnly when a
        /// read-write open fails, and Modify switches between read-only and the requested flags
        /// when the Locked attribute changes.
        /// </summary>
        private uint                            _openFlagsActual  = 0;
        /// <summary>
        /// The in-memory metadata. Modify may replace it with a new document, and the
        /// reference-file thread reads it through AssetXmlDocument without taking _metadataLock.
        /// </summary>
        private XmlDocument                     _doc              = new XmlDocument();
        /// <summary>
        /// Set when the document has changed since it was last written to _xmlFile. Flush writes it
        /// back only once more than five seconds have passed since the last write.
        /// </summary>
        private bool                            _dirty            = false;
        /// <summary>
        /// Time of the last change or close. Flush reports a timeout once this is more than 60
        /// seconds old.
        /// </summary>
        private DateTime                        _lastUpdate       = DateTime.Now;
        private DateTime                        _lastFlush        = DateTime.Now;
        /// <summary>
        /// Set together with _dirty. Flush uses it to queue a reference-file rebuild at most once
        /// every 15 seconds.
        /// </summary>
        private bool                            _qtDirty          = false;
        private DateTime                        _qtLastFlush      = DateTime.Now;
        /// <summary>
        /// Mirrors the read-only attribute of the metadata file, as last read by OpenAssetFiles or
        /// set by Modify.
        /// </summary>
        private bool                            _readOnlyFile     = false;
        /// <summary>
        /// Guards only the dirty flags and timestamps. Wherever both locks are held, _metadataLock
        /// is taken first and this one inside it, so the two never deadlock against each other.
        /// </summary>
        private object                          _updateLock       = new object();
        private object                          _metadataLock     = new object();
        /// <summary>
        /// Stays open for as long as the asset is open, so its sharing mode keeps other writers
        /// away. DoFlush rewrites the document through this same handle.
        /// </summary>
        private FileStream                      _xmlFile          = null;
        private FileStream                      _jpegFile         = null;
        /// <summary>
        /// Cached thumbnail bytes that GetThumbnail returns. This stays null until a thumbnail is
        /// read in OpenAssetFiles or set by SetThumbnail.
        /// </summary>
        private byte[]                          _thumbnail        = null;
        /// <summary>
        /// An empty value means the attachments database is not open. OpenAttachmentFile sets it on
        /// first use, and CloseAssetFiles clears it.
        /// </summary>
        private string                          _attachmentPath   = string.Empty;

        private XmlToQt _xmlToQt = XmlToQt.Instance;

        /// <summary>
        /// Assets waiting for a reference file, handled oldest first by the worker thread.
        /// DoRefFileFlush adds an asset only if it is not already listed. The list object also
        /// serves as the lock for _workingRefFileAsset.
        /// </summary>
        private static List<AssetWriteFilter> _pendingRefFileCreationList = new List<AssetWriteFilter>();
        private static Thread _pendingRefFileThread  = new Thread(DoRefFileCreation);
        /// <summary>
        /// DoRefFileFlush sets this to wake the worker. It is auto-reset, so one wait consumes one
        /// signal, and the worker then drains the whole list before waiting again.
        /// </summary>
        private static AutoResetEvent _pendingRefFileEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts signalled. Delete resets it when it aborts a build in progress, and the worker
        /// sets it again once that build returns, so Delete can wait for it.
        /// </summary>
        private static ManualResetEvent _refFileAbortFinished = new ManualResetEvent(true);
        /// <summary>
        /// The asset whose reference file is being built right now, or null. It is read and written
        /// only under the _pendingRefFileCreationList lock.
        /// </summary>
        private static AssetWriteFilter _workingRefFileAsset = null;

        private static Thread        _pendingProxyDeletionThread = new Thread(DoProxyDeletion);
        /// <summary>
        /// Identity used to delete every queued proxy folder. It is assigned only while null, so
        /// the first Delete that queues a folder decides which identity is used.
        /// </summary>
        private static UserProxy     _proxyDeleteUser = null;
        /// <summary>
        /// Proxy folder paths waiting to be deleted. The worker puts back any folder that still
        /// exists after a failed delete.
        /// </summary>
        private static Queue<string> _pendingProxyDeletes = new Queue<string>();

        #endregion


        #region Constructor

        /// <summary>
        /// Starts both worker threads once per process, the first time the class is used. They are
        /// background threads so they do not keep the process alive at exit.
        /// </summary>
        static AssetWriteFilter()
        {
            _pendingRefFileThread.IsBackground = true;
            _pendingProxyDeletionThread.IsBackground = true;
            _pendingRefFileThread.Start();
            _pendingProxyDeletionThread.Start();
        }

        public AssetWriteFilter()
        {
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Reads the identifier from the in-memory document. It uses the AssetId attribute of a
        /// root Asset element, or failing that the MovieId attribute of XML/Data/Movie in the
        /// PdrDB__1.0 namespace.
        /// </summary>
        public string AssetId
        {
            get 
            {
                string id;
                XmlElement element = (XmlElement)_doc.SelectSingleNode("Asset");
                if (element != null)
                {
                    //Loaded an mfc1.0 file, return the asset id from the root element
                    id = element.GetAttribute("AssetId");
                }
                else
                {
                    //if not loaded loaded the metadata xml document
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(_doc.NameTable);
                    // XPath has no default namespace, so the namespace is bound to the "ns" prefix
                    // for the query below to match the namespaced elements.
                    nsmgr.AddNamespace("ns","PdrDB__1.0");
                    element = (XmlElement)_doc.SelectSingleNode("./ns:XML/ns:Data/ns:Movie", nsmgr);
                    id = element.GetAttribute("MovieId");
                }
                
                return id;
            }
        }
        public string AssetPath
        {
            get { return _assetPath; }
        }
        public string AssetXml
        {
            get { return _doc.OuterXml; }
        }
        /// <summary>
        /// Returns the live document, not a copy. The reference-file worker reads it through here
        /// while other threads may be changing it.
        /// </summary>
        public XmlDocument AssetXmlDocument
        {
            get { return _doc;  }
        }
        /// <summary>
        /// Takes the _userMap lock because _primaryUser is written under that lock.
        /// </summary>
        public bool HasPrimaryUser
        {
            get
            {
                lock (_userMap)
                {
                    return (_primaryUser != null);
                }
            }
        }
        /// <summary>
        /// Takes the same lock that Modify and Open hold while they change _readOnlyFile.
        /// </summary>
        public bool IsReadOnlyFile
        {
            get
            {
                lock (_metadataLock)
                {
                    return _readOnlyFile;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers another client; a duplicate ClientId is logged and ignored. It then rewrites
        /// the AccessServer attribute of the root Asset element to the primary user's machine when
        /// there is a primary user; this edit does not set _dirty. Returns the number of registered
        /// clients after the call.
        /// </summary>
        public int AddUser(UserProxy user)
        {
            int count = 0;

            lock (_userMap)
            {
                if (!_userMap.ContainsKey(user.ClientId))
                {
                    _userMap.Add(user.ClientId, user);
                }
                else
                {
                    LogAccess.LogMsg("AssetWriteFilter.AddUser '{0}' already in list", user.ClientId);
                }

                // Add the primary user attribute for backwards compat
                if (_doc != null && _primaryUser != null)
                {
                    XmlElement assetElement = (XmlElement)_doc.SelectSingleNode("Asset");
                    assetElement.SetAttribute("AccessServer", _primaryUser.Machine);
                }

                count = _userMap.Count;
            }

            return count;
        }
        /// <summary>
        /// Makes this user the writer whether or not it was already registered. Only a newly added
        /// user also updates the AccessServer attribute. Returns the number of registered clients.
        /// </summary>
        public int AddPrimaryUser(UserProxy user)
        {
            int count = 0;

            lock (_userMap)
            {
                if (!_userMap.ContainsKey(user.ClientId))
                {
                    _primaryUser = user;
                    _userMap.Add(user.ClientId, user);

                    // Add the primary user attribute for backwards compat
                    if (_doc != null && _primaryUser != null)
                    {
                        XmlElement assetElement = (XmlElement)_doc.SelectSingleNode("Asset");
                        assetElement.SetAttribute("AccessServer", _primaryUser.Machine);
                    }
                }
                else
                {
                    _primaryUser = user;
                    LogAccess.LogMsg("AssetWriteFilter.AddPrimaryUser '{0}' already in list", user.ClientId);
                }

                count = _userMap.Count;
            }

            return count;
        }
        /// <summary>
        /// Checks only that the folder exists. The path is not given the asset suffix here, so the
        /// caller must pass the full .cmf path.
        /// </summary>
        public static bool AssetExists(UserProxy user, string assetPath)
        {
            return Directory.Exists(assetPath);
        }
        /// <summary>
        /// Checks only that the folder exists.
        /// </summary>
        public static bool BinExists(UserProxy user, string binPath)
        {
            return Directory.Exists(binPath);
        }
        /// <summary>
        /// Removes one client, or every client when userId is null, and clears the primary user if
        /// it was the one removed. An unknown userId is only logged. When no clients remain,
        /// pending document writes and the reference-file queueing are carried out and all files
        /// are closed, so the instance holds no handles. Returns the number of clients left.
        /// </summary>
        public int Close(string userId)
        {
            int count = 0;
            
            lock(_userMap)
            {
                if (userId == null)
                {
                    _userMap.Clear();
                    _primaryUser = null;
                }
                else if (_userMap.ContainsKey(userId))
                {
                    if (_primaryUser != null && userId == _primaryUser.ClientId)
                    {
                        _primaryUser = null;
                    }

                    _userMap.Remove(userId);
                }
                else
                {
                    LogAccess.LogMsg("AssetWriteFilter.Close '{0}' not found in user list", userId);
                }

                count = _userMap.Count;
            }
            
            // If last one to close, save any pending MXF metadata updates
            if (count == 0)
            {
                // The flags are read and cleared under _updateLock and acted on later under
                // _metadataLock. This keeps the I/O outside _updateLock and never takes the locks
                // in the reverse order.
                bool metadataDirty = false;
                bool mxfMetadataDirty = false;

                lock (_updateLock)
                {
                    metadataDirty = _dirty;
                    mxfMetadataDirty = _qtDirty;
                    _dirty = false;
                    _qtDirty = false;
                    _lastUpdate = DateTime.Now;
                }

                lock (_metadataLock)
                {
                    if (metadataDirty)
                    {
                        DoFlush();
                    }
                    if (mxfMetadataDirty)
                    {
                        DoRefFileFlush();
                    }

                    // The files are closed even when nothing was dirty, which releases the sharing
                    // locks so other openers can write.
                    CloseAssetFiles();
                }
            }

            return count;
        }
        /// <summary>
        /// Creates the asset folder and metadata file as the given user, writes the supplied XML
        /// and registers that user as the primary writer. Throws ErrorAlreadyExists if the folder
        /// is already there, and ErrorAccessDenied if the folder cannot be created for lack of
        /// permission. The instance is expected to be new, because Dictionary.Add throws when the
        /// ClientId is already present.
        /// </summary>
        public string Create(UserProxy user, UserProxy proxyUser, string assetPath, string xml)
        {
            // For example, "D:\\Bin\\Clip" becomes "D:\\Bin\\Clip.cmf" before the existence check.
            ValidateAssetPath(ref assetPath);

            if (Directory.Exists(assetPath))
            {
                string msg = string.Format("Asset '{0}' already exists", assetPath);
                MetadataException alreadyExists = new MetadataException(msg, ErrorAlreadyExists);
                alreadyExists.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                alreadyExists.ThrowError();
            }

            using (Impersonator2 imp = user.Impersonate())  // Impersonate the asset owner
            {
                // The XML is parsed before the folder is created, so malformed input throws before
                // anything is written to disk.
                _doc.LoadXml(xml);

                try     // create the file system folder for this asset
                {
                    Directory.CreateDirectory(assetPath);
                }
                catch (UnauthorizedAccessException uae)
                {
                    MetadataException accessDenied = new MetadataException(uae);
                    accessDenied.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                    accessDenied.ThrowError(ErrorAccessDenied, uae.Message);
                }
                catch (Exception e)
                {
                    MetadataException me = new MetadataException(e);
                    me.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                    me.ThrowError();
                }

                string metadataPath = GetMetadataPath(assetPath);
                // FileShare.Read lets others read the metadata while this handle writes. The
                // handle stays in _xmlFile for later DoFlush calls.
                _xmlFile = new FileStream(metadataPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                FileMethods.RealTimeIO(_xmlFile.SafeFileHandle);
                _doc.Save(_xmlFile);
                _xmlFile.Flush();

                _assetPath = assetPath;
                _userMap.Add(user.ClientId, user);
                _primaryUser = user;
                _dirty = false;
                _qtDirty = false;
                _lastUpdate = DateTime.Now;
            }

            string id = this.AssetId;

            // The identifier comes from the document just loaded, so xml must have either a root
            // Asset element or a PdrDB Movie element.
            return this.AssetId;
        }
        /// <summary>
        /// Creates a plain folder as the given user, without adding the asset suffix. Throws
        /// ErrorAlreadyExists if the folder exists, and ErrorAccessDenied when permission is
        /// refused.
        /// </summary>
        public static void CreateBin(UserProxy user, string binPath)
        {
            if (Directory.Exists(binPath))
            {
                string msg = string.Format("Folder '{0}' already exists", binPath);
                MetadataException badName = new MetadataException(msg, ErrorAlreadyExists);
                badName.LogEntryPoint("AssetWriteFilter.CreateBin '{0}'", binPath);
                badName.ThrowError();
            }

            using (Impersonator2 imp = user.Impersonate())  // Impersonate the asset owner
            {
                try     // create the file system folder for this asset
                {
                    Directory.CreateDirectory(binPath);
                }
                catch (UnauthorizedAccessException uae)
                {
                    MetadataException accessDenied = new MetadataException(uae);
                    accessDenied.LogEntryPoint("AssetWriteFilter.CreateBin '{0}'", binPath);
                    accessDenied.ThrowError(ErrorAccessDenied, uae.Message);
                }
                catch (Exception e)
                {
                    MetadataException me = new MetadataException(e);
                    me.LogEntryPoint("AssetWriteFilter.CreateBin '{0}'", binPath);
                    me.ThrowError();
                }
            }
        }
        /// <summary>
        /// Removes an asset folder and all its files as the given user, after stopping any
        /// reference-file work for that asset. Each main file is first opened with FileShare.None,
        /// which fails while any other handle has it open, and a locked asset is refused. If the
        /// movie, MXF or any other file cannot be removed, the folder is renamed out of the way
        /// instead. Last, the asset's proxy folder is queued for background deletion.
        /// </summary>
        public static void  Delete(UserProxy user, UserProxy proxyUser, string assetPath)
        {
            bool delete_succeeded = true;
            string id = string.Empty;

            ValidateAssetPath(ref assetPath);

            // A reference file being made for this asset is aborted, and a waiting one dropped.
            lock (_pendingRefFileCreationList)
            {
                // Paths are compared without regard to case, so a waiting entry under any spelling
                // of the same path is dropped.
                _pendingRefFileCreationList.RemoveAll(a => string.Equals(a.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase));
                if (_workingRefFileAsset != null && string.Equals(_workingRefFileAsset.AssetPath, assetPath, StringComparison.OrdinalIgnoreCase))
                {
                    _refFileAbortFinished.Reset();
                    XmlToQt.AbortQtInProgress(true);
                }
            }
            // Waits up to 30 seconds for the worker to leave the aborted build. If nothing was
            // aborted, the event is still signalled and this returns at once. The result of the
            // wait is not checked.
            _refFileAbortFinished.WaitOne(30000, false);

            // This object is used later for GetFiles, the recursive delete and the rename
            // fallback.
            DirectoryInfo info = new DirectoryInfo(assetPath);

            // No directory so nothing to do
            if (!Directory.Exists(assetPath))
            {
                LogAccess.LogMsg("Folder for '{0}' no longer exists", assetPath);
                return;
            }
            
            using (Impersonator2 imp = user.Impersonate())  // Impersonate the asset owner
            {
                string metadataPath  = GetMetadataPath(assetPath);
                string quicktimePath = GetQuickTimePath(assetPath);
                string mxfPath = GetMxfPath(assetPath);
                FileStream fsMetadata = null;
                FileStream fsQuicktime = null;
                FileStream fsMxf = null;
                // Names the reference-file type in the in-use error message. When both kinds
                // exist, ".mxf" is reported because it is set last.
                string mxfInfo = "";

                try     // to open all the asset files with exclusive access
                {
                    if (File.Exists(metadataPath))
                    {
                        fsMetadata = new FileStream(metadataPath, FileMode.Open, FileAccess.Read, FileShare.None);
                    }

                    if (File.Exists(quicktimePath))
                    {
                        mxfInfo = " (.mov)";
                        fsQuicktime = new FileStream(quicktimePath, FileMode.Open, FileAccess.Read, FileShare.None);
                    }

                    if (File.Exists(mxfPath))
                    {
                        mxfInfo = " (.mxf)";
                        fsMxf = new FileStream(mxfPath, FileMode.Open, FileAccess.Read, FileShare.None);
                    }
                }
                catch (UnauthorizedAccessException uae)
                {
                    MetadataException accessDenied = new MetadataException(uae);
                    accessDenied.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                    if (fsMetadata != null) { fsMetadata.Close(); fsMetadata = null; }
                    if (fsQuicktime != null) { fsQuicktime.Close(); fsQuicktime = null; }
                    if (fsMxf != null) { fsMxf.Close(); fsMxf = null; }
                    accessDenied.ThrowError(ErrorAccessDenied, uae.Message);
                }
                catch (Exception e)
                {
                    if (fsMetadata != null) { fsMetadata.Close(); fsMetadata = null; }
                    if (fsQuicktime != null) { fsQuicktime.Close(); fsQuicktime = null; }
                    if (fsMxf != null) { fsMxf.Close(); fsMxf = null; }
                    string msg = string.Format("Asset '{0}'{1} is in use: {2}", assetPath, mxfInfo, e.Message);
                    MetadataException inUse = new MetadataException(msg, ErrorInUse);
                    inUse.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                    inUse.ThrowError();
                }

                // Modify marks a locked asset by setting the read-only attribute on its metadata
                // file, so such assets are refused with ErrorLocked after all streams are
                // released.
                if (File.Exists(metadataPath) && ((File.GetAttributes(metadataPath) & FileAttributes.ReadOnly) != 0))
                {
                    // close the file streams
                    if (fsMetadata != null) { fsMetadata.Close(); fsMetadata = null; }
                    if (fsQuicktime != null) { fsQuicktime.Close(); fsQuicktime = null; }
                    if (fsMxf != null) { fsMxf.Close(); fsMxf = null; }

                    string msg = string.Format("Asset '{0}' is locked so cannot be deleted", assetPath);
                    MetadataException isLocked = new MetadataException(msg, ErrorLocked);
                    isLocked.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                    isLocked.ThrowError();
                }

                // The id is read before the file is deleted so the proxy folder can be found
                // afterwards. Only the Asset-root format gives an id here; a PdrDB-format file
                // leaves id empty, and then no proxy deletion is queued.
                if (fsMetadata != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fsMetadata);

                    XmlElement assetElement = (XmlElement)doc.SelectSingleNode("Asset");
                    if (assetElement != null)
                    {
                        id = assetElement.GetAttribute("AssetId");
                    }
                    // This process's own exclusive handle would block File.Delete, so it is closed
                    // first.
                    fsMetadata.Close();
                    fsMetadata = null;

                    try
                    {
                        File.Delete(metadataPath);
                    }
                    catch (Exception e)
                    {
                        MetadataException me = new MetadataException(e);
                        me.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                        me.ThrowError(ErrorAccessDenied, e.Message);
                    }
                }

                // A movie file that cannot be deleted is only logged. Clearing delete_succeeded
                // makes the folder be renamed rather than removed.
                if (fsQuicktime != null)
                {
                    fsQuicktime.Close();
                    fsQuicktime = null;

                    try
                    {
                        File.Delete(quicktimePath);
                    }
                    catch (Exception e)
                    {
                        LogAccess.LogMsg(e.ToString());
                    
                        // We can hold on to the databin PC, so take note to rename
                        // when we're done if we can't delete our quicktime's now.
                        delete_succeeded = false;
                    }
                }

                if (fsMxf != null)
                {
                    fsMxf.Close();
                    fsMxf = null;

                    try
                    {
                        File.Delete(mxfPath);
                    }
                    catch (Exception e)
                    {
                        LogAccess.LogMsg(e.ToString());

                        // We can hold on to the databin PC, so take note to rename
                        // when we're done if we can't delete our mxfs's now.
                        delete_succeeded = false;
                    }
                }

                // What remains, such as the thumbnail, attachments database and index files, gets
                // up to three delete attempts one second apart. Only a third failure marks the
                // delete as failed.
                FileInfo[] files = info.GetFiles();
                foreach (FileInfo file in files)
                {
                    for (int iPass = 0; iPass < 3; iPass++) // Attempt to delete multiple times because there are known cases where the asset directory does not get removed
                    {
                        try
                        {
                            file.Delete();
                            break;
                        }
                        catch (Exception e)
                        {
                            LogAccess.LogMsg(e.ToString());

                            // Say we have the movie open in some editor holding our databin PC.
                            // If so, hold on for a second, pop the file to be removed from the directory,
                            // then leave the folder as the session name asset so mxf/mov don't dangle on delete.
                            Thread.Sleep(1000);

                            if (iPass == 2)
                            {
                                delete_succeeded = false;
                            }
                        }
                    }
                }

                // The folder is removed recursively only when every file inside it was deleted.
                if (delete_succeeded)
                {
                    info.Delete(true);
                }
            } // release impersonation

            // Runs after impersonation has ended. For example, "D:\\Bin\\Clip.cmf" moves to
            // "D:\\Bin\\~Clip.bad". If that folder exists and cannot be removed, "~Clip_1.bad",
            // "~Clip_2.bad" and so on are tried, checking for an existing folder at most ten
            // times.
            if (!delete_succeeded)
            {
                // I have seen drives actually hang with access denied when folders are renamed.
                // I cannot figure out why.  So used a bad extention for the chage instead
                string dir = Path.GetDirectoryName(assetPath);
                string newAssetPath = dir + "\\~" + Path.GetFileNameWithoutExtension(assetPath) + ".bad";
                int iPass = 0;

                // if already a file or folder with the new name if found, remove it
                while (Directory.Exists(newAssetPath) && (iPass++ < 10))
                {
                    try
                    {
                        Directory.Delete(newAssetPath, true);
                    }
                    catch (Exception)
                    {
                        newAssetPath = dir + "\\~" + Path.GetFileNameWithoutExtension(assetPath) + "_" + iPass + ".bad";
                    }
                }

                info.MoveTo(newAssetPath);
            }

            // Proxy cleanup needs an asset id, a configured proxy root and a proxy user. A nonzero
            // ManageExternal value in the Proxy registry key turns it off.
            if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(MetadataServer.ProxyPath) && proxyUser != null)
            {
                bool manageExternal = true;
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\Proxy");
                if (key != null)
                {
                    object objManageExternal = key.GetValue("ManageExternal");
                    if (objManageExternal != null && ((int)objManageExternal != 0)) 
                    {
                        manageExternal = false;
                    }
                    key.Close();
                }
                if (manageExternal)
                {
                    // The proxy folder is named after the asset id, directly under
                    // MetadataServer.ProxyPath.
                    string proxyPath = MetadataServer.ProxyPath + "\\" + id;

                    lock (_pendingProxyDeletes)
                    {
                        _pendingProxyDeletes.Enqueue(proxyPath);
                        // Only the first proxy user is kept, so later deletions run under that
                        // same identity.
                        if (_proxyDeleteUser == null)
                        {
                            _proxyDeleteUser = proxyUser;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Removes a bin folder and everything in it as the given user. A missing folder is only
        /// logged. Files at the top level are deleted one by one before the recursive delete. Any
        /// failure is rethrown as ErrorAccessDenied.
        /// </summary>
        public static void DeleteBin(UserProxy user, string binPath)
        {
            try
            {
                if (!Directory.Exists(binPath))
                {
                    LogAccess.LogMsg("Folder '{0}' no longer exists", binPath);
                    return;
                }

                using (Impersonator2 imp = user.Impersonate())  // Impersonate the folder owner
                {
                    DirectoryInfo info = new DirectoryInfo(binPath);
                    FileInfo[] files = info.GetFiles();

                    // delete the possible XP placeholder file
                    foreach (FileInfo file in files)
                    {
                        file.Delete();
                    }

                    info.Delete(true);
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DeleteBin '{0}'", binPath);
                me.ThrowError(ErrorAccessDenied, e.Message); 
            }
        }
        /// <summary>
        /// Only the primary user may delete. The attachments database is opened on first use. Any
        /// failure, including a failed user check, is rethrown as a MetadataException.
        /// </summary>
        public void DeleteAttachment(string userId, string attachmentId)
        {
            try
            {
                VerifyPrimaryUser(userId);
                
                lock (_metadataLock)
                {
                    OpenAttachmentFile();
                    DBCoreAccess.DeleteAttachment(_attachmentPath, attachmentId);
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DeleteAttachment '{0}' '{1}'", _attachmentPath, attachmentId);
                me.ThrowError();
            }
        }
        /// <summary>
        /// Deletes each named file inside the asset folder, along with its index file named
        /// base_ext.idx; for example "audio1.wav" also removes "audio1_wav.idx". Only the primary
        /// user may call this. An entry that resolves outside the folder, such as "..\\x.wav",
        /// stops the call with an error, and files removed for earlier entries stay deleted.
        /// </summary>
        public void DeleteFiles(string userId, string[] fileList)
        {
            try
            {
                VerifyPrimaryUser(userId);

                foreach (string file in fileList)
                {
                    string fileBase  = Path.GetFileNameWithoutExtension(file);
                    // For a name with no extension, Path.GetExtension returns an empty string and
                    // Remove throws, so the whole call fails as a MetadataException.
                    string fileExt   = Path.GetExtension(file).Remove(0, 1);
                    string assetFile = _assetPath + "\\" + file;
                    string indexFile = _assetPath + "\\" + fileBase + "_" + fileExt + ".idx";

                    if (!IsInAssetFolder(assetFile) || !IsInAssetFolder(indexFile))
                    {
                        throw new ArgumentException(string.Format("File '{0}' is not within asset '{1}'", file, _assetPath));
                    }

                    if (File.Exists(assetFile)) File.Delete(assetFile);
                    if (File.Exists(indexFile)) File.Delete(indexFile);
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DeleteFiles");
                me.ThrowError();
            }
        }
        /// <summary>
        /// Called periodically. It writes the document if it is dirty and was last written more
        /// than 5 seconds ago, and queues a reference rebuild if that is dirty and more than 15
        /// seconds old. For example, after a change at time t, a call at t+3 does nothing and a
        /// call at t+6 writes. timeout becomes true when nothing has changed for over 60 seconds.
        /// Returns whether either action ran.
        /// </summary>
        public bool Flush(out bool timeout)
        {
            timeout = false;

            bool metadataDirty = false;
            bool mxfMetadataDirty = false;
            DateTime last_flush = DateTime.Now;
            DateTime qt_last_flush = DateTime.Now;
            DateTime last_update = DateTime.Now;

            // Takes a snapshot of the state so the time checks and I/O run without holding
            // _updateLock.
            lock (_updateLock)
            {
                metadataDirty = _dirty;
                mxfMetadataDirty = _qtDirty;
                last_flush = _lastFlush;
                qt_last_flush = _qtLastFlush;
                last_update = _lastUpdate;
            }

            DateTime now = DateTime.Now;
            TimeSpan flushduration = now - last_flush;
            TimeSpan qt_flushduration = now - qt_last_flush;
            TimeSpan updateduration = now - last_update;

            if (updateduration.TotalSeconds > 60)
            {
                timeout = true;
            }

            bool did_metadata_flush = false;
            bool did_mxfmetadata_flush = false;

            if (metadataDirty || mxfMetadataDirty)
            {
                lock (_metadataLock)
                {
                    if (metadataDirty && (flushduration.TotalSeconds > 5))
                    {
                        // _dirty is cleared before the write, so a Modify made during the write
                        // marks it dirty again. A failed write sets it back to true inside
                        // DoFlush.
                        lock (_updateLock) { _dirty = false; }
                        DoFlush();
                        did_metadata_flush = true;
                    }

                    if (mxfMetadataDirty && (qt_flushduration.TotalSeconds > 15))
                    {
                        DoRefFileFlush();
                        did_mxfmetadata_flush = true;
                    }
                }

                lock (_updateLock)
                {
                    if (did_metadata_flush)
                    {
                        _lastFlush = DateTime.Now;
                    }
                    // _qtDirty is cleared only after the rebuild has been queued.
                    if (did_mxfmetadata_flush)
                    {
                        _qtDirty = false;
                        _qtLastFlush = DateTime.Now;
                    }
                }
            }

            return (did_metadata_flush || did_mxfmetadata_flush);
        }
        /// <summary>
        /// Returns the cached array itself, not a copy, and true when there is one.
        /// </summary>
        public bool GetThumbnail(UserProxy user, out byte[] thumbnail)
        {
            bool valid = false;

            lock (_metadataLock)
            {
                thumbnail = _thumbnail;
                valid = (_thumbnail != null);
            }

            return valid;
        }
        /// <summary>
        /// Accepts either a Modify document or a complete replacement document. A Modify document
        /// holds Attrib entries, each giving an XPath to an attribute of the current document and a
        /// new value. A replacement whose Locked attribute differs from the file's read-only state
        /// switches the files between locked and writable. Errors are logged and not rethrown.
        /// files_modified is set before parsing, so even a failed call marks the asset dirty. Null
        /// or empty xml only refreshes _lastUpdate.
        /// </summary>
        public void Modify(string xml)
        {
            bool files_modified  = false;
            bool files_readonly  = false;
            
            lock (_metadataLock)
            {
                if (xml != null && xml.Length > 0)
                {
                    try
                    {
                        files_modified = true;

 
                        XmlDocument d = new XmlDocument();

                        d.LoadXml(xml);

                        XmlNode rootNode = d.SelectSingleNode("Modify");

                        if (rootNode != null)
                        {
                            XmlNodeList attribList = rootNode.SelectNodes("Attrib");

                            foreach (XmlElement element in attribList)
                            {
                                string xpath        = element.GetAttribute("xpath");
                                string attribValue  = element.GetAttribute("value");
                                // The XPath must select an attribute, for example
                                // "Asset/@AccessServer". A path that selects nothing is skipped,
                                // and one that selects another kind of node makes the cast throw,
                                // which ends the loop.
                                XmlAttribute attrib = (XmlAttribute)_doc.SelectSingleNode(xpath);

                                if (attrib != null) attrib.Value = attribValue;
                            }
                        }
                        else
                        {
                            _doc = d;

                            XmlElement attribElement = (XmlElement)_doc.SelectSingleNode("Asset/Attributes");
                            // Convert.ToBoolean accepts "true" or "false" in any letter case. A
                            // missing attribute gives an empty string, which throws, so the new
                            // document stays in place without any lock change.
                            bool locked = Convert.ToBoolean(attribElement.GetAttribute("Locked"));

                            // To lock, the document is written and a rebuild queued while the file
                            // is still writable, then the files are reopened read-only.
                            // files_readonly clears the dirty flags afterwards, since everything
                            // has already been written.
                            if (locked && !_readOnlyFile)
                            {
                                DoFlush();
                                DoRefFileFlush();

                                files_modified  = false;
                                files_readonly  = true;

                                _readOnlyFile = true;
                                _openFlagsActual = AssetWriteFilter.PdrOpenReadOnly;

                                CloseAssetFiles();

                                // The attributes are replaced with ReadOnly alone while the
                                // handles are closed.
                                File.SetAttributes(GetMetadataPath(_assetPath), FileAttributes.ReadOnly);

                                // noRead is true, so the reopen keeps the new in-memory document
                                // instead of loading the file again.
                                OpenAssetFiles(_assetPath, _openFlagsActual, true);
                            }
                            else if (!locked && _readOnlyFile)
                            {
                                // To unlock, the read-only bit is cleared while the handles are
                                // closed, then the files are reopened with the flags Open
                                // requested. The document is written at the next flush because it
                                // stays dirty.
                                _readOnlyFile = false;
                                _openFlagsActual = _openFlagsRequest;

                                CloseAssetFiles();

                                FileAttributes fa = File.GetAttributes(GetMetadataPath(_assetPath));

                                File.SetAttributes(GetMetadataPath(_assetPath), fa & ~ FileAttributes.ReadOnly);

                                OpenAssetFiles(_assetPath, _openFlagsActual, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MetadataException me = new MetadataException(e);
                        me.LogEntryPoint("AssetWriteFilter.Modify '{0}'", _assetPath);
                    }
                }
            }

            lock (_updateLock)
            {
                if (files_modified)
                {
                    _dirty   = true;
                    _qtDirty = true;
                }

                if (files_readonly)
                {
                    _dirty       = false;
                    _qtDirty     = false;
                    _lastFlush   = DateTime.Now;
                    _qtLastFlush = DateTime.Now;
                }

                _lastUpdate = DateTime.Now;
            }
        }
        /// <summary>
        /// Moves the asset folder to newAssetPath, adding the asset suffix if needed. When the
        /// folder name changes, the metadata, .mov and .mxf files inside are renamed to match. Only
        /// the primary user may call this. Before the move, a waiting reference build for this
        /// asset is dropped, the document is written and the files are closed. If the move fails,
        /// the files are reopened at the old path and the error is mapped from InnerError: the IO
        /// code means in use, the generic exception code means an illegal name, and anything else
        /// means already exists.
        /// </summary>
        public void Move(string userId, string newBinId, string newAssetPath)
        {
            lock (_metadataLock)
            {
                VerifyPrimaryUser(userId);

                using (Impersonator2 imp = _primaryUser.Impersonate())  // Impersonate the primary user
                {
                    lock (_pendingRefFileCreationList)
                    {
                        _pendingRefFileCreationList.Remove(this);
                    }

                    ValidateAssetPath(ref newAssetPath);

                    string oldName = Path.GetFileNameWithoutExtension(_assetPath);
                    string newName = Path.GetFileNameWithoutExtension(newAssetPath);
                    DirectoryInfo info = new DirectoryInfo(_assetPath);
                    string oldPath = Path.GetDirectoryName(_assetPath);
                    
                    try     // to rename the folder containing the asset
                    {
                        DoFlush();
                        CloseAssetFiles();
                        info.MoveTo(newAssetPath);
                    }
                    catch (Exception e)
                    {
                        OpenAssetFiles(_assetPath, _openFlagsActual, true);

                        MetadataException badOperation = new MetadataException(e);
                        badOperation.LogEntryPoint("AssetWriteFilter.Move '{0}' '{1}'", newBinId, newAssetPath);

                        if (badOperation.InnerError == HResultIO)
                        {
                            badOperation.ThrowError(ErrorInUse, "One or more files for '{0}' are in use", _assetPath);
                        }
                        else if (badOperation.InnerError == HResultException)
                        {
                            badOperation.ThrowError(ErrorIllegalName, "Ilegal file or directory name '{0}'", _assetPath); 
                        }
                        else
                        {
                            badOperation.ThrowError(ErrorAlreadyExists, "Asset '{0}' already exists", newAssetPath); 
                        }
                    }

                    // Names are compared without the suffix. For example, "Bin1\\Clip.cmf" moving
                    // to "Bin2\\Clip.cmf" keeps the inner file names.
                    if (oldName != newName)
                    {
                        // rename the metadata file within the asset
                        string oldMetadataFile = newAssetPath + "\\" + oldName + AssetWriteFilter.MetadataExtension;
                        string newMetadataFile = newAssetPath + "\\" + newName + AssetWriteFilter.MetadataExtension;
                        FileInfo metadataInfo = new FileInfo(oldMetadataFile);
                        metadataInfo.MoveTo(newMetadataFile);

                        // rename the quicktime file within the asset (if it exists)
                        if (File.Exists(newAssetPath + "\\" + oldName + AssetWriteFilter.QuickTimeExtension))
                        {
                            string oldQuicktimeFile = newAssetPath + "\\" + oldName + AssetWriteFilter.QuickTimeExtension;
                            string newQuicktimeFile = newAssetPath + "\\" + newName + AssetWriteFilter.QuickTimeExtension;
                            FileInfo quicktimeInfo = new FileInfo(oldQuicktimeFile);
                            quicktimeInfo.MoveTo(newQuicktimeFile);
                        }

                        // rename the mxf file within the asset (if it exists)
                        if (File.Exists(newAssetPath + "\\" + oldName + AssetWriteFilter.MxfExtension))
                        {
                            string oldMxfFile = newAssetPath + "\\" + oldName + AssetWriteFilter.MxfExtension;
                            string newMxfFile = newAssetPath + "\\" + newName + AssetWriteFilter.MxfExtension;
                            FileInfo mxfInfo = new FileInfo(oldMxfFile);
                            mxfInfo.MoveTo(newMxfFile);
                        }

                    }

                    // The document stays in memory because noRead is true. The dirty flags are
                    // cleared below because DoFlush has just written it.
                    OpenAssetFiles(newAssetPath, _openFlagsActual, true);

                    _assetPath = newAssetPath;
                }
            }

            lock (_updateLock)
            {
                _dirty       = false;
                _qtDirty     = false;
                _lastUpdate  = DateTime.Now;
            }
        }
        /// <summary>
        /// Opens the files as the given user with the requested flags, loads the document into
        /// memory and registers the user. The user becomes primary if the actual flags are
        /// read-write or exclusive. If a read-write request fails for any reason, the open is
        /// retried read-only. Any other failed request throws: ErrorAccessDenied for permission or
        /// missing-file errors, ErrorInUse otherwise. Returns true only when the requested flags
        /// were granted.
        /// </summary>
        public bool Open(UserProxy user, string assetPath, uint openFlags, bool reopen, out string xml)
        {
            lock (_metadataLock)
            {
                xml = string.Empty;
                _openFlagsRequest = openFlags;
                _openFlagsActual = openFlags;

                ValidateAssetPath(ref assetPath);

                if (!Directory.Exists(assetPath))
                {
                    string msg = string.Format("Asset '{0}' does not exist", assetPath);
                    MetadataException notExist = new MetadataException(msg, ErrorNotExist);
                    notExist.LogEntryPoint("AssetWriteFilter.Open '{0}'", assetPath);
                    notExist.ThrowError();
                }

                bool success = false;

                using (Impersonator2 imp = user.Impersonate())  // Impersonate the asset owner
                {
                    try     // to open the file with the incoming flags
                    {
                        OpenAssetFiles(assetPath, openFlags, false);
                        success = true;
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        // Only an exact PdrOpenReadWrite request can fall back. Exclusive,
                        // read-only or combined flags throw at once.
                        if (_openFlagsRequest != AssetWriteFilter.PdrOpenReadWrite)
                        {
                            MetadataException accessDenied = new MetadataException(uae);
                            accessDenied.LogEntryPoint("AssetWriteFilter.Open '{0}'", assetPath);
                            accessDenied.ThrowError(ErrorAccessDenied, uae.Message);
                        }
                        _openFlagsActual = AssetWriteFilter.PdrOpenReadOnly;
                    }
                    catch (FileNotFoundException fnfe)
                    {
                        if (_openFlagsRequest != AssetWriteFilter.PdrOpenReadWrite)
                        {
                            MetadataException fileNotFound = new MetadataException(fnfe);
                            fileNotFound.LogEntryPoint("AssetWriteFilter.Open '{0}'", assetPath);
                            fileNotFound.ThrowError(ErrorAccessDenied, fnfe.Message);
                        }
                        _openFlagsActual = AssetWriteFilter.PdrOpenReadOnly;
                    }
                    catch (Exception e)
                    {
                        if (_openFlagsRequest != AssetWriteFilter.PdrOpenReadWrite)
                        {
                            MetadataException notOpen = new MetadataException(e);
                            notOpen.LogEntryPoint("AssetWriteFilter.Open '{0}'", assetPath);
                            notOpen.ThrowError(ErrorInUse, e.Message);
                        }
                        _openFlagsActual = AssetWriteFilter.PdrOpenReadOnly;
                    }

                    // The fallback open uses PdrOpenReadOnly, and a failure there throws
                    // ErrorInUse.
                    if (!success)
                    {
                        try     
                        {
                            OpenAssetFiles(assetPath, _openFlagsActual, false);
                        }
                        catch (Exception e)
                        {
                            MetadataException notOpen = new MetadataException(e);
                            notOpen.LogEntryPoint("AssetWriteFilter.Open '{0}'", assetPath);
                            notOpen.ThrowError(ErrorInUse, e.Message);
                        }
                    }
                }


                xml = _doc.OuterXml;
                _assetPath = assetPath;

                // If writable reopen, reset the construction state as migh have left it
                // under construction after a crash.
                if (!reopen && _openFlagsActual == AssetWriteFilter.PdrOpenReadWrite)
                {
                    // Runs only when reopen is false and the asset is open read-write. Any
                    // Construction value other than DoneConstruction is set to DoneConstruction
                    // and written to disk, and a database update notice is posted so the database
                    // record matches.
                    XmlElement asset = (XmlElement)_doc.SelectSingleNode("Asset/Attributes");

                    if (asset != null)
                    {
                        string construction = asset.GetAttribute("Construction");

                        if (construction != "DoneConstruction")      
                        {
                            LogAccess.LogMsg("'{0}' resetting construction state on re-open", _assetPath);
                            asset.SetAttribute("Construction", "DoneConstruction");
                            DoFlush();

                            // and update the date base
                            XmlDocument notification = new XmlDocument();
                            XmlElement notice = (XmlElement)_doc.SelectSingleNode("Asset");
                            XmlElement update = notification.CreateElement("ns:Notice");
                            update.SetAttribute("ClientId", "MetadataSrv");
                            update.SetAttribute("DatasetName", notice.GetAttribute("DatasetName"));
                            // Single quotes in the id are doubled so the value stays inside the
                            // SQL string literal; for example, O'Hara becomes O''Hara.
                            update.SetAttribute("sql", string.Format("update Movie set construction='DoneConstruction' where id='{0}'", notice.GetAttribute("AssetId").Replace("'", "''")));
                            notification.AppendChild(update);
                            string xmlNotice = notification.OuterXml;    
                            DBCoreAccess.PostUpdate(xmlNotice);
                        }
                    }
                }
            }

            // A client already registered is only logged, so its primary status does not change on
            // a repeated Open.
            lock (_userMap)
            {
                if (!_userMap.ContainsKey(user.ClientId))
                {
                    _userMap.Add(user.ClientId, user);

                    if ((_openFlagsActual == AssetWriteFilter.PdrOpenReadWrite) || 
                        (_openFlagsActual == AssetWriteFilter.PdrOpenExclusive))
                    {
                        _primaryUser = user;
                    }
                }
                else
                {
                    LogAccess.LogMsg("AssetWriteFilter.Open '{0}' already in list", user.ClientId);
                }
            }

            return (_openFlagsRequest == _openFlagsActual);
        }
        /// <summary>
        /// Any client that has opened the asset may read. valid is true only when the reported size
        /// is positive; otherwise data is returned as the call left it.
        /// </summary>
        public object ReadAttachment(string userId, string attachmentId, out bool valid)
        {
            object data = null;
            valid = false;
            
            try
            {
                VerifyUser(userId);
                
                lock (_metadataLock)
                {
                    int size = 0;
                    OpenAttachmentFile();
                    DBCoreAccess.ReadAttachment(_attachmentPath, attachmentId, out data, out size);
                    if (size > 0) valid = true;
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.ReadAttachment '{0}' '{1}'", _attachmentPath, attachmentId);
                me.ThrowError();
            }

            return data;
        }
        /// <summary>
        /// Renames the asset folder within its parent as the primary user, following the same
        /// flush, close, move and error mapping as Move. For example, newName "Take2" gives
        /// "&lt;parent&gt;\\Take2.cmf" containing "Take2.xml". The inner files are always renamed.
        /// Unlike Move, the reopen reloads the document and thumbnail from disk.
        /// </summary>
        public void Rename(string userId, string newName)
        {
            lock (_metadataLock)
            {
                VerifyPrimaryUser(userId);

                using (Impersonator2 imp = _primaryUser.Impersonate())  // Impersonate the primary user
                {
                    lock (_pendingRefFileCreationList)
                    {
                        _pendingRefFileCreationList.Remove(this);
                    }
                    
                    DirectoryInfo info = new DirectoryInfo(_assetPath);

                    string oldName = Path.GetFileNameWithoutExtension(_assetPath);
                    string oldPath = Path.GetDirectoryName(_assetPath);
                    // The suffix is added by ValidateAssetPath, so newName is joined to the parent
                    // folder without one.
                    string newPath = oldPath + "\\" + newName;
                    ValidateAssetPath(ref newPath);
                    
                    try     // to rename the folder containing the asset
                    {
                        DoFlush();
                        CloseAssetFiles();
                        info.MoveTo(newPath);
                    }
                    catch (Exception e)
                    {
                        OpenAssetFiles(_assetPath, _openFlagsActual, false);
                        MetadataException badOperation = new MetadataException(e);
                        badOperation.LogEntryPoint("AssetWriteFilter.Rename '{0}'", newName);

                        if (badOperation.InnerError == HResultIO)
                        {
                            badOperation.ThrowError(ErrorInUse, "One or more files for '{0}' are in use", _assetPath);
                        }
                        else if (badOperation.InnerError == HResultException)
                        {
                            badOperation.ThrowError(ErrorIllegalName, "Ilegal file or directory name '{0}'", _assetPath); 
                        }
                        else
                        {
                            badOperation.ThrowError(ErrorAlreadyExists, "Asset '{0}' already exists", newPath); 
                        }
                    }

                    // rename the metadata file within the asset
                    string oldMetadataFile = newPath + "\\" + oldName + AssetWriteFilter.MetadataExtension;
                    string newMetadataFile = newPath + "\\" + newName + AssetWriteFilter.MetadataExtension;
                    FileInfo metadataInfo = new FileInfo(oldMetadataFile);
                    metadataInfo.MoveTo(newMetadataFile);

                    // rename the quicktime file within the asset (if it exists)
                    string oldQuicktimeFile = newPath + "\\" + oldName + AssetWriteFilter.QuickTimeExtension;
                    if (File.Exists(oldQuicktimeFile))
                    {
                        string newQuicktimeFile = newPath + "\\" + newName + AssetWriteFilter.QuickTimeExtension;
                        FileInfo quicktimeInfo = new FileInfo(oldQuicktimeFile);
                        quicktimeInfo.MoveTo(newQuicktimeFile);
                    }
                    
                    // rename the mxf file within the asset (if it exists)
                    string oldMxfFile = newPath + "\\" + oldName + AssetWriteFilter.MxfExtension;
                    if (File.Exists(oldMxfFile))
                    {
                        string newMxfFile = newPath + "\\" + newName + AssetWriteFilter.MxfExtension;
                        FileInfo mxfInfo = new FileInfo(oldMxfFile);
                        mxfInfo.MoveTo(newMxfFile);
                    }

                    OpenAssetFiles(newPath, _openFlagsActual, false);

                    _assetPath = newPath;
                }
            }

            lock (_updateLock)
            {
                _dirty       = false;
                _qtDirty     = false;
                _lastUpdate  = DateTime.Now;
            }
        }
        /// <summary>
        /// Only the primary user may set the thumbnail. It writes the image to Thumb.jpg in the
        /// asset folder: the file is created on the first call, and later calls write again from
        /// the start of the open stream. The image array is then cached for GetThumbnail.
        /// </summary>
        public void SetThumbnail(string userId, byte[] image)
        {
            lock (_metadataLock)
            {
                VerifyPrimaryUser(userId);

                using (Impersonator2 imp = _primaryUser.Impersonate())  // Impersonate the primary user
                {
                    if (_jpegFile == null)
                    {
                        string path = GetThumbnailPath(_assetPath);
                        _jpegFile = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                        FileMethods.RealTimeIO(_jpegFile.SafeFileHandle);
                    }
                    else
                    {
                        _jpegFile.Seek(0, SeekOrigin.Begin);
                    }

                    _jpegFile.Write(image, 0, image.Length);
                    _jpegFile.Flush();
                    _thumbnail = new byte[image.Length];
                    _thumbnail = image;
                }
            }
        }
        /// <summary>
        /// Reads the thumbnail straight from disk without an open instance. FileShare.ReadWrite
        /// lets this succeed while an instance holds the file open for writing. Returns false when
        /// there is no thumbnail file.
        /// </summary>
        public static bool TryGetThumbnail(UserProxy user, string assetPath, out byte[] thumbnail)
        {
            bool valid = false;
            thumbnail  = null;

            string path = GetThumbnailPath(assetPath);
            if (File.Exists(path))
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    FileMethods.RealTimeIO(fs.SafeFileHandle);
                    thumbnail = new byte[fs.Length];
                    fs.Read(thumbnail, 0, thumbnail.Length);
                }
                valid = true;
            }

            return valid;
        }
        /// <summary>
        /// Only the primary user may write. The attachments database is opened on first use, and
        /// any failure is rethrown as a MetadataException.
        /// </summary>
        public void WriteAttachment(string userId, string attachmentId, object data)
        {
            try
            {
                VerifyPrimaryUser(userId);
                
                lock (_metadataLock)
                {
                    OpenAttachmentFile();
                    DBCoreAccess.WriteAttachment(_attachmentPath, attachmentId, data);
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.WriteAttachment '{0}' '{1}'", _attachmentPath, attachmentId);
                me.ThrowError();
            }
        }
        #endregion


        #region Private Methods

        /// <summary>
        /// Releases the metadata and thumbnail handles and closes the attachments database. It
        /// writes nothing, so callers run DoFlush first when changes must be kept. The in-memory
        /// document and thumbnail bytes stay as they are.
        /// </summary>
        private void CloseAssetFiles()
        {
            if (_xmlFile != null)
            {
                _xmlFile.Close();
                _xmlFile = null;
            }

            if (_jpegFile != null)
            {
                _jpegFile.Close();
                _jpegFile = null;
            }

            if (_attachmentPath != string.Empty)
            {
                DBCoreAccess.Close(_attachmentPath);
                _attachmentPath = string.Empty;
            }
        }
        /// <summary>
        /// Rewrites the whole document from offset zero, then truncates the file to the written
        /// length so a shorter document leaves no old tail behind. It does nothing while the file
        /// is closed. A failure is logged and _dirty is set again so a later Flush retries.
        /// </summary>
        private void DoFlush()
        {
            try
            {
                if (_xmlFile != null)
                {
                    _xmlFile.Seek(0, SeekOrigin.Begin);
                    _doc.Save(_xmlFile);
                    _xmlFile.Flush();
                    _xmlFile.SetLength(_xmlFile.Position);
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DoFlush '{0}'",_assetPath);
                lock (_updateLock) { _dirty = true; }
            }
        }

        /// <summary>
        /// Reads the ReferenceFileType value from the MAN key under the local machine hive. It
        /// returns QTReferenceFile when the key or value is missing, or when reading or casting the
        /// value throws, for example because the value is not a DWORD.
        /// </summary>
        private static int GetReferenceFileType()
        {
            int iReturn;
            RegistryKey key = null;
            object obtype = null;

            try
            {
                // first check to see if MAN is present on the system. If it is, we want to 
                // use the hkey local machine value for reference file type to choose between
                // quicktime and mxf reference files.
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN");
                if (key == null)
                {
                    LogAccess.WarningMsg("Failed to get reference file type from registry. The default type Quicktime reference file will be used.");
                    return QTReferenceFile;
                }
                obtype = key.GetValue("ReferenceFileType");
                if (obtype == null)
                {
                    LogAccess.WarningMsg("Failed to get reference file type from registry. The default type Quicktime reference file will be used.");
                    return QTReferenceFile;
                }
                key.Close();
                iReturn = (int)(obtype);
                return iReturn;
              }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("Exception in AssetWriteFilter.GetReferenceFileType: {0}", e.Message);
                return QTReferenceFile;
            }
        }
        
        /// <summary>
        /// Queues this asset once and wakes the worker; in emulator mode it does nothing. The
        /// worker builds the file later from whatever the document holds at that time.
        /// </summary>
        private void DoRefFileFlush()
        {
            try
            {
                if (!MetadataServer.IsEmulator)   // Skip quicktime creation in emulator
                {
                    lock (_pendingRefFileCreationList)
                    {
                        if (!_pendingRefFileCreationList.Contains(this))
                        {
                            _pendingRefFileCreationList.Add(this);
                        }
                    }
                    _pendingRefFileEvent.Set();   // Tell the quicktime creator thread there is something to do
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DoQTFlush '{0}'", _assetPath);
            }
        }

        /// <summary>
        /// Body of the reference-file worker thread. The file type is read once, when the thread
        /// starts, and an unknown type ends the thread, so queued assets are then never processed.
        /// For MXF, a single generator object is created and reused. On each wake the list is
        /// drained: the oldest entry is taken under the lock and built outside it. Exceptions are
        /// swallowed and the loop moves on to the next entry.
        /// </summary>
        private static void DoRefFileCreation()
        {
            int iReferenceFileType = GetReferenceFileType();
            MxfRefFileGenObjClass pDLL = null;
            
            if ((iReferenceFileType != MxfReferenceFile) && (iReferenceFileType != QTReferenceFile))
            {
                return;
            }
            else if (iReferenceFileType == MxfReferenceFile)
            {
                pDLL = new MxfRefFileGenObjClass();
            }
        
            while (true)
            {
                _pendingRefFileEvent.WaitOne();  // Event indicating there is work to do

                while (true)    // Keep checking until all work items are consumed
                {
                    try
                    {
                        string assetPath = string.Empty;
                        XmlDocument assetXml = null;
                        lock (_pendingRefFileCreationList)
                        {
                            if (_pendingRefFileCreationList.Count > 0)
                            {
                                // Recording the working asset under the lock lets Delete see that
                                // a build is running for its path and abort it.
                                _workingRefFileAsset = _pendingRefFileCreationList[0];
                                _pendingRefFileCreationList.RemoveAt(0);
                                assetPath = _workingRefFileAsset.AssetPath;
                                assetXml = _workingRefFileAsset.AssetXmlDocument;
                            }
                            else
                            {
                                break;  // Out of work, so sleep till there is more
                            }
                        }

                        if (assetPath != string.Empty && assetXml != null)
                        {
                            if (iReferenceFileType == QTReferenceFile)
                            {
                                XmlToQt.Instance.SummitCreateQtMovieFromXml(assetPath, assetXml);
                            }
                            else if (iReferenceFileType == MxfReferenceFile)
                            {
                                string xml = assetXml.InnerXml;
                                pDLL.CreateReferenceFile2(ref assetPath, ref xml);
                            }
                        }

                        // Clearing the working asset and setting the event releases a Delete
                        // waiting on an abort. For QuickTime, the abort request is also reset so
                        // the next build runs normally.
                        lock (_pendingRefFileCreationList)
                        {
                            _workingRefFileAsset = null;
					        if (iReferenceFileType == QTReferenceFile)
					        {
                                XmlToQt.AbortQtInProgress(false);
					        }
                            
                            _refFileAbortFinished.Set();
                        }
                    }
                    catch (Exception)
                    {
                        // File stream may have gone away while we were using it, so just go back to sleep and try again.
                    }
                }
            }
        }
        /// <summary>
        /// Body of the proxy-deletion thread, which wakes every five seconds. Each queued folder is
        /// deleted under _proxyDeleteUser, and paths that no longer exist are dropped. Folders that
        /// still exist after a failed delete are collected and put back after the pass, so they are
        /// retried on the next wake rather than in a tight loop.
        /// </summary>
        private static void DoProxyDeletion()
        {
            Queue<string> retries = new Queue<string>();

            while (true)
            {
                try
                {
                    while (_pendingProxyDeletes.Count > 0)
                    {
                        string proxyPath = null;
                        UserProxy user = null;

                        lock (_pendingProxyDeletes)
                        {
                            if (_pendingProxyDeletes.Count > 0)
                            {
                                proxyPath = _pendingProxyDeletes.Dequeue();
                            }
                            user = _proxyDeleteUser;
                        }

                        if (user != null && proxyPath != null)
                        {
                            using (Impersonator2 imp = user.Impersonate())
                            {
                                try
                                {
                                    if (Directory.Exists(proxyPath))
                                    {
                                        DirectoryInfo info = new DirectoryInfo(proxyPath);
                                        info.Delete(true);
                                    }
                                }
                                catch (Exception)
                                {
                                    if (Directory.Exists(proxyPath))
                                    {
                                        retries.Enqueue(proxyPath);
                                    }
                                }
                            }
                        }
                    }

                    // Queue retries for later.
                    lock (_pendingProxyDeletes)
                    {
                        while (retries.Count > 0)
                        {
                            _pendingProxyDeletes.Enqueue(retries.Dequeue());
                        }
                    }
                }
                catch (Exception e)
                {
                    LogAccess.WarningMsg("Exception in AssetWriteFilter.DoProxyDeletion: {0}", e.Message);
                }

                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// For example, "D:\\Bin\\Clip" gives "D:\\Bin\\Clip.cmf\\Clip.xml", because
        /// GetFileNameWithoutExtension strips ".cmf".
        /// </summary>
        private static string GetMetadataPath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);

            string strippedFileName = Path.GetFileNameWithoutExtension(assetPath);
            return assetPath + "\\" + strippedFileName + AssetWriteFilter.MetadataExtension;
        }
        /// <summary>
        /// Builds the path the same way as GetMetadataPath with the .mov extension, for example
        /// "Clip.cmf\\Clip.mov".
        /// </summary>
        private static string GetQuickTimePath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);

            string strippedFileName = Path.GetFileNameWithoutExtension(assetPath);
            return assetPath + "\\" + strippedFileName + AssetWriteFilter.QuickTimeExtension;
        }

        /// <summary>
        /// Builds the path the same way as GetMetadataPath with the .mxf extension, for example
        /// "Clip.cmf\\Clip.mxf".
        /// </summary>
        private static string GetMxfPath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);

            string strippedFileName = Path.GetFileNameWithoutExtension(assetPath);
            return assetPath + "\\" + strippedFileName + AssetWriteFilter.MxfExtension;
        }

        /// <summary>
        /// Every asset's thumbnail has the fixed name Thumb.jpg, whatever the folder is called.
        /// </summary>
        private static string GetThumbnailPath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);
            return assetPath + "\\Thumb" + AssetWriteFilter.ThumbnailExtension;
        }
        /// <summary>
        /// Chooses access and sharing from the flag bits. With the read-only bit, it opens for
        /// reading and shares read-write, or read only when the file is locked. With the exclusive
        /// bit, it shares nothing. Otherwise it opens read-write and shares reading only. A locked
        /// metadata file always gets read access. With noRead false, the document and thumbnail are
        /// loaded from the open streams. The thumbnail is opened only if it exists.
        /// </summary>
        private void OpenAssetFiles(string assetPath, uint openFlags, bool noRead)
        {
            FileShare fileShare;
            FileAccess fileAccess;
            
            string metadataPath = GetMetadataPath(assetPath);
            // _readOnlyFile is refreshed from the file attribute on every open, so it follows any
            // outside change to the lock.
            _readOnlyFile = ((File.GetAttributes(metadataPath) & FileAttributes.ReadOnly) != 0) ? true : false;

            if ((openFlags & PdrOpenReadOnly) != 0)
            {
                fileAccess = FileAccess.Read;
                fileShare  = (_readOnlyFile) ? FileShare.Read : FileShare.ReadWrite;
            }
            else if ((openFlags & PdrOpenExclusive) != 0)
            {
                fileAccess = (_readOnlyFile) ? FileAccess.Read : FileAccess.ReadWrite;
                fileShare  = FileShare.None;
            }
            else
            {
                fileAccess = (_readOnlyFile) ? FileAccess.Read : FileAccess.ReadWrite;
                fileShare  = FileShare.Read;
            }

            _xmlFile = new FileStream(metadataPath, FileMode.Open, fileAccess, fileShare);
            FileMethods.RealTimeIO(_xmlFile.SafeFileHandle);

            if (!noRead)    // open the files and read the xml into the DOM
            {
                _doc.Load(_xmlFile);
            }

            string thumbPath = GetThumbnailPath(assetPath);
            if (File.Exists(thumbPath))
            {
                // This compares for exact equality rather than testing the bit. So under
                // PdrOpenMultiple the metadata opens read-only, but the thumbnail opens
                // read-write.
                FileAccess jpegAccess = (openFlags == PdrOpenReadOnly) ? FileAccess.Read : FileAccess.ReadWrite;    // Don't make readonly above persist for thumbnail creation
                FileShare jpegShare = FileShare.ReadWrite;      // Can share with other users does not need to be readonly
                _jpegFile = new FileStream(thumbPath, FileMode.Open, jpegAccess, jpegShare);
                FileMethods.RealTimeIO(_jpegFile.SafeFileHandle);
                if (!noRead)    // read the thumbnail into memory
                {
                    _thumbnail = new byte[_jpegFile.Length];
                    _jpegFile.Read(_thumbnail, 0, _thumbnail.Length);
                }
            }
        }
        /// <summary>
        /// Opens attachments.db in the asset folder if it exists, or creates it, once per open
        /// period. A non-empty _attachmentPath records that it is open.
        /// </summary>
        private void OpenAttachmentFile()
        {
            if (_attachmentPath == string.Empty)
            {
                _attachmentPath = _assetPath + "\\attachments.db";

                if (DBCoreAccess.Exists(_attachmentPath))
                {
                    DBCoreAccess.Open(_attachmentPath);
                }
                else
                {
                    DBCoreAccess.CreateAttachmentsDB(_attachmentPath);
                }

                DBCoreAccess.RealTimeIO(_attachmentPath);
            }
        }

        /// <summary>
        /// Resolves both paths in full and compares them by prefix, with a trailing backslash added
        /// to the root. This way "D:\\Clip.cmf2\\a.wav" does not count as inside "D:\\Clip.cmf",
        /// and a name like "..\\a.wav" resolves outside and fails.
        /// </summary>
        private bool IsInAssetFolder(string path)
        {
            string root = Path.GetFullPath(_assetPath).TrimEnd('\\') + "\\";
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The check ignores letter case: "Clip.CMF" is left as it is, while "Clip" becomes
        /// "Clip.cmf".
        /// </summary>
        private static void ValidateAssetPath(ref string assetPath)
        {
            if (!assetPath.ToLower().EndsWith(AssetWriteFilter.AssetExtension))
            {
                assetPath += AssetWriteFilter.AssetExtension;
            }
        }
        /// <summary>
        /// Throws ErrorNotOpened when the client never opened the asset, and ErrorNoAccess when it
        /// opened the asset but is not the primary user. Both checks run under the _userMap lock.
        /// </summary>
        private void VerifyPrimaryUser(string userId)
        {
            lock (_userMap)
            {
                if (!_userMap.ContainsKey(userId))
                {
                    string msg = string.Format("Client '{0}' has not opened '{1}'", userId, _assetPath);
                    MetadataException notOpen = new MetadataException(msg, ErrorNotOpened);
                    notOpen.LogEntryPoint("AssetWriteFilter.ValidatePrimaryUser '{0}'", userId);
                    notOpen.ThrowError();
                }

                if (_primaryUser == null || _primaryUser.ClientId != userId)
                {
                    UserProxy user = _userMap[userId];
                    string msg = string.Format("'{0}/{1}' does not have write access to '{2}'", user.Machine, user.Name, _assetPath);
                    MetadataException noAccess = new MetadataException(msg, ErrorNoAccess);
                    noAccess.LogEntryPoint("AssetWriteFilter.ValidatePrimaryUser '{0}'", userId);
                    noAccess.ThrowError();
                }
            }
        }
        /// <summary>
        /// Checks registration only, so read-only clients pass. An unknown client gets
        /// ErrorNoAccess.
        /// </summary>
        private void VerifyUser(string userId)
        {
            bool exists = false;

            lock (_userMap)
            {
                exists = _userMap.ContainsKey(userId);
            }

            if (!exists)
            {
                string msg = string.Format("Client '{0}' did not open '{1}'", userId, _assetPath);
                MetadataException noAccess = new MetadataException(msg, ErrorNoAccess);
                noAccess.LogEntryPoint("AssetWriteFilter.VerifyUser '{0}'", userId);
                noAccess.ThrowError();
            }
        }
        #endregion

    }
}
