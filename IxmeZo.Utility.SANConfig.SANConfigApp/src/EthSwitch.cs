
/*
 * Device subtype that passes both constructor arguments to the base and supplies
 * EthSwitchSummaryPg as its summary page.
 */
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class EthSwitch : Device
    {
        public EthSwitch(string devType, string hostName) : base(devType, hostName)
        {
        }

        /// <summary>
        /// Builds a new page on every call; nothing is cached.
        /// </summary>
        public override WizardPage GetSummaryPage()
        {
            return new EthSwitchSummaryPg();
        }
     
    }
}
