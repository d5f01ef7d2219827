/*
 * Holds a named disk type with its sector count and sector size, kept as strings.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv
{
	internal class DiskType
	{
		/// <summary>
		/// ConfigFile compares these strings directly when matching disks to types.
		/// </summary>
		private string m_diskType;
		private string m_sectors;
		private string m_sectorSize;

		public DiskType(string diskType, string sectors, string sectorSize)
		{
			m_diskType = diskType;
			m_sectors = sectors;
			m_sectorSize = sectorSize;
		}

		public string GetDiskType()
		{
			return m_diskType;
		}
		public string GetSectors()
		{
			return m_sectors;
		}
		
		public string GetSectorSize()
		{
			return m_sectorSize;
		}

		public override string ToString()
		{	
			// Renders a [DiskType name] block with Sectors and SectorSize lines, each ending in
			// CRLF.
			return(	"[DiskType " + m_diskType + "]\r\n" + "Sectors " + m_sectors + "\r\n" + 
					"SectorSize " + m_sectorSize + "\r\n"
					);
		}
	}
}
