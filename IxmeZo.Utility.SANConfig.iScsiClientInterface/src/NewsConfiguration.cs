/*
 * Reads and writes editor client settings in the local-machine registry: the primary database
 * server name, a pair of database servers under a separate key, and an integer pseudo mode flag.
 * Each method catches any exception, logs it through the logger made in the constructor, and
 * reports success as a bool; the getters return their values through ref parameters. The DSM and
 * mode methods each work against two candidate keys, opening one first and falling back to the
 * other. The DSM pair prefers the current key, while the mode pair prefers the old key. No call
 * order is needed between the methods.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.iScsiClientInterface
{
	public class NewsConfiguration : MarshalByRefObject, INewsClientConfiguration
	{
		/// <summary>
		/// Logger opened by the constructor under the same log name the iSCSI class uses; every
		/// catch block writes the exception text here.
		/// </summary>
		private Logger m_log;
		/// <summary>
		/// These value names are used both under the DSM keys and under the MAN key; the DSM
		/// methods touch only FSM1.
		/// </summary>
		private static string DbServer1Label = "FSM1";
		private static string DbServer2Label = "FSM2";
		// Registry Key
		public const string m_DSMKey = "Software\\IxmeZo\\Aurora Edit\\Common\\Database";
        /// Key for the SetPseudoMode
        public const string m_pseudoKey = "Software\\IxmeZo\\Aurora Edit\\SmartBinsService";
        // Registry Key (Unsupported)
		public const string m_DSMKeyOld = "Software\\IxmeZo\\Aurora Edit\\Common\\Settings\\Database";
        /// Key for the SetPseudoMode (Unsupported)
        public const string m_pseudoKeyOld = "Software\\IxmeZo\\Aurora Edit\\SmartBinsService\\Settings";
		private static string AuroraEditExeName = "AuroraEdit";

		public NewsConfiguration()
		{
			m_log = new Logger();
			m_log.CreateLog("IxmeZo K2 Config");
		}


		#region INewsClientConfiguration Methods
		/*****************************************
		 * Set DSM name in registry
		 * 
		*******************************************/
		public bool SetDSM(string dsmName)
		{
			try 
			{
				// The current key is opened for writing and takes precedence, and the old key is
				// tried only when the current one is absent. If neither exists, nothing is
				// written, yet the method carries on and returns true.
				RegistryKey dsmKey = Registry.LocalMachine.OpenSubKey(m_DSMKey, true);
				if (dsmKey != null)
				{
					dsmKey.SetValue(DbServer1Label, dsmName);
				}
				else
				{
					RegistryKey dsmKeyOld = Registry.LocalMachine.OpenSubKey(m_DSMKeyOld, true);
					if (dsmKeyOld != null)
					{
						dsmKeyOld.SetValue(DbServer1Label, dsmName);
					}
				}
				// Every running process with this name is ended, each with its own log entry. If
				// one kill throws, control jumps to the catch and returns false, leaving any later
				// processes running.
				Process [] arProcesses = Process.GetProcessesByName(AuroraEditExeName);
				foreach (Process p in arProcesses)
				{
					p.Kill();
					m_log.Write("Killed AuroraEdit application", Logger.EventSeverity.Information);
				}
			}
			catch (Exception e)
			{
				m_log.Write("SetDSM failed: " + e.ToString());
				return false;
			}
	
			return true;
		}

		// Add db servers to client registry
		public bool SetDatabaseServers(string fsm1, string fsm2)
		{
			try 
			{
				// CreateSubKey creates or opens the key under a separate "IxmeZo Group\MAN"
				// path, not under the editor's keys.
				RegistryKey manKey = 
					Registry.LocalMachine.CreateSubKey(
					"Software\\IxmeZo Group\\MAN");
				// FSM1 is always written. FSM2 is written when the second name is non-empty and
				// otherwise deleted, where false means a missing value raises no error. Example:
				// ("a", "") leaves only FSM1 = "a".
				manKey.SetValue(DbServer1Label, fsm1);
				if (string.Empty != fsm2)
				{
					manKey.SetValue(DbServer2Label, fsm2);
				}
				else
				{
					manKey.DeleteValue(DbServer2Label, false);

				}

			}
			catch (Exception e)
			{
				m_log.Write("SetDatabaseServers " + e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Set pseudo mode
		/// </summary>
		/// <param name="pseudoMode">1 for enable, 0 for disable</param>
		/// <returns></returns>
        public bool SetMode(int pseudoMode)
        {
            try
            {
                // The old key is preferred here and the current key is the fallback, the reverse
                // of the DSM methods.
                RegistryKey pseudoKey =
                    Registry.LocalMachine.OpenSubKey(
                    m_pseudoKeyOld, true);
                if (pseudoKey != null)
                {
                    pseudoKey.SetValue("PseudoModeEnabled", pseudoMode);
                }
                else
                {
                    RegistryKey pseudoKeyNew =
                        Registry.LocalMachine.OpenSubKey(
                        m_pseudoKey, true);
                    if (pseudoKeyNew != null)
                    {
                        pseudoKeyNew.SetValue("PseudoModeEnabled", pseudoMode);
                    }
                }
            }
            catch (Exception e)
            {
                m_log.Write("SetPseudoMode " + e.ToString());
                return false;
            }

            return true;
        }

		public bool GetDSM(ref string dsmName)
		{
			try 
			{
				// Both keys are opened up front, and the old one is read only when the current key
				// is missing. True is returned when either key exists, even without an FSM1 value;
				// in that case dsmName keeps whatever the caller passed in.
				RegistryKey dsmKey = 
					Registry.LocalMachine.OpenSubKey(
					m_DSMKey, 
					true);
                RegistryKey dsmKeyOld = 
                    Registry.LocalMachine.OpenSubKey(
                    m_DSMKeyOld, 
                    true);
                if (dsmKey != null)
                {
                    if (dsmKey.GetValue(DbServer1Label) != null)
                    {
                        dsmName = System.Convert.ToString(dsmKey.GetValue(DbServer1Label));
                    }
                }
                else if (dsmKeyOld != null)
                {
                    if (dsmKeyOld.GetValue(DbServer1Label) != null)
                    {
                        dsmName = System.Convert.ToString(dsmKeyOld.GetValue(DbServer1Label));
                    }
                }
                if ((dsmKey == null) && (dsmKeyOld == null))
				{
					m_log.Write("GetDSM() failed. Unable to find reg key");
					return false;
				}
			}
			catch (Exception e)
			{
				m_log.Write("GetDSM " + e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Get pseudo mode
		/// </summary>
		/// <param name="pseudoMode">1 for enabled, 0 for disabled</param>
		/// <returns></returns>
		public bool GetMode(ref int pseudoMode)
		{
			try 
			{
				// The fallback order matches SetMode: the old key wins when present.
				// Convert.ToInt32 throws on a non-numeric stored string, which yields false. A
				// missing value leaves pseudoMode unchanged but still returns true.
				RegistryKey pseudoKey = 
					Registry.LocalMachine.OpenSubKey(
                    m_pseudoKeyOld, 
					true);
                RegistryKey pseudoKeyNew =
                    Registry.LocalMachine.OpenSubKey(
                    m_pseudoKey, 
                    true);
				if (pseudoKey != null)
				{
					if (pseudoKey.GetValue("PseudoModeEnabled") != null)
					{
						pseudoMode = System.Convert.ToInt32(pseudoKey.GetValue("PseudoModeEnabled"));
					}
				}
                else if (pseudoKeyNew != null)
                {
                    if (pseudoKeyNew.GetValue("PseudoModeEnabled") != null)
                    {
                        pseudoMode = System.Convert.ToInt32(pseudoKeyNew.GetValue("PseudoModeEnabled"));
                    }
                }
                if ((pseudoKey == null) && (pseudoKeyNew == null))
				{
					m_log.Write("GetMode() failed. Unable to find reg key");
					return false;
				}
			}
			catch (Exception e)
			{
				m_log.Write("GetMode " + e.ToString());
				return false;
			}

			return true;
		}



		#endregion
	}
}
