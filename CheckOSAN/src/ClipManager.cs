using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.MediaMgr;

namespace CheckOSAN
{
    /// <summary>
    /// Holds a clip's names and ids, fixed at construction. Clips found on disk carry null Id and
    /// BinId.
    /// </summary>
    public class Clip
    {
        private string _binId;
        private string _binName;
        private string _clipName;
        private string _id;
        
        public string BinName
        {
            get { return _binName; }
        }
        
        public string BinId
        {
            get { return _binId; }
        }

        public string ClipName
        {
            get { return _clipName; }
        }

        public string Id
        {
            get { return _id; }
        }

        public Clip(string clipName, string binName, string id, string binId)
        {
            _clipName = clipName;
            _binName = binName;
            _id = id;
            _binId = binId;
        }
    }

    /// <summary>
    /// Singleton servicing all of the advantage database interactions for the command-line tool.
    /// </summary>
    public class ClipManager
    {
        static ClipManager _instance;

        private List<Clip> _clipListFromDatabase;
        private List<Clip> _clipListFromFileSystem;

        private AppServerMgrProxy _appServerMgrProxy;
        private IAppServer _iAppServer;
        private IMediaMgr _mediaMgr;

        /// <summary>
        /// Set by CreateApiConnection from the server's first volume. MediaRoot and the database
        /// asset paths depend on it, so connect before calling Init.
        /// </summary>
        public static string Volume { get; set; }

        /// <summary>
        /// Gets the path to the media directory.
        /// </summary>
        public static string MediaRoot
        {
            get { return Volume + @"\media"; }
        }

        /// <summary>
        /// Gets the singleton instance of the ClipManager class.
        /// </summary>
        public static ClipManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Created on first access and shared by both checkers, so they see the same
                    // cached lists.
                    _instance = new ClipManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Connects to a server via the ACE API.
        /// </summary>
        /// <param name="hostName">The hostname of the server to connect to.</param>
        /// <param name="userName">User name on server.</param>
        /// <param name="password">Password.</param>
        /// <param name="domain">Domain.</param>
        /// <param name="encrypted">Indicates whether password is encrypted or not.</param>
        /// <returns>Whether or not the connection was successful.</returns>
        public bool CreateApiConnection(string hostName, string userName, string password, string domain, bool encrypted)
        {
            bool connected = false;
            try
            {
                Print("Connecting to host {0}...", hostName);

                //Create the API connection & connect
                _appServerMgrProxy = new AppServerMgrProxy();
                _appServerMgrProxy.SetHost(hostName);
                // Credentials are set only when at least one of the three is given. The missing
                // ones then fall back to a default user name and password and an empty domain.
                // With none given, no credentials are passed to the proxy.
                if (!String.IsNullOrEmpty(userName) ||
                    !String.IsNullOrEmpty(password) ||
                    !String.IsNullOrEmpty(domain))
                {
                    if (String.IsNullOrEmpty(userName))
                        userName = "administrator";
                    if (String.IsNullOrEmpty(password))
                        password = "<default-password>";
                    if (String.IsNullOrEmpty(domain))
                        domain = "";
                    _appServerMgrProxy.SetUserCredentials(userName, password, domain, encrypted);
                }

                if (!_appServerMgrProxy.Connect())
                {
                    Print("*** Unable to connect to host {0}. Please make sure AppService is running.", hostName);
                    return false;
                }

                //Generate the app id & channel name since we're creating a new connection
                string appId = Dns.GetHostName() + "_CheckOSAN";
                string channelName = "CheckOSAN";

                //Create a new app server object
                bool connectedDefaultChannel = false;
                _iAppServer = _appServerMgrProxy.CreateAppServer(appId, channelName, ref connectedDefaultChannel);

                // create an interface to the MediaMgr instance on the AppServer
                _mediaMgr = _iAppServer.CreateMediaMgr(channelName);

                Volume = GetVolume();

                connected = true;
            }
            catch (Exception e)
            {
                Print("*** Error connecting to host: {0}", e.Message);
                connected = false;
            }
            return connected;
        }

        private string GetVolume()
        {
            string volume;
            int count = 0;

            int res = _mediaMgr.EnumerateVolumes(ref count);
            object tracks = new object();
            _mediaMgr.GetResultProperty(res, "DatasetName", 0, 1, ref count, ref tracks);
            _mediaMgr.CloseResults(res);

            // A single result can come back as a bare value rather than an array, so it is wrapped
            // before indexing.
            object[] trackArray = tracks is object[] ? (object[])tracks : new object[] { tracks };

            // Only the first volume's dataset name is used.
            volume = (string)trackArray[0];
            return volume;
        }

        /// <summary>
        /// Tracks whether the database needs to be refreshed or not.
        /// </summary>
        private bool _modified = true;
        public bool Modified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        /// <summary>
        /// Gets the list of movies in the  database.
        /// </summary>
        public List<Clip> ClipListFromDatabase
        {
            get { return _clipListFromDatabase; }
        }

        /// <summary>
        /// Gets the list of movies found in the file system.
        /// </summary>
        public List<Clip> ClipListFromFilesystem
        {
            get { return _clipListFromFileSystem; }
        }

        /// <summary>
        /// Initializes the movie lists.
        /// </summary>
        public void Init()
        {
            //Error checking
            if (!Directory.Exists(MediaRoot))
            {
                // Fail throws, so Init stops here before any list is built and Modified stays
                // true.
                Fail("Error, directory '{0}' does not exist.", MediaRoot);
            }
            
            //Create movie lists from database and filesystem
            Print("Building list of clips from database...");
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            // The watch is reset before each phase, so each printed time covers only that phase.
            watch.Reset();
            watch.Start();
            _clipListFromDatabase = BuildClipListFromDatabase();
            Print("{0} clips in database  [elapsed time: {1}ms]", _clipListFromDatabase.Count, watch.ElapsedMilliseconds);
            
            Print("Building list of clips from file system...");
            watch.Reset();
            watch.Start();
            _clipListFromFileSystem = BuildClipListFromFileSystem(MediaRoot);
            Print("{0} clips in filesystem [elapsed time: {1}ms]", _clipListFromFileSystem.Count, watch.ElapsedMilliseconds);

            // Cleared only after both lists are built, so a failure part way leaves the lists
            // marked for reload.
            Modified = false;
        }

        public void ShutDown()
        {
            // The media manager was created through the app server, so it is released before that
            // connection closes.
            if (_mediaMgr != null)
            {
                ((IDisposable)_mediaMgr).Dispose();
                _mediaMgr = null;
            }

            if (_iAppServer != null)
            {
                _iAppServer.CloseConnection();
                _iAppServer = null;
            }
        }

        /// <summary>
        /// Builds a list of movies in the  SQL database.
        /// </summary>
        /// <returns>A list of strings containing the movie names, as well as their paths and EDL references.</returns>
        private List<Clip> BuildClipListFromDatabase()
        {
            //Find all assests
            int assetQuery = 0;
            int results = 0;
            // The '%' pattern matches every name, so all assets are selected.
            assetQuery = _mediaMgr.SelectAssets("name LIKE '%'", ref results);

            //Set up the loop variables
            List<Clip> clipList = new List<Clip>();
            int start = 0;
            // Page size. The loop below stops once a page returns fewer than this many rows.
            int count = 100;

            //Get the result properties
            int numRetrieved = 0;
            object fields = new object();
            if (results > 0)
            {
                do
                {
                    _mediaMgr.GetResultProperty(assetQuery, "Name+MovieId+Bin+BinId", start, count, ref numRetrieved, ref fields);
                    start += count;

                    // A single row may arrive unwrapped, so it is put in an array first.
                    foreach (object oClip in (object[])(fields is object[] ? (object[])fields : new object[] { fields }))
                    {
                        // Field order follows the requested "Name+MovieId+Bin+BinId" property
                        // list.
                        object[] oClipArr = oClip as object[];
                        string clipName = (string)oClipArr[0];
                        
                        string id = (string)oClipArr[1];
                        string binName = (string)oClipArr[2];
                        string binId = (string)oClipArr[3];
                        Clip c = new Clip(clipName, binName, id, binId);

                        clipList.Add(c);
                    }
                }
                while (numRetrieved == count);
            }
            // Closed even when the query found nothing.
            _mediaMgr.CloseResults(assetQuery);
            return clipList;
        }

        /// <summary>
        /// Uses a recursive algorithm to find all of the movies within a directory.
        /// This algorithm attempts to locate ALL folders in the given directory structure that
        /// have a name that ends with '.cmf'; therefore, if the directory structure contains
        /// folders that AREN'T actually clip/movie folders, they may appear in the directory
        /// listing.
        /// </summary>
        /// <param name="rootPath">The path to iterate over.</param>
        /// <returns>A linked list of strings containing the movies' clip names and their respective paths.</returns>
        private List<Clip> BuildClipListFromFileSystem(string rootPath)
        {
            //Create a new list
            List<Clip> clipList = new List<Clip>();

            //Iterate over directories
            string[] dirList = Directory.GetDirectories(rootPath);
            foreach (string path in dirList)
            {
                // .cmf folders directly under MediaRoot are searched into, not taken as clips, so
                // every clip lies in at least one bin. Any other folder is recursed into; a .cmf
                // folder never is.
                if (path.EndsWith(".cmf") && rootPath != MediaRoot)
                {// Is a regular old folder
                    //Get the directory names
                    string clipName = Path.GetFileName(path);
                    // Only the last extension is cut, so "a.b.cmf" gives clip "a.b".
                    clipName = clipName.Substring(0, clipName.LastIndexOf('.'));

                    string binName = Path.GetDirectoryName(path);
                    // Strips MediaRoot and its separator. For example, MediaRoot\news\local\a.cmf
                    // gives bin "news/local", in the same form as database bin names.
                    binName = binName.Substring(MediaRoot.Length + 1);
                    binName = binName.Replace('\\', '/');

                    clipList.Add(new Clip(clipName, binName, null, null));
                }
                else
                {//Possible movie folder; need to search subfolders
                    List<Clip> subList = BuildClipListFromFileSystem(path);
                    clipList.AddRange(subList);
                }
            }
            
            return clipList;
        }

        private void Print(string text, params object[] args)
        {
            Logger.Instance.Print(text, args);
        }

        /// <summary>
        /// Prints the error, then throws an exception.
        /// </summary>
        private void Fail(string text, params object[] args)
        {
            string errorMessage = string.Format(text, args);
            Print("*** {0}", errorMessage);
            throw new Exception(errorMessage);
        }

        /// <summary>
        /// Deletes a clip from the Advantage database.
        /// </summary>
        /// <param name="clipPath">The path to the clip within the database, such as "screen/1st and 10/local/OpusHD/1st_and_10.cmf".</param>
        /// <returns>True if the delete is successful, otherwise false.</returns>
        public bool DeleteClipFromDatabase(string clipPath)
        {
            // For example, Volume "V" and clipPath "news/a" give "edl/cmf//local/V/news/a".
            string clipToErase = "edl/cmf//local/" + Volume + "/" + clipPath;
            
            try
            {
                // check if the asset actually exists
                if (_mediaMgr.AssetExists(clipToErase))
                {
                    // Actually whack the asset
                    _mediaMgr.DeleteAsset(clipToErase);
                }
                else
                {
                    Print("   - Clip '{0}' does not exist in database", clipToErase);
                    // Returns false when the asset is missing or the call throws, and true only
                    // after DeleteAsset returns.
                    return false;
                }
                
                Print("   - Successfully deleted {0}", clipToErase);
                return true;
            }
            catch (Exception e)
            {
                Print("*** Exception deleting {0}: {1}", clipToErase, e.Message);
                return false;
            }
        }
    }
}
