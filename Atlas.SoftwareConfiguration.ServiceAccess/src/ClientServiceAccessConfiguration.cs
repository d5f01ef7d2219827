/*
 * Checks whether a named client endpoint in a configuration file has an address with a host name.
 * OpenConfiguration picks either the running executable's config or a given file. It returns null
 * when that file is missing or unreadable, and VerifyEndpointConfiguration treats null, like any
 * ConfigurationErrorsException, as false.
 */
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel.Configuration;

namespace Atlas.SoftwareConfiguration.ServiceAccess
{
    public class ClientServiceAccessConfiguration : IClientServiceAccessConfiguration
    {
        private string _configFilePath = string.Empty;

        public ClientServiceAccessConfiguration()
        {
        }

        /// <summary>
        /// An empty string keeps the executable's own config; null is stored, and OpenConfiguration
        /// then finds no such file and returns null.
        /// </summary>
        public ClientServiceAccessConfiguration(string configFile)
        {
            if (configFile != string.Empty)
            {
                _configFilePath = configFile;
            }
        }

        /// <summary>
        /// Returns null when the mapped file does not exist or loading raises
        /// ConfigurationErrorsException.
        /// </summary>
        private System.Configuration.Configuration OpenConfiguration()
        {
            System.Configuration.Configuration config = null;
            try
            {
                if (_configFilePath == string.Empty)
                {
                    config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }
                else
                {
                    if (!File.Exists(_configFilePath))
                    {
                        return null;
                    }

                    ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                    fileMap.ExeConfigFilename = _configFilePath;
                    config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                }
            }
            catch (ConfigurationErrorsException)
            {
            }

            return config;
        }

        /// <summary>
        /// Names match case-insensitively, and the loop does not stop early, so the result is true
        /// if any endpoint with that name has an address with a non-empty host.
        /// </summary>
        public bool VerifyEndpointConfiguration(string endPointName)
        {
            bool isValid = false;
            try
            {
                Configuration config = OpenConfiguration();

                if (config != null)
                {
                    ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
                    if (serviceModel.Client != null && serviceModel.Client.Endpoints != null)
                    {
                        foreach (ChannelEndpointElement endPoint in serviceModel.Client.Endpoints)
                        {
                            if (endPoint.Name.Equals(endPointName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Uri uriAddress = endPoint.Address;
                                if ((uriAddress != null) && (uriAddress.Host != string.Empty))
                                {
                                    isValid = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (ConfigurationErrorsException)
            {
            }

            return isValid;
        }
    }
}
