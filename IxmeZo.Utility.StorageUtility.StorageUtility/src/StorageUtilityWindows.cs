using System;
using System.CodeDom;
using Microsoft.Win32;

namespace IxmeZo.Utility.StorageUtility.StorageUtility
{
    // Enum that defines the states of the progress bar when downloading the firmware.
    public enum ProgressStatus
    {
        begin,
        connectTelnet1,
        uploadMode1,
        chooseFirmwareFiles,
        uploadFtp1,
        loadFirmware1,
        waitReboot,
        connectTelnet2,
        uploadMode2,
        connectFtp2,
        uploadFtp2,
        loadFirmware2,
        Done
    };
    // Enum that defines the states of the progress bar when downloading the controller firmware for cpu/board or disks.
    public enum ProgressStatusController
    {
        begin,
        connectTelnet1,
        disableController,
        Done
    };
    // Enum that defines the states of the progress bar when collecting logs.
    public enum ProgressStatusLogs
    {
        begin,
        connectTelnet1,
        requestLogs,
        gatherLogs,
        Done
    };
    /// <summary>
    /// A simple name/value pair of strings.
    /// </summary>
    public struct Prop
    {
        public string propName;
        public string propValue;
    };
}
