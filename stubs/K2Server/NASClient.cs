// Stand-in for the K2 machine's NASClient object (URI NASClient): the high-resolution media share
// set for each device type, kept per host in the station folder.
using System;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace K2Server
{
    public class NASClient : MarshalByRefObject, INASClient, IPurge
    {
        const string SettingsFile = "nasshare.txt";

        static string Share(string shareUNC, string domain, string password, string user, string fileSystemName)
        {
            return string.Join("|", shareUNC, domain, password, user, fileSystemName);
        }

        /// <summary>
        /// True when the share is not set as given; expectedValue then tells what is set.
        /// </summary>
        public bool CheckHighResShare(string deviceType, string shareUNC, string domain, string password, string user, string fileSystemName, out string expectedValue)
        {
            string set = HostState.GetValue(SettingsFile, deviceType);
            expectedValue = string.Empty;
            if (set == Share(shareUNC, domain, password, user, fileSystemName))
                return false;
            expectedValue = set == null ? "no share is set" : "the share is " + set.Split('|')[0] + " for user " + set.Split('|')[1] + "\\" + set.Split('|')[3];
            return true;
        }

        public bool SetHighResShare(string deviceType, string shareUNC, string domain, string password, string user, string fileSystemName, out string errorDetails)
        {
            errorDetails = string.Empty;
            if (string.IsNullOrEmpty(shareUNC) || !shareUNC.StartsWith("\\\\"))
            {
                errorDetails = "'" + shareUNC + "' is not a UNC path";
                return false;
            }
            HostState.SetValue(SettingsFile, deviceType, Share(shareUNC, domain, password, user, fileSystemName));
            return true;
        }

        public bool Purge()
        {
            HostState.Delete(SettingsFile);
            return true;
        }
    }
}
