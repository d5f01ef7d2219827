/*
 * Holds no data and has no members beyond an empty constructor.
 */
namespace IxmeZo.Utility.StorageUtility.StorageUtilSrv 
{
	internal class DirList
	{
		public DirList()
		{
		}
	}
}
