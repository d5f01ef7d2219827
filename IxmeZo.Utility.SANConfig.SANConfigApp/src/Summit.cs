/*
 * A device type that adds nothing to MX and passes the device type and hostname straight to its
 * constructor.
 */
using System.Windows.Forms;


using DeviceBase = IxmeZo.Utility.SANConfig.SANConfigApp.MX;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// Summit device
	/// </summary>
	internal class Summit : DeviceBase
	{
		public Summit(string devType, string hostName) : base (devType, hostName) 
		{
		}
	}
}
