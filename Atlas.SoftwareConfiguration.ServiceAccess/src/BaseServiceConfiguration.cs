/*
 * Keeps a service address (host, port, URL path and binding name) in an appSettings file under the
 * common application-data folder, and builds a full service URL from it. Both constructors set
 * in-memory values and then call Init, which creates an empty config file if none exists and then
 * calls ReadIt. ReadIt merges the two: a key already in the file overwrites the field, and a key
 * missing from the file is added from the field and saved. Each property setter updates its field
 * and then rewrites just that key through WriteConfigValue. CompleteServiceURL is rebuilt from the
 * current fields on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.Reflection;

namespace Atlas.SoftwareConfiguration.ServiceAccess
{
    /// <summary>
    /// State lives in the private fields, and the file is reopened on every write, so changes made
    /// to the file by another process after construction are not picked up until a new instance is
    /// created.
    /// </summary>
    public class BaseServiceConfiguration : IServiceConfiguration
    {
        /// <summary>
        /// These strings are both the appSettings key names and the case labels in
        /// WriteConfigValue, so renaming one changes what is read from existing files.
        /// </summary>
        const string SERVICEHOST_KEY = "ServiceHost";
        const string PORT_KEY = "Port";
        const string BINDING_KEY = "Binding";
        const string SERVICEURL_KEY = "ServiceURL";

        /// <summary>
        /// Both stay empty until Init runs; WriteConfigValue checks for an empty _fullPath before
        /// touching the file.
        /// </summary>
        string _folder = string.Empty;
        string _fullPath = string.Empty;

        string _serviceHost = string.Empty;
        string _portNumber = string.Empty;
        string _serviceUrlPath = string.Empty;
        /// <summary>
        /// This is the only field with a non-empty default, so the parameterless constructor yields
        /// plain http URLs unless the file says otherwise.
        /// </summary>
        string _binding = "BasicHttpBinding";

        public BaseServiceConfiguration()
        {
            Init();
        }

        /// <summary>
        /// The arguments act only as defaults: for any key the file already holds, ReadIt replaces
        /// the field with the stored value.
        /// </summary>
        public BaseServiceConfiguration(string binding, string svcHost, string portNumber, string serviceURL)
        {
            _binding = binding;
            _serviceHost = svcHost;
            _portNumber = portNumber;
            _serviceUrlPath = serviceURL;

            Init();
        }

        /// <summary>
        /// Init calls this during base construction, so an override runs before the derived
        /// constructor body and sees only field initializers; GetExecutingAssembly names the
        /// assembly holding this class, even for subclasses.
        /// </summary>
        protected virtual string FileName
        {
            get { return Assembly.GetExecutingAssembly().GetName().Name; }
        }

        private void Init()
        {
            // With CommonApplicationData at D:\Data, the file becomes
            // D:\Data\Atlas\<FileName>.dll.config; separators are hard-coded backslashes.
            _folder = string.Format("{0}\\Atlas", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            _fullPath = string.Format("{0}\\{1}.dll.config", _folder, FileName);

            // Both branches end in ReadIt, so a new file gets all four keys filled from the
            // current fields.
            if (!File.Exists(_fullPath))
            {
                CreateIt();
                ReadIt();
            }
            else
            {
                ReadIt();
            }
        }

        /// <summary>
        /// Only IOException is caught; any other exception from the directory or file calls reaches
        /// the constructor.
        /// </summary>
        private void CreateIt()
        {
            try
            {
                if (!Directory.Exists(_folder))
                {
                    Directory.CreateDirectory(_folder);
                }
                if (!File.Exists(_fullPath))
                {
                    List<string> items = new List<string>();
                    items.Add(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
                    items.Add(@"<configuration>");
                    items.Add(@"<appSettings>");
                    items.Add(@"</appSettings>");
                    items.Add(@"</configuration>");

                    // The skeleton has an empty appSettings section so that ReadIt finds the
                    // section and adds every key to it.
                    File.WriteAllLines(_fullPath, items.ToArray());
                }
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Example: a file holding only Port=8080 sets _portNumber to "8080", and the other three
        /// keys are added from the fields and saved, so the file is complete after the first run.
        /// </summary>
        private void ReadIt()
        {
            //Open configuration        
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = _fullPath;
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            if (config != null)
            {
                if (config.AppSettings.Settings[SERVICEHOST_KEY] == null)
                {
                    config.AppSettings.Settings.Add(SERVICEHOST_KEY, _serviceHost);
                }
                else
                {
                    _serviceHost = config.AppSettings.Settings[SERVICEHOST_KEY].Value;
                }

                if (config.AppSettings.Settings[PORT_KEY] == null)
                {
                    config.AppSettings.Settings.Add(PORT_KEY, _portNumber);
                }
                else
                {
                    _portNumber = config.AppSettings.Settings[PORT_KEY].Value;
                }

                if (config.AppSettings.Settings[SERVICEURL_KEY] == null)
                {
                    config.AppSettings.Settings.Add(SERVICEURL_KEY, _serviceUrlPath);
                }
                else
                {
                    _serviceUrlPath = config.AppSettings.Settings[SERVICEURL_KEY].Value;
                }

                if (config.AppSettings.Settings[BINDING_KEY] == null)
                {
                    config.AppSettings.Settings.Add(BINDING_KEY, _binding);
                }
                else
                {
                    _binding = config.AppSettings.Settings[BINDING_KEY].Value;
                }

                //Save updated
                config.Save(ConfigurationSaveMode.Modified);
            }
        }

        /// <summary>
        /// If the path is unset or the file is missing, nothing is written, yet the calling setter
        /// has already changed the field, so the value lives only in memory.
        /// </summary>
        private void WriteConfigValue(string keyName, string newValue)
        {
            if (_fullPath == string.Empty || !File.Exists(_fullPath))
            {
                return;
            }

            //Open configuration        
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = _fullPath;
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            if (config != null)
            {
                // Any key other than the four constants leaves the settings untouched, but the
                // file is still saved.
                switch (keyName)
                {
                    case SERVICEHOST_KEY:
                        if (config.AppSettings.Settings[SERVICEHOST_KEY] == null)
                        {
                            config.AppSettings.Settings.Add(SERVICEHOST_KEY, newValue);
                        }
                        else
                        {
                            config.AppSettings.Settings[SERVICEHOST_KEY].Value = newValue;
                        }
                        break;

                    case PORT_KEY:
                        if (config.AppSettings.Settings[PORT_KEY] == null)
                        {
                            config.AppSettings.Settings.Add(PORT_KEY, newValue);
                        }
                        else
                        {
                            config.AppSettings.Settings[PORT_KEY].Value = newValue;
                        }
                        break;

                    case SERVICEURL_KEY:
                        if (config.AppSettings.Settings[SERVICEURL_KEY] == null)
                        {
                            config.AppSettings.Settings.Add(SERVICEURL_KEY, newValue);
                        }
                        else
                        {
                            config.AppSettings.Settings[SERVICEURL_KEY].Value = newValue;
                        }
                        break;

                    case BINDING_KEY:
                        if (config.AppSettings.Settings[BINDING_KEY] == null)
                        {
                            config.AppSettings.Settings.Add(BINDING_KEY, newValue);
                        }
                        else
                        {
                            config.AppSettings.Settings[BINDING_KEY].Value = newValue;
                        }
                        break;
                }
                //Save updated
                config.Save(ConfigurationSaveMode.Modified);
            }
        }

        public virtual string CompleteServiceURL
        {
            get
            {
                // This port-less http form is returned for any binding name not matched below, and
                // for BasicHttpBinding with an empty port.
                String baseUrl = string.Format("http://{0}/{1}/", _serviceHost, _serviceUrlPath);

                switch (_binding)
                {
                    case "BasicHttpBinding":
                        if (_portNumber != string.Empty)
                        {
                            baseUrl = string.Format("http://{0}:{1}/{2}/", _serviceHost, _portNumber, _serviceUrlPath);
                        }
                        break;

                    case "NetTcpBinding":
                        if (_portNumber != string.Empty)
                        {
                            baseUrl = string.Format("net.tcp://{0}:{1}/{2}/", _serviceHost, _portNumber, _serviceUrlPath);
                        }
                        else
                        {
                            baseUrl = string.Format("net.tcp://{0}/{1}/", _serviceHost, _serviceUrlPath);
                        }
                        break;

                    case "WSHttpBinding":
                        if (_portNumber != string.Empty)
                        {
                            baseUrl = string.Format("http://{0}:{1}/{2}/", _serviceHost, _portNumber, _serviceUrlPath);
                        }
                        else
                        {
                            baseUrl = string.Format("http://{0}/{1}/", _serviceHost, _serviceUrlPath);
                        }

                        break;

                    // Named pipes take no port, so _portNumber is ignored here even when set.
                    case "NetNamedPipeBinding":
                        baseUrl = string.Format("net.pipe://{0}/{1}/", _serviceHost, _serviceUrlPath);
                        break;
                }

                return baseUrl;
            }
        }

        public virtual string ServicePath
        {
            get { return _serviceUrlPath; }
            // Each setter assigns the field before persisting, so the getter reflects the new
            // value even if the write is skipped.
            set
            {
                _serviceUrlPath = value;
                WriteConfigValue(SERVICEURL_KEY, value);
            }
        }

        public virtual string ServiceHostName
        {
            get { return _serviceHost; }
            set
            {
                _serviceHost = value;
                WriteConfigValue(SERVICEHOST_KEY, value);
            }
        }

        public virtual string PortNumber
        {
            get { return _portNumber; }
            set
            {
                _portNumber = value;
                WriteConfigValue(PORT_KEY, value);
            }
        }

        public virtual string Binding
        {
            get { return _binding; }
            set
            {
                _binding = value;
                WriteConfigValue(BINDING_KEY, value);
            }
        }
    }
}
