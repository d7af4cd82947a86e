/*
 * RestoreForm is a WinForms window that lists backed-up machines, files and databases through a
 * BrowserManage and a SQLBrowserManager, and declares events for restore start, completion, abort
 * and resume. The constructor picks the account credentials, subscribes to the managers' result
 * and error events, builds the UI and starts a two-second timer that keeps checking the screen
 * working area. The navigation code turns the current path into clickable breadcrumb links; each
 * link maps to a path in _navDic and leads back to FetchViewFiles. The working-area code shares
 * the _FormHeightAdjusted, _FormWidthAdjusted and _bIsNetBookMode flags: SizeFormToWorkingArea
 * sets them, ShowScrollBars reads them to add its own scrollbars, and vsb_ValueChanged moves the
 * current page panel as those bars scroll.
 */
namespace Dalvonia
{
    #region Using directives
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using Dalvonia.CommonTypes;
    using QuavaNix;
    using Dalvonia.SQLBackupManager;
    using Dalvonia.Theme;
    using DalvoniaListViewLib;
    #endregion

    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Win32 paint message id; ForcePaint sends it straight to the form's window handle.
        /// </summary>
        private const uint WM_PAINT = 0x000F;

        #region Variables
        private bool AuthIdle = true;
        private Dictionary<ulong, CacheItems> _BrowserCache = new Dictionary<ulong, CacheItems>();
        private Dictionary<string, BrowserManage.MachineItem> _machinesList = new Dictionary<string, BrowserManage.MachineItem>();
        /// <summary>
        /// Slash-separated path that makeNavButtons splits into breadcrumb links. lnklbl_Click sets
        /// it to the clicked link's path, and makeNavButtons clears it once it has read the parts.
        /// </summary>
        private string txtPath = string.Empty;
        private string NextMarker = "";
        private ArrayList _FilesInfo = new ArrayList();
        private ArrayList VisitedDirs = new ArrayList();
        private int CurrentIndex = -1;
        private int sortColumn = -1;
        /// <summary>
        /// Path of the folder now listed. Refresh reloads it, and lnklbl_Click compares a clicked
        /// path against it without regard to case.
        /// </summary>
        private string _sCurrentParentPath = string.Empty;
        /// <summary>
        /// Maps each breadcrumb LinkLabel, separators included, to the cumulative path it leads to.
        /// makeNavButtons also sums the widths of the labels already in it to place the next label.
        /// </summary>
        private Dictionary<LinkLabel, string> _navDic = new Dictionary<LinkLabel, string>();
        private Dictionary<long, BrowserManage.MachineItem> UserMachines = new Dictionary<long, BrowserManage.MachineItem>();
        private Color _ColorButtonBlack = Color.FromArgb(38, 38, 38);
        private BrowserManage browserManager = new BrowserManage();
        public SQLBrowserManager sqlbrowserManager = new SQLBrowserManager();
        private int _FormWidth = 855;
        private int _FormHeight = 675;
        private Size _FormSize = new Size(0, 0);
        private Point _FormLocation = new Point(0, 0);
        private List<List<string>> _coupledExtensions = new List<List<string>>();
        private string sRestoreHybridCredentialsUsername = string.Empty;
        private string sRestoreHybridCredentialsPassword = string.Empty;
        /// <summary>
        /// Working-area size that the form was last laid out for. It starts at 0x0, so the first
        /// timer tick that finds the form visible always runs a full layout.
        /// </summary>
        private Size _savedWorkingArea = new Size(0, 0);
        /// <summary>
        /// Set only when StartAreaCheckTimer is called with force set to true.
        /// </summary>
        private DateTime _timerStarted = DateTime.MinValue;
        private int z = 1;
        /// <summary>
        /// Credentials as first loaded, either from the RestorePreset or from the machine info on
        /// disk; _UserInfo is a separate instance built from it.
        /// </summary>
        private GetFilesAndFolders.UserInfo _OriginalUserInfo = new GetFilesAndFolders.UserInfo();
        /// <summary>
        /// Primary-screen working area taken at the end of the constructor; SizeFormToWorkingArea
        /// copies it into newArea, which formOrganizer compares against.
        /// </summary>
        private Size _currentWorkingArea = new Size(0, 0);
        private GetFilesAndFolders _GetFilesAndFolders = new GetFilesAndFolders();
        private object YLock = new object();
        private readonly ManualResetEvent _retryEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent _abortEvent = new ManualResetEvent(false);
        public bool ContinueOldCSRestore = true;
        private DateTime _lastProgress = DateTime.Now;
        private readonly List<string> _restoreNames = new List<string>();
        private readonly Dictionary<ulong, int> _restoreStatusCount = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, ProgressBytes> _currentFilesProgress = new Dictionary<ulong, ProgressBytes>();
        private readonly List<ulong> _currentDownloadBatchFinishedIDs = new List<ulong>();
        private readonly ManualResetEvent _eventProcessingOnlineError = new ManualResetEvent(false);
        private readonly object _feederLock = new object();
        private readonly object _abortFileLock = new object();
        private List<ulong> _abortList = new List<ulong>();
        private object _lockVerify = new object();
        private object _globalDownloadEventsLock = new object();
        private Dictionary<string, List<int>> _lastNonConfirmedIDs = new Dictionary<string, List<int>>();
        private readonly object _ndownloadcountlock = new object();
        private System.Timers.Timer aTimer = new System.Timers.Timer();
        private SQLEnumerate objServer = new SQLEnumerate();
        private ServerAuth AuthObj = new ServerAuth();
        private string ServerName = "";
        public Dictionary<string, ServerAuth> serversAuthDic = new Dictionary<string, ServerAuth>();
        private Dictionary<string, SQLBrowserManager.MachineItem> _SQLmachinesList = new Dictionary<string, SQLBrowserManager.MachineItem>();
        public ArrayList Databases = new ArrayList();
        #endregion

        #region Events
        public event RestoreCompletedDelegate RestoreCompletedEvent;
        public event RestoreStartedDelegate RestoreStartedEvent;
        public event AbortBackupDelegate eventAbortBackup;
        public event ResumeBackupDelegate eventResumeBackup;
        #endregion

        public bool IsRemoteRestoreInit { get; set; }

        /// <summary>
        /// Credentials come from the preset when it has both an email and a password, otherwise
        /// from machine info on disk, which also supplies the GUID. If neither applies, the default
        /// UserInfo is kept. Any exception in this block is only logged, when a logger exists, and
        /// construction goes on to InitializeComponent, so a failure here can leave some manager
        /// events unsubscribed.
        /// </summary>
        public RestoreForm(bool bContinueCSJob = false, RestorePreset Opts = null, bool startHidden = false)
        {
            try
            {
                _settingsObj = Settings.GetInstance();
                IsRemoteRestoreInit = false;
                MachineInfo machineInfo = new MachineInfo();
                if (Opts != null && !string.IsNullOrEmpty(Opts.Email) && !string.IsNullOrEmpty(Opts.Password))
                {
                    if (_OriginalUserInfo == null)
                    {
                        _OriginalUserInfo = new GetFilesAndFolders.UserInfo();
                    }
                    _OriginalUserInfo.UserName = Opts.Email;
                    _OriginalUserInfo.Password = Opts.Password;
                }
                else if (machineInfo.bloadMachineInfoFromDisk())
                {
                    if (_OriginalUserInfo == null)
                    {
                        _OriginalUserInfo = new GetFilesAndFolders.UserInfo();
                    }
                    _OriginalUserInfo.UserName = machineInfo.AccountEmail;
                    _OriginalUserInfo.Password = machineInfo.AccountPassWord;
                    _OriginalUserInfo.GUID = machineInfo.MachineGUID;
                }
                _UserInfo = new GetFilesAndFolders.UserInfo(_OriginalUserInfo);
                _backupContinueOpts = Opts;
                ContinueOldCSRestore = bContinueCSJob;
                // Results from the two managers reach this form only through these subscriptions:
                // machine lists, file lists, database lists, server URLs and their errors each go
                // to a handler.
                browserManager.eventListMachineComplete += new BrowserManage.MachinesListCompleteDelegate(PopulateMachineListView);
                sqlbrowserManager.eventListSQLMachineComplete += new SQLBrowserManager.SQLMachinesListCompleteDelegate(SQLPopulateMachineListView);
                browserManager.eventMachinesListError += new BrowserManage.MachinesListErrorDelegate(PopulateMachinesError);
                sqlbrowserManager.eventSQLMachinesListError += new SQLBrowserManager.SQLMachinesListErrorDelegate(SQLPopulateMachinesError);
                browserManager.eventListFilesComplete += new BrowserManage.FilesListCompleteDelegate(PopulateFilesListView);
                sqlbrowserManager.eventListDatabasesComplete += new SQLBrowserManager.DatabaseListCompleteDelegate(PopulateDatabasesListView);
                browserManager.eventListFilesError += new BrowserManage.FilesListErrorDelegate(ListFilesError);
                sqlbrowserManager.eventListDatabasesError += new SQLBrowserManager.DatabasesListErrorDelegeate(ListDatabasesError);
                browserManager.eventServerURLComplete += new BrowserManage.ServerURLCompleteDelegate(browserManager_eventServerURLComplete);
                sqlbrowserManager.eventSQLServerURLComplete += new SQLBrowserManager.SQLServerURLCompleteDelegate(sqlbrowserManager_eventSQLServerURLComplete);
                browserManager.eventServerURLError += new BrowserManage.ServerURLErrorDelegate(browserManager_eventServerURLError);
                sqlbrowserManager.eventSQLServerURLError += new SQLBrowserManager.SQLServerURLErrorDelegate(sqlbrowserManager_eventSQLServerURLError);
            }
            catch (Exception ex)
            {
                if (CoreStaticMembers.ologger != null)
                {
                    CoreStaticMembers.ologger.LogToFile("Form Init failed:" + ex.Message, JalteTra.LogActionStatus.Failure, JalteTra.LogActionType.LoadingData);
                }
            }

            InitializeComponent();

            // A first screen 600 px high or less turns on netbook mode, in which the form relies
            // on its own scrollbars because the pages may not fit.
            if (Screen.AllScreens[0].Bounds.Height <= 600)
            {
                _bIsNetBookMode = true;
                ShowScrollBars();
            }
            if (_bIsNetBookMode)
            {
                ShowScrollBars();
            }

            InitializeForm();
            InitFormFonts();
            InitializeViewPanels();

            // Every page panel, with its header and footer, sends mouse-down to one shared
            // handler, so any new page panel needs the same wiring.
            panelBrowse.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelAuth.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelAuthControls.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelOptions.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreOptionsLocation.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelResOptReplaceExpandable.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreProgress.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel9.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panelRestoreFinished.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            panel14.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlProgressHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlProgressFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlBrowseHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlBrowseFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlOptionsHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlOptionsFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlAuthHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlAuthFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlFinishHeader.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);
            pnlFinishFooter.MouseDown += new MouseEventHandler(OnMainPanelMouseDown);

            _ThisForm = this;
            // The form is sized to the primary screen's working area before it can be hidden or
            // before the polling timer starts.
            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);
            LoadCoupledExtesnions();
            FillMobilePaths();

            if (startHidden)
            {
                this.Visible = false;
            }

            _currentWorkingArea = Screen.PrimaryScreen.WorkingArea.Size;
            // Polls every 2000 ms. The Elapsed handler stops the timer on each tick and restarts
            // it when it is done, so ticks never overlap.
            _tWorkingAreaCheck = new System.Timers.Timer(2000d);
            _tWorkingAreaCheck.Elapsed += new System.Timers.ElapsedEventHandler(_tWorkingAreaCheck_Elapsed);
            _tWorkingAreaCheck.Start();
            _progressSet = new QuavaNix.RestoreProgress();
        }

        #region Navigation
        /// <summary>
        /// Reloads the current folder, keeping its cold-storage flag. Any exception is swallowed,
        /// so a failed refresh leaves the old listing in place.
        /// </summary>
        private void btnRefresh_Click_1(object sender, EventArgs e)
        {
            try
            {
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A click on the current folder reloads it with its cold-storage flag. Any other link is
        /// fetched with the flag set to false. Both calls pass true as the last argument, as the
        /// refresh button does.
        /// </summary>
        public void lnklbl_Click(object sender, EventArgs e)
        {
            string path = _navDic[(LinkLabel)sender];
            txtPath = path;
            if (string.Compare(path, _sCurrentParentPath, true) == 0)
            {
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
                return;
            }
            FetchViewFiles(path, false, true);
        }

        private void panelNavServer_Click(object sender, EventArgs e)
        {
        }

        private void panelNavServer_Leave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the breadcrumb from txtPath. Index -1 adds the root link, and empty segments
        /// from leading, doubled or trailing slashes are skipped. Each link stores the cumulative
        /// path up to its segment: for "a/b" the root maps to "", "a" maps to "a/" and "b" maps to
        /// "a/b/". Each link is followed by a "&gt;" separator that navigates to the same path.
        /// </summary>
        public void makeNavButtons()
        {
            panelNavServer.Visible = true;
            panelNavServer.Controls.Clear();
            panelNavServer.Width = 800;
            // Positions the breadcrumb through Invoke, so this method needs a created control
            // handle. The same call is made again after the links are built.
            panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), new object[] { pnlLeft.Right, false });
            _navDic.Clear();

            string[] pathParts = txtPath.Split(new char[] { '/' });
            string fontName = GHelper.GetFont();
            int lastRight = 0;

            for (int i = -1; i < pathParts.Length; i++)
            {
                if (i < 0 || !string.IsNullOrEmpty(pathParts[i]))
                {
                    int left = 0;
                    // Labels are placed left to right by summing the widths of every label already
                    // added, separators included, so each new label starts where the previous
                    // separator ended.
                    foreach (LinkLabel label in _navDic.Keys)
                    {
                        left += label.Width;
                    }

                    string linkPath = "";
                    // Path segments are joined up to and including index i, each followed by "/".
                    // Skipped empty segments still add a "/", so "/a" makes "/a/" for the "a"
                    // link.
                    for (int j = 0; j <= i; j++)
                    {
                        linkPath = linkPath + pathParts[j] + "/";
                    }

                    LinkLabel lnkPart = new LinkLabel();
                    if (i == -1)
                    {
                        lnkPart.Text = GHelper.GetResourceString("BROWSER_BREADCRUMB_ROOT", true);
                    }
                    else
                    {
                        string partText = pathParts[i];
                        // The literal "Cold Storage" segment and, on mobile machines, the numeric
                        // segments "1", "2", "40", "50", "60" and "70" are shown as localized
                        // resource strings. Only the label text changes; the stored linkPath keeps
                        // the raw segment.
                        if (partText.CompareTo("Cold Storage") == 0)
                        {
                            partText = GHelper.GetResourceString("COLD_STORAGE", true);
                        }
                        else if (_CurrentMachine.isMobile())
                        {
                            if (partText.CompareTo("1") == 0)
                            {
                                partText = GHelper.GetResourceString("IDS_INTERNAL_STORAGE", true);
                            }
                            else if (partText.CompareTo("2") == 0)
                            {
                                partText = GHelper.GetResourceString("IDS_EXTERNAL_STORAGE", true);
                            }
                            else if (partText.CompareTo("40") == 0)
                            {
                                partText = GHelper.GetResourceString("DOCUMENTS", true);
                            }
                            else if (partText.CompareTo("60") == 0)
                            {
                                partText = GHelper.GetResourceString("MUSIC", true);
                            }
                            else if (partText.CompareTo("50") == 0)
                            {
                                partText = GHelper.GetResourceString("PHOTOS", true);
                            }
                            else if (partText.CompareTo("70") == 0)
                            {
                                partText = GHelper.GetResourceString("VIDEOS", true);
                            }
                        }
                        lnkPart.Text = partText;
                    }
                    lnkPart.Click += new EventHandler(lnklbl_Click);
                    lnkPart.AutoSize = true;
                    lnkPart.LinkColor = ThemeLoader.GetColor(ColorIds.LinkColor);
                    lnkPart.ActiveLinkColor = ThemeLoader.GetColor(ColorIds.ActiveLinkColor);
                    lnkPart.Location = new Point(left, 0);
                    lnkPart.TabStop = false;
                    lnkPart.LinkBehavior = LinkBehavior.HoverUnderline;
                    _navDic.Add(lnkPart, linkPath);
                    panelNavServer.Controls.Add(lnkPart);
                    lnkPart.BringToFront();
                    // Clearing txtPath inside the loop has no effect on the links, because
                    // pathParts was already split.
                    txtPath = "";

                    LinkLabel lnkSeparator = new LinkLabel();
                    lnkSeparator.Font = new Font(fontName, 10f, FontStyle.Regular, GraphicsUnit.Point);
                    lnkSeparator.Text = ">";
                    lnkSeparator.AutoSize = true;
                    lnkSeparator.Click += new EventHandler(lnklbl_Click);
                    lnkSeparator.Location = new Point(left + lnkPart.Width, 0);
                    lnkSeparator.LinkBehavior = LinkBehavior.NeverUnderline;
                    lnkSeparator.LinkColor = Color.Silver;
                    lnkSeparator.TabStop = false;
                    _navDic.Add(lnkSeparator, linkPath);
                    panelNavServer.Controls.Add(lnkSeparator);
                    lastRight = lnkSeparator.Right;
                }
            }

            panelNavServer.Location = new Point(pnlLeft.Right, panelNavServer.Location.Y);
            pnlLeft.Visible = false;
            // The right panel is shown only when the breadcrumb's last separator reaches or passes
            // its left edge.
            pnlRight.Visible = lastRight >= pnlRight.Left;
            panelNavServer.Invoke(new VoidIntDelegate(SetBreadCrumbLocation), new object[] { pnlLeft.Right, false });
        }
        #endregion

        /// <summary>
        /// The colour is applied to myListView1 whatever control raised the event: white while the
        /// sender is enabled, red otherwise.
        /// </summary>
        private void SetDisabledControlBackColor(object sender, EventArgs e)
        {
            if (((MyListView)sender).Enabled)
            {
                myListView1.BackColor = Color.White;
                return;
            }
            myListView1.BackColor = Color.Red;
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through Invoke with
        /// a cached delegate. On the UI thread it restores a minimized or maximized window, brings
        /// it to the front and asks the OS to make it the foreground window.
        /// </summary>
        public void RefreshState()
        {
            if (this.InvokeRequired)
            {
                if (_delRefresh == null)
                {
                    _delRefresh = new RefreshStateDelegate(RefreshState);
                }
                this.Invoke(_delRefresh, null);
                return;
            }
            WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.Focus();
            SetForegroundWindow(this.Handle);
        }

        #region Working area
        /// <summary>
        /// Both scrollbars use this handler. The current page panel is moved by the negated bar
        /// values, for example a vertical value of 300 gives Top = -300. When the panel's bottom
        /// lines up with the client bottom and a horizontal bar exists, the panel moves up by that
        /// bar's height so the bar does not cover the last rows. The same rule applies horizontally
        /// with the vertical bar's width. Exceptions are swallowed.
        /// </summary>
        private void vsb_ValueChanged(object sender, EventArgs e)
        {
            ScrollBar vScroll = vScrollBarMain;
            ScrollBar hScroll = hScrollBarMain;
            try
            {
                if (vScroll == null && hScroll == null)
                {
                    return;
                }
                Panel currentPanel = GetPanel(_CurrentPage);
                if (vScroll != null)
                {
                    if (vScroll.Value == 0)
                    {
                        currentPanel.Top = 0;
                    }
                    else
                    {
                        currentPanel.Top = 0 - vScroll.Value;
                    }
                    if (currentPanel.Bottom == this.ClientRectangle.Bottom && vScroll.Value != 0 && hScroll != null)
                    {
                        int newTop = currentPanel.Top - hScroll.Height;
                        currentPanel.Top = newTop;
                    }
                }
                if (hScroll != null)
                {
                    if (hScroll.Value == 0)
                    {
                        currentPanel.Left = 0;
                    }
                    else
                    {
                        currentPanel.Left = 0 - hScroll.Value;
                    }
                    if (currentPanel.Right == this.ClientRectangle.Right && hScroll.Value != 0 && vScroll != null)
                    {
                        currentPanel.Left -= vScroll.Width;
                    }
                }
                currentPanel.Refresh();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stop then Start restarts the full 2000 ms interval. Lock statements are reentrant, so
        /// calling this from inside the Elapsed handler's lock on the same timer does not block.
        /// </summary>
        private void StartAreaCheckTimer(bool force = false)
        {
            lock (_tWorkingAreaCheck)
            {
                _tWorkingAreaCheck.Stop();
                _tWorkingAreaCheck.Start();
                if (force)
                {
                    _timerStarted = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// System.Timers raises Elapsed on a worker thread. The timer is stopped first, then the
        /// work is marshalled to the UI thread with a blocking Invoke, which runs this method again
        /// there. While the form is hidden or minimized the tick only reschedules itself. Otherwise
        /// the form is re-laid out when the working area differs from the saved one or
        /// ForceFormAdjustment asks for it. Each path ends by restarting the timer, so polling
        /// continues for the life of the form.
        /// </summary>
        private void _tWorkingAreaCheck_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _tWorkingAreaCheck.Stop();
            if (this.InvokeRequired)
            {
                this.Invoke(new WorkAreaCheckDelegate(_tWorkingAreaCheck_Elapsed), new object[] { sender, e });
                return;
            }
            lock (_tWorkingAreaCheck)
            {
                if (!this.Visible || WindowState == FormWindowState.Minimized)
                {
                    StartAreaCheckTimer(false);
                    return;
                }
                Size workingArea = Screen.PrimaryScreen.WorkingArea.Size;
                if (_savedWorkingArea != workingArea || ForceFormAdjustment(workingArea))
                {
                    InitializeForm();
                    SizeFormToWorkingArea(workingArea);
                    RefreshView();
                    // The working area is saved only after a relayout, so a later tick with the
                    // same area skips layout unless ForceFormAdjustment says the form can grow.
                    _savedWorkingArea.Width = workingArea.Width;
                    _savedWorkingArea.Height = workingArea.Height;
                }
                if (_bIsNetBookMode)
                {
                    if (vScrollBarMain != null)
                    {
                        vScrollBarMain.BringToFront();
                    }
                    if (hScrollBarMain != null)
                    {
                        hScrollBarMain.BringToFront();
                    }
                }
                StartAreaCheckTimer(false);
            }
        }

        /// <summary>
        /// Re-lays out the form only when the working area differs from newArea and both dimensions
        /// were shrunk by SizeFormToWorkingArea; if either dimension fits, it does nothing.
        /// </summary>
        private void formOrganizer()
        {
            Size workingArea = Screen.PrimaryScreen.WorkingArea.Size;
            if (newArea == workingArea)
            {
                return;
            }
            if (!_FormWidthAdjusted || !_FormHeightAdjusted)
            {
                return;
            }
            InitializeForm();
            SizeFormToWorkingArea(workingArea);
            RefreshView();
        }

        /// <summary>
        /// Returns true when the screen has more than 20 px to spare beyond panelAuth in a
        /// dimension while the client area is still smaller than panelAuth there. For example, with
        /// a working width of 1366, a panelAuth width of 855 and a client width of 700, 1346 &gt;
        /// 855 and 700 &lt; 855, so the form can grow back.
        /// </summary>
        private bool ForceFormAdjustment(Size workingArea)
        {
            if (workingArea.Width - 20 > panelAuth.Width)
            {
                if (this.ClientRectangle.Width < panelAuth.Width)
                {
                    return true;
                }
            }
            if (workingArea.Height - 20 > panelAuth.Height)
            {
                if (this.ClientRectangle.Height < panelAuth.Height)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Marshals to the UI thread if needed, then invalidates, paints at once and redraws the
        /// form and its children.
        /// </summary>
        private void RefreshView()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new RefreshViewDelegate(RefreshView));
                return;
            }
            this.Invalidate();
            this.Update();
            this.Refresh();
        }

        /// <summary>
        /// panelAuth's size sets the target for every page. When the working area is smaller in a
        /// dimension, the form becomes the working area minus 20 px, that dimension is marked as
        /// adjusted and netbook mode turns on. Otherwise any custom scrollbar for that dimension is
        /// dropped and the form is set to panelAuth's size plus the window border.
        /// </summary>
        public void SizeFormToWorkingArea(Size workingArea)
        {
            if (workingArea.Height < panelAuth.Height)
            {
                this.Height = workingArea.Height - 20;
                _FormHeightAdjusted = true;
                _bIsNetBookMode = true;
            }
            else
            {
                if (vScrollBarMain != null)
                {
                    vScrollBarMain.Visible = false;
                    vScrollBarMain = null;
                }
                if (this.Height < panelAuth.Height || this.Height > panelAuth.Height)
                {
                    this.Height = panelAuth.Height;
                    // Size minus ClientRectangle is the border and title bar. Adding it back makes
                    // the client area, not the outer window, match panelAuth; for example a height
                    // of 675 with a 645 client grows to 705.
                    int heightDiff = Math.Abs(Size.Height - this.ClientRectangle.Height);
                    if (heightDiff > 0)
                    {
                        this.Height += heightDiff;
                    }
                }
                _FormHeightAdjusted = false;
            }

            if (workingArea.Width < panelAuth.Width)
            {
                this.Width = workingArea.Width - 20;
                _FormWidthAdjusted = true;
                _bIsNetBookMode = true;
            }
            else
            {
                if (hScrollBarMain != null)
                {
                    hScrollBarMain.Visible = false;
                    hScrollBarMain = null;
                }
                if (this.Width < panelAuth.Width || this.Width > panelAuth.Width)
                {
                    this.Width = panelAuth.Width;
                    int widthDiff = Math.Abs(Size.Width - this.ClientRectangle.Width);
                    if (widthDiff > 0)
                    {
                        this.Width += widthDiff;
                    }
                }
                _FormWidthAdjusted = false;
            }

            // When only one dimension was shrunk, that dimension's scrollbar takes room in the
            // other one. The form grows by the scrollbar's thickness, and if that overflows the
            // working area the other dimension is clamped and marked as adjusted too.
            if (_FormWidthAdjusted != _FormHeightAdjusted)
            {
                if (_FormWidthAdjusted)
                {
                    this.Height += SystemInformation.HorizontalScrollBarHeight;
                    if (this.Height > workingArea.Height)
                    {
                        this.Height = workingArea.Height - 20;
                        _FormHeightAdjusted = true;
                        _bIsNetBookMode = true;
                    }
                }
                else if (_FormHeightAdjusted)
                {
                    this.Width += SystemInformation.VerticalScrollBarWidth;
                    if (this.Width > workingArea.Width)
                    {
                        this.Width = workingArea.Width - 20;
                        _FormWidthAdjusted = true;
                        _bIsNetBookMode = true;
                    }
                }
            }

            if (_FormHeightAdjusted || _FormWidthAdjusted)
            {
                ShowScrollBars();
            }

            // Every page panel goes back to the origin, so any scroll offset from vsb_ValueChanged
            // is dropped after a relayout.
            panelBrowse.Top = panelBrowse.Left = 0;
            panelAuth.Top = panelAuth.Left = 0;
            panelOptions.Top = panelOptions.Left = 0;
            panelRestoreProgress.Top = panelRestoreProgress.Left = 0;
            panelRestoreFinished.Top = panelRestoreFinished.Left = 0;

            if (this.Visible)
            {
                this.Invalidate();
                ForcePaint(this);
            }
            newArea = _currentWorkingArea;
        }

        /// <summary>
        /// Does nothing unless SizeFormToWorkingArea marked a dimension as adjusted. For each
        /// adjusted dimension the current bar is removed and a new one is docked and wired to
        /// vsb_ValueChanged. Exceptions are swallowed.
        /// </summary>
        private void ShowScrollBars()
        {
            try
            {
                if (!_FormHeightAdjusted && !_FormWidthAdjusted)
                {
                    return;
                }

                if (_FormHeightAdjusted)
                {
                    if (vScrollBarMain != null)
                    {
                        try
                        {
                            this.Controls.Remove(vScrollBarMain);
                        }
                        catch (Exception)
                        {
                        }
                        vScrollBarMain = null;
                    }
                    if (!_bVScrollBarAdded || vScrollBarMain == null)
                    {
                        // The maximum is the overflow plus LargeChange, so the highest reachable
                        // value, Maximum - LargeChange + 1, about equals the overflow. For
                        // example, a 675 px panel in a 500 px client gives Maximum 475 and a top
                        // value of 176.
                        vScrollBarMain = new VScrollBar()
                        {
                            Dock = DockStyle.Right,
                            Maximum = Math.Abs(panelBrowse.Height - this.ClientRectangle.Height + 300),
                            LargeChange = 300,
                            SmallChange = 300,
                            Value = Math.Abs(panelBrowse.AutoScrollPosition.Y)
                        };
                        vScrollBarMain.ValueChanged += new EventHandler(vsb_ValueChanged);
                        this.Controls.Add(vScrollBarMain);
                        vScrollBarMain.Visible = true;
                        vScrollBarMain.BringToFront();
                        _bVScrollBarAdded = true;
                    }
                    else if (vScrollBarMain != null)
                    {
                        vScrollBarMain.BringToFront();
                        vScrollBarMain.Value = 0;
                    }
                }

                if (_FormWidthAdjusted)
                {
                    if (hScrollBarMain != null)
                    {
                        try
                        {
                            this.Controls.Remove(hScrollBarMain);
                        }
                        catch (Exception)
                        {
                        }
                        hScrollBarMain = null;
                    }
                    if (!_bHScrollBarAdded || hScrollBarMain == null)
                    {
                        hScrollBarMain = new HScrollBar()
                        {
                            Dock = DockStyle.Bottom,
                            Maximum = Math.Abs(panelBrowse.Width - this.ClientRectangle.Width + 550),
                            LargeChange = 550,
                            SmallChange = 550,
                            Value = Math.Abs(panelBrowse.AutoScrollPosition.X)
                        };
                        hScrollBarMain.ValueChanged += new EventHandler(vsb_ValueChanged);
                        this.Controls.Add(hScrollBarMain);
                        hScrollBarMain.Visible = true;
                        hScrollBarMain.BringToFront();
                        _bHScrollBarAdded = true;
                    }
                    else if (hScrollBarMain != null)
                    {
                        hScrollBarMain.BringToFront();
                        hScrollBarMain.Value = 0;
                    }
                }

                // With both bars present, each covers an edge of the content, so each range grows
                // by the other bar's thickness.
                if (vScrollBarMain != null && hScrollBarMain != null)
                {
                    vScrollBarMain.Maximum += hScrollBarMain.Height;
                    hScrollBarMain.Maximum += vScrollBarMain.Width;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends WM_PAINT synchronously to the form's handle instead of waiting for a queued
        /// repaint; the form's handle must already exist.
        /// </summary>
        public static void ForcePaint(Form form)
        {
            SendMessage(form.Handle, WM_PAINT, 0, 0);
        }

        /// <summary>
        /// Re-lays out for the new primary working area. A visible form is repainted several ways
        /// and then pending messages are pumped with DoEvents, which can run other queued handlers
        /// before this one returns.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            SizeFormToWorkingArea(Screen.PrimaryScreen.WorkingArea.Size);
            if (this.Visible)
            {
                this.Invalidate();
                this.Update();
                this.Refresh();
                Rectangle formRect = new Rectangle(0, 0, this.Width, this.Height);
                this.Invalidate(formRect);
                ForcePaint(this);
            }
            Application.DoEvents();
        }
        #endregion
    }
}
