/*
 * Wraps one named server's remote services and SQL database behind status queries and start/stop
 * calls. Initialize must run first: it records the server name, checks the login through a
 * remoting gateway, then opens the shared SqlConnection that the database checks and RequestStop
 * reuse. Status methods report through an out int holding one of the State constants and return an
 * error text, where String.Empty means success. IsRunning(true) refreshes a cached flag that
 * CheckDBState and CheckRepState read through IsRunning(false), so it must be called before them
 * in each polling round to give them a current answer.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security;
using System.Runtime.Remoting.Messaging;

using Microsoft.Win32;
using System.ServiceProcess;

using IxmeZo.Mseries.MetadataSrv;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;

namespace IxmeZo.Utility.FSMDisplay
{
    /// <summary>
    /// Holds one server name, one database connection and one cached running flag, so each instance
    /// serves a single server.
    /// </summary>
    public class ServerInterface : IDisposable
    {
        private const string LogonUser = "profile";
        private const string LogonPwd = "<db-password>";
        private const string ReplAbortLabel = "ReplicationAbortFlag";

        /// <summary>
        /// Status codes handed back through the out parameters of the Check methods; StateUnknown
        /// is the starting value that each check overwrites only when it gets a definite answer.
        /// </summary>
        private const int StateOnline = 1;
        private const int StateBackup = 2;
        private const int StateReplicating = 3;
        private const int StateOffline = 4;
        private const int StateStarting = 5;
        private const int StateStopping = 6;
        private const int StateUnknown = 7;

        private string fsmName;
        private UserCredentials userCredentials;
        private EventLog log;
        /// <summary>
        /// Cached result of the last IsRunning(true) call; it stays false until that call succeeds
        /// at least once.
        /// </summary>
        private bool isFmRunning;
        /// <summary>
        /// Created once and reused across calls; OpenDbConnection opens it, and the Check methods
        /// reopen it when it is not open.
        /// </summary>
        private SqlConnection db = new SqlConnection();
        private bool isInitialized;

        public bool IsInitialized
        {
            get { return isInitialized; }
        }

        public ServerInterface()
        {
            log = new EventLog();
            log.Source = "IxmeZo Server Control Panel";
        }
        ~ServerInterface()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            db.Dispose();
        }

        /// <summary>
        /// Returns String.Empty on success, otherwise a message. A failed login returns the
        /// SecurityException text without touching the database, while a passed login that then
        /// fails to open the database still leaves IsInitialized true but returns the database
        /// error.
        /// </summary>
        public string Initialize(string fsmName, UserCredentials credentials)
        {
            this.fsmName = fsmName;

            // Stores the credentials in the call context under "UserCredentials" before the remote
            // login check below.
            CallContext.SetData("UserCredentials", credentials);
            try
            {
                Type t = typeof(IGateway);
                string address = String.Format("http://{0}:{1}/Gateway", fsmName, MainForm.sanConfigPort);
                // Activator.GetObject only builds a remoting proxy, so an unreachable server shows
                // up as an exception from CheckLogin rather than here.
                IGateway sanconfig = Activator.GetObject(t, address) as IGateway;
                bool result = sanconfig.CheckLogin();
                if (!result)
                {
                    log.WriteEntry("User/Pwd is not valid or is not authorized for this application.");
                    throw new SecurityException("Invalid User/Password");
                }
                // Only a connect that passed the login check counts; a failed one is tried again.
                this.isInitialized = true;
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return OpenDbConnection();
        }
        public string OpenDbConnection()
        {
            // Rebuilt on every call from the current fsmName, so it always targets the "media"
            // database on the server passed to Initialize.
            db.ConnectionString = "server=" + fsmName + ";uid=" + LogonUser + ";pwd=" + LogonPwd + ";database=media";
            try
            {
                db.Open();
            }
            catch (SqlException e)
            {
                return e.Message;
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return String.Empty;
        }

        /// <summary>
        /// Errors while closing are swallowed, so the Check methods can call this from their catch
        /// blocks without raising a second exception.
        /// </summary>
        public void CloseDbConnection()
        {
            try
            {
                db.Close();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Asks the metadata service on the fixed TCP port: failover running plus primary gives
        /// StateOnline, running but not primary gives StateBackup, and not running gives
        /// StateOffline. Any exception leaves StateUnknown and returns the connection message.
        /// </summary>
        public string CheckFailOverMonitorState(out int state)
        {
            string error = String.Empty;
            state = StateUnknown;
            try
            {
                Type t = typeof(IMetadataSrvAdmin);
                string address = String.Format("tcp://{0}:50000/IMetadataSrvAdmin", fsmName);
                IMetadataSrvAdmin metadataAdmin = Activator.GetObject(t, address) as IMetadataSrvAdmin;

                if (metadataAdmin.IsFailoverRunning)
                {
                    if (metadataAdmin.IsPrimary)
                        state = StateOnline;
                    else
                        state = StateBackup;
                }
                else
                    state = StateOffline;
            }
            catch (Exception)
            {
                error = "Unable to connect to the Metadata service.";
            }
            return error;
        }
        /// <summary>
        /// Two steps: the FSClient endpoint decides whether the file system is offline. If it is
        /// not, including when that first call threw, the FileSystemServer endpoint chooses between
        /// online and backup.
        /// </summary>
        public string CheckFSSState(out int state)
        {
            state = StateUnknown;
            string error = String.Empty;

            try
            {
                Type t = typeof(IDeviceState);
                string address = String.Format("http://{0}:{1}/FSClient", fsmName, MainForm.sanConfigPort);
                IDeviceState svr = Activator.GetObject(t, address) as IDeviceState;
                if (!svr.IsOnline())
                {
                    state = StateOffline;
                }
             }
             catch (Exception)
             {
                error = "Unable to connect to the K2Config service.";
             }
            // Example: the first call throws, so state is still StateUnknown and the error is set.
            // The second call then reports primary, so the method returns StateOnline together
            // with the earlier error text.
            if (state != StateOffline)
            {
                try
                {
                    Type t = typeof(IFileSystemServer);
                    string address = String.Format("http://{0}:{1}/FileSystemServer", fsmName, MainForm.sanConfigPort);
                    IFileSystemServer svr = Activator.GetObject(t, address) as IFileSystemServer;
                    if (svr.IsPrimary())
                    {
                        state = StateOnline;
                    }
                    else
                    {
                        state = StateBackup;
                    }
                }
                catch (Exception)
                {
                    error = "Unable to connect to the K2Config service.";
                }
            }
            return error;
        }
        /// <summary>
        /// With the metadata service cached as running, asks the database whether this server is
        /// primary. Otherwise it falls back to a local registry flag.
        /// </summary>
        public string CheckDBState(out int state)
        {
            state = StateUnknown;
            string error = String.Empty;

            if (IsRunning(false))
            {
                if (db.State != ConnectionState.Open)
                {
                    // The result of the open is ignored; if it fails, ExecuteNonQuery below throws
                    // and the general catch turns that into the returned error.
                    OpenDbConnection();
                }

                SqlCommand cmd = new SqlCommand("IsPrimaryServer", db);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@result", SqlDbType.TinyInt);
                cmd.Parameters["@result"].Direction = ParameterDirection.Output;

                try
                {
                    cmd.ExecuteNonQuery();
                    // A TinyInt output comes back as a byte; a null result would fail this cast
                    // and land in the general catch.
                    byte result = (byte)cmd.Parameters["@result"].Value;

                    if (result == 0)
                    {
                        state = StateBackup;
                    }
                    else //must be 1 means yes
                    {
                        state = StateOnline;
                    }
                }
                catch (SqlException e)
                {
                    error = "DB error while checking the database: " + e.Message;
                    // Closing after a failure makes the next check see a non-open connection and
                    // open it again.
                    CloseDbConnection();
                }
                catch (Exception e)
                {
                    error = "error while checking the database: " + e.Message;
                    CloseDbConnection();
                }
            }
            else
            {
                // Reads HKEY_LOCAL_MACHINE on the machine running this code, not on fsmName. Only
                // the exact string "3" yields StateBackup; a missing key, a missing value or any
                // other value leaves StateUnknown.
                RegistryKey regKeys = Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\MAN");
                if (regKeys != null)
                {
                    string value = regKeys.GetValue(ReplAbortLabel) as string;
                    if (value != null)
                    {
                        if ("3" == value)
                        {
                            state = StateBackup;
                        }
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Returns StateUnknown without touching the database when the cached running flag is
        /// false.
        /// </summary>
        public string CheckRepState(out int state)
        {
            state = StateUnknown;

            string error = String.Empty;
            if (IsRunning(false))
            {
                if (db.State != ConnectionState.Open)
                {
                    OpenDbConnection();
                }

                SqlCommand cmd = new SqlCommand("GetReplicationStatus", db);
                cmd.CommandType = CommandType.StoredProcedure;
                // The output is at most four characters, which matches the longest expected codes
                // "STRT" and "STOP".
                cmd.Parameters.Add("@result", SqlDbType.VarChar, 4);
                cmd.Parameters["@result"].Direction = ParameterDirection.Output;
                try
                {
                    cmd.ExecuteNonQuery();
                    string result = (string)cmd.Parameters["@result"].Value;
                    // Trimmed so padded values still match. Any code other than OFF, ON, STRT or
                    // STOP leaves StateUnknown with no error text.
                    result = result.Trim();

                    if (string.Compare(result, "OFF") == 0)
                    {
                        state = StateOffline;
                    }
                    else if (string.Compare(result, "ON") == 0)
                    {
                        state = StateReplicating;
                    }
                    else if (string.Compare(result, "STRT") == 0)
                    {
                        state = StateStarting;
                    }
                    else if (string.Compare(result, "STOP") == 0)
                    {
                        state = StateStopping;
                    }
                }
                catch (SqlException e)
                {
                    error = "DB error while checking replication: " + e.Message;
                    CloseDbConnection();
                }
                catch (Exception e)
                {
                    error = "error while checking replication: " + e.Message;
                    CloseDbConnection();
                }
            }
            return error;
        }

        /// <summary>
        /// With performCheck false, this only returns the cached flag. With true, it resets the
        /// flag and sets it only if the metadata service answers IsOnline, so any connection
        /// failure caches false.
        /// </summary>
        public bool IsRunning(bool performCheck)
        {
            if (!performCheck)
                return isFmRunning;

            isFmRunning = false;
            try
            {
                Type t = typeof(IMetadataSrvAdmin);
                string address = String.Format("tcp://{0}:50000/IMetadataSrvAdmin", fsmName);
                IMetadataSrvAdmin metadataAdmin = Activator.GetObject(t, address) as IMetadataSrvAdmin;

                if (metadataAdmin.IsOnline == true)
                {
                    isFmRunning = true;
                }
            }
            catch (Exception)
            {
                isFmRunning = false;
            }
            return isFmRunning;
        }

        /// <summary>
        /// Takes the file system offline first and sends the shutdown request to the database only
        /// when that succeeds. Every failure is silent, and the caller gets no result.
        /// </summary>
        public void RequestStop()
        {
            try
            {
                Type t = typeof(IDeviceState);
                string address = String.Format("http://{0}:{1}/FSClient", fsmName, MainForm.sanConfigPort);
                IDeviceState svr = Activator.GetObject(t, address) as IDeviceState;
                if (!svr.TakeOffline())
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            SqlCommand cmd = new SqlCommand("RequestShutdown", db);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@request", SqlDbType.TinyInt);
            cmd.Parameters["@request"].Value = 1;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only takes the file system offline and leaves the metadata service alone. Connection
        /// failures are logged to the local event log, while a refused TakeOffline is only reported
        /// back to the caller.
        /// </summary>
        public string Stop()
        {
            try
            {
                Type t = typeof(IDeviceState);
                string address = String.Format("http://{0}:{1}/FSClient", fsmName, MainForm.sanConfigPort);
                IDeviceState svr = Activator.GetObject(t, address) as IDeviceState;
                if (!svr.TakeOffline())
                {
                    return "Unable to stop file system services. Please check the event log on " + fsmName + " or more information.";
                }
            }
            catch (Exception e)
            {
                log.WriteEntry("Connection error to " + fsmName + ": " + e.Message, EventLogEntryType.Error);
                return "Unable to stop file system services: check the event log for more information.";
            }
            return String.Empty;
        }

        /// <summary>
        /// Brings the file system online first, then starts the remote MetadataService. If
        /// BringOnline fails, the service is never touched.
        /// </summary>
        public string Start()
        {
            try
            {
                Type t = typeof(IDeviceState);
                string address = String.Format("http://{0}:{1}/FSClient", fsmName, MainForm.sanConfigPort);
                IDeviceState svr = Activator.GetObject(t, address) as IDeviceState;
                if (!svr.BringOnline())
                {
                    return "Unable to start file system services. Please check the event log on " + fsmName + " or more information.";
                }
            }
            catch (Exception e)
            {
                log.WriteEntry("Connection error to " + fsmName + ": " + e.Message, EventLogEntryType.Error);
                return "Unable to start file system services: check the event log for more information.";
            }

            ServiceController svcWickets;
            try
            {
                svcWickets = new ServiceController("MetadataService", fsmName);
                // Start is requested only from the Stopped status; a service that is running,
                // pending or paused is left as it is, and the call does not wait for the service
                // to finish starting.
                if (svcWickets.Status == ServiceControllerStatus.Stopped)
                {
                    svcWickets.Start();
                }
            }
            catch (Exception e)
            {
                log.WriteEntry("Connection error to " + fsmName + ": " + e.Message, EventLogEntryType.Error);
                return "The server could not be started. Please check the event log for more information.";
            }

            return String.Empty;
        }
    }
}
