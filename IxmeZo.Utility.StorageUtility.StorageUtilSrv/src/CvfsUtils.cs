using System;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using Microsoft.Win32;
using System.Runtime.Remoting.Messaging;
using IxmeZo.Mseries.Security;

using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using IxmeZo.Utility.SnfsCommonUtil;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	/// <summary>
	/// Summary description for CvfsUtils.
	/// </summary>
	internal class CvfsUtils
	{
		public static string STRDISKTYPE = "DiskType";

		public CvfsUtils()
		{

		}

		/// <summary>
		/// Deletes all unreferenced files with extension starting with MXF and DBX from the OSD and SAN
		/// </summary>
		/// <param name="mxDir">location of the executable checkOSAN and working directory</param>
		/// <returns>The number of unreferenced files deleted out of the total number of files on the OSD and SAN</returns>
		public static string DeleteUnreferencedFiles(string mxDir)
		{
			try
			{
				// A log left by an earlier run is removed first so the result parsed below comes
				// from this run; a failed delete is ignored.
				File.Delete(mxDir + @"\logFS.txt");
			}
			catch 
			{
			}

			UserCredentials uc = (UserCredentials)CallContext.GetData("UserCredentials");

			if( uc == null )
				throw new AuthenticationException("No user credentials found.");

			try
			{
				int exitCode = 0;
				string checkdelexe = string.Format(@"{0}\CheckOSAN.exe",mxDir);
				string checkdelcmd =  string.Format(@"-n -v -l {0}\logFS.txt -f -u {1} -p {2} -dom {3} -e localhost",mxDir,Utils.QuoteArgument(uc.User), Utils.QuoteArgument(uc.Password), Utils.QuoteArgument(uc.Domain));
				string result = Utils.ExecuteProc(checkdelexe,checkdelcmd,out exitCode);
				if( exitCode != 0 )
				{
					throw new Exception("Error running Check0SAN.exe. " + result);
				}
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to delete unreferenced Files. " + exception.Message);
			}
			
			string resultMessage;
			try
			{
				StreamReader sr = new StreamReader (mxDir + @"\logFS.txt");
				string fullResult = sr.ReadToEnd();
				sr.Close();
				
				// The log is expected to hold "... N files out of M." The number before the marker
				// is the last word before it, and the total runs up to the next period. Example:
				// "Deleted 3 files out of 120." gives 3 and 120.
				int ind = fullResult.IndexOf(" files out of ");
				if (ind <= 0)
				{
					throw new Exception("Failed to delete the unreferenced Files");
				}
				string numOfDelFile = fullResult.Substring(0, ind);
				// 14 is the length of " files out of ", so this keeps the text after the marker.
				string fileResult = fullResult.Substring (ind + 14, fullResult.Length - ind - 14);
				ind = numOfDelFile.LastIndexOf(" ");
				numOfDelFile = numOfDelFile.Substring(ind+1,numOfDelFile.Length-ind-1);
				ind = fileResult.IndexOf(".");
				fileResult = fileResult.Substring(0,ind);
				try
				{
					File.Delete(mxDir + @"\logFS.txt");
				}
				catch 
				{
				}

				resultMessage = "Cleaning up the file system is complete.\r\n\r\n" 
					+ numOfDelFile
					+ " unreferenced files out of " 
					+ fileResult
					+ " have been deleted.";

			}
			catch (Exception exception)
			{
				throw new Exception("Failed to open the result log file. " + exception.Message);			
			}

			return resultMessage;
		}

		/// <summary>
		/// Gets the number of the drives that have been labeled.
		/// The labeled information is kept in manual\cvlabels file.
		/// </summary>
		/// <param name="cvfsRoot">
		/// The absolute path to where the snfs software is installed. For example, "c:\Program Files\StorNext\".
		/// </param>
		/// <returns>
		/// Integer number of the labeled drives. 
		/// Return -1 if there is no the cvlabels file or no label in the file.
		/// </returns>
		public static int GetNumOfLabeledDrives(string cvfsRoot)
		{
			LabelFile lf = new LabelFile(cvfsRoot + @"\config\cvlabels");
			return lf.GetNumOfLabels();
		}

		/// <summary>
		/// Get the installation directory of snfs software on this machine.
		/// </summary>
		/// <returns>
		/// string of the installation path of snfs.
		/// For example, "c:\Program Files\StorNext\"
		/// </returns>
		/// <exception cref="Exception">
		/// If there is no installation path value in windows registry.
		/// </exception>
		public static string GetSnfsInstallDir()
		{
			RegistryKey reg = Registry.LocalMachine.OpenSubKey (Utils.SNFS_REGISTRY_LOCATION);
			if (reg == null)
			{
				throw new Exception ("File system software may not be installled.");
			}
			string result = (string)reg.GetValue ("CvfsRoot");
			if (result == null)
			{
				throw new Exception ("Installation directory of the file system software not found.");
			}
			if (result.Length == 0)
			{
				throw new Exception ("Installation directory of the file system software not specified.");
			}

			return result;
		}

		/// <summary>
		/// Determines whether the driveIndex'th windows drive is a system drive or
		/// a drive having more than one partition.
		/// </summary>
		/// <param name="driveIndex">
		/// The drive index
		/// </param>
		/// <returns>
		/// true if the driveIndex'th windows drive is a system drive or
		/// the drive having more than one partition;
		/// false other wise
		/// </returns>
		public static bool IsSystemDrive(int driveIndex)
		{
			string query = "SELECT InterfaceType, Partitions FROM Win32_DiskDrive " 
				+ "WHERE Index=" + driveIndex;

			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
			foreach (ManagementObject obj in searcher.Get())
			{
				object o = obj["InterfaceType"];
				if (o != null)
				{
					string interfaceType = o.ToString();
					// An IDE interface counts as a system drive whatever its partition count is.
					if (interfaceType.Equals("IDE"))
					{
						return true;
					}
				}
				// A non-IDE drive with fewer than two partitions ends the search and is not a
				// system drive. A drive index that matches nothing also returns false.
				int partitions = Convert.ToInt32(obj["Partitions"]);
				if (partitions < 2)
				{
					break;
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Label all drives defined in manual\cvlabels
		/// </summary>
		/// <param name="cvfsRoot">
		/// The absolute path to where the snfs software is installed. For example, "c:\Program Files\StorNext\".
		/// </param>
		/// <exception cref="Exception">
		/// If fail to execute the command "cvlabel".
		/// If the command "cvlabel" has output message.
		/// If the file system LABEL in manual\cvlabels has wrong or unknonw label code.
		/// If the windows drive specified in the manual\file system LABEL was not labeled.
		/// </exception>
		public static void LabelAllDrives(string cvfsRoot)
		{
			string cvlabelResult = Utils.ExecuteProc (cvfsRoot + @"\bin\cvlabel", @"-f -G -r " + cvfsRoot + @"\config\cvlabels");

			// print out the run output log file
			try
			{
				DateTime theTime = DateTime.Now;
				string timeValue = theTime.ToString ("G", DateTimeFormatInfo.InvariantInfo);
				// The log is overwritten on each run and holds only the latest output; logging
				// errors are ignored so they cannot hide the tool result.
				StreamWriter postlog = new StreamWriter (@"C:\logs\cvlabel_result.log",false);
				postlog.WriteLine (timeValue);
				postlog.Write (cvlabelResult);
				postlog.Close();
			}
			catch {}

			// "Done. x of y disks have volume labels." expected for SUCCESS
			if ((cvlabelResult.Length < 4) || (!cvlabelResult.StartsWith("Done")))
			{
				throw new Exception (cvlabelResult);
			}
		
			string[] strs = cvlabelResult.Split (' ');
			int numOfLabeledDrives = GetNumOfLabeledDrives (cvfsRoot);
			int numOfFailToLabel = 0;
			try
			{
				// The x of "Done. x of y disks have volume labels." is checked against the label
				// count from the cvlabels file; if it is not a number, the raw output is thrown.
				numOfFailToLabel = Convert.ToInt32 (strs[1]);
			}
			catch
			{
				throw new Exception (cvlabelResult);
			}
			if (numOfFailToLabel != numOfLabeledDrives)
			{
				throw new Exception (cvlabelResult);
			}
		}		

		/// <summary>
		/// Makes the file system using the name of the software fileSystemName
		/// </summary>
		/// <param name="cvfsRoot">
		/// The absolute path to where the snfs software is installed. For example, "c:\Program Files\StorNext\".
		/// </param>
		/// <param name="fileSystemName">
		/// the deivece name of K2Media selected for creating the file system.
		/// </param>
		/// <exception cref=Exception">
		/// If fail to execute the command "cvmkfs".
		/// If the command does not return message "File system '+fileName+' successfully created."
		/// </exception>
		public static void MakeFileSystem(string cvfsRoot, string fileSystemName)
		{
			string mkfsResult = Utils.ExecuteProc (cvfsRoot + @"\bin\cvmkfs", @"-G -F " + fileSystemName);

			// print out the run output log file
			try
			{
				DateTime theTime = DateTime.Now;
				string timeValue = theTime.ToString ("G", DateTimeFormatInfo.InvariantInfo);
				StreamWriter postlog = new StreamWriter (@"C:\logs\cvmkfs_result.log",false);
				postlog.WriteLine (timeValue);
				postlog.Write (mkfsResult);
				postlog.Close();
			}
			catch {}
			
			// The success text must name this exact file system; any other output is thrown as the
			// error.
			int index = mkfsResult.IndexOf ("File system '" + fileSystemName + "' successfully created.");
			if (index < 0)
			{
				throw new Exception (mkfsResult);
			}
		}

		/// <summary>
		/// Search for unreferenced files with extension starting with MXF and DBX from the OSD and SAN
		/// </summary>
		/// <param name="mxDir">location of the executable checkOSAN and working directory</param>
		/// <returns>The number of unreferenced files found out of the total number of files on the OSD and SAN</returns>
		public static int SearchUnreferencedFiles(string mxDir)
		{
			int numOfFiles = -1;
			try
			{
				// Both old result files must be removable; otherwise the count below could come
				// from a stale report, so the search stops here.
				File.Delete(Path.GetFullPath(@"C:\logs\FsErrorReport.log"));
				File.Delete(mxDir + @"\logFS.txt");
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to delete the old file that need to be used by the searching. " + exception.Message);
			}

			UserCredentials uc = (UserCredentials)CallContext.GetData("UserCredentials");

			if( uc == null )
				throw new AuthenticationException("No user credentials found.");

			try
			{
				int exitCode = 0;
				string checkdelexe = string.Format(@"{0}\CheckOSAN.exe",mxDir);
				string checkdelcmd =  string.Format(@"-n -v -l {0}\logFS.txt -u {1} -p {2} -dom {3} -e -f localhost",mxDir,Utils.QuoteArgument(uc.User), Utils.QuoteArgument(uc.Password), Utils.QuoteArgument(uc.Domain));
				string result = Utils.ExecuteProc(checkdelexe,checkdelcmd,out exitCode);
				if( exitCode != 0 )
				{
					throw new Exception("Error running Check0SAN.exe. " + result);
				}
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to search for unreferenced files in the media file system. " + exception.Message);
			}
			try
			{
				StreamReader sr = new StreamReader (@"C:\logs\FsErrorReport.log");
				String line;
				// Counts lines up to the first null or empty line, starting from -1. Example: 3
				// lines then EOF give 3, and one more is subtracted below for a line the report is
				// taken to hold besides the file entries. An empty report gives 0.
				do 
				{
					line = sr.ReadLine();
					++numOfFiles;
				} while ((line != null) && (line.Length > 0));
				sr.Close();
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to read the search result file. " + exception.ToString());
			}
			if (numOfFiles > 0)
			{
				return numOfFiles - 1;
			}
			else
			{
				return numOfFiles;
			}
		}
	
		/// <summary>
		/// starts FileSystem
		/// </summary>
		/// <param name="cvfsRoot">
		/// The absolute path to where the snfs software is installed. 
		/// For example, "c:\Program Files\StorNext\".
		/// </param>
		/// <exception cref="Exception">
		/// If fail to execute command "cvadmin".
		/// </exception>
		public static void StartFileSystem(string cvfsRoot)
		{
			string fileSystemName = SnfsCommon.GetFileSystemName();

			try
			{
				string serverAddress;
				if (Utils.IsStandalone())
				{
					serverAddress = Utils.STR_LOOPBACK_IP;
				}
				else
				{
					serverAddress = "localhost";
				}
				Utils.ExecuteProc (cvfsRoot + @"\bin\cvadmin", "-H \"" + serverAddress + "\" -F \"" + fileSystemName + "\" -e \"start " + fileSystemName + "\" -G");
			}
			catch (Exception exception)
			{
				throw new Exception ("Failed to start the file system \"" + fileSystemName + "\". " + exception.Message);
			}
		}

		/// <summary>
		/// stops FileSystem
		/// </summary>
		/// <param name="cvfsRoot">
		/// The absolute path to where the snfs software is installed. 
		/// For example, "c:\Program Files\StorNext\".
		/// </param>
		/// <exception cref="Exception">
		/// If fail to execute command "cvadmin".
		/// </exception>
		public static void StopFileSystem(string cvfsRoot)
		{
			string serverAddress;
			if (Utils.IsStandalone())
			{
				serverAddress = Utils.STR_LOOPBACK_IP;
			}
			else
			{
				serverAddress = "localhost";
			}
			string fileSystemName = SnfsCommon.GetFileSystemName();

			try
			{
				string result = Utils.ExecuteProc (cvfsRoot + @"\bin\cvadmin", "-H \"" + serverAddress + "\" -F \"" + fileSystemName + "\" -e \"stop " + fileSystemName + "\" -G");
				try
				{
					DateTime theTime = DateTime.Now;
					string timeValue = theTime.ToString ("G", DateTimeFormatInfo.InvariantInfo);
					StreamWriter postlog = new StreamWriter (@"C:\logs\stopdefault_result.log",false);
					postlog.WriteLine (timeValue);
					postlog.Write (result);
					postlog.Close ();
				}
				catch
				{
				}
			}
			catch (Exception exception)
			{
				throw new Exception ("Failed to stop the file system \"" + fileSystemName + "\". " + exception.Message);
			}
		}

		/// <summary>
		/// starts the Cvfs service on Windows machine
		/// </summary>
		public static void StartFsServer(string cvfsRoot)
		{			
			Utils.ExecuteProc (cvfsRoot + @"\bin\instsvc", "stealth");
		}

		/// <summary>
		/// stops snfs service on the Windows machine
		/// </summary>
		public static void StopFsServer(string cvfsRoot)
		{			
			Utils.ExecuteProc (cvfsRoot + @"\bin\rmsvc", "stoponly stealth");
		}

		/// <summary>
		/// Updates the current file system using the command "cvupdatefs"
		/// </summary>
		/// <param name="cvfsRoot">
		/// The absolute path to where the snfs software is installed. For example, "c:\Program Files\StorNext\".
		/// </param>
		/// <returns>
		/// the output returned from "cvupdatefs"
		/// </returns>
		/// <exception cref="Exception">
		/// If fail to execute the command "cvupdatefs".
		/// If the command "cvupdatefs" return message not containing "File system "+fileName+" was modified"
		/// </exception>
		public static string UpdateFileSystem(string cvfsRoot)
		{
			string cvupdatefsResult;
			Process p = new Process();
			string fileSystemName = SnfsCommon.GetFileSystemName();

			try
			{
				p.StartInfo.FileName = cvfsRoot + @"\bin\cvupdatefs";
				p.StartInfo.Arguments = "-F -G " + fileSystemName;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.RedirectStandardInput = true;

				p.Start();
				StreamWriter sw = p.StandardInput;
				// Answers the tool's confirmation prompt with "y" and a further blank line before
				// reading its output; without this input the tool could wait for ever.
				sw.Write ("y\r\n\r\n");
				cvupdatefsResult = p.StandardOutput.ReadToEnd();

				p.WaitForExit();
			}
			catch (Exception exception)
			{
				throw new Exception ("Failed to execute the \"cvupdatefs\" command. " + exception.Message);
			}

			// print out the run output log file
			try
			{
				DateTime theTime = DateTime.Now;
				string timeValue = theTime.ToString ("G", DateTimeFormatInfo.InvariantInfo);
				StreamWriter postlog = new StreamWriter (@"C:\logs\cvupdatefs_result.log",false);
				postlog.WriteLine (timeValue);
				postlog.Write (cvupdatefsResult);
				postlog.Close();
			}
			catch {}
			
			// Success is judged only by the "was modified" text in the output, because the exit
			// code is not read.
			if (cvupdatefsResult.IndexOf ("File system '" + fileSystemName + "' was modified") < 0)
			{
				throw new Exception (cvupdatefsResult);
			}

			return cvupdatefsResult;
		}
	}
}
