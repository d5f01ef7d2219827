/*
 * Takes a lock on one SAN configuration gateway for this machine and keeps it alive. AcquireLock
 * connects through .NET remoting to an HTTP URL built from the server name and
 * MainForm.sanConfigPort, and passes the caller's credentials in the CallContext. It then calls
 * Authorize, and on success starts a background thread that renews the lease every five seconds
 * and re-authorizes after a failed renewal. ReleaseLock aborts that thread and asks the gateway to
 * release. The isSanLocked flag is shared by the caller and the renewal thread and ends the
 * thread's loops.
 */
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using IxmeZo.Mseries.Security;
using System;
using System.Threading;
using System.Security;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;

#pragma warning disable 1591

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	
	public class SANLock : IDisposable
	{
		IxmeZo.Utility.SANConfig.CommonLib.Logger log;

		/// <summary>
		/// Name of the locked server, compared ignoring case so that a repeat AcquireLock on the
		/// same server returns at once.
		/// </summary>
		string lockedServerName = string.Empty;
		bool   isSanLocked     = false;
		UserCredentials credentials;
		IGateway        lockGatewaySvr;
		Thread          lockRenewThread;

		string hostname = Environment.MachineName;

		public SANLock()
		{
			log = new IxmeZo.Utility.SANConfig.CommonLib.Logger();
			log.CreateLog("IxmeZo K2 Config");
		}

		public void Dispose()
		{
			// The lock is released only while a renewal thread exists, which is after a successful
			// AcquireLock that has not yet been released.
			if (lockRenewThread != null)
			{
				GC.SuppressFinalize(this);
				ReleaseLock();
			}
		}

		public bool  AcquireLock(string server, UserCredentials userCredentials)
		{
			credentials = userCredentials;

			if(isSanLocked)
			{
				// For the same server, the existing lock and its renewal thread are kept.
				if (string.Compare(server, lockedServerName, true) == 0)
				{
					return true;
				}
				
				ReleaseLock();

				isSanLocked = false;
				log.Write("Releasing lock on " + lockedServerName + " and locking " + server);
				lockedServerName = string.Empty;
			}

			Type sanConfigGateway = typeof(IxmeZo.Utility.SANConfig.SANServerInterface.IGateway);
			string adminTCPAddress = String.Format("http://{0}:{1}/Gateway", server, MainForm.sanConfigPort);
			lockGatewaySvr = Activator.GetObject(sanConfigGateway,adminTCPAddress) as IxmeZo.Utility.SANConfig.SANServerInterface.IGateway;

			// CallContext data belongs to the thread that sets it, so the renewal thread sets the
			// credentials again before it re-authorizes.
			CallContext.SetData("UserCredentials", credentials);
			
			bool accessGranted;
			bool adminFlag;
			// Authorize gets the hostname by ref, and the value it hands back becomes the
			// exception message when admin rights are refused.
			string  tryHostname = hostname;

			isSanLocked = lockGatewaySvr.Authorize(ref tryHostname, out accessGranted, out adminFlag);
			if (!accessGranted)
			{
				throw new SecurityException();
			}
			if (!adminFlag)
			{
				throw new ApplicationException(tryHostname);
			}

			if (isSanLocked)
			{
				lockedServerName = server;
				lockRenewThread = new Thread(new ThreadStart(ThreadServerPing));
				lockRenewThread.Name = server+"_keepalive";
				lockRenewThread.IsBackground = true;
				lockRenewThread.Start();
			}

			return isSanLocked;
		}
		public void  ReleaseLock()
		{
			isSanLocked = false;

			if(lockRenewThread != null)
			{
				// The abort raises ThreadAbortException in the renewal loop, and its handlers
				// clear isSanLocked.
				lockRenewThread.Abort();
				lockRenewThread = null;

				try
				{
					lockGatewaySvr.Release();
				}
				catch (Exception )
				{}
			}
		}

		public void   ThreadServerPing()
		{
			TimeSpan renewDuration = TimeSpan.FromSeconds(10.0);

			while(isSanLocked)
			{
				try
				{
					lockGatewaySvr.Renew(renewDuration);
					// Renewing every 5 seconds on a 10-second lease allows one late renewal before
					// the lease runs out.
					Thread.Sleep(5000);
				}

				catch(ThreadAbortException)
				{
					isSanLocked = false;
				}
				catch(Exception )
				{
					//  Lost the lock. Try to get it back 
					log.Write("Lost the lock due to exception on renewal. Attempting to reconnect.");
					bool tryAgain = true;
					// Retries once a second until Authorize returns true or the lock is released.
					// Any other exception just leads to another try.
					while (tryAgain && isSanLocked)
					{
						Thread.Sleep(1000);  //  Wait a second
						bool accessGranted;
						bool adminFlag;
						string tryHostname = hostname;
						CallContext.SetData("UserCredentials", credentials);

						try
						{
							tryAgain = !lockGatewaySvr.Authorize(ref tryHostname, out accessGranted, out adminFlag);
						}
						catch(ThreadAbortException)
						{
							isSanLocked = false;
						}
						catch(Exception )
						{
						}
					}
					log.Write("Reacquired the lock.");
				}
			}
		}

		public bool IsSanLocked
		{
			get { return isSanLocked; }
		}
	}
}
