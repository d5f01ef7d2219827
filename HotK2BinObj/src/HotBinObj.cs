/*
 * Runs the export service, which moves newly completed clips into file destinations chosen by the
 * configured rules. The constructor parses the config, then starts StreamCount transfer workers, a
 * media monitor thread, a load thread and a config reload thread, all as background threads.
 * DoLoad takes each clip queued by the monitor and picks the first export rule whose bin matches.
 * It then checks that the destination folder is writable, builds a destination path and enqueues
 * the source/destination pair on the transfer queue that all workers share. The rule list is
 * shared with the reload thread under a lock on the ConfigFile object.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;

using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.MediaMgr;

using IxmeZo.Mseries.TransferQueue;

namespace HotK2BinObj
{
	/// <summary>
	/// Information about a clip that may be exported.
	/// </summary>
	public class ClipInfo
	{
        /// <summary>
        /// uml is the source path handed to the transfer queue, binName is compared with rule bins,
        /// and clipName becomes the destination file name.
        /// </summary>
        public String uml;
        public String binName;
        public String clipName;
    }

	/// <summary>
	/// This is the entry point of exporting the hot media to K2 bin objects.
	/// </summary>
	public class HotK2Bin
	{
        /// <summary>
        /// Transfer Theads.
        /// </summary>
        TransferThread[]  m_xfrThreadObj;
        
        /// <summary>
        /// Monito thread object.
        /// </summary>
        MonitorThread  m_monitorThreadObj;
        
        /// <summary>
        /// Transfer Threads.
        /// </summary>
        Thread[] m_xfrThreads;

        /// <summary>
        /// Config file object.
        /// </summary>
		ConfigFile m_configFile = null;

		/// <summary>
		/// logger object.
		/// </summary>
		IAppServerLog m_logger = null;    
        
        /// <summary>
        /// Number of transfer workers.
        /// </summary>
        int m_numXfrs = 0;

        /// <summary>
        /// Stop flag.
        /// </summary>
        bool m_bStop = false;

        /// <summary>
        /// Monitor thread
        /// </summary>
        Thread m_movieMonitorThread = null;
        
        /// <summary>
        /// Monitor Config File
        /// </summary>
        Thread m_configUpdateThread = null;
        
        /// <summary>
        /// Load thread
        /// </summary>
        Thread m_loadThread = null;
        
        public HotK2Bin( IAppServer iAppServer, IXfrQueue iXfrQueue )
        {
            try 
            {
                m_logger = iAppServer.CreateLog("HotBinExport");

                m_configFile = new ConfigFile( m_logger );
         		m_configFile.ParseConfigFile();

                m_numXfrs = m_configFile.GetMaxNumXfrs();
                // The worker count is fixed here from StreamCount, and config reloads do not
                // change it. A StreamCount of 0 starts no workers.
                m_xfrThreads = new System.Threading.Thread[m_numXfrs];
                m_xfrThreadObj = new TransferThread[m_numXfrs];
                
                m_logger.LogMsg(EntryPtMsgType.Information, 0, "Maximum concurrent transfers allowed in hotbin export service is " + m_numXfrs);
                
                for (int i = 0; i < m_numXfrs; i++)
                {
                    m_xfrThreadObj[i] = new TransferThread( iXfrQueue, m_logger );
                    m_xfrThreads[i] = new System.Threading.Thread(new ThreadStart(m_xfrThreadObj[i].DoTransfer));
                    m_xfrThreads[i].IsBackground = true;
                    m_xfrThreads[i].Start();
                }
                
                // The monitor object must exist before the load thread starts, because DoLoad
                // takes clips from it.
                m_monitorThreadObj = new MonitorThread( iAppServer, m_logger );

                m_movieMonitorThread = new System.Threading.Thread( new ThreadStart(m_monitorThreadObj.DoMonitor) );
                m_movieMonitorThread.IsBackground = true;
                m_movieMonitorThread.Start();
                
                //Creates load thread. 
                m_loadThread = new System.Threading.Thread( new ThreadStart(DoLoad) );
                m_loadThread.IsBackground = true;
                m_loadThread.Start();

                m_configUpdateThread = new System.Threading.Thread( new ThreadStart(MonitorConfigFile) );
                m_configUpdateThread.IsBackground = true;
                m_configUpdateThread.Start();
               
            }
            catch( Exception e )
            {
                String msg = String.Format( "Failed to initialize the HotBinExport. Ex: {0}", e.Message );
                m_logger.LogMsg( EntryPtMsgType.ProgramError, 0, msg );
                throw e;
            }
        }

        /// <summary>
        /// Stops the hot server import service.
        /// </summary>
        public void StopImportMonitor()
        {
            // m_bStop is read by the DoLoad and MonitorConfigFile loops. Those two threads are not
            // joined, and as background threads they do not keep the process alive.
            m_bStop = true;
            
            // stop the monitor thread
            m_monitorThreadObj.StopThread();
            m_movieMonitorThread.Join();
            
            // stop the transfer threads
            Int32 i;
            // Every worker is signalled before any is joined. Workers share one queue, so a wake
            // item meant for one worker can be taken by another; queueing all N wake items first
            // lets every blocked worker wake before the joins wait.
            for( i = 0; i < m_numXfrs; i++ )
                m_xfrThreadObj[i].StopThread();

            for( i = 0; i < m_numXfrs; i++ )
                m_xfrThreads[i].Join();
        }

        public void MonitorConfigFile()
        {
            while( !m_bStop )
            {
                try
                {
                    // Sleeping first puts the first reload 10 seconds after startup. Update runs
                    // under the same lock DoLoad holds while scanning the rules, so the list is
                    // never cleared mid-scan.
                    Thread.Sleep( 10000 );
                    lock( m_configFile )
                    {
                        // The returned stream count is discarded, so a reload changes only the
                        // rules.
                        m_configFile.Update();
                    }
                }
                catch( Exception e )
                {
                    // Errors are logged and the loop keeps going, retrying on the next 10-second
                    // cycle.
                    String msg = String.Format( "Failed to update the config settings from the configuration file. Error {0}.", e.Message );
                    m_logger.LogMsg( EntryPtMsgType.Error,  0, msg );
                }
            }
        }

        public void DoLoad()
        {
            while( !m_bStop )
            {
	            try
	            {
		            // GetNextClip blocks on the queue's semaphore until the monitor adds a clip,
		            // and returns null only if removing the entry fails. So the inner loop
		            // normally keeps waiting here, and the m_bStop check and one-second sleep are
		            // reached only after a null or an exception.
		            ClipInfo clipInfo = m_monitorThreadObj.GetNextClip();
		
		            while( clipInfo != null )
		            {
			            bool bExportRuleFound = false;
                        Destination dst = null;
                        
                        lock ( m_configFile )
                        {
		                    ArrayList exportRuleList = m_configFile.GetExportRules();
                
                            IEnumerator enumerator = exportRuleList.GetEnumerator();
                       
			                while( enumerator.MoveNext() )
			                {
				                ExportRule exportRule  = (ExportRule) enumerator.Current;
				                Source source = exportRule.GetSource();

				                // Both names are upper-cased, so matching ignores case. With
				                // sub-bins included, rule bin V:/default matches clip bin
				                // V:/Default/News but not V:/DefaultX; without sub-bins only
				                // V:/default itself matches.
				                bool bInBin = false;

				                if( source.includeSubBins == true )
				                {
					                // yes, include sub bins, only need to see if
					                // a bin is an sub string.
					                if( IsSameOrSubBin( clipInfo.binName.ToUpper(), source.bin.ToUpper() ) == true )
						                bInBin = true;
				                }
				                else
				                {
					                // not included sub bins, exactly match
					                if( clipInfo.binName.ToUpper().Equals( source.bin.ToUpper() ) == true )
						                bInBin = true;
				                }

				                // PassRuleCheck returns true for any rule, so the bin test alone
				                // decides, and the first matching rule in file order wins.
				                if( bInBin == true )
				                {
					                // the bin name is under this export rule
					                if( PassRuleCheck( source.rule ) == true )
					                {
						                // match the filter rule, it's good to export.
						                dst = exportRule.GetDestination();
						                bExportRuleFound = true;

						                break; // we can quit the enumarator.
					                }
				                }
			                } // while
                        }
                        
                        if( (bExportRuleFound == true) && (dst != null) )
                        {
                            // Writability is tested again for every clip, and a failing folder
                            // only skips this clip after logging it.
                            if (DestinationAccessible(dst.folder))
                            {
                                String dstUml;
                                
                                // The type test is case-sensitive. For example, with folder
                                // F:\Clips, clip Clip1 and an empty option, type P2 gives
                                // /P2File/F:\Clips\Clip1, while type MXF gives
                                // /MXFFile/F:\Clips\Clip1.MXF.
                                if( dst.type.Equals( "P2" ) )
                                    dstUml = String.Format("/{0}File/{1}\\{2}{3}", 
                                                            dst.type, 
                                                            dst.folder, 
                                                            clipInfo.clipName,
                                                            dst.option );
                                else
                                    dstUml = String.Format("/{0}File/{1}\\{2}.{3}{4}", 
                                                            dst.type, 
                                                            dst.folder, 
                                                            clipInfo.clipName,
                                                            dst.type,
                                                            dst.option );
                                
                                // The transfer queue is static and shared by every TransferThread,
                                // so enqueueing through worker 0 lets whichever worker is free
                                // take the item. This index still requires at least one worker.
                                m_xfrThreadObj[0].AddXfrItem(clipInfo.uml, dstUml);
                            }
                            else
                            {
                                m_logger.LogMsg(EntryPtMsgType.Error, 0, dst.folder + " is not accessible. The transfer to this folder will not be started.");
                            }
                        }
				
			            clipInfo = m_monitorThreadObj.GetNextClip();

		            } // while

	            }
	            catch( Exception e )
	            {
		            String msg = String.Format( "Failed to assign the new transfers to the transfer worker thread. Error {0}.", e.Message );
		            m_logger.LogMsg( EntryPtMsgType.Error, 0, msg );
	            }	
                // Sleep( 1 second )
                Thread.Sleep(1000);
            } // while
        }
        
        /// <summary>
        /// Probes the folder by creating and deleting Deleteme.txt in it; an existing file of that
        /// name is overwritten and removed. Any exception, including a missing folder or denied
        /// access, yields false.
        /// </summary>
        private bool DestinationAccessible( String dstFolder )
        {
            String strTestFilename;
            
            if (dstFolder.EndsWith("\\"))
                strTestFilename = dstFolder + "Deleteme.txt";
            else
                strTestFilename = dstFolder + "\\Deleteme.txt";

            try
            {
                FileStream fileStream = File.Create(strTestFilename);
                fileStream.Close();
                File.Delete(strTestFilename);
            }
            catch( Exception )
            {
                return false;
            }
            
            return true;
        }
        
        public String GenerateP2ClipName()
        {
            return "";
        }

        /// <summary>
        /// True if binName is bin itself or a bin below it.
        /// </summary>
        private static bool IsSameOrSubBin( String binName, String bin )
        {
            // DoLoad passes both arguments upper-cased. A prefix counts only at a separator
            // boundary: the result is true when the names are equal, when bin is empty or ends
            // with a separator, or when the character after the prefix is a backslash or slash.
            if( !binName.StartsWith( bin ) )
                return false;
            if( binName.Length == bin.Length || bin.Length == 0 || bin.EndsWith( "\\" ) || bin.EndsWith( "/" ) )
                return true;
            char next = binName[bin.Length];
            return next == '\\' || next == '/';
        }

        public bool PassRuleCheck( String rule )
        {
            return true;
        }


        
	}
}
