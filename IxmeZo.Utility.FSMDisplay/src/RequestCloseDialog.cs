/*
 * Shows a countdown dialog while a server is asked to stop. It closes once the service stops or
 * the countdown runs out. Initialize must hand over the ServerInterface and the countdown first.
 * Load then starts a one-second timer and fires RequestStop without waiting for it. Each tick
 * advances the bar and polls IsRunning(true). The Stop Immediately button is the cancel button and
 * returns DialogResult.Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxmeZo.Utility.FSMDisplay
{
    public class RequestCloseDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Its signature matches ServerInterface.RequestStop, so the stop request can be started
        /// asynchronously through BeginInvoke.
        /// </summary>
        private delegate void RequestStopDelegate();
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btn_stop;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label2;

        /// <summary>
        /// This is null until Initialize runs, and both Load and timer1_Tick dereference it.
        /// </summary>
        private ServerInterface m_svr;

        public RequestCloseDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called before the form is shown, because Load uses m_svr.
        /// </summary>
        public void Initialize(ServerInterface svr, int countdown)
        {
            this.m_svr = svr;
            // Each timer tick steps the bar by one, so this value is the number of ticks allowed
            // before the dialog closes itself.
            this.progressBar1.Maximum = countdown;
            // Resetting to Minimum restarts the countdown when the dialog is initialised again.
            this.progressBar1.Value = this.progressBar1.Minimum;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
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
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.btn_stop = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label1.Location = new System.Drawing.Point(0, 32);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(272, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Please wait while the Metadata Service shuts down.";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // btn_stop
            // 
            this.btn_stop.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btn_stop.Location = new System.Drawing.Point(88, 160);
            this.btn_stop.Name = "btn_stop";
            this.btn_stop.Size = new System.Drawing.Size(104, 23);
            this.btn_stop.TabIndex = 1;
            this.btn_stop.Text = "Stop Immediately";
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(56, 120);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(168, 23);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(0, 48);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(272, 16);
            this.label2.TabIndex = 4;
            this.label2.Text = " It may take some time for a backup to take control.";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // RequestCloseDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btn_stop;
            this.ClientSize = new System.Drawing.Size(274, 208);
            this.ControlBox = false;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.btn_stop);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RequestCloseDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RequestCloseDialog";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.RequestCloseDialog_Load);
            this.ResumeLayout(false);

        }
        #endregion

        private void RequestCloseDialog_Load(object sender, EventArgs e)
        {
            // The timer starts before the stop request, so ticks and polling run while RequestStop
            // is still working.
            this.timer1.Start();
            RequestStopDelegate ds = new RequestStopDelegate(m_svr.RequestStop);
            // The delegate's BeginInvoke runs RequestStop on a thread-pool thread, so the dialog
            // keeps repainting and ticking while the stop request runs.
            ds.BeginInvoke(null, null);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            this.progressBar1.PerformStep();
            // With a 1000 ms interval and a step of 1, the countdown is in seconds. A countdown of
            // 30 closes the dialog after about 30 ticks, even if the service is still running.
            if (this.progressBar1.Value >= this.progressBar1.Maximum)
                this.Close();
            // Unreachable counts as stopped, so a lost connection also closes the dialog.
            if (!m_svr.IsRunning(true))
                this.Close();
        }
    }
}
