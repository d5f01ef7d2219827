/*
 * A modal Windows Forms dialog that collects encoder and decoder channel counts, per-channel track
 * counts, audio type, encoder video format and bitrates, then works out a total bandwidth figure.
 * A caller can put an XML string in BandwidthParameters before showing it, and the Load handler
 * copies that string's attributes back into the controls; otherwise defaults are chosen. The
 * Calculate and Assign buttons both pass through VerifyInput and CalculateTotalBandwidth, which
 * add the encoder and decoder rates into totalBandwidth and the read-only label. Assign then
 * rebuilds BandwidthParameters from the controls and closes with OK, so the caller reads
 * BandwidthParameters and TotalBandwidth afterwards.
 */
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Xml;

    public class MXiSCSIClientBandwidthInputDlg : System.Windows.Forms.Form
    {
        /// <summary>
        /// Format table built in the constructor; its order must match the video combo's items,
        /// because every lookup indexes it with vidTypeCombo.SelectedIndex.
        /// </summary>
        private MXiSCSIVideoFormat[] videoFormats;
        /// <summary>
        /// Last computed total, in megabytes per second truncated to an integer; stays 0 until a
        /// calculation passes VerifyInput.
        /// </summary>
        private int totalBandwidth;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numEncodeChnls;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown numDecodeChnls;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.NumericUpDown numVidTrks;
        private System.Windows.Forms.NumericUpDown numAudTrks;
        private System.Windows.Forms.NumericUpDown numTcTrks;
        private System.Windows.Forms.NumericUpDown numAncTrks;
        private System.Windows.Forms.ComboBox vidTypeCombo;
        private System.Windows.Forms.NumericUpDown encodeBitrate;
        private System.Windows.Forms.ComboBox audTypeCombo;
        private System.Windows.Forms.NumericUpDown decodeBitrate;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button assignBtn;
        private System.Windows.Forms.Button calculateBtn;
        private System.Windows.Forms.Button cancelBtn;
        /// <summary>
        /// Its text, not totalBandwidth, is what CreateXmlParameters stores as TotalBandwidth, so
        /// it must be refreshed before the XML is built.
        /// </summary>
        private System.Windows.Forms.Label totalCalculatedBw;
        private System.ComponentModel.Container components;

        /// <summary>
        /// Returns the display names in table order so that combo item N and videoFormats[N]
        /// describe the same format.
        /// </summary>
        private object[] GetVideoFormatList()
        {
            object[] formatList = new object[videoFormats.Length];

            for (int index = 0; index < videoFormats.Length; index++)
            {
                formatList[index] = videoFormats[index].displayName;
            }
            return formatList;
        }
        /// <summary>
        /// Case-sensitive exact match on the display name; an unknown name falls back to index 0,
        /// the first table entry ("DV 25"), rather than failing.
        /// </summary>
        private int GetVideoFormatIndex(string format)
        {
            for (int index = 0; index < videoFormats.Length; index++ )
            {
                if (0 == String.Compare(format, videoFormats[index].displayName)) return index;
            }
            return 0;
        }

        /// <summary>
        /// Empty means no earlier input, which the Load handler treats as a cue to select defaults
        /// instead of parsing XML.
        /// </summary>
        private string bandwidthXmlParameters = string.Empty;

        public MXiSCSIClientBandwidthInputDlg()
        {
            // Must run first, because vidTypeCombo only exists after the designer code creates it.
            InitializeComponent();
            // List video formats and their default bitrates here
            this.videoFormats = new MXiSCSIVideoFormat[]
                {
                    new MXiSCSIVideoFormat("DV 25", 3500000M),
                    new MXiSCSIVideoFormat("DV 50", 7125000M),
                    new MXiSCSIVideoFormat("DV 100", 14375000M),
                    // AVC Intra formats
                    new MXiSCSIVideoFormat("AVCI PAL 1080p class 100", 28416000M),
                    new MXiSCSIVideoFormat("AVCI PAL 1080i class 100", 14208000M),
                    new MXiSCSIVideoFormat("AVCI PAL 1080i class 50", 7014400M),
                    new MXiSCSIVideoFormat("AVCI PAL 720p class 100", 14208000M),
                    new MXiSCSIVideoFormat("AVCI PAL 720p class 50", 7014400M),
                    new MXiSCSIVideoFormat("AVCI NTSC 1080p class 100", 28295516M),
                    new MXiSCSIVideoFormat("AVCI NTSC 1080i class 100", 14147758M),
                    new MXiSCSIVideoFormat("AVCI NTSC 1080i class 50", 6966466M),
                    new MXiSCSIVideoFormat("AVCI NTSC 720p class 100", 14147758M),
                    new MXiSCSIVideoFormat("AVCI NTSC 720p class 50", 6966466M),
                    // DNxHD Formats
                    new MXiSCSIVideoFormat("DNxHD PAL 1080i 185x", 22937600M),
                    new MXiSCSIVideoFormat("DNxHD PAL 1080i 185", 22937600M),
                    new MXiSCSIVideoFormat("DNxHD PAL 1080i 120", 15155200M),
                    new MXiSCSIVideoFormat("DNxHD PAL 720p 175x", 22937600M),
                    new MXiSCSIVideoFormat("DNxHD PAL 720p 175", 22937600M),
                    new MXiSCSIVideoFormat("DNxHD PAL 720p 115", 15155200M),
                    new MXiSCSIVideoFormat("DNxHD NTSC 220x", 27525120M),
                    new MXiSCSIVideoFormat("DNxHD NTSC 220", 27525120M),
                    new MXiSCSIVideoFormat("DNxHD NTSC 145", 18186240M),
                    new MXiSCSIVideoFormat("MPEG", 0M),
                };
            // Adding items selects nothing; the Load handler sets the first selection, which fires
            // vidTypeCombo_SelectedIndexChanged.
            vidTypeCombo.Items.AddRange(GetVideoFormatList());

        }

        /// <summary>
        /// Read by the Load handler, so it must be set before the dialog is shown to prefill the
        /// controls; after Assign it holds the newly built XML, and after Cancel it keeps whatever
        /// was set.
        /// </summary>
        public string BandwidthParameters
        {
            get
            {
                return bandwidthXmlParameters;
            }

            set
            {
                bandwidthXmlParameters = value;
            }
        }

        /// <summary>
        /// Integer megabytes per second from the last successful calculation; for example 3,692,000
        /// per second becomes 3.
        /// </summary>
        public int TotalBandwidth
        {
            get
            {
                return totalBandwidth;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only on explicit disposal, not when called from a
            // finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.numEncodeChnls = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.numDecodeChnls = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.numVidTrks = new System.Windows.Forms.NumericUpDown();
            this.numAudTrks = new System.Windows.Forms.NumericUpDown();
            this.numTcTrks = new System.Windows.Forms.NumericUpDown();
            this.numAncTrks = new System.Windows.Forms.NumericUpDown();
            this.label8 = new System.Windows.Forms.Label();
            this.vidTypeCombo = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.encodeBitrate = new System.Windows.Forms.NumericUpDown();
            this.label10 = new System.Windows.Forms.Label();
            this.audTypeCombo = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.decodeBitrate = new System.Windows.Forms.NumericUpDown();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.assignBtn = new System.Windows.Forms.Button();
            this.calculateBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.totalCalculatedBw = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.numEncodeChnls)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDecodeChnls)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numVidTrks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAudTrks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTcTrks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAncTrks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.encodeBitrate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.decodeBitrate)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 96);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(160, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Number of encoder channels :";
            // 
            // numEncodeChnls
            // 
            this.numEncodeChnls.Location = new System.Drawing.Point(184, 96);
            this.numEncodeChnls.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.numEncodeChnls.Name = "numEncodeChnls";
            this.numEncodeChnls.Size = new System.Drawing.Size(64, 20);
            this.numEncodeChnls.TabIndex = 2;
            this.numEncodeChnls.Validating += new System.ComponentModel.CancelEventHandler(this.numEncodeChnls_Validating);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 136);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(160, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "Number of decoder channels :";
            // 
            // numDecodeChnls
            // 
            this.numDecodeChnls.Location = new System.Drawing.Point(184, 136);
            this.numDecodeChnls.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.numDecodeChnls.Name = "numDecodeChnls";
            this.numDecodeChnls.Size = new System.Drawing.Size(64, 20);
            this.numDecodeChnls.TabIndex = 4;
            this.numDecodeChnls.Validating += new System.ComponentModel.CancelEventHandler(this.numDecodeChnls_Validating);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(48, 32);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(192, 23);
            this.label4.TabIndex = 5;
            this.label4.Text = "Number of video tracks :";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(48, 64);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(192, 23);
            this.label5.TabIndex = 6;
            this.label5.Text = "Number of audio tracks :";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(48, 96);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(200, 23);
            this.label6.TabIndex = 7;
            this.label6.Text = "Number of timecode tracks :";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(48, 128);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(224, 23);
            this.label7.TabIndex = 8;
            this.label7.Text = "Number of ancillary data tracks :";
            // 
            // numVidTrks
            // 
            this.numVidTrks.Location = new System.Drawing.Point(312, 32);
            this.numVidTrks.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numVidTrks.Name = "numVidTrks";
            this.numVidTrks.Size = new System.Drawing.Size(120, 20);
            this.numVidTrks.TabIndex = 6;
            this.numVidTrks.Validating += new System.ComponentModel.CancelEventHandler(this.numVidTrks_Validating);
            // 
            // numAudTrks
            // 
            this.numAudTrks.Location = new System.Drawing.Point(312, 64);
            this.numAudTrks.Maximum = new decimal(new int[] {
            16,
            0,
            0,
            0});
            this.numAudTrks.Name = "numAudTrks";
            this.numAudTrks.Size = new System.Drawing.Size(120, 20);
            this.numAudTrks.TabIndex = 7;
            this.numAudTrks.Validating += new System.ComponentModel.CancelEventHandler(this.numAudTrks_Validating);
            // 
            // numTcTrks
            // 
            this.numTcTrks.Location = new System.Drawing.Point(312, 96);
            this.numTcTrks.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numTcTrks.Name = "numTcTrks";
            this.numTcTrks.Size = new System.Drawing.Size(120, 20);
            this.numTcTrks.TabIndex = 8;
            this.numTcTrks.Validating += new System.ComponentModel.CancelEventHandler(this.numTcTrks_Validating);
            // 
            // numAncTrks
            // 
            this.numAncTrks.Location = new System.Drawing.Point(312, 128);
            this.numAncTrks.Maximum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numAncTrks.Name = "numAncTrks";
            this.numAncTrks.Size = new System.Drawing.Size(120, 20);
            this.numAncTrks.TabIndex = 9;
            this.numAncTrks.Validating += new System.ComponentModel.CancelEventHandler(this.numAncTrks_Validating);
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(16, 56);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(120, 23);
            this.label8.TabIndex = 13;
            this.label8.Text = "Encoder video type :";
            // 
            // vidTypeCombo
            // 
            this.vidTypeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.vidTypeCombo.Location = new System.Drawing.Point(184, 56);
            this.vidTypeCombo.Name = "vidTypeCombo";
            this.vidTypeCombo.Size = new System.Drawing.Size(161, 21);
            this.vidTypeCombo.TabIndex = 1;
            this.vidTypeCombo.SelectedIndexChanged += new System.EventHandler(this.vidTypeCombo_SelectedIndexChanged);
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(272, 96);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(136, 24);
            this.label9.TabIndex = 15;
            this.label9.Text = "Encoder bitrate (Mbps) :";
            // 
            // encodeBitrate
            // 
            this.encodeBitrate.Location = new System.Drawing.Point(456, 96);
            this.encodeBitrate.Maximum = new decimal(new int[] {
            227,
            0,
            0,
            0});
            this.encodeBitrate.Name = "encodeBitrate";
            this.encodeBitrate.Size = new System.Drawing.Size(64, 20);
            this.encodeBitrate.TabIndex = 3;
            this.encodeBitrate.Validating += new System.ComponentModel.CancelEventHandler(this.encodeBitrate_Validating);
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(16, 24);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(100, 23);
            this.label10.TabIndex = 17;
            this.label10.Text = "Audio type :";
            // 
            // audTypeCombo
            // 
            this.audTypeCombo.Items.AddRange(new object[] {
            "16 bit PCM",
            "24 bit PCM"});
            this.audTypeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.audTypeCombo.Location = new System.Drawing.Point(184, 24);
            this.audTypeCombo.Name = "audTypeCombo";
            this.audTypeCombo.Size = new System.Drawing.Size(161, 21);
            this.audTypeCombo.TabIndex = 0;
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(272, 136);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(176, 24);
            this.label11.TabIndex = 19;
            this.label11.Text = "Maximum decoder bitrate (Mbps):";
            // 
            // decodeBitrate
            // 
            this.decodeBitrate.Location = new System.Drawing.Point(456, 136);
            this.decodeBitrate.Maximum = new decimal(new int[] {
            227,
            0,
            0,
            0});
            this.decodeBitrate.Name = "decodeBitrate";
            this.decodeBitrate.Size = new System.Drawing.Size(64, 20);
            this.decodeBitrate.TabIndex = 5;
            this.decodeBitrate.Validating += new System.ComponentModel.CancelEventHandler(this.decodeBitrate_Validating);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.numEncodeChnls);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.numDecodeChnls);
            this.groupBox1.Controls.Add(this.encodeBitrate);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.decodeBitrate);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Controls.Add(this.audTypeCombo);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.vidTypeCombo);
            this.groupBox1.Location = new System.Drawing.Point(8, 24);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(544, 176);
            this.groupBox1.TabIndex = 21;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Channel count and bit rate";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.numVidTrks);
            this.groupBox2.Controls.Add(this.numAudTrks);
            this.groupBox2.Controls.Add(this.numTcTrks);
            this.groupBox2.Controls.Add(this.numAncTrks);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Location = new System.Drawing.Point(8, 216);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(544, 184);
            this.groupBox2.TabIndex = 22;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Track count per channel";
            // 
            // assignBtn
            // 
            this.assignBtn.Location = new System.Drawing.Point(16, 416);
            this.assignBtn.Name = "assignBtn";
            this.assignBtn.Size = new System.Drawing.Size(80, 23);
            this.assignBtn.TabIndex = 10;
            this.assignBtn.Text = "Assign Portal";
            this.assignBtn.Click += new System.EventHandler(this.assignBtn_Click);
            // 
            // calculateBtn
            // 
            this.calculateBtn.Location = new System.Drawing.Point(183, 416);
            this.calculateBtn.Name = "calculateBtn";
            this.calculateBtn.Size = new System.Drawing.Size(75, 23);
            this.calculateBtn.TabIndex = 12;
            this.calculateBtn.Text = "Calculate";
            this.calculateBtn.Click += new System.EventHandler(this.calculateBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(102, 416);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.TabIndex = 11;
            this.cancelBtn.Text = "Cancel";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(296, 416);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(144, 16);
            this.label3.TabIndex = 27;
            this.label3.Text = "Total bandwidth (MB\\sec) :";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // totalCalculatedBw
            // 
            this.totalCalculatedBw.BackColor = System.Drawing.SystemColors.Info;
            this.totalCalculatedBw.Enabled = false;
            this.totalCalculatedBw.Location = new System.Drawing.Point(448, 411);
            this.totalCalculatedBw.Name = "totalCalculatedBw";
            this.totalCalculatedBw.Size = new System.Drawing.Size(104, 24);
            this.totalCalculatedBw.TabIndex = 28;
            this.totalCalculatedBw.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // MXiSCSIClientBandwidthInputDlg
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(568, 456);
            this.Controls.Add(this.totalCalculatedBw);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.calculateBtn);
            this.Controls.Add(this.assignBtn);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MXiSCSIClientBandwidthInputDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "K2 Client Bandwidth Input";
            this.Load += new System.EventHandler(this.MXiSCSIClientBandwidthInputDlg_Load);
            ((System.ComponentModel.ISupportInitialize)(this.numEncodeChnls)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numDecodeChnls)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numVidTrks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAudTrks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTcTrks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAncTrks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.encodeBitrate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.decodeBitrate)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void calculateBtn_Click(object sender, System.EventArgs e)
        {
            CalculateTotalBandwidth();
        }

        /// <summary>
        /// Gets the encoder-side rate as channels times the per-channel sum of track counts
        /// multiplied by per-track rates.
        /// </summary>
        private decimal CalculateEncodeChannelBandwidth()
        {
            // Calculate the total bandwidth needed for encoder channels
            decimal audioRate = 0;
            decimal vidRate = 0;
            decimal totalRate = 0;

            // Index 0 is "16 bit PCM"; any other index, including none selected, is treated as
            // 24-bit.
            if (0 == audTypeCombo.SelectedIndex)
                audioRate = SIXTEEN_BIT_PCM_RATE_BPS;
            else
                audioRate = TWENTYFOUR_BIT_PCM_RATE_BPS;

            // A fixed-rate format uses its table rate; a format with rate 0 ("MPEG") uses the
            // user's bitrate instead.
            if (videoFormats[vidTypeCombo.SelectedIndex].hardBitrate)
            {
                vidRate = videoFormats[vidTypeCombo.SelectedIndex].rateInBPS;
            }
            else
            {
                // Converts megabits per second to bytes per second; 50 Mbps gives 50 × 1,000,000 /
                // 8 = 6,250,000.
                vidRate = encodeBitrate.Value * 1000M * 1000M / 8;
            }

            // Example: 1 channel, 1 DV 25 video track (3,500,000) and 2 16-bit audio tracks (2 ×
            // 96,000) give 3,692,000.
            totalRate = numEncodeChnls.Value *
                (
                    numVidTrks.Value * vidRate +
                    numAudTrks.Value * audioRate +
                    numTcTrks.Value * TIMECODE_RATE_BPS +
                    numAncTrks.Value * ANC_DATA_RATE_BPS
                );
            return totalRate;
        }

        /// <summary>
        /// Same formula as the encoder side, except the video rate always comes from the maximum
        /// decoder bitrate, whatever encoder format is selected.
        /// </summary>
        private decimal CalculateDecodeChannelBandwidth()
        {
            // Calculate the total bandwidth needed for decoder channels

            decimal audioRate = 0;
            decimal vidRate = 0;
            decimal totalRate = 0;

            if (0 == audTypeCombo.SelectedIndex)
                audioRate = SIXTEEN_BIT_PCM_RATE_BPS;
            else
                audioRate = TWENTYFOUR_BIT_PCM_RATE_BPS;

            vidRate = decodeBitrate.Value * 1000M * 1000M / 8;
            totalRate = numDecodeChnls.Value *
                            (
                                numVidTrks.Value * vidRate +
                                numAudTrks.Value * audioRate +
                                numTcTrks.Value * TIMECODE_RATE_BPS +
                                numAncTrks.Value * ANC_DATA_RATE_BPS
                            );

            return totalRate;
        }


        //
        // Video format combo changed
        //
        private void vidTypeCombo_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // If this format has a fixed rate, then set its value in the encoder rate box
            if (videoFormats[vidTypeCombo.SelectedIndex].hardBitrate)
            {
                // Shows the fixed rate in megabits per second, e.g. DV 100 gives 14,375,000 × 8 /
                // 1,000,000 = 115; the box is disabled so the user cannot override it.
                encodeBitrate.Value = (decimal)(videoFormats[vidTypeCombo.SelectedIndex].displayBitrate);
                encodeBitrate.Enabled = false;
            }
            else
            {
                encodeBitrate.Enabled = true;
            }
        }

        /// <summary>
        /// Runs once when the form first loads, after the caller has had a chance to set
        /// BandwidthParameters.
        /// </summary>
        private void MXiSCSIClientBandwidthInputDlg_Load(object sender, System.EventArgs e)
        {
            // Initialize controls with appropriate values
            if (this.bandwidthXmlParameters == string.Empty)
            {
                this.audTypeCombo.SelectedIndex = 0;
                // Index 2 is "DV 100"; setting it fires the combo handler, which fills in 115 and
                // disables the encoder bitrate box.
                this.vidTypeCombo.SelectedIndex = 2;
                this.totalCalculatedBw.Text = "0";
            }
            else
            {
                string xmlString = this.bandwidthXmlParameters;
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external resources referenced by the XML are not fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xmlString);
                string xpath = "//MXiSCSIClientBandwidthInput";
                // The element is found at any depth; if it is absent, the controls keep their
                // designer values and no defaults are selected.
                XmlElement rootNode = xmlDoc.SelectSingleNode(xpath) as XmlElement;
                if (rootNode != null)
                {
                    // A missing attribute gives a null node and throws; a number outside a
                    // control's Minimum to Maximum range makes the Value setter throw; and parsing
                    // uses the current culture, matching the ToString calls in
                    // CreateXmlParameters.
                    this.numEncodeChnls.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("NumEncodeChannels").Value);
                    this.numDecodeChnls.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("NumDecodeChannels").Value);
                    this.numVidTrks.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("NumVidTrks").Value);
                    this.numAudTrks.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("NumAudTrks").Value);
                    this.numTcTrks.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("NumTcTrks").Value);
                    this.numAncTrks.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("NumAncTrks").Value);

                    // Case-insensitive comparison against the text CreateXmlParameters writes; any
                    // other text selects 24-bit.
                    if (0 == String.Compare("16 bit PCM", rootNode.Attributes.GetNamedItem("AudioType").Value, true))
                    {
                        this.audTypeCombo.SelectedIndex = 0;
                    }
                    else
                    {
                        this.audTypeCombo.SelectedIndex = 1;
                    }

                    int index = GetVideoFormatIndex(rootNode.Attributes.GetNamedItem("EncVideoType").Value);
                    // This fires the combo handler, which may overwrite the encoder bitrate, so
                    // the saved bitrate is restored only afterwards.
                    this.vidTypeCombo.SelectedIndex = index;
                    this.encodeBitrate.Enabled = ! videoFormats[index].hardBitrate;
                    // The saved value wins over the format's fixed rate, because this assignment
                    // comes after the selection change.
                    this.encodeBitrate.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("VidEncBitrate").Value);
                    this.decodeBitrate.Value = decimal.Parse(rootNode.Attributes.GetNamedItem("MaxDecoderBitrate").Value);
                    this.totalCalculatedBw.Text = rootNode.Attributes.GetNamedItem("TotalBandwidth").Value;
                }
            }
        }

        /// <summary>
        /// Shows a warning and returns false at the first rule broken, so callers return early
        /// without computing or saving anything.
        /// </summary>
        private bool VerifyInput()
        {
            // Verify input if needed
            if (0 == numEncodeChnls.Value && 0 == numDecodeChnls.Value)
            {
                MessageBox.Show("Enter the number of encode and decode channels", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // At least one track of any kind per channel is required.
            if (0 == numVidTrks.Value && 0 == numAudTrks.Value && 0 == numTcTrks.Value && 0 == numAncTrks.Value)
            {
                MessageBox.Show("Enter the track count values for each channel", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Fixed-rate formats always fill in a non-zero bitrate, so in practice this catches
            // "MPEG" with a bitrate of 0.
            if (0 != numEncodeChnls.Value && 0 == encodeBitrate.Value)
            {
                MessageBox.Show("Enter an encoder bitrate value for the encoder channels", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (0 != numDecodeChnls.Value && 0 == decodeBitrate.Value)
            {
                MessageBox.Show("Enter the maximum decoder bitrate for the decoder channels on this K2 Media Client", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        //
        // OK button clicked; verify input and calculate total bandwidth
        //
        private void assignBtn_Click(object sender, System.EventArgs e)
        {
            // Checked here as well so that no XML is written and the dialog stays open when the
            // input is invalid; CalculateTotalBandwidth checks again, showing the same message
            // only once because this return comes first.
            if (!VerifyInput())
                return;

            // Must come before CreateXmlParameters, which copies the total from the label text
            // this call updates.
            CalculateTotalBandwidth();

            CreateXmlParameters();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// On invalid input, returns and leaves totalBandwidth and the label at their previous
        /// values.
        /// </summary>
        private void CalculateTotalBandwidth()
        {
            if (!VerifyInput())
                return;

            // Calculate the encoder and decoder bandwidths
            decimal encTotalRate = 0;
            decimal decTotalRate = 0;

            // A side with zero channels is skipped and contributes 0.
            if (0 != numEncodeChnls.Value)
            {
                encTotalRate = CalculateEncodeChannelBandwidth();
            }
            if (0 != numDecodeChnls.Value)
            {
                decTotalRate = CalculateDecodeChannelBandwidth();
            }

            // Dividing by 1,000,000 twice is still exact in decimal; Decimal.ToInt32 truncates, so
            // 3,692,000 becomes 3, not 4.
            totalBandwidth = Decimal.ToInt32((encTotalRate + decTotalRate) / 1000 / 1000);
            totalCalculatedBw.Text = totalBandwidth.ToString();
        }

        /// <summary>
        /// Builds a single element with no XML declaration whose attribute names are exactly the
        /// ones the Load handler reads back, so both lists must change together.
        /// </summary>
        private void CreateXmlParameters()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement bwNode = xmlDoc.CreateElement("MXiSCSIClientBandwidthInput");
            System.Xml.XmlAttribute encNum = xmlDoc.CreateAttribute("NumEncodeChannels");
            System.Xml.XmlAttribute decNum = xmlDoc.CreateAttribute("NumDecodeChannels");
            System.Xml.XmlAttribute vidNum = xmlDoc.CreateAttribute("NumVidTrks");
            System.Xml.XmlAttribute audNum = xmlDoc.CreateAttribute("NumAudTrks");
            System.Xml.XmlAttribute tcNum = xmlDoc.CreateAttribute("NumTcTrks");
            System.Xml.XmlAttribute ancNum = xmlDoc.CreateAttribute("NumAncTrks");
            System.Xml.XmlAttribute audType = xmlDoc.CreateAttribute("AudioType");
            System.Xml.XmlAttribute vidType = xmlDoc.CreateAttribute("EncVideoType");
            System.Xml.XmlAttribute encRate = xmlDoc.CreateAttribute("VidEncBitrate");
            System.Xml.XmlAttribute decRate = xmlDoc.CreateAttribute("MaxDecoderBitrate");
            System.Xml.XmlAttribute totalRate = xmlDoc.CreateAttribute("TotalBandwidth");
            encNum.Value = numEncodeChnls.Value.ToString();
            decNum.Value = numDecodeChnls.Value.ToString();
            vidNum.Value = numVidTrks.Value.ToString();
            audNum.Value = numAudTrks.Value.ToString();
            tcNum.Value = numTcTrks.Value.ToString();
            ancNum.Value = numAncTrks.Value.ToString();
            // Stores the combo texts, which the Load handler matches by name, not by index, so
            // renaming a format or audio item breaks reading older strings.
            audType.Value = audTypeCombo.SelectedItem.ToString();
            vidType.Value = vidTypeCombo.SelectedItem.ToString();
            encRate.Value = encodeBitrate.Value.ToString();
            decRate.Value = decodeBitrate.Value.ToString();
            totalRate.Value = this.totalCalculatedBw.Text;

            bwNode.Attributes.SetNamedItem(encNum);
            bwNode.Attributes.SetNamedItem(decNum);
            bwNode.Attributes.SetNamedItem(vidNum);
            bwNode.Attributes.SetNamedItem(audNum);
            bwNode.Attributes.SetNamedItem(tcNum);
            bwNode.Attributes.SetNamedItem(ancNum);
            bwNode.Attributes.SetNamedItem(audType);
            bwNode.Attributes.SetNamedItem(vidType);
            bwNode.Attributes.SetNamedItem(encRate);
            bwNode.Attributes.SetNamedItem(decRate);
            bwNode.Attributes.SetNamedItem(totalRate);

            xmlDoc.AppendChild(bwNode);

            this.bandwidthXmlParameters = xmlDoc.OuterXml;
            return;
        }


        /// <summary>
        /// Per-track rates per second, in the same units as the video rates, used by both channel
        /// calculations.
        /// </summary>
        readonly decimal SIXTEEN_BIT_PCM_RATE_BPS = 96000;
        readonly decimal TWENTYFOUR_BIT_PCM_RATE_BPS = 144000;
        readonly decimal TIMECODE_RATE_BPS = 488;
        readonly decimal ANC_DATA_RATE_BPS = 393214;

        /// <summary>
        /// One row of the format table: a display name and a fixed rate per second, where 0 means
        /// the rate is user-entered.
        /// </summary>
        private class MXiSCSIVideoFormat
        {
            public string displayName;
            public decimal rateInBPS;

            public MXiSCSIVideoFormat(string displayName, decimal rateInBPS)
            {
                this.displayName = displayName;
                this.rateInBPS = rateInBPS;
            }

            /// <summary>
            /// Converts the rate to megabits per second with decimal rounding, half to even; the
            /// largest entry, 28,416,000 × 8 / 1,000,000 = 227.328, gives 227, the encoder box's
            /// Maximum.
            /// </summary>
            public int displayBitrate
            {
                get
                {
                    // Convert rateInBPS to megabits/sec with rounding and return
                    // the value as an integer
                    return Convert.ToInt32(System.Math.Round(this.rateInBPS * 8 / 1000000));
                }
            }

            /// <summary>
            /// True for every entry except those with rate 0, which here is only "MPEG".
            /// </summary>
            public bool hardBitrate
            {
                get
                {
                    return 0 != this.rateInBPS;
                }
            }

        }

        /// <summary>
        /// Each Validating handler cancels the focus change while the control's Value is above its
        /// Maximum, keeping focus on that control.
        /// </summary>
        private void numEncodeChnls_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (numEncodeChnls.Value > numEncodeChnls.Maximum)
                e.Cancel = true;
        }

        private void numDecodeChnls_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (numDecodeChnls.Value > numDecodeChnls.Maximum)
                e.Cancel = true;
        }

        private void encodeBitrate_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (encodeBitrate.Value > encodeBitrate.Maximum)
                e.Cancel = true;
        }

        private void decodeBitrate_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (decodeBitrate.Value > decodeBitrate.Maximum)
                e.Cancel = true;
        }

        private void numVidTrks_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (numVidTrks.Value > numVidTrks.Maximum)
                e.Cancel = true;
        }

        private void numAudTrks_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (numAudTrks.Value > numAudTrks.Maximum)
                e.Cancel = true;
        }

        private void numTcTrks_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (numTcTrks.Value > numTcTrks.Maximum)
                e.Cancel = true;
        }

        private void numAncTrks_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (numAncTrks.Value > numAncTrks.Maximum)
                e.Cancel = true;
        }
    }
}
