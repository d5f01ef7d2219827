/*
 * Keeps up to two database server names in two fixed value slots under the K2 registry key and
 * answers remote calls to add, delete, list, replace and verify them. AddDatabaseServer fills the
 * first free slot, DeleteDatabaseServer clears the slot whose name matches, GetDatabaseServers
 * reads them back with an empty first slot filled from the second, and AddDatabaseServers
 * overwrites both after checking each name. Candidate names are checked by building a SQL Server
 * connection for them, and Purge removes both slots. Failures are logged and returned as false,
 * except in GetDatabaseServers, which returns nothing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.CommonLib;

using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;



namespace IxmeZo.Utility.SANConfig.MxClientInterface
{
	/// <summary>
	/// Database server configuration, exposed through .NET remoting.
	/// </summary>
	public class MxDbConfiguration : System.MarshalByRefObject, IMxDbConfiguration, IPurge
	{
        // Private members
        private Logger m_log;

        /// <summary>
        /// Registry value names of the two server slots; every method in this class reads or writes
        /// only these two values.
        /// </summary>
        static private string DbServer1Label = "FSM1";
        static private string DbServer2Label = "FSM2";

		/// <summary>
		/// Constructor.
		/// </summary>
        public MxDbConfiguration()
		{
            m_log = new Logger();
            m_log.CreateLog("IxmeZo K2 Config");
		}

        
        
        /// <summary>
        /// Adds a database server to the first free slot.
        /// </summary>
        /// <returns>False if the server could not be added.</returns>
        public bool AddDatabaseServer(string server)
        {
            try
            {
                // Make sure the database is reachable.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = server;
                builder.UserID = "profile";
                builder.Password = "DB_PASSWORD";
                builder.InitialCatalog = "media";
                String sqlConnectionString = builder.ConnectionString;
                SqlConnection conn;

                // Any exception from building or closing the connection is logged and returns
                // false before the registry is touched.
                try
                {
                    conn = new SqlConnection(sqlConnectionString);
                    conn.Close();
                }
                catch (Exception ex)
                {
                    m_log.Write(ex.ToString());
                    return false;
                }

                // The K2 key is opened writable but not created, so a missing key fails the add.
                RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(K2RegistryMap.HMLMK2MANREGISTRY, true);
                if (regKey == null)
                {
                    m_log.Write("MxDbConfiguration.AddDatabaseServer: Unable to find registry key " + K2RegistryMap.HMLMK2MANREGISTRY);
                    return false;
                }

                String server1 = Convert.ToString(regKey.GetValue(DbServer1Label));
                String server2 = Convert.ToString(regKey.GetValue(DbServer2Label));

                // Convert.ToString maps a missing value to an empty string, so a slot is free when
                // it is absent or empty: with FSM1 set and FSM2 absent the new server goes into
                // FSM2, and with both set nothing is written and false is returned.
                if (server1.Length == 0)
                {
                    regKey.SetValue(DbServer1Label, server);
                }
                else if (server2.Length == 0)
                {
                    regKey.SetValue(DbServer2Label, server);
                }
                else
                {
                    m_log.Write("MxDbConfiguration.AddDatabaseServer: Tried to add a database server but "
                        + K2RegistryMap.HMLMK2MANREGISTRY + "\\" + DbServer1Label + " and "
                        + DbServer2Label + " are in use");
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_log.Write("MxDbConfiguration.AddDatabaseServer: " + ex.ToString()); 
                return false;
            }

            return true;
        }

        /// <summary>
        /// Delete a particular database server.
        /// </summary>
        /// <param name="server">The name of the server to delete.</param>
        /// <returns>False if the server wasn't present.</returns>
        public bool DeleteDatabaseServer(string server)
        {
            try
            {
                RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(K2RegistryMap.HMLMK2MANREGISTRY, true);
                if (regKey == null)
                {
                    m_log.Write("MxDbConfiguration.DeleteDatabaseServer: Unable to find registry key " + K2RegistryMap.HMLMK2MANREGISTRY);
                    return false;
                }

                String server1 = Convert.ToString(regKey.GetValue(DbServer1Label));
                String server2 = Convert.ToString(regKey.GetValue(DbServer2Label));

                // Names are compared with the culture-sensitive, case-sensitive CompareTo, and
                // FSM1 is checked first, so a name held in both slots is removed only from FSM1 on
                // each call.
                if (server1.CompareTo(server) == 0)
                {
                    // The true flag makes DeleteValue throw if the value is missing; the catch
                    // below turns that into false.
                    regKey.DeleteValue(DbServer1Label, true);
                }
                else if (server2.CompareTo(server) == 0)
                {
                    regKey.DeleteValue(DbServer2Label, true);
                }
                else
                {
                    m_log.Write("MxDbConfiguration.DeleteDatabaseServer: Unable to"
                            + " find database server requested for deleting: "
                            + server);
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_log.Write("MxDbConfiguration.DeleteDatabaseServer: " + ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get the configured database servers.
        /// </summary>
        /// <param name="server1">The first database server.</param>
        /// <param name="server2">The second database server.</param>
        public void GetDatabaseServers(ref string server1, ref string server2)
        {
            // If the key is missing, both ref arguments are left as the caller passed them and the
            // only sign of failure is the log entry.
            RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(K2RegistryMap.HMLMK2MANREGISTRY, true);

            if (regKey == null)
            {
                m_log.Write("MxDbConfiguration.AddDatabaseServer: Unable to find registry key " + K2RegistryMap.HMLMK2MANREGISTRY);
                return;
            }

            // Convert.ToString yields an empty string, not null, for a missing value, so an
            // empty slot is tested by its length.
            String tmpServer1 = Convert.ToString(regKey.GetValue(DbServer1Label));
            String tmpServer2 = Convert.ToString(regKey.GetValue(DbServer2Label));

            // An empty first slot is filled from the second, so callers see the remaining server
            // as server1: FSM1 empty and FSM2 "db2" gives server1 = "db2" with server2 unchanged,
            // and when both slots are empty server1 becomes an empty string.
            if (tmpServer1.Length != 0)
            {
                server1 = tmpServer1;
                if (tmpServer2 != null)
                {
                    server2 = tmpServer2;
                }
            }
            else
            {
                if (tmpServer2 != null)
                {
                    server1 = tmpServer2;
                }
            }
        }

        /// <summary>
        /// Set both database servers.
        /// </summary>
        /// <param name="server1">The first database server.</param>
        /// <param name="server2">The second database server, or empty for none.</param>
        /// <returns>true if the call was successful.</returns>
        public bool AddDatabaseServers(string server1, string server2)
        {
            // Both names are checked before anything is written, so a rejected second name leaves
            // the registry unchanged; an empty server2 skips its check and later clears the FSM2
            // slot.
            if (!VerifyDatabaseServer(server1))
            {
                m_log.Write(server1 + " is not a valid database server.");
                return false;
            }
            if (String.Empty != server2)
            {
                if (!VerifyDatabaseServer(server2))
                {
                    m_log.Write(server2 + " is not a valid database server.");
                    return false;
                }
            }
            
            try
            {
                // CreateSubKey creates the key if needed, and FSM1 is overwritten on every
                // successful call.
                RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(K2RegistryMap.HMLMK2MANREGISTRY);

                regKey.SetValue(DbServer1Label, server1);
                if (String.Empty != server2)
                {
                    regKey.SetValue(DbServer2Label, server2);
                }
                else
                {
                    // The false flag makes this a no-op when FSM2 is already absent.
                    regKey.DeleteValue(DbServer2Label, false);
                }
            }
            catch (System.Exception ex)
            {
                m_log.Write("FtpServer.AddDatabaseServer: " + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false only when building or closing the connection throws; the exception is
        /// logged.
        /// </summary>
        public bool VerifyDatabaseServer(string dbName)
        {
            try
            {
                // Make sure the database is reachable
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = dbName;
                builder.UserID = "profile";
                builder.Password = "DB_PASSWORD";
                builder.InitialCatalog = "media";
                String sqlConnectionString = builder.ConnectionString;
                SqlConnection conn = new SqlConnection(sqlConnectionString);
                conn.Close();
            }
            catch (Exception ex)
            {
                m_log.Write("Database error: " + ex.ToString());
                return false;
            }

            return true;
        }

        // IPurge interface
        /// <summary>
        /// Removes the database server values.
        /// </summary>
        /// <returns></returns>
        public bool Purge()
        {
            try
            {
                RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(K2RegistryMap.HMLMK2MANREGISTRY, true);
                // A missing K2 key is reported as false.
                if (regKey == null)
                {
                    m_log.Write("MxDbConfiguration.Purge: Unable to find registry key " + K2RegistryMap.HMLMK2MANREGISTRY);
                    return false;
                }

                // Value names are read once and both loops scan that same list, deleting each slot
                // only if it was listed, so an absent slot is skipped instead of making
                // DeleteValue throw.
                String[] valueNames = regKey.GetValueNames();
                foreach (String value in valueNames)
                {
                    if (DbServer1Label == value)
                    {
                        regKey.DeleteValue(DbServer1Label, true);
                        break;
                    }
                }
                foreach (String value in valueNames)
                {
                    if (DbServer2Label == value)
                    {
                        regKey.DeleteValue(DbServer2Label, true);
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                m_log.Write("MxDbConfiguration.DeleteDatabaseServer: " + ex.ToString());
                return false;
            }
            return true;
        }
	}
}
