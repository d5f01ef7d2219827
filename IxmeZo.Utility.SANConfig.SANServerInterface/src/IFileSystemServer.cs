/*
 * Contract for the file system server role: its configuration file passed as a string, and getter
 * and setter pairs for numeric settings. Most members return a bool and pass read values back
 * through out parameters.
 */
using System.Collections;

namespace IxmeZo.Utility.SANConfig.SANServerInterface
{
    /// <summary>
    /// The shared file system's metadata server on a K2 server.
    /// </summary>
    public interface IFileSystemServer
    {
        string GetFSConfigurationFile();
        bool SetFSConfigurationFile(string configuration);
        bool GetFileSystemServerPriority(out int priority);
        bool SetFileSystemServerPriority(int priority);
        bool GetMXFExportType(out int exportType);
        bool SetMXFExportType(int exportType);
        bool GetReferenceMovieType(out int movieType);
        bool SetReferenceMovieType(int movieType);
        /// <summary>
        /// Rvio values are kept per host; ReadRvioFile and WriteRvioFile move the whole table at
        /// once.
        /// </summary>
        bool GetRvioValue(string host, out uint rvioValue);
        bool SetRvioValue(string host, uint rvioValue);
        bool RemoveRvioValue(string host);
        bool ReadRvioFile(out Hashtable rvioValues);
        bool WriteRvioFile(Hashtable rvioValues);
        bool IsPrimary();
    }
}
