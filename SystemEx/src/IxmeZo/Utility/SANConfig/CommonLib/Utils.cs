using System;
using System.Diagnostics;
using System.IO;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Shared paths and helpers of the SAN configuration parts.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Folder of the known-systems list and the cached SAN descriptions (&lt;name&gt;.xml).
        /// </summary>
        public static string sanConfigFileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IxmeZo";

        /// <summary>
        /// The known-systems list.
        /// </summary>
        public static string sanConfigFile = sanConfigFileDir + "\\K2Config.xml";

        /// <summary>
        /// Event log source of the configuration application.
        /// </summary>
        public static string GVAProductName = "IxmeZo K2 Config";

        /// <summary>
        /// Splits "domain\user" into its two parts; a name without a domain gives an empty domain.
        /// </summary>
        public static void ExtractDomain(string user, out string domain, out string name)
        {
            int index = user.IndexOf('\\');
            domain = index < 0 ? string.Empty : user.Substring(0, index);
            name = user.Substring(index + 1);
        }

        /// <summary>
        /// Runs a command and waits for it to end.
        /// </summary>
        /// <returns>The command's standard output.</returns>
        /// <exception cref="Exception">If the command could not be run.</exception>
        public static StreamReader Execute(string cmdLine, string arguments)
        {
            string output;
            Process p = new Process();
            try
            {
                p.StartInfo.FileName = cmdLine;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;

                p.Start();
                // The whole output is read before waiting for exit, so a child that fills the
                // redirected output pipe cannot block.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            catch
            {
                throw new Exception("Failed to execute the command " + cmdLine + " " + arguments + ".");
            }
            return new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(output)), System.Text.Encoding.UTF8);
        }
    }
}
