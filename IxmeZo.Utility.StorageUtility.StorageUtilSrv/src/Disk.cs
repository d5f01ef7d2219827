/*
 * Holds one disk entry (name, status, type name) for the disk section and renders it as a [Disk
 * name] block with Status and Type lines.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	using System;

	internal class Disk
	{
		private string	m_diskName;
		private string	m_status;
		private string	m_diskType;

		public Disk(string diskName, string status, string diskType)
		{
			m_diskName = diskName;
			m_status = status;
			m_diskType = diskType;
		}

		public string GetDiskName()
		{
			return m_diskName;
		}
		
		public string GetDiskType()
		{
			return m_diskType;
		}

		public string GetStatus()
		{
			return m_status;
		}

		public override string ToString()
		{
			// The local metadata disk added by ConfigFile also gets a DeviceName line naming the
			// local meta file.
			if (m_diskName == "localmetadata")
			{
				return(	"[Disk " + m_diskName + "]\r\n" + "Status " + m_status + "\r\n" + 
					"Type " + m_diskType + "\r\nDeviceName localmetafile\r\n");
			}
			return(	"[Disk " + m_diskName + "]\r\n" + "Status " + m_status + "\r\n" + 
					"Type " + m_diskType + "\r\n"
					);
		}
	}
}
