namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// K2 Appliance types
	/// </summary>
	public enum ApplianceTypeEnum
	{
		/// <summary>Narita K2 Ingest-Only</summary>
		K2ASI=0,
		/// <summary>K2 Scanner</summary>
		K2Scan=1,
		/// <summary>K2 Coder</summary>
		K2Coder=2,

	}
}
