/*
 * Reads, writes and deletes values under one event log's key in the LocalMachine hive of the local
 * or a named remote machine, passing value access to RegistryEx. The constructor opens the hive
 * and fixes the path that every later call uses, so Close must come last.
 */
using Microsoft.Win32;


namespace SystemEx
{
    internal class EventLogRegistry
    {
        //maintain path and hive information
        private string path_;
        private RegistryKey hive_;

        private static readonly string LogRootPath = "SYSTEM\\CurrentControlSet\\Services\\EventLog\\";
        private static readonly string SystemRootPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";

        public EventLogRegistry(IRegistryPathProvider provider, string machineName)
        {
            //build the full registry path using the provider
            path_ = LogRootPath + provider.RegistryPath;

            //open the local machine hive based on the requested machine
            hive_ = RegistryKey.OpenRemoteBaseKey( RegistryHive.LocalMachine, null == machineName ? "." : machineName );
        }

        public object Read( string keyName, object defaultValue )
        {
            return RegistryEx.ReadFromHive( hive_, path_, keyName, defaultValue );
        }

        public void Write( string keyName, object keyValue )
        {
            Write( keyName, keyValue, true );
        }

        public void Write( string keyName, object keyValue, bool flushOnSuccess )
        {
            RegistryEx.WriteToHive( hive_, path_, keyName, keyValue );

            // Flush commits the change right away instead of leaving it to the registry.
            if (flushOnSuccess)
            {
                hive_.Flush();
            }
        }

        public void Delete()
        {
            Delete( string.Empty );
        }

        public void Delete( string keyName )
        {
            // An empty keyName removes the whole log key and its subkeys; otherwise only the named
            // subkey goes, and a missing one is ignored.
            if (string.Empty == keyName)
            {
                hive_.DeleteSubKeyTree( path_ );
            }
            else
            {
                hive_.DeleteSubKey( path_ + @"\" + keyName, false );
            }

            hive_.Flush();
        }

        public void Close()
        {
            hive_.Close();
        }

        public string SystemRoot
        {
            // Falls back to the literal %SystemRoot% when the value cannot be read.
            get { return (string)RegistryEx.ReadFromHive( hive_, SystemRootPath, @"SystemRoot", @"%SystemRoot%" ); }
        }
    }
}
