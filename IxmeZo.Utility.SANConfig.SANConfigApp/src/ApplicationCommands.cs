using System;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// Provides a mapping between a SANTreeNodeCommand and a event handler. This is needed because the
    /// event handler for events do not provide a mechanism to pass additonal parameters to the event handler.
    /// This class provides the needed parameters via it's private members.
    /// </summary>
    public class CommandEventHandlerAdapter
    {
        #region Private Members
        private SANTreeNodeCommand m_Target;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandEventHandlerAdapter"/> class.
        /// </summary>
        /// <param name="target">The target.</param>
        public CommandEventHandlerAdapter(SANTreeNodeCommand target)
        {
            // The stored command is what AdapterMethod later invokes; a null target fails only
            // when the event fires.
            m_Target = target;
        }
        #endregion

        /// <summary>
        /// Adapts the command method.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        public void AdapterMethod(object sender, EventArgs e)
        {
            // Runs the command bound at construction; the sender and event arguments are ignored,
            // so one adapter serves any EventHandler-shaped event.
            m_Target.Method.Invoke();
        }
    }

    /// <summary>
    /// This class provides a abastract interface for tree nodes.
    /// </summary>
    public abstract class SANTreeNodeBase : TreeNode
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SANTreeNodeBase"/> class.
        /// </summary>
        public SANTreeNodeBase()
        {
        }

        /// <summary>
        /// Gets the commands available in the current context.
        /// </summary>
        /// <value>The commands available in current the application context.</value>
        public virtual CommandsList Commands
        {
            get
            {
                // A fresh, empty list is returned on every read, so items added to it are not
                // kept; derived nodes override this to offer commands.
                return new CommandsList();
            }
        }

        /// <summary>
        /// Gets the configuration page associated with this node.
        /// </summary>
        /// <returns>Form that is the configuration page associated with this node.</returns>
        public virtual Form GetConfigurationPage()
        {
            // Default page is an empty host, so selecting a node without its own page still yields
            // a form to show.
            return new WizardPageHost(false);
        }
    }
}
