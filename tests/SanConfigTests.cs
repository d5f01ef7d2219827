using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using IxmeZo.Utility.SANConfig.CommonLib;
using IxmeZo.Utility.SANConfig.iScsiClientInterface;
using IxmeZo.Utility.SANConfig.MxClientInterface;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.SANConfig.SANCfgMgr;
using IxmeZo.Utility.SANConfig.SANServerInterface;
using Microsoft.Win32;
using Xunit;

namespace K2Tools.Tests
{
    // MxClientInterface, iScsiClientInterface and SANCfgMgr served by K2Server.exe and driven through
    // remoting proxies, as SANConfigApp drives them
    [Collection("K2Server")]
    public class SanConfigTests
    {
        readonly K2ServerFixture k2;

        public SanConfigTests(K2ServerFixture k2)
        {
            this.k2 = k2;
        }

        /// <summary>
        /// A registry value as the host wrote it: Mono's registry reaches another process on its next flush.
        /// </summary>
        static object HostValue(string key, string name, object expected)
        {
            object value = null;
            // Polls every 200 ms, up to 50 reads or about ten seconds, until the value equals
            // expected; the last read is returned either way, so a failing assertion shows what
            // the host actually wrote, and a missing key reads as null.
            for (int i = 0; i < 50 && !Equals(value, expected); i++, Thread.Sleep(200))
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                    value = k == null ? null : k.GetValue(name);
            return value;
        }

        static void SetValue(string key, string name, object value)
        {
            // CreateSubKey opens the key or makes it, so the value can be set on a fresh registry.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        [Fact]
        public void SoftwareInventoryListsTheInstalledComponents()
        {
            SetValue("Software\\IxmeZo Group", "version", "7.3.1");
            // Waits so the version written here can reach the host before it builds the inventory.
            Thread.Sleep(3500);
            string xml = "";
            Assert.True(k2.Get<IMxConfiguration>("MxServer").GetSoftwareConfiguration(ref xml));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal(XmlElementToken.SOFTWARE_CONFIGURATION, doc.DocumentElement.Name);
            // The inventory must have exactly six component elements under its root.
            Assert.Equal(6, doc.DocumentElement.ChildNodes.Count);
            XmlElement mx = (XmlElement)doc.SelectSingleNode("//SoftwareComponent[@Label='" + SoftwareDescription.GVMXSW + "']");
            Assert.Equal("7.3.1", mx.GetAttribute("Version"));
            Assert.Equal("true", mx.GetAttribute("Installed"));
            Assert.NotNull(doc.SelectSingleNode("//SoftwareComponent[@Label='" + SoftwareDescription.OS + "'][@Installed='true']"));
        }

        [Fact]
        public void ClientSettingsAreWrittenAndRead()
        {
            IMxConfiguration mx = k2.Get<IMxConfiguration>("MxServer");
            string ftp = "";
            // A random host first, then a fixed one, shows that the getter returns the latest
            // value written rather than a stored default.
            Assert.True(mx.SetFTPHost("ftp-" + Guid.NewGuid().ToString("N")));
            string expected = "";
            Assert.True(mx.GetFTPHost(ref expected));
            Assert.StartsWith("ftp-", expected);
            Assert.True(mx.SetFTPHost("ftphost"));
            Assert.True(mx.GetFTPHost(ref ftp));
            Assert.Equal("ftphost", ftp);

            // Flushing mode 0 and these QoS values are expected to appear in the host's registry
            // as CoalMode 1, FlushMode 0 and QosAudioLimit 8.
            Assert.True(mx.SetFlushingMode(0));
            Assert.True(mx.SetQosValues(8, 2));
            Assert.Equal(1, HostValue(MxClientConfiguration.m_FMFKey, "CoalMode", 1));
            Assert.Equal(0, HostValue(MxClientConfiguration.m_FMFKey, "FlushMode", 0));
            Assert.Equal(8, HostValue(MxClientConfiguration.m_FMFKey, "QosAudioLimit", 8));

            uint ip = 0, port = 0;
            // The pair 230 and 31824 is accepted, 191 and 31826 are refused, and the refused calls
            // leave the accepted pair in place, as the read-back shows.
            Assert.True(mx.SetProxyConfiguration(230, 31824));
            Assert.False(mx.SetProxyConfiguration(191, 31824));
            Assert.False(mx.SetProxyConfiguration(230, 31826));
            Assert.True(mx.GetProxyConfiguration(ref ip, ref port));
            Assert.Equal(230u, ip);
            Assert.Equal(31824u, port);
        }

        [Fact]
        public void DatabaseServersFillAndFreeTheTwoSlots()
        {
            IMxDbConfiguration db = k2.Get<IMxDbConfiguration>("MxDbConfiguration");
            string first = "", second = "";
            // Two servers fill both slots, so a third is refused until one is deleted; deleting
            // the same name twice fails the second time.
            Assert.True(db.AddDatabaseServers("dbone", "dbtwo"));
            Assert.False(db.AddDatabaseServer("dbthree"));
            Assert.True(db.DeleteDatabaseServer("dbone"));
            Assert.False(db.DeleteDatabaseServer("dbone"));
            // Only slot 2 is filled: it is given as the first server.
            db.GetDatabaseServers(ref first, ref second);
            Assert.Equal("dbtwo", first);
            // The freed slot 1 takes the new server, so it is given first and dbtwo second.
            Assert.True(db.AddDatabaseServer("dbthree"));
            db.GetDatabaseServers(ref first, ref second);
            Assert.Equal("dbthree", first);
            Assert.Equal("dbtwo", second);
        }

        [Fact]
        public void WriteFilterIsEnabledAndDisabledForTheNextSession()
        {
            IWriteFilter filter = k2.Get<IWriteFilter>("WriteFilterMgr");
            // Starts true so the assertion shows that GetState wrote false.
            bool enabled = true;
            Assert.True(filter.GetState(ref enabled));
            Assert.False(enabled);
            Assert.True(filter.Enable());
            Assert.True(filter.GetState(ref enabled));
            Assert.True(enabled);
            // The state file holds the current session, then the next: Enable changes only the
            // next one, while GetState already reports enabled.
            Assert.Equal("disabled enabled", File.ReadAllText(Path.Combine(k2.Station, "FBWF", "state")).Trim());
            Assert.True(filter.Disable());
            Assert.True(filter.GetState(ref enabled));
            Assert.False(enabled);
        }

        [Fact]
        public void PurgeRemovesTheFtpHostAndFlushMode()
        {
            IMxConfiguration mx = k2.Get<IMxConfiguration>("MxServer");
            Assert.True(mx.SetFTPHost("ftphost"));
            Assert.True(mx.SetFlushingMode(1));
            Assert.True(k2.Get<IPurge>("MxServer").Purge());
            // Starts non-empty so the empty result shows the purge cleared the host's value.
            string ftp = "x";
            Assert.True(mx.GetFTPHost(ref ftp));
            Assert.Equal("", ftp);
            // After the purge FlushMode is gone and CoalMode reads 0.
            Assert.Null(HostValue(MxClientConfiguration.m_FMFKey, "FlushMode", null));
            Assert.Equal(0, HostValue(MxClientConfiguration.m_FMFKey, "CoalMode", 0));
        }

        [Fact]
        public void IScsiPortalsAreAddedDeletedAndPurged()
        {
            const string key = "Software\\IxmeZo\\iSCSIInitiatorConfiguration";
            IiScsiInitiatorConfiguration iscsi = k2.Get<IiScsiInitiatorConfiguration>("iScsiInitiator");
            IDeviceState service = k2.Get<IDeviceState>("iScsiInitiator");
            // A loopback listener is a reachable target; port 0 lets the system pick a free port.
            TcpListener target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            try
            {
                int port = ((IPEndPoint)target.LocalEndpoint).Port;
                // The portal added with true is recorded as PrimaryDesignatedPortal; the one added
                // with false further down is checked under BackupDesignatedPortal after the purge.
                Assert.True(iscsi.AddIScsiTargetPortal("127.0.0.1", port, true));
                Assert.Equal("127.0.0.1", HostValue(key, "PrimaryDesignatedPortal", "127.0.0.1"));
                Assert.True(iscsi.DeleteIScsiTargetPortal("127.0.0.1", port));
                Assert.Null(HostValue(key, "PrimaryDesignatedPortal", null));

                // Nothing listens on port 1, so the add throws with the unreachable-target code
                // instead of returning false.
                SanConfigException unreachable = Assert.Throws<SanConfigException>(() => iscsi.AddIScsiTargetPortal("127.0.0.1", 1, false));
                Assert.Equal(SanConfigException.ERR_SC_ISCSITARGETUNREACHABLE, unreachable.ErrorCode);

                // The service can be taken offline and brought back; it is online again before the
                // purge and still online after it.
                Assert.True(service.IsOnline());
                Assert.True(service.TakeOffline());
                Assert.False(service.IsOnline());
                Assert.True(service.BringOnline());

                Assert.True(iscsi.AddIScsiTargetPortal("127.0.0.1", port, false));
                Assert.True(iscsi.PurgeInitiatorConfiguration());
                Assert.Null(HostValue(key, "BackupDesignatedPortal", null));
                Assert.False(File.Exists(Path.Combine(k2.Station, "iSCSI", "portals")));
                Assert.True(service.IsOnline());
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion fails.
                target.Stop();
            }
        }

        [Fact]
        public void NewsClientSettingsAreWrittenAndRead()
        {
            // The two keys are created empty and given a few seconds to reach the host before the
            // proxy reads or writes under them.
            using (Registry.LocalMachine.CreateSubKey(NewsConfiguration.m_DSMKey)) { }
            using (Registry.LocalMachine.CreateSubKey(NewsConfiguration.m_pseudoKey)) { }
            Thread.Sleep(3500);
            INewsClientConfiguration news = k2.Get<INewsClientConfiguration>("NewsConfiguration");
            string dsm = "";
            int mode = -1;
            Assert.True(news.SetDSM("dsmhost"));
            Assert.True(news.GetDSM(ref dsm));
            Assert.Equal("dsmhost", dsm);
            Assert.True(news.SetMode(1));
            Assert.True(news.GetMode(ref mode));
            Assert.Equal(1, mode);
            // An empty second server is accepted; only FSM1 is checked, in the K2 manager's
            // registry key.
            Assert.True(news.SetDatabaseServers("fsmone", ""));
            Assert.Equal("fsmone", HostValue(K2RegistryMap.HMLMK2MANREGISTRY, "FSM1", "fsmone"));
        }

        [Fact]
        public void SanSummaryListsTheDevicesOfTheKnownSystem()
        {
            // A fresh id and a name built from it let the added System be found and removed
            // afterwards.
            string id = Guid.NewGuid().ToString();
            string name = "SanCfgTest" + id.Substring(0, 8);
            XmlDocument settings = new XmlDocument();
            settings.Load(Utils.sanConfigFile);
            XmlElement system = settings.CreateElement("System");
            system.SetAttribute("Name", name);
            system.SetAttribute("UniqueId", id);
            system.SetAttribute("Server", "localhost");
            // Adds a known system served by localhost to the configuration app's settings file.
            settings.SelectSingleNode("/Settings/KnownSystems").AppendChild(system);
            settings.Save(Utils.sanConfigFile);
            // The RAID stand-in's state is shared with the storage tests: it is put back afterwards.
            string raid = Path.Combine(k2.Station, "SanCom", "raid.xml");
            string savedRaid = File.Exists(raid) ? File.ReadAllText(raid) : null;
            try
            {
                // Two servers with priorities 0 and 1, a switch without configuration, and a
                // placeholder server whose configuration is empty.
                string san = "<SAN Label='" + name + "' UniqueId='" + id + "' SANType='K2SAN'>"
                    + "<Device DeviceType='K2Server' Hostname='localhost'><DeviceConfiguration><FileSystemServerConfiguration FSServerPriority='0'/></DeviceConfiguration></Device>"
                    + "<Device DeviceType='K2Server' Hostname='backup'><DeviceConfiguration><FileSystemServerConfiguration FSServerPriority='1'/></DeviceConfiguration></Device>"
                    + "<Device DeviceType='EthernetSwitch' Hostname='switch1'/>"          // a device that has no configuration
                    + "<Device DeviceType='K2Server' Hostname='[Server 3]'><DeviceConfiguration/></Device></SAN>";
                Assert.True(k2.Get<ISANServer>("SANServer").SaveSANConfigurationFile(san));
                Directory.CreateDirectory(Path.Combine(k2.Station, "SanCom"));
                File.WriteAllText(raid, "<Raid><Vendor Name='K2-RC2' ID='2'><Controller ID='0' PeerID='1' PeerStatus='0' IP='10.1.2.3'>"
                    + "<Disk Num='0'/><Lun Num='0' Bound='1' Type='1' Disks='0'/></Controller></Vendor></Raid>");
                // In the summary SANType is dropped, only the priority 0 server is marked primary,
                // the switch is kept, the '[Server 3]' entry is left out, and the RAID controller
                // is added with its IP as host name.
                string summary = k2.Get<ISANCfgMgr>("SANConfigMgr").GetConfiguration(id);
                Assert.Equal("<SAN Label=\"" + name + "\" UniqueId=\"" + id + "\">"
                    + "<Device DeviceType=\"K2Server\" Hostname=\"localhost\" PrimaryServer=\"True\" />"
                    + "<Device DeviceType=\"K2Server\" Hostname=\"backup\" PrimaryServer=\"False\" />"
                    + "<Device DeviceType=\"EthernetSwitch\" Hostname=\"switch1\" PrimaryServer=\"False\" />"
                    + "<Device DeviceType=\"RAID\" Hostname=\"10.1.2.3\" PrimaryServer=\"False\" /></SAN>", summary);

                // The SAN server does not answer: the copy that the configuration app keeps is read.
                system.SetAttribute("Server", "127.0.0.2");
                settings.Save(Utils.sanConfigFile);
                // The cached copy differs from the saved one only in its backup host name, so
                // finding cached shows that copy was read.
                File.WriteAllText(Path.Combine(Utils.sanConfigFileDir, name + ".xml"), san.Replace("Hostname='backup'", "Hostname='cached'"));
                Assert.Contains("Hostname=\"cached\"", k2.Get<ISANCfgMgr>("SANConfigMgr").GetConfiguration(id));
            }
            finally
            {
                settings.Load(Utils.sanConfigFile);
                XmlNode added = settings.SelectSingleNode("/Settings/KnownSystems/System[@UniqueId='" + id + "']");
                added.ParentNode.RemoveChild(added);
                settings.Save(Utils.sanConfigFile);
                File.Delete(Path.Combine(Utils.sanConfigFileDir, name + ".xml"));
                if (savedRaid != null)
                    File.WriteAllText(raid, savedRaid);
                else
                    File.Delete(raid);
            }
        }
    }
}
