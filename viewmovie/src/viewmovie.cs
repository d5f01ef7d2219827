/*
 * Command-line tool that connects to an application server on a host, looks up one media asset and
 * prints its summary property. Main first builds an Arguments object from the command line plus
 * any piped standard input, reads host, credentials and domain from named options, and takes the
 * asset name from the first positional argument or a console prompt. It then connects through
 * AppServerMgrProxy, creates an app server session and a media manager, expands a bare clip name
 * with the current bin, adds a local prefix, checks that the asset exists, prints its summary and
 * closes the session. All coloured output goes through the shared hConsole handle, and ConsoleCtrl
 * with inputHandler provide Ctrl-C handling through a native console control callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

using IxmeZo.Mseries.AppServer;
using IxmeZo.Mseries.MediaMgr;

class viewmovie
{
    [DllImport("kernel32.dll")]
    public static extern bool SetConsoleTextAttribute(IntPtr hConsoleOutput, int wAttributes);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetStdHandle(uint nStdHandle);
    /// <summary>
    /// Unsigned form of -11, the Win32 standard output handle id; hConsole is resolved once when
    /// the class is initialised and is then used by every colour change below.
    /// </summary>
    static uint STD_OUTPUT_HANDLE = 0xfffffff5;
    static IntPtr hConsole = GetStdHandle(STD_OUTPUT_HANDLE);

    // ==================================================
    static void Usage()
    {
        // Each heading is written in attribute 15 and the attribute is set back to 7 for body
        // text; every coloured message in this class follows the same switch-then-restore pattern.
        SetConsoleTextAttribute(hConsole, 15);
        Console.WriteLine("Usage:");
        SetConsoleTextAttribute(hConsole, 7);
        Console.WriteLine("viewmovie [moviename] [-h*ost host] [-u*sername username]");
        Console.WriteLine("   [-p*assword password] [-d*omain domain]");
        Console.WriteLine("");
        Console.WriteLine("  [moviename]             if no moviename provided, user will be prompted");
        Console.WriteLine("  -h*ost <hostname>       Host name of K2 or Summit Client. Can use -host or -h");
        Console.WriteLine("  -u*sername <username>   Username (default: Administrator). Can use -username, -user, or -u");
        Console.WriteLine("  -p*assword <password>   Password (default: adminK2). Can use -password, -pass, -pw, or -p");
        Console.WriteLine("  -d*omain <domain>       Domain (default: \"\"). Can use -domain or -d");
        Console.WriteLine("");

        SetConsoleTextAttribute(hConsole, 15);
        Console.WriteLine("Examples:");
        SetConsoleTextAttribute(hConsole, 7);
        Console.WriteLine("viewmovie");
        Console.WriteLine("viewmovie Clip");
        Console.WriteLine("viewmovie V:/default/Clip");
        Console.WriteLine("viewmovie -h MX-123 V:/default/Clip");
    }

    // ==================================================
    [STAThread]
    static int Main(string[] args)
    {
        // Init variables
        AppServerMgrProxy PluginProxy = null;

        // username
        String username = "Administrator";

        // password
        String password = "adminK2";

        // domain
        String domain = "";

        // host
        String host = "";

        // assetname
        String assetName = "";

        // ----------------------------------
        // Example command line argument parsing.  Supports some standard formats.
        // ----------------------------------
        try
        {
            // Parsing also drains any piped standard input, so this call can block until the pipe
            // closes; options are then looked up by name without regard to case.
            Arguments CommandLine = new Arguments(args);
            String[] defaultArgs = CommandLine.DefaultArguments;

            // Help exits with code 1 before any connection is attempted; forms such as -?, /help
            // and --usage all match because the leading dashes or slash are stripped during
            // parsing.
            if (CommandLine.Exists(new String[] { "?", "help", "usage" }))
            {
                Usage();
                return 1;
            }
            // Specified -host <hostname> could also be -h <hostname>
            host = CommandLine.Value("localhost", new String[] { "host", "h" });

            // Specified -username <username> could also be -user or -u
            username = CommandLine.Value("administrator", new String[] { "username", "user", "u" });

            // Specified -password <password> could also be -pass or -pw or -p
            password = CommandLine.Value("adminK2", new String[] { "password", "pass", "pw", "p" });

            // Specified -domain <domain> could also be -d
            domain = CommandLine.Value("", new String[] { "domain", "d" });

            // Only the first positional token is used. For 'viewmovie -h MX-123 V:/default/Clip',
            // MX-123 becomes the value of h because it directly follows an option, and
            // V:/default/Clip is the positional token.
            if (defaultArgs.Length > 0)
            {
                assetName = defaultArgs[0];
            }
        }
        // --catch command line exceptions
        catch (Exception e)
        {
			// After a parsing exception the usage text is printed, but execution continues with
			// whatever values were assigned before the throw, so host can still be the empty
			// string.
			Usage();
        }

        // --get the app name
        String plugInName = System.Environment.GetCommandLineArgs()[0];

        // generate unique session ID for K2 system
        String sessionID = plugInName + "_" + Guid.NewGuid().ToString("N");

        // ----------------------------------
        // ----------------------------------


        // Main entry point for application
        try
        {
            // create the main m.Series proxy
            PluginProxy = new AppServerMgrProxy();
            PluginProxy.SetHost(host); // host name (MX-123 for example) or IP address; controls where connections are made
            PluginProxy.SetUserCredentials(username, password, domain, false);

            // Connect to AppSvc session information
            bool success = false;
            try
            {
                // An exception from Connect is treated the same as a false return, so both paths
                // lead to the error message below and exit code -1.
                success = PluginProxy.Connect();
            }
            catch (Exception e)
            {
                success = false;
            }

            // ----------------------------------
            // Connection failed
            // ----------------------------------
            if (!success) //  Couldn't connect to host at all; invalid host name? AppSvc isn't running on host?
            {
                PluginProxy = null;

                // Print host name in red to make typos more obvious
                SetConsoleTextAttribute(hConsole, 12);
                System.Console.Write("ERROR:");
                SetConsoleTextAttribute(hConsole, 7);
                System.Console.Write(" Could not connect to AppService on host ");
                SetConsoleTextAttribute(hConsole, 14);
                System.Console.Write(host);
                SetConsoleTextAttribute(hConsole, 7);
                System.Console.WriteLine(".");
                System.Console.WriteLine("Double-check the host name.");
                return -1;
            }

            // ----------------------------------
            // Success! Connected to specified machine
            // ----------------------------------
            System.Console.WriteLine("Successfully connected to AppService on {0}.", host);

            // Create an AppServer
            bool bCreated = false;
            // The session ID is the first element of GetCommandLineArgs (normally the program name
            // or path), then '_', then the 32 hex digits of a new GUID, which makes it unique per
            // run; the same name is passed to the media manager.
            IAppServer appServer = PluginProxy.CreateAppServer(sessionID, plugInName, ref bCreated);

            // Create a media manager
            IMediaMgr clipMgrAPI = appServer.CreateMediaMgr(plugInName);

            // Get asset name from user if it wasn't provided as a command line argument
            if (assetName.Length == 0)
            {
                System.Console.Write("Which asset do you want to view? [V:/default/Clip]: ");
                // ReadLine returns null at end of input, for instance when Arguments has already
                // drained a pipe; the next check maps that to the default, just as it does an
                // empty answer.
                assetName = System.Console.ReadLine();

                // If no assetName was specified, then use default
                if (assetName == null || assetName.Length == 0)
                {
                    assetName = "V:/default/Clip";
                }
            }

            // If no bin was specified, then use current bin
            if (-1 == assetName.IndexOf("/") && -1 == assetName.IndexOf("\\"))
            {
                String currentBinLocation = "";
                String currentBin = "";
                // A name containing neither '/' nor '\\' is treated as a bare clip name, so the
                // media manager's current bin supplies the location and bin parts of the path.
                clipMgrAPI.GetCurrentBin(ref currentBinLocation, ref currentBin);

                SetConsoleTextAttribute(hConsole, 15);
                Console.WriteLine("No bin specified for clip. Using current bin: \"{0}/{1}\"", currentBinLocation, currentBin);
                SetConsoleTextAttribute(hConsole, 7);

                // For example, 'Clip' with location 'V:' and bin 'default' becomes
                // 'V:/default/Clip'.
                assetName = currentBinLocation + "/" + currentBin + "/" + assetName;
            }

            // Add local indicator ("//local/")
            assetName = "edl/cmf//local/" + assetName;

            // make sure asset exists
            if (!clipMgrAPI.AssetExists(assetName))
            {
                Console.WriteLine();
                SetConsoleTextAttribute(hConsole, 12);
                System.Console.Write("ERROR:");
                SetConsoleTextAttribute(hConsole, 14);
                // Existence is checked on the fully prefixed name, so the message shows that form,
                // e.g. "edl/cmf//local/V:/default/Clip".
                System.Console.Write(" \"{0}\"", assetName);
                SetConsoleTextAttribute(hConsole, 7);
                System.Console.Write(" does not exist on host ");
                SetConsoleTextAttribute(hConsole, 14);
                System.Console.Write(host);
                SetConsoleTextAttribute(hConsole, 7);
                System.Console.WriteLine(".");
                System.Console.WriteLine("Double-check the clip name and host name.");

                SetConsoleTextAttribute(hConsole, 7);
                // Exit code -1 is shared with the connection failure above.
                return -1;
            }


            // Success! Asset exists, so process it

            // Get the summary property of the asset
            Object assetProps = clipMgrAPI.GetProperty(assetName, "summary");

            // convert object to description string  
            String assetInfo = (String)assetProps;
            // The cast throws InvalidCastException if the property is not a string; that is a
            // SystemException and is handled by the catch below.
            System.Console.WriteLine(assetInfo);

            // Clean up
            ((IDisposable)clipMgrAPI).Dispose();
            appServer.CloseConnection();
        }
        // --catch system exceptions
        catch (SystemException e)
        {
            // Only SystemException and its subclasses are caught here; after the asset name, host
            // and full exception are printed, Main still falls through to exit code 0.
            SetConsoleTextAttribute(hConsole, 12);
            System.Console.Write("ERROR:");
            SetConsoleTextAttribute(hConsole, 14);
            System.Console.Write(" Exception caught trying to view ");
            System.Console.WriteLine("clip \"{0}\" on host \"{1}\"", assetName, host);
            SetConsoleTextAttribute(hConsole, 7);
            System.Console.WriteLine();
            System.Console.WriteLine(e);
        }

        // 0 follows both a printed summary and a caught SystemException; only help (1) and the two
        // early failures (-1) return anything else.
        return 0;
    }

    // Ctrl-C handling
    public static void inputHandler(ConsoleCtrl.ConsoleEvent consoleEvent)
    {
        // Matches the ControlEventHandler signature so it can be subscribed to
        // ConsoleCtrl.ControlEvent; Ctrl-C ends the process with code -1, and every other console
        // event returns without action.
        if (consoleEvent == ConsoleCtrl.ConsoleEvent.CtrlC)
        {
            System.Console.WriteLine("\nCtrl-C: Exiting...");
            Environment.Exit(-1);
        }
    }

    // ==================================================
    // THIS CLASS CAN HANDLE ARGUMENTS OF VARIOUS FORMATS
    //  You do NOT need to change it to suit your
    //  needs.  Instead, call methods like Value() and
    //  Exists() to check for your specific arguments.
    public class Arguments
    {
        /// <summary>
        /// Parsed options keyed by name without the leading dash, double dash or slash;
        /// StringDictionary stores keys in lower case, so lookups ignore case, and a missing key
        /// reads as null.
        /// </summary>
        StringDictionary Parameters;
        /// <summary>
        /// Tokens that were neither an option nor the value of the option just before them, kept in
        /// their original order.
        /// </summary>
        ArrayList defaultArguments;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int stdHandle);

        /// <summary>
        /// Reads up to bufLength pending console input records without removing them; the
        /// constructor uses only the success flag, to tell a real console from redirected input.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean PeekConsoleInput(IntPtr consoleHandle, [Out] InputRecord[] buffer, UInt32 bufLength, out UInt32 numOfEvents);

        internal class Constants
        {
            /// <summary>
            /// Win32 standard device ids for GetStdHandle.
            /// </summary>
            internal const Int32 StdInput = -10;
            internal const Int32 StdOutput = -11;
            internal const Int32 StdError = -12;
            // for INVALID_HANDLE_VALUE:
            internal static readonly IntPtr InvalidHandle = new IntPtr(-1);
        }

        /// <summary>
        /// Managed mirrors of the Win32 console input record structures; they exist only to give
        /// PeekConsoleInput a buffer, and the buffer's contents are not read after the call.
        /// </summary>
        internal struct COORD
        {
            internal Int16 X;
            internal Int16 Y;
        }

        internal struct MouseEventRecord
        {
            internal COORD mousePosition;
            internal UInt32 buttonState;
            internal UInt32 controlKeyState;
            internal UInt32 eventFlags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct KeyEventRecord
        {
            internal Boolean keyDown;
            internal UInt16 repeatCount;
            internal UInt16 virtualKeyCode;
            internal UInt16 virtualScanCode;
            internal Char unicodeChar;
            internal UInt32 controlKeyState;
        }

        internal struct FocusEventRecord
        {
            internal Boolean setFocus;
        }

        internal struct WindowBufSize
        {
            internal COORD size;
        }

        internal struct MenuEventRecord
        {
            internal UInt32 cmdId;
        }

        internal struct InputRecord
        {
            internal EventTypes eventType;
            internal KeyEventRecord keyEvent;
            internal MouseEventRecord mouseEvent;
            internal WindowBufSize bufSize;
            internal MenuEventRecord menuEvent;
            internal FocusEventRecord focusEvent;
        }

        /// <summary>
        /// Win32 flags that tell which kind of event an input record holds.
        /// </summary>
        internal enum EventTypes : ushort
        {
            KeyEvent = 0x0001,
            MouseEvent = 0x0002,
            WindowBufSizeEvent = 0x0004,
            MenuEvent = 0x0008,
            FocusEvent = 0x0010
        }

        public Arguments(string[] Args)
        {
            Parameters = new StringDictionary();
            defaultArguments = new ArrayList();
            // Working copy of the arguments, so that piped tokens can be inserted in front of
            // them.
            ArrayList processedArgs = new ArrayList(Args);

            // ---------------------------------
            // Check for STDIN (from a pipe)
            // ---------------------------------
            IntPtr handleToConsole = GetStdHandle(Constants.StdInput);
            // One zeroed record is enough, because only whether the peek succeeds matters.
            InputRecord[] inRec = new InputRecord[1];
            UInt32 recs = 0;
            inRec[0].mouseEvent.mousePosition.X = 0;
            inRec[0].mouseEvent.mousePosition.Y = 0;
            inRec[0].mouseEvent.buttonState = 0;
            inRec[0].mouseEvent.controlKeyState = 0;
            inRec[0].mouseEvent.eventFlags = 0;
            inRec[0].bufSize.size.X = 0;
            inRec[0].bufSize.size.Y = 0;
            inRec[0].menuEvent.cmdId = 0;
            inRec[0].focusEvent.setFocus = false;
            inRec[0].eventType = 0;
            inRec[0].keyEvent.controlKeyState = 0;

            // PeekConsoleInput fails when the input handle is a file or pipe rather than a
            // console, and that failure is the test for piped input below.
            Boolean success = PeekConsoleInput(handleToConsole, inRec, (uint)inRec.Length, out recs);

            if (!success) // standard input is redirected
            {
                int STDIN_offset = 0; // input at front
                // Reads standard input to the end, so the constructor blocks until the writer
                // closes the pipe.
                for (string line = Console.In.ReadLine(); line != null; line = Console.In.ReadLine())
                {
                    string[] res;
                    // Each line is split on spaces and commas, and empty pieces are skipped. Each
                    // token goes in at an advancing offset, so piped text keeps its order ahead of
                    // the real arguments; e.g. piped 'Clip, -h MX-123' with arguments '-u bob'
                    // gives Clip -h MX-123 -u bob.
                    res = line.Split(new char[] { ' ', ',' });
                    foreach (string re in res)
                    {
                        if (re.Trim() != "")
                        {
                            processedArgs.Insert(STDIN_offset, re); // input at front, in order immediately after program
                            STDIN_offset++;
                        }
                    }
                }
            }

            // Move back into Args array
            Args = (String[])processedArgs.ToArray(typeof(String));
            processedArgs.Clear();

            // ---------------------------------

            //Valid parameters forms:
            //{-,/,--}param{ ,=,:}((",')value(",'))
            //Examples: 
            //-param1 value1 --param2 /param3:"Test-:-work" 
            //  /param4=happy -param5 '--=nice=--'
            Regex Spliter = new Regex(@"^-{1,2}|^/|=",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Remover strips one optional quote from each end, so "abc" becomes abc. Spliter
            // splits on a leading '-', '--' or '/' and on '=': '-host' gives ['', 'host'],
            // '/param4=happy' gives ['', 'param4', 'happy'], and 'V:/default/Clip' stays one piece
            // because its slash is not at the start.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Holds an option name whose value may be the next token, and is cleared once a value
            // is stored.
            String LastParameter = null;
            string[] Parts;

            // ---------------------------------
            // Arg parsing method
            // ---------------------------------    
            foreach (String Txt in Args)
            {
                // Look for new parameters (-,/ or --) and a possible enclosed value (=,:)
                Parts = Spliter.Split(Txt, 3);

                // Parts.Length picks the case: 1 is a plain token, 2 an option name alone, 3 an
                // option with an '=' value. An option already in Parameters is never overwritten,
                // so the first occurrence wins, and piped tokens, being in front, win over the
                // command line.
                switch (Parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        // A plain token after a pending option becomes that option's value, so '-h
                        // MX-123' stores h=MX-123; with no option pending, the token is
                        // positional.
                        if (LastParameter != null)
                        {
                            if (!Parameters.ContainsKey(LastParameter))
                            {
                                Parts[0] = Remover.Replace(Parts[0], "$1");
                                Parameters.Add(LastParameter, Parts[0]);
                            }
                            LastParameter = null;
                        }
                        // no parameter waiting for a value: it is a default argument
                        else
                        {
                            defaultArguments.Add(Txt);
                        }
                        break;

                    // Found just a parameter (space separator)
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (LastParameter != null)
                        {
                            // A pending option followed by another option got no value, so it is
                            // stored as the string 'true'; e.g. '-h -u bob' gives h=true and
                            // u=bob.
                            if (!Parameters.ContainsKey(LastParameter))
                                Parameters.Add(LastParameter, "true");
                        }
                        LastParameter = Parts[1];
                        break;

                    // Found just a parameter (:,= separator with value)
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (LastParameter != null)
                        {
                            if (!Parameters.ContainsKey(LastParameter))
                                Parameters.Add(LastParameter, "true");
                        }

                        LastParameter = Parts[1];

                        // Remove possible enclosing characters (",')
                        if (!Parameters.ContainsKey(LastParameter))
                        {
                            // Unlike case 1, the option and its value arrive in one token, so
                            // nothing is left pending afterwards.
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(LastParameter, Parts[2]);
                        }

                        LastParameter = null;
                        break;
                }
            }
            // in case a parameter is still waiting
            if (LastParameter != null)
            {
                // A trailing option with nothing after it, such as a final '-verbose', is also
                // stored as 'true'.
                if (!Parameters.ContainsKey(LastParameter))
                    Parameters.Add(LastParameter, "true");
            }
        }

        public string this[string Param]
        {
            get
            {
                return (Parameters[Param]);
            }
        }

        /// <summary>
        /// Returns true if any of the given names was parsed in any form; stored values such as
        /// 'true' or an empty quoted string both count, because only null means absent.
        /// </summary>
        public bool Exists(params String[] Params)
        {
            foreach (String pPars in Params)
            {
                if (Parameters[pPars] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the value of the first listed name that was parsed, so earlier names take
        /// precedence: Value("localhost", "host", "h") prefers -host over -h. The default is
        /// returned only when none of the names is present.
        /// </summary>
        public String Value(String defaultValue, params String[] Params)
        {
            foreach (String pPars in Params)
            {
                if (Parameters[pPars] != null)
                {
                    return Parameters[pPars];
                }
            }

            return defaultValue;
        }

        public String[] DefaultArguments
        {
            get
            {
                // Builds a new array on each call, so changing the result does not alter the
                // stored list.
                return (String[])defaultArguments.ToArray(typeof(String));
            }
        }
    }

    // ==================================================    
    public class ConsoleCtrl : IDisposable
    {
        /// <summary>
        /// Signature of the callback registered with SetConsoleCtrlHandler; the ConsoleEvent values
        /// are the control codes the system passes to it.
        /// </summary>
        public delegate void ControlEventHandler(ConsoleEvent consoleEvent);

        [DllImport("kernel32.dll")]
        private static extern Boolean SetConsoleCtrlHandler(ControlEventHandler e,
            Boolean add);

        public enum ConsoleEvent
        {
            CtrlC = 0,
            CtrlBreak = 1,
            CtrlClose = 2,
            CtrlLogoff = 5,
            CtrlShutdown = 6
        }

        public event ControlEventHandler ControlEvent;
        /// <summary>
        /// Keeps the delegate handed to native code reachable, so it is not garbage-collected while
        /// it is still registered.
        /// </summary>
        private ControlEventHandler eventHandler;

        public ConsoleCtrl()
        {
            eventHandler = new ControlEventHandler(Handler);
            // Registration happens on construction and is undone by Dispose or by the finalizer.
            SetConsoleCtrlHandler(eventHandler, true);
        }

        ~ConsoleCtrl()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(Boolean disposing)
        {
            // The null check makes repeated calls do nothing after the handler has been
            // unregistered once.
            if (eventHandler != null)
            {
                SetConsoleCtrlHandler(eventHandler, false);
                eventHandler = null;
            }
        }

        private void Handler(ConsoleEvent consoleEvent)
        {
            // With no subscribers, the event is dropped.
            if (ControlEvent != null)
                ControlEvent(consoleEvent);
        }
    }
}
