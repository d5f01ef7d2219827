using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	/// <summary>
	/// Summary description for Utils.
	/// </summary>
	internal class Utils
	{
		public const string STR_CONTROLLER			= "Controller";
		public const string STR_BOUND				= "Bound";
		public const string STR_UNBOUND				= "Unbound";
		public const string STR_RANK				= "RANK";
		public const string STR_LUN					= "LUN";
		public const string STR_DISK				= "Disk";
		public const string STR_HOTSPARE			= "Hotspare";
		public const string STR_RAID0				= "RAID 0"; 
		public const string STR_RAID1				= "RAID 1";
		public const string STR_RAID3				= "RAID 3";
		public const string STR_RAID5				= "RAID 5";
		public const string STR_RAID6				= "RAID 6";
		public const string STR_CVFS_DISK			= "K2Disk";

		public const string STR_NEC4G_2800			= "K2-RC5";
		public const string STR_NEC2G_1400			= "K2-RC3";
		public const string STR_NEC2G_1300			= "K2-RC2";
		public const string STR_NEC1G				= "PFR600";
		public const string STR_MEGARAID			= "K2-RC1";
		public const string STR_STORRAID			= "K2-RC6";
		public const string STR_ONLINE				= "Online";
		public const string STR_OFFLINE				= "Offline";
		public const string STR_CRITICAL			= "Critical";
		public const string STR_MISSING				= "Missing";
		public const string STR_UNKNOWN				= "Unknown";
		public const string STR_FAULT				= "Fault";
		public const string STR_FAILED				= "Failed";
		public const string STR_REBUILDING			= "Rebuilding";
		public const string STR_INITIALIZING		= "Initializing";
		public const string STR_DEGRADED			= "Degraded";
		public const string	STR_BINDING				= "Binding";
		public const string STR_CONSISTANCY_CHECKING= "Consistancy Checking";
		public const string STR_REINITIALIZING		= "Reinitializing";
		public const string STR_LOCAL_TYPE			= "localtype";
		public const string STR_LOOPBACK_IP			= "192.168.200.200";
		public const string STR_MC_FOLDER			= "C:\\profile\\microcode";
		public const int	PRIMARY_CONTROLLER		= 1;
		public const int	PEER_CONTROLLER			= 0;
		public const int	PARTNER_ACTIVE			= 0;
		public const int	PARTNER_MISSING			= 1;
		public const int	PARTNER_FAILED			= 2;
		public const int	PARTNER_DISABLED		= 3;
		public const int	PARTNER_RESETTING		= 4;
		public const int	MEGARAID_MAX_TG			= 16;
		public const int	MAX_NUMBER_VENDORS		= 7;
		public const int	SYS_TYPE_SUMMIT			= 0;
		public const int	SYS_TYPE_OTHER			= 1;

		// Registy for CVFS
		public const string	SNFS_REGISTRY_LOCATION		= @"Software\ADIC\CentraVision File System\1";
		public const string	SNFS_REGISTRY_REVISION_KEY	= @"CvfsRevision";
		
		[DllImport("kernel32.dll")]
		internal static extern IntPtr GetCurrentProcess();
		[DllImport("advapi32.dll",SetLastError=true)]
		internal static extern bool	OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
		[DllImport("advapi32.dll",SetLastError=true)]
		internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
		[StructLayout(LayoutKind.Sequential, Pack=1)]
			internal struct TOKEN_PRIVILEGES 
		{
			public int Count;
			public long Luid;
			public int Attr;
		}
		[DllImport("advapi32.dll",SetLastError=true)]
		internal static extern bool AdjustTokenPrivileges(IntPtr htok,
			bool disall,
			ref TOKEN_PRIVILEGES newst,
			int len,
			IntPtr prev,
			IntPtr relen );
			
		[DllImport("user32.dll",SetLastError=true)]
		internal static extern bool ExitWindowsEx(int flg, int rea);	
		

		/// <summary>
		/// Executes the command
		/// </summary>
		/// <param name="cmdLine">
		/// Path and command to execute
		/// </param>
		/// <param name="arguments">
		/// command argument
		/// </param>
		/// <returns>The returned string from the command</returns>
		/// <exception cref="Exception">If command failed to execute</exception>
		public static string ExecuteProc (string cmdLine, string arguments)
		{
			int exitCode = 0;
			return ExecuteProc (cmdLine, arguments, out exitCode);
		}
		
		/// <summary>
		/// Executes the command
		/// </summary>
		/// <param name="cmdLine">
		/// Path and command to execute
		/// </param>
		/// <param name="arguments">
		/// command argument
		/// </param>
		/// <param name="exitCode">
		/// process exit code
		/// </param>
		/// <returns>The returned string from the command</returns>
		/// <exception cref="Exception">If command failed to execute</exception>
		public static string ExecuteProc (string cmdLine, string arguments, out int exitCode)
		{
			string result;
			Process p = new Process();

			exitCode = 0;
			try
			{
				p.StartInfo.FileName = Path.GetFullPath(cmdLine.Replace('\\', Path.DirectorySeparatorChar));
				// Mono splits the arguments as a shell does, where a backslash escapes the next character.
				p.StartInfo.Arguments = Path.DirectorySeparatorChar == '\\' ? arguments : arguments.Replace("\\", "\\\\");
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.RedirectStandardOutput = true;

				p.Start();
				// The whole output is read before waiting for exit, so a child that fills the
				// redirected output pipe cannot block while this process waits on it.
				result = p.StandardOutput.ReadToEnd();

				p.WaitForExit();
				exitCode = p.ExitCode;
			}
			catch
			{
				throw new Exception ("Failed to execute the command " + cmdLine + " " + arguments + ".");
			}

			return result;
		}

		/// <summary>
		/// Executes the command
		/// </summary>
		/// <param name="cmdLine">
		/// Path and command to execute
		/// </param>
		/// <param name="arguments">
		/// command argument
		/// </param>
		/// <returns>StreamReader from the command</returns>
		/// <exception cref="Exception">If command failed to execute</exception>
		public static StreamReader Execute (string cmdLine, string arguments)
		{
			int exitCode = 0;

			return Execute (cmdLine, arguments, out exitCode);
		}

		/// <summary>
		/// Executes the command
		/// </summary>
		/// <param name="cmdLine">
		/// Path and command to execute
		/// </param>
		/// <param name="arguments">
		/// command argument
		/// </param>
		/// <param name="exitCode">
		/// process exit code
		/// </param>
		/// <returns>StreamReader from the command</returns>
		/// <exception cref="Exception">If command failed to execute</exception>
		public static StreamReader Execute (string cmdLine, string arguments, out int exitCode)
		{
			string output;
			Process p = new Process();

			exitCode = 0;
			try
			{
				p.StartInfo.FileName = cmdLine;
				p.StartInfo.Arguments = arguments;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.RedirectStandardOutput = true;

				p.Start();
				// The whole output is read before waiting for exit, so a child that fills the
				// redirected output pipe cannot block; callers get a reader over that output.
				output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				exitCode = p.ExitCode;
			}
			catch
			{
				throw new Exception ("Failed to execute the command " + cmdLine + " " + arguments + ".");
			}

			return new StreamReader (new MemoryStream (Encoding.UTF8.GetBytes (output)), Encoding.UTF8);
		}

		/// <summary>
		/// Wraps a value in quotes so that it is passed to a process as a single argument
		/// </summary>
		/// <param name="value">the argument value</param>
		/// <returns>the quoted argument</returns>
		public static string QuoteArgument (string value)
		{
			// A null value becomes an empty quoted argument, so the argument count on the command
			// line stays the same.
			if (value == null)
			{
				return "\"\"";
			}
			StringBuilder sb = new StringBuilder ("\"");
			int backslashes = 0;
			foreach (char ch in value)
			{
				if (ch == '\\')
				{
					++backslashes;
					continue;
				}
				// Backslashes count as literal unless they come right before a quote, so a run is
				// doubled and one more is added only before an embedded quote. Example: a\"b
				// becomes "a\\\"b".
				sb.Append ('\\', (ch == '"') ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				sb.Append (ch);
			}
			// Trailing backslashes are doubled so the closing quote is not escaped. Example:
			// C:\dir\ becomes "C:\dir\\".
			sb.Append ('\\', backslashes * 2);
			sb.Append ('"');
			return sb.ToString();
		}

		public static bool IsStandalone ()
		{
			try
			{
				// The K2Personality key marks a K2 machine; a missing key or a registry error
				// means the machine is not standalone.
				RegistryKey k2personality = Registry.LocalMachine.OpenSubKey (@"Software\K2Personality");
				if (k2personality == null)
				{
					// not a K2 machine
					return false;
				}
			}
			catch
			{
				return false;
			}

			if (IsSummit() || IsK2Classic())
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public static bool IsSummit()
		{
			string command = "SELECT DeviceID FROM Win32_PnPEntity";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(command);
			// The machine counts as Summit as soon as any PnP device ID starts with this PCI
			// vendor, device and subsystem prefix; the comparison is made on the upper-cased ID.
			foreach (ManagementObject obj in searcher.Get())
			{
				string vendorID = obj["DeviceID"].ToString().ToUpper();
				if (vendorID.StartsWith("PCI\\VEN_1FCA&DEV_219A&SUBSYS_219A1FCA"))
				{
					return true;
				}
			}
			return false;
		}

		public static bool IsK2Classic()
		{
			return false;
		}


		public static void Reboot()
		{
			AdjustToken();
			// Flags 7 ask for a forced reboot; this only works after AdjustToken has enabled the
			// shutdown privilege on this process token.
			ExitWindowsEx(7, 0xFFFF);
		}

		/// <summary>
		/// search the content from the line that contains the key characters
		/// </summary>
		/// <param name="content"></param>
		/// <param name="contains"></param>
		/// <returns>
		/// the line containing the key characters
		/// </returns>
		/// <exception cref="Exception">
		/// Line not found
		/// </exception>
		public static string GetFirstLineContains(string content, string contain)
		{
			// Only lines ending in CRLF are searched; content with no CRLF throws "Line not
			// found".
			int endLine = content.IndexOf("\r\n");
			string line;

			while (endLine >= 0)
			{
				line = content.Substring (0, endLine);
				if (line.IndexOf (contain) >= 0)
				{
					return line;
				}
				
				// Drops the line and its two-character CRLF terminator. Text after the last CRLF
				// is never examined, so a final line without CRLF is not matched.
				content = content.Substring (endLine + 2, content.Length - endLine - 2);
				
				endLine = content.IndexOf("\r\n");
			}
			
			throw new Exception ("Line not found");
		}

		/// <summary>
		/// search the content for the lines that contain the key characters
		/// </summary>
		/// <param name="content"></param>
		/// <param name="contains"></param>
		/// <returns>
		/// the lines containing the key characters
		/// </returns>
		public static ArrayList GetLinesContain(string content, string contain)
		{
			ArrayList list = new ArrayList();
			
			int endLine = content.IndexOf("\r\n");
			string line;

			while (endLine >= 0)
			{
				line = content.Substring (0, endLine);
				if (line.IndexOf (contain) >= 0)
				{
					list.Add(line);
				}
				
				// Text after the last CRLF is never examined, so a final line without CRLF is
				// never returned; content with no CRLF gives an empty list.
				content = content.Substring (endLine + 2, content.Length - endLine - 2);
				
				endLine = content.IndexOf("\r\n");
			}
			
			return list;
		}

		/// <summary>
		/// splite content into sub strings
		/// </summary>
		/// <param name="content">
		/// content to be splited
		/// </param>
		/// <param name="delimiter">
		/// A string used to seperate each item in the contect
		/// </param>
		/// <returns>
		/// the array of splited sub strings
		/// </returns>
		public static string[] Split(string content, string delimiter)
		{
			
			ArrayList strList = new ArrayList();

			int delimiterIndex = content.IndexOf(delimiter);
			String subString;

			while ( delimiterIndex >= 0 )
			{
				subString = content.Substring(0, delimiterIndex);
				// Empty pieces are dropped, so repeated, leading or trailing delimiters give no
				// empty entries. Example: ",a,,b," split on "," gives {a, b}.
				if (subString.Length > 0)
				{
					strList.Add(subString);
				}
				content = content.Substring( delimiterIndex + delimiter.Length, content.Length - delimiterIndex - delimiter.Length);
				delimiterIndex = content.IndexOf(delimiter);
			}
			
			if (content.Length > 0)
			{
				strList.Add(content);
			}

			int i = 0;
			string[] result = new string[strList.Count];
			foreach (string item in strList)
			{
				result[i] = item;
				++i;
			}
			return result;
		}

		
		// Private function ---------------------------------------------

		
		private static void AdjustToken ()
		{
			TOKEN_PRIVILEGES tp;
			IntPtr hproc = GetCurrentProcess();
			IntPtr htok = IntPtr.Zero;
			// The access mask 0x0028 asks for the token rights needed to adjust and query
			// privileges.
			OpenProcessToken (hproc, 0x0028, ref htok);
			tp.Count = 1;
			tp.Luid = 0;
			// Attribute 2 enables the privilege; Count 1 matches the single LUID this struct can
			// hold.
			tp.Attr = 2;
			LookupPrivilegeValue (null, "SeShutdownPrivilege", ref tp.Luid);
			AdjustTokenPrivileges (htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
		}


	}
}
