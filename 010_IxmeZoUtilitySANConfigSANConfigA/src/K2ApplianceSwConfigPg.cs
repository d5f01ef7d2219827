namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Software page of a K2 Appliance, which is an iSCSI client: the client software page lists
	/// and checks the software installed on it.
	/// </summary>
	public class K2ApplianceSwConfigPg : iScsiClientSwConfigPg
	{
		public K2ApplianceSwConfigPg()
		{
			this.Name = "K2ApplianceSwConfigPg";
		}
	}
}
