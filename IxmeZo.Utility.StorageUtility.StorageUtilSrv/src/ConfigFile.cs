/*
 * Builds, parses and writes a file system configuration text with four sections (global, disk
 * type, disk, stripe), each preceded by a fixed banner. Text read from <root>\config\<name>.cfg,
 * or passed in, is cut at the banners, and each piece is handed to its section class; otherwise
 * empty sections are created. Callers set redundancy and custom level first, then build the disk
 * type and disk sections from raw disk arrays, matching disks to types by sectors and sector size.
 * ToString rejoins banners and sections, so written output can be parsed again.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv 
{
	using System;

	internal class ConfigFile 
	{
		string	m_cnfgFile;
		bool	m_isRedundant;
		bool	m_isSummit;
		
		GlobalSection	m_globalSection;
		DiskTypeSection	m_diskTypeSection;
		DiskSection		m_diskSection;
		StripeSection	m_stripeSection;

		/// <summary>
		/// Banners are matched exactly, CRLF line ends included, when splitting text; ToString
		/// writes the same banners back.
		/// </summary>
		string m_globalSecHeader = 
			"# ****************************************************************************\r\n" + 
			"# A global section for defining file system-wide parameters\r\n" + 
			"# ****************************************************************************\r\n\r\n";

		string m_diskTypeSecHeader = 
			"# ****************************************************************************\r\n" + 
			"# A disktype section for defining disk hardware parameters.\r\n" + 
			"# ****************************************************************************\r\n\r\n";

		string m_diskSecHeader =
			"# ****************************************************************************\r\n" + 
			"# A disk section for defining disks in the hardware configuration.\r\n" +
			"# ****************************************************************************\r\n\r\n";

		string	m_stripeSecHeader =
			"# ****************************************************************************\r\n" + 
			"# A stripe section for defining stripe groups.\r\n" + 
			"# ****************************************************************************\r\n\r\n";

		/// <summary>
		/// Read by the disk type and disk section builders; only SetRtios changes it, and parsing
		/// resets it to 0.
		/// </summary>
		int		m_customLevel;

		public ConfigFile(string cvfsRoot, bool fromFile, bool isSummit, string fileSystemName)
		{
			m_isSummit = isSummit;
			// Output and input path is <cvfsRoot>\config\<fileSystemName>.cfg.
			m_cnfgFile = cvfsRoot + "\\config\\" + fileSystemName + ".cfg";
			if (fromFile)
			{
				System.IO.StreamReader cfgSr = new System.IO.StreamReader(m_cnfgFile);
				string cfgContents = cfgSr.ReadToEnd();
				cfgSr.Close();
				// SetConfigFile rebuilds the same path and parses the text; m_customLevel is
				// zeroed again after it returns.
				SetConfigFile(cvfsRoot, cfgContents, isSummit, fileSystemName);
			}
			else
			{
				// Nothing sets redundancy on this path, so m_isRedundant stays false until
				// SetRedundant is called.
				m_globalSection = new GlobalSection();
				m_diskTypeSection = new DiskTypeSection();
				m_diskSection = new DiskSection();
				m_stripeSection = new StripeSection(m_isSummit);
			}
			m_customLevel = 0;
		}

		public void SetConfigFile(string cvfsRoot, string cfgFile, bool isSummit, string fileSystemName) 
		{
			m_isSummit = isSummit;
			m_cnfgFile = cvfsRoot + "\\config\\" + fileSystemName + ".cfg";

			string cfgContents = cfgFile;

			// A local disk type entry marks the layout as non-redundant; only a match after the
			// first character counts.
			if (cfgContents.IndexOf("[DiskType localtype]") > 0)
			{
				m_isRedundant = false;
			}
			else
			{
				m_isRedundant = true;
			}

			// All four banners must be present and in this order; a missing one gives IndexOf -1,
			// and the Substring calls below throw.
			int globalSec10Prefix = cfgContents.IndexOf(m_globalSecHeader);
			int diskTypeSec10Prefix = cfgContents.IndexOf(m_diskTypeSecHeader);
			int diskSec10Prefix = cfgContents.IndexOf(m_diskSecHeader);
			int stripeSec10Prefix = cfgContents.IndexOf(m_stripeSecHeader);

			// Each body runs from the end of its banner to the start of the next; a banner at 0
			// with length 170 and the next at 900 gives a 730-character body.
			string globalSec10 = cfgContents.Substring(globalSec10Prefix + 
				m_globalSecHeader.Length, diskTypeSec10Prefix - globalSec10Prefix - m_globalSecHeader.Length);
			string diskTypeSec10 = cfgContents.Substring(diskTypeSec10Prefix + 
				m_diskTypeSecHeader.Length, diskSec10Prefix - diskTypeSec10Prefix - m_diskTypeSecHeader.Length);
			string diskSec10 = cfgContents.Substring(diskSec10Prefix + 
				m_diskSecHeader.Length, stripeSec10Prefix - diskSec10Prefix - m_diskSecHeader.Length);
			// The stripe body has no following banner, so it runs to the end of the text.
			string stripeSec10 = cfgContents.Substring(stripeSec10Prefix + 
				m_stripeSecHeader.Length, cfgContents.Length - stripeSec10Prefix - m_stripeSecHeader.Length);

			m_globalSection = new GlobalSection(globalSec10);
			m_diskTypeSection = new DiskTypeSection(diskTypeSec10);
			m_diskSection = new DiskSection(diskSec10);
			m_stripeSection = new StripeSection(stripeSec10, m_isRedundant, m_isSummit);
			m_customLevel = 0;
		}

		public void AddNewDisk(Disk disk)
		{
			m_diskSection.AddNewDisk(disk);
		}

		public void AddNewDiskType(DiskType diskType)
		{
			m_diskTypeSection.AddNewDiskType(diskType);
		}

		/// <summary>
		/// Types must be built first, because disks are given a type by matching their sectors and
		/// sector size against this list.
		/// </summary>
		public void CreateDiskAndTypeSections(System.Collections.ArrayList disksList)
		{
			CreateDiskTypeSection(disksList);
			System.Collections.ArrayList diskTypeList = m_diskTypeSection.GetDiskTypeList();
			CreateDiskSection(disksList, diskTypeList);
		}

		public DiskSection GetDiskSection()
		{
			return m_diskSection;
		}

		public DiskTypeSection GetDiskTypeSection()
		{
			return m_diskTypeSection;
		}

		public GlobalSection GetGlobalSection()
		{
			return m_globalSection;
		}

		public int GetRtios()
		{
			return(m_stripeSection.GetRtios());
		}

		public StripeSection GetStripeSection()
		{
			return m_stripeSection;
		}

		public void SetMediaStripeDisks(System.Collections.ArrayList mediaDisksList)
		{
			m_stripeSection.SetMediaStripeDisks(mediaDisksList);
		}

		public void SetMediaStripeDisks(System.Collections.ArrayList mediaDisksList, int numOfMediaStripes, int numOfRanks)
		{
			m_stripeSection.SetMediaStripeDisks(mediaDisksList, numOfMediaStripes, numOfRanks);
		}

		public void SetMetaStripeDisk(string metaDisk)
		{
			m_stripeSection.SetMetaStripeDisk(metaDisk);
		}

		public void SetJournalStripeDisk(string journalDisk)
		{
			m_stripeSection.SetJournalStripeDisk(journalDisk);
		}

		/// <summary>
		/// The flag is kept here as well, because the disk type and disk builders read it.
		/// </summary>
		public void SetRedundant(bool isRedundant)
		{
			m_isRedundant = isRedundant;
			m_stripeSection.SetRedundant(isRedundant);
		}

		/// <summary>
		/// Custom level is kept here because both section builders read it, so call this before
		/// CreateDiskAndTypeSections.
		/// </summary>
		public void SetRtios(int rtios, int customLevel)
		{
			m_customLevel = customLevel;
			m_stripeSection.SetRtios(rtios, customLevel);
		}

		public void SetWinSecurity(bool winSecurity)
		{
			if (winSecurity)
			{
				m_globalSection.SetAttribute("WindowsSecurity", "Yes");
				m_globalSection.SetAttribute("EnforceACLs", "Yes");
				m_globalSection.SetAttribute("UnixIdFabricationOnWindows", "Yes");
				m_globalSection.SetAttribute("UnixDirectoryCreationModeOnWindows", "0700");
				m_globalSection.SetAttribute("UnixFileCreationModeOnWindows", "0600");
				m_globalSection.SetAttribute("UnixNobodyGidOnWindows", "60001");
				m_globalSection.SetAttribute("UnixNobodyUidOnWindows", "60001");
			}
			else
			{
				// Turning security off sets only this attribute; the Unix mapping attributes keep
				// whatever values they had.
				m_globalSection.SetAttribute("WindowsSecurity", "No");
			}
		}

		public override String ToString()
		{
			return(	m_globalSecHeader + m_globalSection.ToString() +
					m_diskTypeSecHeader + m_diskTypeSection.ToString() +
					m_diskSecHeader + m_diskSection.ToString() + 
					m_stripeSecHeader + m_stripeSection.ToString()	
					);

		}

		public void WriteToFile()
		{
			// Overwrites the whole file with the current text.
			System.IO.StreamWriter sw = new System.IO.StreamWriter(m_cnfgFile, false);
			sw.Write(this.ToString());
			sw.Close();
		}

		public void WriteBackupToFile()
		{
			// Writes the same text beside the config file, with .gvbackup appended to its name.
			System.IO.StreamWriter sw = new System.IO.StreamWriter(m_cnfgFile + ".gvbackup", false);
			sw.Write(this.ToString());
			sw.Close();
		}

		private void CreateDiskTypeSection(System.Collections.ArrayList disksList)
		{
			// New types are appended to the existing list, so types added through AddNewDiskType
			// are kept.
			System.Collections.ArrayList diskTypeList = m_diskTypeSection.GetDiskTypeList();
			// A standalone, non-summit setup gets a local metadata type of 4,000,000 sectors at
			// custom level 2, else 1,000,000; a clustered, non-redundant, non-summit setup at
			// level 0 gets 8,000,000.
			if (Utils.IsStandalone() && (!m_isSummit))
			{
				string metaSectorsNum = "0";
				if (m_customLevel == 2)
				{
					metaSectorsNum = "4000000";
				}
				else
				{
					metaSectorsNum = "1000000";
				}
				DiskType localDiskType = new DiskType(Utils.STR_LOCAL_TYPE, metaSectorsNum, "512"/*sectorSize*/);
				diskTypeList.Add(localDiskType);
			}
			else if ((!Utils.IsStandalone()) && (!m_isRedundant) && (!m_isSummit) && (m_customLevel == 0))
			{
				DiskType localDiskType = new DiskType(Utils.STR_LOCAL_TYPE, "8000000", "512"/*sectorSize*/);
				diskTypeList.Add(localDiskType);
			}
			int counter = 0;
			// Each disk array holds name at [0], sectors at [2] and sector size at [3]. Values are
			// compared as strings, so two disks of 2000000 sectors and 512-byte sectors share one
			// type, and a disk matching the local type's numbers reuses it.
			foreach (string[] disk in disksList)
			{
				bool isSame = false;
				foreach (DiskType dt in diskTypeList)
				{
					if (disk[2] == dt.GetSectors() && disk[3] == dt.GetSectorSize())
					{
						isSame = true;
						break;
					}
				}
				if (!isSame)
				{
					// The counter rises only when a type is added, so generated names are numbered
					// 0, 1, 2 and so on without gaps.
					DiskType diskType = new DiskType(CvfsUtils.STRDISKTYPE + counter, disk[2]/*sectors*/,
						disk[3]/*sectorSize*/);
					diskTypeList.Add(diskType);
					counter++;
				}
			}
			m_diskTypeSection.SetDiskTypeList(diskTypeList);
		}

		private void CreateDiskSection(System.Collections.ArrayList disksList, System.Collections.ArrayList diskTypeList)
		{
			System.Collections.ArrayList diskList = new System.Collections.ArrayList();
			if (!m_isSummit)
			{
				// A non-summit layout gets the local metadata disk when it is standalone, or when
				// it is non-redundant at custom level 0.
				if ((!m_isRedundant && m_customLevel == 0) || Utils.IsStandalone())
				{
					// need to add on fake local metadata disk!
					Disk localMetaDisk = new Disk("localmetadata", "UP", Utils.STR_LOCAL_TYPE);
					diskList.Add(localMetaDisk);
				}
			}
			// The first type whose sectors and sector size match is used; a disk with no matching
			// type is left out of the section.
			foreach (string[] disk in disksList)
			{
				foreach (DiskType diskType in diskTypeList)
				{
					if (disk[2] == diskType.GetSectors() && disk[3] == diskType.GetSectorSize())
					{
						Disk diskEntry = new Disk(disk[0], "UP", diskType.GetDiskType());
						diskList.Add(diskEntry);
						break;
					}
				}
			}
			// Replaces any disks already in the section, including those from AddNewDisk.
			m_diskSection.SetDiskList(diskList);
		}


		private int GetMetadataSize(System.Collections.ArrayList disksList)
		{
			/*
			646,697,152 + 512(# of HD nodes * Disk Size / File Size /8) x 1.2 with rounding
			647 + 512 ( # of HD Nodes * Disk Size in KB / File Size in KB /8 ) x 1.2 
			*/

			int diskCount = disksList.Count;
			// The smallest sector count among the disks is used for all of them; with an empty
			// list it never changes, but diskCount is 0, so the product term is 0.
			long diskSize = System.Int64.MaxValue;
			foreach (string[] disk in disksList)
			{
				// disk[2] is sectors
				long temp = System.Convert.ToInt64(disk[2]);
				if (diskSize > temp)
				{
					diskSize = temp;
				}
			}

			// With 2 disks and a minimum of 1,000,000 sectors: 2*1,000,000*512/4096/8 = 31,250,
			// giving 646,728,402 bytes.
			long reserved = 646697152L + diskCount * diskSize * 512L / 4096L / 8L;  // reserved bytes
			// Integer division by 512 gives 1,263,141 sectors, and times 1.2 gives 1,515,769.2,
			// which Convert.ToInt32 rounds to 1,515,769.
			int reserved512 = System.Convert.ToInt32(reserved / 512L * 1.2);

			// Round up to nearest 1,000,000
			reserved512 = ((reserved512 + 1000000) / 1000000) * 1000000;
			// Adding a full 1,000,000 before dividing turns 1,515,769 into 2,000,000; an exact
			// multiple such as 2,000,000 becomes 3,000,000.
			return reserved512;
		}
	}
}
