/*
 * Holds the shared settings folder, file names, default ports and timeout limits used by the
 * channel settings readers, plus a helper that turns flag-enum values into readable names and a
 * remoting lease sponsor that disposes an object instead of renewing it. All values are public
 * static fields rather than constants, so any code can reassign them at runtime, and the readers
 * then use the new values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Remoting.Lifetime;

namespace IxmeZo.Utility.ServerUtil
{
    public class Constants
    {
        /// <summary>
        /// Resolved once, when the class is first used; CommonApplicationData is the machine-wide
        /// folder, so all users and services on the machine share these files.
        /// </summary>
        public static string STR_SETTING_FILES_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IxmeZo";
        public static string STR_APP_SERVICE_FILE = "AppService.xml";
        public static string STR_STORAGE_UTILITY_FILE = "StorageUtility.xml";
        public static string STR_TRANSFER_QUEUE_FILE = "TransferQueue.xml";
        public static string STR_K2CONFIG_FILE = "K2Config.xml";
        public static string STR_CATCH_SERVER_MON_FILE = "CatchServerMonitor.xml";

        public static int SAN_SERVER_HTTP_PORT = 49168;
        public static int SAN_SERVER_TCP_PORT = 49169;
        public static int TRANSFER_QUEUE_SERVICE_PORT = 49170; // Adapter's port
        public static int APP_SERVICE_PORT = 49171;
        public static int STORAGE_UTILITY_SERVICE_PORT = 49172;
        public static int CATCH_SERVER_MONITOR_PORT = 49173;
        /// <summary>
        /// Top of the TCP and UDP port range; the readers accept ports from 1 through this value.
        /// </summary>
        public static int MAX_PORT_NUM = 65535;
        public static int APP_SERVICE_TIMEOUT = 60;
        public static int APP_SERVICE_MAX_TIMEOUT = 2147483; // App Service max client connect timeout
        public static int SAN_SERVER_TIMEOUT = 60;
        public static int SAN_SERVER_MAX_TIMEOUT = 180;// Old SAN Server (individually) max timeout
        public static int TRANSFER_QUEUE_TIMEOUT = 60; // Transfer Queue's daemon timeout
        public static int TRANSFER_QUEUE_MAX_TIMEOUT = 2147483; // Transfer Queue's max daemon connect timeout

        /// <summary>
        /// Builds a plus-joined list of the named members set in a value of one of six recognized
        /// enum types, skipping None and All. A member counts when all of its bits are present, so
        /// a named combination is listed alongside its parts. Example: a value holding flags A and
        /// B yields A+B. Null or any other type falls through every test and yields an empty
        /// string.
        /// </summary>
        public static string GetPropertyString(object property)
        {
            StringBuilder sb = new StringBuilder(50);

            if (property is AssetProperty)
            {
                AssetProperty localProperty = (AssetProperty)property;
                // Enum.GetValues returns members sorted by value, so names appear lowest value
                // first.
                foreach (AssetProperty prop in Enum.GetValues(typeof(AssetProperty)))
                    if (prop != AssetProperty.None && prop != AssetProperty.All)
                        if ((prop & localProperty) == prop)
                        {
                            // A separator is added only before the second and later names, so a
                            // single name has no plus sign.
                            if (sb.Length > 0) sb.Append("+");
                            sb.Append(prop.ToString());
                        }
            }
            else if (property is ChannelProperty)
            {
                ChannelProperty localProperty = (ChannelProperty)property;
                foreach (ChannelProperty prop in Enum.GetValues(typeof(ChannelProperty)))
                    if (prop != ChannelProperty.None && prop != ChannelProperty.All)
                        if ((prop & localProperty) == prop)
                        {
                            if (sb.Length > 0) sb.Append("+");
                            sb.Append(prop.ToString());
                        }
            }
            else if (property is VideoResourceProperty)
            {
                VideoResourceProperty localProperty = (VideoResourceProperty)property;
                foreach (VideoResourceProperty prop in Enum.GetValues(typeof(VideoResourceProperty)))
                    if (prop != VideoResourceProperty.None && prop != VideoResourceProperty.All)
                        if ((prop & localProperty) == prop)
                        {
                            if (sb.Length > 0) sb.Append("+");
                            sb.Append(prop.ToString());
                        }
            }
            else if (property is AudioResourceProperty)
            {
                AudioResourceProperty localProperty = (AudioResourceProperty)property;
                foreach (AudioResourceProperty prop in Enum.GetValues(typeof(AudioResourceProperty)))
                    if (prop != AudioResourceProperty.None && prop != AudioResourceProperty.All)
                        if ((prop & localProperty) == prop)
                        {
                            if (sb.Length > 0) sb.Append("+");
                            sb.Append(prop.ToString());
                        }
            }
            else if (property is TimecodeResourceProperty)
            {
                TimecodeResourceProperty localProperty = (TimecodeResourceProperty)property;
                foreach (TimecodeResourceProperty prop in Enum.GetValues(typeof(TimecodeResourceProperty)))
                    if (prop != TimecodeResourceProperty.None && prop != TimecodeResourceProperty.All)
                        if ((prop & localProperty) == prop)
                        {
                            if (sb.Length > 0) sb.Append("+");
                            sb.Append(prop.ToString());
                        }
            }
            else if (property is GPIResourceProperty)
            {
                GPIResourceProperty localProperty = (GPIResourceProperty)property;
                foreach (GPIResourceProperty prop in Enum.GetValues(typeof(GPIResourceProperty)))
                    if (prop != GPIResourceProperty.None && prop != GPIResourceProperty.All)
                        if ((prop & localProperty) == prop)
                        {
                            if (sb.Length > 0) sb.Append("+");
                            sb.Append(prop.ToString());
                        }
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// A remoting lease sponsor that, when asked to renew, disposes the wrapped object and grants
    /// no extra time, so the lease is left to expire.
    /// </summary>
    public class DisposingSponsor : ISponsor
    {
        private IDisposable mManagedObj;

        public DisposingSponsor(IDisposable managedObj)
        {
            mManagedObj = managedObj;
        }

        /// <summary>
        /// Called by the lease manager when the sponsored lease is due; returning TimeSpan.Zero
        /// adds no time to the lease.
        /// </summary>
        public TimeSpan Renewal(ILease leaseInfo)
        {
            mManagedObj.Dispose();
            return TimeSpan.Zero;
        }
    }
}
