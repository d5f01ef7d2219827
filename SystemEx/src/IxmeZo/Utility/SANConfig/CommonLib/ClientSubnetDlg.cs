/*
 * Shows one list row per TOE object in two ArrayLists, primary then backup, and fills in each
 * row's clients from the SAN XML. Each TOE's columns are read by field name through reflection, so
 * any object type with matching public fields works. Every setter rebuilds the whole list, so the
 * three values can be set in any order and the view stays current after each one.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// Modeless view of the iSCSI target ports (TOEs) of the bridges, primary and backup, with
    /// their subnets and bandwidth, and the clients each port serves in the SAN XML. The
    /// iSCSI initiator pages show it and close it when they close.
    /// </summary>
    public class ClientSubnetDlg : Form
    {
        private ListView toeListView;
        private ArrayList toeList1 = new ArrayList();
        private ArrayList toeList2 = new ArrayList();
        private XmlDocument configXml = new XmlDocument();

        public ClientSubnetDlg()
        {
            toeListView = new ListView();
            SuspendLayout();
            toeListView.Dock = DockStyle.Fill;
            toeListView.View = View.Details;
            toeListView.FullRowSelect = true;
            toeListView.Columns.Add("Pool", 60, HorizontalAlignment.Left);
            toeListView.Columns.Add("Bridge", 100, HorizontalAlignment.Left);
            toeListView.Columns.Add("IP address", 100, HorizontalAlignment.Left);
            toeListView.Columns.Add("Subnet mask", 100, HorizontalAlignment.Left);
            toeListView.Columns.Add("Subscribed (MB/s)", 110, HorizontalAlignment.Left);
            toeListView.Columns.Add("Clients", 200, HorizontalAlignment.Left);
            ClientSize = new Size(680, 260);
            Controls.Add(toeListView);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Client Subnets";
            ResumeLayout(false);
        }

        public ArrayList ToeList1
        {
            set { toeList1 = value; Fill(); }
        }

        public ArrayList ToeList2
        {
            set { toeList2 = value; Fill(); }
        }

        public string ConfigXML
        {
            // A malformed string makes LoadXml throw, and then Fill is not called.
            set { configXml.LoadXml(value); Fill(); }
        }

        /// <summary>
        /// GetField with only a name finds public fields only. A missing field, or a field holding
        /// null, yields an empty string rather than an exception.
        /// </summary>
        private static string Field(object toe, string name)
        {
            FieldInfo field = toe.GetType().GetField(name);
            return field == null ? string.Empty : Convert.ToString(field.GetValue(toe));
        }

        /// <summary>
        /// Clearing first keeps rows from piling up, since every setter calls Fill again.
        /// </summary>
        private void Fill()
        {
            toeListView.Items.Clear();
            AddPool("Primary", toeList1);
            AddPool("Backup", toeList2);
        }

        private void AddPool(string pool, ArrayList toes)
        {
            foreach (object toe in toes)
            {
                string ip = Field(toe, "ipAddress");
                ListViewItem item = new ListViewItem(pool);
                item.SubItems.Add(Field(toe, "hostname"));
                item.SubItems.Add(ip);
                item.SubItems.Add(Field(toe, "subnetMask"));
                item.SubItems.Add(Field(toe, "subscribedBw"));
                ArrayList clients = new ArrayList();
                // This skips the lookup while no XML has been loaded, because a new XmlDocument
                // has no DocumentElement. It also skips a TOE without an ipAddress value, which
                // would otherwise match nothing useful.
                if (configXml.DocumentElement != null && ip != string.Empty)
                {
                    foreach (XmlNode node in configXml.SelectNodes("/SAN/Device[.//*[@*='" + ip + "']]/@Hostname"))
                    {
                        // This drops the bridge's own device, whose Hostname equals the Bridge
                        // column.
                        if (node.Value != item.SubItems[1].Text)
                            clients.Add(node.Value);
                    }
                }
                // With no clients, Join of an empty array leaves the column empty.
                item.SubItems.Add(string.Join(", ", (string[])clients.ToArray(typeof(string))));
                toeListView.Items.Add(item);
            }
        }
    }
}
