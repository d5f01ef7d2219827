/*
 * Gathers label, version and installed-state triples for software inventory, returned through ref
 * parameters. CreateSoftwareComponentNode then turns a triple into an XML element. Both Get
 * methods return true in every case, and installed holds the text "true" or "false" for use as an
 * attribute value.
 */
using System;
using System.Xml;
using Microsoft.Win32;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Software inventory entries shared by the SAN configuration objects.
    /// </summary>
    public class ConfigHelper
    {
        /// <summary>
        /// Installation key of the shared file system's client.
        /// </summary>
        private const string FS_CLIENT_REGISTRY = "Software\\ADIC\\CentraVision File System\\1";

        public static bool GetOperatingSystemInformation(ref string label, ref string version, ref string installed)
        {
            label = SoftwareDescription.OS;
            version = Environment.OSVersion.VersionString;
            installed = "true";
            return true;
        }

        public static bool GetFileSystemClientSoftwareInformation(ref string label, ref string version, ref string installed)
        {
            label = SoftwareDescription.FSCLIENT;
            version = string.Empty;
            installed = "false";
            // OpenSubKey gives null when the key is absent, leaving version empty and installed
            // "false".
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(FS_CLIENT_REGISTRY))
            {
                if (regKey != null)
                {
                    // If the key exists without a Version value, GetValue returns null and
                    // Convert.ToString gives an empty version, yet installed is still "true".
                    version = Convert.ToString(regKey.GetValue("Version"));
                    installed = "true";
                }
            }
            return true;
        }

        /// <summary>
        /// Builds &lt;SoftwareComponent Label Version Installed/&gt;.
        /// </summary>
        public static XmlElement CreateSoftwareComponentNode(XmlDocument doc, ref string label, ref string version, ref string installed)
        {
            // CreateElement only creates the node in doc, so the caller must append it.
            XmlElement node = doc.CreateElement("SoftwareComponent");
            node.SetAttribute("Label", label);
            node.SetAttribute("Version", version);
            node.SetAttribute("Installed", installed);
            return node;
        }
    }
}
