/*
 * Parses the command line of a console tool that compares media directories on disk with database
 * entries on a server, then runs the checks asked for. Main reads flags and credentials from every
 * argument except the last, which it takes as the server host name. It then opens an API
 * connection through the ClipManager singleton and confirms the media root directory can be
 * reached. When both checks are requested, the filesystem check runs before the database check.
 * Output can be sent to a log file through the Logger singleton. Exit code 0 means success and 1
 * means any failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IxmeZo.AppServer;
using IxmeZo.MediaMgr;
using IxmeZo.MediaMgr.Model;
using System.Diagnostics;

namespace CheckOSAN
{
    class Program
    {
        static int Main(string[] args)
        {
            // At least one option plus the host name are needed, so no arguments or a lone host
            // name shows usage and fails.
            if (args.Length < 2)
            {
                ShowUsage();
                return 1;
            }

            // Option state filled in by the loop below; credentials stay empty strings when not
            // given and are passed unchanged to CreateApiConnection.
            bool ArgFSCheck = false;
            bool ArgDbCheck = false;
            bool ArgNonInteractive = false;
            bool ArgFsValidRpt = false;
            bool ArgVerbose = false;

            string ArgUserName = string.Empty;
            string ArgPassword = string.Empty;
            string ArgDomain = string.Empty;
            bool ArgPasswordEncrypted = false;

            // Last arg is always the hostname, so stop one before the end
            int a;
            // Options are compared after ToLower, so -F and -f match; a repeated value option
            // keeps its last value.
            for (a = 0; a < (args.Length - 1); a++)
            {
                if (args[a].ToLower() == "-f")
                {
                    ArgFSCheck = true;
                }
                else if (args[a].ToLower() == "-d")
                {
                    ArgDbCheck = true;
                }
                else if (args[a].ToLower() == "-n")
                {
                    System.Console.WriteLine("Non-interactive mode is enabled.");
                    ArgNonInteractive = true;
                }
                else if (args[a].ToLower() == "-r")
                {
                    System.Console.WriteLine("Reporting of valid movies to FSValidFiles.log is enabled.");
                    ArgFsValidRpt = true;
                }
                else if (args[a].ToLower() == "-v")
                {
                    System.Console.WriteLine("Verbose output enabled.");
                    ArgVerbose = true;
                }
                else if (args[a].ToLower() == "-l")
                {
                    // Get the name of the logfile from the next argument
                    a++;
                    // The value may not sit in the host name slot. With "-f -l out.log host"
                    // (length 4), a becomes 2, not 3, so out.log is taken and the host stays
                    // args[3]. With "-f -l host" (length 3), a becomes 2, which equals 2, so the
                    // tool fails instead of using the host as the file name.
                    if (a == args.Length - 1)
                    {
                        System.Console.WriteLine("Must specify log filename with -l argument.");
                        return 1;
                    }
                    string LogFile = args[a];

                    // Send logged output to the logfile
                    System.Console.WriteLine(String.Format("Logging output to file '{0}'", LogFile));
                    // File.CreateText creates or overwrites the file, so a run replaces any
                    // earlier log of the same name.
                    Logger.Instance.OutputLogFile = File.CreateText(LogFile);
                }
                else if (args[a].ToLower() == "-u")
                {
                    a++;
                    // Same rule as -l: the user name must not be the final argument.
                    if (a == args.Length - 1)
                    {
                        System.Console.WriteLine("Must specify username.");
                        return 1;
                    }
                    ArgUserName = args[a];
                }
                else if (args[a].ToLower() == "-p")
                {
                    a++;
                    if (a == args.Length - 1)
                    {
                        System.Console.WriteLine("Must specify password.");
                        return 1;
                    }
                    ArgPassword = args[a];
                }
                else if (args[a].ToLower() == "-dom")
                {
                    a++;
                    if (a == args.Length - 1)
                    {
                        System.Console.WriteLine("Must specify domain.");
                        return 1;
                    }
                    ArgDomain = args[a];
                }
                else if (args[a].ToLower() == "-e")
                {
                    // Takes no value; it is only handed on as a flag to CreateApiConnection along
                    // with the credentials.
                    ArgPasswordEncrypted = true;
                }
                else
                {
                    // Unknown arguments are reported but are not fatal; parsing continues with the
                    // next one.
                    System.Console.WriteLine(String.Format("*** Unrecognized argument '{0}'", args[a]));
                }
           }

            // The other options only modify a check, so at least one of -f or -d must be present.
            if ((ArgFSCheck == false) && (ArgDbCheck == false))
            {
                System.Console.WriteLine("*** Must specify -f or -d option.");
                return 1;
            }

            string strServer = args[args.Length - 1];

            try
            {
                // A failed connection returns 1 with no message printed here.
                if (!ClipManager.Instance.CreateApiConnection(strServer, ArgUserName, ArgPassword, ArgDomain, ArgPasswordEncrypted))
                {
                    return 1;
                }

                // MediaRoot is read only after the connection succeeds; if the directory cannot be
                // reached, neither check runs.
                if (Directory.Exists(ClipManager.MediaRoot) == false)
                {
                    System.Console.WriteLine(String.Format("*** Unable to access directory {0}", ClipManager.MediaRoot));
                    return 1;
                }

                // Both checks may run in one call, with the filesystem check always first; -r is
                // only passed to this check.
                if (ArgFSCheck == true)
                {
                    FilesystemChecker FsChecker = new FilesystemChecker(ArgVerbose);
                    FsChecker.Run(ArgNonInteractive, ArgFsValidRpt);
                }

                if (ArgDbCheck == true)
                {
                    DatabaseChecker DbChecker = new DatabaseChecker(ArgVerbose);
                    DbChecker.Run(ArgNonInteractive);
                }

                // ClipManager is shut down only on this success path, while the Logger is shut
                // down after the try block.
                ClipManager.Instance.ShutDown();
            }
            catch (Exception e)
            {
                // Any exception from connecting or checking is written in full to the console and
                // ends the run with exit code 1.
                Console.WriteLine(e.ToString());
                Logger.Instance.Shutdown();
                return 1;
            }

            Logger.Instance.Shutdown();
            return 0;
        }

        static void ShowUsage()
        {
            // The name of the running process is shown as the program name, so the usage line
            // matches whatever the executable is called.
            System.Console.WriteLine(String.Format("Usage: {0} [options...] serverHostName", Process.GetCurrentProcess().ProcessName));
            System.Console.WriteLine();
            System.Console.WriteLine("-f");
            System.Console.WriteLine("Filesystem check (find media directories in the filesystem which are not ");
            System.Console.WriteLine("referenced by the database)");
            System.Console.WriteLine("    A) If FsErrorReport.log does not exist, perform a new scan and save results");
            System.Console.WriteLine("       to file (non-destructive)");
            System.Console.WriteLine("    B) If FsErrorReport.log exists, read list of orphaned media directories");
            System.Console.WriteLine("       from file, and delete them (destructive).");
            System.Console.WriteLine();
            System.Console.WriteLine("-d");
            System.Console.WriteLine("Database check (find database entries without matching media directory,");
            System.Console.WriteLine("and movie XML file entries with missing essence/index files).");
            System.Console.WriteLine("    A) If DBErrorReport.log does not exist, perform a new scan and save results");
            System.Console.WriteLine("       to file (non-destructive)");
            System.Console.WriteLine("    B) If DBErrorReport.log exists, read list of orphaned database entries");
            System.Console.WriteLine("       from file, and delete them (destructive).");
            System.Console.WriteLine();
            System.Console.WriteLine("-n");
            System.Console.WriteLine("Non-interactive mode, where the user is not prompted before each action.");
            System.Console.WriteLine("By default, interactive mode is ON.");
            System.Console.WriteLine();
            System.Console.WriteLine("-l <file name>");
            System.Console.WriteLine("Log output into the specified filename.");
            System.Console.WriteLine();
            System.Console.WriteLine("-v");
            System.Console.WriteLine("Verbose output to console or logfile.");
            System.Console.WriteLine();
            System.Console.WriteLine("-r");
            System.Console.WriteLine("If the other options are such that a new filesystem scan is performed, ");
            System.Console.WriteLine("then this flag will cause this tool to print information about valid");
            System.Console.WriteLine("(i.e. referenced) media files into 'FSValidFiles.log' file.");
            System.Console.WriteLine();
            System.Console.WriteLine("-u <username>");
            System.Console.WriteLine("Optional username for AppService API connection (default: 'administrator')");
            System.Console.WriteLine();
            System.Console.WriteLine("-p <password>");
            // The defaults named in this help text are not set in Main, which passes empty strings
            // when -u, -p or -dom are absent.
            System.Console.WriteLine("Optional password for AppService API connection (default: 'adminK2')");
            System.Console.WriteLine();
            System.Console.WriteLine("-dom <domain>");
            System.Console.WriteLine("Optional domain name for AppService API connection (default: blank)");
            System.Console.WriteLine();
            System.Console.WriteLine("-e");
            System.Console.WriteLine("Credentials provided are in encrypted format");
            System.Console.WriteLine();
       }
  }
}
