/*
 * Modal dialog asking what kind of system is being configured, whether it has failover and whether
 * live production mode is on. The caller sets SANName for display, shows the dialog, and on OK
 * reads SANType, Redundant and LiveProduction.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using IxmeZo.Utility.SANConfig;

namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
	public class GetSANTypeDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label m_name;
		private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox m_typeCombo;
        private System.Windows.Forms.CheckBox m_redundantCbx;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
        private System.Windows.Forms.CheckBox m_LiveProd;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public GetSANTypeDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		public bool Redundant{ get{ return m_redundantCbx.Checked;}}
		/// <summary>
		/// Load selects index 1, so an item is selected once the dialog has loaded, and the
		/// DropDownList style allows only listed items.
		/// </summary>
		public string SANType{ get{ return m_typeCombo.SelectedItem.ToString();}}
		public string SANName{set{ m_name.Text = value;}}
        public bool LiveProduction { get { return m_LiveProd.Checked; } }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.label1 = new System.Windows.Forms.Label();
            this.m_name = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.m_typeCombo = new System.Windows.Forms.ComboBox();
            this.m_redundantCbx = new System.Windows.Forms.CheckBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.m_LiveProd = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(14, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "K2 System Name :";
            // 
            // m_name
            // 
            this.m_name.Location = new System.Drawing.Point(122, 14);
            this.m_name.Name = "m_name";
            this.m_name.Size = new System.Drawing.Size(227, 23);
            this.m_name.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(14, 47);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(168, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "What type of K2 System is this ?";
            // 
            // m_typeCombo
            // 
            this.m_typeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_typeCombo.Items.AddRange(new object[] {
            "Nearline",
            "Online or Production",
            "Edius Workgroup",
            "Proxy Storage",
            "Third Party NAS"});
            this.m_typeCombo.Location = new System.Drawing.Point(185, 44);
            this.m_typeCombo.Name = "m_typeCombo";
            this.m_typeCombo.Size = new System.Drawing.Size(191, 21);
            this.m_typeCombo.TabIndex = 3;
            this.m_typeCombo.SelectedIndexChanged += new System.EventHandler(this.m_typeCombo_SelectedIndexChanged);
            // 
            // m_redundantCbx
            // 
            this.m_redundantCbx.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.m_redundantCbx.Location = new System.Drawing.Point(14, 74);
            this.m_redundantCbx.Name = "m_redundantCbx";
            this.m_redundantCbx.Size = new System.Drawing.Size(237, 30);
            this.m_redundantCbx.TabIndex = 4;
            this.m_redundantCbx.Text = "Does this system have failover capabilities ?";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(192, 160);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 5;
            this.button1.Text = "&OK";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button2.Location = new System.Drawing.Point(274, 160);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 6;
            this.button2.Text = "C&ancel";
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // m_LiveProd
            // 
            this.m_LiveProd.AutoSize = true;
            this.m_LiveProd.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.m_LiveProd.Checked = true;
            this.m_LiveProd.CheckState = System.Windows.Forms.CheckState.Unchecked;
            this.m_LiveProd.Location = new System.Drawing.Point(17, 112);
            this.m_LiveProd.Name = "m_LiveProd";
            this.m_LiveProd.Size = new System.Drawing.Size(234, 17);
            this.m_LiveProd.TabIndex = 7;
            this.m_LiveProd.Text = "Should live production mode be enabled ?   ";
            this.m_LiveProd.UseVisualStyleBackColor = true;
            // 
            // GetSANTypeDlg
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.button2;
            this.ClientSize = new System.Drawing.Size(388, 192);
            this.Controls.Add(this.m_LiveProd);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.m_redundantCbx);
            this.Controls.Add(this.m_typeCombo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_name);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetSANTypeDlg";
            this.Text = "K2 System Information";
            this.Load += new System.EventHandler(this.GetSANTypeDlg_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

		private void button1_Click(object sender, System.EventArgs e)
		{
			// Assigning DialogResult on a modal form closes it and makes ShowDialog return that
			// value.
			DialogResult = DialogResult.OK;
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}

        /// <summary>
        /// When the selection equals CreateSANPg1.TYPE8 or TYPE11, both checkboxes are cleared and
        /// disabled, so Redundant and LiveProduction read false. Other types re-enable them but
        /// leave them unchecked until the user checks them.
        /// </summary>
        private void m_typeCombo_SelectedIndexChanged(object sender, EventArgs e)
        {

            if (m_typeCombo.SelectedItem.ToString() == CreateSANPg1.TYPE8 || 
                m_typeCombo.SelectedItem.ToString() == CreateSANPg1.TYPE11)
            {
                this.m_redundantCbx.Enabled = false;
                this.m_redundantCbx.Checked = false;
                this.m_LiveProd.Enabled = false;
                this.m_LiveProd.Checked = false;
            }
            else
            {
                this.m_redundantCbx.Enabled = true;
                this.m_LiveProd.Enabled = true;  
            }
        }

        private void GetSANTypeDlg_Load(object sender, EventArgs e)
        {
            // Setting the index in code also raises m_typeCombo_SelectedIndexChanged, so the
            // checkbox states match the default type from the start.
            this.m_typeCombo.SelectedIndex = 1;
        }
	}
}
