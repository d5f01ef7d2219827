using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;

namespace HotK2BinObj
{
	/// <summary>
	/// Monitors the media manager for clip changes and queues clips to export.
	/// </summary>
	class MonitorThread
	{
		IMediaMgr m_iMediaMgr = null;
		IAppServerLog m_logger = null;

        /// <summary>
        /// Clips are handed from this thread to DoLoad through this blocking queue.
        /// </summary>
        ArrayQueue m_newClipList = new ArrayQueue();

		public MonitorThread( IAppServer iAppServer, IAppServerLog logger )
		{
            try
            {
			    m_logger = logger;
			    m_iMediaMgr = iAppServer.CreateMediaMgr("HotBinExport");
            }
            catch( Exception e )
            {
                String msg = String.Format( "Failed to initialize the monitor thread. Error {0}", e.Message );
                m_logger.LogMsg(EntryPtMsgType.Error, 0, msg);
            }
        }

        private bool bStopThread = false;

        public void StopThread()
        {
            bStopThread = true;
        }

        public ClipInfo GetNextClip()
        {
            return (ClipInfo) m_newClipList.Get();
        }
        
        /// <summary>
        /// Tracks clips through their edit events: a clip added with equal mark-in and mark-out is
        /// held in pmList and is exported only when a later MovieModified event finds it there.
        /// </summary>
        public void DoMonitor()
        {
            List<PotentialMovie> pmList = new List<PotentialMovie>();
            
            while( !bStopThread )
            {
                try
                {   
                    Int32 changes = 0;
                    String xml = "";

                    // The call waits up to 1000 as its first argument; no changes leads to a
                    // 5-second sleep and a stale-entry check.
                    m_iMediaMgr.GetXmlChanges( 1000, ref changes, ref xml );

                    if( changes > 0 )
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml( xml );
                        XmlNamespaceManager namespaceManager = new XmlNamespaceManager( xmlDoc.NameTable );
                        // Change notices use the "PdrDB__1.0" namespace, so every XPath below
                        // needs the "ns" prefix.
                        namespaceManager.AddNamespace("ns","PdrDB__1.0");

                        XmlElement root = xmlDoc.DocumentElement;

                        XmlNode rootNode = root.SelectSingleNode("//ns:Data", namespaceManager);

                        XmlNodeList noticeList = rootNode.SelectNodes("ns:Notice", namespaceManager);

                        IEnumerator  enumator = noticeList.GetEnumerator();
                        
                        while( enumator.MoveNext() )
                        {
                            XmlNode notice = (XmlNode) enumator.Current;
                            
                            // A notice without one of these attributes throws, and the catch below
                            // drops the rest of that batch of notices.
                            String eventType   = notice.Attributes["EventType"].Value;
                           String movieName   = notice.Attributes["MovieName"].Value;
                            String groupName   = notice.Attributes["GroupName"].Value;
                            String datasetName = notice.Attributes["DatasetName"].Value;
                            String binName = datasetName + "/" + groupName;
                            
                            String srcUml = String.Format("/explodedFile/{0}/{1}/{2}", datasetName, groupName, movieName);
                            
                            if( eventType.Equals( "MovieAdded") )
			                {
                                // Clip is added (logged or moved into clip pool from pending clips)
                                // The new movie is partially created. We should wait until the mark-in and mark-out are adjusted.
				                XmlNode  movieAddedNode = notice.SelectSingleNode("ns:MovieAddedNotice", namespaceManager);
                                UInt32 markIn = Convert.ToUInt32 ( movieAddedNode.Attributes["MarkIn"].Value );
                                UInt32 markOut = Convert.ToUInt32 ( movieAddedNode.Attributes["MarkOut"].Value );
                                // Equal marks mean the clip is still being created. A clip added
                                // with real marks falls through and is exported at once.
                                if( (markOut-markIn) == 0 )
                                {
                                    // The mark-in and mark-out are still to be adjusted, don't do anythng
                                    // for this clip.
                                    Int32 index = pmList.FindIndex( pm => pm.srcUml == srcUml );
                                    // Duplicate adds are ignored so each pending clip is listed
                                    // once.
                                    if( index >= 0 )
                                        continue; // this movie is already in the potential importing movie list.
                                    
                                    PotentialMovie potentialMovie = new PotentialMovie(srcUml);
                                    pmList.Add( potentialMovie );
                                    
                                    continue;
                                }
			                }
                            else if( eventType.Equals( "MovieModified" ) )
			                {
                                // The mark-in and mark-out have been completed. we just
                                // removed it from pending list...and we can process to import this movie.
                                Int32 index = pmList.FindIndex( pm => pm.srcUml == srcUml );
                                // A MovieModified event for a clip not being held is ignored, so
                                // ordinary edits to existing clips are not exported.
                                if( index >= 0 )
                                    pmList.RemoveAt( index );
                                else
                                    continue;
                            }
                            else if( eventType.Equals( "MovieRenamed" ) )
			                {
                                // The name could be changed before the mark-in and out are adjusted.
                                // we should remove it from potential import list so it won't be imported.
                                
                                Int32 index = pmList.FindIndex( pm => pm.srcUml == srcUml );
                                
                                // A held clip is re-listed under its new name so its later
                                // MovieModified event still matches; renames of unheld clips are
                                // ignored.
                                if( index >= 0 )
                                {
                                    pmList.RemoveAt( index );
                                    
                                    // Get the new source UML from rename node
                                    // if it's not right, don't bother.

                                    try
                                    {
				                        XmlNode  renameNode = notice.SelectSingleNode("ns:RenameNotice", namespaceManager);
                                        movieName = renameNode.Attributes["MovieName"].Value;
                                        groupName = renameNode.Attributes["GroupName"].Value;
                                        datasetName = renameNode.Attributes["DatasetName"].Value;
                                        binName = datasetName + "/" + groupName;
            
                                        srcUml = String.Format("/explodedFile/{0}/{1}/{2}", datasetName, groupName, movieName);
                                        
                                        PotentialMovie pm = new PotentialMovie(srcUml);
                                        pmList.Add( pm );
                                    }
                                    catch( Exception )
                                    {
                                    }
                                }

                                continue;
                            }
                            else if( eventType.Equals( "MovieDeleted" ) )
			                {
                                // The movie is deleted, so remove it from awating list.
                                Int32 index = pmList.FindIndex( pm => pm.srcUml == srcUml );
                                if( index >= 0 )
                                {
                                    pmList.RemoveAt( index );
                                }

                                continue;
                            }
                            else
                                continue; // We don't care about other events , so just go next
                            
                            ClipInfo clipInfo = new ClipInfo();
                            
                            clipInfo.binName = binName;
                            clipInfo.uml = srcUml;
                            clipInfo.clipName = movieName;
                            
                            m_newClipList.Add(clipInfo);
                        }
                    }
                    else
                    {
                        // Drop a stale entry from the potential movie list.
                        if( pmList.Count > 0 )
                        {
                            if( pmList[0].IsEntryOld() )
                                pmList.RemoveAt( 0 );
                        }

                        // The sleep happens only when there were no changes, so bursts of notices
                        // are drained without delay.
                        System.Threading.Thread.Sleep( 5000 );
                    }
                }
                catch( Exception e )
                {
                    String msg = String.Format( "Failed to monitor the new events from movielib. Error {0}", e.Message );
                    m_logger.LogMsg(EntryPtMsgType.Error, 0, msg);
                }
            }
        }
	}

    /// <summary>
    /// 
    /// This class implements a wait-able queue using the Semaphore technology.
    ///
    /// It's purpose is to create a node-safe, auto-synchronizing queue for use
    /// in a multi-threaded environment.
    /// </summary>
    public class ArrayQueue : System.Collections.ArrayList
    {
        private System.Threading.Semaphore m_waitSem = null;

        public ArrayQueue( int instance ) : base()
        {
            // The semaphore count tracks queued items, so Get blocks until at least one Add has
            // happened.
            m_waitSem = new System.Threading.Semaphore( 0, Int32.MaxValue );
        }

        public ArrayQueue() : this( 0 )
        {
        }

        public override int Add(Object value)
        {   
            // -- lock the queue for this thread
            System.Threading.Monitor.Enter(this);

            // -- add the item to the queue
            int retVal = base.Add( value );

            // -- release our wait semaphore count: extra asset to signal waiters from Get()
            m_waitSem.Release();

            // -- release the lock
            System.Threading.Monitor.Exit(this);

            return retVal;
        }

        public Object Get( )
        {
            Object retVal = null;
            m_waitSem.WaitOne();

            // -- lock the queue for this thread
            System.Threading.Monitor.Enter(this);

            try
            {
                // -- get the first entry
                retVal = this[0];

                // -- remove it from the queue
                this.RemoveAt(0);
            }
            catch (Exception)
            {
                retVal = null;
            }
            finally
            {

                System.Threading.Monitor.Exit(this);  // -- release the lock
            }

            return retVal;
        }
    }

	public class PotentialMovie
    {
        public String srcUml;
        DateTime listAddTime;

        public PotentialMovie( String uml )
        {
            srcUml = uml;
            listAddTime = DateTime.Now;
        }

        public bool IsEntryOld()
        {
            // Pending entries expire after 60 minutes without a completing event.
            if( (DateTime.Now - listAddTime).TotalMinutes > 60.0 )
                return true;

            return false;
        }
      
    }
	

}
