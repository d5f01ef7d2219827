// Stand-in for the write filter manager COM class (GVFBWFLib) that MxClientInterface's WriteFilterMgr
// creates by reflection. The filter state of the current and the next session is kept in
// $K2_STATION/FBWF/state ("enabled|disabled enabled|disabled"), shared with the FBWFMGR stand-in;
// a change applies to the next session.
using System;
using System.IO;

namespace GVFBWFLib
{
    public interface IGVFBWFMgr
    {
        void IsFilterEnabled(out uint currentSession, out uint nextSession);
        void EnableFBWF(bool enable);
    }

    public class GVFBWFMgr : IGVFBWFMgr
    {
        static string StatePath
        {
            get
            {
                string station = Environment.GetEnvironmentVariable("K2_STATION");
                if (string.IsNullOrEmpty(station))
                    station = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "station");
                return Path.Combine(station, "FBWF", "state");
            }
        }

        static string[] ReadState()
        {
            string path = StatePath;
            return File.Exists(path) ? File.ReadAllText(path).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries) : new[] { "disabled", "disabled" };
        }

        public void IsFilterEnabled(out uint currentSession, out uint nextSession)
        {
            string[] state = ReadState();
            currentSession = state[0] == "enabled" ? 1u : 0u;
            nextSession = state[1] == "enabled" ? 1u : 0u;
        }

        public void EnableFBWF(bool enable)
        {
            string[] state = ReadState();
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, state[0] + " " + (enable ? "enabled" : "disabled") + "\n");
        }
    }
}
