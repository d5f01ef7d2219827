/*
 * Assigns a fixed integer id to each device kind in a site configuration, numbered from 0 to 15,
 * one value per member.
 */
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// SiteConfig Device Type Ids
	/// </summary>
	public enum SiteConfigDeviceTypeIds
	{
		K2Server			=0,
		GigESwitch			=1,
		FCSwitch			=2,
		K2Client			=3,
		CiscoGigESwitch		=4,
		AuroraEdit			=5,
		HPEthernetSwitch	=6,
		K2Appliance			=7,
		MacClient			=8,
		K2SummitStandaloneClient	=9,
		K2SummitSanClient=10,
		StratusCoreServicesServer=11,
		STRATUSPC=12,
		EdiusEditStation=13,
		GenericDevice=14,
		StratusIOAppliance=15,

	}
}
