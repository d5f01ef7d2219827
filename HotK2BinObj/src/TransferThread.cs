/*
 * Worker threads each take source/destination pairs from one static queue shared by every
 * instance. Each pair is submitted to IXfrQueue as a "Send to File" job, and the worker polls that
 * job's state until it ends, so a worker runs one transfer at a time. Stopping sets the instance's
 * flag and enqueues a wake-up item so a worker blocked on the queue returns.
 */
using System;

using IxmeZo.Mseries.AppServerLog;
using IxmeZo.Mseries.TransferQueue;

namespace HotK2BinObj
{
	/// <summary>
	/// These numbers are compared with the "state" property read in WairForXfrDone, so their values
	/// matter.
	/// </summary>
	public enum TransferState
	{
		PENDING_STATE = 0,
		TRANSFERRING_STATE = 1,
		DONE_STATE=2,
		ERROR_STATE=3,
		ABORTED_STATE=4
	}
	
	struct XfrItem
	{
		public String srcUml;
		public String dstUml;
	}
	
	class TransferThread
	{
		IXfrQueue m_iXfrQueue = null;
		IAppServerLog m_logger = null;

		public TransferThread( IXfrQueue iXfrQueue, IAppServerLog logger )
		{
			m_iXfrQueue = iXfrQueue;
            m_logger = logger;
		}

		public int GetWaitingListLength()
		{
			// ArrayQueue.Add also locks the queue object itself, so this count and additions share
			// one lock.
			lock(m_xfrItemList)
			{
				return m_xfrItemList.Count;
			}
		}

		public void AddXfrItem(String srcUml, String dstUml)
		{
			XfrItem item;
			item.srcUml = srcUml;
			item.dstUml = dstUml;

			lock(m_xfrItemList)
			{
				m_xfrItemList.Add(item);
			}
		}

		public void StopThread() 
		{
			m_bStopTransfer = true;
			// Each call adds one wake item, so stopping N workers needs N calls. The item may be
			// taken by a different worker, which also exits.
			AddXfrItem(s_wakeSrc, "dstFoo");
		}

		/// <summary>
		/// Stop flag.
		/// </summary>
		bool m_bStopTransfer = false;

		/// <summary>
		/// Distinct instance marking the wake-up item, so whichever worker takes it stops without sending it.
		/// </summary>
		static readonly String s_wakeSrc = new String("srcFoo".ToCharArray());

		public void DoTransfer() 
		{
			while (!m_bStopTransfer) 
			{
                String context = "";
				try 
				{					
					// Blocks until an item is queued; null comes back only if removing the first
					// entry failed.
					object obj = m_xfrItemList.Get();
					
					if (m_bStopTransfer) 
					{
						break;
					}
					
					if (obj == null) 
					{
                        System.Diagnostics.Trace.WriteLine("HotBinExport: bad item on the xfrItemList");
						continue;
					}
					
					XfrItem item = (XfrItem) obj;
					// The check compares references, so a real source path with the same text is
					// still transferred.
					if (Object.ReferenceEquals(item.srcUml, s_wakeSrc)) 
					{
						break;
					}
					context = String.Format("from {0} to {1}", item.srcUml, item.dstUml);
					
					int token = 0;
					m_iXfrQueue.AddXfrItem(item.srcUml, item.dstUml, "Send to File", out token);
					
					WairForXfrDone(token, context);
				} catch (Exception e) 
				{
                    String msg = String.Format( "Failed to start or montor the progress of transfer {0}. Error {1}.", context, e.Message );
                    m_logger.LogMsg( EntryPtMsgType.Error, 0, msg );
                }
			}
		}

		public void WairForXfrDone(int token, String context) 
		{
			try 
			{
				bool bFinished = false;
				int numErrors = 0;
				while (!bFinished) 
				{
					if (m_bStopTransfer) 
					{
						break;
					}
					
					object oState;
					try 
					{
						m_iXfrQueue.GetXfrItemProperty(token, "state", out oState);
					} 
					catch (Exception ) 
					{
						// Ten consecutive failed reads, with 5-second sleeps between them (about
						// 45 seconds), abandon monitoring. The transfer itself is left in the
						// queue.
						numErrors+=1;
						if (numErrors == 10) 
						{
                            String msg = String.Format( "Can't get status for transfer {0}. Tried 10 times and giving up.", context );
                            m_logger.LogMsg( EntryPtMsgType.Error, 0, msg );
                            break;
						} 
						else 
						{
							String msg = String.Format( "Failed to get status for transfer {0}. Will retry in 5 seconds.", context );
							m_logger.LogMsg( EntryPtMsgType.Warning, 0, msg );
							System.Threading.Thread.Sleep(5000);
							continue;
						}
					}
					
					// Pending is polled every 5 seconds and transferring every 2. Any other value
					// ends the wait. A state that cannot be cast throws and is logged by the outer
					// catch.
					switch ((TransferState) oState)
					{
						case TransferState.PENDING_STATE:
							System.Threading.Thread.Sleep( 5000 );
							break;
						case TransferState.TRANSFERRING_STATE:
							System.Threading.Thread.Sleep( 2000 );
							break;
						case TransferState.DONE_STATE:
						case TransferState.ERROR_STATE:
						case TransferState.ABORTED_STATE:
						default:
							bFinished = true;
                            break;
					}
					
					if (bFinished)
						break;
					
					// Any successful read resets the counter, so only consecutive failures count
					// toward the limit.
					numErrors = 0;
				}				
			} 
			catch (Exception e) 
			{
                String msg = String.Format( "Failed to monitor the status of transfer {0}, error {1}.", context,  e.Message );
                m_logger.LogMsg( EntryPtMsgType.Error, 0, msg );
            }
		}

		/// <summary>
		/// Static, so it is created once and shared by every TransferThread instance.
		/// </summary>
		public static ArrayQueue		m_xfrItemList = new ArrayQueue();
	}
}
