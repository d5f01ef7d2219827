using System;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Threading; 
using System.Security.Permissions; 
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Globalization;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
	/// <summary>
	/// Loads controller or disk enclosure microcode; redundant K2 controllers are updated by forced
	/// failover and staged reboots so the RAID stays online.
	/// </summary>
	public class ThreadLoadMicrocode
	{
		//The storage mgr
		private IStorageMgr2 m_su;
		
		// the CProgressForm box to bind to
		private CProgressForm m_bindProgForm;

		// FilePath
		private string m_mcFilePath;

		private string m_strVendorName;
		private string m_strControllerName;

		private bool	m_bController;

		//constructor
		public ThreadLoadMicrocode(IStorageMgr2 su, 
			string strVendorName,
			string strControllerName,
			string strFilePath, CProgressForm bindProgForm, bool bController)
		{
			// Set that IStorageMgr since if has the functions to check if a storage mgr has been set
			m_su = su;
			m_mcFilePath = strFilePath;
			m_strVendorName = strVendorName;
			m_strControllerName = strControllerName;
			m_bindProgForm = bindProgForm;
			m_bController = bController;
		}

		//Event that an loading is complete successfully
		public event LoadMcCompleteHandler onLoadMcComplete;
		public delegate void LoadMcCompleteHandler(object loadMcThread, MsgEventArgs args);

		[PermissionSet(SecurityAction.Demand, Name="FullTrust")] 
		public void LoadMicrocodeProc() 
		{
			DateTime currentTime = DateTime.Now;
			string progTime = currentTime.ToString("T",DateTimeFormatInfo.InvariantInfo);
			m_bindProgForm.AddItem(m_bController ? "Loading Controller Microcode" : "Loading Disk Enclosure Microcode", "In progress", progTime, "0%");
				
			// Only these K2 models get the controller-up check, the failover sequence and the
			// enclosure progress polling; other vendors take the plain load path below.
			if (m_strVendorName == "K2-RC2" ||
				m_strVendorName == "K2-RC3" ||
				m_strVendorName == "K2-RC5" ||
				m_strVendorName == "K2-M100" ||
				m_strVendorName == "K2-M110")
			{
				if (m_bController)
				{
					// A second controller reported up means the unit is redundant and can be
					// updated without downtime.
					bool bDualController = m_su.CheckControllerUp(m_strVendorName, m_strControllerName, 0);

					if (!bDualController)
					{
						DialogResult result;

						// MessageBox is shown from this worker thread, not the UI thread, and
						// blocks the worker until the user answers.
						result = MessageBox.Show("You have chosen to download firmware to a NON-REDUNDANT RAID controller.\n" +
							"A reboot of the raid system is required after the download.\nProceed?", "Storage Utility", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

						if (result != DialogResult.Yes)
						{
							m_bindProgForm.UpdateItem("Loading Controller Microcode", "Aborted", progTime, "");
							return;
						}

						try
						{
							// With one controller the file is loaded without reboots; the user was
							// warned a full reboot is needed afterwards.
							m_su.LoadControllerMicrocode(m_strVendorName, m_strControllerName, m_mcFilePath);
			
							m_bindProgForm.UpdateItem("Loading Controller Microcode", "Done", progTime, "100%");
						}
						catch (System.Runtime.InteropServices.COMException ex)
						{
							string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
							m_bindProgForm.UpdateItem("Loading Controller Microcode", sMsg, progTime, "");
							return;
						} 
						catch (Exception exp)
						{
							m_bindProgForm.UpdateItem("Loading Controller Microcode", "Error: " + exp.Message, progTime, "");
							return;
						}
					} // end of single controller
					else //if dual controller
					{	
						DialogResult result;

						result = MessageBox.Show("You have chosen to download firmware to a REDUNDANT RAID controller.\nProceed?",
							"Storage Utility", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

						if (result != DialogResult.Yes)
						{
							m_bindProgForm.UpdateItem("Loading Controller Microcode", "Aborted", progTime, "");
							return;
						}

						try
						{
							//send the file to the system which will write it to the FTP dir on the K2RAID
							try
							{
								m_su.LoadControllerMicrocode(m_strVendorName, m_strControllerName, m_mcFilePath);
							}
							catch (System.Runtime.InteropServices.COMException ex)
							{
								string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
								m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to load the file. " + sMsg, progTime, "");
								return;
							} 
							catch (Exception exp)
							{
								m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to load the file. " + exp.Message, progTime, "");
								return;
							}
							m_bindProgForm.UpdateItem("Loading Controller Microcode", "In progress", progTime, "5%");
				
							if (m_strVendorName == "K2-RC2")
							{
								
								// Runs twice, i = 1 then i = 0, so each controller in turn is
								// failed over and rebooted. Progress is based on (1-i)*50, so the
								// first pass covers 10-50% and the second 60-100%.
								for (int i=1; i>=0; i--)
								{
									//if more than one controller, get the primary controller slot number

									int nPrimaryController;
									try
									{
										m_su.GetControllerSlot(m_strVendorName, m_strControllerName, out nPrimaryController, 1);
									}
									catch (System.Runtime.InteropServices.COMException ex)
									{
										string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to get the primary controller slot number. " + sMsg, progTime, "");
										return;
									} 
									catch (Exception exp)
									{
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to get the primary controller slot number. " + exp.Message, progTime, "");
										return;
									}

									//wait until the raid's cpu is back to normal
									Thread.Sleep(2000);
									// First pass shows 10%, second pass 60%.
									m_bindProgForm.UpdateItem("Loading Controller Microcode", "In progress", progTime, (((1-i)*50)+10).ToString() + "%");
		
									try
									{
										// Disabling the current primary forces the partner
										// controller to take over.
										m_su.DisableController(m_strVendorName, m_strControllerName, nPrimaryController);
									}
									catch (System.Runtime.InteropServices.COMException ex)
									{
										string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to disable the controller. " + sMsg, progTime, "");									
										return;
									}
									catch (Exception exp)
									{
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to disable the controller. " + exp.Message, progTime, "");
										return;
									}

									string sFirstSecond = Convert.ToBoolean(i)?"First":"Second";
									m_bindProgForm.UpdateItem("Loading Controller Microcode", sFirstSecond + " controller disabled ok ...", progTime, (((1-i)*50)+15).ToString() + "%");

									//wait for some time before failing back to the previously faulted controller
									Thread.Sleep(8000);

									//find the primary controller again
									int nOldPrimaryController;
									nOldPrimaryController = nPrimaryController;

									try
									{
										m_su.GetControllerSlot(m_strVendorName, m_strControllerName, out nPrimaryController, 1);
									} 
									catch (System.Runtime.InteropServices.COMException ex)
									{
										string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to get the primary controller slot number after forced failover. " + sMsg, progTime, "");
										return;
									}
									catch (Exception exp)
									{
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to get the primary controller slot number after forced failover. " + exp.Message, progTime, "");
										return;
									}
									//if the forced failover not happen
									if (nPrimaryController == nOldPrimaryController)
									{
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "The forced failover failed.", progTime, "");
										return;
									}
									m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failover ok. " + sFirstSecond + " controller is rebooting.", progTime, (((1-i)*50)+20).ToString() + "%");
		
									//reboot the primary controller and wait for it to come back online
									//the indexes in the 2652 are different from other API's.
									try
									{
										// Index 0 is passed here whichever slot was primary,
										// because this call numbers controllers differently from
										// GetControllerSlot.
										m_su.RebootControllerAndWait(m_strVendorName, m_strControllerName, 0);
									}
									catch (System.Runtime.InteropServices.COMException ex)
									{
										string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to reboot the secondary controller. " + sMsg, progTime, "");
										return;
									}
									catch (Exception exp)
									{
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to reboot the secondary controller. " + exp.Message, progTime, "");
										return;
									}
									m_bindProgForm.UpdateItem("Loading Controller Microcode", sFirstSecond + " controller is back online ... ", progTime, (((1-i)*50)+30).ToString() + "%");
		
									//wait for some time
									for (int j=1; j<3; j++)
									{
										Thread.Sleep(10000);
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "In progress", progTime, ((1-i)*50+30+j*10).ToString() + "%");
									}
								}
							}
							else if (m_strVendorName == "K2-RC3" ||
								m_strVendorName == "K2-RC5" ||
								m_strVendorName == "K2-M100" ||
								m_strVendorName == "K2-M110")
							{
								//if more than one controller, get the primary controller slot number
								int nPrimaryController;
								try
								{
									m_su.GetControllerSlot(m_strVendorName, m_strControllerName, out nPrimaryController, 1);
								}
								catch (System.Runtime.InteropServices.COMException ex)
								{
									string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
									m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to get the primary controller slot number. " + sMsg, progTime, "");
									return;
								} 
								catch (Exception exp)
								{
									m_bindProgForm.UpdateItem("Loading Controller Microcode", "Failed to get the primary controller slot number. " + exp.Message, progTime, "");
									return;
								}

								//RC3 and RC5 case: Reboot the secondary controller first though the second 
								//update might fail due to the controller is changed to primary now.
								try
								{
									// The controller that is not primary is always rebooted first,
									// so the primary keeps serving I/O while its partner takes the
									// new code.
									if (0 == nPrimaryController)
									{
										//reboot the second/secondary controller
										m_su.RebootControllerAndWait(m_strVendorName, 
											m_strControllerName, 1);
										
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "In progress. Controller " + 
											nPrimaryController + " was rebooted successfully", progTime, "60%");

										//Wait for a time before reboot the primary controller.
										//K2-RC3 and K2-RC5 need at least 10 seconds to reboot, or the second boot up 
										//might be too early to move back to DUPLEX mode
										Thread.Sleep(10000);
										
										//reboot the primary controller and wait for it to come back online
										m_su.RebootControllerAndWait(m_strVendorName, 
											m_strControllerName, 0);
									}
									else
									{
										//reboot the primary controller and wait for it to come back online
										m_su.RebootControllerAndWait(m_strVendorName, 
											m_strControllerName, 0);
										
										m_bindProgForm.UpdateItem("Loading Controller Microcode", "In progress. Controller " + 
											nPrimaryController + " was rebooted successfully", progTime, "60%");

										//Wait for a time before reboot the second controller.
										//K2-RC3 and K2-RC5 need at least 10 seconds to reboot, or the second boot up 
										//might be too early to move back to DUPLEX mode
										Thread.Sleep(10000);
										
										//reboot the secondary/second controller
										m_su.RebootControllerAndWait(m_strVendorName, 
											m_strControllerName, 1);
									}
								} 
								catch (Exception exp)
								{
									m_bindProgForm.UpdateItem("Loading Controller Microcode", "Error rebooting controller, but microcode"
										+ " was loaded successfully. Reboot the RAID unit for changes to take effect: "
										+ exp.Message, progTime, "");
									return;
								}
							}
						}
						catch (Exception exp)
						{
							m_bindProgForm.UpdateItem("Loading Controller Microcode", "Error: " + exp.Message, progTime, "");
							return;
						}
					} // if dual controller
				} // if is controller
				else // if is disk enclosure
				{
					try
					{
						//send the file to the system which will write it to the FTP dir on the K2RAID
						m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "In progress", progTime, "0%");
						// The last argument, 2, is also passed to GetProgress below, tying this
						// load to the same progress channel.
						m_su.LoadControllerMicrocodeEx(m_strVendorName, m_strControllerName, m_mcFilePath, 2);
					}
					catch (System.Runtime.InteropServices.COMException ex)
					{
						string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
						m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", sMsg, progTime, "");
						return;
					} 
					catch (Exception exp)
					{
						m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "Error: " + exp.Message, progTime, "");
						return;
					} 

					//wait for the fw is being sent
					Thread.Sleep(5000);

					//total progress
					int nLastFailedNumber = 0;
					int nTotalProgress = 0;
					int nTotalFailedCount = 0;
					double fCount = 0.0;
					bool bBlink = false;
					int nCount = 0;

					try
					{
						// Polls every 5 seconds until the total progress reaches 0, or for at most
						// 1000 polls, about 83 minutes.
						do
						{
							Thread.Sleep(5000);

							int nMaximum;
							int nFailedCount;
							int nTotalSize;
							m_su.GetProgress(m_strVendorName, 
								m_strControllerName, 2, 
								out nMaximum, out nTotalProgress, out nFailedCount, 
								out nTotalFailedCount, out nTotalSize);
							nCount++;

							// A maximum of 0 means the load never started; it would also make the
							// divisions below divide by zero.
							if (nMaximum == 0)
							{
								m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "Error: Failed to start", progTime, "");
								return;
							}

							// An odd failed count is a transient reading; the first one in a row
							// is skipped and the next poll is used.
							if (nFailedCount % 2 != 0 && !bBlink)
							{
								//blink shows up in between
								bBlink = true;
								continue;
							}

							bBlink = false;

							// Progress jumps to failedCount/maximum when the count changes,
							// otherwise creeps by 2.5/maximum. For example, with maximum 4 and
							// count 2 it shows 50%, then rises about 0.6% per poll.
							if (nLastFailedNumber != nFailedCount)
							{
								fCount = nFailedCount * 100.0 / nMaximum;
								nLastFailedNumber = nFailedCount;
							}
							else
								fCount += 2.5 / nMaximum;

							//maximum progress is 99
							if (fCount > 99.0)
								fCount = 99.0;

							m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "In Progress", progTime, ((int)fCount).ToString() + "%");
						}
						while (nCount < 1000 && nTotalProgress != 0);

						// Any failure across all enclosures fails the whole load, even after the
						// loop ended normally, and so does a load still running after the last poll.
						if (nTotalFailedCount != 0 || nTotalProgress != 0)
						{
							m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "Error: Not succeeded on all the DEs", progTime, "");
							return;
						}

					}
					catch (System.Runtime.InteropServices.COMException ex)
					{
						string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
						m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "Failed to get loading progress. " + sMsg, progTime, "");
						return;
					}
					catch (Exception exp)
					{
						m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "Failed to get loading progress. Error: " + exp.Message, progTime, "");
						return;
					}
				}
			}
			else
			{
				// Other vendors load directly; K2-RC6 gets a side thread that fakes progress
				// during the blocking load.
				Thread fakeLoadProgThread = null;

				try
				{
					m_bindProgForm.UpdateItem("Loading Controller Microcode", "In progress", progTime, "0%");

					if (m_strVendorName == "K2-RC6")
					{
						ThreadFakeUnbindProg threadFakeProg = new ThreadFakeUnbindProg(m_bindProgForm, "Loading Controller Microcode",
							progTime, 15);

						fakeLoadProgThread = new Thread(new ThreadStart(threadFakeProg.UnbindProgProc));
						fakeLoadProgThread.Start();
					}

					m_su.LoadControllerMicrocode(m_strVendorName, m_strControllerName, m_mcFilePath);
					
					// Non-RC6 progress is simulated to cover the reboot time: 10% to 90% over
					// 1+2+...+9 = 45 seconds.
					if (m_strVendorName != "K2-RC6")
					{
						//FAKE IT!!!!! to account for the time it takes to reboot
						for (int i=1; i<10; i++)
						{
							m_bindProgForm.UpdateItem("Loading Controller Microcode", "In progress", progTime, (i*10).ToString() + "%");
							Thread.Sleep(i*1000);
						}
					}
					else
					{
						Thread.Sleep(1000);

						try 
						{
							// Thread.Abort stops the fake progress thread; the IsAlive check skips
							// a thread that has already finished.
							if (fakeLoadProgThread != null && fakeLoadProgThread.IsAlive)
								fakeLoadProgThread.Abort();

						}
						catch{}
					}
			
					m_bindProgForm.UpdateItem("Loading Controller Microcode", "Done", progTime, "100%");
				}
				catch (System.Runtime.InteropServices.COMException ex)
				{

					// The fake progress thread must be stopped on failure too, or it would keep
					// overwriting the error row.
					if (fakeLoadProgThread != null && fakeLoadProgThread.IsAlive)
						fakeLoadProgThread.Abort();

					string sMsg = String.Format("Error: {0:x}, {1}",ex.ErrorCode, Utils.GetErrMsg(ex.ErrorCode));
					m_bindProgForm.UpdateItem("Loading Controller Microcode", sMsg, progTime, "");
					return;
				} 
				catch (Exception exp)
				{
					if (fakeLoadProgThread != null && fakeLoadProgThread.IsAlive)
						fakeLoadProgThread.Abort();
					m_bindProgForm.UpdateItem("Loading Controller Microcode", "Error: " + exp.Message, progTime, "");
					return;
				}
			}

			try
			{
				if (m_bController)
				{
					// The completion code is 0 for controllers, 2 for K2-RC6 controllers and 1 for
					// enclosures, so listeners can tell the cases apart.
					m_bindProgForm.UpdateItem("Loading Controller Microcode", "Done", progTime, "100%");
					if (onLoadMcComplete != null)
						onLoadMcComplete.Invoke(this, m_strVendorName == "K2-RC6"?new MsgEventArgs("", 2):new MsgEventArgs("", 0));
				}
				else
				{
					m_bindProgForm.UpdateItem("Loading Disk Enclosure Microcode", "Done", progTime, "100%");
					if (onLoadMcComplete != null)
						onLoadMcComplete.Invoke(this, new MsgEventArgs("", 1));
				}
			}
			catch {}
		}
	}
}
