/*
 * A Windows Forms settings window for several capture and import services: the registry-backed
 * import pages, the DG monitor file and the HotBinExport rule file. Main allows one instance per
 * user profile and offers to disable the Windows write filter before the form opens. Selecting a
 * tab loads that page from storage, after a licence check for every service page except
 * HotBinImport, and records the visit in m_pageVisited. Apply then runs the page Save methods in a
 * fixed order. It switches the shared import service's logon account through WMI for network
 * paths, sets that service to start automatically, restarts it and, where the filter manager
 * exists, turns the write filter back on.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.ServiceProcess; 
using System.Management; 
using System.Xml.XPath;
using System.Threading;

using Credentials;

using LicenseServer = Interop.LicenseServer;

namespace IxmeZo.K2.ServiceCenter
{	

	/// <summary>
	/// Main settings window. HotBin, Melletor, XmlImport and P2Import are stored in registry keys
	/// under HKLM\Software\IxmeZo Group. DG is stored in CatchServerMonitorConfig.xml and
	/// HotBinExport in HotBinExportConfig.xml. Apply saves every page in one pass.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Labelled Exit; Cancel_Click asks for confirmation before ending the process.
		/// </summary>
		private System.Windows.Forms.Button Cancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Melletor source folder. It is read-only, so it changes only through btnOpenPf_Click or
		/// LoadMelleTorConfig.
		/// </summary>
		private System.Windows.Forms.TextBox tbxSrcDir;
		/// <summary>
		/// Melletor destination bin, typed freely by the user and validated only when the page is
		/// saved.
		/// </summary>
		private System.Windows.Forms.TextBox tbxDstBin;
		private System.Windows.Forms.Label lblSec;
		private System.Windows.Forms.Label label5;
	
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label label11;
		/// <summary>
		/// HotBin cleanup age in days, 1 to 365. The registry stores it as seconds, so the value is
		/// scaled on load and on save.
		/// </summary>
		private System.Windows.Forms.NumericUpDown hotbinCleanFreq;
		/// <summary>
		/// HotBin poll interval in seconds, 1 to 300, stored unscaled as PollInterval.
		/// </summary>
		private System.Windows.Forms.NumericUpDown hotbinCheckFreq;
		/// <summary>
		/// Read-only. Filled by LoadHotBinConfig or btnOpenHb_Click, and the latter may turn a
		/// mapped-drive path into a share path.
		/// </summary>
		private System.Windows.Forms.TextBox srcHotbin;
		private System.Windows.Forms.TabPage hotbinPage;
		private System.Windows.Forms.TabPage welcomePage;
		private System.Windows.Forms.Label lblWelcome;
		/// <summary>
		/// HotBin destination bin. SaveHotBinSettings requires a drive letter, a colon and a
		/// non-empty name after the first backslash.
		/// </summary>
		private System.Windows.Forms.TextBox dstHotbin;
		private System.Windows.Forms.NumericUpDown melletorCleanFreq;
		private System.Windows.Forms.NumericUpDown melletorCheckFreq;
		private System.Windows.Forms.Button btnOpenHb;
		/// <summary>
		/// One dialog instance serves all four Open buttons, so each one starts at the folder
		/// picked last.
		/// </summary>
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDlg;
		private System.Windows.Forms.Button btnOpenPf;
		/// <summary>
		/// Each row holds a server address as the item text and its system type as the first
		/// subitem. SaveDGSettings writes the rows in list order.
		/// </summary>
		private System.Windows.Forms.ListView catchServerList;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Button removeBtn;
		private System.Windows.Forms.Button addBtn;
		private System.Windows.Forms.Label label12;
		/// <summary>
		/// Capacity as free text. SaveDGSettings parses it as an integer but writes the text
		/// exactly as typed.
		/// </summary>
		private System.Windows.Forms.TextBox maxHoursTxb;
		/// <summary>
		/// DG destination bin in the form drive, colon, backslash, name. Only the name part reaches
		/// the file.
		/// </summary>
		private System.Windows.Forms.TextBox dstBinTxb;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label14;
		/// <summary>
		/// DG tracking bin, held to the same two-part form as the destination bin.
		/// </summary>
		private System.Windows.Forms.TextBox shallowBinTxb;
		private System.Windows.Forms.Label label15;
		/// <summary>
		/// Its SelectedIndex values are hard-wired to pages, both in tabCtrl_SelectedIndexChanged
		/// and in the m_pageVisited checks made by ApplyAllChangesButton_Click.
		/// </summary>
		private System.Windows.Forms.TabControl tabCtrl;
		private System.Windows.Forms.Button btnXmlOpen;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.NumericUpDown xmlCleanFreq;
		private System.Windows.Forms.NumericUpDown xmlCheckFreq;
		private System.Windows.Forms.TextBox tbxXmlDstBin;
		private System.Windows.Forms.TextBox tbxXmlSrcDir;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Label label19;
		private System.Windows.Forms.Label label20;
		private System.Windows.Forms.Label label21;
		private System.Windows.Forms.TabPage xmlPage;
		private System.Windows.Forms.TabPage csPage;
		private System.Windows.Forms.TabPage melletorPage;
		/// <summary>
		/// Path of the DG monitor file. It is null until MainForm_Load sets it, and LoadDGConfig
		/// and SaveDGSettings both read it.
		/// </summary>
		private string m_csCnfgFile;
		/// <summary>
		/// Drives the Enable value that SaveHotBinSettings writes. Through its CheckedChanged
		/// handler it also decides which HotBin fields are editable.
		/// </summary>
		private CheckBox HotBinCheckBox;
		private CheckBox XmlImportCheckBox;
		private Button ApplyAllChangesButton;
		private CheckBox MelletorCheckBox;
		private CheckBox DGCheckBox;
		private TabPage p2Page;
		private CheckBox P2ImportCheckBox;
		private Button btnP2Open;
		private Label label22;
		private Label label23;
		private NumericUpDown p2CleanFreq;
		private NumericUpDown p2CheckFreq;
		private TextBox tbxP2DstBin;
		private TextBox tbxP2SrcDir;
		private Label label24;
		private Label label25;
		private Label label26;
		private Label label27;
		/// <summary>
		/// Import delay in seconds, 10 to 60 with a default of 15, stored as QTImportDelay.
		/// </summary>
		private NumericUpDown qtImportDelay;
		private Label label28;
		private Label label29;
		private TabPage hotbinExportPage;
		/// <summary>
		/// Stream count written as StreamCount. MainForm_Load may replace its designer maximum of 4
		/// with the RESOURCECOUNT value.
		/// </summary>
		private NumericUpDown numStreamUD;
		private Label label30;
		private Button btnRemove;
		private Button btnAdd;
		/// <summary>
		/// Each row's Tag holds the full ExportRule, including Criteria, IncludeSubBins and Option,
		/// which the three visible columns do not show. SaveHotK2BinSettings rebuilds the file from
		/// these Tags.
		/// </summary>
		private ListView exportRuleList;
		private ColumnHeader columnHeader3;
		private ColumnHeader columnHeader4;
		private ColumnHeader columnHeader5;
		/// <summary>
		/// Nothing here sets this box from the stored file, so it starts unchecked on every run and
		/// must be ticked before Apply writes the rules.
		/// </summary>
		private CheckBox hotK2BinCheckbox;
		/// <summary>
		/// Set by LoadHotK2BinConfig once the rule file has parsed completely, and never cleared
		/// afterwards.
		/// </summary>
		private bool bHotK2BinConfigLoaded;
		// Pages selected at least once; Apply saves the registry pages only when they were.
		private bool[] m_pageVisited = new bool[7];
		private string m_FBWFPath;

		/// <summary>
		/// Builds the controls only. No settings are read until a tab is selected.
		/// </summary>
		public MainForm()
		{
			InitializeComponent();
			m_FBWFPath = Environment.SystemDirectory + "\\FBWFMGR.exe";
		}

		/// <summary>
		/// Disposes the designer's component container together with the form.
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

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.tabCtrl = new System.Windows.Forms.TabControl();
			this.welcomePage = new System.Windows.Forms.TabPage();
			this.lblWelcome = new System.Windows.Forms.Label();
			this.hotbinPage = new System.Windows.Forms.TabPage();
			this.label29 = new System.Windows.Forms.Label();
			this.qtImportDelay = new System.Windows.Forms.NumericUpDown();
			this.label28 = new System.Windows.Forms.Label();
			this.HotBinCheckBox = new System.Windows.Forms.CheckBox();
			this.btnOpenHb = new System.Windows.Forms.Button();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.hotbinCleanFreq = new System.Windows.Forms.NumericUpDown();
			this.hotbinCheckFreq = new System.Windows.Forms.NumericUpDown();
			this.dstHotbin = new System.Windows.Forms.TextBox();
			this.srcHotbin = new System.Windows.Forms.TextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.melletorPage = new System.Windows.Forms.TabPage();
			this.MelletorCheckBox = new System.Windows.Forms.CheckBox();
			this.btnOpenPf = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.lblSec = new System.Windows.Forms.Label();
			this.melletorCleanFreq = new System.Windows.Forms.NumericUpDown();
			this.melletorCheckFreq = new System.Windows.Forms.NumericUpDown();
			this.tbxDstBin = new System.Windows.Forms.TextBox();
			this.tbxSrcDir = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.csPage = new System.Windows.Forms.TabPage();
			this.DGCheckBox = new System.Windows.Forms.CheckBox();
			this.shallowBinTxb = new System.Windows.Forms.TextBox();
			this.label15 = new System.Windows.Forms.Label();
			this.maxHoursTxb = new System.Windows.Forms.TextBox();
			this.dstBinTxb = new System.Windows.Forms.TextBox();
			this.label13 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.removeBtn = new System.Windows.Forms.Button();
			this.addBtn = new System.Windows.Forms.Button();
			this.catchServerList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.xmlPage = new System.Windows.Forms.TabPage();
			this.XmlImportCheckBox = new System.Windows.Forms.CheckBox();
			this.btnXmlOpen = new System.Windows.Forms.Button();
			this.label16 = new System.Windows.Forms.Label();
			this.label17 = new System.Windows.Forms.Label();
			this.xmlCleanFreq = new System.Windows.Forms.NumericUpDown();
			this.xmlCheckFreq = new System.Windows.Forms.NumericUpDown();
			this.tbxXmlDstBin = new System.Windows.Forms.TextBox();
			this.tbxXmlSrcDir = new System.Windows.Forms.TextBox();
			this.label18 = new System.Windows.Forms.Label();
			this.label19 = new System.Windows.Forms.Label();
			this.label20 = new System.Windows.Forms.Label();
			this.label21 = new System.Windows.Forms.Label();
			this.p2Page = new System.Windows.Forms.TabPage();
			this.P2ImportCheckBox = new System.Windows.Forms.CheckBox();
			this.btnP2Open = new System.Windows.Forms.Button();
			this.label22 = new System.Windows.Forms.Label();
			this.label23 = new System.Windows.Forms.Label();
			this.p2CleanFreq = new System.Windows.Forms.NumericUpDown();
			this.p2CheckFreq = new System.Windows.Forms.NumericUpDown();
			this.tbxP2DstBin = new System.Windows.Forms.TextBox();
			this.tbxP2SrcDir = new System.Windows.Forms.TextBox();
			this.label24 = new System.Windows.Forms.Label();
			this.label25 = new System.Windows.Forms.Label();
			this.label26 = new System.Windows.Forms.Label();
			this.label27 = new System.Windows.Forms.Label();
			this.hotbinExportPage = new System.Windows.Forms.TabPage();
			this.hotK2BinCheckbox = new System.Windows.Forms.CheckBox();
			this.btnRemove = new System.Windows.Forms.Button();
			this.btnAdd = new System.Windows.Forms.Button();
			this.exportRuleList = new System.Windows.Forms.ListView();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.numStreamUD = new System.Windows.Forms.NumericUpDown();
			this.label30 = new System.Windows.Forms.Label();
			this.Cancel = new System.Windows.Forms.Button();
			this.folderBrowserDlg = new System.Windows.Forms.FolderBrowserDialog();
			this.ApplyAllChangesButton = new System.Windows.Forms.Button();
			this.tabCtrl.SuspendLayout();
			this.welcomePage.SuspendLayout();
			this.hotbinPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.qtImportDelay)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.hotbinCleanFreq)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.hotbinCheckFreq)).BeginInit();
			this.melletorPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.melletorCleanFreq)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.melletorCheckFreq)).BeginInit();
			this.csPage.SuspendLayout();
			this.xmlPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.xmlCleanFreq)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.xmlCheckFreq)).BeginInit();
			this.p2Page.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.p2CleanFreq)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.p2CheckFreq)).BeginInit();
			this.hotbinExportPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numStreamUD)).BeginInit();
			this.SuspendLayout();
			// 
			// tabCtrl
			// 
			this.tabCtrl.Controls.Add(this.welcomePage);
			this.tabCtrl.Controls.Add(this.hotbinPage);
			this.tabCtrl.Controls.Add(this.melletorPage);
			this.tabCtrl.Controls.Add(this.csPage);
			this.tabCtrl.Controls.Add(this.xmlPage);
			this.tabCtrl.Controls.Add(this.p2Page);
			this.tabCtrl.Controls.Add(this.hotbinExportPage);
			this.tabCtrl.Location = new System.Drawing.Point(16, 16);
			this.tabCtrl.Name = "tabCtrl";
			this.tabCtrl.SelectedIndex = 0;
			this.tabCtrl.Size = new System.Drawing.Size(496, 247);
			this.tabCtrl.TabIndex = 0;
			this.tabCtrl.SelectedIndexChanged += new System.EventHandler(this.tabCtrl_SelectedIndexChanged);
			// 
			// welcomePage
			// 
			this.welcomePage.Controls.Add(this.lblWelcome);
			this.welcomePage.Location = new System.Drawing.Point(4, 22);
			this.welcomePage.Name = "welcomePage";
			this.welcomePage.Size = new System.Drawing.Size(488, 221);
			this.welcomePage.TabIndex = 3;
			this.welcomePage.Text = "Welcome";
			this.welcomePage.UseVisualStyleBackColor = true;
			// 
			// lblWelcome
			// 
			this.lblWelcome.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblWelcome.Location = new System.Drawing.Point(32, 56);
			this.lblWelcome.Name = "lblWelcome";
			this.lblWelcome.Size = new System.Drawing.Size(432, 144);
			this.lblWelcome.TabIndex = 0;
			// 
			// hotbinPage
			// 
			this.hotbinPage.Controls.Add(this.label29);
			this.hotbinPage.Controls.Add(this.qtImportDelay);
			this.hotbinPage.Controls.Add(this.label28);
			this.hotbinPage.Controls.Add(this.HotBinCheckBox);
			this.hotbinPage.Controls.Add(this.btnOpenHb);
			this.hotbinPage.Controls.Add(this.label6);
			this.hotbinPage.Controls.Add(this.label7);
			this.hotbinPage.Controls.Add(this.hotbinCleanFreq);
			this.hotbinPage.Controls.Add(this.hotbinCheckFreq);
			this.hotbinPage.Controls.Add(this.dstHotbin);
			this.hotbinPage.Controls.Add(this.srcHotbin);
			this.hotbinPage.Controls.Add(this.label8);
			this.hotbinPage.Controls.Add(this.label9);
			this.hotbinPage.Controls.Add(this.label10);
			this.hotbinPage.Controls.Add(this.label11);
			this.hotbinPage.Location = new System.Drawing.Point(4, 22);
			this.hotbinPage.Name = "hotbinPage";
			this.hotbinPage.Size = new System.Drawing.Size(488, 221);
			this.hotbinPage.TabIndex = 0;
			this.hotbinPage.Text = "HotBinImport";
			this.hotbinPage.UseVisualStyleBackColor = true;
			// 
			// label29
			// 
			this.label29.AutoSize = true;
			this.label29.Location = new System.Drawing.Point(412, 186);
			this.label29.Name = "label29";
			this.label29.Size = new System.Drawing.Size(47, 13);
			this.label29.TabIndex = 27;
			this.label29.Text = "seconds";
			// 
			// qtImportDelay
			// 
			this.qtImportDelay.Location = new System.Drawing.Point(361, 184);
			this.qtImportDelay.Maximum = new decimal(new int[] {
            60,
            0,
            0,
            0});
			this.qtImportDelay.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
			this.qtImportDelay.Name = "qtImportDelay";
			this.qtImportDelay.Size = new System.Drawing.Size(45, 20);
			this.qtImportDelay.TabIndex = 20;
			this.qtImportDelay.Value = new decimal(new int[] {
            15,
            0,
            0,
            0});
			this.qtImportDelay.LostFocus += new System.EventHandler(this.qtImportDelay_LostFocus);
			// 
			// label28
			// 
			this.label28.AutoSize = true;
			this.label28.Location = new System.Drawing.Point(233, 186);
			this.label28.Name = "label28";
			this.label28.Size = new System.Drawing.Size(123, 13);
			this.label28.TabIndex = 25;
			this.label28.Text = "QuickTime Import Delay:";
			// 
			// HotBinCheckBox
			// 
			this.HotBinCheckBox.AutoSize = true;
			this.HotBinCheckBox.Location = new System.Drawing.Point(27, 26);
			this.HotBinCheckBox.Name = "HotBinCheckBox";
			this.HotBinCheckBox.Size = new System.Drawing.Size(109, 17);
			this.HotBinCheckBox.TabIndex = 24;
			this.HotBinCheckBox.Text = "Use HotBinImport";
			this.HotBinCheckBox.UseVisualStyleBackColor = true;
			this.HotBinCheckBox.CheckedChanged += new System.EventHandler(this.HotBinCheckBox_CheckedChanged);
			// 
			// btnOpenHb
			// 
			this.btnOpenHb.Location = new System.Drawing.Point(412, 66);
			this.btnOpenHb.Name = "btnOpenHb";
			this.btnOpenHb.Size = new System.Drawing.Size(68, 22);
			this.btnOpenHb.TabIndex = 23;
			this.btnOpenHb.Text = "Open";
			this.btnOpenHb.Click += new System.EventHandler(this.btnOpenHb_Click);
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(177, 186);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(56, 16);
			this.label6.TabIndex = 21;
			this.label6.Text = "days";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(177, 146);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(56, 16);
			this.label7.TabIndex = 26;
			this.label7.Text = "seconds";
			this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// hotbinCleanFreq
			// 
			this.hotbinCleanFreq.Location = new System.Drawing.Point(126, 186);
			this.hotbinCleanFreq.Maximum = new decimal(new int[] {
            365,
            0,
            0,
            0});
			this.hotbinCleanFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.hotbinCleanFreq.Name = "hotbinCleanFreq";
			this.hotbinCleanFreq.Size = new System.Drawing.Size(45, 20);
			this.hotbinCleanFreq.TabIndex = 19;
			this.hotbinCleanFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.hotbinCleanFreq.LostFocus += new System.EventHandler(this.hotbinCleanFreq_TextChanged);
			// 
			// hotbinCheckFreq
			// 
			this.hotbinCheckFreq.Location = new System.Drawing.Point(126, 146);
			this.hotbinCheckFreq.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
			this.hotbinCheckFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.hotbinCheckFreq.Name = "hotbinCheckFreq";
			this.hotbinCheckFreq.Size = new System.Drawing.Size(45, 20);
			this.hotbinCheckFreq.TabIndex = 18;
			this.hotbinCheckFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.hotbinCheckFreq.LostFocus += new System.EventHandler(this.hotbinCheckFreq_TextChanged);
			// 
			// dstHotbin
			// 
			this.dstHotbin.Location = new System.Drawing.Point(126, 106);
			this.dstHotbin.Name = "dstHotbin";
			this.dstHotbin.Size = new System.Drawing.Size(264, 20);
			this.dstHotbin.TabIndex = 17;
			// 
			// srcHotbin
			// 
			this.srcHotbin.Location = new System.Drawing.Point(126, 66);
			this.srcHotbin.Name = "srcHotbin";
			this.srcHotbin.ReadOnly = true;
			this.srcHotbin.Size = new System.Drawing.Size(264, 20);
			this.srcHotbin.TabIndex = 16;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(24, 186);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(112, 16);
			this.label8.TabIndex = 15;
			this.label8.Text = "Cleanup Frequency:";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(24, 146);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(96, 16);
			this.label9.TabIndex = 14;
			this.label9.Text = "Check Frequency:";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(24, 106);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(96, 16);
			this.label10.TabIndex = 13;
			this.label10.Text = "Destination Bin:";
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(24, 66);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(96, 16);
			this.label11.TabIndex = 12;
			this.label11.Text = "Source Directory:";
			// 
			// melletorPage
			// 
			this.melletorPage.Controls.Add(this.MelletorCheckBox);
			this.melletorPage.Controls.Add(this.btnOpenPf);
			this.melletorPage.Controls.Add(this.label5);
			this.melletorPage.Controls.Add(this.lblSec);
			this.melletorPage.Controls.Add(this.melletorCleanFreq);
			this.melletorPage.Controls.Add(this.melletorCheckFreq);
			this.melletorPage.Controls.Add(this.tbxDstBin);
			this.melletorPage.Controls.Add(this.tbxSrcDir);
			this.melletorPage.Controls.Add(this.label4);
			this.melletorPage.Controls.Add(this.label3);
			this.melletorPage.Controls.Add(this.label2);
			this.melletorPage.Controls.Add(this.label1);
			this.melletorPage.Location = new System.Drawing.Point(4, 22);
			this.melletorPage.Name = "melletorPage";
			this.melletorPage.Size = new System.Drawing.Size(488, 221);
			this.melletorPage.TabIndex = 1;
			this.melletorPage.Text = "Melletor";
			this.melletorPage.UseVisualStyleBackColor = true;
			// 
			// MelletorCheckBox
			// 
			this.MelletorCheckBox.AutoSize = true;
			this.MelletorCheckBox.Location = new System.Drawing.Point(28, 19);
			this.MelletorCheckBox.Name = "MelletorCheckBox";
			this.MelletorCheckBox.Size = new System.Drawing.Size(84, 17);
			this.MelletorCheckBox.TabIndex = 25;
			this.MelletorCheckBox.Text = "Use Melletor";
			this.MelletorCheckBox.UseVisualStyleBackColor = true;
			this.MelletorCheckBox.CheckedChanged += new System.EventHandler(this.MelletorCheckBox_CheckedChanged);
			// 
			// btnOpenPf
			// 
			this.btnOpenPf.Location = new System.Drawing.Point(421, 57);
			this.btnOpenPf.Name = "btnOpenPf";
			this.btnOpenPf.Size = new System.Drawing.Size(60, 22);
			this.btnOpenPf.TabIndex = 24;
			this.btnOpenPf.Text = "Open";
			this.btnOpenPf.Click += new System.EventHandler(this.btnOpenPf_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(201, 177);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(56, 16);
			this.label5.TabIndex = 11;
			this.label5.Text = "days";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblSec
			// 
			this.lblSec.Location = new System.Drawing.Point(201, 137);
			this.lblSec.Name = "lblSec";
			this.lblSec.Size = new System.Drawing.Size(56, 16);
			this.lblSec.TabIndex = 10;
			this.lblSec.Text = "seconds";
			this.lblSec.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// melletorCleanFreq
			// 
			this.melletorCleanFreq.Location = new System.Drawing.Point(145, 177);
			this.melletorCleanFreq.Maximum = new decimal(new int[] {
            365,
            0,
            0,
            0});
			this.melletorCleanFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.melletorCleanFreq.Name = "melletorCleanFreq";
			this.melletorCleanFreq.Size = new System.Drawing.Size(45, 20);
			this.melletorCleanFreq.TabIndex = 9;
			this.melletorCleanFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.melletorCleanFreq.LostFocus += new System.EventHandler(this.melletorCleanFreq_TextChanged);
			// 
			// melletorCheckFreq
			// 
			this.melletorCheckFreq.Location = new System.Drawing.Point(145, 137);
			this.melletorCheckFreq.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
			this.melletorCheckFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.melletorCheckFreq.Name = "melletorCheckFreq";
			this.melletorCheckFreq.Size = new System.Drawing.Size(45, 20);
			this.melletorCheckFreq.TabIndex = 8;
			this.melletorCheckFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.melletorCheckFreq.LostFocus += new System.EventHandler(this.melletorCheckFreq_TextChanged);
			// 
			// tbxDstBin
			// 
			this.tbxDstBin.Location = new System.Drawing.Point(145, 97);
			this.tbxDstBin.Name = "tbxDstBin";
			this.tbxDstBin.Size = new System.Drawing.Size(270, 20);
			this.tbxDstBin.TabIndex = 5;
			// 
			// tbxSrcDir
			// 
			this.tbxSrcDir.Location = new System.Drawing.Point(145, 57);
			this.tbxSrcDir.Name = "tbxSrcDir";
			this.tbxSrcDir.ReadOnly = true;
			this.tbxSrcDir.Size = new System.Drawing.Size(270, 20);
			this.tbxSrcDir.TabIndex = 4;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(25, 177);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(112, 16);
			this.label4.TabIndex = 3;
			this.label4.Text = "Cleanup Frequency:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(25, 137);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(96, 16);
			this.label3.TabIndex = 2;
			this.label3.Text = "Check Frequency:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(25, 97);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(96, 16);
			this.label2.TabIndex = 1;
			this.label2.Text = "Destination Bin:";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(25, 57);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "Source Directory:";
			// 
			// csPage
			// 
			this.csPage.Controls.Add(this.DGCheckBox);
			this.csPage.Controls.Add(this.shallowBinTxb);
			this.csPage.Controls.Add(this.label15);
			this.csPage.Controls.Add(this.maxHoursTxb);
			this.csPage.Controls.Add(this.dstBinTxb);
			this.csPage.Controls.Add(this.label13);
			this.csPage.Controls.Add(this.label14);
			this.csPage.Controls.Add(this.label12);
			this.csPage.Controls.Add(this.removeBtn);
			this.csPage.Controls.Add(this.addBtn);
			this.csPage.Controls.Add(this.catchServerList);
			this.csPage.Location = new System.Drawing.Point(4, 22);
			this.csPage.Name = "csPage";
			this.csPage.Size = new System.Drawing.Size(488, 221);
			this.csPage.TabIndex = 2;
			this.csPage.Text = "DG";
			this.csPage.UseVisualStyleBackColor = true;
			// 
			// DGCheckBox
			// 
			this.DGCheckBox.AutoSize = true;
			this.DGCheckBox.Location = new System.Drawing.Point(16, 18);
			this.DGCheckBox.Name = "DGCheckBox";
			this.DGCheckBox.Size = new System.Drawing.Size(64, 17);
			this.DGCheckBox.TabIndex = 12;
			this.DGCheckBox.Text = "Use DG";
			this.DGCheckBox.UseVisualStyleBackColor = true;
			this.DGCheckBox.CheckedChanged += new System.EventHandler(this.DGCheckBox_CheckedChanged);
			// 
			// shallowBinTxb
			// 
			this.shallowBinTxb.Location = new System.Drawing.Point(304, 104);
			this.shallowBinTxb.Name = "shallowBinTxb";
			this.shallowBinTxb.Size = new System.Drawing.Size(160, 20);
			this.shallowBinTxb.TabIndex = 5;
			this.shallowBinTxb.Text = "V:\\DG_Tracking";
			// 
			// label15
			// 
			this.label15.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label15.Location = new System.Drawing.Point(304, 80);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(160, 16);
			this.label15.TabIndex = 10;
			this.label15.Text = "Tracking Bin:";
			// 
			// maxHoursTxb
			// 
			this.maxHoursTxb.Location = new System.Drawing.Point(304, 156);
			this.maxHoursTxb.Name = "maxHoursTxb";
			this.maxHoursTxb.Size = new System.Drawing.Size(160, 20);
			this.maxHoursTxb.TabIndex = 6;
			this.maxHoursTxb.Text = "120";
			// 
			// dstBinTxb
			// 
			this.dstBinTxb.Location = new System.Drawing.Point(304, 48);
			this.dstBinTxb.Name = "dstBinTxb";
			this.dstBinTxb.Size = new System.Drawing.Size(160, 20);
			this.dstBinTxb.TabIndex = 4;
			this.dstBinTxb.Text = "V:\\DG";
			// 
			// label13
			// 
			this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label13.Location = new System.Drawing.Point(304, 136);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(160, 16);
			this.label13.TabIndex = 11;
			this.label13.Text = "Capacity:";
			// 
			// label14
			// 
			this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label14.Location = new System.Drawing.Point(304, 20);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(160, 20);
			this.label14.TabIndex = 9;
			this.label14.Text = "Destination Bin:";
			// 
			// label12
			// 
			this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label12.Location = new System.Drawing.Point(13, 44);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(208, 24);
			this.label12.TabIndex = 8;
			this.label12.Text = "Catch Servers to monitor:";
			// 
			// removeBtn
			// 
			this.removeBtn.Location = new System.Drawing.Point(167, 182);
			this.removeBtn.Name = "removeBtn";
			this.removeBtn.Size = new System.Drawing.Size(72, 22);
			this.removeBtn.TabIndex = 3;
			this.removeBtn.Text = "Remove";
			this.removeBtn.Click += new System.EventHandler(this.removeBtn_Click);
			// 
			// addBtn
			// 
			this.addBtn.Location = new System.Drawing.Point(34, 182);
			this.addBtn.Name = "addBtn";
			this.addBtn.Size = new System.Drawing.Size(72, 22);
			this.addBtn.TabIndex = 2;
			this.addBtn.Text = "Add";
			this.addBtn.Click += new System.EventHandler(this.addBtn_Click);
			// 
			// catchServerList
			// 
			this.catchServerList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
			this.catchServerList.Location = new System.Drawing.Point(16, 80);
			this.catchServerList.Name = "catchServerList";
			this.catchServerList.Size = new System.Drawing.Size(264, 96);
			this.catchServerList.TabIndex = 1;
			this.catchServerList.UseCompatibleStateImageBehavior = false;
			this.catchServerList.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "System Address";
			this.columnHeader1.Width = 160;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "System Type";
			this.columnHeader2.Width = 96;
			// 
			// xmlPage
			// 
			this.xmlPage.Controls.Add(this.XmlImportCheckBox);
			this.xmlPage.Controls.Add(this.btnXmlOpen);
			this.xmlPage.Controls.Add(this.label16);
			this.xmlPage.Controls.Add(this.label17);
			this.xmlPage.Controls.Add(this.xmlCleanFreq);
			this.xmlPage.Controls.Add(this.xmlCheckFreq);
			this.xmlPage.Controls.Add(this.tbxXmlDstBin);
			this.xmlPage.Controls.Add(this.tbxXmlSrcDir);
			this.xmlPage.Controls.Add(this.label18);
			this.xmlPage.Controls.Add(this.label19);
			this.xmlPage.Controls.Add(this.label20);
			this.xmlPage.Controls.Add(this.label21);
			this.xmlPage.Location = new System.Drawing.Point(4, 22);
			this.xmlPage.Name = "xmlPage";
			this.xmlPage.Size = new System.Drawing.Size(488, 221);
			this.xmlPage.TabIndex = 4;
			this.xmlPage.Text = "XML Import";
			this.xmlPage.UseVisualStyleBackColor = true;
			// 
			// XmlImportCheckBox
			// 
			this.XmlImportCheckBox.AutoSize = true;
			this.XmlImportCheckBox.Location = new System.Drawing.Point(19, 26);
			this.XmlImportCheckBox.Name = "XmlImportCheckBox";
			this.XmlImportCheckBox.Size = new System.Drawing.Size(91, 17);
			this.XmlImportCheckBox.TabIndex = 37;
			this.XmlImportCheckBox.Text = "UseXmlImport";
			this.XmlImportCheckBox.UseVisualStyleBackColor = true;
			this.XmlImportCheckBox.CheckedChanged += new System.EventHandler(this.XmlImportCheckBox_CheckedChanged);
			// 
			// btnXmlOpen
			// 
			this.btnXmlOpen.Location = new System.Drawing.Point(412, 61);
			this.btnXmlOpen.Name = "btnXmlOpen";
			this.btnXmlOpen.Size = new System.Drawing.Size(60, 22);
			this.btnXmlOpen.TabIndex = 36;
			this.btnXmlOpen.Text = "Open";
			this.btnXmlOpen.Click += new System.EventHandler(this.btnXmlOpen_Click);
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(192, 181);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(56, 16);
			this.label16.TabIndex = 34;
			this.label16.Text = "days";
			this.label16.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(192, 141);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(56, 16);
			this.label17.TabIndex = 33;
			this.label17.Text = "seconds";
			this.label17.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// xmlCleanFreq
			// 
			this.xmlCleanFreq.Location = new System.Drawing.Point(136, 181);
			this.xmlCleanFreq.Maximum = new decimal(new int[] {
            365,
            0,
            0,
            0});
			this.xmlCleanFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.xmlCleanFreq.Name = "xmlCleanFreq";
			this.xmlCleanFreq.Size = new System.Drawing.Size(45, 20);
			this.xmlCleanFreq.TabIndex = 32;
			this.xmlCleanFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// xmlCheckFreq
			// 
			this.xmlCheckFreq.Location = new System.Drawing.Point(136, 141);
			this.xmlCheckFreq.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
			this.xmlCheckFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.xmlCheckFreq.Name = "xmlCheckFreq";
			this.xmlCheckFreq.Size = new System.Drawing.Size(45, 20);
			this.xmlCheckFreq.TabIndex = 31;
			this.xmlCheckFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// tbxXmlDstBin
			// 
			this.tbxXmlDstBin.Location = new System.Drawing.Point(134, 101);
			this.tbxXmlDstBin.Name = "tbxXmlDstBin";
			this.tbxXmlDstBin.Size = new System.Drawing.Size(272, 20);
			this.tbxXmlDstBin.TabIndex = 30;
			// 
			// tbxXmlSrcDir
			// 
			this.tbxXmlSrcDir.Location = new System.Drawing.Point(134, 61);
			this.tbxXmlSrcDir.Name = "tbxXmlSrcDir";
			this.tbxXmlSrcDir.ReadOnly = true;
			this.tbxXmlSrcDir.Size = new System.Drawing.Size(272, 20);
			this.tbxXmlSrcDir.TabIndex = 29;
			// 
			// label18
			// 
			this.label18.Location = new System.Drawing.Point(16, 181);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(112, 16);
			this.label18.TabIndex = 28;
			this.label18.Text = "Cleanup Frequency:";
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(16, 141);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(96, 16);
			this.label19.TabIndex = 27;
			this.label19.Text = "Check Frequency:";
			// 
			// label20
			// 
			this.label20.Location = new System.Drawing.Point(16, 101);
			this.label20.Name = "label20";
			this.label20.Size = new System.Drawing.Size(96, 16);
			this.label20.TabIndex = 26;
			this.label20.Text = "Destination Bin:";
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point(16, 61);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(96, 16);
			this.label21.TabIndex = 25;
			this.label21.Text = "Source Directory:";
			// 
			// p2Page
			// 
			this.p2Page.Controls.Add(this.P2ImportCheckBox);
			this.p2Page.Controls.Add(this.btnP2Open);
			this.p2Page.Controls.Add(this.label22);
			this.p2Page.Controls.Add(this.label23);
			this.p2Page.Controls.Add(this.p2CleanFreq);
			this.p2Page.Controls.Add(this.p2CheckFreq);
			this.p2Page.Controls.Add(this.tbxP2DstBin);
			this.p2Page.Controls.Add(this.tbxP2SrcDir);
			this.p2Page.Controls.Add(this.label24);
			this.p2Page.Controls.Add(this.label25);
			this.p2Page.Controls.Add(this.label26);
			this.p2Page.Controls.Add(this.label27);
			this.p2Page.Location = new System.Drawing.Point(4, 22);
			this.p2Page.Name = "p2Page";
			this.p2Page.Size = new System.Drawing.Size(488, 221);
			this.p2Page.TabIndex = 5;
			this.p2Page.Text = "P2 Import";
			this.p2Page.UseVisualStyleBackColor = true;
			// 
			// P2ImportCheckBox
			// 
			this.P2ImportCheckBox.AutoSize = true;
			this.P2ImportCheckBox.Location = new System.Drawing.Point(19, 26);
			this.P2ImportCheckBox.Name = "P2ImportCheckBox";
			this.P2ImportCheckBox.Size = new System.Drawing.Size(90, 17);
			this.P2ImportCheckBox.TabIndex = 37;
			this.P2ImportCheckBox.Text = "Use P2Import";
			this.P2ImportCheckBox.UseVisualStyleBackColor = true;
			this.P2ImportCheckBox.CheckedChanged += new System.EventHandler(this.P2ImportCheckBox_CheckedChanged);
			// 
			// btnP2Open
			// 
			this.btnP2Open.Location = new System.Drawing.Point(412, 61);
			this.btnP2Open.Name = "btnP2Open";
			this.btnP2Open.Size = new System.Drawing.Size(60, 22);
			this.btnP2Open.TabIndex = 36;
			this.btnP2Open.Text = "Open";
			this.btnP2Open.Click += new System.EventHandler(this.btnP2Open_Click);
			// 
			// label22
			// 
			this.label22.Location = new System.Drawing.Point(192, 181);
			this.label22.Name = "label22";
			this.label22.Size = new System.Drawing.Size(56, 16);
			this.label22.TabIndex = 34;
			this.label22.Text = "days";
			this.label22.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label23
			// 
			this.label23.Location = new System.Drawing.Point(192, 141);
			this.label23.Name = "label23";
			this.label23.Size = new System.Drawing.Size(56, 16);
			this.label23.TabIndex = 33;
			this.label23.Text = "seconds";
			this.label23.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// p2CleanFreq
			// 
			this.p2CleanFreq.Location = new System.Drawing.Point(136, 181);
			this.p2CleanFreq.Maximum = new decimal(new int[] {
            365,
            0,
            0,
            0});
			this.p2CleanFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.p2CleanFreq.Name = "p2CleanFreq";
			this.p2CleanFreq.Size = new System.Drawing.Size(45, 20);
			this.p2CleanFreq.TabIndex = 32;
			this.p2CleanFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// p2CheckFreq
			// 
			this.p2CheckFreq.Location = new System.Drawing.Point(136, 141);
			this.p2CheckFreq.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
			this.p2CheckFreq.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.p2CheckFreq.Name = "p2CheckFreq";
			this.p2CheckFreq.Size = new System.Drawing.Size(45, 20);
			this.p2CheckFreq.TabIndex = 31;
			this.p2CheckFreq.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// tbxP2DstBin
			// 
			this.tbxP2DstBin.Location = new System.Drawing.Point(134, 101);
			this.tbxP2DstBin.Name = "tbxP2DstBin";
			this.tbxP2DstBin.Size = new System.Drawing.Size(272, 20);
			this.tbxP2DstBin.TabIndex = 30;
			// 
			// tbxP2SrcDir
			// 
			this.tbxP2SrcDir.Location = new System.Drawing.Point(134, 61);
			this.tbxP2SrcDir.Name = "tbxP2SrcDir";
			this.tbxP2SrcDir.ReadOnly = true;
			this.tbxP2SrcDir.Size = new System.Drawing.Size(272, 20);
			this.tbxP2SrcDir.TabIndex = 29;
			// 
			// label24
			// 
			this.label24.Location = new System.Drawing.Point(16, 181);
			this.label24.Name = "label24";
			this.label24.Size = new System.Drawing.Size(112, 16);
			this.label24.TabIndex = 28;
			this.label24.Text = "Cleanup Frequency:";
			// 
			// label25
			// 
			this.label25.Location = new System.Drawing.Point(16, 141);
			this.label25.Name = "label25";
			this.label25.Size = new System.Drawing.Size(96, 16);
			this.label25.TabIndex = 27;
			this.label25.Text = "Check Frequency:";
			// 
			// label26
			// 
			this.label26.Location = new System.Drawing.Point(16, 101);
			this.label26.Name = "label26";
			this.label26.Size = new System.Drawing.Size(96, 16);
			this.label26.TabIndex = 26;
			this.label26.Text = "Destination Bin:";
			// 
			// label27
			// 
			this.label27.Location = new System.Drawing.Point(16, 61);
			this.label27.Name = "label27";
			this.label27.Size = new System.Drawing.Size(96, 16);
			this.label27.TabIndex = 25;
			this.label27.Text = "Source Directory:";
			// 
			// hotbinExportPage
			// 
			this.hotbinExportPage.Controls.Add(this.hotK2BinCheckbox);
			this.hotbinExportPage.Controls.Add(this.btnRemove);
			this.hotbinExportPage.Controls.Add(this.btnAdd);
			this.hotbinExportPage.Controls.Add(this.exportRuleList);
			this.hotbinExportPage.Controls.Add(this.numStreamUD);
			this.hotbinExportPage.Controls.Add(this.label30);
			this.hotbinExportPage.Location = new System.Drawing.Point(4, 22);
			this.hotbinExportPage.Name = "hotbinExportPage";
			this.hotbinExportPage.Size = new System.Drawing.Size(488, 221);
			this.hotbinExportPage.TabIndex = 6;
			this.hotbinExportPage.Text = "HotBinExport";
			this.hotbinExportPage.UseVisualStyleBackColor = true;
			// 
			// hotK2BinCheckbox
			// 
			this.hotK2BinCheckbox.AutoSize = true;
			this.hotK2BinCheckbox.Location = new System.Drawing.Point(20, 15);
			this.hotK2BinCheckbox.Name = "hotK2BinCheckbox";
			this.hotK2BinCheckbox.Size = new System.Drawing.Size(110, 17);
			this.hotK2BinCheckbox.TabIndex = 6;
			this.hotK2BinCheckbox.Text = "Use HotBinExport";
			this.hotK2BinCheckbox.UseVisualStyleBackColor = true;
			this.hotK2BinCheckbox.CheckedChanged += new System.EventHandler(this.hotK2BinCheckbox_CheckedChanged);
			// 
			// btnRemove
			// 
			this.btnRemove.Enabled = false;
			this.btnRemove.Location = new System.Drawing.Point(297, 185);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new System.Drawing.Size(67, 22);
			this.btnRemove.TabIndex = 5;
			this.btnRemove.Text = "Remove";
			this.btnRemove.UseVisualStyleBackColor = true;
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// btnAdd
			// 
			this.btnAdd.Enabled = false;
			this.btnAdd.Location = new System.Drawing.Point(111, 185);
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.Size = new System.Drawing.Size(67, 22);
			this.btnAdd.TabIndex = 4;
			this.btnAdd.Text = "Add";
			this.btnAdd.UseVisualStyleBackColor = true;
			this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			// 
			// exportRuleList
			// 
			this.exportRuleList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5});
			this.exportRuleList.Enabled = false;
			this.exportRuleList.Location = new System.Drawing.Point(20, 73);
			this.exportRuleList.Name = "exportRuleList";
			this.exportRuleList.Size = new System.Drawing.Size(450, 99);
			this.exportRuleList.TabIndex = 3;
			this.exportRuleList.UseCompatibleStateImageBehavior = false;
			this.exportRuleList.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Source K2 Bin";
			this.columnHeader3.Width = 160;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Destination Folder";
			this.columnHeader4.Width = 170;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Generated File Type";
			this.columnHeader5.Width = 116;
			// 
			// numStreamUD
			// 
			this.numStreamUD.Enabled = false;
			this.numStreamUD.Location = new System.Drawing.Point(154, 44);
			this.numStreamUD.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
			this.numStreamUD.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numStreamUD.Name = "numStreamUD";
			this.numStreamUD.Size = new System.Drawing.Size(75, 20);
			this.numStreamUD.TabIndex = 2;
			this.numStreamUD.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
			// 
			// label30
			// 
			this.label30.AutoSize = true;
			this.label30.Location = new System.Drawing.Point(18, 46);
			this.label30.Name = "label30";
			this.label30.Size = new System.Drawing.Size(95, 13);
			this.label30.TabIndex = 0;
			this.label30.Text = "Number of streams";
			// 
			// Cancel
			// 
			this.Cancel.Location = new System.Drawing.Point(330, 285);
			this.Cancel.Name = "Cancel";
			this.Cancel.Size = new System.Drawing.Size(96, 24);
			this.Cancel.TabIndex = 1;
			this.Cancel.Text = "Exit";
			this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
			// 
			// ApplyAllChangesButton
			// 
			this.ApplyAllChangesButton.Location = new System.Drawing.Point(82, 285);
			this.ApplyAllChangesButton.Name = "ApplyAllChangesButton";
			this.ApplyAllChangesButton.Size = new System.Drawing.Size(104, 24);
			this.ApplyAllChangesButton.TabIndex = 36;
			this.ApplyAllChangesButton.Text = "Apply";
			this.ApplyAllChangesButton.Click += new System.EventHandler(this.ApplyAllChangesButton_Click);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(528, 331);
			this.Controls.Add(this.ApplyAllChangesButton);
			this.Controls.Add(this.Cancel);
			this.Controls.Add(this.tabCtrl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "K2 Capture Services";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.tabCtrl.ResumeLayout(false);
			this.welcomePage.ResumeLayout(false);
			this.hotbinPage.ResumeLayout(false);
			this.hotbinPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.qtImportDelay)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.hotbinCleanFreq)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.hotbinCheckFreq)).EndInit();
			this.melletorPage.ResumeLayout(false);
			this.melletorPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.melletorCleanFreq)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.melletorCheckFreq)).EndInit();
			this.csPage.ResumeLayout(false);
			this.csPage.PerformLayout();
			this.xmlPage.ResumeLayout(false);
			this.xmlPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.xmlCleanFreq)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.xmlCheckFreq)).EndInit();
			this.p2Page.ResumeLayout(false);
			this.p2Page.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.p2CleanFreq)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.p2CheckFreq)).EndInit();
			this.hotbinExportPage.ResumeLayout(false);
			this.hotbinExportPage.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.numStreamUD)).EndInit();
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Windows Forms and its dialogs need a single-threaded apartment. Main takes the
		/// single-instance mutex first, then checks the write filter, and only then shows the form.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// The Mutex constructor sets this to true only when this process created the named
			// mutex. Because initiallyOwned is true, the process then also owns it.
			bool createdNew = false;
			// A backslash in a mutex name is read as a kernel namespace separator, so the
			// path-based name has them replaced. Basing the name on UserAppDataPath makes the lock
			// per user profile.
			string applicationName = Application.UserAppDataPath.Replace("\\", "_");
			
			// Use a mutex to prevent creating multiple instance of the application.
			Mutex m = new Mutex(true, applicationName, out createdNew);
			// A second launch under the same profile finds that the mutex already exists. It shows
			// a note and returns without opening a form.
			if (!createdNew)
			{
				System.Windows.Forms.MessageBox.Show("An instance of K2 Capture Services application is already running.", 
					"Summit Capture Services", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}
			
			// Check if the write filter is enabled or not. 
			if (WriteFilterIsEnabled())
			{
				// Cancelling this prompt still opens the form. Apply checks the filter again and
				// saves nothing while the filter is on.
				string msg = "The write filter is enabled. Before making a change you must disable the write filter, which requires a restart. Click OK to restart and disable the write filter.";
				if (DialogResult.OK == MessageBox.Show(msg, "WriteFilterAlert", MessageBoxButtons.OKCancel)) 
				{
					// Runs the filter manager with /disable in a hidden window. UseShellExecute
					// must be false for the output redirection to be allowed.
					System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(System.Environment.SystemDirectory, "FBWFMGR.exe"), "/disable");
					psInfo.RedirectStandardOutput = true;
					psInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
					psInfo.UseShellExecute = false;
					System.Diagnostics.Process ps = System.Diagnostics.Process.Start(psInfo);

					// The restart is issued only if the disable command finished within 2 seconds.
					// Otherwise, and when the user cancels, the form opens with the filter still
					// on.
					ps.WaitForExit(2000); 
					if(ps.HasExited == true) 
					{
						// Forces an immediate restart: -r restarts, -f closes running applications
						// and -t 0 removes the delay. Returning here skips Application.Run.
						System.Diagnostics.Process.Start("shutdown.exe", "-r -f -t 0");
						return;
					}
				}
			}
			// Blocks until the form closes.
			Application.Run(new MainForm());
			// Keeps the mutex reachable until the form closes. If it were collected earlier, its
			// ownership would be released and a second instance could start.
			GC.KeepAlive(m);
		}

		/// <summary>
		/// Runs FBWFMGR.exe /displayConfig and reports whether the filter is enabled for the
		/// current session. Returns false if the tool is missing, does not finish within 2 seconds,
		/// or prints no such section.
		/// </summary>
		private static bool WriteFilterIsEnabled()
		{
			// The filter manager is looked for only in the system directory. Without it, the
			// machine is treated as having no write filter.
			string strFileName = Path.Combine(System.Environment.SystemDirectory, "FBWFMGR.exe");
			
			// Check if this machine has been installed with write filter. 
			if(File.Exists(strFileName))
			{
				// /displayConfig prints the filter settings. The output is read through
				// StandardOutput, which needs UseShellExecute set to false.
				System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo(strFileName, "/displayConfig") ;
				psInfo.RedirectStandardOutput = true;
				psInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				psInfo.UseShellExecute = false;
				System.Diagnostics.Process ps = System.Diagnostics.Process.Start(psInfo);

				System.IO.StreamReader ss = ps.StandardOutput;
				// Waits at most 2 seconds. If the tool is still running, the filter is reported as
				// disabled.
				ps.WaitForExit(2000); 

				if(ps.HasExited == true) 
				{
					// The whole output is read at once, after the process has exited.
					string strResult = ss.ReadToEnd();
					// Splitting on '\n' can leave a trailing '\r' on each line. The substring
					// checks below are not affected by it.
					string[] lines = strResult.Split('\n');
					// Becomes true on the marker line, so the decision is made on the next pass of
					// the loop.
					bool foundCS = false;
					foreach (string line in lines)
					{
						if (foundCS)
						{
							if (line.IndexOf("filter state") != -1 && line.IndexOf("enabled") != -1)
							{
								return true;
							}
							else
							{
								return false;
							}
						}
						
						// Only the line directly after "current session" is checked. Unless that
						// line holds both "filter state" and "enabled", the result is false.
						// Matching is case-sensitive.
						if (line.IndexOf("current session" ) != -1)
						{
							foundCS = true;
						}
					}
				}
			}
			// Reached when the tool is absent, still running after the wait, or when the marker
			// line is never found or is the last line.
			return false;
		}

		/// <summary>
		/// Runs once when the form first loads. It sets the welcome text and the DG file path,
		/// probes write access to the settings key and limits the stream spinner.
		/// </summary>
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			lblWelcome.Text = "Welcome to K2 Capture Services. \r\n\r\nYou may configure the HotBin service and XmlImport service here.";
			// The separator follows the platform, as CatchServerObj reads the file.
			m_csCnfgFile = "C:\\profile\\config\\CatchServerMonitorConfig.xml".Replace('\\', Path.DirectorySeparatorChar);
			
			// Check if the user has the priviledge to set registry. 
			try
			{
				// Opening the key for writing is the privilege probe. A missing key returns null
				// and Close then throws, so that case also reports insufficient privilege.
				Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group", true);
				regKey.Close();
			}
			catch(Exception ex)
			{
				// The message includes the exception text. Application.Exit then closes the forms,
				// but the rest of this method still runs first.
				MessageBox.Show(this, "You don't have enough priviledge to run the Summit Capture Services application. " + ex.Message, "Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				Application.Exit();
			}

            try
            {
                // Opened read-only, since only the RESOURCECOUNT value is needed.
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\Transfers\\Transfer Queue", false);
                if (regKey != null)
                {
                    // A missing value converts to 0 and keeps the designer maximum of 4. A failure
                    // reading the key is ignored with the same result.
                    int maxStreams = Convert.ToInt32(regKey.GetValue("RESOURCECOUNT"));
                    if (maxStreams > 0)
                    {
                        // Example: a RESOURCECOUNT of 2 limits the spinner to 1 through 2, and a
                        // stored StreamCount of 4 is then shown as 2.
                        numStreamUD.Maximum = maxStreams;
                    }
                }
            }
            catch
            {
            }
        } 

		/// <summary>
		/// Asks for confirmation. Answering No leaves the form open.
		/// </summary>
		private void Cancel_Click(object sender, System.EventArgs e)
		{
			if (DialogResult.Yes == MessageBox.Show(this, "Are you sure to exit the Summit Capture Services?", "Summit Capture Services",
				MessageBoxButtons.YesNo, MessageBoxIcon.Question))
			{
				Close();
				// Ends the process at once, so Main does not continue past Application.Run.
				System.Environment.Exit(0);
			}
		}

		private void melletorCheckFreq_TextChanged(object sender, System.EventArgs e)
		{
			if(melletorCheckFreq.Value > melletorCheckFreq.Maximum)
			{

			}
		}

		private void melletorCleanFreq_TextChanged(object sender, System.EventArgs e)
		{
			if(melletorCleanFreq.Value > melletorCleanFreq.Maximum)
			{

			}
		}

		private void hotbinCheckFreq_TextChanged(object sender, System.EventArgs e)
		{
			if(hotbinCheckFreq.Value > hotbinCheckFreq.Maximum)
			{

			}
		}

		private void hotbinCleanFreq_TextChanged(object sender, System.EventArgs e)
		{
			if(hotbinCleanFreq.Value > hotbinCleanFreq.Maximum)
			{

			}
		}

		private void qtImportDelay_LostFocus(object sender, System.EventArgs e)
		{
			if(qtImportDelay.Value > qtImportDelay.Maximum)
			{
				
			}
		}

		/// <summary>
		/// Indexes follow the order in which pages are added to tabCtrl: 0 Welcome, 1 HotBinImport,
		/// 2 Melletor, 3 DG, 4 XML Import, 5 P2 Import, 6 HotBinExport. Reordering the pages
		/// changes which loader runs. Every visit reloads the page and replaces unsaved edits on
		/// it; only HotBinExport loads once. HotBin has no licence check.
		/// </summary>
		private void tabCtrl_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// The array has seven entries, one per page, so the index stays in range only while
			// the tab control keeps seven pages.
			m_pageVisited[tabCtrl.SelectedIndex] = true;
			// HotBin page
			if (tabCtrl.SelectedIndex == 1)
			{
				
				// HotBinImport reloads from the registry on every visit.
				LoadHotBinConfig();
			}

				// Melletor page
			else if (tabCtrl.SelectedIndex == 2)
			{
				// Melletor, DG, XML Import, P2 Import and HotBinExport share one pattern. Each
				// queries its licence and exits when the query fails. When unlicensed, it disables
				// the page and offers the licence wizard; when licensed, it loads the settings.
				bool bLicensed = false;

				try
				{
					// A failed licence query exits the application instead of leaving the page
					// usable.
					bLicensed = IsLicensed("K2-MelletorService");
				}
				catch(Exception ex)
				{
					// The page is disabled before the message box appears, so it cannot be used
					// while the error is shown.
					MelletorCheckBox.Enabled = false;
					MelletorCheckBox.Checked = false;
					DisableMelletorControls();

					MessageBox.Show(this, "Not able to check the license file. " + ex.Message, "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					// Application.Exit closes the forms. The return skips the licence result,
					// which was never set.
					Application.Exit();
					return;
				}

				// Unlicensed: the Use checkbox is disabled too, and nothing re-enables it, so the
				// page stays off for the rest of this run.
				if (!bLicensed)
				{
					MelletorCheckBox.Enabled = false;
					MelletorCheckBox.Checked = false;
					DisableMelletorControls();

					// Yes starts the licence wizard and then exits. No keeps the application open
					// with this page disabled.
					if (DialogResult.Yes == MessageBox.Show(this, "The Melletor service is not licensed. Would you like to start the process of getting a license now?", "Summit Capture Services",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question))
					{
						MessageBox.Show(this, "Please re-run the Summit Capture Services application after you receive the license file.", "Summit Capture Services",
							MessageBoxButtons.OK, MessageBoxIcon.Information);
						// The batch file name is the component name without the "K2-" prefix used
						// for IsLicensed.
						GetLicenseProc("MelletorService");
						Application.Exit();
					}
				}
				else
				{
					// Licensed: the page reloads from the MelletorBin key each time it is
					// selected.
					LoadMelleTorConfig();
				}
			}

				// Catch Servers monitor page
			else if (tabCtrl.SelectedIndex == 3)
			{
				bool bLicensed = false;

				try
				{
					// DG follows the same licence flow as Melletor.
					bLicensed = IsLicensed("K2-DGService");
				}
				catch(Exception ex)
				{
					DGCheckBox.Enabled = false;
					DGCheckBox.Checked = false;
					DisableDGControls();

					MessageBox.Show(this, "Not able to check the license file. " + ex.Message, "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					Application.Exit();
					return;
				}
				
				if (!bLicensed)
				{
					DGCheckBox.Enabled = false;
					DGCheckBox.Checked = false;
					DisableDGControls();

					if (DialogResult.Yes == MessageBox.Show(this, "The 'Catch Server Engine' service is not licensed. Would you like to start the process of getting a license now?", "Summit Capture Services",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question))
					{
						MessageBox.Show(this, "Please re-run the Summit Capture Services application after you receive the license file.", "Summit Capture Services",
							MessageBoxButtons.OK, MessageBoxIcon.Information);
						GetLicenseProc("DGService");
						Application.Exit();
					}
				}
				else
				{
					// Reloads the server list, the bins and the capacity from the DG file on every
					// visit.
					LoadDGConfig();
				}
			}
			// XmlImport page
			else if (tabCtrl.SelectedIndex == 4)
			{
				bool bLicensed = false;

				try
				{
					// XML Import follows the same licence flow.
					bLicensed = IsLicensed("K2-XmlImportService");
				}
				catch(Exception ex)
				{
					XmlImportCheckBox.Enabled = false;
					XmlImportCheckBox.Checked = false;
					DisableXmlImportControls();

					MessageBox.Show(this, "Not able to check the license file. " + ex.Message, "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					Application.Exit();
					return;
				}
				
				if (!bLicensed)
				{
					XmlImportCheckBox.Enabled = false;
					XmlImportCheckBox.Checked = false;
					DisableXmlImportControls();

					if (DialogResult.Yes == MessageBox.Show(this, "The 'IxmeZo XML Movie Importer' service is not licensed. Would you like to start the process of getting a license now?", "Summit Capture Services",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question))
					{
						MessageBox.Show(this, "Please re-run the Summit Capture Services application after you receive the license file.", "Summit Capture Services",
							MessageBoxButtons.OK, MessageBoxIcon.Information);
						GetLicenseProc("XmlImportService");
						Application.Exit();
					}
				}
				else
				{
					// Reloads from the XmlImport key on every visit.
					LoadXmlImportConfig();
				}
			}
			
				// P2Import page
			else if (tabCtrl.SelectedIndex == 5)
			{
				bool bLicensed = false;

				try
				{
					// P2 Import follows the same licence flow.
					bLicensed = IsLicensed("K2-P2ImportService");
				}
				catch(Exception ex)
				{
					P2ImportCheckBox.Enabled = false;
					P2ImportCheckBox.Checked = false;
					DisableP2ImportControls();

					MessageBox.Show(this, "Not able to check the license file. " + ex.Message, "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					Application.Exit();
					return;
				}
				
				if (!bLicensed)
				{
					P2ImportCheckBox.Enabled = false;
					P2ImportCheckBox.Checked = false;
					DisableP2ImportControls();

					if (DialogResult.Yes == MessageBox.Show(this, "The 'IxmeZo P2 Movie Importer' service is not licensed. Would you like to start the process of getting a license now?", "Summit Capture Services",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question))
					{
						MessageBox.Show(this, "Please re-run the Summit Capture Services application after you receive the license file.", "Summit Capture Services",
							MessageBoxButtons.OK, MessageBoxIcon.Information);
						GetLicenseProc("P2ImportService");
						Application.Exit();
					}
				}
				else
				{
					// Reloads from the P2Import key on every visit.
					LoadP2ImportConfig();
				}
			}

				// HotBinExport page
			else if(tabCtrl.SelectedIndex == 6)
			{
				bool bLicensed = false;
				try
				{
					// HotBinExport licence check. Here the rule controls are disabled directly
					// rather than through a helper method.
					bLicensed = IsLicensed("K2-HotBinExportService");
				}
				catch(Exception ex)
				{
					hotK2BinCheckbox.Enabled = false;
					hotK2BinCheckbox.Checked = false;
					btnAdd.Enabled = false;
					numStreamUD.Enabled = false;
					exportRuleList.Enabled = false;

					MessageBox.Show(this, "Not able to check the license file for HotBinExport service. " + ex.Message, "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					Application.Exit();
					return;
				}

				if (!bLicensed)
				{
					hotK2BinCheckbox.Enabled = false;
					hotK2BinCheckbox.Checked = false;
					btnAdd.Enabled = false;
					numStreamUD.Enabled = false;
					exportRuleList.Enabled = false;

					if (DialogResult.Yes == MessageBox.Show(this, "The 'IxmeZo HotBinExport' service is not licensed. Would you like to start the process of getting a license now?", "Summit Capture Services",
						MessageBoxButtons.YesNo, MessageBoxIcon.Question))
					{
						MessageBox.Show(this, "Please re-run the Summit Capture Services application after you receive the license file.", "Summit Capture Services",
							MessageBoxButtons.OK, MessageBoxIcon.Information);
						// Unlike the other pages, the name passed keeps the same prefix as the
						// IsLicensed call, so the batch file looked for is named after the full
						// component name.
						GetLicenseProc("K2-HotBinExportService");
						Application.Exit();
					}
				}
				else
				{
					// The rule file is read only on the first successful visit. Later visits keep
					// the rows and any edits already in the list.
					LoadHotK2BinConfig();
				}
			}
		}

		/// <summary>
		/// Greys out the HotBin fields but leaves HotBinCheckBox enabled, so the service can be
		/// switched back on.
		/// </summary>
		private void DisableHotBinControls()
		{
			srcHotbin.Enabled = false;
			dstHotbin.Enabled = false;
			hotbinCheckFreq.Enabled = false;
			hotbinCleanFreq.Enabled = false;
			qtImportDelay.Enabled = false;
		}

		/// <summary>
		/// Counterpart of DisableHotBinControls, used when HotBin is enabled by the loader or by
		/// the checkbox.
		/// </summary>
		private void EnableHotBinControls()
		{
			srcHotbin.Enabled = true;
			dstHotbin.Enabled = true;
			hotbinCheckFreq.Enabled = true;
			hotbinCleanFreq.Enabled = true;
			qtImportDelay.Enabled = true;
		}

		/// <summary>
		/// Greys out the Melletor fields but leaves the checkbox alone.
		/// </summary>
		private void DisableMelletorControls()
		{
			tbxSrcDir.Enabled = false;
			tbxDstBin.Enabled = false;
			melletorCheckFreq.Enabled = false;
			melletorCleanFreq.Enabled = false;
		}

		private void EnableMelletorControls()
		{
			tbxSrcDir.Enabled = true;
			tbxDstBin.Enabled = true;
			melletorCheckFreq.Enabled = true;
			melletorCleanFreq.Enabled = true;
		}

		/// <summary>
		/// Disables the server list and the three bin and capacity fields of the DG page.
		/// </summary>
		private void DisableDGControls()
		{
			catchServerList.Enabled = false;
			dstBinTxb.Enabled =false;
			shallowBinTxb.Enabled  = false;
			maxHoursTxb.Enabled = false;
		}

		private void EnableDGControls()
		{
			catchServerList.Enabled = true;
			dstBinTxb.Enabled = true;
			shallowBinTxb.Enabled = true;
			maxHoursTxb.Enabled = true;
		}

		/// <summary>
		/// Disables the XML Import fields. The checkbox stays usable.
		/// </summary>
		private void DisableXmlImportControls()
		{
			tbxXmlSrcDir.Enabled = false;
			tbxXmlDstBin.Enabled = false;
			xmlCheckFreq.Enabled = false;
			xmlCleanFreq.Enabled = false;
		}

		private void EnableXmlImportControls()
		{
			tbxXmlSrcDir.Enabled = true;
			tbxXmlDstBin.Enabled = true;
			xmlCheckFreq.Enabled = true;
			xmlCleanFreq.Enabled = true;
		}

		/// <summary>
		/// Disables the P2 Import fields. The checkbox stays usable.
		/// </summary>
		private void DisableP2ImportControls()
		{
			tbxP2SrcDir.Enabled = false;
			tbxP2DstBin.Enabled = false;
			p2CheckFreq.Enabled = false;
			p2CleanFreq.Enabled = false;
		}

		private void EnableP2ImportControls()
		{
			tbxP2SrcDir.Enabled = true;
			tbxP2DstBin.Enabled = true;
			p2CheckFreq.Enabled = true;
			p2CleanFreq.Enabled = true;
		}

		/// <summary>
		/// Fills the HotBinImport page from the HotBin registry key. It falls back to fixed
		/// defaults when the key is missing, when text values are empty and when numbers are out of
		/// range.
		/// </summary>
		private void LoadHotBinConfig()
		{
			Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\HotBin", true);
			// With no HotBin key, nothing is written. The defaults are shown with the controls
			// disabled until Apply creates the key.
			if (regKey == null)
			{
				// The HotBin is not configured yet. Will display some default setting
				HotBinCheckBox.Checked = false;
				// Defaults shown when the key is absent. The same folder is used for both source
				// and destination.
				srcHotbin.Text = "V:\\IMPORTS";
				dstHotbin.Text = "V:\\IMPORTS";
				hotbinCheckFreq.Value = new decimal(5);
				hotbinCleanFreq.Value = new decimal(7);
				qtImportDelay.Value = new decimal(15);

				DisableHotBinControls();
				return;
			}

			// A missing Enable value counts as enabled and is written back as 1, which is why the
			// key is opened for writing.
			object oEnable = regKey.GetValue("Enable");
			if (oEnable == null)
			{
				regKey.SetValue("Enable", 1);
				HotBinCheckBox.Checked = true;
				EnableHotBinControls();
			}
			else
			{
				// A DWORD converts to true for any nonzero value. A string value must read True or
				// False, or the conversion throws.
				if (Convert.ToBoolean(oEnable))
				{
					HotBinCheckBox.Checked = true;
					EnableHotBinControls();
				}
				else
				{
					HotBinCheckBox.Checked = false;
					DisableHotBinControls();
				}
			}

			// An empty string value falls back to the default, just as a missing one does.
			object oSrcBin = regKey.GetValue("SrcBin");
			if (oSrcBin != null && oSrcBin.ToString().Length > 0)
			{
				srcHotbin.Text = oSrcBin.ToString();
			}
			else
			{
				srcHotbin.Text = "V:\\IMPORTS";
			}

			object oDstBin = regKey.GetValue("DstBin");
			if (oDstBin != null && oDstBin.ToString().Length > 0)
			{
				dstHotbin.Text = oDstBin.ToString();
			}
			else
			{
				dstHotbin.Text = "V:\\IMPORTS";
			}

			// HotBin keeps DelInterval in seconds. 604800 / 86400 shows as 7 days. Integer
			// division drops partial days, so 129600 shows as 1. A missing value converts to 0 and
			// is shown as 1 day.
			object oCleanInterval = Convert.ToInt32(regKey.GetValue("DelInterval")) / 86400;
			if (oCleanInterval != null)
			{
				// A day count above 365 is shown as 1 rather than clamped to the maximum. For
				// example, 63072000 seconds is 730 days and shows as 1.
				if (Convert.ToDecimal(oCleanInterval) > hotbinCleanFreq.Maximum)
				{
					hotbinCleanFreq.Value = new decimal(1);
				}
				else if (Convert.ToDecimal(oCleanInterval) == new decimal(0))
				{
					// Zero days cannot be shown by the spinner, whose minimum is 1.
					hotbinCleanFreq.Value = new decimal(1);
				}
				else
				{
					hotbinCleanFreq.Value = Convert.ToDecimal(oCleanInterval);
				}
			}
			else
			{
				hotbinCleanFreq.Value = new decimal(1);
			}

			object oCheckInterval = regKey.GetValue("PollInterval");
			if (oCheckInterval != null)
			{
				// Values above the maximum of 300 fall back to the default of 5.
				if (Convert.ToDecimal(oCheckInterval) > hotbinCheckFreq.Maximum)
				{
					hotbinCheckFreq.Value = new decimal(5);
				}
				else
				{
					// PollInterval is stored in seconds and shown without scaling.
					hotbinCheckFreq.Value = Convert.ToDecimal(oCheckInterval);
				}
			}
			else
			{
				hotbinCheckFreq.Value = new decimal(5);
			}

			object oQTImportDelay = regKey.GetValue("QTImportDelay");
			if (oQTImportDelay != null)
			{
				// Values above the maximum of 60 fall back to the default of 15.
				if(Convert.ToDecimal(oQTImportDelay) > qtImportDelay.Maximum)
				{
					qtImportDelay.Value = new decimal(15);
				}
				else
				{
					// The stored delay is shown in seconds, unscaled.
					qtImportDelay.Value = Convert.ToDecimal(oQTImportDelay);
				}
			}
			else
			{
				qtImportDelay.Value = new decimal(15);
			}
		}

		/// <summary>
		/// Same flow as LoadHotBinConfig for the MelletorBin key, except that DelInterval is read
		/// as days without scaling.
		/// </summary>
		private void LoadMelleTorConfig()
		{
			Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\MelletorBin", true);
			if (regKey == null)
			{
				// The Melletor service is not configured yet. Will display some default setting
				MelletorCheckBox.Checked = false;
				// Defaults shown when the MelletorBin key does not exist yet.
				tbxSrcDir.Text = "V:\\MELLETOR";
				tbxDstBin.Text = "V:\\MELLETOR";
				melletorCheckFreq.Value = new decimal(5);
				melletorCleanFreq.Value = new decimal(7);

				DisableMelletorControls();
				return;
			}

			// As with HotBin, a missing Enable value is stored as 1 and shown as enabled.
			object oEnable = regKey.GetValue("Enable");
			if (oEnable == null)
			{
				regKey.SetValue("Enable", 1);
				MelletorCheckBox.Checked = true;
				EnableMelletorControls();
			}
			else
			{
				if (Convert.ToBoolean(oEnable))
				{
					MelletorCheckBox.Checked = true;
					EnableMelletorControls();
				}
				else
				{
					MelletorCheckBox.Checked = false;
					DisableMelletorControls();
				}
			}

			object oSrcBin = regKey.GetValue("SrcBin");
			if (oSrcBin != null && oSrcBin.ToString().Length > 0)
			{
				tbxSrcDir.Text = oSrcBin.ToString();
			}
			else
			{
				tbxSrcDir.Text = "V:\\MELLETOR";
			}

			object oDstBin = regKey.GetValue("DstBin");
			if (oDstBin != null && oDstBin.ToString().Length > 0)
			{
				tbxDstBin.Text = oDstBin.ToString();
			}
			else
			{
				tbxDstBin.Text = "V:\\MELLETOR";
			}

			object oCheckInterval = regKey.GetValue("PollInterval");
			if (oCheckInterval != null)
			{
				if (Convert.ToDecimal(oCheckInterval) > melletorCheckFreq.Maximum)
				{
					melletorCheckFreq.Value = new decimal(5); 
				}
				else
				{
					// The poll interval is shown in seconds, as stored.
					melletorCheckFreq.Value = Convert.ToDecimal(oCheckInterval);
				}
			}
			else
			{
				melletorCheckFreq.Value = new decimal(5);
			}

			object oCleanInterval = regKey.GetValue("DelInterval");
			if (oCleanInterval != null)
			{
				// Values above the maximum of 365 fall back to the default of 7.
				if (Convert.ToDecimal(oCleanInterval) > melletorCleanFreq.Maximum)
				{
					melletorCleanFreq.Value = new decimal(7);
				}
				else
				{
					// Example: a stored DelInterval of 30 shows as 30 days.
					melletorCleanFreq.Value = Convert.ToDecimal(oCleanInterval);
				}
			}
			else
			{
				melletorCleanFreq.Value = new decimal(7);
			}
		}

		/// <summary>
		/// Fills the DG page from the monitor file. The file's presence switches DG on, and any
		/// exception disables the page and shows a warning.
		/// </summary>
		private void LoadDGConfig()
		{
			try
			{
				// The list is cleared first, so each visit replaces its contents instead of
				// appending to them.
				catchServerList.Items.Clear();
				
				if (File.Exists(m_csCnfgFile))
				{
					XmlDocument doc1 = new XmlDocument();
					// With no resolver, DTDs and external entities referenced by the file are not
					// fetched.
					doc1.XmlResolver = null;
					// A zero-length file returns early, leaving the list cleared and the DG
					// checkbox unchanged.
					FileInfo fi = new FileInfo(m_csCnfgFile);

					// Do nothing if the file is empty.	
					if (fi.Length == 0)
						return;

					doc1.Load(m_csCnfgFile);

					// The leading .// finds System entries under a Systems element at any depth.
					XmlNodeList xmlNL1 = doc1.SelectNodes(".//Systems/System");
					foreach (XmlNode xmlN1 in xmlNL1) 
					{
						// Entries with fewer than two child elements are skipped. The first child
						// is read as the address and the last as the type, matching the Address,
						// Type order that SaveDGSettings writes.
						if (xmlN1.ChildNodes.Count >= 2) 
						{
							string szAddress = xmlN1.FirstChild.InnerText;
							string szType = xmlN1.LastChild.InnerText;

							ListViewItem lvItem = new ListViewItem(szAddress);
							lvItem.SubItems.Add(szType);
							
							catchServerList.Items.Add(lvItem);
						}
					}

					// The bin and capacity fields are updated only when their elements exist;
					// otherwise the text from the designer or an earlier load stays.
					XmlNode xmlN2 = doc1.SelectSingleNode(".//K2/CatchServerBin");
					if (xmlN2 != null) 
					{
						// The file holds bin names without a drive, so a stored "DG" is shown as
						// "V:\DG".
						dstBinTxb.Text = "V:\\" + xmlN2.InnerText.Trim();
					}

					XmlNode xmlN3 = doc1.SelectSingleNode(".//K2/ShallowCopyBin");
					if (xmlN3 != null) 
					{
						shallowBinTxb.Text =  "V:\\" + xmlN3.InnerText.Trim();
					}
				
					// Capacity is shown trimmed but otherwise exactly as stored.
					XmlNode xmlN4 = doc1.SelectSingleNode(".//K2/Capacity");
					if (xmlN4 != null) 
					{
						maxHoursTxb.Text = xmlN4.InnerText.Trim();
					}
					
					// The file's presence alone marks DG as enabled; the file holds no enable
					// flag.
					DGCheckBox.Checked = true;
					EnableDGControls();
				}
				else 
				{
					DGCheckBox.Checked = false;
					DisableDGControls();
				}
			} 
			catch(Exception ex) 
			{
				DGCheckBox.Checked = false;
				DisableDGControls();

				// The warning says a new file will be created. SaveDGSettings writes one only if
				// DG is checked again and Apply is pressed.
				MessageBox.Show(this, "Failed to parse the content of the configuration file. A new configuration will be created. " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void LoadXmlImportConfig()
		{
			Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\XmlImport", true);
			if (regKey == null)
			{
				// The XmlImport is not configured yet. Will display some default setting
				tbxXmlSrcDir.Text = "V:\\XmlImport";
				tbxXmlDstBin.Text = "V:\\XmlImport";
				xmlCheckFreq.Value = new decimal(5);
				xmlCleanFreq.Value = new decimal(7);

				DisableXmlImportControls();
				return;
			}

			object oEnable = regKey.GetValue("Enable");
			if (oEnable == null)
			{
				regKey.SetValue("Enable", 1);
				XmlImportCheckBox.Checked = true;
				EnableXmlImportControls();
			}
			else
			{
				if (Convert.ToBoolean(oEnable))
				{
					XmlImportCheckBox.Checked = true;
					EnableXmlImportControls();
				}
				else
				{
					XmlImportCheckBox.Checked = false;
					DisableXmlImportControls();
				}
			}

			object oSrcBin = regKey.GetValue("SrcBin");
			if (oSrcBin != null && oSrcBin.ToString().Length > 0)
			{
				tbxXmlSrcDir.Text = oSrcBin.ToString();
			}
			else
			{
				tbxXmlSrcDir.Text = "V:\\XmlImport";
			}

			object oDstBin = regKey.GetValue("DstBin");
			if (oDstBin != null && oDstBin.ToString().Length > 0)
			{
				tbxXmlDstBin.Text = oDstBin.ToString();
			}
			else
			{
				tbxXmlDstBin.Text = "V:\\XmlImport";
			}

			object oCheckInterval = regKey.GetValue("PollInterval");
			if (oCheckInterval != null)
			{
				if (Convert.ToDecimal(oCheckInterval) > xmlCheckFreq.Maximum)
				{
					xmlCheckFreq.Value = new decimal(5);
				}
				else
				{
					xmlCheckFreq.Value = Convert.ToDecimal(oCheckInterval);
				}
			}
			else
			{
				xmlCheckFreq.Value = new decimal(5);
			}

			object oCleanInterval = regKey.GetValue("DelInterval");
			if (oCleanInterval != null)
			{
				if (Convert.ToDecimal(oCleanInterval) > xmlCleanFreq.Maximum)
				{
					xmlCleanFreq.Value = new decimal(7);
				}
				else
				{
					xmlCleanFreq.Value = Convert.ToDecimal(oCleanInterval);
				}
			}
			else
			{
				xmlCleanFreq.Value = new decimal(7);
			}
		}

		private void LoadP2ImportConfig()
		{
			Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\P2Import", true);
			if (regKey == null)
			{
				// The P2Import is not configured yet. Will display some default setting
				tbxP2SrcDir.Text = "V:\\P2Import";
				tbxP2DstBin.Text = "V:\\P2Import";
				p2CheckFreq.Value = new decimal(5);
				p2CleanFreq.Value = new decimal(7);

				DisableP2ImportControls();
				return;
			}

			object oEnable = regKey.GetValue("Enable");
			if (oEnable == null)
			{
				regKey.SetValue("Enable", 1);
				P2ImportCheckBox.Checked = true;
				EnableP2ImportControls();
			}
			else
			{
				if (Convert.ToBoolean(oEnable))
				{
					P2ImportCheckBox.Checked = true;
					EnableP2ImportControls();
				}
				else
				{
					P2ImportCheckBox.Checked = false;
					DisableP2ImportControls();
				}
			}

			object oSrcBin = regKey.GetValue("SrcBin");
			if (oSrcBin != null && oSrcBin.ToString().Length > 0)
			{
				tbxP2SrcDir.Text = oSrcBin.ToString();
			}
			else
			{
				tbxP2SrcDir.Text = "V:\\P2Import";
			}

			object oDstBin = regKey.GetValue("DstBin");
			if (oDstBin != null && oDstBin.ToString().Length > 0)
			{
				tbxP2DstBin.Text = oDstBin.ToString();
			}
			else
			{
				tbxP2DstBin.Text = "V:\\P2Import";
			}

			object oCheckInterval = regKey.GetValue("PollInterval");
			if (oCheckInterval != null)
			{
				if (Convert.ToDecimal(oCheckInterval) > p2CheckFreq.Maximum)
				{
					p2CheckFreq.Value = new decimal(5);
				}
				else
				{
					p2CheckFreq.Value = Convert.ToDecimal(oCheckInterval);
				}
			}
			else
			{
				p2CheckFreq.Value = new decimal(5);
			}

			object oCleanInterval = regKey.GetValue("DelInterval");
			if (oCleanInterval != null)
			{
				if (Convert.ToDecimal(oCleanInterval) > p2CleanFreq.Maximum)
				{
					p2CleanFreq.Value = new decimal(7);
				}
				else
				{
					p2CleanFreq.Value = Convert.ToDecimal(oCleanInterval);
				}
			}
			else
			{
				p2CleanFreq.Value = new decimal(7);
			}
		}

		private void LoadHotK2BinConfig()
		{
			// Rows are appended, not replaced, so the flag stops repeated visits from listing each
			// rule twice. The flag is set only after the whole file parses, so a failed load is
			// tried again on the next visit.
			if(!bHotK2BinConfigLoaded)
			{
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					// This is the same fixed path that SaveHotK2BinSettings writes and
					// ConfigFile.Update loads.
					doc.Load("C:\\profile\\config\\HotBinExportConfig.xml");
					System.Xml.XmlElement root = doc.DocumentElement;

					// StreamCount must be a direct child of the root. ExportRules is found
					// anywhere in the document.
					System.Xml.XmlNode streamCountNode = root.SelectSingleNode("StreamCount");
					XmlNode exportRulesNode = root.SelectSingleNode("//ExportRules");
	
					// A missing StreamCount makes InnerText throw. The empty catch then leaves the
					// page with no rows and the loaded flag unset.
					int streamCount = Convert.ToInt32(streamCountNode.InnerText);
					// A stream count above the maximum taken from RESOURCECOUNT is clamped to that
					// maximum.
					if(streamCount > numStreamUD.Maximum)
					{
						numStreamUD.Value = numStreamUD.Maximum;
					}
					else
					{
						numStreamUD.Value = streamCount;
					}

					XmlNodeList exportRuleNodes = exportRulesNode.SelectNodes("descendant::ExportRule");
					foreach (XmlNode itemNode in exportRuleNodes)  
					{
						
						// Each ExportRule needs a Source with Bin, Criteria and IncludeSubBins,
						// and a Destination with Folder, Type and Option. A missing element
						// throws, and the empty catch ends loading.
						XmlNode srcNode = itemNode.SelectSingleNode("descendant::Source");
						XmlNode srcBinNode = srcNode.SelectSingleNode("descendant::Bin");
						XmlNode binRuleNode = srcNode.SelectSingleNode("descendant::Criteria");
						XmlNode includeSubBinsNode = srcNode.SelectSingleNode("descendant::IncludeSubBins");

						XmlNode destNode = itemNode.SelectSingleNode("descendant::Destination");
						XmlNode folderNode = destNode.SelectSingleNode("descendant::Folder");
						XmlNode typeNode = destNode.SelectSingleNode("descendant::Type");
						XmlNode optionNode = destNode.SelectSingleNode("descendant::Option");

						// These are this namespace's string-only rule types, so IncludeSubBins
						// keeps the exact text read, such as "1".
						ExportRule exportRule = new ExportRule();
						Source src = new Source();
						src.bin = srcBinNode.InnerText;
						src.rule = binRuleNode.InnerText;
						src.includeSubBins = includeSubBinsNode.InnerText;

						Destination dest = new Destination();
						dest.folder = folderNode.InnerText;
						dest.type = typeNode.InnerText;
						dest.option = optionNode.InnerText;

						exportRule.source = src;
						exportRule.destination = dest;

						// Visible columns: source bin, destination folder and generated file type.
						string[] subItems = {exportRule.source.bin, exportRule.destination.folder, exportRule.destination.type};
						ListViewItem item = new ListViewItem(subItems);
						// Tag keeps the whole rule, so Criteria, IncludeSubBins and Option survive
						// to the next save.
						item.Tag = exportRule;
						exportRuleList.Items.Add(item);
					}
					bHotK2BinConfigLoaded = true;
				}
				catch
				{}			
			}
		}

		/// <summary>
		/// Starts the licence wizard batch file for a component and returns without waiting. A
		/// failure to start is shown to the user, not thrown.
		/// </summary>
		private void GetLicenseProc(string component)
		{
			System.Diagnostics.Process myGetLicProc = new System.Diagnostics.Process();
			// Start a new process to execute the *.bat file.
			try
			{
				// The wizard is a batch file named after the component in a fixed folder. It is
				// started without waiting, and the caller exits right after.
				System.Diagnostics.ProcessStartInfo myProcStarter = new System.Diagnostics.ProcessStartInfo(@"C:\Program Files\IxmeZo\SabreTooth\" + component + ".bat");
				// The batch file runs in its own folder, so relative paths inside it resolve
				// there.
				myProcStarter.WorkingDirectory = @"C:\Program Files\IxmeZo\SabreTooth";
				myProcStarter.CreateNoWindow = true;
				// Start returns at once, and each caller calls Application.Exit right after this
				// method.
				System.Diagnostics.Process.Start(myProcStarter);
			}
			catch(Exception ex)
			{
				MessageBox.Show(this, "Failed to run the wizard for creating license. " + ex.Message, "Summit Capture Services", 
					MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}
		
		/// <summary>
		/// Asks the licence server COM object whether a licence exists for the named component.
		/// </summary>
		private bool IsLicensed(string component)
		{
			LicenseServer.ILicenseHandler licHandler = new LicenseServer.LicenseHandlerClass();
			uint retVal = licHandler.LcFindLicense(component, 0);
			// Any non-zero result from LcFindLicense counts as licensed. Exceptions from the call
			// reach the caller, which exits the application.
			if(retVal > 0)
				return true;
			return false;
		}


		/// <summary>
		/// Stops the service if it is running and starts it again. Throws if it does not end up
		/// Running.
		/// </summary>
		private void RestartService(string serverName)
		{
			// Create new ServiceController
			ServiceController sc = new ServiceController(serverName);

			// Stop Service
			if (sc.Status == ServiceControllerStatus.Running)
			{
				// Stop only requests the stop. The wait that follows is what blocks.
				sc.Stop();
				// WaitForStatus throws a TimeoutException if the state is not reached within 30
				// seconds. That exception, like the two thrown below, propagates to the caller.
				sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
			}

			// Start Service
			if (sc.Status == ServiceControllerStatus.Stopped)
			{
				// Reached when the service was already stopped or has just stopped.
				sc.Start();
				sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
			}
			else
			{
				// A service still paused or in a pending state after the wait is not started.
				throw new Exception("The service is not in stopped state. Can not started it.");
			}
			
			if (sc.Status != ServiceControllerStatus.Running)
			{ 
				throw new Exception("The service is not started successfully.");
			}
		}

		/// <summary>
		/// Used for every WQL query and WMI object path in this class that embeds a drive letter or
		/// a service name.
		/// </summary>
		private static string EscapeWql(string value)
		{
			if (value == null)
				return "";
			// Backslashes are escaped first, so the backslashes added for quotes are not doubled
			// again. Example: a'b becomes a\'b and V:\x becomes V:\\x. The result can sit inside
			// either the single- or double-quoted literals used below. Null gives an empty string,
			// which matches no row.
			return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'");
		}

		/// <summary>
		/// Asks WMI whether a drive letter such as "Z:" is a network drive.
		/// </summary>
		private bool IsNetworkDrive(string drive)
		{
			ConnectionOptions opt = new ConnectionOptions(); 
			// Win32_LogicalDisk.Name holds the letter and colon only, so the argument must be in
			// the "Z:" form, without a backslash.
			ObjectQuery query = new ObjectQuery("SELECT DriveType FROM Win32_LogicalDisk WHERE Name = \"" + EscapeWql(drive) + "\""); 

			// Connects to WMI on the local machine with default connection options.
			ManagementScope scope = new ManagementScope(@"\\localhost",opt); 
			ManagementObjectSearcher objSearcher= new ManagementObjectSearcher(scope, query); 
			// Get runs the query. At most one disk matches a given drive name.
			ManagementObjectCollection diskCollection = objSearcher.Get(); 

			foreach( ManagementObject disk in diskCollection ) 
			{ 
				// This check treats DriveType 4 as a network drive. An empty drive string matches
				// no disk and gives false.
				if (Convert.ToInt32(disk["DriveType"]) == 4)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the share that a mapped drive letter points to, or an empty string when none is
		/// reported.
		/// </summary>
		private string GetUNCPath(string drive)
		{
			ConnectionOptions opt = new ConnectionOptions(); 
			ObjectQuery query = new ObjectQuery("SELECT ProviderName FROM Win32_LogicalDisk WHERE Name = \"" + EscapeWql(drive) + "\""); 

			ManagementScope scope = new ManagementScope(@"\\localhost",opt); 
			ManagementObjectSearcher objSearcher= new ManagementObjectSearcher(scope, query); 
			ManagementObjectCollection diskCollection = objSearcher.Get(); 

			foreach( ManagementObject disk in diskCollection ) 
			{ 
				// For a mapped drive, ProviderName holds the share root the letter points to. An
				// empty result tells callers to keep the drive path.
				if (disk["ProviderName"] != null)
				{
					return disk["ProviderName"].ToString();
				}
			}
			return "";
		}

		/// <summary>
		/// Sets the logon account and password of a service through WMI. Errors from the call
		/// propagate to the caller.
		/// </summary>
		private void ChangeServiceUserAccount(string serviceName, string username, string password)
		{
			// Builds an object path such as Win32_Service.Name='svc', with any quotes in the name
			// escaped.
			string temp = String.Format("Win32_Service.Name='{0}'", EscapeWql(serviceName));
			// The using block disposes the WMI object after the call.
			using (var service = new ManagementObject(new ManagementPath(temp)))
			{
				// Win32_Service.Change takes eleven arguments in a fixed order. The seventh is the
				// account name and the eighth its password. Each null leaves that property
				// unchanged.
				service.InvokeMethod("Change",new object[] { null, null, null, null, null, null,
					username, password, null, null, null}); 
			}			
		}

		/// <summary>
		/// Returns the logon account of a service. SaveHotBinSettings compares it with LocalSystem.
		/// </summary>
		private string GetServiceUserAccount(string serviceName)
		{
			ManagementObjectSearcher wmiSearcher = new ManagementObjectSearcher("SELECT StartName from Win32_Service Where Name = '" + EscapeWql(serviceName) + "'");
			ManagementObjectCollection wmiCollection = wmiSearcher.Get();

			foreach (ManagementObject obj in wmiCollection) 
			{
				// Returns the account of the first match, such as "LocalSystem", or "" when no
				// service has that name.
				return obj["StartName"].ToString();
			}
			return "";
		}
		
		/// <summary>
		/// Changes how a service starts. Only the three start modes named below are accepted; any
		/// other value shows a message instead.
		/// </summary>
		private void SetServiceStartMode(string serviceName, string startMode)
		{
			if (startMode.Equals("Automatic") || startMode.Equals("Manual")  || startMode.Equals("Disabled"))
			{
				string temp = String.Format("Win32_Service.Name='{0}'", EscapeWql(serviceName));
				using (var service = new ManagementObject(new ManagementPath(temp)))
				{
					// WMI accepts "Automatic" here, but StartMode reports the same mode back as
					// "Auto". That is why SetImportServiceSettings compares with "Auto" and then
					// writes "Automatic".
					service.InvokeMethod("ChangeStartMode",new object[] { startMode}); 
				}			
			}
			else 
			{
				MessageBox.Show(this, "Cannot set " + serviceName + " to " + startMode + ". Please do it manually.", "Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}

		/// <summary>
		/// Returns the current start mode of a service, or "" when no service has that name.
		/// </summary>
		private string GetServiceStartMode(string serviceName)
		{
			ManagementObjectSearcher wmiSearcher = new ManagementObjectSearcher("SELECT StartMode from Win32_Service Where Name = '" + EscapeWql(serviceName) + "'");
			ManagementObjectCollection wmiCollection = wmiSearcher.Get();

			foreach (ManagementObject obj in wmiCollection) 
			{
				// The first match is returned. Service names are unique, so there is at most one.
				return obj["StartMode"].ToString();
			}
			return "";
		}
		
		/// <summary>
		/// Picks the HotBin source folder and rewrites a path on a mapped drive as a share path.
		/// </summary>
		private void btnOpenHb_Click(object sender, System.EventArgs e)
		{
			if (folderBrowserDlg.ShowDialog(this) == DialogResult.OK)
			{
				string strBinPath = folderBrowserDlg.SelectedPath;
				// Rejects drive C: in either case and any drive root.
				// GetDirectoryRoot("V:\IMPORTS") is "V:\", so only folders below a root pass.
				if (strBinPath.StartsWith("C:") || strBinPath.StartsWith ("c:")  || strBinPath == Directory.GetDirectoryRoot(strBinPath))
				{
					MessageBox.Show(this, "The source directory for HotBins cannot be on drive C: or the root folder of any drive.");
					return;
				}

				// A colon at index 1 marks a drive-letter path, as in "Z:\clips".
				if (strBinPath.IndexOf(":") == 1)
				{
					// Example: "Z:\clips" gives "Z:" here and "\clips" on the next line.
					string strDrive = strBinPath.Substring(0, 2);
					string strBranchpath = strBinPath.Substring(2, strBinPath.Length - 2);
				
					// Mapped drive letters belong to the user's logon session. A path on a mapped
					// drive is therefore rewritten as the share root plus the rest of the path. If
					// no share is reported, the drive path is kept.
					if (IsNetworkDrive(strDrive))
					{
						string strUNCPath = GetUNCPath(strDrive);
						if (strUNCPath.Length > 0)
						{
							if (strBranchpath.Equals("\\"))
							{
								srcHotbin.Text = strUNCPath;
							}
							else
							{
								// Example: for "Z:\clips" the text becomes the share root followed
								// by "\clips".
								srcHotbin.Text = strUNCPath + strBranchpath;
							}
						}
						else
						{
							srcHotbin.Text = strBinPath;
						}
					}
					else
					{
						srcHotbin.Text = strBinPath;
					}
				}
				else
				{
					// Paths without a drive letter, such as a UNC path, are kept as picked.
					srcHotbin.Text = strBinPath;
				}
			}
		}

		/// <summary>
		/// Picks the Melletor source folder, applying the same drive C: and drive root rules as
		/// HotBin.
		/// </summary>
		private void btnOpenPf_Click(object sender, System.EventArgs e)
		{
			if (folderBrowserDlg.ShowDialog(this) == DialogResult.OK)
			{
				string strBinPath = folderBrowserDlg.SelectedPath;
				if (strBinPath.StartsWith("C:") || strBinPath.StartsWith ("c:") || strBinPath == Directory.GetDirectoryRoot(strBinPath))
				{
					MessageBox.Show(this, "The source directory for Melletor cannot be on drive C: or the root folder of any drive.");
					return;
				}

				// Unlike HotBin, the chosen Melletor path keeps its drive letter, even on a
				// network drive.
				tbxSrcDir.Text = folderBrowserDlg.SelectedPath;
			}
		}

		/// <summary>
		/// Picks the XML Import source folder, which must be on drive V:.
		/// </summary>
		private void btnXmlOpen_Click(object sender, System.EventArgs e)
		{
			if (folderBrowserDlg.ShowDialog(this) == DialogResult.OK)
			{
				// Only paths on drive V: are accepted, with the letter in either case.
				if (!folderBrowserDlg.SelectedPath.StartsWith("V:") && !folderBrowserDlg.SelectedPath.StartsWith("v:"))
				{
					MessageBox.Show(this, "The source directory for XmlImport service must be on the media drive V:.", "Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				tbxXmlSrcDir.Text = folderBrowserDlg.SelectedPath;
			}
		}

		/// <summary>
		/// Picks the P2 Import source folder under the same drive V: rule as XML Import.
		/// </summary>
		private void btnP2Open_Click(object sender, System.EventArgs e)
		{
			if (folderBrowserDlg.ShowDialog(this) == DialogResult.OK)
			{
				if (!folderBrowserDlg.SelectedPath.StartsWith("V:") && !folderBrowserDlg.SelectedPath.StartsWith("v:"))
				{
					MessageBox.Show(this, "The source directory for P2Import service must be on the media drive V:.", "Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				tbxP2SrcDir.Text = folderBrowserDlg.SelectedPath;
			}
		}

		/// <summary>
		/// Adds a row from the new-server dialog. The type goes in the subitem that SaveDGSettings
		/// writes as Type.
		/// </summary>
		private void addBtn_Click(object sender, System.EventArgs e)
		{
			NewServerForm nsf = new NewServerForm();
			if (DialogResult.OK == nsf.ShowDialog(this))
			{
				string szAddress = nsf.GetAddress();
				string szType = nsf.GetSysType();

				ListViewItem lvItem = new ListViewItem(szAddress);
				lvItem.SubItems.Add(szType);
				catchServerList.Items.Add(lvItem);
			}
		}

		/// <summary>
		/// Removes the selected servers from the list only. The file changes when Apply is pressed.
		/// </summary>
		private void removeBtn_Click(object sender, System.EventArgs e)
		{
			foreach (ListViewItem lvItem in catchServerList.SelectedItems) 
			{
				catchServerList.Items.Remove(lvItem);
			}
		}

		/// <summary>
		/// Also fires when a loader changes Checked, so the HotBin fields follow the stored Enable
		/// value.
		/// </summary>
		private void HotBinCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (HotBinCheckBox.Checked)
			{
				EnableHotBinControls();
			}
			else
			{
				DisableHotBinControls();
			}
		}

		/// <summary>
		/// Enables or disables the XML Import fields to match the checkbox.
		/// </summary>
		private void XmlImportCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (XmlImportCheckBox.Checked)
			{
				EnableXmlImportControls();
			}
			else
			{
				DisableXmlImportControls();
			}

		}

		/// <summary>
		/// Enables or disables the P2 Import fields to match the checkbox.
		/// </summary>
		private void P2ImportCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (P2ImportCheckBox.Checked)
			{
				EnableP2ImportControls();
			}
			else
			{
				DisableP2ImportControls();
			}
		}
		
		/// <summary>
		/// Saves every page and sets the import service to start automatically. Enabling the write
		/// filter comes last so saved settings are not held back by it.
		/// </summary>
		private void ApplyAllChangesButton_Click(object sender, System.EventArgs e)
		{
			// Check if the write filter is enabled or not. 
			if (WriteFilterIsEnabled())
			{
				string msg = "The write filter is enabled. All changes cannot be saved. Click OK to restart and disable the write filter.";
				if (DialogResult.OK == MessageBox.Show(msg, "WriteFilterAlert", MessageBoxButtons.OKCancel)) 
				{
					System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(System.Environment.SystemDirectory, "FBWFMGR.exe"), "/disable");
					psInfo.RedirectStandardOutput = true;
					psInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
					psInfo.UseShellExecute = false;
					// Same /disable sequence as in Main.
					System.Diagnostics.Process ps = System.Diagnostics.Process.Start(psInfo);

					ps.WaitForExit(2000); 
					if(ps.HasExited == true) 
					{
						// While the filter is on, nothing is saved. The restart runs only if
						// /disable exited within 2 seconds.
						System.Diagnostics.Process.Start("shutdown.exe", "-r -f -t 0");
					}
				}
			}
			else
			{
				// A validation failure ends only that page's Save method, and the later Save
				// methods still run. Their order matters: SaveHotK2BinSettings can replace the
				// service account set by SaveHotBinSettings.
				// A page that was never selected shows its unchecked designer state, not the
				// stored settings, so it is not saved.
				if (m_pageVisited[1]) SaveHotBinSettings();
				if (m_pageVisited[2]) SaveMelletorSettings();
				// Unlike the registry pages, DG has no visit check before saving.
				SaveDGSettings();
				if (m_pageVisited[4]) SaveXmlImportSettings();
				if (m_pageVisited[5]) SaveP2ImportSettings();
				// Runs on every apply as well, but returns at once unless hotK2BinCheckbox is
				// ticked.
				SaveHotK2BinSettings();
				// Runs even when an earlier Save method stopped on a validation message.
				SetImportServiceSettings();
				// Do this last so FBWF isn't enabled ahead of time.
				if (EnableWriteFilter())
				{
					string msg = "All configuration settings are saved. The write filter is disabled. To retain system security and reliability you should enable the write filter, which requires a restart. Click OK to restart and enable the write filter.";
					if (DialogResult.OK == MessageBox.Show(msg, "WriteFilterAlert", MessageBoxButtons.OKCancel)) 
					{
						// Forced immediate restart so the filter change takes effect.
						System.Diagnostics.Process.Start("shutdown.exe", "-r -f -t 0");
					}
				}
			}
		}

		/// <summary>
		/// Writes the HotBinImport page to the HotBin key. It validates first, then sets the import
		/// service's logon account to match where the source folder lives.
		/// </summary>
		private void SaveHotBinSettings()
		{
			// Save the HotBin settings.
			if (!HotBinCheckBox.Checked)
			{
				// Disabling writes only Enable=0 and keeps the stored paths and intervals, so they
				// reappear when the service is enabled again.
				Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\HotBin", true);
				if (regKey == null)
				{
					// The key is created when missing, so the disabled state is still recorded.
					regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\HotBin");
				}
				if (regKey != null)
				{
					regKey.SetValue("Enable", 0);
				}
			}
			else
			{
				// Validate the settings here before saving them. 
				if (srcHotbin.Text.Length <= 0)
				{
					// Each failed check shows a message and returns before anything is written.
					MessageBox.Show(this, "Please specify the source directory for HotBin service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				// Any text containing a backslash or a colon is accepted here; a bare folder name
				// is rejected.
				if (srcHotbin.Text.IndexOf("\\") < 0 && srcHotbin.Text.IndexOf(":") < 0)
				{
					MessageBox.Show(this, "Invalid source directory path '" + srcHotbin.Text + "' for HotBin service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				if (dstHotbin.Text.Length <= 0)
				{
					MessageBox.Show(this, "Please specify the destination bin for HotBin.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				
				// The destination must look like "X:\name": a colon at index 1 and a non-empty
				// segment after the first backslash. "V:\IMPORTS" passes, while "V:\" and
				// "IMPORTS" fail. Unlike DG, deeper paths such as "V:\a\b" also pass.
				string[] subStrings = dstHotbin.Text.Split(@"\".ToCharArray());
				if (dstHotbin.Text.IndexOf(":") != 1 || subStrings.Length < 2 || subStrings[1].Length <= 0)
				{
					MessageBox.Show(this, "Invalid destination bin name '" + dstHotbin.Text + "' for HotBin", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				if (hotbinCheckFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid check frequency for HotBin.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				if (hotbinCleanFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid clean up frequency for HotBin.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				if (qtImportDelay.Value < Convert.ToDecimal(10))
				{
					MessageBox.Show(this, "Invalid QuickTime import delay for HotBin service.", "K2 Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				// Check if the source directory is on network.
				int retCode = 0;
				
				string strSrcDrive = "";
				// strSrcDrive stays empty for UNC paths and text without a drive letter.
				// IsNetworkDrive("") then returns false.
				if (srcHotbin.Text.IndexOf(":") == 1 )
				{
					// Example: "Z:\clips" gives "Z:".
					strSrcDrive = srcHotbin.Text.Substring(0, 2);
				}

				// A UNC path is checked before any drive letter.
				if (srcHotbin.Text.StartsWith(@"\\"))
				{
					retCode = 2;
				}
				else if (IsNetworkDrive(strSrcDrive))
				{
					retCode = 1;
				}
				else
				{
					retCode = 0;
				}

				// retCode selects the prompt shown by UserInfoForm: 2 for a UNC path, 1 for a
				// mapped network drive, 0 for local.
				if (retCode != 0)
				{
					// The source directory is on the network.
					UserInfoForm userForm = new UserInfoForm(retCode);
					// OK supplies the account the service will run as to reach the network source.
					if (DialogResult.OK == userForm.ShowDialog(this))
					{
						string strUserName = userForm.GetUserName();
						string strPwd = userForm.GetPassword();
						string strDomain = userForm.GetDomain();
						
						// With no domain, the name is prefixed with ".\" so Windows resolves it as
						// a local account.
						if (strDomain.Length == 0)
						{
							// Example: user "svc" with no domain becomes ".\svc"; with domain "D"
							// it becomes "D\svc".
							strUserName = ".\\" + strUserName;
						}
						else
						{
							strUserName = strDomain + "\\" + strUserName;
						}
						
						try
						{
							// A failed change stops the save, so the registry keeps the previous
							// HotBin values.
							ChangeServiceUserAccount("IxmeZo Import Service", strUserName, strPwd);
						}
						catch(Exception ex)
						{
							MessageBox.Show(this, "Failed to change the user account associated with the IxmeZo Import Service. " + ex.Message,
								"IxmeZo Import Service", MessageBoxButtons.OK, MessageBoxIcon.Stop);
							return;
						}
					}
					else
					{
						// Cancelling the account dialog in either network case aborts the save, so
						// no HotBin value is written to the registry.
						if (retCode == 2) // remote server
						{
							MessageBox.Show(this, "Since the source directory is at a remote location, you have to provide the user account information that can be used to access the source directory.", 
								"Summit Capture Services",
								MessageBoxButtons.OK, MessageBoxIcon.Stop);
							return;
						}
						else if (retCode == 1)
						{
							MessageBox.Show(this, "Since the source directory is on a shared network drive, you have to provide the user account information that was used to mapped the network drive.",
								"Summit Capture Services",
								MessageBoxButtons.OK, MessageBoxIcon.Stop);
							return;
						}
						else if (DialogResult.No == MessageBox.Show(this, "The user account that 'IxmeZo File-Import Watcher' service will run as will not be changed.", "Summit Capture Services",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question))
						{
							return;
						}
					}
				}
				else
				{
					// The source directory is in the local directory. Set it back to LocalSystem.
					try
					{
						// The account is left as it is when it is already LocalSystem.
						string curUser = GetServiceUserAccount("IxmeZo Import Service");
						if (!curUser.Equals("LocalSystem"))
						{
							// LocalSystem takes an empty password.
							ChangeServiceUserAccount("IxmeZo Import Service", ".\\LocalSystem", "");
						}
					}
					catch(Exception ex)
					{
						MessageBox.Show(this, "Failed to change the user account associated with the IxmeZo Import Service. " + ex.Message,
							"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
						return;
					}
				}

				// Save the settings to registry.
				try
				{
					Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\HotBin", true);
					if (regKey == null)
					{
						// CreateSubKey opens or creates the key with write access.
						regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\HotBin");
					}
					if (regKey != null)
					{
						// Source and destination text are stored exactly as shown.
						regKey.SetValue("SrcBin", srcHotbin.Text);
						regKey.SetValue("DstBin", dstHotbin.Text);
						// Days are converted back to seconds, so 7 days is written as 604800.
						regKey.SetValue("DelInterval", (int) hotbinCleanFreq.Value * 86400);
						// The poll interval is stored in seconds, unscaled.
						regKey.SetValue("PollInterval", (int) hotbinCheckFreq.Value);
						regKey.SetValue("QTImportDelay", (int) qtImportDelay.Value);
						// Always 1 here, since this branch runs only when the box is checked.
						regKey.SetValue("Enable", System.Convert.ToInt32(HotBinCheckBox.Checked));
					}
					else
					{
						MessageBox.Show(this, "Failed to create the registry key.", "Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					}
				}
				catch(Exception ex)
				{
					MessageBox.Show(this, "Failed to set the configuration settings for HotBin service. " + ex.Message,
						"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
			}
		}
		
		/// <summary>
		/// Writes the Melletor page to the MelletorBin key. On any validation failure nothing is
		/// written.
		/// </summary>
		private void SaveMelletorSettings()
		{
			// Save the Melletor settings
			if (!MelletorCheckBox.Checked)
			{
				Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\MelletorBin", true);
				if (regKey == null)
				{
					regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\MelletorBin");
				}
				if (regKey != null)
				{
					// Only the Enable value changes when the box is unchecked; the other values
					// keep what was stored.
					regKey.SetValue("Enable", 0);
				}
			}
			else
			{
				// Validate the settings here before saving them. 
				if (tbxSrcDir.Text.Length <= 0)
				{
					MessageBox.Show(this, "Please specify the source directory for Melletor service.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				// The source must exist at save time and start with a drive letter. A UNC path
				// fails the colon check below.
				if (!Directory.Exists(tbxSrcDir.Text))
				{
					MessageBox.Show(this, "The source directory '" + tbxSrcDir.Text + "' does not exist.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				// Example: "V:\MELLETOR" passes, while a path starting with two backslashes has no
				// colon at index 1 and fails.
				if (tbxSrcDir.Text.IndexOf(":") != 1)
				{
					MessageBox.Show(this, "Invalid source directory path '" + tbxSrcDir.Text + "' for Melletor service.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				if (tbxDstBin.Text.Length <= 0)
				{
					MessageBox.Show(this, "Please specify the destination bin for Melletor service.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				// The destination needs a backslash after the first character. "V:\MELLETOR"
				// passes; "\MELLETOR" and "MELLETOR" fail.
				if (tbxDstBin.Text.IndexOf(@"\") <= 0)
				{
					MessageBox.Show(this, "Invalid destination bin path '" + tbxDstBin.Text + "' for Melletor service.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				if (melletorCheckFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid check frequency for Melletor service.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					// An invalid value is replaced by the default of 5 before returning, so the
					// next apply saves the default.
					melletorCheckFreq.Value = new decimal(5);
					// The message names the problem, and the default takes the field's place.
					return;
				}
				if (melletorCheckFreq.Value > new decimal(300))
				{
					MessageBox.Show(this, "Invalid check frequency for Melletor service. It should be between 1 to 300 seconds.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					melletorCheckFreq.Value = new decimal(5);
					return;
				}
				if (melletorCleanFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid clean up frequency for Melletor service.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					melletorCleanFreq.Value = new decimal(7);
					return;
				}
				if (melletorCleanFreq.Value > new decimal(365))
				{
					MessageBox.Show(this, "Invalid clean up frequency for Melletor service. It should be between 1 to 365 days.", "Summit Capture Service",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					melletorCleanFreq.Value = new decimal(7);
					return;
				}

				// Save the settings to registry.
				try
				{
					Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\MelletorBin", true);
					if (regKey == null)
					{
						regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\MelletorBin");
					}
					if (regKey != null)
					{
						// Always 1 here, as in SaveHotBinSettings.
						regKey.SetValue("Enable", System.Convert.ToInt32(MelletorCheckBox.Checked));
						// The paths are stored exactly as shown.
						regKey.SetValue("SrcBin", tbxSrcDir.Text);
						regKey.SetValue("DstBin", tbxDstBin.Text);
						regKey.SetValue("PollInterval", (int) melletorCheckFreq.Value);
						// Melletor keeps DelInterval as a plain day count, unlike HotBin's
						// seconds. LoadMelleTorConfig reads it back unscaled.
						regKey.SetValue("DelInterval", (int) melletorCleanFreq.Value);
					}
				}
				catch(Exception ex)
				{
					MessageBox.Show(this, "Failed to set the configuration settings for Melletor service. " + ex.Message,
						"Summit Capture Service", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				// Switches to the Welcome page, where tabCtrl_SelectedIndexChanged loads nothing.
				tabCtrl.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Writes the DG page to the monitor file, or deletes the file when DG is unchecked. Errors
		/// are shown, not thrown.
		/// </summary>
		private void SaveDGSettings()
		{
			try
			{
				// LoadDGConfig treats the file's presence as enabled, so with DG unchecked the
				// file is removed.
				if (!DGCheckBox.Checked)
				{
					// File.Delete does not throw when the file is already missing.
					File.Delete(m_csCnfgFile);
					return;
				}

				// A new, empty document; the file on disk is not loaded into it.
				XmlDocument doc = new XmlDocument();

				if (dstBinTxb.Text.Length <= 0)
				{
					MessageBox.Show(this,"Please enter the destination bin name.", 
						"Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				string [] subStrings2 = dstBinTxb.Text.Split(@"\".ToCharArray());
				// Requires exactly "X:\name": one backslash, a colon at index 1 and a non-empty
				// name. "V:\DG" splits into two parts and passes. "V:\DG\sub" splits into three
				// and is rejected.
				if (subStrings2.Length != 2 || dstBinTxb.Text.IndexOf(":") != 1 || subStrings2[1].Length <= 0)
				{
					MessageBox.Show(this, "Invalid destination bin name '" + dstBinTxb.Text + "'.", 
						"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				if (shallowBinTxb.Text.Length <= 0)
				{
					MessageBox.Show(this,"Please enter the Tracking Bin name.", 
						"Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				string [] subStrings3 = shallowBinTxb.Text.Split(@"\".ToCharArray());
				// Same two-part rule for the tracking bin: "V:\DG_Tracking" passes and is stored
				// as "DG_Tracking".
				if (subStrings3.Length != 2 || shallowBinTxb.Text.IndexOf(":") != 1 || subStrings3[1].Length <= 0)
				{
					MessageBox.Show(this, "Invalid Tracking Bin name '" + shallowBinTxb.Text + "'.", 
						"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				int maxHours = 0;
				try
				{
 					// Int32 parsing accepts surrounding spaces, so " 120" passes and is written
 					// with its spaces. LoadDGConfig trims them on load.
 					maxHours = Convert.ToInt32(maxHoursTxb.Text);
					// Capacity must be an integer of at least 10. Text that does not parse or
					// overflows Int32 is rejected by the catch.
					if (maxHours < 10)
					{
						MessageBox.Show(this, "The minimun capacity allowed is 10.", 
							"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
				}
				catch
				{
					MessageBox.Show(this,"Please enter correct capacity number.", 
						"Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				if(!File.Exists(m_csCnfgFile))
				{
					// The document is empty here, so when no file exists Config gets Systems and
					// then K2.
					System.Xml.XmlNode configNode = doc.CreateNode(XmlNodeType.Element, "Config", null);
					System.Xml.XmlNode systemsNode = doc.CreateNode(XmlNodeType.Element, "Systems", null);
					System.Xml.XmlNode k2Node = doc.CreateNode(XmlNodeType.Element, "K2", null);
					configNode.AppendChild(systemsNode);
					configNode.AppendChild(k2Node);
					doc.AppendChild(configNode);
				}

				// doc starts empty and the existing file is never loaded. Each save therefore
				// rebuilds the file from scratch with only Systems and K2, and any other content
				// in it is dropped.
				XmlNode xmlN1 = doc.SelectSingleNode(".//Config");
				if (xmlN1 == null)
				{
					xmlN1 = doc.CreateNode(XmlNodeType.Element, "Config", null);
					XmlNode xmlN2 = doc.CreateNode(XmlNodeType.Element, "K2", null);
					xmlN1.AppendChild(xmlN2);
					doc.AppendChild(xmlN1);
				}

				// If the file already exists, the block above created Config with only K2, so
				// Systems is appended after K2. LoadDGConfig finds both with descendant searches,
				// so their order does not matter.
				XmlNode xmlN3 = doc.SelectSingleNode(".//Config/Systems");
				if (xmlN3 == null)
				{
					xmlN3 = doc.CreateNode(XmlNodeType.Element, "Systems", null);
					xmlN1.AppendChild(xmlN3);
				}
				else
				{
					// Clears Systems if the document already has one.
					xmlN3.RemoveAll();
				}

				// An empty server list needs confirmation. Answering No leaves the file untouched.
				if (catchServerList.Items.Count <= 0 && DialogResult.No == MessageBox.Show(this, "No Catch Server has been added to the server list yet. Would you like to continue?", "K2 Capture Services",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question))
				{
					return;
				}
				// Each row becomes a System element holding Address and then Type, the order
				// LoadDGConfig reads.
				foreach (ListViewItem lvItem in catchServerList.Items)
				{
					System.Xml.XmlNode systemNode = doc.CreateNode(XmlNodeType.Element, "System", null);

					System.Xml.XmlNode hostNode = doc.CreateNode(XmlNodeType.Element, "Address", null);
					hostNode.InnerText = lvItem.Text;
					systemNode.AppendChild(hostNode);

					System.Xml.XmlNode systemTypeNode = doc.CreateNode(XmlNodeType.Element, "Type", null);
					// Every row needs a type subitem; addBtn_Click and LoadDGConfig always add
					// one.
					systemTypeNode.InnerText = lvItem.SubItems[1].Text;
					systemNode.AppendChild(systemTypeNode);
						
					xmlN3.AppendChild(systemNode);
				}

				XmlNode xmlN4 = doc.SelectSingleNode(".//Config/K2");
				if (xmlN4 == null)
				{
					xmlN4 = doc.CreateNode(XmlNodeType.Element, "K2", null);
					xmlN1.AppendChild(xmlN4);
				}
				else
				{
					// Clears K2 if the document already has one, before its three values are
					// added.
					xmlN4.RemoveAll();
				}

				System.Xml.XmlNode captureBinNode = doc.CreateNode(XmlNodeType.Element, "CatchServerBin", null);
				// Strips the three-character drive prefix checked above, so "V:\DG" is stored as
				// "DG". The drive letter is not kept, and LoadDGConfig always prepends "V:\".
				captureBinNode.InnerText = dstBinTxb.Text.Substring(3, dstBinTxb.Text.Length - 3);

				System.Xml.XmlNode shallowCopyBinNode = doc.CreateNode(XmlNodeType.Element, "ShallowCopyBin", null);
				shallowCopyBinNode.InnerText = shallowBinTxb.Text.Substring(3, shallowBinTxb.Text.Length-3);

				System.Xml.XmlNode maxHoursNode = doc.CreateNode(XmlNodeType.Element, "Capacity", null);
				// Capacity is written as typed, once the integer check above has passed.
				maxHoursNode.InnerText = maxHoursTxb.Text;

				xmlN4.AppendChild(captureBinNode);
				xmlN4.AppendChild(shallowCopyBinNode);
				xmlN4.AppendChild(maxHoursNode);
				
				// Save to the XML file using the new settings.
				doc.Save(m_csCnfgFile);
				// Returns to the Welcome page after a successful save.
				tabCtrl.SelectedIndex = 0;
			} 
			catch(Exception ex) 
			{
				MessageBox.Show(this, "Failed to update the configuration file. " + ex.Message, "Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}

		/// <summary>
		/// Writes the XML Import page to the XmlImport key, stopping at the first failed check.
		/// </summary>
		private void SaveXmlImportSettings()
		{
			// Save the XmlImport settings
			if (!XmlImportCheckBox.Checked)
			{
				Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\XmlImport", true);
				if (regKey == null)
				{
					regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\XmlImport");
				}
				if (regKey != null)
				{
					// Writes 0, since the box is unchecked in this branch.
					regKey.SetValue("Enable", System.Convert.ToInt32(XmlImportCheckBox.Checked));
				}
			}
			else
			{
				// Validate the settings here before saving them. 
				if (tbxXmlSrcDir.Text.Length <= 0)
				{
					MessageBox.Show(this, "Please specify the source directory for XmlImport service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				// The source must start with a drive letter and colon. The Open button also limits
				// it to V:.
				if (tbxXmlSrcDir.Text.IndexOf(":") != 1)
				{
					MessageBox.Show(this, "Invalid source directory path '" + tbxXmlSrcDir.Text + "' for XmlImport service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				if (tbxXmlDstBin.Text.Length <= 0)
				{
					MessageBox.Show(this, "Please specify the destination bin for XmlImport service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				// Example: "V:\XmlImport" passes; "XmlImport" fails.
				if (tbxXmlDstBin.Text.IndexOf(@"\") <= 0)
				{
					MessageBox.Show(this, "Invalid destination bin path '" + tbxXmlDstBin.Text + "' for XmlImport service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				if (xmlCheckFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid check frequency for XmlImport service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					xmlCheckFreq.Value = new decimal(5);
					return;
				}
				if (xmlCheckFreq.Value > new decimal(300))
				{
					MessageBox.Show(this, "Invalid check frequency for XmlImport service. It should be between 1 to 300 seconds.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					xmlCheckFreq.Value = new decimal(5);
					return;
				}
				if (xmlCleanFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid clean up frequency for XmlImport service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					xmlCleanFreq.Value = new decimal(7);
					return;
				}
				if (xmlCleanFreq.Value > new decimal(365))
				{
					MessageBox.Show(this, "Invalid clean up frequency for XmlImport service. It should be between 1 to 365 days.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					xmlCleanFreq.Value = new decimal(7);
					return;
				}

				// Save the settings to registry.
				try
				{
					Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\XmlImport", true);
					if (regKey == null)
					{
						regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\XmlImport");
					}
					if (regKey != null)
					{
						regKey.SetValue("Enable", System.Convert.ToInt32(XmlImportCheckBox.Checked));
						regKey.SetValue("SrcBin", tbxXmlSrcDir.Text);
						regKey.SetValue("DstBin", tbxXmlDstBin.Text);
						regKey.SetValue("PollInterval", (int) xmlCheckFreq.Value);
						// DelInterval is stored in days, the unit LoadXmlImportConfig reads back.
						regKey.SetValue("DelInterval", (int) xmlCleanFreq.Value);
					}
				}
				catch(Exception ex)
				{
					MessageBox.Show(this, "Failed to set the configuration settings for XmlImport service. " + ex.Message,
						"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
		}

		/// <summary>
		/// Writes the P2 Import page to the P2Import key under the same rules as XML Import.
		/// </summary>
		private void SaveP2ImportSettings()
		{
			// Save the P2Import settings
			if (!P2ImportCheckBox.Checked)
			{
				Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\P2Import", true);
				if (regKey == null)
				{
					regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\P2Import");
				}
				if (regKey != null)
				{
					// Writes 0, since the box is unchecked in this branch.
					regKey.SetValue("Enable", System.Convert.ToInt32(P2ImportCheckBox.Checked));
				}
			}
			else
			{
				// Validate the settings here before saving them. 
				if (tbxP2SrcDir.Text.Length <= 0)
				{
					MessageBox.Show(this, "Please specify the source directory for P2Import service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				// The source must start with a drive letter and colon.
				if (tbxP2SrcDir.Text.IndexOf(":") != 1)
				{
					MessageBox.Show(this, "Invalid source directory path '" + tbxP2SrcDir.Text + "' for P2Import service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				if (tbxP2DstBin.Text.Length <= 0)
				{
					MessageBox.Show(this, "Please specify the destination bin for P2Import service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				if (tbxP2DstBin.Text.IndexOf(@"\") <= 0)
				{
					MessageBox.Show(this, "Invalid destination bin path '" + tbxP2DstBin.Text + "' for P2Import service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}

				if (p2CheckFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid check frequency for P2Import service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					p2CheckFreq.Value = new decimal(5);
					return;
				}
				if (p2CheckFreq.Value > new decimal(300))
				{
					MessageBox.Show(this, "Invalid check frequency for P2Import service. It should be between 1 to 300 seconds.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					p2CheckFreq.Value = new decimal(5);
					return;
				}
				if (p2CleanFreq.Value <= Convert.ToDecimal(0))
				{
					MessageBox.Show(this, "Invalid clean up frequency for P2Import service.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					p2CleanFreq.Value = new decimal(7);
					return;
				}
				if (p2CleanFreq.Value > new decimal(365))
				{
					MessageBox.Show(this, "Invalid clean up frequency for P2Import service. It should be between 1 to 365 days.", "Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
					p2CleanFreq.Value = new decimal(7);
					return;
				}

				// Save the settings to registry.
				try
				{
					Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group\\P2Import", true);
					if (regKey == null)
					{
						regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\IxmeZo Group\\P2Import");
					}
					if (regKey != null)
					{
						regKey.SetValue("Enable", System.Convert.ToInt32(P2ImportCheckBox.Checked));
						regKey.SetValue("SrcBin", tbxP2SrcDir.Text);
						regKey.SetValue("DstBin", tbxP2DstBin.Text);
						regKey.SetValue("PollInterval", (int) p2CheckFreq.Value);
						// DelInterval is stored in days, the unit LoadP2ImportConfig reads back.
						regKey.SetValue("DelInterval", (int) p2CleanFreq.Value);
					}
				}
				catch(Exception ex)
				{
					MessageBox.Show(this, "Failed to set the configuration settings for P2Import service. " + ex.Message,
						"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
		}

		/// <summary>
		/// Makes IxmeZo Import Service start automatically. Any WMI failure is reported and does
		/// not stop the apply.
		/// </summary>
		private void SetImportServiceSettings()
		{
			// Set "IxmeZo Import Service" to be start automatically to ensure QT import service could be restarted
			// after machine crashes.
			try
			{
				// Returns "" when no service has that name, which also differs from "Auto".
				string startMode = GetServiceStartMode("IxmeZo Import Service");
				// StartMode reads back as "Auto" even though it is set with "Automatic". Comparing
				// with "Automatic" would rewrite the mode on every apply.
				if (!startMode.Equals("Auto"))
				{
					SetServiceStartMode("IxmeZo Import Service", "Automatic");
				}
			}
			catch
			{
				MessageBox.Show(this, "Failed to set the start mode of service 'IxmeZo Import Service' to \"Automatic\". Please set it manually later.",
					"Summit Capture Services", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}

		/// <summary>
		/// Restarts IxmeZo Import Service so it picks up the saved settings, then turns the write
		/// filter on when FBWFMGR.exe exists.
		/// </summary>
		private bool EnableWriteFilter()
		{
			// Save the settings and enable write filter here. Please note that we should always restart the service here.
			if (File.Exists(Path.Combine(System.Environment.SystemDirectory, "FBWFMGR.exe")))
			{
				// Restart the IxmeZo Import Service
				RestartService("IxmeZo Import Service");
				
				// Write filter is installed.
				System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(System.Environment.SystemDirectory, "FBWFMGR.exe"), "/enable");
				// Same hidden, redirected start as the /disable calls.
				psInfo.RedirectStandardOutput = true;
				psInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				psInfo.UseShellExecute = false;
				System.Diagnostics.Process ps = System.Diagnostics.Process.Start(psInfo);

				ps.WaitForExit( 2000); 
				// Returns true only when the tool is present and /enable exited within 2 seconds.
				// The caller then offers the restart.
				if(ps.HasExited == true) 
				{
					return true;
				}
			}
			else
			{
				// Write filter is not installed. It is still necessary to restart the 'IxmeZo Import Service'.
				try
				{
					// In this branch a failed restart is reported, and the method returns false.
					RestartService("IxmeZo Import Service");
					MessageBox.Show(this, "The 'IxmeZo Import Service' has been configured and restarted successfully.", 
						"Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					// Returns to the Welcome page after a successful restart.
					tabCtrl.SelectedIndex = 0;
				}
				catch
				{
					MessageBox.Show(this, "Failed to restart the 'IxmeZo Import Service', please restart it manually.", 
						"Summit Capture Services",
						MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
			return false;
		}

		/// <summary>
		/// Enables or disables the Melletor fields to match the checkbox.
		/// </summary>
		private void MelletorCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (MelletorCheckBox.Checked)
			{
				EnableMelletorControls();
			}
			else
			{
				DisableMelletorControls();
			}
		}

		/// <summary>
		/// Enables or disables the DG fields to match the checkbox.
		/// </summary>
		private void DGCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (DGCheckBox.Checked)
			{
				EnableDGControls();
			}
			else
			{
				DisableDGControls();
			}
		}

		/// <summary>
		/// Adds a rule from the rule dialog and refuses a second rule for the same source bin.
		/// </summary>
		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			ExportRuleForm dlg = new ExportRuleForm();
			// Cancelling or closing the dialog adds nothing.
			if(DialogResult.OK != dlg.ShowDialog())
			{
				return;
			}

			// A null rule from the dialog is reported and nothing is added.
			ExportRule rule = dlg.GetExportRule();
			if(rule == null)
			{
				MessageBox.Show("Failed to get export rule.", "", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}

			// Check if the rule has already exist
			IEnumerator ie = exportRuleList.Items.GetEnumerator();
			while(ie.MoveNext())
			{
				ListViewItem item = (ListViewItem) ie.Current;
				ExportRule exportRule = (ExportRule) item.Tag;
				// Only one rule per source bin is allowed. The comparison ignores case, so "News"
				// and "NEWS" clash.
				if(exportRule.source.bin.ToUpper().Equals(rule.source.bin.ToUpper()))
				{
					MessageBox.Show("The export rule has already existed for K2 bin " + exportRule.source.bin, "", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
			}

			// Same columns and Tag use as LoadHotK2BinConfig.
			string[] subItems = {rule.source.bin, rule.destination.folder, rule.destination.type};
			ListViewItem item2 = new ListViewItem(subItems);
			item2.Tag = rule;
			exportRuleList.Items.Add(item2);
		}

		/// <summary>
		/// Removes rows from the list only. The file is rewritten on Apply.
		/// </summary>
		private void btnRemove_Click(object sender, System.EventArgs e)
		{
			IEnumerator ie = (exportRuleList.SelectedItems.GetEnumerator());
			while(ie.MoveNext())
			{
				ListViewItem item = (ListViewItem) ie.Current;
				exportRuleList.Items.Remove(item);
				// Removing an item invalidates the enumerator over SelectedItems, so a fresh one
				// is taken after each removal until nothing remains selected.
				ie = exportRuleList.SelectedItems.GetEnumerator();
			}
		}

		/// <summary>
		/// Builds HotBinExportConfig.xml from the rule rows, asks for a service account when any
		/// destination is remote, and then writes the file.
		/// </summary>
		private void SaveHotK2BinSettings()
		{
			// Save the HotBinExport settings
			if (!hotK2BinCheckbox.Checked)
			{
				// With HotBinExport unchecked, HotBinExportConfig.xml is left as it is.
				return;
			}

			// Validate the settings here before saving them. 
			if(exportRuleList.Items.Count <= 0)
			{
				// An empty rule list saves nothing and keeps the previous file.
				MessageBox.Show("There is no export rule settings. Will not save the configuration settings for HotBinExport service.", "", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}

			// Generate the XML configuration file for HotBinExport service. 
			XmlDocument doc = new XmlDocument();
			// The element names and nesting match what LoadHotK2BinConfig and ConfigFile.Update
			// look up.
			XmlNode configNode = doc.CreateNode(XmlNodeType.Element, "Config", null);
			XmlNode exportRuleNode = doc.CreateNode(XmlNodeType.Element, "ExportRules", null);
			XmlNode streamNode = doc.CreateNode(XmlNodeType.Element, "StreamCount", null);
			// StreamCount is a direct child of Config, placed after ExportRules, which is where
			// LoadHotK2BinConfig looks for it.
			streamNode.InnerText = ((int) numStreamUD.Value).ToString();
			configNode.AppendChild(exportRuleNode);
			configNode.AppendChild(streamNode);
			doc.AppendChild(configNode);

			// 0 means local, 1 a mapped network drive and 2 a UNC path, as in SaveHotBinSettings.
			int retCode = 0;
			// Save the K2 HotBin export rule as XML configuration file
			IEnumerator ie = exportRuleList.Items.GetEnumerator();
			while(ie.MoveNext())
			{
				ListViewItem item = (ListViewItem) ie.Current;
				ExportRule rule = (ExportRule) item.Tag;

				// Source children are written as Bin, IncludeSubBins, Criteria, and Destination
				// children as Folder, Type, Option. The readers search by element name, so this
				// order is not relied on.
				XmlNode ruleNode = doc.CreateNode(XmlNodeType.Element, "ExportRule", null);
				XmlNode srcNode = doc.CreateNode(XmlNodeType.Element, "Source", null);
				XmlNode srcBinNode = doc.CreateNode(XmlNodeType.Element, "Bin", null);
				srcBinNode.InnerText = rule.source.bin;
				XmlNode subBinsNode = doc.CreateNode(XmlNodeType.Element, "IncludeSubBins", null);
				subBinsNode.InnerText = rule.source.includeSubBins;
				XmlNode binRuleNode = doc.CreateNode(XmlNodeType.Element, "Criteria", null);
				binRuleNode.InnerText = rule.source.rule;
	
				srcNode.AppendChild(srcBinNode);
				srcNode.AppendChild(subBinsNode);
				srcNode.AppendChild(binRuleNode);
				
				XmlNode dstNode = doc.CreateNode(XmlNodeType.Element, "Destination", null);
				XmlNode folderNode = doc.CreateNode(XmlNodeType.Element, "Folder", null);
				folderNode.InnerText = rule.destination.folder;
				XmlNode typeNode = doc.CreateNode(XmlNodeType.Element, "Type", null);
				typeNode.InnerText = rule.destination.type;
				XmlNode optionNode = doc.CreateNode(XmlNodeType.Element, "Option", null);
				optionNode.InnerText = rule.destination.option;

				// Check if destination directory is remote.
				string strDstDrive = "";
				if (rule.destination.folder.IndexOf(":") == 1 )
				{
					// Example: "Z:\out" gives "Z:", while a UNC folder leaves the drive empty.
					strDstDrive = rule.destination.folder.Substring(0, 2);
				}

				// retCode keeps the last remote kind seen. A later local folder does not reset it,
				// so one remote destination is enough to ask for credentials.
				if (rule.destination.folder.StartsWith(@"\\"))
				{
					retCode = 2;
				}
				else if (IsNetworkDrive(strDstDrive))
				{
					retCode = 1;
				}

				dstNode.AppendChild(folderNode);
				dstNode.AppendChild(typeNode);
				dstNode.AppendChild(optionNode);

				ruleNode.AppendChild(srcNode);
				ruleNode.AppendChild(dstNode);
				exportRuleNode.AppendChild(ruleNode);
			}

			if (retCode != 0)
			{
				// These credentials replace whatever account SaveHotBinSettings set on IxmeZo
				// Import Service earlier in the same apply.
				UserInfoForm userForm = new UserInfoForm(retCode);
				if (DialogResult.OK == userForm.ShowDialog(this))
				{
					// The account name is built by the same rules as in SaveHotBinSettings.
					string strUserName = userForm.GetUserName();
					string strPwd = userForm.GetPassword();
					string strDomain = userForm.GetDomain();
						
					if (strDomain.Length == 0)
					{
						strUserName = ".\\" + strUserName;
					}
					else
					{
						strUserName = strDomain + "\\" + strUserName;
					}
						
					try
					{
						// A failed change returns before the file is saved.
						ChangeServiceUserAccount("IxmeZo Import Service", strUserName, strPwd);
					}
					catch(Exception ex)
					{
						MessageBox.Show(this, "Failed to change the user account associated with the IxmeZo Import Service. " + ex.Message,
							"IxmeZo Import Service", MessageBoxButtons.OK, MessageBoxIcon.Stop);
						return;
					}
				}
				else
				{
					if (retCode == 2) // remote server
					{
						MessageBox.Show(this, "Since one of the destination folder is at a remote location, you have to provide the user account information that can be used to access the destination folder.", 
							"Summit Capture Services",
							MessageBoxButtons.OK, MessageBoxIcon.Stop);
						return;
					}
					else if (retCode == 1)
					{
						MessageBox.Show(this, "Since one of the destination folder is on a shared network drive, you have to provide the user account information that was used to mapped the network drive.",
							"Summit Capture Services",
							MessageBoxButtons.OK, MessageBoxIcon.Stop);
						return;
					}
				}
			}

			// The file is written only when no destination is remote or the account change
			// succeeded. A cancel or a failure returns before this line.
			doc.Save("C:\\profile\\config\\HotBinExportConfig.xml");
		}

		private void hotK2BinCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			if(hotK2BinCheckbox.Checked)
			{
				// The designer starts these controls disabled; this handler is the only place that
				// enables them.
				btnAdd.Enabled = true;
				btnRemove.Enabled = true;
				numStreamUD.Enabled = true;
				exportRuleList.Enabled = true;
			}
			else
			{
				btnAdd.Enabled = false;
				btnRemove.Enabled = false;
				numStreamUD.Enabled = false;
				exportRuleList.Enabled = false;
			}
		}
	}
}
