/*
 * Runs the catch-server ingest service. The constructor checks a license, binds logging, the media
 * manager and the transfer queue, reads bin names and capacity from the XML configuration, makes
 * sure both bins exist, then creates a monitor and an engine for each System entry. Two background
 * threads then loop for the life of the process: one trims the catch-server bin when it holds more
 * clips than the capacity, the other rereads the configuration every 10 seconds and adds or
 * removes monitors and engines to match it. m_serverMap, m_serverInfo and m_engines are shared
 * between those threads and callers, and changes after construction lock the collection itself.
 * IngestAsset queues file transfers into the catch-server bin.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.Collections;

using Interop.LicenseServer;

using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;
using IxmeZo.Mseries.TransferQueue;

//
// CatchServerObj
//
namespace CatchServerObj
{
   public class CatchServerObj
   {
      /// <summary>
      /// Name for the app-server log, and the Windows event-log source used when no log exists.
      /// </summary>
      private const string CATCH_SERVER_ENGINE = "CatchServerEngine";
      /// <summary>
      /// Read at startup by GetConfiguration and GetServerInfo, and again on every pass of the
      /// configuration thread.
      /// </summary>
      private const string CATCH_SERVER_MONITOR_CONFIG_FILE = "C:\\profile\\config\\CatchServerMonitorConfig.xml";
      /// <summary>
      /// Element under which CatchServerBin, ShallowCopyBin and Capacity are looked up.
      /// </summary>
      private const string DEFAULT_K2DG_SETTINGS = "K2";
      /// <summary>
      /// Partition segment put into every destination path built by IngestAsset.
      /// </summary>
      private const string EXCEPTION_FILE_PARTITION = "V:";
      /// <summary>
      /// Milliseconds: the short wait after a trim, so the bin is checked again soon;
      /// THREAD_IDLE_DURATION is the wait when under capacity, UPDATE_GAP_DURATION the wait between
      /// configuration rereads.
      /// </summary>
      private const int CLIP_WAIT_DURATION = 2500;
      private const int THREAD_IDLE_DURATION = 15000;
      private const int UPDATE_GAP_DURATION = 10000;

      /// <summary>
      /// Null when CreateLog failed; both log helpers check it before use.
      /// </summary>
      private IAppServerLog m_logger;
      private IXfrQueue m_iXfrQueue;
      private IMediaMgr m_iMediaMgr;

      private string m_catchServerBin;
      private string m_shallowCopyBin;
      
      /// <summary>
      /// Clip count above which the bin monitor thread removes old clips; falls back to
      /// Utils.DEFAULT_CAPACITY when the setting is missing or not a number.
      /// </summary>
      private int m_capacity;

      /// <summary>
      /// Address to system-type string as read from the configuration; AddServerToList looks types
      /// up here when given an empty type.
      /// </summary>
      private Hashtable m_serverInfo;
      /// <summary>
      /// Address to the BaseMonitor for that address; these keys and the monitors' types are what
      /// the configuration thread compares against the file.
      /// </summary>
      private Hashtable m_serverMap;

      /// <summary>
      /// BaseEngine objects; every access locks the list, and AddServerToList skips an address that
      /// already has an engine.
      /// </summary>
      private ArrayList m_engines;

      /// <summary>
      /// Built in the constructor before the bin thread starts; that thread and the accessors use
      /// it without null checks.
      /// </summary>
      private MovieHelper m_movieHelper;

      private Thread m_cnfgThread;
      private Thread m_catchServerBinMonitor;

      //
      // CatchServerObj
      //
      public CatchServerObj(
                           IAppServer iappServer, 
                           IXfrQueue iXfrQueue
                           )
      {

         m_logger = null;
         m_iXfrQueue = null;
         m_iMediaMgr = null;
         m_catchServerBin = String.Empty;
         m_shallowCopyBin = String.Empty;
         m_capacity = 0;
         m_cnfgThread = null;

         m_engines = new ArrayList();
         m_serverMap = new Hashtable();

         // The license is checked before the logger exists, so this failure reaches the caller
         // without a log entry.
         if ( !IsLicensed() )
         {
            throw new Exception("CatchServerEngine is not licensed");
         }

         // Logger and media manager come first so LogMessageAndThrowException can write the later
         // failures to the app-server log.
         SetAppServerLog(iappServer);
         SetMediaManager(iappServer);
         SetTransferQueue(iXfrQueue);

         // Get the configuration info.
         try
         {
            // Bin names must be loaded before the bins are checked and created below.
            GetConfiguration();
         }
         catch(Exception e)
         {
            LogMessageAndThrowException("CatchServerEngine failed to start. GetConfiguration() exception. Ex:" + e.Message);
         }

         // creat a movie help, we don't need clipadded events
         try
         {
            // Utils.CLIPS_TO_REMOVE is handed to MovieHelper, which the bin monitor thread later
            // uses to trim the catch-server bin.
            m_movieHelper = new MovieHelper(Utils.CLIPS_TO_REMOVE, m_logger, m_iMediaMgr);
         }
         catch(Exception e)
         {
            LogMessageAndThrowException("CatchServerEngine failed to start. Create MovieHelper exception. Ex:" + e.Message);
         }

         try
         {
            // Bins are created only when missing, so a restart keeps the clips already in them.
            if(!m_movieHelper.BinExist(m_catchServerBin))
            {
               m_movieHelper.CreateBin(m_catchServerBin);
            }
         }
         catch(Exception e)
         {
            LogMessageAndThrowException("CatchServerEngine failed to start. Failed to create CatchServer Bin. Ex:" + e.Message);
         }

         try
         {
            if(!m_movieHelper.BinExist(m_shallowCopyBin))
            {
               m_movieHelper.CreateBin(m_shallowCopyBin);
            }
         }
         catch(Exception e)
         {
            LogMessageAndThrowException("CatchServerEngine failed to start. Failed to create Shallow Copy Bin. Ex:" + e.Message);
         }

         // Must exist before GetServerInfo, which fills it and then starts the configuration
         // thread.
         m_serverInfo = new Hashtable();

         try
         {
            // Get server config
            GetServerInfo();
         }
         catch(Exception e)
         {
            LogMessageAndThrowException("Failed to get Catch Server Information. Ex: " + e.Message);
         }

         // Started last, once the bin name and capacity are known; as a background thread it does
         // not keep the process alive.
         m_catchServerBinMonitor = new Thread(new ThreadStart(catchServerBinMonitorProc));
         m_catchServerBinMonitor.IsBackground = true;
         m_catchServerBinMonitor.Start();

         LogMessage(EntryPtMsgType.LogAlways, "Catch Server Engine started successfully.");
      }

      //
      // IsLicensed()
      // 
      private bool IsLicensed()
      {
         ILicenseHandler licenseHandler = new LicenseHandlerClass();
         // The count is unsigned, so the check below is true only when zero licenses are found.
         uint count = licenseHandler.LcFindLicense( "K2-DGService", 0 ) ;
         if (count <= 0)
         {
            return false;
         }
         return true;
      }

      //
      // SetAppServerLog()
      //
      public void SetAppServerLog(IAppServer appServer)
      {
         // When CreateLog returns null, m_logger stays null and LogMessage writes to the Windows
         // event log instead.
         m_logger = appServer.CreateLog(CATCH_SERVER_ENGINE);
         if (m_logger == null)
         {
            LogMessage(EntryPtMsgType.Error,"CreateLog for hotbin failed. returned null");            
         }
      }

      //
      // SetTransferQueue()
      //
      public void SetTransferQueue(IXfrQueue iXferQueue)
      {
         m_iXfrQueue = iXferQueue;
      }

      //
      // SetMediaManager()
      //
      public void SetMediaManager(IAppServer appServer)
      {
         m_iMediaMgr = appServer.CreateMediaMgr("CatchServerService");
         if (m_iMediaMgr == null)
         {
            LogMessageAndThrowException( "CreateMediaMgr for CatchServerService failed. returned null");            
         }
      }

      //
      // GetServerInfo()
      //
      public void GetServerInfo()
      {
         XmlDocument doc = new XmlDocument();
         // With no resolver, external references in the file are not fetched.
         doc.XmlResolver = null;
         doc.Load(CATCH_SERVER_MONITOR_CONFIG_FILE);

         // Each System element is read by position: the first child is the address and the last
         // child the system type, whatever their element names.
         XmlNodeList nodelist = doc.SelectNodes(".//System");

         foreach ( XmlNode node in nodelist)
         {
            string address = node.FirstChild.InnerText;
            string systemType = node.LastChild.InnerText;

            // A repeated address in the file is ignored after its first entry.
            if( !m_serverInfo.ContainsKey(address) )
            {
               // keep a map for address -> system type
               m_serverInfo.Add(address, systemType);

               // create DG or Vyvx monitor based on the system type
               if(systemType == Utils.DG_SYSTEM)
               {
                  // A monitor that fails to build is only logged; the engine for the address is
                  // still created.
                  try
                  {
                     DGMonitor monitor = new DGMonitor(this, address);
                     m_serverMap.Add(address, monitor);

                     LogMessage(EntryPtMsgType.LogAlways, "Succeeded to create monitor object for DG system at " + address + ".");
                  }
                  catch(Exception e)
                  {
                     LogMessage( EntryPtMsgType.Error, "Failed to create monitor object for DG system at " + address + ". Ex: " + e.Message );
                  }
               }
               else if( systemType == Utils.VYVX_SYSTEM )
               {
                  try
                  {
                     VyvxMonitor monitor = new VyvxMonitor();
                     m_serverMap.Add(address, monitor);

                     LogMessage(EntryPtMsgType.LogAlways, "Succeeded to create monitor object for Vyvx system at " + address + ".");
                  }
                  catch(Exception e)
                  {
                     LogMessage( EntryPtMsgType.Error, "Failed to create monitor object for Vyvx system at " + address + ". Ex: " + e.Message );
                  }
               }

               // start ingest thread only.
               CreateEngine(address, systemType);
            }
         }

         // Create a thread to monitor the configuration file
         m_cnfgThread = new Thread(new ThreadStart(UpdateFromCnfgFileProc));
         // Started only after the initial monitors and engines exist, so its first comparison sees
         // them.
         m_cnfgThread.IsBackground = true;
         m_cnfgThread.Start();
      }

      //
      // CreateEngine()
      //
      private void CreateEngine(string address, string systemType)
      {
         // create DG or Vyvx engine based on the system type
         try
         {
            // An engine joins m_engines only after its initialization succeeds; an exception from
            // the constructor or initialization is logged and no engine is kept.
            if(systemType == Utils.DG_SYSTEM)
            {
               DGEngine engine = new DGEngine(this, address);
               engine.Initialize();

               lock(m_engines)
               {
                  m_engines.Add(engine);
               }
            }
            else if(systemType == Utils.VYVX_SYSTEM)
            {
               VyvxEngine engine = new VyvxEngine(this, address);
               engine.Initialze();

               lock(m_engines)
               {
                  m_engines.Add(engine);
               }
            }
            else
            {
               // An unknown type, including the null that AddServerToList can pass, leaves the
               // address without an engine.
               LogMessage( EntryPtMsgType.Warning, "The system has an unknown type " + systemType + ". Will not ingest.");
            }
         }
         catch(Exception e)
         {
            LogMessage(EntryPtMsgType.Error, "Failed to create the engine object for Catch Server at " + address + ", Ex: " + e.Message);
         }
      }


      //
      // catchServerBinMonitorProc
      //
      private void catchServerBinMonitorProc()
      {
         // Runs for the life of the process; nothing ends this loop.
         while(true)
         {
            int size = 0;
            
            try
            {
               // If counting fails, size stays 0 and the thread waits the idle period.
               m_movieHelper.GetNumOfClips(m_catchServerBin, out size);
            }
            catch(Exception e)
            {
               LogMessage(EntryPtMsgType.Error, "Failed to get number of clips in " + m_catchServerBin + " bin. Ex: " + e.Message);
            }

            // Example: with capacity 1000, 1003 clips trigger a trim and a recheck after 2.5
            // seconds, repeated while the count stays above 1000; exactly 1000 clips waits 15
            // seconds.
            if(size > m_capacity)
            {
               try
               {
                  m_movieHelper.RemoveOldClips(m_catchServerBin);
               }
               catch(Exception e)
               {
                  LogMessage(EntryPtMsgType.Error, "Failed to delete clips from " + m_catchServerBin + " bin. Ex: " + e.Message);
               }
               Thread.Sleep(CLIP_WAIT_DURATION);
            }
            else
            {
               Thread.Sleep(THREAD_IDLE_DURATION);
            }
         }
      }

      //
      // RemoveServerFromList()
      //
      public void RemoveServerFromList(string address)
      {
         lock(m_engines)
         {
            // Only the first engine whose address is exactly equal is stopped and removed.
            foreach(BaseEngine engine in m_engines)
            {
               if(engine.GetAddress().Equals(address))
               {
                  // The engine's threads end, so a later add for the address starts one engine.
                  engine.Stop();
                  m_engines.Remove(engine);
                  // Leaving the loop right after Remove is required, because continuing to
                  // enumerate a changed ArrayList throws.
                  break;
               }
            }
         }
      }

      //
      // AddServerToList()
      //
      public void AddServerToList(string address, string sysType)
      {
         bool bExist = false;

         lock(m_engines)
         {
            // The search holds the lock, but CreateEngine runs after the lock is released.
            foreach(BaseEngine engine in m_engines)
            {
               if(engine.GetAddress().Equals(address))
               {
                  bExist = true;
                  break;
               }
            }
         }

         // An empty sysType is taken from m_serverInfo; an address not found there gives null,
         // which CreateEngine logs as unknown.
         if(!bExist)
         {
            // start the ingesting process
            if(sysType == string.Empty)
            {
               // get the system type from the map
               sysType = (string) m_serverInfo[address];
            }
            CreateEngine(address, sysType);
         }
      }

      //
      // EnumerateAssets()
      //
      // address    input  address of catch server
      // assetsXml  output assets metadata
      //
      public void EnumerateAssets(string serverAddress, out string systemType, out string assetsXml)
      {
         // Both outputs stay empty when no monitor matches the address.
         assetsXml = "";
         systemType = "";

         lock(m_serverMap)
         {
            foreach(DictionaryEntry entry in m_serverMap)
            {
               // This address match ignores case, unlike the exact matches used elsewhere.
               if(serverAddress.ToLower().Equals(((string)entry.Key).ToLower()))
               {
                  BaseMonitor monitor = (BaseMonitor) entry.Value;
                  monitor.EnumerateAssets(out assetsXml);
                  systemType = monitor.GetSysType();
                  break;
               }
            }
         }
      }

      //
      // ThreadProc
      //
      private void UpdateFromCnfgFileProc()
      {
         // False after a pass that changed something, so the next pass skips the sleep and handles
         // the next change at once.
         bool bNoThreadRemoved = true;

         // Example: the file drops A and adds B. Pass one removes A; pass two runs without
         // sleeping and adds B; pass three also runs at once and finds no change; pass four sleeps
         // first.
         while(true)
         {
            if(bNoThreadRemoved)
            {
               Thread.Sleep(UPDATE_GAP_DURATION);
            }
            else
            {
               bNoThreadRemoved = true;
            }

            //get server config from the configuration file
            try
            {
               // A fresh address-to-type table on each pass; the first entry wins for a repeated
               // address.
               Hashtable cnfFileInfo = new Hashtable();

               XmlDocument doc = new XmlDocument();
               doc.XmlResolver = null;
               doc.Load(CATCH_SERVER_MONITOR_CONFIG_FILE);

               XmlNodeList nodelist = doc.SelectNodes(".//System");

               foreach ( XmlNode node in nodelist)
               {
                  string address = node.FirstChild.InnerText;
                  string systemType = node.LastChild.InnerText;

                  if( !cnfFileInfo.ContainsKey(address) )
                  {
                     cnfFileInfo.Add(address, systemType);
                  }
               }

               // go through all the catchserver to find if any catchserver is removed from the configuration file
               foreach(DictionaryEntry monitorEntry in m_serverMap)
               {
                  // A monitor whose address is gone from the file, or listed there with a
                  // different type, counts as removed; the match depends on the monitor's
                  // GetSysType equalling the file's type text exactly.
                  string sytemTypeInMonitorMap = ((BaseMonitor) monitorEntry.Value).GetSysType();
                  string addressInMonitorMap = (string) monitorEntry.Key;
                  bool bServerFoundInFile = false;

                  foreach(DictionaryEntry entry in cnfFileInfo)
                  {
                     string address = (string) entry.Key;
                     string systemType = (string) entry.Value;

                     if(address.Equals(addressInMonitorMap) && 
                        systemType.Equals(sytemTypeInMonitorMap) )
                     {
                        bServerFoundInFile = true;
                        break;
                     }
                  }

                  if(!bServerFoundInFile)
                  {
                     // stop ingesting from this device
                     // remove it from the map
                     ExistingServerRemovedFromCnfgFile(addressInMonitorMap);
                     // Only one removal per pass; the break is also needed because the removal
                     // changes m_serverMap while it is being enumerated.
                     bNoThreadRemoved = false;
                     break;
                  }
               }

               // Additions wait for the next pass, which runs at once because the flag skips the
               // sleep.
               if(!bNoThreadRemoved)
               {
                  // a thread is removed, it's lick ingore the other events for this time.
                  // consider it "miss the train" :)
                  continue;
               }

               // find if there is new catch server added
               foreach(DictionaryEntry entry in cnfFileInfo)
               {
                  string address = (string) entry.Key;
                  string systemType = (string) entry.Value;

                  bool bFoundInMonitorMap = false;
                  foreach(DictionaryEntry monitorEntry in m_serverMap)
                  {
                     string sytemTypeInMonitorMap = ((BaseMonitor) monitorEntry.Value).GetSysType();
                     string addressInMonitorMap = (string) monitorEntry.Key;

                     if(address.Equals(addressInMonitorMap) && 
                        systemType.Equals(sytemTypeInMonitorMap) )
                     {
                        bFoundInMonitorMap = true;
                        break;
                     }
                  }

                  if(!bFoundInMonitorMap)
                  {
                     // found a new catch server address
                     // start the monitor thread for the new entry
                     NewServerAddedToCnfgFile(address, systemType);
                     // The rescan restarts only when the monitor was really added; a failed or
                     // unknown-type add is tried again, engine check included, on every later
                     // pass.
                     if(m_serverMap.ContainsKey(address))
                     {
                        bNoThreadRemoved = false; 
                        break;
                     }
                  }
               }
            }
            catch(Exception e)
            {
               // Any error, such as an unreadable file, skips the rest of this pass.
               LogMessage(EntryPtMsgType.Error, "Failed to check the configuration file. Ex: " + e.Message);
            }
         }
      }

      //
      // ExistingServerRemovedFromCnfgFile()
      //
      private void ExistingServerRemovedFromCnfgFile(string address)
      {
         lock(m_serverMap)
         {
            // Monitor, type entry and engine are removed together, so a later add for the address
            // starts cleanly. The monitor stops pinging, so it cannot add the engine back.
            if (m_serverMap.ContainsKey(address))
            {
               ((BaseMonitor)m_serverMap[address]).StopMonitoring();
            }
            m_serverMap.Remove(address);
         }

         lock(m_serverInfo)
         {
            m_serverInfo.Remove(address);
         }

         // Runs after the monitor and type entry are gone, so the address is already out of both
         // maps when its engine stops.
         RemoveServerFromList(address);
      }

      //
      // NewServerAddedToCnfgFile
      //
      private void NewServerAddedToCnfgFile(string address, string sysType)
      {
         // A type other than DG or Vyvx gets no monitor, yet AddServerToList is still called below
         // and logs the unknown type.
         if(sysType == Utils.DG_SYSTEM)
         {
            try
            {
               DGMonitor  monitor = new DGMonitor(this, address);

               lock(m_serverMap)
               {
                  // Add throws if the address is already mapped; that is caught and logged, and
                  // the type entry is then not added either.
                  m_serverMap.Add(address, monitor);
               }

               lock(m_serverInfo)
               {
                  m_serverInfo.Add(address, Utils.DG_SYSTEM);
               }

               LogMessage(EntryPtMsgType.LogAlways, "Monitor for DG system at " + address + " has been started successfully");
            }
            catch(Exception e)
            {
               LogMessage( EntryPtMsgType.Error, "Failed to create monitor object for DG system at " + address + ". Ex: " + e.Message );
            }
         }
         else if(sysType == Utils.VYVX_SYSTEM)
         {
            try
            {
               VyvxMonitor monitor = new VyvxMonitor();

               lock(m_serverMap)
               {
                  m_serverMap.Add(address, monitor);
               }

               lock(m_serverInfo)
               {
                  m_serverInfo.Add(address, Utils.VYVX_SYSTEM);
               }

               LogMessage(EntryPtMsgType.LogAlways, "Monitor for Vyvx system at " + address + " has been started successfully");
            }
            catch(Exception e)
            {
               LogMessage( EntryPtMsgType.Error, "Failed to create monitor object for Vyvx system at " + address + ". Ex: " + e.Message );
            }
         }

         // start ingesting process
         AddServerToList(address, sysType);
      }

      //
      // GetConfiguration()
      //
      private void GetConfiguration()
      {
         // The separator follows the platform, so File.Exists finds the file XmlDocument.Load opens.
         string filePath = CATCH_SERVER_MONITOR_CONFIG_FILE.Replace('\\', Path.DirectorySeparatorChar);

         if(File.Exists(filePath))
         {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(filePath);

            try
            {
               // A missing element gives a null node, whose access throws and is turned into the
               // message below, failing construction.
               XmlNode node = doc.SelectSingleNode(".//"+ DEFAULT_K2DG_SETTINGS +"/CatchServerBin");
               m_catchServerBin = node.InnerText.Trim();
            }
            catch
            {
               throw new Exception("Failed to get catch server bin name from configuration file.");
            }

            try
            {
               XmlNode node = doc.SelectSingleNode(".//"+ DEFAULT_K2DG_SETTINGS +"/ShallowCopyBin");            
               m_shallowCopyBin = node.InnerText.Trim();
            }
            catch
            {
               throw new Exception("Failed to get shallow copy bin name from configuration file.");
            }

            try
            {
               XmlNode node = doc.SelectSingleNode(".//"+ DEFAULT_K2DG_SETTINGS +"/Capacity");            
               // A missing or non-numeric Capacity falls back to Utils.DEFAULT_CAPACITY with a
               // warning instead of failing.
               m_capacity = Convert.ToInt32(node.InnerText.Trim());
            }
            catch(Exception e)
            {
               m_capacity = (int) Utils.DEFAULT_CAPACITY;
               LogMessage(EntryPtMsgType.Warning, "Failed to get capacity setting of catch server bin from configuration file. Will use default value. Ex: " + e.Message);
            }
         }
         else
         {
            throw new Exception("Configuration file is not found.");
         }
      }

      //
      // IngestAsset
      //
      public void IngestAsset(string srcUml, string houseId, out int token)
      {
         // Example: a catch-server bin "Catch" and houseId "H1" give
         // "localhost/explodedFile/V:/Catch/H1".
         string dstUml = "localhost/explodedFile/" + EXCEPTION_FILE_PARTITION
            + "/" + m_catchServerBin + "/" + houseId;

         // The queue hands back a token for tracking the transfer; this method does not wait for
         // the transfer.
         m_iXfrQueue.AddXfrItem(srcUml, dstUml, "Import File", out token);
      }

      //
      // AssetExist()
      //
      public bool AssetExist(string groupName, string clipName)
      {
         return m_movieHelper.AssetExist(groupName, clipName);
      }

      #region Accessor

      //
      // GetLog
      //
      public IAppServerLog GetLog()
      {
         return m_logger;
      }

      //
      // GetXfrQueue()
      //
      public IXfrQueue GetXfrQueue()
      {
         return m_iXfrQueue;
      }

      //
      // GetMovieHelper()
      //
      public MovieHelper GetMovieHelper()
      {
         return m_movieHelper;
      }

      //
      // GetCatchServerBin()
      //
      public string GetCatchServerBin()
      {
         return m_catchServerBin;
      }

      //
      // GetShallowCopyBin()
      //
      public string GetShallowCopyBin()
      {
         return m_shallowCopyBin;
      }
      #endregion

      #region Log Function

      //
      // LogMessageAndThrowException
      //
      private void LogMessageAndThrowException(string errMsg)
      {
         // Always ends by throwing; without a logger the message goes to the Windows event log
         // under CATCH_SERVER_ENGINE.
         if( m_logger != null)
         {
            m_logger.LogMsg(EntryPtMsgType.FatalError, 0, errMsg);
         }
         else
         {
            //whoa!!  No logger instance, but we still need to log the message somehow
            EventLog.WriteEntry(CATCH_SERVER_ENGINE, errMsg, EventLogEntryType.Error);
         }

         // throw an exception so that the caller knows 
         // there is an error during creation of CatchServerObj.
         throw new Exception(errMsg);
      }

      //
      // LogMessage
      //
      private void LogMessage(EntryPtMsgType msgType, string errMsg)
      {
         if( m_logger != null)
         {
            m_logger.LogMsg(msgType, 0, errMsg);
         }
         else
         {
            // Without a logger, Error and Warning keep their level in the event log; every other
            // type is written as an information entry.
            if(msgType == EntryPtMsgType.Error)
            {
               EventLog.WriteEntry(CATCH_SERVER_ENGINE, errMsg, EventLogEntryType.Error);
            }
            else if(msgType == EntryPtMsgType.Warning)
            {
               EventLog.WriteEntry(CATCH_SERVER_ENGINE, errMsg, EventLogEntryType.Warning);
            }
            else
            {
               EventLog.WriteEntry(CATCH_SERVER_ENGINE, errMsg);
            }
         }
      }
      #endregion
   }
}
