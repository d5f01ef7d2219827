namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Software page of a K2 Appliance, which is an iSCSI client: the client software page lists
	/// and checks the software installed on it, read through the appliance's own software
	/// configuration object.
	/// </summary>
	public class K2ApplianceSwConfigPg : iScsiClientSwConfigPg
	{
		public K2ApplianceSwConfigPg()
		{
			this.Name = "K2ApplianceSwConfigPg";
		}

		protected override MxSwConfiguration SoftwareSource(Device device)
		{
			return ((K2Appliance)device).SoftwareConfiguration;
		}
	}
}
