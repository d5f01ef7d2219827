/*
 * Exposes metadata operations to COM clients and forwards each to a MetadataConnection chosen per
 * volume. A volume may be served by a pair of server connections, and exactly one of the pair must
 * report itself primary. Most forwarding methods follow one pattern: GetPrimaryConnection picks
 * the primary and an optional backup from the path's volume, and the connection method runs
 * through a delegate's BeginInvoke. WaitForDelegate then waits while watching for failover,
 * ProcessDelegateReturn judges the returned error, and after a failover the method calls itself
 * again so the new primary gets the request. Calls left running on a failed-over server are queued
 * by AbandonDelegate and finished later by the RunAbandonedDelegateCleanup thread. Connect or
 * ConnectEx must run first to fill _volumes and _connectionList and start that thread; Disconnect
 * stops the thread by clearing _connected before it closes the connections.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using IxmeZo.Mseries.MetadataSrvAdmin;

namespace IxmeZo.Mseries.MetadataSrv
{
  /// <summary>
  /// Registered for COM under this class id and prog id. ClassInterfaceType.None means no class
  /// interface is generated, so COM clients reach the object only through the five interfaces it
  /// implements.
  /// </summary>
  [Guid("2BB02E55-A852-4557-A27B-E376BE5F538D")]
  [ProgId("MetadataSrv.MetadataSrvProxy")]
  [ClassInterface(ClassInterfaceType.None)]
  [ComVisible(true)]
  public class MetadataProxy : IMetadataSrvProxy3, IMetadataSrvProxy2, IMetadataSrvProxy, IMetadataCache, IMetadataCache2
  {


    #region Delegates
    /// <summary>
    /// Each delegate matches the signature of a MetadataConnection method and ends with an out
    /// Exception, which carries the connection's error back through EndInvoke for
    /// ProcessDelegateReturn to inspect. Each delegate instance is also passed to BeginInvoke as
    /// its own async state, so an IAsyncResult's AsyncState names the call in log messages and
    /// tells the cleanup thread which EndInvoke overload to use.
    /// </summary>
    public delegate void AddNoticeDelegate(object noticeObj, out Exception err);
    public delegate bool AssetExistsDelegate(String clientId, String assetPath, out Exception err);
    public delegate bool BinExistsDelegate(String clientId, String binPath, out Exception err);
    public delegate void ClientUpdateDelegate(string notice, out Exception err);
    public delegate void CloseAllResultsDelegate(String clientId, out Exception err);
    public delegate void CloseAssetDelegate(String clientId, String assetId, out Exception err);
    public delegate void CloseResultsDelegate(UInt16 resultCode, out Exception err);
    /// <summary>
    /// Copy returns three results at once: the snapshot and the iterCount/index change position.
    /// All three reach the caller only through EndInvoke.
    /// </summary>
    public delegate void CopyDelegate(String volume, UInt32 flags, out Object snapshot, out UInt32 iterCount, out Int32 index, out Exception err);
    public delegate void CreateAssetDelegate(String clientId, String assetPath, String xml, out Exception err);
    public delegate void CreateBinDelegate(String clientId, String binPath, out Exception err);
    public delegate String CreatePathDelegate(string volume, string bin, string name, out Exception err);
    public delegate void DeleteAssetDelegate(String clientId, String assetPath, out Exception err);
    public delegate void DeleteAttachmentDelegate(String clientId, String assetId, String extensionId, out Exception err);
    public delegate void DeleteBinDelegate(String clientId, String binPath, out Exception err);
    public delegate void DeleteFilesDelegate(String clientId, String assetId, Object fileList, out Exception err);
    public delegate ushort EnumerateAssetsDelegate(String clientId, String binPath, out Int32 count, out Exception err);
    public delegate ushort EnumerateBinsDelegate(String clientId, String parentPath, out Int32 count, out Exception err);
    public delegate ushort EnumerateVolumesDelegate(String clientId, out Int32 count, out Exception err);
    public delegate String GetAccessRulesDelegate(String clientId, String path, out Exception err);
    public delegate String GetAssetIdDelegate(String assetPath, out Exception err);
    public delegate String GetAssetPathDelegate(String volume, String assetId, out Exception err);
    public delegate object GetAssetPropertyDelegate(string assetPath, string propertyQuery, out bool valid, out Exception err);
    public delegate String GetAssetStateDelegate(String clientId, String assetId, String assetPath, UInt32 flags, out Exception err);
    public delegate String GetBaseDirDelegate(String volume, out Exception err);
    public delegate String GetBinIdDelegate(String binPath, out Exception err);
    public delegate String GetBinPathDelegate(String volume, String binId, out Exception err);
    public delegate object GetBinPropertyDelegate(string binPath, string propertyQuery, out bool valid, out Exception err);
    /// <summary>
    /// The ref parameters carry the caller's change position in and the updated position out; with
    /// asynchronous invocation the caller's variables change only when EndInvoke runs.
    /// </summary>
    public delegate Object GetChangesDelegate(ref UInt32 iterCount, ref Int32 index, Int32 maxCount, bool all, out Exception err);
    public delegate object GetExtensionPropertyDelegate(string volume, string extensionId, string propertyQuery, out bool valid, out Exception err);
    public delegate String GetInstanceIdDelegate(out UInt32 updateCount, out Exception err);
    public delegate Int32 GetNumAssetsDelegate(String binPath, out Exception err);
    public delegate object GetResultPropertyDelegate(UInt16 resultCode, string propertyQuery, Int32 startIndex, Int32 maxCount, out Int32 count, out Exception err);
    public delegate void GetServerChangesDelegate(out Exception err);
    public delegate Object GetVolumesDelegate(out Exception err);
    public delegate object GetXmlResultsDelegate(UInt16 resultCode, Int32 startIndex, Int32 maxCount, out Int32 count, out Exception err);
    public delegate void ModifyAssetDelegate(String clientId, String assetId, String assetPath, UInt32 openFlags, String xml, object noticeList, out Exception err);
    public delegate void MoveAssetDelegate(String clientId, String assetId, String newBinId, String newAssetPath, out Exception err);
    public delegate void MoveBinDelegate(String clientId, String binPath, String newPath, out Exception err);
    public delegate String OpenAssetDelegate(String clientId, String assetPath, uint openFlags, out bool readWrite, out Exception err);
    public delegate Object ReadAttachmentDelegate(String clientId, String assetId, String extensionId, out bool valid, out Exception err);
    public delegate Object ReadThumbnailDelegate(String clientId, String assetId, String assetPath, out bool valid, out Exception err);
    public delegate void RegisterClientDelegate(String machine, String name, String password, String domain, bool encrypted, String clientId, out Exception err);
    public delegate void RemoveIdDelegate(String id, out Exception err);
    public delegate void RenameAssetDelegate(String clientId, String assetId, String newName, out Exception err);
    public delegate void RenameBinDelegate(String clientId, String binPath, String newName, out Exception err);
    public delegate void RenameIdDelegate(string id, string newPath, out Exception err);
    public delegate void RevokeClientDelegate(String clientId, out Exception err);
    public delegate UInt16 SelectAssetsDelegate(String clientId, String volume, String where, out Int32 count, out Exception err);
    public delegate UInt16 SelectBinsDelegate(String clientId, String volume, String where, out Int32 count, out Exception err);
    public delegate UInt16 SelectDelegate(String clientId, String volume, String query, out Int32 count, out Exception err);
    public delegate UInt16 SelectExtensionDelegate(String clientId, String volume, String where, out Int32 count, out Exception err);
    public delegate void SetAccessRulesDelegate(String clientId, String path, String rulesXml, out Exception err);
    public delegate bool TryGetAssetIdDelegate(string assetPath, out String assetId, out String binId, out Exception err);
    public delegate bool TryGetBinIdDelegate(string binPath, out String binId, out String parentId, out Exception err);
    /// <summary>
    /// Besides serving VerifyPermission callers, this delegate also runs once per bin when
    /// ExcludeResults filters cached result sets.
    /// </summary>
    public delegate bool VerifyPermissionDelegate(string clientId, string path, Permissions permission, out Exception err);
    public delegate void WriteAttachmentDelegate(String clientId, String assetId, String extensionId, Object data, out Exception err);
    public delegate void WriteThumbnailDelegate(String clientId, String assetId, Object image, out Exception err);
    #endregion

    #region Constants
    /// <summary>
    /// All timeouts here are in milliseconds. NormalTimeout is the per-round wait for most
    /// forwarded calls, and LongTimeout is used by Copy.
    /// </summary>
    private const int ShortTimeout = 1000;
    private const int NormalTimeout = 3000;
    private const int LongTimeout = 10000;
    /// <summary>
    /// MaxReconnectRetries rounds of ReconnectTimeout give the 20 × 1000 ms = 20 s limit used both
    /// when waiting for a primary in GetPrimaryConnection and when waiting for failover in
    /// ProcessDelegateReturn.
    /// </summary>
    private const int MaxReconnectRetries = 20;
    private const int ReconnectTimeout = 1000;
    /// <summary>
    /// Serves two purposes: it is the minimum total duration of DeleteAsset, and it is the sleep
    /// between passes of the abandoned-delegate cleanup loop.
    /// </summary>
    private const int MinDeleteTs = 500;
    #endregion

    #region Members
    //Used for testing, to keep the metadata cache connection out of the picture
    private bool _useClipCache = true;
    //Database cache connection for non-committal client reads
    private DBCacheAccess _dbCacheAccess = new DBCacheAccess(true);
    //Connection objects
    private List<String> _volumes = new List<String>();
    /// <summary>
    /// Keeps the cleanup thread's loop running. Connect sets it once at least one volume is
    /// configured, ConnectEx sets it when it first starts the thread, and Disconnect clears it.
    /// </summary>
    private bool _connected = false;
    /// <summary>
    /// Thread running RunAbandonedDelegateCleanup. Disconnect polls IsAlive until the thread ends.
    /// </summary>
    private Thread _abandonedDelegateThread = null;
    /// <summary>
    /// FIFO queue of asynchronous calls whose wait ended in failover. Callers append under the
    /// list's lock; the cleanup thread takes one item from the head per pass and appends it back at
    /// the tail if it has not finished.
    /// </summary>
    private List<IAsyncResult> _abandonedDelegateList = new List<IAsyncResult>();
    /// <summary>
    /// One entry per server connection, each serving a list of volumes. A volume appears in at most
    /// two entries when a primary/backup pair serves it. Every read or change goes through a lock
    /// on this list.
    /// </summary>
    private List<MetadataConnection> _connectionList = new List<MetadataConnection>();
    #endregion

    #region IMetadataSrvProxy2 Members

    /// <summary>
    /// All three open-mode properties return 0, so whichever one a client passes to OpenAsset, the
    /// same flag value reaches the server.
    /// </summary>
    public uint OpenExclusive
    {
      get
      {
        //Always open for exclusive write access
        return 0;
      }
    }

    public uint OpenReadWrite
    {
      get
      {
        //Always give write access to read-only requests
        return 0;
      }
    }

    public uint OpenReadOnly
    {
      get
      {
        //Always give write access to read-only requests
        return 0;
      }
    }

    /// <summary>
    /// When a notice object it returned from an M-Access client it will be filled with synchronization info.  When
    /// it is sent back to the metadata service the info will be filled in to tell how to compare with other servers.
    /// </summary>
    /// <param name="volume">Volume into which to put notice.</param>
    /// <param name="noticeObj">NoticeSync object returned (updated) from a client update.</param>
    public void AddNotice(string volume, object noticeObj)
    {
      // Routed by the volume argument, but only the notice object is sent to the server. On
      // timeout or failover the method calls itself with the same arguments, and the retry
      // resolves the new primary.
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      // Can block for up to about 20 s while the servers settle on a primary; if no connection
      // serves the volume, the error is raised through ThrowComError.
      GetPrimaryConnection(volume, out primary, out backup);
      AddNoticeDelegate del = new AddNoticeDelegate(primary.AddNotice);
      // The delegate passed as the last argument becomes AsyncState, and WaitForDelegate,
      // ProcessDelegateReturn and the cleanup thread read the call's type from it.
      IAsyncResult delResult = del.BeginInvoke(noticeObj, out mssError, null, del);
      // WaitForDelegate returns false only after it has seen the backup take over as primary.
      // Otherwise it keeps waiting in NormalTimeout rounds until the call completes.
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      //Delegate timeout wait must be under 10 seconds so Transaction Server doesn't abort.
      {
        // EndInvoke hands back the connection's error in mssError. ProcessDelegateReturn returns
        // true to keep the result, returns false when a failover happened so the request must be
        // sent again, or raises a COM error itself.
        del.EndInvoke(out mssError, delResult);
        //This is a non-critical operation. Failover if necessary, but don't worry
        //when the call completes remotely.
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          AddNotice(volume, noticeObj);
      }
      else
      {
        // The call is still running against the failed primary, so its IAsyncResult is queued for
        // the cleanup thread to end later instead of blocking here.
        AbandonDelegate(delResult);
        //This is a non-critical operation. Failover if necessary, but don't worry
        //when the call completes remotely.
        AddNotice(volume, noticeObj);
      }
    }

    /// <summary>
    /// Routed by assetPath: GetPrimaryConnection takes the volume from the text up to and including
    /// the first ':'. After a failover, the recursive call's answer from the new primary replaces
    /// retVal.
    /// </summary>
    public bool AssetExists(String clientId, String assetPath)
    {
      bool retVal = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      AssetExistsDelegate del = new AssetExistsDelegate(primary.AssetExists);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = AssetExists(clientId, assetPath);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = AssetExists(clientId, assetPath);
      }
      return retVal;
    }

    /// <summary>
    /// Same routing and retry as AssetExists, keyed on the bin path's volume.
    /// </summary>
    public bool BinExists(String clientId, String binPath)
    {
      bool retVal = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      BinExistsDelegate del = new BinExistsDelegate(primary.BinExists);
      IAsyncResult delResult = del.BeginInvoke(clientId, binPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = BinExists(clientId, binPath);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = BinExists(clientId, binPath);
      }
      return retVal;
    }

    /// <summary>
    /// The volume argument only picks the connection; the server receives the client id and asset
    /// id alone.
    /// </summary>
    public void CloseAsset(String clientId, String volume, String assetId)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      CloseAssetDelegate del = new CloseAssetDelegate(primary.CloseAsset);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          CloseAsset(clientId, volume, assetId);
      }
      else
      {
        AbandonDelegate(delResult);
        CloseAsset(clientId, volume, assetId);
      }
    }

    /// <summary>
    /// Builds connections from registry settings. The server names come from the FSM1/FSM2 values,
    /// and up to three volume names come from the vfs values "0", "1" and "2". Connect blocks until
    /// WaitForConnection accepts each connection set.
    /// </summary>
    public void Connect(bool useClipCache)
    {
      try
      {
        _useClipCache = useClipCache;

        // Both names default to empty when the key or a value is absent. FSM2 is used only when
        // FSM1 is set.
        String fsm1 = "";
        String fsm2 = "";
        bool multiServers = false;

        //Get the servers from the registry.
        RegistryKey machineReg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN");
        if (machineReg != null)
        {
          fsm1 = (String)machineReg.GetValue("FSM1", "");
          fsm2 = (String)machineReg.GetValue("FSM2", "");

          // Only a non-empty FSM1 turns on the server-pair path. FSM2 set alone is ignored.
          multiServers = fsm1.Length > 0 ? true : false;
        }

        //Use a uid in the registry to initially get volumes from local.
        RegistryKey volReg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\IxmeZo Group\MAN\vfs");
        // Values are read in order, and reading stops at the first missing one. For example, "0"
        // and "2" present with "1" absent yields only the "0" volume.
        if (volReg != null)
        {
          string volName = (string)volReg.GetValue("0");
          if (volName != null)
          {
            _volumes.Add(volName);
            volName = (string)volReg.GetValue("1");
            if (volName != null)
            {
              _volumes.Add(volName);
              volName = (string)volReg.GetValue("2");
              if (volName != null)
              {
                _volumes.Add(volName);
              }
            }
          }
        }

        //Connect to servers.
        if (_volumes.Count > 0)
        {
          //Create a copy of the volume list.
          List<String> copyList = new List<String>(_volumes);
          // With servers configured, the first volume is served by the FSM1 connection and, if
          // FSM2 is set, by an FSM2 connection too. The remaining volumes go to a connection to
          // this host. Example: volumes "A:" and "B:" with both servers set gives a pair serving
          // ["A:"] and a local connection serving ["B:"]. Without FSM1, all volumes go to the
          // local connection.
          if (multiServers == true)
          {
            //Connect to each server by listing the local volume through a connection to one server, and the other volume(s) through
            //connections to both server.
            List<String> tempVolumes = new List<String>();
            //Only ask for the local mdsplus volume.
            tempVolumes.Add(_volumes[0]);
            //Remove that first volume so we don't to that call again.
            copyList.RemoveAt(0);
            //Create each connection.
            MetadataConnection serverConnect1 = new MetadataConnection();
            // Stays null with a single server, which makes WaitForConnection require that FSM1
            // reports itself primary.
            MetadataConnection serverConnect2 = null;
            serverConnect1.Connect(fsm1, tempVolumes, useClipCache);
            _connectionList.Add(serverConnect1);
            if (fsm2.Length > 0)
            {
              serverConnect2 = new MetadataConnection();
              serverConnect2.Connect(fsm2, tempVolumes, useClipCache);
              _connectionList.Add(serverConnect2);
            }
            //Connect and wait for the response
            WaitForConnection(serverConnect1, serverConnect2);
          }

          if (copyList.Count > 0)
          {
            //Connect and wait for the response
            MetadataConnection localConnect = new MetadataConnection();
            // Dns.GetHostName supplies this machine's name as the server for the volumes not
            // served by the FSM pair.
            localConnect.Connect(Dns.GetHostName(), copyList, useClipCache);
            _connectionList.Add(localConnect);
            WaitForConnection(localConnect, null);
          }
          // Set only when at least one volume was read; otherwise the cleanup thread started below
          // finds _connected false and ends at once.
          _connected = true;
        }
      }
      catch (Exception err)
      {
        // Any failure while reading the registry or connecting is wrapped, logged with the
        // useClipCache argument and passed to ThrowComError.
        MetadataException mse = new MetadataException(err);
        mse.LogError();
        mse.LogEntryPoint("MetadataProxy.Connect {0}", useClipCache);
        mse.ThrowComError();
      }

      try
      {
        // Unlike ConnectEx, a new cleanup thread is started on every call, whatever the current
        // state of _connected.
        _abandonedDelegateThread = new Thread(new ThreadStart(RunAbandonedDelegateCleanup));
        _abandonedDelegateThread.Start();
      }
      catch (ThreadStartException err)
      {
        throw (err);
      }
    }

    public void CreateAsset(String clientId, String assetPath, String xml)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      CreateAssetDelegate del = new CreateAssetDelegate(primary.CreateAsset);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetPath, xml, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          CreateAsset(clientId, assetPath, xml);
      }
      else
      {
        AbandonDelegate(delResult);
        CreateAsset(clientId, assetPath, xml);
      }
    }

    public void CreateBin(String clientId, String binPath)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      CreateBinDelegate del = new CreateBinDelegate(primary.CreateBin);
      IAsyncResult delResult = del.BeginInvoke(clientId, binPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          CreateBin(clientId, binPath);
      }
      else
      {
        AbandonDelegate(delResult);
        CreateBin(clientId, binPath);
      }
    }

    /// <summary>
    /// Same forwarding as the other calls, but the total time, including any recursive retries, is
    /// padded to at least MinDeleteTs.
    /// </summary>
    public void DeleteAsset(string clientId, string assetPath)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      // The start time is taken before the delegate is created, so the padding covers the remote
      // call and all retries.
      DateTime start = DateTime.Now;
      DeleteAssetDelegate del = new DeleteAssetDelegate(primary.DeleteAsset);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          DeleteAsset(clientId, assetPath);
      }
      else
      {
        AbandonDelegate(delResult);
        DeleteAsset(clientId, assetPath);
      }
      TimeSpan ts = DateTime.Now - start;
      // Example: a delete that took 120.7 ms casts to 120 and sleeps 380 ms more. A delete that
      // took 500 ms or longer returns without sleeping.
      if (ts.TotalMilliseconds < MinDeleteTs) Thread.Sleep(MinDeleteTs - (int) ts.TotalMilliseconds);
    }

    /// <summary>
    /// Routed by the volume argument; the server receives the asset id and attachment id.
    /// </summary>
    public void DeleteAttachment(String clientId, String volume, String assetId, String attachmentId)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      DeleteAttachmentDelegate del = new DeleteAttachmentDelegate(primary.DeleteAttachment);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, attachmentId, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          DeleteAttachment(clientId, volume, assetId, attachmentId);
      }
      else
      {
        AbandonDelegate(delResult);
        DeleteAttachment(clientId, volume, assetId, attachmentId);
      }
    }

    public void DeleteBin(String clientId, String binPath)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      DeleteBinDelegate del = new DeleteBinDelegate(primary.DeleteBin);
      IAsyncResult delResult = del.BeginInvoke(clientId, binPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          DeleteBin(clientId, binPath);
      }
      else
      {
        AbandonDelegate(delResult);
        DeleteBin(clientId, binPath);
      }
    }

    /// <summary>
    /// fileList is passed to the server as an untyped object, unchanged.
    /// </summary>
    public void DeleteFiles(String clientId, String volume, String assetId, Object fileList)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      DeleteFilesDelegate del = new DeleteFilesDelegate(primary.DeleteFiles);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, fileList, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          DeleteFiles(clientId, volume, assetId, fileList);
      }
      else
      {
        AbandonDelegate(delResult);
        DeleteFiles(clientId, volume, assetId, fileList);
      }
    }

    /// <summary>
    /// Clearing _connected first lets the cleanup loop end after its current 500 ms sleep. The
    /// method then polls every 100 ms until the thread is gone, and only then disconnects and drops
    /// every connection under the list lock.
    /// </summary>
    public void Disconnect()
    {
      try
      {
        _connected = false;
        //Wait one last time for the deleted thread to clean up.
        while (_abandonedDelegateThread != null && _abandonedDelegateThread.IsAlive == true)
          Thread.Sleep(100);

        lock (_connectionList)
          {
          foreach (MetadataConnection mdcon in _connectionList)
          {
            mdcon.Disconnect();
          }
          _connectionList.Clear();
          }
      }
      catch (Exception err)
      {
        MetadataException mse = new MetadataException(err);
        mse.LogError();
        mse.LogEntryPoint("MetadataProxy.Disconnect");
        mse.ThrowComError();
      }
    }

    /// <summary>
    /// Returns an array copy of _volumes, including the volumes appended by Connect and ConnectEx.
    /// </summary>
    public Object GetVolumes()
    {
       return (_volumes.ToArray());
    }

    /// <summary>
    /// Unlike GetPrimaryConnection, this neither strips a path down to its volume nor waits for
    /// recovery. It reports whether any connection assigned to exactly this volume string currently
    /// reports itself primary.
    /// </summary>
    public Boolean IsServerConnected(String volume)
    {
      bool retVal = false;

      lock (_connectionList)
      {
        foreach (MetadataConnection mdcon in _connectionList)
        {
          if ((mdcon.IsAssignedVolume(volume) == true) && mdcon.IsPrimary)
          {
            retVal = true;
            break;
          }
        }
      }
      return retVal;
    }

    /// <summary>
    /// Routed by the volume argument. The open flags, XML and notice list go to the server
    /// unchanged with the asset id and path.
    /// </summary>
    public void ModifyAsset(String clientId, String volume, String assetId, String assetPath, UInt32 openFlags, String xml, object noticeList)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      ModifyAssetDelegate del = new ModifyAssetDelegate(primary.ModifyAsset);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, assetPath, openFlags, xml, noticeList, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          ModifyAsset(clientId, volume, assetId, assetPath, openFlags, xml, noticeList);
      }
      else
      {
        AbandonDelegate(delResult);
        ModifyAsset(clientId, volume, assetId, assetPath, openFlags, xml, noticeList);
      }
    }

    /// <summary>
    /// Routed by the source volume argument; the new bin id and new path go to the same primary.
    /// </summary>
    public void MoveAsset(String clientId, String volume, String assetId, String newBinId, String newAssetPath)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      MoveAssetDelegate del = new MoveAssetDelegate(primary.MoveAsset);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, newBinId, newAssetPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          MoveAsset(clientId, volume, assetId, newBinId, newAssetPath);
      }
      else
      {
        AbandonDelegate(delResult);
        MoveAsset(clientId, volume, assetId, newBinId, newAssetPath);
      }
    }

    /// <summary>
    /// Routed by the old bin path's volume; newPath is passed through without picking a connection
    /// of its own.
    /// </summary>
    public void MoveBin(String clientId, String binPath, String newPath)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      MoveBinDelegate del = new MoveBinDelegate(primary.MoveBin);
      IAsyncResult delResult = del.BeginInvoke(clientId, binPath, newPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          MoveBin(clientId, binPath, newPath);
      }
      else
      {
        AbandonDelegate(delResult);
        MoveBin(clientId, binPath, newPath);
      }
    }

    /// <summary>
    /// readWrite must be assigned before BeginInvoke because it is an out parameter. Its real value
    /// arrives only from EndInvoke or from a recursive retry.
    /// </summary>
    public String OpenAsset(String clientId, String assetPath, uint openFlags, out bool readWrite)
    {
      String retVal = "";
      readWrite = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      OpenAssetDelegate del = new OpenAssetDelegate(primary.OpenAsset);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetPath, openFlags, out readWrite, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out readWrite, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = OpenAsset(clientId, assetPath, openFlags, out readWrite);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = OpenAsset(clientId, assetPath, openFlags, out readWrite);
      }
      return retVal;
    }

    /// <summary>
    /// valid starts false and is overwritten by EndInvoke or by the retry. The returned object is
    /// whatever the connection produced.
    /// </summary>
    public object ReadAttachment(String clientId, String volume, String assetId, String attachmentId, out bool valid)
    {
      object retVal = null;
      valid = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      ReadAttachmentDelegate del = new ReadAttachmentDelegate(primary.ReadAttachment);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, attachmentId, out valid, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out valid, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = ReadAttachment(clientId, volume, assetId, attachmentId, out valid);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = ReadAttachment(clientId, volume, assetId, attachmentId, out valid);
      }
      return retVal;
    }

    /// <summary>
    /// Same shape as ReadAttachment, keyed on the volume argument; both the asset id and the asset
    /// path are sent.
    /// </summary>
    public object ReadThumbnail(String clientId, String volume, String assetId, String assetPath, out bool valid)
    {
      object retVal = null;
      valid = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      ReadThumbnailDelegate del = new ReadThumbnailDelegate(primary.ReadThumbnail);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, assetPath, out valid, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out valid, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = ReadThumbnail(clientId, volume, assetId, assetPath, out valid);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = ReadThumbnail(clientId, volume, assetId, assetPath, out valid);
      }
      return retVal;
    }

    /// <summary>
    /// Registers with an empty domain and an unencrypted password, and returns the newly generated
    /// client id from RegisterClientEx.
    /// </summary>
    public String RegisterClient(String machine, String name, String password)
    {
      return RegisterClientEx(machine, name, password, "", false);
    }

    /// <summary>
    /// Routed by the volume argument; only the asset id and the new name go to the server.
    /// </summary>
    public void RenameAsset(String clientId, String volume, String assetId, String newName)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      RenameAssetDelegate del = new RenameAssetDelegate(primary.RenameAsset);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, newName, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          RenameAsset(clientId, volume, assetId, newName);
      }
      else
      {
        AbandonDelegate(delResult);
        RenameAsset(clientId, volume, assetId, newName);
      }
    }

    /// <summary>
    /// Routed by the bin path's volume.
    /// </summary>
    public void RenameBin(String clientId, String binPath, String newName)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      RenameBinDelegate del = new RenameBinDelegate(primary.RenameBin);
      IAsyncResult delResult = del.BeginInvoke(clientId, binPath, newName, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          RenameBin(clientId, binPath, newName);
      }
      else
      {
        AbandonDelegate(delResult);
        RenameBin(clientId, binPath, newName);
      }
    }

    /// <summary>
    /// Sends the revoke to every connection that currently reports itself primary, one at a time,
    /// through a synchronous Invoke with no timeout or failover handling.
    /// </summary>
    public void RevokeClient(String clientId)
    {
      Exception mssError;
      // The loop works on a snapshot so that the lock on _connectionList is not held during remote
      // calls.
      List<MetadataConnection> connections = GetConnectionList();
      foreach (MetadataConnection mdcon in connections)
      {
        if (mdcon.IsPrimary == true)
        {
          RevokeClientDelegate del = new RevokeClientDelegate(mdcon.RevokeClient);
          del.Invoke(clientId, out mssError);
          //The client is going out in both servers so no need to resync the slave connection.
        }
      }
      connections.Clear();
    }

    /// <summary>
    /// data is passed to the server as an untyped object, with the asset id and attachment id.
    /// </summary>
    public void WriteAttachment(String clientId, String volume, String assetId, String attachmentId, Object data)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      WriteAttachmentDelegate del = new WriteAttachmentDelegate(primary.WriteAttachment);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, attachmentId, data, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          WriteAttachment(clientId, volume, assetId, attachmentId, data);
      }
      else
      {
        AbandonDelegate(delResult);
        WriteAttachment(clientId, volume, assetId, attachmentId, data);
      }
    }

    /// <summary>
    /// Routed by the volume argument; the image object goes to the server with the asset id.
    /// </summary>
    public void WriteThumbnail(String clientId, String volume, String assetId, Object image)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      WriteThumbnailDelegate del = new WriteThumbnailDelegate(primary.WriteThumbnail);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, image, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          WriteThumbnail(clientId, volume, assetId, image);
      }
      else
      {
        AbandonDelegate(delResult);
        WriteThumbnail(clientId, volume, assetId, image);
      }
    }

    #endregion

    #region IMetadataSrvProxy3 Members

    /// <summary>
    /// Connects one server pair for a caller-given volume list. The names serverName1 and
    /// serverName2 only mark first and second; WaitForConnection decides which one is primary.
    /// Volumes are appended to _volumes on every call.
    /// </summary>
    public void ConnectEx(String serverName1, String serverName2, Object volumes, bool useClipCache)
    {
      List<String> volumeList;
      MetadataConnection backup;
      MetadataConnection primary;

      try
      {
        _useClipCache = useClipCache;
        volumeList = new List<String>();
        // volumes must be a string array. Any other type makes the cast throw
        // InvalidCastException, which the catch below logs and reports through ThrowComError.
        foreach(string vol in (string[]) volumes)
        {
          //Build a change, and create the connection necessary for that change.
          volumeList.Add(vol);
          //Also add to the canonical list.
          _volumes.Add(vol);
        }

        // An empty array creates no connection, but the cleanup thread is still started below and
        // _connected becomes true.
        if (volumeList.Count > 0)
        {
          //Connect to servers.
          primary = new MetadataConnection();
          backup = null;
          primary.Connect(serverName1, volumeList, useClipCache);
          _connectionList.Add(primary);
          // A null or empty second name gives a single-server connection, which must report itself
          // primary.
          if (serverName2 != null && serverName2.Length > 0)
          {
            backup = new MetadataConnection();
            backup.Connect(serverName2, volumeList, useClipCache);
            _connectionList.Add(backup);
          }
          //Connect and wait for the response
          WaitForConnection(primary, backup);
        }
      }
      catch (Exception err)
      {
        MetadataException mse = new MetadataException(err);
        mse.LogError();
        mse.LogEntryPoint("MetadataProxy.Connect {0}", useClipCache);
        mse.ThrowComError();
      }

      try
      {
        // Across repeated ConnectEx calls the thread is started only while _connected is false, so
        // one cleanup thread serves every connection set added this way.
        if (_connected == false)
        {
          _abandonedDelegateThread = new Thread(new ThreadStart(RunAbandonedDelegateCleanup));
          _abandonedDelegateThread.Start();
          _connected = true;
        }
      }
      catch (ThreadStartException err)
      {
        throw (err);
      }
    }

    /// <summary>
    /// Routed by path; the returned rules string comes from the primary or, after a failover, from
    /// the recursive retry.
    /// </summary>
    public string GetAccessRules(string clientId, string path)
    {
      string retVal = "";
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(path, out primary, out backup);
      GetAccessRulesDelegate del = new GetAccessRulesDelegate(primary.GetAccessRules);
      IAsyncResult delResult = del.BeginInvoke(clientId, path, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetAccessRules(clientId, path);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetAccessRules(clientId, path);
      }
      return retVal;
    }

    /// <summary>
    /// The proxy creates the client id, a new GUID each call, and sends the same id to every
    /// primary so all servers agree on it. A server's refusal, or no primary connection, is thrown
    /// as a COMException.
    /// </summary>
    public string RegisterClientEx(string machine, string name, string password, string domain, bool encrypted)
    {
      // ToString gives the hyphenated 36-character GUID form, which is sent to the servers and
      // returned to the caller.
      String clientId = Guid.NewGuid().ToString();
      ReregisterClient(clientId, machine, name, password, domain, encrypted);
      return clientId;
    }

    /// <summary>
    /// Registers one client id with every connection that reports itself primary, in list order.
    /// The call is synchronous with no timeout or failover retry. The first error reported by any
    /// primary stops the loop through ThrowComError.
    /// </summary>
    public void ReregisterClient(String clientId, String machine, String name, String password, String domain, bool encrypted)
    {
      Exception mssError;

      bool registered = false;
      // Snapshot of the connections, so no lock is held during remote calls.
      List<MetadataConnection> connections = GetConnectionList();
      foreach (MetadataConnection mdcon in connections)
      {
        if (mdcon.IsPrimary == true)
        {
          RegisterClientDelegate del = new RegisterClientDelegate(mdcon.RegisterClient);
          del.Invoke(machine, name, password, domain, encrypted, clientId, out mssError);
          //The client is coming into both servers so no need to resync the slave connection
          if (mssError is MetadataException)
            ((MetadataException) mssError).ThrowComError();
          else if (mssError != null)
            new MetadataException(mssError).ThrowComError();
          // Marked only after a primary has returned no error; if no connection was primary, the
          // check below reports E_FAIL.
          registered = true;
        }
      }
      connections.Clear();
      if (!registered)
        new MetadataException("No metadata server is primary", (int)HRESULT.E_FAIL).ThrowComError();
    }

    /// <summary>
    /// Routed by path; rulesXml is sent unchanged to the primary.
    /// </summary>
    public void SetAccessRules(string clientId, string path, string rulesXml)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(path, out primary, out backup);
      SetAccessRulesDelegate del = new SetAccessRulesDelegate(primary.SetAccessRules);
      IAsyncResult delResult = del.BeginInvoke(clientId, path, rulesXml, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          SetAccessRules(clientId, path, rulesXml);
      }
      else
      {
        AbandonDelegate(delResult);
        SetAccessRules(clientId, path, rulesXml);
      }
    }

    /// <summary>
    /// Also called by ExcludeResults once per bin of a cached result, so each check there can wait
    /// through the same timeout and failover rounds.
    /// </summary>
    public bool VerifyPermission(string clientId, string path, Permissions permission)
    {
      bool retVal = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(path, out primary, out backup);
      VerifyPermissionDelegate del = new VerifyPermissionDelegate(primary.VerifyPermission);
      IAsyncResult delResult = del.BeginInvoke(clientId, path, permission, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = VerifyPermission(clientId, path, permission);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = VerifyPermission(clientId, path, permission);
      }
      return retVal;
    }

    /// <summary>
    /// Routed by assetPath; flags and both identifiers go to the server unchanged.
    /// </summary>
    public string GetAssetState(string clientId, string assetId, string assetPath, uint flags)
    {
      string retVal = "";
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      GetAssetStateDelegate del = new GetAssetStateDelegate(primary.GetAssetState);
      IAsyncResult delResult = del.BeginInvoke(clientId, assetId, assetPath, flags, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal =del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetAssetState(clientId, assetId, assetPath, flags);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal =GetAssetState(clientId, assetId, assetPath, flags);
      }
      return retVal;
    }
    #endregion

    #region Private Helpers

    /// <summary>
    /// Only queues the call; the cleanup thread later ends it with EndInvoke once it has completed.
    /// </summary>
    private void AbandonDelegate(IAsyncResult aResult)
    {
      lock(_abandonedDelegateList)
        _abandonedDelegateList.Add(aResult);
    }

    /// <summary>
    /// Returns a new list holding the same connection objects, built under the lock. The connection
    /// objects themselves are shared, not copied.
    /// </summary>
    private List<MetadataConnection> GetConnectionList()
    {
      List<MetadataConnection> retVal;

      lock (_connectionList)
      {
        retVal = new List<MetadataConnection>(_connectionList.Count);
        foreach (MetadataConnection mdcon in _connectionList)
        {
          retVal.Add(mdcon);
        }
      }
      return retVal;
    }

    /// <summary>
    /// Uses the same volume parsing as GetPrimaryConnection, but it neither waits for recovery nor
    /// fills in a primary. It returns a backup only when exactly two connections match and exactly
    /// one of them is primary, and null otherwise.
    /// </summary>
    private void GetBackupConnection(String path, out MetadataConnection backup)
    {
      backup = null;
      String volume = "";
      int separatorPos = path.IndexOf(':');
      if (separatorPos == -1)
        volume = path;
      else
        volume = path.Substring(0, separatorPos + 1);
      int conCnt = 0;
      MetadataConnection[] volMatch = new MetadataConnection[2];

      lock (_connectionList)
      {
        foreach (MetadataConnection mdcon in _connectionList)
        {
          if (mdcon.IsAssignedVolume(volume) == true)
            volMatch[conCnt++] = mdcon;
        }
      }
      if (conCnt == 0)
      //Didn't find the volume.
      {
        string errMsg = String.Format("Could not find server for volume '{0}'", volume);
        MetadataException mse = new MetadataException(errMsg, (int)HRESULT.E_FAIL);
        mse.LogEntryPoint("MetadataProxy.GetBackupConnection");
        mse.ThrowComError();
      }
      else if (conCnt == 2)
      //Found two connections but the volume is in both,
      {
        if (volMatch[0].IsPrimary && !volMatch[1].IsPrimary)
        {
          backup = volMatch[1];
        }
        else if (!volMatch[0].IsPrimary && volMatch[1].IsPrimary)
        {
          backup = volMatch[0];
        }
      }
    }

    /// <summary>
    /// Get back two connections.  The primary one will be the primary of the two, and the secondary will be the backup.
    /// </summary>
    /// <param name="path">Asset path</param>
    /// <param name="backup"></param>
    /// <returns>primary</returns>
    private void GetPrimaryConnection(String path, out MetadataConnection primary, out MetadataConnection backup)
    {
      // Example: "news:/bins/clip1" has its ':' at index 4, so the volume is "news:", colon
      // included. A path without ':' is used whole as the volume. A null path throws
      // NullReferenceException at the Length check.
      primary = null;
      backup = null;
      String volume = "";
      if(path.Length > 0)
      {
        int separatorPos = path.IndexOf(':');
        if (separatorPos == -1)
          volume = path;
        else
          volume = path.Substring(0, separatorPos + 1);
      }
      int conCnt = 0;
      // There are only two slots: a volume is served by at most two connections, and the empty path
      // takes the first two (the server pair that Connect makes first).
      MetadataConnection[] volMatch = new MetadataConnection[2];

      lock (_connectionList)
      {
        foreach (MetadataConnection mdcon in _connectionList)
        {
          // The slot bound means that at most two connections are taken, in list order; any later
          // match is ignored.
          if ((volume == string.Empty || mdcon.IsAssignedVolume(volume) == true) && conCnt < volMatch.Length)
            volMatch[conCnt++] = mdcon;
        }
      }
      // No connection serves the volume, so the error is reported at once without waiting.
      if (conCnt == 0)
      //Didn't find the volume.
      {
        string errMsg = String.Format("Could not find server for volume '{0}'", volume);
        MetadataException mse = new MetadataException(errMsg, (int)HRESULT.E_FAIL);
        mse.LogEntryPoint("MetadataProxy.GetPrimaryConnection");
        mse.ThrowComError();
      }
      else if (conCnt == 1)
      //Found one connection that handles the given volume.  It will eventually be the primary.
      {
        // A single match is polled once a second, up to twenty times, until it reports primary.
        // backup stays null, so failover is impossible and WaitForDelegate only logs slow
        // responses.
        bool foundPrimary = false;

        //Wait here while the system recovers.  This can take several seconds.  20x1000=20 seconds.
        for (int retryCount = 0; retryCount < MaxReconnectRetries; retryCount++)
        {
          if (volMatch[0].IsPrimary)
          {
            primary = volMatch[0];
            foundPrimary = true;
            break;
          }
          Thread.Sleep(ReconnectTimeout);
        }
        //Check to make sure we found a server that thinks it is the primary.
        if (foundPrimary == false)
        {
          string errMsg = String.Format("Could not find primary server for volume '{0}'", volMatch[0].ServerName);
          MetadataException mse = new MetadataException(errMsg, (int)HRESULT.E_FAIL);
          mse.LogEntryPoint("MetadataProxy.GetPrimaryConnection");
          mse.ThrowComError();
        }
      }
      else if (conCnt == 2)
      //Found two connections.  One will eventually be the primary, one the backup.
      {
        // Exactly one of the pair must report primary. If both or neither do, the loop sleeps and
        // checks again, up to twenty times (about 20 s), before giving up.
        bool foundPrimary = false;

        //Wait here while the system recovers.  This can take several seconds.  20x1000=20 seconds.
        for (int retryCount = 0; retryCount < MaxReconnectRetries; retryCount++)
        {
          if (volMatch[0].IsPrimary && !volMatch[1].IsPrimary)
          {
            primary = volMatch[0];
            backup = volMatch[1];
            foundPrimary = true;
            break;
          }
          else if (!volMatch[0].IsPrimary && volMatch[1].IsPrimary)
          {
            primary = volMatch[1];
            backup = volMatch[0];
            foundPrimary = true;
            break;
          }
          Thread.Sleep(ReconnectTimeout);
        }
        //Check to make sure we found two servers that think the are the different primary, only one thinks it is the primary
        if (foundPrimary == false)
        {
          string errMsg = String.Format("Cannot determine which server is primary for volume '{0}'", volume);
          MetadataException mse = new MetadataException(errMsg, (int)HRESULT.E_FAIL);
          mse.LogEntryPoint("MetadataProxy.GetPrimaryConnection");
          mse.ThrowComError();
        }
      }
    }

    /// <summary>
    /// Returns true when the caller may use the result, false when a failover has happened and the
    /// caller must send the request again; otherwise the error is raised. The type check is exact,
    /// so a subclass of MetadataException takes the failover path. MetadataException errors are
    /// raised as COM errors without failover. A wrong-server HRESULT is additionally logged.
    /// </summary>
    private bool ProcessDelegateReturn(MetadataConnection primary, MetadataConnection backup, IAsyncResult aResult, Exception err)
    {
      bool retVal = true;
      if (err != null)
      {
        if(err.GetType() == typeof(MetadataException))
        {
          if(((MetadataException) err).InnerError == (int) HRESULT.E_GETTINGWRONGSERVERINFO)
          {
            // A delegate's ToString gives its type's full name, for example
            // "IxmeZo.Mseries.MetadataSrv.MetadataProxy+AddNoticeDelegate", which becomes
            // "MetadataProxy+AddNoticeDelegate" once the namespace is removed.
            string asyncType = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.","");
            LogAccess.LogMsg("**** {0}: Called into the wrong server", asyncType);
          }
          ((MetadataException) err).ThrowComError();
        }
        else
        {
          // With no backup, any non-metadata error marks the primary as failed and raises a
          // COMException carrying the original message and inner exception.
          if (backup == null)
          //Only one connection in the cluster.  Nowhere to fail over.  Just bail after logging the error
          {
            string logMsg = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.","");
            LogAccess.LogMsg("{0}: '{1}'", logMsg, err.Message);

            //This puts primary in reconnect mode.
            primary.FailConnection();
            throw new COMException(err.Message, err.InnerException);
          }
          else
          {
            string logMsg = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.","");
            // Polls once a second for up to twenty rounds. Each round either sees the backup
            // promoted, which returns false for a retry; or sees the primary still connected and
            // primary, which means the call itself failed and raises a COMException; or logs the
            // attempt and waits again. After twenty rounds with neither case, retVal is still true
            // and no exception is raised.
            for (int retry = 0; retry < MaxReconnectRetries; retry++)
            {
              // Waits first, so the connection monitor (500 ms polls) has seen a server that has gone.
              Thread.Sleep(ReconnectTimeout);
              //Failover, backup said it is now the primary, old primary is the backup.
              if (backup.IsPrimary)
              {
                LogAccess.LogMsg("{0}: Failing over from '{1}'. '{2}' is the new primary server", logMsg, primary.ServerName, backup.ServerName);
                primary.FailConnection();
                retVal = false;
                break;
              }
              //Ensures there was a good connection but the call failed.
              else if (primary.IsConnected && primary.IsPrimary)
              {
                throw new COMException(err.Message, err.InnerException);
              }
              //No failover yet, the systems are probably recovering.
              else
              {
                LogAccess.LogMsg("{0}: Failed to reconnect to server {1} - Attempt #{2}", logMsg, primary.ServerName, retry + 1);
              }
            }
          }
        }
      }
      return retVal;
    }

    /// <summary>
    /// Runs until _connected is cleared. Each pass sleeps 500 ms and takes at most one queued call.
    /// A finished call has its wait handle closed and is ended with the EndInvoke that matches its
    /// delegate type; the result and error are discarded. Exceptions are swallowed so that one bad
    /// item cannot stop the loop.
    /// </summary>
    private void RunAbandonedDelegateCleanup()
    {
      Exception err;

      while (_connected == true)
      {
        try
        {
          Thread.Sleep(MinDeleteTs);
          IAsyncResult abandoned = null;
          lock (_abandonedDelegateList)
          {
            if (_abandonedDelegateList.Count > 0)
            {
              // Taking the item from the head and re-adding unfinished ones at the tail cycles
              // through the queue, one item every 500 ms.
              abandoned = _abandonedDelegateList[0];
              _abandonedDelegateList.RemoveAt(0);
            }
          }
          if (abandoned != null)
          {
            if (abandoned.IsCompleted == true)
            {
              // WaitForDelegate closes the handle only after a successful wait, and calls reach
              // this queue only after a wait ended in failover, so the handle is still open here.
              abandoned.AsyncWaitHandle.Close();
              if (abandoned.AsyncState.GetType() == typeof(AddNoticeDelegate))
              {
                ((AddNoticeDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(AssetExistsDelegate))
              {
                ((AssetExistsDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(BinExistsDelegate))
              {
                ((BinExistsDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(CloseAssetDelegate))
              {
                ((CloseAssetDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(CreateAssetDelegate))
              {
                ((CreateAssetDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(CreateBinDelegate))
              {
                ((CreateBinDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(DeleteAssetDelegate))
              {
                ((DeleteAssetDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(DeleteAttachmentDelegate))
              {
                ((DeleteAttachmentDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(DeleteBinDelegate))
              {
                ((DeleteBinDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(DeleteFilesDelegate))
              {
                ((DeleteFilesDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(GetAssetStateDelegate))
              {
                ((GetAssetStateDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(ModifyAssetDelegate))
              {
                ((ModifyAssetDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(MoveAssetDelegate))
              {
                ((MoveAssetDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(MoveBinDelegate))
              {
                ((MoveBinDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(OpenAssetDelegate))
              {
                // EndInvoke requires variables for every out parameter, even though these values
                // are thrown away.
                bool rw;
                ((OpenAssetDelegate)abandoned.AsyncState).EndInvoke(out rw, out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(ReadAttachmentDelegate))
              {
                bool valid;
                ((ReadAttachmentDelegate)abandoned.AsyncState).EndInvoke(out valid, out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(ReadThumbnailDelegate))
              {
                bool valid;
                ((ReadThumbnailDelegate)abandoned.AsyncState).EndInvoke(out valid, out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(RenameAssetDelegate))
              {
                ((RenameAssetDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(RenameBinDelegate))
              {
                ((RenameBinDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(WriteAttachmentDelegate))
              {
                ((WriteAttachmentDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(VerifyPermissionDelegate))
              {
                ((VerifyPermissionDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
              else if (abandoned.AsyncState.GetType() == typeof(WriteThumbnailDelegate))
              {
                ((WriteThumbnailDelegate)abandoned.AsyncState).EndInvoke(out err, abandoned);
              }
            }
            else
            {
              // Still running on the old server; it goes back at the tail and is checked again on
              // a later pass.
              lock(_abandonedDelegateList)
                _abandonedDelegateList.Add(abandoned);
            }
          }
        }
        catch(Exception)
        {
        }
      }
    }

    /// <summary>
    /// Blocks until a newly made connection set is usable. A single connection must finish
    /// connecting and then report primary after a 1 s pause. A pair is polled until either side
    /// finishes connecting and reports primary, and is then checked for a consistent primary/backup
    /// state.
    /// </summary>
    private void WaitForConnection(MetadataConnection fsm1, MetadataConnection fsm2)
    {
      if (fsm2== null)
      {
        while (fsm1.IsConnectionPending == true)
        //Don't return until we are done with the connection process.
        {
          Thread.Sleep(100);
        }
        // A one-second pause after connecting, before the primary check.
        Thread.Sleep(1000);
        //When only one server, it has to be the primary
        if (!fsm1.IsPrimary)
        {
          String errMsg = String.Format("Server '{0}' does not think it is primary.", fsm1.ServerName);
          MetadataException mse = new MetadataException(errMsg,(int)HRESULT.E_GETTINGWRONGSERVERINFO);
          mse.LogEntryPoint("MetadataProxy.WaitForConnection '{0}'", fsm1.ServerName);
          mse.ThrowComError();
        }
      }
      else
      {
        bool foundPrimary = false;

        //Wait here while we determine who is what.
        while (!foundPrimary)
        {
          //Wait in small chunks so we can tell when we found a server that is primary.
          for (int i = 0; i < 600; i++)
          {
            if (!fsm1.IsConnectionPending && fsm1.IsPrimary)
            {
              foundPrimary = true;
              break;
            }
            if (!fsm2.IsConnectionPending && fsm2.IsPrimary)
            {
              foundPrimary = true;
              break;
            }
            Thread.Sleep(100);
          }
          //No one is primary.
          if (!foundPrimary)
          {
            String logMsg = String.Format("Waiting for connection to either '{0}' or '{1}'...", fsm1.ServerName, fsm2.ServerName);
            LogAccess.LogMsg(logMsg);
          }
        }
        Thread.Sleep(1000);
        //Wait for clips to be recached after a connection.
        if (!fsm1.IsPrimary && !fsm2.IsPrimary)
        {
          while (fsm1.IsCachingClips || fsm2.IsCachingClips)
            Thread.Sleep(100);
        }

        // E_GETTINGWRONGSERVERINFO is used for all three inconsistent states: no connection, two
        // primaries, or no primary.
        if (!fsm1.IsConnected && !fsm2.IsConnected)
        {
          String errMsg = String.Format("Could not connect to either '{0}' or '{1}'.", fsm1.ServerName, fsm2.ServerName);
          MetadataException mse = new MetadataException(errMsg, (int)HRESULT.E_GETTINGWRONGSERVERINFO);
          mse.LogEntryPoint("MetadataProxy.WaitForConnection");
          mse.ThrowComError();
        }
        if (fsm1.IsPrimary && fsm2.IsPrimary)
        {
          String errMsg = String.Format("Both servers think they are primary: '{0}', '{1}'", fsm1.ServerName, fsm2.ServerName);
          MetadataException mse = new MetadataException(errMsg, (int)HRESULT.E_GETTINGWRONGSERVERINFO);
          mse.LogEntryPoint("MetadataProxy.WaitForConnection");
          mse.ThrowComError();
        }
        if (!fsm1.IsPrimary && !fsm2.IsPrimary)
        {
          String errMsg = String.Format("Neither server is primary: '{0}', '{1}'", fsm1.ServerName, fsm2.ServerName);
          MetadataException mse = new MetadataException(errMsg, (int)HRESULT.E_GETTINGWRONGSERVERINFO);
          mse.LogEntryPoint("MetadataProxy.WaitForConnection");
          mse.ThrowComError();
        }
        // At this point exactly one side is primary; an unconnected side is only logged, and the
        // proxy goes on with the one side that is connected.
        if (!fsm1.IsConnected)
        {
          LogAccess.LogMsg("Not connected to backup server '{0}'", fsm1.ServerName);
        }
        else if (!fsm2.IsConnected)
        {
          LogAccess.LogMsg("Not connected to backup server '{0}'", fsm2.ServerName);
        }
      }
    }

    /// <summary>
    /// Waits in rounds of timeout ms. It returns true as soon as the call completes, after closing
    /// its wait handle. With a backup, each expired round checks whether the backup has become
    /// primary; if so, it fails the old primary and returns false. Example: a call taking 7 s at
    /// 3000 ms with no failover logs two slow responses and then returns true.
    /// </summary>
    private bool WaitForDelegate(MetadataConnection primary, MetadataConnection backup, IAsyncResult aResult, int timeout)
    {
      bool done = false;
      bool retVal = true;

      while (!done)
      {
        // The false argument means the wait does not leave the synchronization context first.
        if (aResult.AsyncWaitHandle.WaitOne(timeout, false))
        {
          aResult.AsyncWaitHandle.Close();
          done = true;
        }
        else
        {
          String asyncType = aResult.AsyncState.ToString().Replace("IxmeZo.Mseries.MetadataSrv.","");
          if (backup != null)
          //Possibilities are two servers, two volumes, or more
          {
            //Didn't respond, either slow network or slow server.  Test if primary changed which is slow server.
            LogAccess.LogMsg("{0}: Slow response from '{1}'. Checking for failover", asyncType, primary.ServerName);
            if (backup.IsPrimary)
            {
              LogAccess.LogMsg("Connection to '{0}' has timed out. '{1}' is the new primary server", primary.ServerName, backup.ServerName);
              primary.FailConnection();
              retVal = false;
              done = true;                //Done with the major loop.
            }
          }
          else
          //Only one metadata server exists, and therefore, only one volume
          {
            LogAccess.LogMsg("{0}: Slow response from '{1}'.", asyncType, primary.ServerName);
          }
        }
      }
      return retVal;
    }

    #endregion

    #region DBCacheAccess Wrapper Methods

    /// <summary>
    /// With _useClipCache the notice goes to the local database cache; otherwise it goes to the
    /// server chosen for the empty path.
    /// </summary>
    public void ClientUpdate(string notice)
    {
      if (_useClipCache == true)
        _dbCacheAccess.ClientUpdate(notice);
      else
      {
        Exception mssError;

        MetadataConnection backup;
        MetadataConnection primary;
        // With "" the first two connections match.
        GetPrimaryConnection("", out primary, out backup);
        ClientUpdateDelegate del = new ClientUpdateDelegate(primary.ClientUpdate);
        IAsyncResult delResult = del.BeginInvoke(notice, out mssError, null, del);
        if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
        {
          del.EndInvoke(out mssError, delResult);
          if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
            ClientUpdate(notice);
        }
        else
        {
          AbandonDelegate(delResult);
          ClientUpdate(notice);
        }
      }
    }

    /// <summary>
    /// Same cache-or-server choice as ClientUpdate; the server branch uses the first two
    /// connections.
    /// </summary>
    public void CloseAllResults(string clientId)
    {
      if (_useClipCache == true)
        _dbCacheAccess.CloseAllResults(clientId);
      else
      {
        Exception mssError;

        MetadataConnection backup;
        MetadataConnection primary;
        GetPrimaryConnection("", out primary, out backup);
        CloseAllResultsDelegate del = new CloseAllResultsDelegate(primary.CloseAllResults);
        IAsyncResult delResult = del.BeginInvoke(clientId, out mssError, null, del);
        if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
        {
          del.EndInvoke(out mssError, delResult);
          if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
            CloseAllResults(clientId);
        }
        else
        {
          AbandonDelegate(delResult);
          CloseAllResults(clientId);
        }
      }
    }

    /// <summary>
    /// resultCode identifies a result set from an earlier select or enumerate call; the server
    /// branch routes by the empty path.
    /// </summary>
    public void CloseResults(ushort resultCode)
    {
      if (_useClipCache == true)
        _dbCacheAccess.CloseResults(resultCode);
      else
      {
        Exception mssError;

        MetadataConnection backup;
        MetadataConnection primary;
        GetPrimaryConnection("", out primary, out backup);
        CloseResultsDelegate del = new CloseResultsDelegate(primary.CloseResults);
        IAsyncResult delResult = del.BeginInvoke(resultCode, out mssError, null, del);
        if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
        {
          del.EndInvoke(out mssError, delResult);
          if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
            CloseResults(resultCode);

        }
        else
        {
          AbandonDelegate(delResult);
          CloseResults(resultCode);
        }
      }
    }

    /// <summary>
    /// Always answered by the database cache, whatever _useClipCache is set to.
    /// </summary>
    public String CreatePath(string volume, string bin, string name)
    {
        return _dbCacheAccess.CreatePath(volume, bin, name);
    }

    /// <summary>
    /// In the cache branch, bins in the result that the client may not explore are removed by
    /// ExcludeResults, and count is replaced by its result. The server branch returns the server's
    /// count unfiltered.
    /// </summary>
    public UInt16 EnumerateAssets(String clientId, String binPath, out Int32 count)
    {
      UInt16 retVal;
      if (_useClipCache == true)
      {
        retVal = _dbCacheAccess.EnumerateAssets(clientId, binPath, out count);
        count = ExcludeResults(clientId, binPath, retVal, count);
      }
      else
      {
        retVal = 0;
        Exception mssError;

        MetadataConnection backup;
        MetadataConnection primary;
        GetPrimaryConnection(binPath, out primary, out backup);
        EnumerateAssetsDelegate del = new EnumerateAssetsDelegate(primary.EnumerateAssets);
        IAsyncResult delResult = del.BeginInvoke(clientId, binPath, out count, out mssError, null, del);
        if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
        {
          retVal = del.EndInvoke(out count, out mssError, delResult);
          if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
            retVal = EnumerateAssets(clientId, binPath, out count);
        }
        else
        {
          AbandonDelegate(delResult);
          retVal = EnumerateAssets(clientId, binPath, out count);
        }
      }

      return retVal;
    }

    /// <summary>
    /// Cache answers directly when enabled; otherwise the request is routed by the parent path's
    /// volume.
    /// </summary>
    public UInt16 EnumerateBins(String clientId, String parentPath, out Int32 count)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.EnumerateBins(clientId, parentPath, out count);

      UInt16 retVal = 0;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(parentPath, out primary, out backup);
      EnumerateBinsDelegate del = new EnumerateBinsDelegate(primary.EnumerateBins);
      IAsyncResult delResult = del.BeginInvoke(clientId, parentPath, out count, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out count, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = EnumerateBins(clientId, parentPath, out count);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = EnumerateBins(clientId, parentPath, out count);
      }
      return retVal;
    }

    /// <summary>
    /// Not tied to any volume, so the server branch uses the first two connections through the
    /// empty path.
    /// </summary>
    public UInt16 EnumerateVolumes(String clientId, out Int32 count)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.EnumerateVolumes(clientId, out count);

      UInt16 retVal = 0;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection("", out primary, out backup);
      EnumerateVolumesDelegate del = new EnumerateVolumesDelegate(primary.EnumerateVolumes);
      IAsyncResult delResult = del.BeginInvoke(clientId, out count, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out count, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = EnumerateVolumes(clientId, out count);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = EnumerateVolumes(clientId, out count);
      }
      return retVal;
    }

    /// <summary>
    /// Cache lookup when enabled; otherwise routed by the asset path's volume.
    /// </summary>
    public String GetAssetId(String assetPath)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetAssetId(assetPath);

      String retVal = "";
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      GetAssetIdDelegate del = new GetAssetIdDelegate(primary.GetAssetId);
      IAsyncResult delResult = del.BeginInvoke(assetPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetAssetId(assetPath);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetAssetId(assetPath);
      }
      return retVal;
    }

    /// <summary>
    /// volume both selects the connection and is sent to the server with the asset id.
    /// </summary>
    public String GetAssetPath(String volume, String assetId)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetAssetPath(volume, assetId);

      String retVal = "";
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      GetAssetPathDelegate del = new GetAssetPathDelegate(primary.GetAssetPath);
      IAsyncResult delResult = del.BeginInvoke(volume, assetId, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetAssetPath(volume, assetId);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetAssetPath(volume, assetId);
      }
      return retVal;
    }

    /// <summary>
    /// valid comes from the cache call, or from EndInvoke or a retry in the server branch.
    /// </summary>
    public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetAssetProperty(assetPath, propertyQuery, out valid);

      object retVal = null;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      GetAssetPropertyDelegate del = new GetAssetPropertyDelegate(primary.GetAssetProperty);
      IAsyncResult delResult = del.BeginInvoke(assetPath, propertyQuery, out valid, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out valid, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetAssetProperty(assetPath, propertyQuery, out valid);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetAssetProperty(assetPath, propertyQuery, out valid);
      }
      return retVal;
    }

    /// <summary>
    /// Always answered by the database cache, whatever _useClipCache is set to.
    /// </summary>
    public String GetBaseDir(String volume)
    {
        return _dbCacheAccess.GetBaseDir(volume);
    }

    /// <summary>
    /// Cache lookup when enabled; otherwise routed by the bin path's volume.
    /// </summary>
    public String GetBinId(String binPath)
    {
      if (_useClipCache == true)
      {
        return _dbCacheAccess.GetBinId(binPath);
      }

      String retVal = "";
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      GetBinIdDelegate del = new GetBinIdDelegate(primary.GetBinId);
      IAsyncResult delResult = del.BeginInvoke(binPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetBinId(binPath);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetBinId(binPath);
      }
      return retVal;
    }

    /// <summary>
    /// volume both selects the connection and is sent to the server with the bin id.
    /// </summary>
    public String GetBinPath(String volume, String binId)
    {
      if (_useClipCache == true)
      {
        return _dbCacheAccess.GetBinPath(volume, binId);
      }
      String retVal = "";
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      GetBinPathDelegate del = new GetBinPathDelegate(primary.GetBinPath);
      IAsyncResult delResult = del.BeginInvoke(volume, binId, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetBinPath(volume, binId);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetBinPath(volume, binId);
      }
      return retVal;
    }

    /// <summary>
    /// Same shape as GetAssetProperty, keyed on the bin path.
    /// </summary>
    public object GetBinProperty(string binPath, string propertyQuery, out bool valid)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetBinProperty(binPath, propertyQuery, out valid);

      object retVal = null;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      GetBinPropertyDelegate del = new GetBinPropertyDelegate(primary.GetBinProperty);
      IAsyncResult delResult = del.BeginInvoke(binPath, propertyQuery, out valid, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out valid, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetBinProperty(binPath, propertyQuery, out valid);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetBinProperty(binPath, propertyQuery, out valid);
      }
      return retVal;
    }

    /// <summary>
    /// The server branch uses the empty path. EndInvoke writes the updated position back into the
    /// caller's variables. After an abandoned call, the retry starts from the caller's position,
    /// unchanged by the abandoned call.
    /// </summary>
    public object GetChanges(ref UInt32 iterCount, ref Int32 index, int maxCount, bool all)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetChanges(ref iterCount, ref index, maxCount, all);

      object retVal = null;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection("", out primary, out backup);
      GetChangesDelegate del = new GetChangesDelegate(primary.GetChanges);
      IAsyncResult delResult = del.BeginInvoke(ref iterCount, ref index, maxCount, all, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(ref iterCount, ref index, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetChanges(ref iterCount, ref index, maxCount, all);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetChanges(ref iterCount, ref index, maxCount, all);
      }
      return retVal;
    }

    /// <summary>
    /// A snapshot of the volume's clips from its primary server, with the change position to pass
    /// to GetChanges.
    /// </summary>
    public void Copy(string volume, UInt32 flags, out object snapshot, out UInt32 iterCount, out int index)
    {
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      CopyDelegate del = new CopyDelegate(primary.Copy);
      IAsyncResult delResult = del.BeginInvoke(volume, flags, out snapshot, out iterCount, out index, out mssError, null, del);
      // Uses LongTimeout, 10 s per wait round instead of 3 s. Unlike the other cache methods, Copy
      // always goes to the server.
      if (WaitForDelegate(primary, backup, delResult, LongTimeout) == true)
      {
        del.EndInvoke(out snapshot, out iterCount, out index, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          Copy(volume, flags, out snapshot, out iterCount, out index);
      }
      else
      {
        AbandonDelegate(delResult);
        Copy(volume, flags, out snapshot, out iterCount, out index);
      }
    }

    /// <summary>
    /// volume selects the connection and is sent with the extension id and query.
    /// </summary>
    public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetExtensionProperty(volume, extensionId, propertyQuery, out valid);

      object retVal = null;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      GetExtensionPropertyDelegate del = new GetExtensionPropertyDelegate(primary.GetExtensionProperty);
      IAsyncResult delResult = del.BeginInvoke(volume, extensionId, propertyQuery, out valid, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out valid, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetExtensionProperty(volume, extensionId, propertyQuery, out valid);;
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetExtensionProperty(volume, extensionId, propertyQuery, out valid);;
      }
      return retVal;
    }

    /// <summary>
    /// Not tied to a volume, so the server branch uses the empty path; updateCount arrives through
    /// EndInvoke.
    /// </summary>
    public String GetInstanceId(out UInt32 updateCount)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetInstanceId(out updateCount);

      String retVal = "";
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection("", out primary, out backup);
      GetInstanceIdDelegate del = new GetInstanceIdDelegate(primary.GetInstanceId);
      IAsyncResult delResult = del.BeginInvoke(out updateCount, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out updateCount, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetInstanceId(out updateCount);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetInstanceId(out updateCount);
      }
      return retVal;
    }

    /// <summary>
    /// Cache count when enabled; otherwise routed by the bin path's volume.
    /// </summary>
    public Int32 GetNumAssets(String binPath)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetNumAssets(binPath);

      Int32 retVal = 0;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      GetNumAssetsDelegate del = new GetNumAssetsDelegate(primary.GetNumAssets);
      IAsyncResult delResult = del.BeginInvoke(binPath, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetNumAssets(binPath);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetNumAssets(binPath);
      }
      return retVal;
    }

    /// <summary>
    /// startIndex and maxCount select a slice of the result set; count is filled by the cache or by
    /// EndInvoke.
    /// </summary>
    public object GetResultProperty(UInt16 resultCode, string propertyQuery, Int32 startIndex, Int32 maxCount, out Int32 count)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);

      object retVal = null;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection("", out primary, out backup);
      GetResultPropertyDelegate del = new GetResultPropertyDelegate(primary.GetResultProperty);
      IAsyncResult delResult = del.BeginInvoke(resultCode, propertyQuery, startIndex, maxCount, out count, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out count, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);
      }
      return retVal;
    }

    /// <summary>
    /// Same paging parameters as GetResultProperty, returning XML results; the server branch uses
    /// the empty path.
    /// </summary>
    public object GetXmlResults(UInt16 resultCode, Int32 startIndex, Int32 maxCount, out Int32 count)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.GetXmlResults(resultCode, startIndex, maxCount, out count);

      object retVal = null;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection("", out primary, out backup);
      GetXmlResultsDelegate del = new GetXmlResultsDelegate(primary.GetXmlResults);
      IAsyncResult delResult = del.BeginInvoke(resultCode, startIndex, maxCount, out count, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out count, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = GetXmlResults(resultCode, startIndex, maxCount, out count);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = GetXmlResults(resultCode, startIndex, maxCount, out count);
      }
      return retVal;
    }

    /// <summary>
    /// Not tied to a volume, so the server branch uses the empty path.
    /// </summary>
    public void RemoveId(String id)
    {
      if (_useClipCache == true)
        _dbCacheAccess.RemoveId(id);
      else
      {
        Exception mssError;

        MetadataConnection backup;
        MetadataConnection primary;
        GetPrimaryConnection("", out primary, out backup);
        RemoveIdDelegate del = new RemoveIdDelegate(primary.RemoveId);
        IAsyncResult delResult = del.BeginInvoke(id, out mssError, null, del);
        if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
        {
          del.EndInvoke(out mssError, delResult);
          if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
            RemoveId(id);
        }
        else
        {
          AbandonDelegate(delResult);
          RemoveId(id);
        }
      }
    }

    /// <summary>
    /// The server branch routes by newPath's volume, not by the id.
    /// </summary>
    public void RenameId(string id, string newPath)
    {
      if (_useClipCache == true)
        _dbCacheAccess.RenameId(id, newPath);
      else
      {
        Exception mssError;

        MetadataConnection backup;
        MetadataConnection primary;
        GetPrimaryConnection(newPath, out primary, out backup);
        RenameIdDelegate del = new RenameIdDelegate(primary.RenameId);
        IAsyncResult delResult = del.BeginInvoke(id, newPath, out mssError, null, del);
        if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
        {
          del.EndInvoke(out mssError, delResult);
          if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
            RenameId(id, newPath);
        }
        else
        {
          AbandonDelegate(delResult);
          RenameId(id, newPath);
        }
      }
    }

    /// <summary>
    /// volume selects the connection and is also sent to the server with the query text.
    /// </summary>
    public UInt16 Select(String clientId, String volume, String query, out Int32 count)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.Select(clientId, volume, query, out count);

      UInt16 retVal = 0;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      SelectDelegate del = new SelectDelegate(primary.Select);
      IAsyncResult delResult = del.BeginInvoke(clientId, volume, query, out count, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out count, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = Select(clientId, volume, query, out count);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = Select(clientId, volume, query, out count);
      }
      return retVal;
    }

    /// <summary>
    /// The cache branch filters the result through ExcludeResults, as EnumerateAssets does; the
    /// server branch does not.
    /// </summary>
    public UInt16 SelectAssets(String clientId, String volume, String where, out Int32 count)
    {
      UInt16 retVal;
      if (_useClipCache == true)
      {
        retVal = _dbCacheAccess.SelectAssets(clientId, volume, where, out count);
        count = ExcludeResults(clientId, volume, retVal, count);
      }
      else
      {
        retVal = 0;
        Exception mssError;

        MetadataConnection backup;
        MetadataConnection primary;
        GetPrimaryConnection(volume, out primary, out backup);
        SelectAssetsDelegate del = new SelectAssetsDelegate(primary.SelectAssets);
        IAsyncResult delResult = del.BeginInvoke(clientId, volume, where, out count, out mssError, null, del);
        if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
        {
          retVal = del.EndInvoke(out count, out mssError, delResult);
          if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
            retVal = SelectAssets(clientId, volume, where, out count);
        }
        else
        {
          AbandonDelegate(delResult);
          retVal = SelectAssets(clientId, volume, where, out count);
        }
      }
      return retVal;
    }

    /// <summary>
    /// Cache result when enabled; otherwise routed by the volume argument, without filtering.
    /// </summary>
    public UInt16 SelectBins(String clientId, String volume, String where, out Int32 count)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.SelectBins(clientId, volume, where, out count);

      UInt16 retVal = 0;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      SelectBinsDelegate del = new SelectBinsDelegate(primary.SelectBins);
      IAsyncResult delResult = del.BeginInvoke(clientId, volume, where, out count, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out count, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = SelectBins(clientId, volume, where, out count);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = SelectBins(clientId, volume, where, out count);
      }
      return retVal;
    }

    /// <summary>
    /// Same shape as SelectBins, for extension queries.
    /// </summary>
    public UInt16 SelectExtension(String clientId, String volume, String where, out Int32 count)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.SelectExtension(clientId, volume, where, out count);

      UInt16 retVal = 0;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(volume, out primary, out backup);
      SelectExtensionDelegate del = new SelectExtensionDelegate(primary.SelectExtension);
      IAsyncResult delResult = del.BeginInvoke(clientId, volume, where, out count, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out count, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = SelectExtension(clientId, volume, where, out count);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = SelectExtension(clientId, volume, where, out count);
      }
      return retVal;
    }

    /// <summary>
    /// Both out ids come from the cache call, or from EndInvoke or the retry in the server branch.
    /// </summary>
    public bool TryGetAssetId(string assetPath, out String assetId, out String binId)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.TryGetAssetId(assetPath, out assetId, out binId);

      bool retVal = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(assetPath, out primary, out backup);
      TryGetAssetIdDelegate del = new TryGetAssetIdDelegate(primary.TryGetAssetId);
      IAsyncResult delResult = del.BeginInvoke(assetPath, out assetId, out binId, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out assetId, out binId, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = TryGetAssetId(assetPath, out assetId, out binId);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = TryGetAssetId(assetPath, out assetId, out binId);
      }
      return retVal;
    }

    /// <summary>
    /// Same shape as TryGetAssetId, returning the bin id and its parent id.
    /// </summary>
    public bool TryGetBinId(String binPath, out String binId, out String parentId)
    {
      if (_useClipCache == true)
        return _dbCacheAccess.TryGetBinId(binPath, out binId, out parentId);

      bool retVal = false;
      Exception mssError;

      MetadataConnection backup;
      MetadataConnection primary;
      GetPrimaryConnection(binPath, out primary, out backup);
      TryGetBinIdDelegate del = new TryGetBinIdDelegate(primary.TryGetBinId);
      IAsyncResult delResult = del.BeginInvoke(binPath, out binId, out parentId, out mssError, null, del);
      if (WaitForDelegate(primary, backup, delResult, NormalTimeout) == true)
      {
        retVal = del.EndInvoke(out binId, out parentId, out mssError, delResult);
        if (ProcessDelegateReturn(primary, backup, delResult, mssError) == false)
          retVal = TryGetBinId(binPath, out binId, out parentId);
      }
      else
      {
        AbandonDelegate(delResult);
        retVal = TryGetBinId(binPath, out binId, out parentId);
      }
      return retVal;
    }

    /// <summary>
    /// Removes from a cached result every bin the client lacks Explore permission on and returns
    /// the new count. The bins are listed by the cache and resolved to paths through it, but each
    /// permission is checked by VerifyPermission on the primary. Example: bins b1, b2 and b3 with
    /// b2 denied give excluded = ["b2"], and the count becomes whatever ExcludeResultBinInfo
    /// returns. With nothing excluded, the incoming count is returned unchanged.
    /// </summary>
    private int ExcludeResults(String clientId, String path, ushort resultCode, int count)
    {
      String volume = "";
      int separatorPos = path.IndexOf(':');
      if (separatorPos == -1)
        volume = path;
      else
        volume = path.Substring(0, separatorPos + 1);

      List<string> excluded = new List<string>();
      object binIds = _dbCacheAccess.GetResultBinInfo(resultCode);
      // GetResultBinInfo's object must hold a string array; any other type makes this cast throw.
      foreach (string binId in (string[])binIds)
      {
        string binPath = _dbCacheAccess.GetBinPath(volume, binId);
        if (!VerifyPermission(clientId, binPath, Permissions.Explore))
          excluded.Add(binId);
      }
      if (excluded.Count > 0)
        count = _dbCacheAccess.ExcludeResultBinInfo(resultCode, excluded.ToArray());
      return count;
    }

    /// <summary>
    /// Passes straight through to the database cache, whatever _useClipCache is set to.
    /// </summary>
    public bool ToVersionXmlStr(String srcXml, int destVersion, out String destXml)
    {
      return _dbCacheAccess.ToVersionXmlStr(srcXml, destVersion, out destXml);
    }

    public bool ToVersionXmlObj(Object srcXml, int destVersion, out Object destXml)
    {
      return _dbCacheAccess.ToVersionXmlObj(srcXml, destVersion, out destXml);
    }


    #endregion
  }
}
