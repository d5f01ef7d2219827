/*
 * Base control for wizard pages: each page creates its own logger and trap generator under the
 * same log name, reaches its host through the parent control, and offers virtual hooks for
 * activation, deactivation, focus and navigation that subclasses override. A subclass can queue a
 * warning in the focus message, and it is shown once when the page next receives focus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

using IxmeZo.Utility.SANConfig.CommonLib;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class WizardPage : UserControl
	{
        protected Logger log;
        protected TrapGenerator trapper;
        protected String receiveFocusMessage = String.Empty;

		public WizardPage()
		{
			InitializeComponent();
            log = new Logger();
            log.CreateLog("IxmeZo K2 Config");
            trapper = new TrapGenerator();
            trapper.CreateLog("IxmeZo K2 Config");
		}

		protected WizardForm Wizard
		{
			// Throws an invalid cast exception if the parent is not a wizard form, and returns
			// null before the page is parented.
			get { return (WizardForm)Parent; }
		}

		private void InitializeComponent()
		{
			this.Name = "WizardPage";
			this.Size = new System.Drawing.Size(560, 328);
		}

		protected internal virtual bool OnKillActive()
		{
            // Leaving the page is refused whenever validation of the control fails.
            return Validate();
		}

        protected internal virtual bool OnSetActive()
		{
			return true;
		}

        protected internal virtual void ReceiveFocus()
        {
            DisplayReceiveFocusMessage();
        }

        protected void DisplayReceiveFocusMessage()
        {
            if( String.Empty != receiveFocusMessage)
            {
                MessageBox.Show(receiveFocusMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning );
                // Clearing the message stops the same warning from appearing on every later focus.
                receiveFocusMessage = String.Empty;
            }
        }

        protected internal virtual string OnWizardBack()
		{
			return "";
		}

		protected internal virtual bool OnWizardFinish()
		{
			return true;
		}
        
        protected internal virtual string OnWizardNext()
		{
			return "";
		}
						
		protected internal virtual void OnWizardCancel()
		{

		}

        protected String GetHostIP(string host)
        {
            String rVal = String.Empty;
            try
            {
                if (host == null || host == String.Empty)
                    return String.Empty;

                IPAddress[] hostIPs = Dns.GetHostAddresses(host);

                // Only the first resolved address is returned. It may be IPv4 or IPv6, depending
                // on the resolver's order.
                if (hostIPs.Length > 0)
                    rVal = hostIPs[0].ToString();
            }
            catch (Exception)
            {
                // A failed lookup gives the same empty result as a missing host name.
                rVal = String.Empty;
            }
            return rVal;
        }

	}
}
