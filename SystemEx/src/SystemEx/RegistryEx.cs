using Microsoft.Win32;


namespace SystemEx
{
    /// <summary>
    /// Only static members; the private constructor keeps it from being instantiated.
    /// </summary>
    public class RegistryEx
    {
        //Private ctor so that nobody can create an instance of this class
        private RegistryEx()
        {
        }

        //To store Per user App settings
        public static void WriteUserSetting(string regPath, string keyName, object keyValue)
        {
            WriteToHive(Registry.CurrentUser, regPath, keyName, keyValue);
        }
        //To store Per Machine App settings
        public static void WriteMachineSetting(string regPath, string keyName, object keyValue)
        {
            WriteToHive(Registry.LocalMachine, regPath, keyName, keyValue);
        }
        
        //To store settings to specified hive
        public static void WriteToHive(RegistryKey regHive, string regPath, string keyName, object keyValue)
        {
            try
            {
                // CreateSubKey creates any missing part of the path. Every exception, including
                // access denied, is passed on to the caller.
                regHive.CreateSubKey(regPath).SetValue(keyName, keyValue);
            }
            catch
            {
                throw;
            }
        }

        //To read Per user App settings
        public static object ReadUserSetting(string regPath, string keyName, object defaultValue)
        {
            return ReadFromHive(Registry.CurrentUser, regPath, keyName, defaultValue);
        }
        //To read Per Machine App settings
        public static object ReadMachineSetting(string regPath, string keyName, object defaultValue)
        {
            return ReadFromHive(Registry.LocalMachine, regPath, keyName, defaultValue);
        }

        //To read settings from specified hive
        public static object ReadFromHive(RegistryKey regHive, string regPath, string keyName, object defaultValue)
        {
            try
            {
                // A missing subkey makes OpenSubKey return null. The resulting exception is
                // caught, so a missing path or value both yield defaultValue.
                return regHive.OpenSubKey(regPath).GetValue(keyName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
