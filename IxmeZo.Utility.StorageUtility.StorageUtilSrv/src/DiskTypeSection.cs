/*
 * Parses and holds disk type entries and renders them back as text. Each entry becomes a DiskType
 * built from a bracketed type name plus its Sectors and SectorSize values. The parser walks the
 * text forward in the order name, Sectors, SectorSize, cutting the string after each match. The
 * list also serves sector-count lookups and gives the next free type number for new entries.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	internal class DiskTypeSection
	{
		ArrayList m_diskTypeList;
		
		public DiskTypeSection()
		{
			m_diskTypeList = new ArrayList();
		}

		public DiskTypeSection(string diskTypeSection)
		{
			m_diskTypeList = new ArrayList();

			int index = diskTypeSection.IndexOf("[DiskType");
			while(index >= 0)
			{
				// Cutting past the 9 characters of "[DiskType" keeps the loop moving. An
				// incomplete entry adds nothing, and the search continues in the rest of the text.
				diskTypeSection = diskTypeSection.Substring(index+9, diskTypeSection.Length - index - 9);
				int index1 = diskTypeSection.IndexOf("]\r\n");
				if(index1 > 0)
				{
					string strDiskType = diskTypeSection.Substring(0, index1);
					strDiskType = strDiskType.Trim();

					int index2 = diskTypeSection.IndexOf("Sectors");
					if(index2 > 0)
					{
						diskTypeSection = diskTypeSection.Substring(index2+7, diskTypeSection.Length - index2 - 7);
						int index3 = diskTypeSection.IndexOf("\r\n");
						if(index3 > 0)
						{
							string strSectors = diskTypeSection.Substring(0, index3);
							strSectors = strSectors.Trim();
							
							int index4 = diskTypeSection.IndexOf("SectorSize");
							diskTypeSection = diskTypeSection.Substring(index4+10, diskTypeSection.Length - index4 - 10);
							int index5 = diskTypeSection.IndexOf("\r\n");
							if(index5 > 0)
							{
								string strSectorSize = diskTypeSection.Substring(0, index5);
								strSectorSize = strSectorSize.Trim();

								DiskType diskType = new DiskType(strDiskType, strSectors, strSectorSize);
								m_diskTypeList.Add(diskType);
								index = diskTypeSection.IndexOf("[DiskType");
							}
						}
					}
				}
				index = diskTypeSection.IndexOf("[DiskType");
			}
		}

		/// <summary>
		/// For each type other than Utils.STR_LOCAL_TYPE, removes as many leading characters as
		/// CvfsUtils.STRDISKTYPE has, reads the rest as an integer, keeps the largest and returns
		/// one more. With suffixes 0 and 3 it returns 4; with no numbered types, or an empty list,
		/// it returns 0. A suffix that is not an integer makes Convert.ToInt32 throw.
		/// </summary>
		public int GetNextTypeIndex()
		{
			int index = -1;
			foreach(DiskType diskType in m_diskTypeList)
			{
				string strType = diskType.GetDiskType();

				if(!strType.Equals(Utils.STR_LOCAL_TYPE))
				{
					string num = strType.Remove(0, CvfsUtils.STRDISKTYPE.Length);
					int typeNum = Convert.ToInt32(num);
					if(index < typeNum)
						index = typeNum;
				}
			}
			return index+1;
		}

		/// <summary>
		/// Adds without any duplicate check, unlike AddNewDisk in the disk section.
		/// </summary>
		public void AddNewDiskType(DiskType diskType)
		{
			m_diskTypeList.Add(diskType);
		}

		public ArrayList GetDiskTypeList()
		{
			return m_diskTypeList;
		}

		/// <summary>
		/// Returns the sector count as stored text for the first exact type match, or "" when none
		/// matches.
		/// </summary>
		public string GetNumSectors(string strDiskType)
		{
			foreach(DiskType diskType in m_diskTypeList)
			{
				if(diskType.GetDiskType().Equals(strDiskType))
					return diskType.GetSectors();
			}
			return "";
		}

		public void SetDiskTypeList(ArrayList diskTypeList)
		{
			m_diskTypeList = diskTypeList;
		}

		public override string ToString()
		{
			string str = "";
			foreach(DiskType disk in m_diskTypeList)
			{
				str = str + disk.ToString() + "\r\n";
			}
			return str + "\r\n";
		}
	}
}
