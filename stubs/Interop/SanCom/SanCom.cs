// Stand-in for the RAID controllers' COM library (Interop.SanCom), which is not here.
// The controllers are a small RAID model kept in an XML state file: vendors, controllers,
// disks and LUNs with their states. Binding, unbinding, identifying, microcode loads and the
// other controller calls change that file; progress follows the clock. The file is
// $K2_STATION/SanCom/raid.xml (station/ beside bin/ by default); a missing file is created
// with one dual-controller K2-RC2 and one single-controller K2-RC6 system.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Interop.SanCom
{
	public enum IdentLunMethod { LED = 1 }
	public enum PrimaryOrSecondary { Secondary = 0, Primary = 1 }
	public enum ControllerStates { CTRLSTATUS_ONLINE = 0, CTRLSTATUS_MISSING = 1, CTRLSTATUS_FAILED = 2 }
	public enum LUNSTATUS_Identify { STAT_ONLINE = 0, STAT_OFFLINE, STAT_CRITICAL, STAT_MISSING, STAT_DEGRADED, STAT_BINDING, STAT_REBUILDING, STAT_INIT_ING, STAT_CC_ING, STAT_RE_INIT }
	// The bind types the Storage Utility passes to Bind.
	public enum RaidType { RAID_TYPE_RAID5 = 1, RAID_TYPE_MIRROR = 3, RAID_TYPE_STRIPED = 4, RAID_TYPE_RAID3 = 5, RAID_TYPE_HOTSPARE = 6, RAID_TYPE_RAID6 = 8 }
	public enum DriveState { DRIVESTAT_ONLINE = 0, DRIVESTAT_OFFLINE, DRIVESTAT_MISSING, DRIVESTAT_SWFAIL, DRIVESTAT_HOTSPARE, DRIVESTAT_BEFAIL, DRIVESTAT_INIT_ING }
	public enum SpareTypes { DISK_TYPE = 0, HOT_SPARE = 1 }
	public enum DownloadType { NO_VERIFY = 0 }

	public interface IDiskUtil
	{
		void Init(int nVendorIndex);
		void getVendorID(out int id);
		void getVendorName(out string name);
		void getNumOfSPs(out short num);
		void getSPMap(int[] map);
		void GetStartSpID(out int id);
		void GetControllerPrimaryID(int ctrl, out int id);
		void GetControllerPeerID(int ctrl, out int id);
		void GetPeerControllerStatus(int ctrl, out int status);
		void GetMicrocodeVersion(int ctrl, out string version);
		void GetSerialNumber(int ctrl, out string serial);
		void GetControllerSlot(int ctrl, out int slot, out string slotText, int primary);
		void GetControllerIPAddress(int ctrl, out string ip, int primary);
		void GetLunAttributes(int ctrl, int lun, out int raidType, out int state, out double percent);
		void GetNumLunsPerRank(int ctrl, int lun, out int num, out object rankLuns);
		void GetDiskVendorID(int ctrl, int disk, out string value);
		void GetDiskProductID(int ctrl, int disk, out string value);
		void GetDiskProductRev(int ctrl, int disk, out string value);
		void GetDiskSerialNum(int ctrl, int disk, out string value);
		void GetDiskCapacity(int ctrl, int disk, out int value);
		void GetDiskState(int ctrl, int disk, out int value);
		void IdentLun(int ctrl, int lun, int method);
		void IdentDisk(int ctrl, int disk, int on);
		void CheckControllerUp(int ctrl, int tries, int primary);
		void ForceRebuild(int ctrl, int disk);
		void RebootControllerAndWait(int ctrl, int primary);
		void DisableController(int ctrl, int slot);
		void DisableControllerForExtraction(int ctrl, int slot);
		void DisableDrive(int ctrl, int disk);
		void CheckDiskSettings(int ctrl, int disk);
		void RestoreDiskSettings(int disk);
		void LoadDiskXml();
		void LoadRaidMicrocodeInband(int ctrl, string file, int downloadType);
		void DownloadDiskFirmware(int ctrl, int disk, string file);
		void GetControllerDump(int ctrl);
		void GetProgress(int ctrl, int opType, out int total, out int executing, out int normalEnd, out int abnormalEnd, out int percent);
		void GetSnmpProperties(int ctrl, int slot, out uint ip1, out uint ip2, out uint ip3);
		void SetSnmpProperties(int ctrl, int slot, uint ip1, uint ip2, uint ip3);
		void GetNetworkProperties(int ctrl, int slot, out uint ip, out uint subnet, out uint gateway);
		void SetNetworkProperties(int ctrl, int slot, uint ip, uint subnet, uint gateway);
	}

	public interface ILuns : IEnumerable
	{
		int Count { get; }
	}

	public interface Luns : ILuns { }

	public interface ILun
	{
		void GetSPNum(out int ctrl);
		void IsBinding(out int binding);
		void IsBound(out int bound);
		void GetLunNum(out int num);
		void GetNumDrives(out int num);
		void GetBindingState(out int state);
		void GetType(out int type);
		void GetName(out string name);
		void GetLunInfo(out int num, out int ctrl, out int numDisks, out object disks);
		void CheckStatus(out int complete, out int percent);
		void Bind(int bindType, Array disks, int fullBind, int sysType);
		void Unbind();
		void SetBound(int bound);
	}

	/// <summary>The RAID state file; every call loads it, and changes are saved at once.</summary>
	internal static class RaidState
	{
		internal const int E_INVALID_COMMAND = unchecked((int)0x80040201);
		internal const int E_INVALID_LUN = unchecked((int)0x80040202);
		internal const int E_INVALID_ADAPTER = unchecked((int)0x8004027E);
		static readonly object s_lock = new object();

		internal static string FilePath
		{
			get
			{
				string station = Environment.GetEnvironmentVariable("K2_STATION");
				if (string.IsNullOrEmpty(station))
					station = Path.Combine(Path.GetDirectoryName(typeof(RaidState).Assembly.Location), "../station");
				return Path.Combine(station, "SanCom/raid.xml");
			}
		}

		internal delegate object Action(XmlDocument doc);

		/// <summary>Runs one call against the state file and saves it when the call changed it.</summary>
		internal static object Use(bool save, Action action)
		{
			lock (s_lock)
			{
				string path = FilePath;
				XmlDocument doc = new XmlDocument();
				if (File.Exists(path))
					doc.Load(path);
				else
				{
					doc.LoadXml(DefaultModel);
					save = true;
				}
				object result = action(doc);
				if (save)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
					doc.Save(path);
				}
				return result;
			}
		}

		const string DefaultModel =
			"<Raid Seconds='4'>" +
			"<Vendor Name='K2-RC2' ID='2'><Controller ID='0' PeerID='1' PeerStatus='0' PrimarySlot='0' Serial='RC2-0001' Microcode='0104' IP='127.0.0.1' PeerIP='127.0.0.1' Enclosures='2'>" +
			"<Disk Num='0'/><Disk Num='1'/><Disk Num='2'/><Disk Num='3'/><Disk Num='4'/><Disk Num='5'/><Disk Num='6'/><Disk Num='7'/>" +
			"<Lun Num='0' Bound='1' Type='1' Disks='0 1 2 3'/><Lun Num='1' Bound='0' Disks='4 5 6 7'/></Controller></Vendor>" +
			"<Vendor Name='K2-RC6' ID='6'><Controller ID='0' PeerStatus='1' PrimarySlot='0' Serial='RC6-0001' Microcode='0200' IP='127.0.0.1' Enclosures='1'>" +
			"<Disk Num='0'/><Disk Num='1'/><Disk Num='2'/><Disk Num='3'/><Lun Num='0' Bound='0' Disks='0 1 2 3'/></Controller></Vendor>" +
			"</Raid>";

		internal static string Attr(XmlElement e, string name, string def)
		{
			return e.HasAttribute(name) ? e.GetAttribute(name) : def;
		}

		internal static int Int(XmlElement e, string name, int def)
		{
			return e.HasAttribute(name) ? Convert.ToInt32(e.GetAttribute(name)) : def;
		}

		internal static XmlElement Vendor(XmlDocument doc, int index)
		{
			XmlNodeList vendors = doc.DocumentElement.SelectNodes("Vendor");
			if (index < 0 || index >= vendors.Count)
				throw new COMException("Failed to load the library.", unchecked((int)0x80040106));
			return (XmlElement)vendors[index];
		}

		internal static XmlElement Controller(XmlDocument doc, int vendor, int ctrl)
		{
			XmlElement c = (XmlElement)Vendor(doc, vendor).SelectSingleNode("Controller[@ID='" + ctrl + "']");
			if (c == null)
				throw new COMException("Invalid adapter.", E_INVALID_ADAPTER);
			return c;
		}

		internal static XmlElement Disk(XmlDocument doc, int vendor, int ctrl, int disk)
		{
			XmlElement d = (XmlElement)Controller(doc, vendor, ctrl).SelectSingleNode("Disk[@Num='" + disk + "']");
			if (d == null)
				throw new COMException("Invalid disk number " + disk + ".", E_INVALID_COMMAND);
			return d;
		}

		internal static XmlElement Lun(XmlDocument doc, int vendor, int ctrl, int lun)
		{
			XmlElement l = (XmlElement)Controller(doc, vendor, ctrl).SelectSingleNode("Lun[@Num='" + lun + "']");
			if (l == null)
				throw new COMException("Invalid LUN number.", E_INVALID_LUN);
			return l;
		}

		/// <summary>Percent of a timed operation started at the ticks in the attribute.</summary>
		internal static int Elapsed(XmlElement e, string startAttr)
		{
			long start = Convert.ToInt64(Attr(e, startAttr, "0"));
			double seconds = Convert.ToDouble(Attr(e.OwnerDocument.DocumentElement, "Seconds", "4"));
			double pct = (DateTime.Now.Ticks - start) / (seconds * TimeSpan.TicksPerSecond) * 100.0;
			return (int)Math.Max(0, Math.Min(100, pct));
		}

		internal static int[] Disks(XmlElement lun)
		{
			string[] parts = Attr(lun, "Disks", "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			int[] disks = new int[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				disks[i] = Convert.ToInt32(parts[i]);
			return disks;
		}

		internal static void SetDisks(XmlElement lun, ICollection disks)
		{
			string s = "";
			foreach (int d in disks)
				s += (s.Length > 0 ? " " : "") + d;
			lun.SetAttribute("Disks", s);
		}

		/// <summary>Ends a bind or unbind whose time is up.</summary>
		internal static void Settle(XmlElement lun)
		{
			if (lun.HasAttribute("BindStart") && Elapsed(lun, "BindStart") >= 100)
			{
				lun.RemoveAttribute("BindStart");
				lun.SetAttribute("Binding", "0");
			}
		}
	}

	public class DiskUtil : IDiskUtil, Luns
	{
		int m_vendor = -1;

		void Check()
		{
			if (m_vendor < 0)
				throw new COMException("Failed to initialize.", unchecked((int)0x80040108));
		}

		XmlElement Ctrl(XmlDocument doc, int ctrl) { Check(); return RaidState.Controller(doc, m_vendor, ctrl); }
		XmlElement DiskOf(XmlDocument doc, int ctrl, int disk) { Check(); return RaidState.Disk(doc, m_vendor, ctrl, disk); }
		string Read(int ctrl, int disk, string name, string def)
		{
			return (string)RaidState.Use(false, delegate(XmlDocument doc) { return RaidState.Attr(DiskOf(doc, ctrl, disk), name, def); });
		}
		string ReadCtrl(int ctrl, string name, string def)
		{
			return (string)RaidState.Use(false, delegate(XmlDocument doc) { return RaidState.Attr(Ctrl(doc, ctrl), name, def); });
		}
		void Write(int ctrl, string name, string value)
		{
			RaidState.Use(true, delegate(XmlDocument doc) { Ctrl(doc, ctrl).SetAttribute(name, value); return null; });
		}

		/// <summary>Attaches this object to the vendor at the index in the RAID; throws when there is none.</summary>
		public void Init(int nVendorIndex)
		{
			RaidState.Use(false, delegate(XmlDocument doc) { return RaidState.Vendor(doc, nVendorIndex); });
			m_vendor = nVendorIndex;
		}

		public void getVendorID(out int id)
		{
			Check();
			id = (int)RaidState.Use(false, delegate(XmlDocument doc) { return RaidState.Int(RaidState.Vendor(doc, m_vendor), "ID", 0); });
		}

		public void getVendorName(out string name)
		{
			Check();
			name = (string)RaidState.Use(false, delegate(XmlDocument doc) { return RaidState.Vendor(doc, m_vendor).GetAttribute("Name"); });
		}

		public void getNumOfSPs(out short num)
		{
			Check();
			num = (short)(int)RaidState.Use(false, delegate(XmlDocument doc) { return RaidState.Vendor(doc, m_vendor).SelectNodes("Controller").Count; });
		}

		public void getSPMap(int[] map)
		{
			Check();
			RaidState.Use(false, delegate(XmlDocument doc)
			{
				int i = 0;
				foreach (XmlElement c in RaidState.Vendor(doc, m_vendor).SelectNodes("Controller"))
					if (i < map.Length)
						map[i++] = RaidState.Int(c, "ID", 0);
				return null;
			});
		}

		public void GetStartSpID(out int id)
		{
			int[] map = new int[1];
			getSPMap(map);
			id = map[0];
		}

		public void GetControllerPrimaryID(int ctrl, out int id) { id = Convert.ToInt32(ReadCtrl(ctrl, "ID", "0")); }

		public void GetControllerPeerID(int ctrl, out int id)
		{
			string peer = ReadCtrl(ctrl, "PeerID", "");
			if (peer.Length == 0)
				throw new COMException("The controller has no peer.", RaidState.E_INVALID_ADAPTER);
			id = Convert.ToInt32(peer);
		}

		public void GetPeerControllerStatus(int ctrl, out int status) { status = Convert.ToInt32(ReadCtrl(ctrl, "PeerStatus", "1")); }
		public void GetMicrocodeVersion(int ctrl, out string version) { version = ReadCtrl(ctrl, "Microcode", ""); }
		public void GetSerialNumber(int ctrl, out string serial) { serial = ReadCtrl(ctrl, "Serial", ""); }

		/// <summary>Slots 0 and 1 hold the two controllers; PrimarySlot says which one is primary.</summary>
		public void GetControllerSlot(int ctrl, out int slot, out string slotText, int primary)
		{
			int primarySlot = Convert.ToInt32(ReadCtrl(ctrl, "PrimarySlot", "0"));
			slot = primary == (int)PrimaryOrSecondary.Primary ? primarySlot : 1 - primarySlot;
			slotText = slot.ToString();
		}

		public void GetControllerIPAddress(int ctrl, out string ip, int primary)
		{
			ip = ReadCtrl(ctrl, primary == (int)PrimaryOrSecondary.Primary ? "IP" : "PeerIP", "");
		}

		public void GetLunAttributes(int ctrl, int lun, out int raidType, out int state, out double percent)
		{
			Check();
			object[] r = (object[])RaidState.Use(true, delegate(XmlDocument doc)
			{
				XmlElement l = RaidState.Lun(doc, m_vendor, ctrl, lun);
				RaidState.Settle(l);
				bool binding = RaidState.Int(l, "Binding", 0) > 0;
				int st = binding ? (int)LUNSTATUS_Identify.STAT_BINDING : RaidState.Int(l, "State", 0);
				return new object[] { RaidState.Int(l, "Type", (int)RaidType.RAID_TYPE_RAID5), st, binding ? (double)RaidState.Elapsed(l, "BindStart") : -1.0 };
			});
			raidType = (int)r[0];
			state = (int)r[1];
			percent = (double)r[2];
		}

		public void GetNumLunsPerRank(int ctrl, int lun, out int num, out object rankLuns)
		{
			Check();
			int[] luns = (int[])RaidState.Use(false, delegate(XmlDocument doc)
			{
				XmlElement l = RaidState.Lun(doc, m_vendor, ctrl, lun);
				return RaidState.Int(l, "Bound", 0) > 0 ? new int[] { lun } : new int[0];
			});
			num = luns.Length;
			rankLuns = luns;
		}

		public void GetDiskVendorID(int ctrl, int disk, out string value) { value = Read(ctrl, disk, "Vendor", "SEAGATE"); }
		public void GetDiskProductID(int ctrl, int disk, out string value) { value = Read(ctrl, disk, "Product", "ST3300655FC"); }
		public void GetDiskProductRev(int ctrl, int disk, out string value) { value = Read(ctrl, disk, "Rev", "0002"); }
		public void GetDiskSerialNum(int ctrl, int disk, out string value) { value = Read(ctrl, disk, "Serial", "SN" + ctrl + "-" + disk); }
		public void GetDiskCapacity(int ctrl, int disk, out int value) { value = Convert.ToInt32(Read(ctrl, disk, "Capacity", "286102")); }
		public void GetDiskState(int ctrl, int disk, out int value) { value = Convert.ToInt32(Read(ctrl, disk, "State", "0")); }

		/// <summary>Turns the LEDs of the LUN's disks on (LED method) or off (0).</summary>
		public void IdentLun(int ctrl, int lun, int method)
		{
			Check();
			RaidState.Use(true, delegate(XmlDocument doc)
			{
				XmlElement l = RaidState.Lun(doc, m_vendor, ctrl, lun);
				l.SetAttribute("Ident", method == (int)IdentLunMethod.LED ? "1" : "0");
				foreach (int d in RaidState.Disks(l))
					RaidState.Disk(doc, m_vendor, ctrl, d).SetAttribute("Ident", l.GetAttribute("Ident"));
				return null;
			});
		}

		public void IdentDisk(int ctrl, int disk, int on)
		{
			RaidState.Use(true, delegate(XmlDocument doc) { DiskOf(doc, ctrl, disk).SetAttribute("Ident", on != 0 ? "1" : "0"); return null; });
		}

		/// <summary>Throws unless the primary (1) or the peer (0) controller is online.</summary>
		public void CheckControllerUp(int ctrl, int tries, int primary)
		{
			string status = primary == (int)PrimaryOrSecondary.Primary ? ReadCtrl(ctrl, "Status", "0") : ReadCtrl(ctrl, "PeerStatus", "1");
			if (Convert.ToInt32(status) != (int)ControllerStates.CTRLSTATUS_ONLINE)
				throw new COMException("The controller is not up.", RaidState.E_INVALID_ADAPTER);
		}

		public void ForceRebuild(int ctrl, int disk)
		{
			RaidState.Use(true, delegate(XmlDocument doc) { DiskOf(doc, ctrl, disk).SetAttribute("State", ((int)DriveState.DRIVESTAT_ONLINE).ToString()); return null; });
		}

		/// <summary>Reboots the primary (1) or the peer (0) controller and returns when it is online again.</summary>
		public void RebootControllerAndWait(int ctrl, int primary)
		{
			Write(ctrl, primary == (int)PrimaryOrSecondary.Primary ? "Status" : "PeerStatus", ((int)ControllerStates.CTRLSTATUS_ONLINE).ToString());
		}

		/// <summary>Disables the controller in the slot; disabling the primary fails over to an online peer.</summary>
		public void DisableController(int ctrl, int slot)
		{
			RaidState.Use(true, delegate(XmlDocument doc)
			{
				XmlElement c = Ctrl(doc, ctrl);
				int primarySlot = RaidState.Int(c, "PrimarySlot", 0);
				bool peerOnline = RaidState.Int(c, "PeerStatus", 1) == (int)ControllerStates.CTRLSTATUS_ONLINE;
				if (slot == primarySlot)
				{
					if (!peerOnline)
						throw new COMException("The only online controller can not be disabled.", RaidState.E_INVALID_COMMAND);
					c.SetAttribute("PrimarySlot", (1 - primarySlot).ToString());
				}
				else if (slot != 1 - primarySlot || !c.HasAttribute("PeerID"))
					throw new COMException("No controller in slot " + slot + ".", RaidState.E_INVALID_ADAPTER);
				c.SetAttribute("PeerStatus", ((int)ControllerStates.CTRLSTATUS_FAILED).ToString());
				return null;
			});
		}

		public void DisableControllerForExtraction(int ctrl, int slot) { DisableController(ctrl, slot); }

		public void DisableDrive(int ctrl, int disk)
		{
			RaidState.Use(true, delegate(XmlDocument doc) { DiskOf(doc, ctrl, disk).SetAttribute("State", ((int)DriveState.DRIVESTAT_OFFLINE).ToString()); return null; });
		}

		/// <summary>Throws when the disk's mode pages differ from the settings the controller wants.</summary>
		public void CheckDiskSettings(int ctrl, int disk)
		{
			if (Read(ctrl, disk, "ModePages", "1") != "1")
				throw new COMException("The disk mode pages are not set.", RaidState.E_INVALID_COMMAND);
		}

		public void RestoreDiskSettings(int disk)
		{
			Check();
			RaidState.Use(true, delegate(XmlDocument doc)
			{
				foreach (XmlElement d in RaidState.Vendor(doc, m_vendor).SelectNodes("Controller/Disk[@Num='" + disk + "']"))
					d.SetAttribute("ModePages", "1");
				return null;
			});
		}

		public void LoadDiskXml()
		{
			Check();
		}

		/// <summary>
		/// A controller load (any type but 2) sets the microcode version to the file's name; an
		/// enclosure load (2) starts a timed job over the controller's enclosures, which GetProgress follows.
		/// </summary>
		public void LoadRaidMicrocodeInband(int ctrl, string file, int downloadType)
		{
			if (!File.Exists(Path.GetFullPath(file)))
				throw new COMException("Failed to open the firmware file.", unchecked((int)0x80040101));
			if (downloadType == 2)
				Write(ctrl, "Load" + downloadType, DateTime.Now.Ticks.ToString());
			else
				Write(ctrl, "Microcode", Path.GetFileNameWithoutExtension(file.Replace('\\', '/')));
		}

		/// <summary>Sets the firmware revision of one disk, or of every disk for 255.</summary>
		public void DownloadDiskFirmware(int ctrl, int disk, string file)
		{
			if (!File.Exists(Path.GetFullPath(file)))
				throw new COMException("Failed to open the firmware file.", unchecked((int)0x80040101));
			RaidState.Use(true, delegate(XmlDocument doc)
			{
				XmlNodeList disks = disk == 255 ? Ctrl(doc, ctrl).SelectNodes("Disk") : DiskOf(doc, ctrl, disk).SelectNodes(".");
				foreach (XmlElement d in disks)
					d.SetAttribute("Rev", Path.GetFileNameWithoutExtension(file.Replace('\\', '/')));
				return null;
			});
		}

		/// <summary>Writes the controller's state to C:\logs\Controller&lt;n&gt;_dump.txt.</summary>
		public void GetControllerDump(int ctrl)
		{
			string xml = (string)RaidState.Use(false, delegate(XmlDocument doc) { return Ctrl(doc, ctrl).OuterXml; });
			File.WriteAllText(@"C:\logs\Controller" + ctrl + "_dump.txt", xml);
		}

		public void GetProgress(int ctrl, int opType, out int total, out int executing, out int normalEnd, out int abnormalEnd, out int percent)
		{
			int[] r = (int[])RaidState.Use(false, delegate(XmlDocument doc)
			{
				XmlElement c = Ctrl(doc, ctrl);
				if (!c.HasAttribute("Load" + opType))
					return new int[5];
				int all = RaidState.Int(c, "Enclosures", 1);
				int pct = RaidState.Elapsed(c, "Load" + opType);
				int done = all * pct / 100;
				return new int[] { all, all - done, done, 0, pct };
			});
			total = r[0]; executing = r[1]; normalEnd = r[2]; abnormalEnd = r[3]; percent = r[4];
		}

		uint[] ReadTriple(int ctrl, string name, int slot)
		{
			string[] s = ReadCtrl(ctrl, name + slot, "0 0 0").Split(' ');
			return new uint[] { Convert.ToUInt32(s[0]), Convert.ToUInt32(s[1]), Convert.ToUInt32(s[2]) };
		}

		public void GetSnmpProperties(int ctrl, int slot, out uint ip1, out uint ip2, out uint ip3)
		{
			uint[] v = ReadTriple(ctrl, "Snmp", slot);
			ip1 = v[0]; ip2 = v[1]; ip3 = v[2];
		}

		public void SetSnmpProperties(int ctrl, int slot, uint ip1, uint ip2, uint ip3) { Write(ctrl, "Snmp" + slot, ip1 + " " + ip2 + " " + ip3); }

		public void GetNetworkProperties(int ctrl, int slot, out uint ip, out uint subnet, out uint gateway)
		{
			uint[] v = ReadTriple(ctrl, "Network", slot);
			ip = v[0]; subnet = v[1]; gateway = v[2];
		}

		public void SetNetworkProperties(int ctrl, int slot, uint ip, uint subnet, uint gateway) { Write(ctrl, "Network" + slot, ip + " " + subnet + " " + gateway); }

		public int Count
		{
			get
			{
				Check();
				return (int)RaidState.Use(false, delegate(XmlDocument doc) { return RaidState.Vendor(doc, m_vendor).SelectNodes("Controller/Lun").Count; });
			}
		}

		public IEnumerator GetEnumerator()
		{
			Check();
			ArrayList luns = new ArrayList();
			RaidState.Use(false, delegate(XmlDocument doc)
			{
				foreach (XmlElement l in RaidState.Vendor(doc, m_vendor).SelectNodes("Controller/Lun"))
					luns.Add(new Lun(m_vendor, Convert.ToInt32(((XmlElement)l.ParentNode).GetAttribute("ID")), Convert.ToInt32(l.GetAttribute("Num"))));
				return null;
			});
			return luns.GetEnumerator();
		}
	}

	/// <summary>One LUN slot of a controller; bound LUNs hold a RAID set, unbound ones the free disks.</summary>
	public class Lun : ILun
	{
		readonly int m_vendor, m_ctrl, m_num;

		internal Lun(int vendor, int ctrl, int num)
		{
			m_vendor = vendor;
			m_ctrl = ctrl;
			m_num = num;
		}

		object Use(bool save, RaidState.Action action) { return RaidState.Use(save, action); }
		XmlElement Me(XmlDocument doc) { XmlElement l = RaidState.Lun(doc, m_vendor, m_ctrl, m_num); RaidState.Settle(l); return l; }
		int Get(string name, int def) { return (int)Use(true, delegate(XmlDocument doc) { return RaidState.Int(Me(doc), name, def); }); }

		public void GetSPNum(out int ctrl) { ctrl = m_ctrl; }
		public void IsBinding(out int binding) { binding = Get("Binding", 0); }
		public void IsBound(out int bound) { bound = Get("Bound", 0); }
		public void GetLunNum(out int num) { num = m_num; }
		public void GetNumDrives(out int num) { num = (int)Use(false, delegate(XmlDocument doc) { return RaidState.Disks(Me(doc)).Length; }); }
		public void GetBindingState(out int state) { state = Get("Binding", 0); }

		public void GetType(out int type)
		{
			type = Get("Type", 0) == (int)RaidType.RAID_TYPE_HOTSPARE ? (int)SpareTypes.HOT_SPARE : (int)SpareTypes.DISK_TYPE;
		}

		public void GetName(out string name)
		{
			int type;
			GetType(out type);
			name = type == (int)SpareTypes.HOT_SPARE ? "Hotspare Drives" : "LUN" + m_num;
		}

		public void GetLunInfo(out int num, out int ctrl, out int numDisks, out object disks)
		{
			int[] d = (int[])Use(false, delegate(XmlDocument doc) { return RaidState.Disks(Me(doc)); });
			num = m_num;
			ctrl = m_ctrl;
			numDisks = d.Length;
			disks = d;
		}

		/// <summary>complete is 1 once the running bind or unbind is over; percent follows the clock.</summary>
		public void CheckStatus(out int complete, out int percent)
		{
			int[] r = (int[])Use(true, delegate(XmlDocument doc)
			{
				XmlElement l = RaidState.Lun(doc, m_vendor, m_ctrl, m_num);
				int pct = l.HasAttribute("BindStart") ? RaidState.Elapsed(l, "BindStart") : 100;
				RaidState.Settle(l);
				return new int[] { pct >= 100 ? 1 : 0, pct };
			});
			complete = r[0];
			percent = r[1];
		}

		/// <summary>
		/// Binds the given free disks of this controller into this LUN slot. Free disks of this slot
		/// that were not chosen move to a new unbound slot.
		/// </summary>
		public void Bind(int bindType, Array disks, int fullBind, int sysType)
		{
			Use(true, delegate(XmlDocument doc)
			{
				XmlElement me = Me(doc);
				if (RaidState.Int(me, "Bound", 0) > 0 || RaidState.Int(me, "Binding", 0) > 0)
					throw new COMException("The LUN is already bound.", RaidState.E_INVALID_COMMAND);
				XmlElement ctrl = (XmlElement)me.ParentNode;
				ArrayList chosen = new ArrayList(disks);
				ArrayList free = new ArrayList();
				foreach (XmlElement l in ctrl.SelectNodes("Lun[@Bound='0']"))
					free.AddRange(RaidState.Disks(l));
				foreach (int d in chosen)
					if (!free.Contains(d))
						throw new COMException("Disk" + d + " is not free.", unchecked((int)0x80040264));
				foreach (XmlElement l in ctrl.SelectNodes("Lun[@Bound='0']"))
				{
					ArrayList rest = new ArrayList(RaidState.Disks(l));
					foreach (int d in chosen)
						rest.Remove(d);
					if (l == me && rest.Count > 0)
					{
						int next = 0;
						foreach (XmlElement o in ctrl.SelectNodes("Lun"))
							next = Math.Max(next, RaidState.Int(o, "Num", 0) + 1);
						XmlElement spare = doc.CreateElement("Lun");
						spare.SetAttribute("Num", next.ToString());
						spare.SetAttribute("Bound", "0");
						RaidState.SetDisks(spare, rest);
						ctrl.AppendChild(spare);
					}
					else if (l != me)
						RaidState.SetDisks(l, rest);
				}
				RaidState.SetDisks(me, chosen);
				me.SetAttribute("Type", bindType.ToString());
				me.SetAttribute("State", ((int)LUNSTATUS_Identify.STAT_ONLINE).ToString());
				me.SetAttribute("Binding", "1");
				// A quick bind (fullBind 0) skips the initialisation and is over at once.
				me.SetAttribute("BindStart", (fullBind != 0 ? DateTime.Now.Ticks : 0).ToString());
				return null;
			});
		}

		public void Unbind()
		{
			Use(true, delegate(XmlDocument doc)
			{
				XmlElement me = Me(doc);
				if (RaidState.Int(me, "Bound", 0) <= 0)
					throw new COMException("Invalid LUN number.", RaidState.E_INVALID_LUN);
				// The freed disks join the other free disks of the controller: one unbound slot, in disk order.
				ArrayList free = new ArrayList(RaidState.Disks(me));
				XmlElement other;
				while ((other = (XmlElement)me.ParentNode.SelectSingleNode("Lun[@Bound='0']")) != null)
				{
					free.AddRange(RaidState.Disks(other));
					me.ParentNode.RemoveChild(other);
				}
				free.Sort();
				RaidState.SetDisks(me, free);
				me.SetAttribute("Binding", "1");
				me.SetAttribute("BindStart", DateTime.Now.Ticks.ToString());
				me.RemoveAttribute("Type");
				return null;
			});
		}

		public void SetBound(int bound)
		{
			Use(true, delegate(XmlDocument doc) { Me(doc).SetAttribute("Bound", bound.ToString()); return null; });
		}
	}
}
