/*
 * Static helpers for service access. One reads a ServiceHost value from a settings file at a fixed
 * path under the common application-data folder. The other builds a BasicHttpBinding with enlarged
 * message limits.
 */
using System;
using System.Configuration;
using System.IO;

using System.ServiceModel;
using System.Xml;

namespace Atlas.SoftwareConfiguration.ServiceAccess
{
    public class CommonServiceAccess
    {
        static string SETTINGS_FILENAME = "ServiceConfiguration.xml";
        static string SERVICEHOST_KEY = "ServiceHost";

        /// <summary>
        /// Returns an empty string when the file is missing, when it has no ServiceHost key, or
        /// when opening it throws any exception.
        /// </summary>
        public static string GetSoftwareConfigurationServicesHost()
        {
            string hostSvc = string.Empty;

            // The path is fixed, with no override, and does not depend on the Atlas folder used by
            // BaseServiceConfiguration.
            string atlasFolder = string.Format("{0}\\Northwind Media\\STRATUS", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            string fileToOpen = string.Format("{0}\\{1}", atlasFolder, SETTINGS_FILENAME);

            if (!File.Exists(fileToOpen))
            {
                return hostSvc;
            }
            try
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = fileToOpen;
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                if (config != null && config.AppSettings != null && config.AppSettings.Settings != null && config.AppSettings.Settings[SERVICEHOST_KEY] != null)
                {
                    hostSvc = config.AppSettings.Settings[SERVICEHOST_KEY].Value;
                }
            }
            catch (Exception)
            { }

            return hostSvc;
        }

        public static BasicHttpBinding GetDefaultBasicHttpBindingConfiguration()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            // 5 * 1024 * 1024 is 5,242,880 bytes; both limits are kept equal, as WCF requires in
            // buffered transfer mode.
            binding.MaxBufferSize = (5 * 1024 * 1024);
            binding.MaxReceivedMessageSize = (5 * 1024 * 1024);

            // The whole quota object is replaced, so string content may reach 5,242,880
            // characters, while depth, array length, bytes per read and name-table size use the
            // values set below.
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxDepth = 32;
            quotas.MaxStringContentLength = (5 * 1024 * 1024);
            quotas.MaxArrayLength = 16384;
            quotas.MaxBytesPerRead = 4096;
            quotas.MaxNameTableCharCount = 16384;

            binding.ReaderQuotas = quotas;
            return binding;
        }
    }
}
