// This file contains the definition for a Device object.

using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Principal;

using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using TreeNode       = System.Windows.Forms.TreeNode;

using IxmeZo.Utility.SANConfig;
using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
//--------------------------------------------------------------
// All "real" devices have this as a base.
// This is where common tasks are handled.
//--------------------------------------------------------------
public abstract class Device
{
	protected string deviceType = "";
	protected string hostName   = "";

	protected bool isConfigured;
	protected bool enableConfiguration;

	private ServerNwConfiguration nwConfig;

	public Device()
	{
	}

	public Device(string devType, string hostName)
	{
		deviceType = devType;
		this.hostName = hostName;
		// Only this constructor creates the network configuration; after the parameterless
		// constructor it stays null, so the Hostname setter would fail there.
		nwConfig = new ServerNwConfiguration(hostName);
	}

	public string DeviceType
	{
		get { return deviceType; }
		set { deviceType = value; }
	}

	// override to do something in the device, like ping it
	public virtual string Hostname
	{
		get      { return hostName; }
		set
		{
			// networkConfiguration needs the "real" 
			// hostname at all times
			nwConfig.SetUrl(value);
			hostName = value;
		}
	}

    public bool IsServer(string sanType)
    {
        return (DeviceTypeEnum.Server.ToString() == deviceType ||
                (DeviceTypeEnum.SanShare.ToString() == deviceType && 
                 SANTypeEnum.K2SAN.ToString() == sanType));    
    }
	public ServerNwConfiguration NetworkConfiguration
	{
		get { return nwConfig; }
	}

	// this will be the default
	public virtual WizardPage GetSummaryPage()
	{
		return new WizardPage();
	}

	// root will be the empty string ie ""
	public virtual WizardPage GetPropertyPage(string pageIdentifier)
	{
		return new WizardPage();
	}

	// derived devices will override this
	public virtual CommandsList DeviceCommands
	{
		get { return new CommandsList(); }
	}

	// this will be the default
	public virtual WizardPage[] GetWizardPages()
	{
		return null;
	}

	// check to see whether the node is configured
	public virtual bool Configured
	{
		get      { return isConfigured; }
		set      { isConfigured = value; }
	}

	public virtual bool EnableConfiguration
	{
		get      { return enableConfiguration; }
		set      { enableConfiguration = value; }
	}

	public virtual bool Purge()
	{
		// device did not do anything
		return true;
	}
}   //Device
}
