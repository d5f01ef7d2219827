namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// File system server page of a STRATUS server. A StratusServer is a SANServer, so the K2
	/// server's file system server page does the work; the STRATUS roles page adds and removes
	/// this page by its own name.
	/// </summary>
	public class StratusFsServerPg : FSServerPg
	{
		public StratusFsServerPg()
		{
			this.Name = "StratusFsServerPg";
		}
	}
}
