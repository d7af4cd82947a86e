/*
 * Lists the restore items whose pre-restore check reported an error and lets the user skip
 * selected ones, skip all of them, or verify them again. The caller's items are copied into
 * _itemsList, and PopulateView renders that list into the grid, storing each item's ID in its
 * row's Tag. Skip and retry run on background threads that change _itemsList, _SkippeditemsList
 * and _VerifieditemsList, then return to the UI thread through PopulateView, SetWorkingState and
 * SetIdleState. When the form closes, the user is asked to confirm while bShowSkipAllPrompt is
 * true, and every ID still in _itemsList is then moved into the skipped list. The caller reads the
 * outcome through GetVerifiedFiles, GetSkippedFiles and GetFinishedWorker.
 */
#region Namespaces and Class Definitions
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

using Dalvonia;
using MsgBox = GMessageBox.MsgBox;
#endregion

namespace QuavaNix
{
    /// <summary>
    /// Form whose result is split between two collections: IDs the user gave up on, and IDs that
    /// passed a retried verification.
    /// </summary>
    public class NonRestorableItemsDialog : Form
    {
        /// <summary>
        /// Supplies item lookup, verification and restore-list updates for RetryVerification; if it
        /// is null, the Shown handler closes the dialog at once.
        /// </summary>
        private Dalvonia.RestoreWorkers _workers;
        /// <summary>
        /// Marshalling delegates are created on the first cross-thread call and reused after that.
        /// </summary>
        private WorkingDelegate _workDel;
        private IdleDelegate _idleDel;
        private PopulateViewDelegate _delPopView;
        /// <summary>
        /// Set once a close has been accepted; after that the UI-thread helpers return immediately
        /// instead of touching controls.
        /// </summary>
        private bool _bFormClosing = false;
        /// <summary>
        /// At most one skip thread and one retry thread run at a time; the click handlers check
        /// IsAlive before starting another.
        /// </summary>
        private Thread _skipFilesThread, _retryThread;

        #region Designer Members

        private IContainer components;
        private Panel pnlMain;
        private Panel panelGridContainer;
        private DataGridView NonRestorableList;
        private Button btnSkipSelection;
        private Button btnSkipAll;
        private Label lblHeader;
        private Panel panel1;
        private Label lblTitle;
        private Button btnRetry;
        private Panel panel3;
        private Button btnClose;
        private DataGridViewTextBoxColumn FileColumn;
        private DataGridViewTextBoxColumn DescriptionColumn;
        private ToolTip toolTip1;
        private Panel pnlLoader;
        private Panel pnlVerifyInner;
        private PictureBox imgLoader;
        private Label lblVerify;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private DataGridViewTextBoxColumn Error;

        #endregion

        #region Private Members

        /// <summary>
        /// Also used as the selection colour of the grid's column headers.
        /// </summary>
        private Color _ColorButtonBlue = Color.FromArgb(0, 114, 198);
        private Color _ColorButtonDisabled = Color.FromArgb(166, 166, 166);
        private Color _ColorBlueButtonHover = Color.FromArgb(43, 144, 219);

        /// <summary>
        /// Items still awaiting a decision, keyed by item ID; it only shrinks, as items are skipped
        /// or verified.
        /// </summary>
        private Dictionary<ulong, Dalvonia.RestoreWorkers.NonRestorableItems> _itemsList =
            new Dictionary<ulong, Dalvonia.RestoreWorkers.NonRestorableItems>();
        /// <summary>
        /// Filled by SkipSelections and, when the form closes, with every ID left in _itemsList.
        /// </summary>
        private List<ulong> _SkippeditemsList = new List<ulong>();
        /// <summary>
        /// Items that passed a retried verification, with the result they returned (NoError or
        /// DestinationAccessWarningOnly).
        /// </summary>
        private Dictionary<ulong, Dalvonia.RestoreWorkers.DownloadVerificationError> _VerifieditemsList =
            new Dictionary<ulong,Dalvonia.RestoreWorkers.DownloadVerificationError>();
        /// <summary>
        /// While true, closing the form asks the user to confirm skipping everything that is left.
        /// </summary>
        private bool bShowSkipAllPrompt = true;
        #endregion

        /// <summary>
        /// The order matters: controls must exist before fonts and texts are set, and InitForm
        /// sizes the window before pnlMain is stretched to the client area.
        /// </summary>
        public NonRestorableItemsDialog(Dictionary<ulong, Dalvonia.RestoreWorkers.NonRestorableItems> items, Dalvonia.RestoreWorkers restoreWorker)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Replaces the designer's fixed Arial fonts with the font name from GHelper.GetFont,
            // keeping each control's point size.
            InitFormFonts();

            // set form values
            InitForm();

            //set panels sizes
            SetPanelSizeAndDefProps(pnlMain, true, true, true);

            // set texts, images and button states
            InitMain();

            // copy items list
            if (items != null)
                _itemsList = new Dictionary<ulong, Dalvonia.RestoreWorkers.NonRestorableItems>(items);
            // store workers instance
            if (restoreWorker != null)
                _workers = restoreWorker;

        }

        #region Init Methods
        /// <summary>
        /// Builds header and row styles in code; the header style wraps text, so header height is
        /// switched to AutoSize below.
        /// </summary>
        private void InitFormFonts()
        {
            string fontName = Dalvonia.GHelper.GetFont();
            this.btnClose.Font = new Font(fontName, 13F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            this.btnRetry.Font = new Font(fontName, 10F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            this.btnSkipSelection.Font = new Font(fontName, 10F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            this.btnSkipAll.Font = new Font(fontName, 10F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            this.lblHeader.Font = new Font(fontName, 10F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Font = new Font(fontName, 16F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            this.lblVerify.Font = new Font(fontName, 10F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));

            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = SystemColors.Control;
            dataGridViewCellStyle1.Font = new Font(fontName, 8F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = Color.Black;
            dataGridViewCellStyle1.SelectionBackColor = _ColorButtonBlue;
            dataGridViewCellStyle1.SelectionForeColor = Color.White;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.True;
            this.NonRestorableList.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;

            // Column 0's header cell points back to this same grid, so this changes the grid's
            // header height mode and overrides the designer's DisableResizing.
            this.NonRestorableList.Columns[0].HeaderCell.DataGridView.
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            cellStyle.Font = new Font(fontName, 10F, FontStyle.Regular,
            GraphicsUnit.Point, ((byte)(0)));
            this.NonRestorableList.RowsDefaultCellStyle = cellStyle;
        }

        /// <summary>
        /// Stretches the panel over the form's whole client area; called after InitForm, so the
        /// panel ends up matching the client size computed there.
        /// </summary>
        private void SetPanelSizeAndDefProps(Panel panel, bool bSetVisibility = true, bool bVisible = true, bool bSetLocation = true)
        {
            if (panel == null)
                return;

            // get client size
            Size panelSize = ClientSize;
            // set panel size
            panel.Size = panelSize;
            // disable autosizing on panel
            panel.AutoSize = false;

            // common set for all panels
            if (bSetLocation)
                panel.Location = this.ClientRectangle.Location;

            // set visibility
            if (bSetVisibility)
                panel.Visible = bVisible;
        }

        /// <summary>
        /// Method to customize the form to have an Icon, title bar text and a size fitting the main panel
        /// </summary>
        private void InitForm()
        {
            // Sizes the window so its client area, not its outer frame, equals pnlMain's designer
            // size of 650x497.
            this.Icon = (Icon)GHelper.GetResourceImage("ICO_RESTORE_MAIN", this);

            this.ShowInTaskbar = true;
            Text = GHelper.GetResourceString("APP_TITLE", true);
            this.Width = pnlMain.Width;
            this.Height = pnlMain.Height;

            // The frame thickness is measured after the first resize and then added back; for
            // example, a 16-pixel frame width makes the window 666 wide and the client area 650.
            int borderHeight = this.Height - this.ClientRectangle.Height;
            int borderWidth = this.Width - this.ClientRectangle.Width;

            this.Width += borderWidth;
            this.Height += borderHeight;
        }

        private void InitMain()
        {
            // Designer texts are placeholders; every visible string is replaced from resources
            // here.
            lblTitle.Text = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true);
            lblHeader.Text = GHelper.GetResourceString("IDS_NON_RESTORABLE_HEADER", true);
            dataGridViewTextBoxColumn1.HeaderText = GHelper.GetResourceString("IDS_FILE_PATH", true);
            Error.HeaderText = GHelper.GetResourceString("DESC", true);
            btnSkipSelection.Text = GHelper.GetResourceString("IDS_SKIP_SELECTION", true);
            btnSkipAll.Text = GHelper.GetResourceString("IDS_SKIP_ALL", true);
            btnRetry.Text = GHelper.GetResourceString("IDS_RETRY", true);
            btnClose.Text = GHelper.GetResourceString("ID_LATER", true);
            btnClose.Image = (Image)GHelper.GetResourceImage("IMG_BACK_SMALL", this);
            imgLoader.Image = (Image)GHelper.GetResourceImage("RESTORE_LOADER", this);
            lblVerify.Text = GHelper.GetResourceString("IDS_VERIFYING_LOADER", true);

            // set button states
            btnSkipSelection.Enabled = false;
            // Skip Selection stays off until SetIdleState finds selected rows.
            btnSkipAll.Enabled = true;
            btnRetry.Enabled = true;

            pnlLoader.Visible = false;
            //set loader controls location
            pnlLoader.Top = NonRestorableList.Top + ((NonRestorableList.Height / 2) - (pnlLoader.Height / 2));
            pnlLoader.Left = NonRestorableList.Left + ((NonRestorableList.Width / 2) - (pnlLoader.Width / 2));

            this.pnlMain.Top = 0;
            this.pnlMain.Left = 0;
        }
        #endregion

        #region Operation Helpers

        /// <summary>
        /// Disables GUI to signify working status hourglass
        /// </summary>
        void SetWorkingState()
        {
            // Every action button is disabled and the loader is shown, so nothing else can be
            // started while work is running.
            if (_bFormClosing)
                return;

            // due to multi-thread usage, redirect the code on GUI-thread
            // if the caller is not the GUI-Thread
            if (this.InvokeRequired)
            {
                if (_workDel == null)
                    _workDel = new WorkingDelegate(SetWorkingState);
                // Invoke blocks the calling worker until the UI thread has run the same method.
                this.Invoke(_workDel);
                return;
            }
            btnClose.Enabled = false;
            btnSkipAll.Enabled = false;
            btnSkipSelection.Enabled = false;
            btnRetry.Enabled = false;
            pnlLoader.Visible = true;
        }

        /// <summary>
        /// Enables GUI after working
        /// </summary>
        void SetIdleState()
        {
            // Reverses SetWorkingState; it is the only place Skip Selection is re-evaluated
            // against the current selection.
            if (_bFormClosing)
                return;

            // due to multi-thread usage, redirect the code on GUI-thread
            // if the caller is not the GUI-Thread
            if (this.InvokeRequired)
            {
                if (_idleDel == null)
                    _idleDel = new IdleDelegate(SetIdleState);
                this.Invoke(_idleDel);
                return;
            }

            btnClose.Enabled = true;
            btnSkipAll.Enabled = true;
            btnRetry.Enabled = true;

            // set selection dependents on selections
            btnSkipSelection.Enabled = (NonRestorableList.SelectedRows.Count > 0);

            pnlLoader.Visible = false;
        }

        /// <summary>
        /// Form shown event handler
        /// </summary>
        private void NonRestorableItemsDialog_Shown(object sender, EventArgs e)
        {
            // With nothing to show or no worker, the dialog closes before it is used, and the
            // prompt is turned off so closing does not ask for confirmation.
            if (_itemsList.Count <= 0 || _workers == null)
            {
                bShowSkipAllPrompt = false;
                this.Close();                
                return;
            }
            PopulateView();
            SetIdleState();
        }

        /// <summary>
        /// A worker method to refresh the view if an update should occur
        /// </summary>
        void PopulateView()
        {
            // Rebuilds the grid from _itemsList and can be called from either thread; the UI
            // thread does the real work.
            if (_bFormClosing)
                return;

            // due to multi-thread usage, redirect the code on GUI-thread
            // if the caller is not the GUI-Thread
            if (this.InvokeRequired)
            {
                if (_delPopView == null)
                    _delPopView = new PopulateViewDelegate(PopulateView);

                this.Invoke(_delPopView);
                return;
            }

            SetWorkingState();

            // Once every item has been skipped or verified, the dialog closes by itself without
            // the skip-all prompt.
            if (_itemsList.Count <= 0)
            {
                lock ((object)bShowSkipAllPrompt)
                {
                    bShowSkipAllPrompt = false;
                }
                this.Close();
                return;
            }

            // The grid is rebuilt from scratch so rows and their Tag IDs always match the current
            // contents of _itemsList.
            NonRestorableList.Rows.Clear();
            foreach (KeyValuePair<ulong, Dalvonia.RestoreWorkers.NonRestorableItems> kvp in _itemsList)
            {
                //do not continue if this file had no restore location or file path specified
                if (string.IsNullOrEmpty(kvp.Value.Item.RestoreLocation) && string.IsNullOrEmpty(kvp.Value.Item.FilePath))
                    continue;

                // do not add item to list if it has no error, or if its error is only a
                // restore destination access warning, since such items can still be restored

                if (kvp.Value.PreRestoreErr == Dalvonia.RestoreWorkers.DownloadVerificationError.NoError ||
                    kvp.Value.PreRestoreErr == Dalvonia.RestoreWorkers.DownloadVerificationError.DestinationAccessWarningOnly)
                    continue;

                // Entries hidden by the two checks above stay in _itemsList, so closing still
                // moves them into the skipped list.
                object[] valuesToAdd = new object[] 
                {
                    // if restore location is not specified, then show the file path in the list
                    // else show the destination path in the list
                    (string.IsNullOrEmpty(kvp.Value.Item.RestoreLocation))? kvp.Value.Item.FilePath : kvp.Value.Item.RestoreLocation,
                    GetErrorDescription(kvp.Value.PreRestoreErr)
                };

                // The row's Tag keeps the item ID; SkipSelections and RetryVerification cast it
                // back to ulong, so every row must be added here.
                int addedRow = NonRestorableList.Rows.Add(valuesToAdd);
                NonRestorableList.Rows[addedRow].Tag = kvp.Key;
            }

            SetIdleState();
        }

        /// <summary>
        /// Gets the error description based upon enum values
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        string GetErrorDescription(Dalvonia.RestoreWorkers.DownloadVerificationError err)
        {
            // Only two errors have their own text; Unknown and any other value share the generic
            // message.
            switch (err)
            {
                case Dalvonia.RestoreWorkers.DownloadVerificationError.DestinationAccessFailure:
                    // IDS_ERR_RESTORE_DEST_ACCS
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_DEST_ACCS", true);

                case Dalvonia.RestoreWorkers.DownloadVerificationError.FileHashMismatch:
                    // IDS_ERR_RESTORE_FILE_CORRUPTED
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_FILE_CORRUPTED", true);

                case Dalvonia.RestoreWorkers.DownloadVerificationError.Unknown:
                default:
                    // IDS_ERR_RESTORE_UNKNOWN
                    return GHelper.GetResourceString("IDS_ERR_RESTORE_UNKNOWN", true);
            }
        }

        /// <summary>
        /// Closing is refused while a worker thread runs or the user declines the confirmation, but
        /// only if the prompt is enabled.
        /// </summary>
        private void NonRestorableItemsDialog_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            lock ((object)bShowSkipAllPrompt)
            {
                if (bShowSkipAllPrompt && ((_retryThread != null && _retryThread.IsAlive) ||
                    (_skipFilesThread != null && _skipFilesThread.IsAlive)))
                {
                    e.Cancel = true;
                    return;
                }
                if (bShowSkipAllPrompt && !IsSkipAllFiles())
                {
                    e.Cancel = true;
                    return;
                }
            }

            _bFormClosing = true;
            // Everything not verified or skipped counts as skipped; for example, with 5 items, 2
            // verified and 1 skipped, the last 2 are added here, giving 3 skipped IDs.
            _SkippeditemsList.AddRange(_itemsList.Keys);
        }

        #endregion

        #region Public Getter

        /// <summary>
        /// Get the verified files dictionary containing verified files references and their download verification error (valid for restore), if any
        /// </summary>
        /// <returns></returns>
        public Dictionary<ulong, Dalvonia.RestoreWorkers.DownloadVerificationError> GetVerifiedFiles()
        {
            // Returns the live dictionary rather than a copy.
            return _VerifieditemsList;
        }        


        /// <summary>
        /// Get the Skipped Files IDs
        /// </summary>
        /// <returns></returns>
        public List<ulong> GetSkippedFiles()
        {
            // Returns the live list rather than a copy.
            return _SkippeditemsList;
        }

        #endregion

        #region Button EventHanlder       

        /// <summary>
        /// Once the user has confirmed, the prompt is turned off so FormClosing does not ask a
        /// second time; the remaining IDs are then moved to skipped by FormClosing.
        /// </summary>
        private void btnSkipAll_Click(object sender, EventArgs e)
        {
            if (!IsSkipAllFiles())
                return;

            lock ((object)bShowSkipAllPrompt)
            {
                bShowSkipAllPrompt = false;
            }

            // close the dialog
            this.Close();
        }
        /// <summary>
        /// Returns false only when the message box returns No; any other result counts as
        /// agreement. Button2 is passed as the default button.
        /// </summary>
        private bool IsSkipAllFiles()
        {
            if (MsgBox.Show(GHelper.GetResourceString("IDS_WAR_RESTORE_SKIP_ALL", true),
                GHelper.GetResourceString("IDS_RESTORE_APP_TITLE", true), MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.No)
            
                return false;

            return true;
        }
        /// <summary>
        /// Nothing happens without a selection or while an earlier skip thread is still alive.
        /// </summary>
        private void btnSkipSelection_Click(object sender, EventArgs e)
        {
            if (NonRestorableList.SelectedRows.Count <= 0) 
                return;
                
            // if a thread is running, exit
            if (_skipFilesThread != null && _skipFilesThread.IsAlive)
                return;

            _skipFilesThread = new Thread(() => SkipSelections(NonRestorableList.SelectedRows));
            _skipFilesThread.Start();
        }
        /// <summary>
        /// Moves each selected row's ID from _itemsList to _SkippeditemsList, then rebuilds the
        /// grid, which closes the dialog if nothing is left.
        /// </summary>
        private void SkipSelections(DataGridViewSelectedRowCollection selectedRows)
        {
            // CultureInfo with an empty name is the invariant culture; this worker thread uses it.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            SetWorkingState();
            for (int iii = 0; iii < selectedRows.Count; iii++)
            {                
                _SkippeditemsList.Add((ulong)selectedRows[iii].Tag);
                _itemsList.Remove((ulong)selectedRows[iii].Tag);
            }            
            PopulateView();
            SetIdleState();
            
        }

        /// <summary>
        /// Retries every row in the grid, not just selected ones; only one retry thread may run at
        /// a time.
        /// </summary>
        private void btnRetry_Click(object sender, EventArgs e)
        {
            // if a thread is running, exit
            if (_retryThread != null && _retryThread.IsAlive)
                return;

            _retryThread = new Thread(() => RetryVerification(NonRestorableList.Rows));
            _retryThread.Start();
        }
        /// <summary>
        /// Each item is verified again, and its updated info is written back to the worker's
        /// restore list before the result is used.
        /// </summary>
        private void RetryVerification(DataGridViewRowCollection viewRows)
        {
            // first set the culture to system thread culture
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            SetWorkingState();
            for (int iii = 0; iii < viewRows.Count; iii++)
            {
                // check if this item exists in our list
                Dalvonia.RestoreWorkers.NonRestorableItems item = null;
                // Only rows shown in the grid are retried, so items hidden by PopulateView are
                // never verified again here.
                ulong itemId = (ulong)viewRows[iii].Tag;
                // check if this item is in our non restorable items list
                if (_itemsList.TryGetValue(itemId, out item) && item != null)
                {
                    // get item info
                    Dalvonia.RestoreFileInfoItem restoreItem = _workers.GetItemInRestoreListByID(itemId);
                    // retry verification
                    Dalvonia.RestoreWorkers.DownloadVerificationError verificationError =
                        _workers.VerifyFileDownload(ref restoreItem, true);
                    // update restore item info
                    _workers.AddOrUpdateItemInRestoreList(itemId, restoreItem, true);
                    // check verification result
                    switch (verificationError)
                    {
                        // verification succeeded
                        case Dalvonia.RestoreWorkers.DownloadVerificationError.NoError:
                        // add the restore location to succeeded list
                        case Dalvonia.RestoreWorkers.DownloadVerificationError.DestinationAccessWarningOnly:
                            // add to verification succeeded list
                            _VerifieditemsList.Add(itemId, verificationError);

                            // remove item from list
                            _itemsList.Remove(itemId);
                            // A verified item leaves _itemsList, so a later retry cannot reach it;
                            // that keeps the Add above from ever seeing the same key twice.
                            break;
                        default:
                            // The new error replaces the stored one, so the rebuilt grid shows the
                            // latest description; the item object is the one the caller passed in,
                            // so the caller sees the change too.
                            item.PreRestoreErr = verificationError;
                            _itemsList[itemId] = item;
                            break;
                    }
                }
            }

            // Rebuilding closes the dialog when every item has been verified or skipped;
            // SetIdleState then returns early because _bFormClosing is set.
            PopulateView();
            SetIdleState();
        }

        /// <summary>
        /// Enables the prompt, so leaving through this button closes only after confirmation, and
        /// all remaining items become skipped.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            lock ((object)bShowSkipAllPrompt)
            {
                bShowSkipAllPrompt = true;
            }

            this.Close();
        }


        /// <summary>
        /// Returns the worker passed to the constructor, whose restore list RetryVerification may
        /// have updated.
        /// </summary>
        public Dalvonia.RestoreWorkers GetFinishedWorker()
        {
            return _workers;
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, which owns toolTip1.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree; pnlMain's 650x497 size drives InitForm's window size, and the
        /// designer ClientSize is replaced there.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NonRestorableItemsDialog));
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            this.pnlMain = new Panel();
            this.panel3 = new Panel();
            this.btnClose = new Button();
            this.btnRetry = new Button();
            this.panelGridContainer = new Panel();
            this.pnlLoader = new Panel();
            this.pnlVerifyInner = new Panel();
            this.imgLoader = new PictureBox();
            this.lblVerify = new Label();
            this.NonRestorableList = new DataGridView();
            this.dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
            this.Error = new DataGridViewTextBoxColumn();
            this.btnSkipSelection = new Button();
            this.btnSkipAll = new Button();
            this.lblHeader = new Label();
            this.panel1 = new Panel();
            this.lblTitle = new Label();
            this.toolTip1 = new ToolTip(this.components);
            this.pnlMain.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panelGridContainer.SuspendLayout();
            this.pnlLoader.SuspendLayout();
            this.pnlVerifyInner.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.NonRestorableList)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = Color.White;
            this.pnlMain.Controls.Add(this.panel3);
            this.pnlMain.Controls.Add(this.btnRetry);
            this.pnlMain.Controls.Add(this.panelGridContainer);
            this.pnlMain.Controls.Add(this.btnSkipSelection);
            this.pnlMain.Controls.Add(this.btnSkipAll);
            this.pnlMain.Controls.Add(this.lblHeader);
            this.pnlMain.Controls.Add(this.panel1);
            this.pnlMain.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            this.pnlMain.ForeColor = Color.FromArgb(51, 51, 51);
            this.pnlMain.Location = new Point(21, 15);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new Size(650, 497);
            this.pnlMain.TabIndex = 6;
            // 
            // panel3
            // 
            this.panel3.BackColor = Color.FromArgb(38, 38, 38);
            this.panel3.Controls.Add(this.btnClose);
            this.panel3.Dock = DockStyle.Bottom;
            this.panel3.Location = new Point(0, 457);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(650, 40);
            this.panel3.TabIndex = 45;
            // 
            // btnClose
            // 
            this.btnClose.BackColor = Color.Transparent;
            this.btnClose.BackgroundImageLayout = ImageLayout.Center;
            this.btnClose.Cursor = Cursors.Hand;
            this.btnClose.Dock = DockStyle.Right;
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatAppearance.MouseDownBackColor = Color.Transparent;
            this.btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 56, 56);
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new Font("Arial", 13F);
            this.btnClose.ForeColor = Color.White;
            this.btnClose.Image = ((Image)(resources.GetObject("btnClose.Image")));
            this.btnClose.ImageAlign = ContentAlignment.MiddleRight;
            this.btnClose.Location = new Point(538, 0);
            this.btnClose.Name = "btnClose";
            this.btnClose.Padding = new Padding(10, 0, 0, 0);
            this.btnClose.Size = new Size(112, 40);
            this.btnClose.TabIndex = 82;
            this.btnClose.Text = "Close";
            this.btnClose.TextAlign = ContentAlignment.MiddleRight;
            this.btnClose.TextImageRelation = TextImageRelation.TextBeforeImage;
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // btnRetry
            // 
            this.btnRetry.BackColor = Color.FromArgb(0, 114, 198);
            this.btnRetry.Cursor = Cursors.Hand;
            this.btnRetry.FlatAppearance.BorderSize = 0;
            this.btnRetry.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 114, 198);
            this.btnRetry.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 144, 219);
            this.btnRetry.FlatStyle = FlatStyle.Flat;
            this.btnRetry.Font = new Font("Arial", 10F);
            this.btnRetry.ForeColor = Color.White;
            this.btnRetry.Location = new Point(495, 223);
            this.btnRetry.Name = "btnRetry";
            this.btnRetry.Size = new Size(130, 40);
            this.btnRetry.TabIndex = 44;
            this.btnRetry.Text = "Retry";
            this.btnRetry.UseVisualStyleBackColor = false;
            this.btnRetry.Click += new EventHandler(this.btnRetry_Click);
            // 
            // panelGridContainer
            // 
            this.panelGridContainer.BackColor = Color.Gray;
            this.panelGridContainer.Controls.Add(this.pnlLoader);
            this.panelGridContainer.Controls.Add(this.NonRestorableList);
            this.panelGridContainer.Location = new Point(24, 127);
            this.panelGridContainer.Name = "panelGridContainer";
            this.panelGridContainer.Size = new Size(450, 300);
            this.panelGridContainer.TabIndex = 43;
            // 
            // pnlLoader
            // 
            this.pnlLoader.BackColor = Color.FromArgb(0, 114, 198);
            this.pnlLoader.Controls.Add(this.pnlVerifyInner);
            this.pnlLoader.Location = new Point(125, 85);
            this.pnlLoader.Name = "pnlLoader";
            this.pnlLoader.Size = new Size(200, 150);
            this.pnlLoader.TabIndex = 42;
            // 
            // pnlVerifyInner
            // 
            this.pnlVerifyInner.BackColor = Color.White;
            this.pnlVerifyInner.Controls.Add(this.imgLoader);
            this.pnlVerifyInner.Controls.Add(this.lblVerify);
            this.pnlVerifyInner.Location = new Point(4, 4);
            this.pnlVerifyInner.Name = "pnlVerifyInner";
            this.pnlVerifyInner.Size = new Size(192, 142);
            this.pnlVerifyInner.TabIndex = 0;
            // 
            // imgLoader
            // 
            this.imgLoader.BackgroundImageLayout = ImageLayout.Center;
            this.imgLoader.Image = ((Image)(resources.GetObject("imgLoader.Image")));
            this.imgLoader.Location = new Point(62, 21);
            this.imgLoader.Name = "imgLoader";
            this.imgLoader.Size = new Size(64, 64);
            this.imgLoader.SizeMode = PictureBoxSizeMode.Zoom;
            this.imgLoader.TabIndex = 1;
            this.imgLoader.TabStop = false;
            // 
            // lblVerify
            // 
            this.lblVerify.BackColor = Color.White;
            this.lblVerify.Font = new Font("Arial", 10F);
            this.lblVerify.ForeColor = Color.FromArgb(51, 51, 51);
            this.lblVerify.Location = new Point(1, 108);
            this.lblVerify.Name = "lblVerify";
            this.lblVerify.Size = new Size(190, 30);
            this.lblVerify.TabIndex = 0;
            this.lblVerify.Text = "Verifying...";
            this.lblVerify.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // NonRestorableList
            // 
            this.NonRestorableList.AllowUserToAddRows = false;
            this.NonRestorableList.AllowUserToDeleteRows = false;
            this.NonRestorableList.AllowUserToResizeRows = false;
            this.NonRestorableList.BackgroundColor = Color.White;
            this.NonRestorableList.BorderStyle = BorderStyle.None;
            this.NonRestorableList.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            this.NonRestorableList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.NonRestorableList.Columns.AddRange(new DataGridViewColumn[] {
            this.dataGridViewTextBoxColumn1,
            this.Error});
            dataGridViewCellStyle1.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = SystemColors.Window;
            dataGridViewCellStyle1.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            dataGridViewCellStyle1.ForeColor = Color.FromArgb(51, 51, 51);
            dataGridViewCellStyle1.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = Color.White;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.False;
            this.NonRestorableList.DefaultCellStyle = dataGridViewCellStyle1;
            this.NonRestorableList.GridColor = Color.White;
            this.NonRestorableList.ImeMode = ImeMode.NoControl;
            this.NonRestorableList.Location = new Point(1, 1);
            this.NonRestorableList.Name = "NonRestorableList";
            this.NonRestorableList.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = Color.White;
            dataGridViewCellStyle2.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            dataGridViewCellStyle2.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.True;
            this.NonRestorableList.RowHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.NonRestorableList.RowHeadersVisible = false;
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.Font = new Font("Arial", 14F, FontStyle.Regular, GraphicsUnit.Pixel);
            dataGridViewCellStyle3.ForeColor = Color.FromArgb(51, 51, 51);
            dataGridViewCellStyle3.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = Color.White;
            this.NonRestorableList.RowsDefaultCellStyle = dataGridViewCellStyle3;
            this.NonRestorableList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.NonRestorableList.ShowCellErrors = false;
            this.NonRestorableList.ShowEditingIcon = false;
            this.NonRestorableList.ShowRowErrors = false;
            this.NonRestorableList.Size = new Size(448, 298);
            this.NonRestorableList.TabIndex = 41;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.dataGridViewTextBoxColumn1.FillWeight = 50F;
            this.dataGridViewTextBoxColumn1.HeaderText = "File";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // Error
            // 
            this.Error.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Error.FillWeight = 50F;
            this.Error.HeaderText = "Description";
            this.Error.Name = "Error";
            // 
            // btnSkipSelection
            // 
            this.btnSkipSelection.BackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipSelection.Cursor = Cursors.Hand;
            this.btnSkipSelection.FlatAppearance.BorderSize = 0;
            this.btnSkipSelection.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipSelection.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 144, 219);
            this.btnSkipSelection.FlatStyle = FlatStyle.Flat;
            this.btnSkipSelection.Font = new Font("Arial", 10F);
            this.btnSkipSelection.ForeColor = Color.White;
            this.btnSkipSelection.Location = new Point(495, 128);
            this.btnSkipSelection.Name = "btnSkipSelection";
            this.btnSkipSelection.Size = new Size(130, 40);
            this.btnSkipSelection.TabIndex = 0;
            this.btnSkipSelection.Text = "Skip Selection";
            this.btnSkipSelection.UseVisualStyleBackColor = false;
            this.btnSkipSelection.Click += new EventHandler(this.btnSkipSelection_Click);
            // 
            // btnSkipAll
            // 
            this.btnSkipAll.BackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipAll.Cursor = Cursors.Hand;
            this.btnSkipAll.FlatAppearance.BorderSize = 0;
            this.btnSkipAll.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 114, 198);
            this.btnSkipAll.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 144, 219);
            this.btnSkipAll.FlatStyle = FlatStyle.Flat;
            this.btnSkipAll.Font = new Font("Arial", 10F);
            this.btnSkipAll.ForeColor = Color.White;
            this.btnSkipAll.Location = new Point(495, 176);
            this.btnSkipAll.Name = "btnSkipAll";
            this.btnSkipAll.Size = new Size(130, 40);
            this.btnSkipAll.TabIndex = 1;
            this.btnSkipAll.Text = "Skip All";
            this.btnSkipAll.UseVisualStyleBackColor = false;
            this.btnSkipAll.Click += new EventHandler(this.btnSkipAll_Click);
            // 
            // lblHeader
            // 
            this.lblHeader.Font = new Font("Arial", 10F);
            this.lblHeader.ForeColor = Color.FromArgb(51, 51, 51);
            this.lblHeader.Location = new Point(25, 65);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new Size(600, 51);
            this.lblHeader.TabIndex = 1;
            this.lblHeader.Text = "The following files cannot be restored:";
            this.lblHeader.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // panel1
            // 
            this.panel1.BackColor = Color.FromArgb(51, 51, 51);
            this.panel1.Controls.Add(this.lblTitle);
            this.panel1.ForeColor = Color.White;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(650, 54);
            this.panel1.TabIndex = 0;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.BackColor = Color.Transparent;
            this.lblTitle.Font = new Font("Arial", 16F);
            this.lblTitle.Location = new Point(25, 16);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(149, 25);
            this.lblTitle.TabIndex = 9;
            this.lblTitle.Text = "QuavaNix";
            // 
            // NonRestorableItemsDialog
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new Size(791, 586);
            this.Controls.Add(this.pnlMain);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "NonRestorableItemsDialog";
            this.Text = "NonRestorableItems";
            this.FormClosing += new FormClosingEventHandler(this.NonRestorableItemsDialog_FormClosing);
            this.Shown += new EventHandler(this.NonRestorableItemsDialog_Shown);
            this.pnlMain.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.panelGridContainer.ResumeLayout(false);
            this.pnlLoader.ResumeLayout(false);
            this.pnlVerifyInner.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.NonRestorableList)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        #region ViewItem Struct Definition

        /// <summary>
        /// A container for an item entry for the Data View
        /// </summary>
        private struct ViewItem
        {
            public string FilePath;
            public string Description;
        }

        #endregion

        #region Threading Delegate Definitions

        /// <summary>
        /// Threading method definition prototype for switching to working state
        /// </summary>
        private delegate void WorkingDelegate();

        /// <summary>
        /// Threading method definition prototype for switching to idle state
        /// </summary>
        private delegate void IdleDelegate();

        /// <summary>
        /// Delegate to populate the non restorable items view
        /// </summary>
        private delegate void PopulateViewDelegate();

        #endregion

    }
}
