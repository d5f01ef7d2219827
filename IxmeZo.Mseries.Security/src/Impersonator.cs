/*
 * Logs a user on through the Win32 LogonUser call, keeps the logon handle and a duplicated
 * impersonation handle in a caller-supplied DualToken, and, unless only authentication is asked
 * for, impersonates that user until Dispose. The constructor does all the work in order: revert
 * the thread to its own identity, log on if no logon handle is held, duplicate if no duplicate is
 * held, then impersonate through a WindowsIdentity. Dispose undoes the impersonation and closes
 * and zeroes both handles in the shared DualToken. If the platform check fails, the constructor
 * does nothing and Dispose has nothing to release.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;

namespace IxmeZo.Mseries.Security
{
	#region Impersonator

	[ClassInterface(ClassInterfaceType.None)]
	[GuidAttribute("9DE4A0C5-6BAB-499d-AA4E-22A278B2136D")]
	public class Impersonator : IDisposable
	{
		#region Private Variables

		/// <summary>
		/// Logon type 2 (interactive) is the only type passed to LogonUser; the service type beside
		/// it is not used here.
		/// </summary>
		private const int LOGON32_LOGON_INTERACTIVE = 2;
		private const int LOGON32_LOGON_SERVICE = 5;
		private const int LOGON32_PROVIDER_DEFAULT = 0;
		private const int SECURITY_IMPERSONATION = 2;
		/// <summary>
		/// Set only when the constructor impersonates; Dispose calls Undo on it.
		/// </summary>
		private WindowsImpersonationContext impersonationContext = null;
		private Version version;
		private PlatformID platformID;
		/// <summary>
		/// Kept so Dispose closes the same handles the constructor filled or reused.
		/// </summary>
		private DualToken dualToken;
		/// <summary>
		/// Lets Dispose release resources once; later calls do nothing.
		/// </summary>
		private bool disposed=false;

		#endregion Private Variables

		#region WindowsAPI_Interfaces
		
		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern int LogonUser(
			string lpszUserName, 
			string lpszDomain, 
			string lpszPassword, 
			int dwLogonType, 
			int dwLogonProvider, 
			ref IntPtr phToken);
		
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError=true)]
		private static extern int DuplicateToken(
			IntPtr hToken, 
			int impersonationLevel, 
			ref IntPtr hNewToken);
		
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool RevertToSelf();
		
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern bool CloseHandle(IntPtr handle);

		#endregion WindowsAPI_Interfaces

		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="user"></param>
		/// <param name="domain"></param>
		/// <param name="password"></param>
		public Impersonator(string user, string domain, string password, ref DualToken dualToken, bool authenticateOnly)
		{
			// For example, version 5.0 fails the check, while 5.1 and 6.0 pass it.
			platformID = Environment.OSVersion.Platform;
			version = Environment.OSVersion.Version;

			// Windows XP (5.1) and later; on Unix (Mono) the advapi32 calls go to the stand-in in stubs/Windows.
			if((platformID == PlatformID.Win32NT && 
			   (version.Major > 5 || 
			   (version.Major == 5 && version.Minor > 0))) || platformID == PlatformID.Unix)
			{
				this.dualToken = dualToken;

				WindowsIdentity tempWindowsIdentity = null;
				// Drops any impersonation already on the thread, so logon and duplication run as
				// the process identity; a false return throws Win32Exception with the last error.
				bool Ret = RevertToSelf();

				if (!Ret)
				{
					throw new Win32Exception(Marshal.GetLastWin32Error());
				}

				//Fall over here if we already have logon token lodged.
				if(dualToken.Logon == IntPtr.Zero)
				{
					//logon.
					int AuthenticateResult = 1; //Initialise the error checking.
					// The handle is written straight into the pair's Logon field, so a later
					// Impersonator given the same pair skips logon.
					AuthenticateResult =LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref dualToken.Logon);

					// Zero means failure: any handle is closed and zeroed so the pair holds no
					// half-made logon, and the Win32 message becomes an AuthenticationException.
					if(AuthenticateResult == 0)
					{
						//close connection on fail.
						if(dualToken.Logon != IntPtr.Zero)
						{
							CloseHandle(dualToken.Logon);
							dualToken.Logon = IntPtr.Zero; //Ensure handle invalidated.
						}
						
						//Throw if fail on Logon.
						Win32Exception exception = new Win32Exception(Marshal.GetLastWin32Error());
						throw new AuthenticationException(exception.Message);
					}
				}

				// With authenticateOnly true the constructor stops after logon and no
				// impersonation context exists; Dispose still closes the logon handle.
				if(!authenticateOnly)
				{
					//Fall over here if we already have duplicated token lodged.
					if(dualToken.Duplicate == IntPtr.Zero)
					{
						//Duplicate
						int DuplicateResult = DuplicateToken(dualToken.Logon, SECURITY_IMPERSONATION, ref dualToken.Duplicate);

						// A failed duplication closes both handles, so the next attempt logs on
						// again from scratch.
						if(DuplicateResult == 0)
						{
							//close connection on fail.
							if(dualToken.Duplicate != IntPtr.Zero)
							{
								CloseHandle(dualToken.Duplicate);
								dualToken.Duplicate = IntPtr.Zero; //Ensure handle invalidated.
							}

							if(dualToken.Logon != IntPtr.Zero)
							{
								CloseHandle(dualToken.Logon);
								dualToken.Logon = IntPtr.Zero; //Ensure handle invalidated.
							}
						
							//Throw if fail on duplicate.
							Win32Exception exception = new Win32Exception(Marshal.GetLastWin32Error());
							throw new ImpersonationException(exception.Message);
						}
					}
						
					//Impersonate
					try
					{
						// The identity comes from the duplicated handle, not the logon handle; any
						// failure here is rethrown as ImpersonationException without the original
						// detail.
						tempWindowsIdentity = new WindowsIdentity(dualToken.Duplicate);
						impersonationContext = tempWindowsIdentity.Impersonate();
					}
					catch
					{
						throw new ImpersonationException("Could not impersonate user");
					}
				}
			}
		}

		#endregion Constructor

		/// <summary>
		/// Undoes impersonation before closing the duplicate, then the logon handle; zeroing them
		/// makes the next use of the cached pair log on afresh.
		/// </summary>
		public void Dispose()
		{
			if(!this.disposed)
			{
				if(impersonationContext != null)
				{
					impersonationContext.Undo();
					impersonationContext = null;
				}
			
				if(dualToken != null && dualToken.Duplicate != IntPtr.Zero)
				{
					CloseHandle(dualToken.Duplicate);
					dualToken.Duplicate = IntPtr.Zero;
				}
			
				if(dualToken != null && dualToken.Logon != IntPtr.Zero)
				{
					CloseHandle(dualToken.Logon);
					dualToken.Logon = IntPtr.Zero;
				}

				version = null;
				this.disposed=true;
			}
		}
	}

	#endregion Impersonator
}
