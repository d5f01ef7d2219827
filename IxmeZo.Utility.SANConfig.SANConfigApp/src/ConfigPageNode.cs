using System;
using System.Windows.Forms;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    /// <summary>
    /// This class is a placeholder for config pages that are represented as tree nodes.
    /// </summary>
    public class ConfigPageNode : SANTreeNodeBase
    {
        /// <summary>
        /// Holds the XML identifier for the page.
        /// </summary>
        private string pageXmlIdentifier = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigPageNode"/> class.
        /// </summary>
        /// <param name="pageName">Name of the page.</param>
        public ConfigPageNode(string pageName)
        {
            pageXmlIdentifier = pageName;
            // Every page node uses the same image for both normal and selected states.
            ImageIndex = 12;
            SelectedImageIndex = 12;
            switch (pageXmlIdentifier)
            {
                case "SoftwareConfiguration":
                    Text = "Software";
                    break;
                case "NetworkConfiguration":
                    Text = "Network";
                    break;
                case "FileSystemServerConfiguration":
                    Text = "File System Server";
                    break;
                case "IsolatedMetadataFileSystemServerConfiguration":
                    // Both file system server variants share one label, so two nodes can show the
                    // same text.
                    Text = "File System Server";
                    break;
                case "FileSystemClientConfiguration":
                    Text = "File System Client";
                    break;
                case "iSCSIBridgeConfiguration":
                    Text = "iSCSI Bridge";
                    break;
                case "DatabaseServerConfiguration":
                    Text = "Media Database Server";
                    break;
                case "DatabaseClientConfiguration":
                    Text = "Media Database Client";
                    break;
                case "iSCSIInitiatorConfiguration":
                    Text = "iSCSI Client";
                    break;
                case "SabreToothClientConfiguration":
                    Text = "Licensing Client";
                    break;
                case "XsanLicenseInformation":
                    Text = "Xsan License Information";
                    break;
                default:
                    // Unknown identifiers are shown as they are; only an empty name falls back to
                    // a generic label.
                    if (pageXmlIdentifier != String.Empty)
                        Text = pageXmlIdentifier;
                    else
                        Text = "Configuration";
                    break;
            }
        }

        /// <summary>
        /// Gets the configuration page associated with this node.
        /// </summary>
        /// <returns>The configuration page associated with this node.</returns>
        public override Form GetConfigurationPage()
        {
            DeviceNode deviceNode = Parent as DeviceNode;
            // Parent.Parent throws if the node is not yet attached to a tree; the expected layout
            // is SAN node, then device node, then this page node.
            SANNode sanNode = Parent.Parent as SANNode;
            WizardPageHost pageHost = new WizardPageHost(false);

            // Outside that layout the caller gets an empty host with no Closed handler, so nothing
            // is written back.
            if ((deviceNode != null) && (sanNode != null))
            {
                // The page is chosen by the XML identifier given at construction, not by the
                // display text.
                pageHost.AddControls(new WizardPage[] { deviceNode.GetPropertyPage(pageXmlIdentifier) });
                SANDescriptor sanConfig = (SANDescriptor)sanNode.Tag;
                Device deviceConfig = (Device)deviceNode.Tag;
                pageHost.SetSANConfig(sanConfig);
                pageHost.SetDeviceConfig(deviceConfig);
                // Edits stay in the host until it closes; the handler then copies them back into
                // the node tags.
                pageHost.Closed += new EventHandler(ConfigPage_Closed);
            }

            return pageHost;
        }

        /// <summary>
        /// Handles the Closed event of the ConfigPage control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void ConfigPage_Closed(object sender, EventArgs e)
        {
            WizardPageHost pageHost = sender as WizardPageHost;
            if (pageHost != null)
            {
                DeviceNode deviceNode = Parent as DeviceNode;
                // The parents are looked up again at close time, so a node moved or detached while
                // the page was open saves to its current parents or not at all.
                SANNode sanNode = Parent.Parent as SANNode;
                if ((deviceNode != null) && (sanNode != null))
                {
                    // Both tags are replaced with whatever the host returns, whether or not
                    // anything was edited.
                    sanNode.Tag = pageHost.GetSANConfig();
                    deviceNode.Tag = pageHost.GetDeviceConfig();
                }

            }
        }

    }

}
