/*
 * Sets up one shared station with folders, helper programs, a RAID description file and a
 * name-server entry, then opens remoting proxies to the StorageMgr and FileSystemMgr objects at
 * one TCP port. Each test reuses that station for as long as the K2Server fixture stays the same,
 * puts user credentials in the call context and drives the two managers. Results are checked
 * through the XML storage tree, raid.xml and files under the file system's config and data
 * folders. State carries over between tests: MakeFileSystem runs only once, and expansion adds
 * disks that later file-system tests still see.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Xml;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.SANConfig.SANCfgCommonInterface;
using IxmeZo.Utility.ServerUtil;
using IxmeZo.Utility.StorageUtility.StorageUtilSrvInterfaces;
using Xunit;

namespace K2Tools.Tests
{
    /// <summary>
    /// What StorageUtilSrv needs beside the K2Server.exe of the "K2Server" collection: in its station a RAID
    /// model and the file system software with nothing made on it, this machine as the file system
    /// server named in fsnameservers (as the server wizard writes it); in its working folder (bin/) C:\profile
    /// (microcode, CheckOSAN.exe), C:\logs and the system folder with FBWFMGR.exe.
    /// </summary>
    public class StorageUtilSrvStation
    {
        /// <summary>
        /// The fixture this station was built for; the test constructor compares it to decide
        /// whether to build a new station.
        /// </summary>
        public readonly K2ServerFixture K2;
        /// <summary>
        /// A folder named "C:" under the bin folder: tests write files under it and pass the same
        /// files to the server as C:\ paths, and they read the server's logs from it.
        /// </summary>
        public readonly string Station, Cvfs, Drive = Path.Combine(AppServerTests.Bin, "C:");
        public readonly IStorageMgr2 Storage;
        public readonly IFileSystemMgr2 FileSystem;
        /// <summary>
        /// Set by MakeFileSystem to the logical disk list, and null before that; each entry is a
        /// string array of label, drive, size, block size and LUN name.
        /// </summary>
        public ArrayList Disks;
        /// <summary>
        /// Null until MakeFileSystem has run, then the configuration text that CreateConfigFilesEx2
        /// returned; it serves as the made-once flag.
        /// </summary>
        public string MadeConfig;

        public StorageUtilSrvStation(K2ServerFixture k2)
        {
            K2 = k2;
            Station = k2.Station;
            Cvfs = k2.Cvfs;
            // The SAN's disks start as the cvlabel stand-in makes them, whatever another class's tests labelled or added.
            k2.InstallSnfs();
            string tools = Path.Combine(AppServerTests.Bin, "..", "stubs", "Windows", "Tools");
            // CreateDirectory does nothing for folders that exist, so building a second station
            // over the same folders works; microcode/v2 is the folder the microcode listing test
            // expects.
            foreach (string dir in new[] { Drive + "/logs", Drive + "/profile/microcode/v2", Drive + "/Windows/System32", Station + "/V:/media/default", Station + "/SanCom" })
                Directory.CreateDirectory(dir);
            // cp -p keeps the file mode so the copy stays executable; Run blocks until cp exits,
            // so the file is in place before any server call.
            Run("cp", "-p " + tools + "/FBWFMGR " + Drive + "/Windows/System32/FBWFMGR.exe");
            // A shell script that runs the CheckOSAN.exe from bin under mono with the same
            // arguments; WriteAllText makes it non-executable, hence the chmod that follows.
            File.WriteAllText(Drive + "/profile/CheckOSAN.exe", "#!/bin/sh\nexec mono \"" + AppServerTests.Bin + "/CheckOSAN.exe\" \"$@\"\n");
            Run("chmod", "+x " + Drive + "/profile/CheckOSAN.exe");
            // Three vendors. K2-RC2 has six disks, with LUN0 bound over disks 0–2 and LUN1 unbound
            // over 3–5. K2-RC5 has one bound LUN, and K2-RC6 has one disk with ModePages='0'. The
            // file is rewritten each time a station is built, but tests within one station change
            // it in place.
            File.WriteAllText(Path.Combine(Station, "SanCom/raid.xml"), "<Raid Seconds='2'>"
                + "<Vendor Name='K2-RC2' ID='2'><Controller ID='0' PeerID='1' PeerStatus='0' PrimarySlot='0' Microcode='0104' Enclosures='2'>"
                + "<Disk Num='0'/><Disk Num='1'/><Disk Num='2'/><Disk Num='3'/><Disk Num='4'/><Disk Num='5'/>"
                + "<Lun Num='0' Bound='1' Type='1' Disks='0 1 2'/><Lun Num='1' Bound='0' Disks='3 4 5'/></Controller></Vendor>"
                + "<Vendor Name='K2-RC5' ID='5'><Controller ID='0' PeerStatus='1'><Disk Num='0'/><Lun Num='0' Bound='1' Type='1' Disks='0'/></Controller></Vendor>"
                + "<Vendor Name='K2-RC6' ID='6'><Controller ID='0' PeerStatus='1'><Disk Num='0' ModePages='0'/><Lun Num='0' Bound='0' Disks='0'/></Controller></Vendor></Raid>");
            // Names this machine as the file system name server through the fixture's FSClient
            // object.
            k2.Get<IFileSystemClient>("FSClient").WriteFSNameserversFile(Environment.MachineName, "");

            int port;
            // Both proxies use this one port and differ only in object URI; GetObject only builds
            // a proxy, so the server is first reached by the first call on it.
            ChannelSettings.GetStorageUtilityChannelSettings("K2Tools.Tests", out port);
            Storage = (IStorageMgr2)Activator.GetObject(typeof(IStorageMgr2), "tcp://localhost:" + port + "/StorageMgr");
            FileSystem = (IFileSystemMgr2)Activator.GetObject(typeof(IFileSystemMgr2), "tcp://localhost:" + port + "/FileSystemMgr");
        }

        /// <summary>Makes the file system on the four unlabelled disks the cvlabel stand-in starts with, once.</summary>
        public void MakeFileSystem()
        {
            // The early return lets every file-system test call this first while the file system
            // is made only once per station.
            if (MadeConfig != null)
                return;
            // The disk list is kept in Disks so tests can inspect what the configuration was built
            // from.
            Disks = FileSystem.GetLogicalDisksInfo();
            MadeConfig = FileSystem.CreateConfigFilesEx2(true, 0, Disks, false, "", "", 0, 1, 1);
            // Builds the file system from the configuration just made, on localhost.
            FileSystem.CreateFileSystem(MadeConfig, "localhost", 0);
        }

        /// <summary>
        /// Appends one line per drive numbered first to first+count-1, each with size 2097152,
        /// block size 512 and a four-digit LUN name; AddDisks(5, 4) adds PhysicalDrive5 to
        /// PhysicalDrive8 with LUN0005 to LUN0008.
        /// </summary>
        public void AddDisks(int first, int count)
        {
            for (int n = first; n < first + count; n++)
                File.AppendAllText(Path.Combine(Station, "SNFS", "disks"), "PhysicalDrive" + n + " 2097152 512 LUN" + n.ToString("0000") + " -\n");
        }

        /// <summary>
        /// With no xpath this returns the whole file text. Otherwise the xpath is taken relative to
        /// the root Raid element and must select an attribute, since only then is the node's Value
        /// non-null; a path that matches nothing throws NullReferenceException.
        /// </summary>
        public string Raid(string xpath = null)
        {
            string path = Path.Combine(Station, "SanCom", "raid.xml");
            if (xpath == null)
                return File.ReadAllText(path);
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc.DocumentElement.SelectSingleNode(xpath).Value;
        }

        static void Run(string program, string args)
        {
            // Starts the program directly without a shell and waits for it; the exit code is not
            // checked.
            Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false }).WaitForExit();
        }
    }

    // StorageUtilSrv's StorageMgr and FileSystemMgr, served by K2Server.exe and driven over TCP remoting
    // as StorageUtility and SANConfigApp drive them
    [Collection("K2Server")]
    public class StorageUtilSrvTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the station is kept in a static field to
        /// share it across them.
        /// </summary>
        static StorageUtilSrvStation s_station;
        readonly StorageUtilSrvStation h;

        public StorageUtilSrvTests(K2ServerFixture k2)
        {
            // The lock keeps parallel constructors from building two stations; a different fixture
            // instance causes a rebuild.
            lock (typeof(StorageUtilSrvTests))
            {
                if (s_station == null || s_station.K2 != k2)
                    s_station = new StorageUtilSrvStation(k2);
                h = s_station;
            }
            // Set in every constructor because the data travels with each remoting call and one
            // test removes it; without it the server throws AuthenticationException.
            CallContext.SetData("UserCredentials", new UserCredentials("root", "secret", ".", false));
        }

        XmlDocument Tree()
        {
            // Initialize comes before PopulateStorageTree so the tree reflects raid.xml as it
            // stands after earlier steps.
            h.Storage.Initialize();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(h.Storage.PopulateStorageTree());
            return doc;
        }

        static XmlNodeList Select(XmlDocument doc, string xpath)
        {
            // The tree's elements are in the x-schema:#Schema1 namespace, so every xpath must use
            // the ns prefix.
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ns", "x-schema:#Schema1");
            return doc.SelectNodes(xpath, ns);
        }

        void WaitForStatus(long token)
        {
            int complete = 0, percent = 0;
            // Polls at most 50 times, 200 ms apart (about 10 s), stopping once complete is
            // non-zero; a timeout fails on the first assert.
            for (int i = 0; i < 50 && complete == 0; i++)
            {
                Thread.Sleep(200);
                h.Storage.GetStatus(token, out complete, out percent);
            }
            Assert.Equal(1, complete);
            Assert.Equal(100, percent);
        }

        [Fact]
        public void RaidTreeShowsVendorsControllersLunsAndDisks()
        {
            XmlDocument doc = Tree();
            Assert.Equal(3, Select(doc, "/ns:Data/ns:Vendor").Count);
            // Type='1' in raid.xml appears as 'RAID 5' and PeerStatus='0' as 'Online'; the three
            // disks are those of LUN0.
            XmlNodeList lun = Select(doc, "//ns:Vendor[@VendorName='K2-RC2']/ns:Controller[@ControllerName='Controller0' and @PeerStatus='Online']/ns:Bound/ns:Lun[@LunName='LUN0' and @BindingType='RAID 5']/ns:Disk");
            Assert.Equal(3, lun.Count);
            Assert.Equal(3, Select(doc, "//ns:Vendor[@VendorName='K2-RC2']//ns:Unbound/ns:Disk").Count);
            // K2-RC5's one LUN is named RANK0 in the tree, not LUN0.
            Assert.Equal(1, Select(doc, "//ns:Vendor[@VendorName='K2-RC5']//ns:Lun[@LunName='RANK0']").Count);
        }

        [Fact]
        public void BindAndUnbindALunFollowingItsStatus()
        {
            long token = -1;
            // Binds LUN1 from Disk3 and Disk4 only, so Disk5 stays unbound; the server fills token
            // for status polling.
            h.Storage.BindLun("K2-RC2", "Controller0", 1, new ArrayList { "Disk3", "Disk4" }, 1, 1, 1, ref token);
            WaitForStatus(token);
            XmlDocument doc = Tree();
            Assert.Equal(2, Select(doc, "//ns:Vendor[@VendorName='K2-RC2']//ns:Lun[@LunName='LUN1']/ns:Disk").Count);
            Assert.Equal("Disk5", Select(doc, "//ns:Vendor[@VendorName='K2-RC2']//ns:Unbound/ns:Disk")[0].Attributes["DiskName"].Value);
            // Binding LUN1 again, here with Disk0, which LUN0 holds, throws.
            Assert.Throws<Exception>(() => h.Storage.BindLun("K2-RC2", "Controller0", 1, new ArrayList { "Disk0" }, 1, 1, 1, ref token));

            // Unbinding returns all three disks to unbound, which restores the start state for
            // later tests on this station.
            h.Storage.Unbind("K2-RC2", "Controller0", 1, out token);
            WaitForStatus(token);
            Assert.Equal(3, Select(Tree(), "//ns:Vendor[@VendorName='K2-RC2']//ns:Unbound/ns:Disk").Count);
            Assert.Throws<Exception>(() => h.Storage.BindLun("K2-RC2", "Controller0", 1, new ArrayList { "Disk3", "Disk5" }, 1, 1, 1, ref token));   // the disks differ from the LUN's after the first
        }

        [Fact]
        public void IdentifyAndStopIdentifyingLunsAndDisks()
        {
            // Called directly because no Tree call precedes the identify calls.
            h.Storage.Initialize();
            h.Storage.IdentifyLun("K2-RC5", "Controller0", "RANK0");
            // Identifying sets Ident to 1 on the LUN in raid.xml, which Raid reads back as an
            // attribute value.
            Assert.Equal("1", h.Raid("Vendor[@Name='K2-RC5']//Lun/@Ident"));
            h.Storage.StopIdentifyLun("K2-RC5", "Controller0", "RANK0");
            h.Storage.IdentifyDisks("K2-RC2", "Controller0", new ArrayList { "Disk1", "Disk2" });
            Assert.Equal("1", h.Raid("Vendor[@Name='K2-RC2']//Disk[@Num='2']/@Ident"));
            h.Storage.StopIdentifyDisks("K2-RC2", "Controller0", new ArrayList { "Disk1", "Disk2" });
            // After both stops, no element in the file keeps Ident set to 1.
            Assert.DoesNotContain("Ident=\"1\"", h.Raid());
        }

        [Fact]
        public void ControllerMaintenance()
        {
            h.Storage.Initialize();
            // Written under Drive and loaded through the matching C:\profile path.
            File.WriteAllText(Path.Combine(h.Drive, "profile/microcode/RC2_0105.bin"), "microcode");
            h.Storage.LoadControllerMicrocode("K2-RC2", "Controller0", @"C:\profile\microcode\RC2_0105.bin");
            // The tree shows the version as the file name without .bin.
            Assert.Contains("PrimaryMicrocodeVersion=\"RC2_0105\"", h.Storage.PopulateStorageTree());
            Assert.Throws<Exception>(() => h.Storage.LoadControllerMicrocode("K2-RC2", "Controller0", @"C:\profile\microcode\none.bin"));

            // GetProgress is polled until nothing is executing; there is no bound on the loop, so
            // a stuck load hangs the test.
            h.Storage.LoadControllerMicrocodeEx("K2-RC2", "Controller0", @"C:\profile\microcode\RC2_0105.bin", 2);
            int total, executing, normal, abnormal, percent;
            do
                h.Storage.GetProgress("K2-RC2", "Controller0", 2, out total, out executing, out normal, out abnormal, out percent);
            while (executing > 0);
            // Expects two items in total, both finished normally, none abnormally, at 100 percent.
            Assert.Equal(new[] { 2, 2, 0, 100 }, new[] { total, normal, abnormal, percent });

            // Disk firmware from the same file shows in the tree as DiskFirmware.
            h.Storage.LoadDiskFirmware("K2-RC2", "Controller0", @"C:\profile\microcode\RC2_0105.bin", 255);
            Assert.Contains("DiskFirmware=\"RC2_0105\"", h.Storage.PopulateStorageTree());

            // Rolling update: the peer is up, the primary is disabled and the peer takes its slot.
            Assert.True(h.Storage.CheckControllerUp("K2-RC2", "Controller0", 0));
            int slot;
            h.Storage.GetControllerSlot("K2-RC2", "Controller0", out slot, 1);
            Assert.Equal(0, slot);
            h.Storage.DisableController("K2-RC2", "Controller0", slot);
            Assert.False(h.Storage.CheckControllerUp("K2-RC2", "Controller0", 0));
            h.Storage.GetControllerSlot("K2-RC2", "Controller0", out slot, 1);
            Assert.Equal(1, slot);
            // After the reboot the primary reports up again, which leaves the controller usable
            // for later steps.
            h.Storage.RebootControllerAndWait("K2-RC2", "Controller0", 0);
            Assert.True(h.Storage.CheckControllerUp("K2-RC2", "Controller0", 0));

            // The dump goes to logs/Controller0_dump.txt under Drive and includes the microcode
            // loaded above.
            h.Storage.GetControllerDump("K2-RC2", "Controller0");
            Assert.Contains("Microcode=\"RC2_0105\"", File.ReadAllText(Path.Combine(h.Drive, "logs/Controller0_dump.txt")));

            uint a, b, c;
            // a, b and c are reused: first for the SNMP values, then for the network values.
            h.Storage.SetSnmpProperties("K2-RC2", "Controller0", 1, 10, 20, 30);
            h.Storage.GetSnmpProperties("K2-RC2", "Controller0", 1, out a, out b, out c);
            Assert.Equal(new uint[] { 10, 20, 30 }, new[] { a, b, c });
            h.Storage.SetNetworkProperties("K2-RC2", "Controller0", 0, 1, 2, 3);
            h.Storage.GetNetworkProperties("K2-RC2", "Controller0", 0, out a, out b, out c);
            Assert.Equal(new uint[] { 1, 2, 3 }, new[] { a, b, c });

            // K2-RC6's disk starts with ModePages='0', so the check throws COMException until
            // SetDiskModePages is called; on K2-RC2 the same check throws a plain Exception.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => h.Storage.CheckDiskModePages("K2-RC6", "Controller0", 0));
            h.Storage.SetDiskModePages("K2-RC6", "Controller0", 0);
            h.Storage.CheckDiskModePages("K2-RC6", "Controller0", 0);
            Assert.Throws<Exception>(() => h.Storage.CheckDiskModePages("K2-RC2", "Controller0", 0));

            // A controller whose ID is 1 is checked by that ID, not by its place in the controller list.
            string raidFile = Path.Combine(h.Station, "SanCom", "raid.xml");
            XmlDocument raid = new XmlDocument();
            raid.Load(raidFile);
            // The ID is set to 1 and saved, checked through Controller1, then set back to 0 and
            // saved so later tests see the file as built; the restore is skipped if the check
            // throws.
            XmlElement rc6 = (XmlElement)raid.SelectSingleNode("Raid/Vendor[@Name='K2-RC6']/Controller");
            rc6.SetAttribute("ID", "1");
            raid.Save(raidFile);
            h.Storage.CheckDiskModePages("K2-RC6", "Controller1", 0);
            rc6.SetAttribute("ID", "0");
            raid.Save(raidFile);
        }

        [Fact]
        public void MicrocodeFilesAndFoldersAreListed()
        {
            File.WriteAllText(Path.Combine(h.Drive, "profile/microcode/v2/disk.fw"), "firmware");
            ArrayList files, folders;
            h.Storage.GetMicrocodeFiles(out files, out folders);
            // Folders come back as C:\ paths; files is not checked here.
            Assert.Equal(new ArrayList { @"C:\profile\microcode\v2" }, folders);
            h.Storage.OpenFolder(@"C:\profile\microcode\v2", out files, out folders);
            Assert.Equal(new ArrayList { @"C:\profile\microcode\v2\disk.fw" }, files);
        }

        [Fact]
        public void MakeAFileSystemOnTheLabelledDisks()
        {
            // May reuse the file system an earlier test made; Disks is set only on the first call,
            // so its count stays 4.
            h.MakeFileSystem();
            // Labels start at K2Disk0 while drive numbering starts at PhysicalDrive1.
            Assert.Equal(new[] { "K2Disk0", "PhysicalDrive1", "1048576", "512", "LUN0001" }, (string[])h.Disks[0]);
            Assert.Equal(4, h.Disks.Count);
            Assert.Contains("EnforceACLs\t\t\tYes", h.MadeConfig);
            Assert.Contains("Node K2Disk3 3", h.MadeConfig);
            Assert.Contains("Node K2Disk3 3", File.ReadAllText(Path.Combine(h.Cvfs, "config", "default.cfg")));
            // Lists the file system 'default' in fsmlist.
            Assert.StartsWith("default . 0", File.ReadAllText(Path.Combine(h.Cvfs, "config", "fsmlist")));
            Assert.StartsWith("K2Disk0\tPhysicalDrive1\t1048576", File.ReadAllText(Path.Combine(h.Cvfs, "config", "cvlabels")));
            Assert.Contains("SNFS \"K2Disk3\"", h.FileSystem.GetCurDriveLabels());
            // The file system's disk list holds the four labels, one per line.
            Assert.Equal("K2Disk0\nK2Disk1\nK2Disk2\nK2Disk3\n", File.ReadAllText(Path.Combine(h.Cvfs, "data", "default", "disks")));

            // The older forms give the same disks and groups.
            Assert.Contains("Node K2Disk3 3", h.FileSystem.CreateConfigFiles(false, 0, h.FileSystem.GetLogicalDisksInfo(), false, "", "", 0));
            Assert.Contains("Node K2Disk3 3", h.FileSystem.CreateConfigFilesEx(false, false, 0, h.FileSystem.GetLogicalDisksInfo(), false, "", ""));
        }

        [Fact]
        public void CheckAndReinitializeTheFileSystem()
        {
            h.MakeFileSystem();
            // Returns a text report; afterwards the fsm file for 'default' reads "started".
            string check = h.FileSystem.CheckFileSystem();
            Assert.Contains("Disk K2Disk3: label found.", check);
            Assert.Contains("'default': 0 error(s) found.", check);
            Assert.Equal("started\n", File.ReadAllText(Path.Combine(h.Cvfs, "data", "default", "fsm")));
            // Reinitializing writes cvmkfs_result.log under Drive's logs folder.
            h.FileSystem.ReinitializeFS();
            Assert.Contains("successfully created", File.ReadAllText(Path.Combine(h.Drive, "logs/cvmkfs_result.log")));
        }

        [Fact]
        public void ConfigFileAndParameters()
        {
            h.MakeFileSystem();
            Assert.True(h.FileSystem.SetFileSystemParameter("MaxConnections", "64"));
            string value;
            Assert.True(h.FileSystem.GetFileSystemParameter("MaxConnections", out value));
            Assert.Equal("64", value);
            // A pool already above twice the connections is not shrunk below that.
            Assert.True(h.FileSystem.SetFileSystemParameter("ThreadPoolSize", "200"));
            Assert.True(h.FileSystem.SetFileSystemParameter("MaxConnections", "80"));
            Assert.True(h.FileSystem.GetFileSystemParameter("ThreadPoolSize", out value));
            // With MaxConnections at 80, ThreadPoolSize goes from 200 to 160, twice the
            // connections.
            Assert.Equal("160", value);
            // An unknown key makes the setter return false.
            Assert.False(h.FileSystem.SetFileSystemParameter("NoSuchKey", "1"));

            string cfg = h.FileSystem.GetCnfgFile();
            // SetCnfgFile keeps the previous text as default_0.cfg.keep, which the next assert
            // compares with the original.
            h.FileSystem.SetCnfgFile(cfg.Replace("InodeCacheSize\t\t32768", "InodeCacheSize\t\t65536"));
            Assert.Contains("InodeCacheSize\t\t65536", h.FileSystem.GetCnfgFile());
            Assert.Equal(cfg, File.ReadAllText(Path.Combine(h.Cvfs, "config", "default_0.cfg.keep")));

            // A disk block with an empty Status is dropped; the blocks after it are still read whole.
            string good = h.FileSystem.GetCnfgFile();
            // The configuration uses CRLF line ends, so the match must include \r\n to blank the
            // Status line.
            h.FileSystem.SetCnfgFile(good.Replace("[Disk K2Disk0]\r\nStatus UP", "[Disk K2Disk0]\r\nStatus"));
            Assert.True(h.FileSystem.SetFileSystemParameter("MaxConnections", "80"));
            Assert.Contains("[Disk K2Disk1]\r\nStatus UP", h.FileSystem.GetCnfgFile());
            // Puts the unmodified configuration back for later tests on this station.
            h.FileSystem.SetCnfgFile(good);
        }

        [Fact]
        public void ExpandByBandwidthThenByCapacity()
        {
            h.MakeFileSystem();
            // Adds PhysicalDrive5 to PhysicalDrive8 beside the four disks already labelled.
            h.AddDisks(5, 4);
            ArrayList newDisks = new ArrayList();
            // newDisks is filled by reference, and labels continue from K2Disk4; true selects the
            // bandwidth path used next.
            Assert.StartsWith("K2Disk4\tPhysicalDrive5\t1048576", h.FileSystem.CreateNewLabelFile(ref newDisks, true));
            Assert.Contains("SNFS \"K2Disk7\"", h.FileSystem.LabelDrivesFromFile());
            string old = h.FileSystem.GetCnfgFile();
            // Bandwidth expansion adds the new disks as nodes of the existing group, up to
            // K2Disk7.
            string wider = h.FileSystem.CreateCnfgFileForBWExpansion(newDisks);
            Assert.Contains("Node K2Disk7 7", wider);
            // The old configuration is saved as a backup before ExpandFsEx applies the wider one.
            h.FileSystem.WriteBackupConfigFileToDisk(old);
            Assert.Contains("File system 'default' was modified.", h.FileSystem.ExpandFsEx(old, wider));
            Assert.Contains("K2Disk7", File.ReadAllText(Path.Combine(h.Cvfs, "data", "default", "disks")));

            // A disk without a label makes cvupdatefs fail: the configuration goes back as it was.
            Assert.Throws<Exception>(() => h.FileSystem.ExpandFsEx(wider, wider.Replace("[Disk K2Disk7]", "[Disk K2Disk99]\r\nStatus UP\r\nType DiskType0\r\n\r\n[Disk K2Disk7]")));
            Assert.Equal(wider, h.FileSystem.GetCnfgFile());

            // Adds PhysicalDrive9 to PhysicalDrive16; newDisks is refilled by reference, and
            // labels run to K2Disk15.
            h.AddDisks(9, 8);
            Assert.Contains("K2Disk15\tPhysicalDrive16\t2097152", h.FileSystem.CreateNewLabelFile(ref newDisks, false));
            h.FileSystem.LabelDrivesFromFile();
            string more = h.FileSystem.CreateCnfgFileForCapacityExpansion(newDisks);
            // Capacity expansion puts the new disks in a new stripe group rather than widening the
            // old one.
            Assert.Contains("[StripeGroup VStripe1]", more);
            // ExpandFS takes no configuration, so the new one must be written to disk first.
            h.FileSystem.WriteNewConfigFileToDisk(more);
            Assert.Contains("was modified", h.FileSystem.ExpandFS());
            Assert.Contains("K2Disk15", File.ReadAllText(Path.Combine(h.Cvfs, "data", "default", "disks")));
        }

        [Fact]
        public void SearchAndDeleteUnreferencedFilesAndMovies()
        {
            AppServerTests.AddClip(h.Station, "default", "Known", true, true, "k.mpg");
            AppServerTests.AddClip(h.Station, "default", "Orphan", false, true, "o.mpg");
            AppServerTests.AddClip(h.Station, "default", "NoFolder", true, false);
            // Of the three clips, only Orphan counts as an unreferenced file, and its .cmf folder
            // is removed by the delete.
            Assert.Equal(1, h.FileSystem.SearchUnreferencedFiles());
            Assert.Contains("1 unreferenced files out of 1 have been deleted.", h.FileSystem.DeleteUnreferencedFiles());
            Assert.False(Directory.Exists(Path.Combine(h.Station, "V:/media/default/Orphan.cmf")));
            // NoFolder counts as an unreferenced movie, and deleting it drops it from
            // AssetTable.txt.
            Assert.Equal(1, h.FileSystem.SearchUnreferencedMovies());
            Assert.Contains("1 unreferenced movies out of 1 have been deleted.", h.FileSystem.DeleteUnreferencedMovies());
            Assert.DoesNotContain("NoFolder", File.ReadAllText(Path.Combine(h.Station, "AssetTable.txt")));

            CallContext.FreeNamedDataSlot("UserCredentials");
            // Without credentials in the call context the server rejects the call; the next test's
            // constructor sets them again.
            Assert.Throws<AuthenticationException>(() => h.FileSystem.SearchUnreferencedFiles());
        }

        [Fact]
        public void WriteFilterIsSetForTheNextSession()
        {
            Assert.False(h.FileSystem.IsWriteFilterEnabled());
            h.FileSystem.SetWriteFilter(true);
            string state = Path.Combine(h.Station, "FBWF", "state");
            // The state file holds the current setting and then the next session's setting.
            Assert.Equal("disabled enabled\n", File.ReadAllText(state));
            IDevice machine = h.K2.Get<IDevice>("SANDevice");
            // Rebooting through the fixture's SANDevice makes the next-session setting current.
            machine.Reboot();
            Assert.True(h.FileSystem.IsWriteFilterEnabled());
            h.FileSystem.SetWriteFilter(false);
            Assert.Equal("enabled disabled\n", File.ReadAllText(state));
            machine.Reboot();   // the filter is shared with MxClientInterface's tests: off again
        }
    }
}
