using System.Collections;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	/// <summary>
	/// The SANTreeNodeCommand objects a tree node offers, in the order they are shown in the menus
	/// and on the toolbar.
	/// </summary>
	public class CommandsList : ArrayList
	{
	}
}
