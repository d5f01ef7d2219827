// Part of the Windows stand-ins (stubs/Windows): where their state files live, and the service
// files that stand in for the Windows service database (ServiceController, WMI Win32_Service).
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace K2Tools.Stubs.Windows
{
    /// <summary>
    /// The station folder: $K2_STATION, else station/ beside the bin/ folder that holds this assembly.
    /// </summary>
    internal static class Station
    {
        public static string PathOf(string name)
        {
            string root = Environment.GetEnvironmentVariable("K2_STATION");
            if (string.IsNullOrEmpty(root))
            {
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && dir.Name != "bin")
                    dir = dir.Parent;
                root = dir != null && dir.Parent != null ? Path.Combine(dir.Parent.FullName, "station") : Path.GetFullPath("station");
            }
            return Path.Combine(root, name);
        }
    }

    /// <summary>
    /// The service files of station/services, shared with the Win32_Service WMI class.
    /// </summary>
    internal static class ServiceFile
    {
        public static string Folder { get { return Station.PathOf("services"); } }

        public static string Find(string name, string machineName)
        {
            string file = Directory.Exists(Folder) ? Directory.GetFiles(Folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) : null;
            if (file == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '{1}'.", name, machineName), new Win32Exception(1060));
            return file;
        }

        public static string Read(string file, string key)
        {
            return File.ReadAllLines(file).Where(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(key.Length + 1).Trim()).FirstOrDefault();
        }

        public static void Write(string file, string key, string value)
        {
            string[] lines = File.ReadAllLines(file).Where(l => !l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).ToArray();
            File.WriteAllLines(file, lines.Concat(new[] { key + "=" + value }).ToArray());
        }
    }
}
