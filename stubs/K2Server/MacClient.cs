// Stand-in for a Mac client's MacClient object (URI MacClient): the Xsan registration, the
// mounted volume and the conversion state, kept per host in the station folder. The operating
// system and software reported are this machine's; lines OSType=... and OSVersion=... in the host's
// macclient.txt give the operating system of another Mac (an Xsan licence is asked up to OS X 10.6).
using System;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;

namespace K2Server
{
    public class MacClient : MarshalByRefObject, IMacClient
    {
        const string SettingsFile = "macclient.txt";
        const string DefaultVolume = "default";

        static bool Set(string key, string value)
        {
            HostState.SetValue(SettingsFile, key, value);
            return true;
        }

        static string Get(string key)
        {
            return HostState.GetValue(SettingsFile, key);
        }

        public bool ConvertXSan() { return Set("Converted", true.ToString()); }

        public bool ConvertXSanEX(string fileSystemName)
        {
            return Set("FileSystemName", fileSystemName) && ConvertXSan();
        }

        public bool GetOperatingSystemInformation(ref string osType, ref string osVersion)
        {
            osType = Get("OSType") ?? Environment.OSVersion.Platform.ToString();
            osVersion = Get("OSVersion") ?? Environment.OSVersion.Version.ToString();
            return true;
        }

        public bool GetSoftwareConfiguration(ref string softwareConfiguration, bool isIScsiClient)
        {
            softwareConfiguration = SANServer.SoftwareConfiguration(false);
            return true;
        }

        public bool GetXsanRegistration(out string serialNumber, out string registeredTo, out string organization)
        {
            // An unregistered Xsan has empty fields.
            serialNumber = Get("SerialNumber") ?? string.Empty;
            registeredTo = Get("RegisteredTo") ?? string.Empty;
            organization = Get("Organization") ?? string.Empty;
            return serialNumber.Length > 0;
        }

        public bool RegisterXsan(string serialNumber, string registeredTo, string organization)
        {
            if (string.IsNullOrEmpty(serialNumber))
                return false;
            return Set("SerialNumber", serialNumber) && Set("RegisteredTo", registeredTo) && Set("Organization", organization);
        }

        public bool RegisterXsanEX(string serialNumber, string registeredTo, string organization, string fileSystemName)
        {
            return RegisterXsan(serialNumber, registeredTo, organization) && Set("FileSystemName", fileSystemName);
        }

        public bool MountDefault() { return MountXsanVolume(Get("FileSystemName") ?? DefaultVolume); }
        public bool UnMountDefault() { return UnMountXsanVolume(); }

        /// <summary>
        /// One volume is mounted at a time.
        /// </summary>
        public bool MountXsanVolume(string volumeName)
        {
            string mounted = Get("Mounted");
            if (!string.IsNullOrEmpty(mounted) && mounted != volumeName)
                return false;
            return Set("Mounted", volumeName);
        }

        public bool UnMountXsanVolume()
        {
            return Set("Mounted", "");
        }

        public void SanConfigChanged()
        {
            Set("SanConfigChanged", DateTime.Now.ToString("s"));
        }
    }
}
