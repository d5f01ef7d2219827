// Stand-in for the K2 server's FileSystemServer object (URI FileSystemServer): the file system's
// configuration file and the server priority (0 = primary) of the machine this K2Server.exe is,
// where the Storage Utility server keeps them (<CvfsRoot>/config/<fs>.cfg and fsmlist), and the
// movie export settings and the RVIO values of each client, kept per host in the station folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using IxmeZo.Utility.SnfsCommonUtil;

namespace K2Server
{
    public class FileSystemServer : MarshalByRefObject, IFileSystemServer, IPurge
    {
        const string FsmListFile = "fsmlist";
        const string SettingsFile = "fsserver.txt";
        const string RvioFile = "rvio.txt";

        public string GetFSConfigurationFile()
        {
            string path = HostState.FileSystemConfig;
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public bool SetFSConfigurationFile(string configuration)
        {
            File.WriteAllText(HostState.FileSystemConfig, configuration);
            return true;
        }

        /// <summary>
        /// The priority of the fsmlist line "&lt;fs&gt; . &lt;priority&gt;".
        /// </summary>
        public bool GetFileSystemServerPriority(out int priority)
        {
            string path = HostState.SnfsConfig(FsmListFile);
            priority = 0;
            return File.Exists(path) && int.TryParse(File.ReadAllText(path).Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault(), out priority);
        }

        public bool SetFileSystemServerPriority(int priority)
        {
            File.WriteAllText(HostState.SnfsConfig(FsmListFile), SnfsCommon.GetFileSystemName() + " . " + priority + "\n");
            return true;
        }

        public bool GetMXFExportType(out int exportType) { return GetSetting("MXFExportType", out exportType); }
        public bool SetMXFExportType(int exportType) { return SetSetting("MXFExportType", exportType); }
        public bool GetReferenceMovieType(out int movieType) { return GetSetting("ReferenceMovieType", out movieType); }
        public bool SetReferenceMovieType(int movieType) { return SetSetting("ReferenceMovieType", movieType); }

        static bool GetSetting(string key, out int value)
        {
            return int.TryParse(HostState.GetValue(SettingsFile, key), out value);
        }

        static bool SetSetting(string key, int value)
        {
            HostState.SetValue(SettingsFile, key, value.ToString());
            return true;
        }

        public bool IsPrimary()
        {
            int priority;
            return GetFileSystemServerPriority(out priority) && priority == 0;
        }

        public bool GetRvioValue(string host, out uint rvioValue)
        {
            // A client with no entry in the rvio file has no reserved bandwidth: 0.
            rvioValue = 0;
            string value;
            return !HostState.ReadValues(RvioFile).TryGetValue(host, out value) || uint.TryParse(value, out rvioValue);
        }

        public bool SetRvioValue(string host, uint rvioValue)
        {
            HostState.SetValue(RvioFile, host, rvioValue.ToString());
            return true;
        }

        public bool RemoveRvioValue(string host)
        {
            Dictionary<string, string> values = HostState.ReadValues(RvioFile);
            // A client with no entry has nothing to remove.
            if (values.Remove(host))
                HostState.WriteValues(RvioFile, values);
            return true;
        }

        public bool ReadRvioFile(out Hashtable rvioValues)
        {
            rvioValues = new Hashtable();
            foreach (KeyValuePair<string, string> kv in HostState.ReadValues(RvioFile))
                rvioValues[kv.Key] = uint.Parse(kv.Value);
            return true;
        }

        public bool WriteRvioFile(Hashtable rvioValues)
        {
            HostState.WriteValues(RvioFile, rvioValues.Cast<DictionaryEntry>().ToDictionary(e => e.Key.ToString(), e => e.Value.ToString()));
            return true;
        }

        public bool Purge()
        {
            File.Delete(HostState.SnfsConfig(FsmListFile));
            HostState.Delete(SettingsFile, RvioFile);
            return true;
        }
    }
}
