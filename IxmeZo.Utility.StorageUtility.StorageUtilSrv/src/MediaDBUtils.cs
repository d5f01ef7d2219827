/*
 * Cleans up and rebuilds the media database by running external tools. Movie search and delete use
 * CheckOSAN.exe from mxDir, and rebuilding uses osql with SQL scripts under C:\profile. The search
 * and delete methods take user credentials from the remoting call context and pass them quoted
 * through Utils.ExecuteProc. They then parse a log file that the tool writes. Failures are
 * rethrown as plain Exception with a prefixed message, except missing credentials, which raise
 * AuthenticationException.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	/// <summary>
	/// Summary description for MediaDBUtils.
	/// </summary>
	internal class MediaDBUtils
	{
		public MediaDBUtils()
		{
		}

		/// <summary>
		/// Deletes all unreferenced movies from the MediaDB
		/// </summary>
		/// <param name="mxDir">location of the executable checkOSAN and working directory</param>
		/// <returns>The total number of unreferenced movies out of all movies in the MediaDB</returns>
		public static string DeleteUnreferencedMovies(string mxDir)
		{
			// Credentials are read from the CallContext slot "UserCredentials", so the caller must
			// set that slot in the same logical call before calling this method.
			UserCredentials uc = (UserCredentials)CallContext.GetData("UserCredentials");

			if( uc == null )
				throw new AuthenticationException("No user credentials found.");

			try
			{
				int exitCode = 0;
				string checkdelexe = string.Format(@"{0}\CheckOSAN.exe",mxDir);
				// This run adds -n and logs to cleanupDB.txt in mxDir. Each credential goes
				// through Utils.QuoteArgument, so spaces or quotes in it stay inside one argument.
				string checkdelcmd =  string.Format(@"-n -v -l {0}\cleanupDB.txt -u {1} -p {2} -dom {3} -e -d localhost",mxDir,Utils.QuoteArgument(uc.User), Utils.QuoteArgument(uc.Password), Utils.QuoteArgument(uc.Domain));
				string result = Utils.ExecuteProc(checkdelexe,checkdelcmd,out exitCode);
				// A nonzero exit code puts the tool's standard output into the exception, and the
				// outer catch adds its own prefix in front of it.
				if( exitCode != 0 )
				{
					throw new Exception("Error running Check0SAN.exe. " + result);
				}
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to delete unreferenced Movies. " + exception.Message);
			}
			
			string resultMessage;
			try
			{
				StreamReader sr = new StreamReader (mxDir + @"\cleanupDB.txt");
				string fullResult = sr.ReadToEnd();
				sr.Close();
				
				// The log is expected to read like "... 3 movies out of 120.". Here 15 is the
				// length of " movies out of ", so movieResult starts at "120.". The last space
				// before the marker isolates "3", and the text up to the first '.' after the
				// marker gives "120". A missing marker, or one at index 0, fails.
				int ind = fullResult.IndexOf(" movies out of ");
				if (ind <= 0)
				{
					throw new Exception("Failed to delete the unreferenced Movies");
				}
				string numOfDelMovie = fullResult.Substring(0, ind);
				string movieResult = fullResult.Substring (ind + 15, fullResult.Length - ind - 15);
				ind = numOfDelMovie.LastIndexOf(" ");
				numOfDelMovie = numOfDelMovie.Substring(ind+1,numOfDelMovie.Length-ind-1);
				ind = movieResult.IndexOf(".");
				movieResult = movieResult.Substring(0,ind);
				try
				{
					// The log is deleted only after parsing succeeds, and any failure to delete it
					// is ignored.
					File.Delete(mxDir + @"\cleanupDB.txt");
				}
				catch 
				{
				}

				resultMessage = "Cleaning up the media database is complete.\r\n\r\n" 
					+ numOfDelMovie
					+ " unreferenced movies out of " 
					+ movieResult
					+ " have been deleted.";

			}
			catch (Exception exception)
			{
				throw new Exception("Failed to open the result log file. " + exception.Message);			
			}

			return resultMessage;
 		}

		/// <summary>
		/// Re-create the database, CreateMedia.sql, after a K2Media drive was made
		/// </summary>
		/// <exception cref="Exception">
		/// If fail to delete database using "osql"
		/// If fail to execute the command "osql" for creating database
		/// If the creating database did not work
		/// </exception>
		public static void ReInitializeDB()
		{
			string profileDir = @"C:\profile";
			// The drop counts as failed only when osql prints "Cannot drop the database 'media'".
			// Other error text does not stop the rebuild.
			string removeResult = Utils.ExecuteProc ("osql", "-E -n -i " + profileDir + @"\SQLScripts\RemoveMedia.sql");
			if (removeResult.IndexOf ("Cannot drop the database 'media'") >= 0)
			{
				throw new Exception ("Failed to remove the media database after making the file system.");
			}
			try
			{
				// The old output file is removed first so that the check below reads only this
				// run's output.
				File.Delete (profileDir + @"\CreateMediaOutput.txt");
			}
			catch 
			{
			}
			
			Process p = new Process();
			
			try
			{
				p.StartInfo.FileName = "osql";
				p.StartInfo.Arguments = "-E -n -i " + profileDir + @"\SQLScripts\CreateMedia.sql -o " + profileDir + @"\CreateMediaOutput.txt";
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				// Output goes to the -o file instead of a redirected stream, so the method waits
				// for exit and then reads that file.
				p.StartInfo.RedirectStandardOutput = false;

				p.Start();
				p.WaitForExit();
			}
			catch
			{
				throw new Exception ("Failed to execute the " + p.StartInfo.FileName + " " + p.StartInfo.Arguments + ".");
			}
			
			// This read is not wrapped, so if osql wrote no file, the StreamReader exception
			// reaches the caller unchanged.
			StreamReader sr = new StreamReader (profileDir + @"\CreateMediaOutput.txt");
			string createResult = sr.ReadToEnd();
			sr.Close();
			
			if (createResult.IndexOf ("Done: CreateMedia completed") < 0)
			{
				throw new Exception ("Failed to create the media database after making the file system.\r\n" + createResult);
			}
		}

		/// <summary>
		/// Search for unreferenced movies from the MediaDB
		/// </summary>
		/// <param name="mxDir">location of the executable checkOSAN and working directory</param>
		/// <returns>The total number of unreferenced movies found out of all movies in the MediaDB</returns>
		public static int SearchUnreferencedMovies(string mxDir)
		{
			// The counter starts at -1 because the loop also counts the final read that ends it.
			int numOfMovies = -1;
			try
			{
				// File.Delete does not throw for a missing file, but a missing directory or a
				// locked file aborts the search here.
				File.Delete(Path.GetFullPath(@"C:\logs\DBErrorReport.log"));
				File.Delete(mxDir + @"\MediaDB.txt");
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
				// Without -n this run only searches. Its findings are read from
				// C:\logs\DBErrorReport.log, not from MediaDB.txt.
				string checkdelcmd =  string.Format(@"-v -l {0}\MediaDB.txt -u {1} -p {2} -dom {3} -e -d localhost",mxDir,Utils.QuoteArgument(uc.User), Utils.QuoteArgument(uc.Password), Utils.QuoteArgument(uc.Domain));
				string result = Utils.ExecuteProc(checkdelexe,checkdelcmd,out exitCode);
				if( exitCode != 0 )
				{
					throw new Exception("Error running Check0SAN.exe. " + result);
				}
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to search for unreferenced Movie in the media database. " + exception.Message);
			}
			try
			{
				StreamReader sr = new StreamReader (@"C:\logs\DBErrorReport.log");
				String line;
				// Counting stops at end of file or at the first empty line. For two lines followed
				// by end of file the reads give 0, 1, 2, so numOfMovies is 2.
				do 
				{
					line = sr.ReadLine();
					++numOfMovies;
				} while ((line != null) && (line.Length > 0));
				sr.Close();
			}
			catch (Exception exception)
			{
				throw new Exception("Failed to read the search result file. " + exception.Message);
			}
			// One more is subtracted, so the first line is not counted. Two lines return 1, and
			// one line or an empty file returns 0.
			if (numOfMovies > 0)
			{
				return numOfMovies - 1;
			}
			else
			{
				return numOfMovies;
			}
		}
	}
}
