namespace IxmeZo.Utility.SnfsCommonUtil
{
	/// <summary>
	/// The role of a machine towards the SNFS file system: a distributed LAN server or client, a
	/// standalone machine with its local store, or a client of a shared store.
	/// </summary>
	public enum SnfsDeviceTypeEnum
	{
		DLC_SERVER,
		DLC_CLIENT,
		LOCAL_STORE,
		SHARED_STORE
	}
}
