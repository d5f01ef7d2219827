/*
 * Parses and holds the disk entries of a configuration section and renders them back as text. Each
 * entry becomes a Disk built from a bracketed name plus its Status and Type values. The parsing
 * constructor scans the raw text forward and cuts it after each match, so each entry's keys must
 * appear in the order name, Status, Type.
 */
using System;
using System.Collections;

namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	internal class DiskSection
	{
		ArrayList m_diskList;
		
		public DiskSection()
		{
			m_diskList = new ArrayList();
		}

		public DiskSection(string diskSection)
		{
			m_diskList = new ArrayList();

			int index = diskSection.IndexOf("[Disk");
			while(index >= 0)
			{
				// Each pass drops everything up to and including "[Disk", so the loop always
				// advances. An entry whose "]\r\n", Status or line end is not found adds nothing,
				// and the search resumes in the remaining text.
				diskSection = diskSection.Substring(index+5, diskSection.Length - index - 5);
				int index1 = diskSection.IndexOf("]\r\n");
				if(index1 > 0)
				{
					string strDiskName = diskSection.Substring(0, index1);
					strDiskName = strDiskName.Trim();

					int index2 = diskSection.IndexOf("Status");
					if(index2 > 0)
					{
						diskSection = diskSection.Substring(index2+6, diskSection.Length - index2 - 6);
						int index3 = diskSection.IndexOf("\r\n");
						if(index3 > 0)
						{
							string strDiskStatus = diskSection.Substring(0, index3);
							strDiskStatus = strDiskStatus.Trim();
							
							int index4 = diskSection.IndexOf("Type");
							diskSection = diskSection.Substring(index4+4, diskSection.Length - index4 - 4);
							int index5 = diskSection.IndexOf("\r\n");
							if(index5 > 0)
							{
								string strDiskType = diskSection.Substring(0, index5);
								strDiskType = strDiskType.Trim();

								Disk disk = new Disk(strDiskName, strDiskStatus, strDiskType);
								m_diskList.Add(disk);
								index = diskSection.IndexOf("[Disk");
							}
						}
					}
				}
				index = diskSection.IndexOf("[Disk");
			}
		}

		/// <summary>
		/// Names are compared with ==, which is case-sensitive. A disk whose name is already listed
		/// is ignored, so the first one added wins.
		/// </summary>
		public void AddNewDisk(Disk disk)
		{
			bool bExist = false;
			foreach(Disk d in m_diskList)
			{
				if(d.GetDiskName() == disk.GetDiskName())
				{
					bExist = true;
					break;
				}
			}
			if(!bExist)
				m_diskList.Add(disk);
		}

		public ArrayList GetDiskList()
		{
			return m_diskList;
		}

		/// <summary>
		/// Returns the type of the first disk whose name matches exactly, or "" when none does.
		/// </summary>
		public string GetDiskType(string diskName)
		{
			foreach(Disk d in m_diskList)
			{
				if(d.GetDiskName().Equals(diskName))
					return d.GetDiskType();
			}
			return "";
		}

		public void SetDiskList(ArrayList diskList)
		{
			m_diskList = diskList;
		}

		public override string ToString()
		{
			string str = "";
			foreach(Disk disk in m_diskList)
			{
				str = str + disk.ToString() + "\r\n";
			}
			return str + "\r\n";
		}
	}
}
