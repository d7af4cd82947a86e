/*
 * Shows a small dialog with a looping marquee bar while it aborts every job listed in the worker's
 * sColdStorageJobIDs. When the form is shown, it starts the animation and runs AbortJob on a new
 * thread. That thread sends one abort request per job, each through its own handler whose complete
 * and error events call back into the form. _pendingAborts counts the requests still open, plus
 * one held by the loop itself. Whichever decrement brings it to zero closes the dialog through
 * CloseDialog. SetWorker must be called before the form is shown, or the thread logs an error and
 * closes the form at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanreNor;
using Transitions;
using System.Threading;
using System.Globalization;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public class AbortCSJob : Form
    {
        /// <summary>
        /// Set through SetWorker; it supplies the job IDs, the temp server and the machine info
        /// that AbortJob uses.
        /// </summary>
        private RestoreWorkers      _worker;
        /// <summary>
        /// Counts the retries AbortError has started since the form was last shown.
        /// </summary>
        private int                 _abortRetries;
        private bool                _isHidden;
        /// <summary>
        /// Changed only through Interlocked, because the abort thread and the handler callbacks
        /// touch it from different threads.
        /// </summary>
        private int                 _pendingAborts;

        private System.ComponentModel.IContainer components = null;
        private Label               lblInfo;
        private Panel               pnlMarqeeContainer;
        private Panel               pnlMarqee;

        public AbortCSJob()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // These run after InitializeComponent so that the theme font, resource texts and theme
            // colour replace the designer defaults.
            InitFormFonts();
            InitView();
            LoadColors();
        }

        private void LoadColors()
        {
            pnlMarqee.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.COLOR_RESTORE_ABORT_PANEL_MARQUEE);
        }

        public void SetWorker(RestoreWorkers workers)
        {
            this._worker    = workers;
        }

        public bool IsHidden
        {
            get
            { 
                return this._isHidden; 
            }
            set
            { 
                this._isHidden = value; 
            }
        }

        private void InitFormFonts()
        {
            string admissionFont     = GHelper.GetFont();

            this.lblInfo.Font        = new Font(admissionFont, 10, FontStyle.Regular, GraphicsUnit.Point);
        }

        private void InitView()
        {
            this.lblInfo.Visible       = true;
            this.Icon                  = (Icon)GHelper.GetResourceImage("ICO_RESTORE_MAIN", this);
            this.Text                   = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
            this.lblInfo.Text           = GHelper.GetResourceString("IDS_RESTORE_ABORT_CS_JOB", true);
        }

        private void AbortCSJob_Shown(object sender, EventArgs e)
        {
            // Load already set Visible from IsHidden, and this hides the form again once it has
            // been shown.
            if (this.IsHidden)
            {
                this.Visible = false;
            }

            GMessageBox.Win32.SetForegroundWindow(this.Handle);
            _abortRetries = 0;
            StartMarquee();
            Thread t = new Thread(new ThreadStart(AbortJob));
            t.Start();
        }

        /// <summary>
        /// Abort job thread
        /// </summary>
        private void AbortJob()
        {
            // An empty culture name gives the invariant culture, so the abort thread formats
            // values without depending on the user's locale.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            if (this._worker == null)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid info specified for abort.. Exiting");
                this.CloseDialog();
                return;
            }

            // This extra count is held for the loop itself. A callback that fires before the loop
            // ends cannot bring the count to zero early. With two jobs the count goes 1, 2, 3; the
            // loop's decrement leaves 2, and the second completion reaches 0 and closes the
            // dialog.
            Interlocked.Increment(ref this._pendingAborts);

            foreach (KeyValuePair<string, string> kpair in this._worker.sColdStorageJobIDs)
            {
                AbortCSJobHandler   csAbortJob  = new AbortCSJobHandler();
                csAbortJob.SetWorker(this._worker);

                Settings   appSettings = Settings.GetInstance();
                // Each iteration writes the worker's temp server into the shared Settings instance
                // before handing it to the handler.
                appSettings._Configurations.TempServiceURL =  _worker.TempServer;

                csAbortJob.SetSettings(appSettings);
                csAbortJob.eventAbortCSJobComplete  +=  this.AbortComplete;
                csAbortJob.eventAbortCSJobError     +=  this.AbortError;

                Interlocked.Increment(ref this._pendingAborts);
                csAbortJob.vSendOnlineHandlerRequest(this._worker.GetMachineInfo(), kpair.Key, kpair.Value);
            }

            // If the dictionary is empty, this decrement takes the count from 1 to 0 and closes
            // the dialog straight away.
            if (Interlocked.Decrement(ref this._pendingAborts) == 0)
            {
                this.CloseDialog();
            }
        }

        private void StartMarquee()
        {
            // initialize transition engine
            Transition transition   = new Transition(new TransitionType_Linear(2000));

            // start out of view window
            pnlMarqee.Left          = pnlMarqeeContainer.Left - pnlMarqee.Width;
            pnlMarqee.Visible       = true;

            // add property to transition and set end value
            transition.add(this.pnlMarqee, "Left", this.pnlMarqeeContainer.Width);

            // When the animation ends, MarqueeComplete hides the bar and calls StartMarquee again,
            // so the marquee loops until the form closes.
            transition.TransitionCompletedEvent += this.MarqueeComplete;

            // animate
            transition.run();
        }

        private void MarqueeComplete(object sender, EventArgs e)
        {
            this.pnlMarqee.Visible  = false;
            this.StartMarquee();
        }

        private delegate void CloseDelegate();

        private void CloseDialog()
        {
            // Events can still arrive after the form has closed, so a disposed form is left alone.
            if (this.IsDisposed)
            {
                return;
            }

            // Callbacks and the abort thread are not on the UI thread, so Close is marshalled
            // there first.
            if (this.InvokeRequired)
            {
                this.Invoke(new AbortCSJob.CloseDelegate(this.CloseDialog));
                return;
            }

            this.Close();
        }

        private void AbortComplete(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogToFile("Abort CS Job completed with error: " + code.ToString());
            if (Interlocked.Decrement(ref this._pendingAborts) == 0)
            {
                this.CloseDialog();
            }
        }

        private void AbortError(DalvoniaErrorCodes code)
        {
            CoreStaticMembers.ologger.LogError("Abort CS Job completed with error: " + code.ToString());

            // Up to five retries are allowed. Each one takes back one count and runs AbortJob
            // again on a new thread, which sends a request for every job in the dictionary again.
            // After the fifth, the dialog closes.
            if (this._abortRetries < 5)
            {
                this._abortRetries++;

                CoreStaticMembers.ologger.LogToFile(string.Format("Retrying abort, retry count: {0}", this._abortRetries));
                Interlocked.Decrement(ref this._pendingAborts);
                Thread t = new Thread(new ThreadStart(AbortJob));
                t.Start();
            }
            else
            {
                this.CloseDialog();
            }
        }

        private void AbortCSJob_Load(object sender, EventArgs e)
        {
            this.Visible    = !this.IsHidden;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblInfo                = new Label();
            this.pnlMarqeeContainer     = new Panel();
            this.pnlMarqee              = new Panel();
            this.pnlMarqeeContainer.SuspendLayout();
            this.SuspendLayout();
            //
            // lblInfo
            //
            this.lblInfo.AutoSize       = true;
            this.lblInfo.Font           = new Font("Arial", 10F);
            this.lblInfo.Location       = new Point(32, 24);
            this.lblInfo.Name           = "lblInfo";
            this.lblInfo.Size           = new Size(209, 16);
            this.lblInfo.TabIndex       = 0;
            this.lblInfo.Text           = "Aborting Restore. Please Wait...";
            //
            // pnlMarqeeContainer
            //
            this.pnlMarqeeContainer.BorderStyle = BorderStyle.FixedSingle;
            this.pnlMarqeeContainer.Controls.Add(this.pnlMarqee);
            this.pnlMarqeeContainer.Location    = new Point(32, 56);
            this.pnlMarqeeContainer.Name        = "pnlMarqeeContainer";
            this.pnlMarqeeContainer.Size        = new Size(432, 23);
            this.pnlMarqeeContainer.TabIndex    = 1;
            //
            // pnlMarqee
            //
            this.pnlMarqee.BackColor    = Color.SteelBlue;
            this.pnlMarqee.Location     = new Point(0, 0);
            this.pnlMarqee.Name         = "pnlMarqee";
            this.pnlMarqee.Size         = new Size(100, 24);
            this.pnlMarqee.TabIndex     = 0;
            //
            // AbortCSJob
            //
            this.AutoScaleDimensions    = new SizeF(96F, 96F);
            this.AutoScaleMode          = AutoScaleMode.Dpi;
            this.BackColor              = Color.White;
            this.ClientSize             = new Size(484, 112);
            this.Controls.Add(this.pnlMarqeeContainer);
            this.Controls.Add(this.lblInfo);
            this.DoubleBuffered         = true;
            this.FormBorderStyle        = FormBorderStyle.FixedDialog;
            this.MaximizeBox            = false;
            this.MinimizeBox            = false;
            this.Name                   = "AbortCSJob";
            this.ShowInTaskbar          = false;
            this.Text                   = "AbortCSJob";
            this.Load                   += new EventHandler(this.AbortCSJob_Load);
            this.Shown                  += new EventHandler(this.AbortCSJob_Shown);
            this.pnlMarqeeContainer.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
