/*
 * Holds the state, the controls and the Win32 imports shared by the restore form's parts. It also
 * applies theme colors to each wizard page and checks the sign-in fields before a login starts.
 * Each Load*Colors method looks up ThemeLoader.GetColor by a ColorIds value and assigns it to that
 * page's header, accent band, content buttons and footer buttons. Pressing Return on the
 * authentication page runs AuthenticateUser. AuthenticateUser checks the user name and the
 * password length, puts the credentials into the reused _UserInfo, switches the page to its
 * working state and then calls GetServerURL. Most fields here are only declared; they are set and
 * read by other members of the partial class.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using JalteTra;
using QuavaNix;
using Dalvonia.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.ServiceProcess;
using System.DirectoryServices;
using Newtonsoft.Json;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace Dalvonia
{
	public partial class RestoreForm : Form
	{
		#region IMPORTS / CHANGE UI
		/// <summary>
		/// Delegate field paired with _delSwichAuthIdle below: one holds the working-state switch
		/// for the authentication page, the other the idle-state switch.
		/// </summary>
		private SwitchToAuthenticationWorkingStateDelegate _delSwichAuthWork;
		/// <summary>
		/// Win32 SetForegroundWindow brings the window with the given handle to the front and gives
		/// it keyboard focus. The bool result reports whether that succeeded.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		private SwitchToAuthenticationIdleStateDelegate _delSwichAuthIdle;

		/// <summary>
		/// The machine currently chosen in the file-restore browser. The SQL restore path keeps its
		/// own separate machine in _SQLCurrentMachine.
		/// </summary>
		private QuavaNix.BrowserManage.MachineItem _CurrentMachine;
		private bool ManualCheck;
		private bool wait;
		private bool AutoCheck;
		private SortOrder sorting;
		private bool _bIsColdStorageCurrentPath;
		private bool _bShowDeleted;
		private Thread _FetchFilesthread;
		private Thread _GetMachinesThread;
		private Thread _ServerURLThread;
		private Thread _tsortThread;
		private SetBrowserWorkingStateDelegate _delSetBrowseWork;
		private SetBrowseIdleStateDelegate _delSetBrowseIdel;
		private JalteTra.Logger _RestoreLogger;
		/// <summary>
		/// Static, so one Settings reference is shared by every RestoreForm instance instead of
		/// belonging to a single form.
		/// </summary>
		private static Settings _settingsObj;
		private bool sRestoreHybridCredentialsEnabled;
		private bool _bIsBackupPausedByRestore;
		private RestoreForm _ThisForm;
		private RefreshStateDelegate _delRefresh;
		private bool _bIsNetBookMode;
		private RestorePreset _backupContinueOpts;
		private int LastValue;
		/// <summary>
		/// Public and static: a single Size shared by all instances, which any code can read or
		/// overwrite.
		/// </summary>
		public static Size newArea;
		private bool _bVScrollBarAdded;
		private bool _bHScrollBarAdded;
		private ScrollBar vScrollBarMain;
		private ScrollBar hScrollBarMain;
		private bool _FormHeightAdjusted;
		private bool _FormWidthAdjusted;
		/// <summary>
		/// Uses System.Timers.Timer, whose Elapsed handler runs on a thread-pool thread, not the UI
		/// thread, so any control access from that handler has to be marshalled back to the form.
		/// </summary>
		private System.Timers.Timer _tWorkingAreaCheck;
		/// <summary>
		/// 15 is the standard Win32 WM_PAINT message number.
		/// </summary>
		private const int WmPaint = 15;
		private GetFilesAndFolders.UserInfo _UserInfo;
		private Pages _CurrentPage;
		private bool bIsRemoteRestore;
		private int _breadCrumbSpeed;

		/// <summary>
		/// Standard Win32 WM_SYSCOMMAND message number.
		/// </summary>
		private const uint WM_SYSCOMMAND = 0x112;
		/// <summary>
		/// System-command value kept next to WM_SYSCOMMAND, to be sent as its wParam.
		/// </summary>
		private const uint MOUSE_MOVE = 0xF012;

		/// <summary>
		/// Standard Win32 WM_NCLBUTTONDOWN (left button pressed in the non-client area). HT_CAPTION
		/// is the hit-test code for the title bar.
		/// </summary>
		private const int WM_NCLBUTTONDOWN = 0xA1;
		public const int HT_CAPTION = 0x2;

		/// <summary>
		/// Vertical mouse-tracking state: a flag plus the first, last and initial mouse Y
		/// positions. All start at false or 0 until set.
		/// </summary>
		private bool _beginTrace;
		private int nLastY;
		private int nFirstY;
		private int nFirstMouseY;
		#endregion

		#region CONTROLS
		/// <summary>
		/// Designer container that owns components needing disposal, such as the ImageList and the
		/// ToolTip.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ColumnHeader _Name;
		private System.Windows.Forms.ColumnHeader Date;
		private System.Windows.Forms.ColumnHeader _Size;
		private System.Windows.Forms.ImageList CheckStates;
		/// <summary>
		/// Custom list view type from DalvoniaListViewLib. The _Name, Date, _Size and _versions
		/// column headers above and below are declared for it.
		/// </summary>
		private DalvoniaListViewLib.MyListView myListView1;
		private System.Windows.Forms.ComboBox MachinesCBox;
		private System.Windows.Forms.Panel panelAuth;
		private System.Windows.Forms.Label lblRestoreTitleAuth;
		private System.Windows.Forms.Panel panelBrowse;
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Panel panelNavServer;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtUserName;
		private System.Windows.Forms.Label lblUserName;
		private System.Windows.Forms.Button btnLogin;
		private System.Windows.Forms.Button btnSignInDiff;
		private System.Windows.Forms.Panel panelOptions;
		private System.Windows.Forms.Panel panelResOptReplaceExpandable;
		private System.Windows.Forms.Label LblRestoreOptions;
		private System.Windows.Forms.Panel panelRestoreOptionsLocation;
		private System.Windows.Forms.Label lblRestoreLocation;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.TextBox txtBoxAlteranteLoc;
		private System.Windows.Forms.RadioButton rbRestoreOriginal;
		private System.Windows.Forms.RadioButton rbRestoreAlternateLocation;
		private System.Windows.Forms.Label lblReplaceOptions;
		private System.Windows.Forms.RadioButton rbAlwaysReplace;
		private System.Windows.Forms.RadioButton rbDontReplace;
		private System.Windows.Forms.RadioButton rbNewOnly;
		private System.Windows.Forms.Label lblReplaceFileInfo;
		private System.Windows.Forms.Button btnRestoreViewNext;
		private System.Windows.Forms.Panel pnlBrowseFooter;
		private System.Windows.Forms.Panel pnlBrowseHeader;
		private System.Windows.Forms.Panel pnlOptionsFooter;
		private System.Windows.Forms.Button btnRestoreOptionsBack;
		private System.Windows.Forms.Button btnRestoreOptionsNext;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.Panel pnlAuthFooter;
		private System.Windows.Forms.Panel pnlAuthHeader;
		private System.Windows.Forms.Panel panelRestoreProgress;
		private System.Windows.Forms.Button btnAbortRestore;
		private System.Windows.Forms.Panel panelProgressContainer;
		private System.Windows.Forms.Panel panelProgressBarInner;
		private System.Windows.Forms.Panel panelProgressBar;
		private System.Windows.Forms.Panel panelAuthControls;
		private System.Windows.Forms.Panel ColorBandAuth;
		private System.Windows.Forms.Button btnAuthBack;
		private System.Windows.Forms.Label lblSignIn;
		private TransparentLabel lblRestoreProgress;
		private System.Windows.Forms.Label lblComputerName;
		private System.Windows.Forms.Panel pnlBrowseAccent;
		private System.Windows.Forms.Label lblRestoreTitleBrowse;
		private System.Windows.Forms.Panel pnlOptionsHeader;
		private System.Windows.Forms.Label lblRestoreOptionsTitle;
		private System.Windows.Forms.Panel pnlOptionsAccent;
		private System.Windows.Forms.Label lblNoItems;
		private System.Windows.Forms.Panel panel9;
		private System.Windows.Forms.Label lblFailedCount;
		private System.Windows.Forms.Label lblFailedCountTitle;
		private System.Windows.Forms.Label lblRestoreSpeed;
		private System.Windows.Forms.Label lblRestoreSpeedTitle;
		private System.Windows.Forms.Label lblRestoreSize;
		private System.Windows.Forms.Label lblRestoreSizeTitle;
		private System.Windows.Forms.Label lblRestoredFilesCount;
		private System.Windows.Forms.Label lblRestoredCountTitle;
		private System.Windows.Forms.Label lblFileNameStatus;
		private System.Windows.Forms.Label lblRestoreStatusTitle;
		private System.Windows.Forms.Panel pnlProgressFooter;
		private System.Windows.Forms.Panel pnlProgressHeader;
		private System.Windows.Forms.Label lblPanelProgressRestoreTitle;
		private System.Windows.Forms.Panel pnlProgressAccent;
		private System.Windows.Forms.Panel panelRestoreFinished;
		private System.Windows.Forms.Panel panel14;
		private System.Windows.Forms.Label lblRestoreFinishedFailed;
		private System.Windows.Forms.Label lblRestoreFinishedFailedTitle;
		private System.Windows.Forms.Label lblRestoreFinishedSpeed;
		private System.Windows.Forms.Label lblRestoreFinishedSpeedTitle;
		private System.Windows.Forms.Label lblRestoreFinishedSize;
		private System.Windows.Forms.Label lblRestoreFinishedSizeTitle;
		private System.Windows.Forms.Label lblRestoreFinishedRestored;
		private System.Windows.Forms.Label lblRestoreFinishedRestoredTitle;
		private System.Windows.Forms.Label lblRestoreFinishedState;
		private System.Windows.Forms.Label lblRestoreFinishedStatusTitle;
		private System.Windows.Forms.Panel pnlFinishFooter;
		private System.Windows.Forms.Panel pnlFinishHeader;
		private System.Windows.Forms.Label lblRestoreFinishedPanelTitle;
		private System.Windows.Forms.Panel pnlFinishAccent;
		private System.Windows.Forms.Panel panel18;
		private System.Windows.Forms.Panel panalFinishProgBarContainer;
		private TransparentLabel lblFinishProgressPercent;
		private System.Windows.Forms.Panel panelFinishProgBar;
		private System.Windows.Forms.ToolTip RestoreTip;
		private System.Windows.Forms.Button btnRestoreOptionExpand;
		private System.Windows.Forms.Button btnFinish;
		private System.Windows.Forms.LinkLabel lnkSelectAll;
		private System.Windows.Forms.LinkLabel lnkClearAll;
		private System.Windows.Forms.Panel pnlNavContainer;
		private System.Windows.Forms.Panel pnlRight;
		private System.Windows.Forms.Panel pnlLeft;
		private System.Windows.Forms.Button btnBrowserClose;
		private System.Windows.Forms.Button btnShowLog;
		private System.Windows.Forms.PictureBox ImgRightBar;
		private System.Windows.Forms.PictureBox imgLeftCrumb;
		private System.Windows.Forms.CheckBox ckbShowDeleted;
		private System.Windows.Forms.PictureBox ImgRunningLoader;
		private System.Windows.Forms.ColumnHeader _versions;
		private System.Windows.Forms.Panel panel19;
		private System.Windows.Forms.DateTimePicker dateTimePickTo;
		private System.Windows.Forms.DateTimePicker dateTimePickFrom;
		private System.Windows.Forms.CheckBox ckbEnableDateRange;
		private System.Windows.Forms.Label lblDateRangeTitle;
		private System.Windows.Forms.CheckBox ckbRangeTo;
		private System.Windows.Forms.CheckBox ckbRangeFrom;
		private System.Windows.Forms.CheckBox ckbMultiThread;
		private System.Windows.Forms.Button btnHybridChange;
		private System.Windows.Forms.CheckBox ckbResOptHybrid;
		private System.Windows.Forms.RadioButton rdbUseLastBackupDate;
		private System.Windows.Forms.RadioButton rdbUseLastModDate;
		private System.Windows.Forms.Panel pnlSettingsLoader;
		private System.Windows.Forms.Panel panel13;
		private System.Windows.Forms.PictureBox ImgLoader;
		private System.Windows.Forms.Panel pnlRestoreType;
		private System.Windows.Forms.Panel pnlRestoreTypeHeader;
		private System.Windows.Forms.Panel ColorBandRestoreType;
		private System.Windows.Forms.Label lblRestoreTypeTitle;
		private System.Windows.Forms.Panel pnlRestoreTypeFooter;
		private System.Windows.Forms.Button btnRestoreTypeClose;
		private System.Windows.Forms.Button btnRestoreTypeSQL;
		private System.Windows.Forms.Button btnRestoreTypeFiles;
		private System.Windows.Forms.Label lblRestoreType;
		private System.Windows.Forms.Panel pnlSQLRestore;
		private System.Windows.Forms.Panel pnlSQLRestoreFooter;
		private System.Windows.Forms.Panel pnlSQLRestoreHeader;
		private System.Windows.Forms.Panel ColorBandSQLRestore;
		private System.Windows.Forms.Label lblSQLRestoreTitle;
		private System.Windows.Forms.DataGridView dgvDatabases;
		private System.Windows.Forms.Button btnSQLRestoreNext;
		private System.Windows.Forms.Button btnSQLRestoreBack;
		private System.Windows.Forms.TextBox lblSQLDBTitle;
		private System.Windows.Forms.Button btnRefresh2;
		private System.Windows.Forms.Label lblPCName;
		private System.Windows.Forms.ComboBox cmbMachines;
		private System.Windows.Forms.Panel pnlSQLLoader;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.PictureBox imgSQLLoader;
		private System.Windows.Forms.Panel pnlSQLRestoreOptions;
		private System.Windows.Forms.Panel pnlSQLRestoreOptionsFooter;
		private System.Windows.Forms.Button btnSQLRestoreOptionsBack;
		private System.Windows.Forms.Button btnSQLRestoreOptionsDone;
		private System.Windows.Forms.Panel pnlSQLRestoreOptionsHeader;
		private System.Windows.Forms.Panel ColorBandSQLRestoreOptions;
		private System.Windows.Forms.Label lblSQLRestoreOptionsTitle;
		private System.Windows.Forms.Button btnBrowseStandbyFile;
		private System.Windows.Forms.TextBox txtBoxStandbyFile;
		private System.Windows.Forms.Label lblStandby;
		private System.Windows.Forms.ComboBox cmbRecoveryState;
		private System.Windows.Forms.Label lblRecoveryState;
		private System.Windows.Forms.CheckBox ckbSQLRestrict;
		private System.Windows.Forms.CheckBox ckbSQLPreserve;
		private System.Windows.Forms.CheckBox ckbSQLOverwrite;
		private System.Windows.Forms.Label lblSQLRestoreOptions;
		private System.Windows.Forms.Button btnBrowseBackupFile;
		private System.Windows.Forms.TextBox txtBoxBackupFile;
		private System.Windows.Forms.Label lblBackupFile;
		private System.Windows.Forms.CheckBox ckbTaillogNoRecovery;
		private System.Windows.Forms.CheckBox ckbTaillogRestore;
		private System.Windows.Forms.Label lblTaillogBackup;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lblDLocation;
		private System.Windows.Forms.CheckBox ckbDeleteAfterRestore;
		private System.Windows.Forms.Label lblSeparator;
		private System.Windows.Forms.ComboBox cmbLocalDrivesRestore;
		private System.Windows.Forms.Panel pnlSQLOptionsLoader;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label lblOR;
		/// <summary>
		/// Columns of dgvDatabases. JobID and Index are plain text columns that sit beside the
		/// visible selection, name, date and timeline columns.
		/// </summary>
		private System.Windows.Forms.DataGridViewCheckBoxColumn Select;
		private System.Windows.Forms.DataGridViewTextBoxColumn DatabaseName;
		private System.Windows.Forms.DataGridViewTextBoxColumn LastBackup;
		private System.Windows.Forms.DataGridViewTextBoxColumn SelectedTime;
		private System.Windows.Forms.DataGridViewLinkColumn Timeline;
		private System.Windows.Forms.DataGridViewTextBoxColumn JobID;
		private System.Windows.Forms.DataGridViewTextBoxColumn Index;
		private System.Windows.Forms.LinkLabel lnkForgetPasswordRestore;
		private System.Windows.Forms.PictureBox ImgSignInLoaderRestore;
		private System.Windows.Forms.Button btnGoogleSignin;
		private System.Windows.Forms.Button btnFacebook;
		private System.Windows.Forms.Panel pnlSocialMediaRestore;
		private System.Windows.Forms.Label lblSocialMediaRestore;
		private System.Windows.Forms.Label lblManualPathRestore;
		private System.Windows.Forms.TextBox txtManualPathRestore;
		private System.Windows.Forms.RadioButton rbManualPathRestore;
		private System.Windows.Forms.RadioButton rbLocalPathRestore;
		private System.Windows.Forms.TextBox txtResOptHybridPath;
		#endregion

		#region VERSION RESTORE
		/// <summary>
		/// Version-restore state: the restore worker, a success flag, the IsVersionRestore mode
		/// flag and the FileVersion being restored.
		/// </summary>
		private RestoreWorkers _restoreWorker;
		private bool _restoreAndContinueSuccess;
		private bool IsVersionRestore;
		private FileVersion _fileVersion;
		/// <summary>
		/// Stores a Color for the expand button so it can be reapplied later instead of being
		/// looked up again.
		/// </summary>
		private Color _expandButtonColor;
		#endregion

		#region Close Form Call Backs
		private ShowOriginalDestinationRootErrorDelegate _delRootError;
		#endregion

		#region HELPER METHODS
		/// <summary>
		/// Thread references start null so a null check can tell whether each worker has been
		/// created yet.
		/// </summary>
		private Thread _downloadFeederThread = null;

		private Thread _csListCheckThread = null;
		private Thread _SQLRestoreThread = null;

		/// <summary>
		/// Two GCountdownEvent instances: one for download batches and one for the end of the
		/// restore. Their signalling is done elsewhere in the class.
		/// </summary>
		private GCountdownEvent _downloadBatchEvent;

		private GCountdownEvent _restoreFinishEvent;

		private System.Threading.ManualResetEvent _sendCompleteResponse;
		private DownloadHandler _downloadHandler = null;
		private ColdStorageListCompleteHandler _csListCompHandler = null;
		/// <summary>
		/// Starts false; a flag other members can check to tell whether the form has begun closing.
		/// </summary>
		private bool _bFormClosing = false;
		private Thread _startRestoreThread = null;

		#endregion

		/// <summary>
		/// Byte counters for the running transfer. _currentDBRestoredBytes has no initializer, but
		/// ulong fields default to 0, so all three start at zero.
		/// </summary>
		private ulong _currentDownloadBytes = 0,
				_currentCopyBytes = 0,
				_currentDBRestoredBytes;

		/// <summary>
		/// Totals for the whole restore, all starting at 0. They are ulong, so they can never go
		/// negative; subtracting past zero wraps to a very large value instead.
		/// </summary>
		private ulong _totalItemsFinished = 0,
				_totalSizeProcessed = 0,
				_totalFailedCount = 0,
				_totalFilesCount = 0,
				_totalRestoreSize = 0;
		private ulong _downloadSpeed = 0;

		/// <summary>
		/// Created together with the form, so _progressSet is non-null from construction on.
		/// </summary>
		private QuavaNix.RestoreProgress _progressSet = new QuavaNix.RestoreProgress();

		#region Services
		/// <summary>
		/// Three System.Timers.Timer fields (cold-storage list check, retry, abort files). They
		/// start null until created.
		/// </summary>
		private System.Timers.Timer _coldStorageListCheckTimer = null;
		private System.Timers.Timer _retryTimer = null;
		private System.Timers.Timer _abortFilesTimer = null;

		#endregion

		#region Monitor Events
		/// <summary>
		/// Start and stop report flags, both false at first; one flag for each direction of the
		/// report pair.
		/// </summary>
		private bool _startReportSent = false, _stopReportSent = false;
		private Thread _statusReportThread = null;
		private bool _bIsCSJobAlreadyAborted = false;
		#endregion
		private bool isPopulating = false;
		private int _nLastCount = 0;

		private Dalvonia.Forms.SimpleErrorMessage _simpleMsg;
		private Dalvonia.Forms.SimpleErrorMessage _RstMsg;

		private ShowNonBlockDel _nonBlockDel;
		private HideNonBlock _nonBlockHideDel;

		/// <summary>
		/// Starts true, so cold storage counts as idle until code sets it otherwise. The retry and
		/// download counters next to it start at 0.
		/// </summary>
		private bool _isColdStorageIdle = true;
		private int _nConsecutiveListRetries = 0;
		private long _ncdownloadCount = 0;

		private bool _isAnyCSItemReceived = false;

		private Thread _downloadThread = null;
		private ShowLogDelegate _delShowLog;

		private bool _bPopulationAborted = false;

		private FinalizeRestoreDelegate _delFinalize;

		/// <summary>
		/// Count and size captured for the stop report, kept apart from the running totals above.
		/// </summary>
		private long _stopReportCount, _stopReportSize;
		private System.Timers.Timer _finTimer;

		/// <summary>
		/// Public delegate field, so code outside the form can assign it or call it.
		/// </summary>
		public ForceCloseUIDel DelForceClose;

		#region SQL RESTORE
		private bool IsLocal;
		private string[] sqlServerNames;
		private SetSQLOptionsBrowserWorkingStateDelegate _delSetSQLOptionsBrowseWork;
		private SetSQLOptionsBrowseIdleStateDelegate _delSetSQLOptionsBrowseIdel;

		protected Dalvonia.Forms.SQLRunNow.ServerAuthentication dlgAuthentication;
		System.Windows.Forms.DialogResult dR;

		private Thread _GetSQLMachinesThread = null;
		private Thread _SQLServerURLThread = null;
		private QuavaNix.SQLBrowserManager.MachineItem _SQLCurrentMachine = null;

		private SetSQLBrowserWorkingStateDelegate _delSetSQLBrowseWork;
		private SetSQLBrowseIdleStateDelegate _delSetSQLBrowseIdel;

		private Thread _FetchDatabasesThread = null;

		private bool _bSQLIsColdStorageCurrentPath = false;
		/// <summary>
		/// Static SQL selection values shared across all instances. Until assigned, dbName is null,
		/// DBIndex is 0 and both DateTime fields hold DateTime.MinValue.
		/// </summary>
		public static string dbName;
		public static int DBIndex;
		public static DateTime lastBackupDate;

		public static DateTime selectedBackupDate;

		/// <summary>
		/// Nullable, so null means no timeline position is selected; it differs from index 0, which
		/// is a real selection.
		/// </summary>
		public int? TimeLineIndex;

		private Thread _FetchBackupTypesThread = null;
		#endregion

		/// <summary>
		/// Win32 default window procedure, used to run the system's default handling for a window
		/// message.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr DefWindowProc(
			IntPtr hWnd, uint uMsg, UIntPtr wParam, IntPtr lParam);

		[DllImportAttribute("user32.dll")]
		private static extern bool ReleaseCapture(IntPtr hwnd);

		/// <summary>
		/// Win32 SendMessage sends the message to the window synchronously and returns the result
		/// of its handling as an int.
		/// </summary>
		[DllImportAttribute("User32.dll")]
		public static extern int SendMessage(IntPtr hwnd, uint Msg, int wParam, int lParam);

		#region COLORS / CHANGE UI
		/// <summary>
		/// Themes the sign-in page. Content buttons use BUTTON_BG_ACTIVE for the pressed color;
		/// footer buttons use FOOTER_BG, so a pressed footer button matches the footer panel.
		/// WinForms applies FlatAppearance colors only when the button's FlatStyle is Flat.
		/// </summary>
		private void LoadAuthenticationColors()
		{
			pnlAuthHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BASE);
			lblRestoreTitleAuth.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.HEADER);

			// The color band on this page takes the LOADER_BAND color, the same one the other
			// pages use for their accent panels.
			ColorBandAuth.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.LOADER_BAND);

			btnLogin.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG);
			btnLogin.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_FG);
			btnLogin.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_HOVER);
			btnLogin.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_ACTIVE);

			pnlAuthFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
			btnAuthBack.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_FG);
			btnAuthBack.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG_HOVER);
			btnAuthBack.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
		}
		/// <summary>
		/// Themes the file browser page in the same layout as the other pages. The settings loader
		/// panel also gets the LOADER_BAND color here, alongside the accent panel.
		/// </summary>
		private void LoadBrowseColors()
		{
			pnlBrowseHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BASE);
			lblRestoreTitleBrowse.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.HEADER);
			pnlBrowseAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.LOADER_BAND);
			pnlSettingsLoader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.LOADER_BAND);

			btnSignInDiff.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG);
			btnSignInDiff.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_FG);
			btnSignInDiff.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_HOVER);
			btnSignInDiff.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_ACTIVE);

			pnlBrowseFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
			btnBrowserClose.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_FG);
			btnBrowserClose.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG_HOVER);
			btnBrowserClose.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
			// Both footer buttons on this page, Close and Next, get the same footer color set.
			btnRestoreViewNext.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_FG);
			btnRestoreViewNext.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG_HOVER);
			btnRestoreViewNext.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
		}
		/// <summary>
		/// Themes the restore options page. Both the Browse and the hybrid Change buttons use the
		/// content-button color set; Back and Next use the footer set.
		/// </summary>
		private void LoadOptionsColors()
		{
			pnlOptionsHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BASE);
			lblRestoreOptionsTitle.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.HEADER);
			pnlOptionsAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.LOADER_BAND);

			btnBrowse.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG);
			btnBrowse.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_FG);
			btnBrowse.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_HOVER);
			btnBrowse.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_ACTIVE);
			
			btnHybridChange.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG);
			btnHybridChange.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_FG);
			btnHybridChange.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_HOVER);
			btnHybridChange.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_ACTIVE);
			

			pnlOptionsFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
			btnRestoreOptionsBack.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_FG);
			btnRestoreOptionsBack.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG_HOVER);
			btnRestoreOptionsBack.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
			btnRestoreOptionsNext.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_FG);
			btnRestoreOptionsNext.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG_HOVER);
			btnRestoreOptionsNext.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
		}
		/// <summary>
		/// Themes the progress page. The outer bar panel gets PROGRESS_BAR_BAND, the inner panel
		/// PROGRESS_BAR_FG, and the percentage label PROGRESS_BAR_TEXT.
		/// </summary>
		private void LoadProgressColors()
		{
			pnlProgressHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BASE);
			lblPanelProgressRestoreTitle.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.HEADER);
			pnlProgressAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.LOADER_BAND);
			panelProgressBar.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PROGRESS_BAR_BAND);
			panelProgressBarInner.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PROGRESS_BAR_FG);
			lblRestoreProgress.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PROGRESS_BAR_TEXT);

			pnlProgressFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
			btnAbortRestore.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_FG);
			btnAbortRestore.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG_HOVER);
			btnAbortRestore.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
		}
		/// <summary>
		/// Themes the finished page. Here panelFinishProgBar gets PROGRESS_BAR_BAND and
		/// panalFinishProgBarContainer gets PROGRESS_BAR_FG, with the percent label using
		/// PROGRESS_BAR_TEXT.
		/// </summary>
		private void LoadFinishColors()
		{
			pnlFinishHeader.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BASE);
			lblRestoreFinishedPanelTitle.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.HEADER);
			pnlFinishAccent.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.LOADER_BAND);

			btnShowLog.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG);
			btnShowLog.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_FG);
			btnShowLog.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_HOVER);
			btnShowLog.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.BUTTON_BG_ACTIVE);

			panelFinishProgBar.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PROGRESS_BAR_BAND);
			panalFinishProgBarContainer.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PROGRESS_BAR_FG);
			lblFinishProgressPercent.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.PROGRESS_BAR_TEXT);

			pnlFinishFooter.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
			btnFinish.ForeColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_FG);
			btnFinish.FlatAppearance.MouseOverBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG_HOVER);
			btnFinish.FlatAppearance.MouseDownBackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.FOOTER_BG);
		}
		/// <summary>
		/// Key handler that only acts on the authentication page. Keys.Return is the same value as
		/// Keys.Enter, so either Enter key submits the login. Other keys, and Return on any other
		/// page, are ignored.
		/// </summary>
		private void Method_KeyDown(object sender, KeyEventArgs e)
		{
			if (_CurrentPage == Pages.PageAuth)
			{
				if (e.KeyCode == Keys.Return)
				{
					this.AuthenticateUser();
				}
			}
		}
		/// <summary>
		/// Thin wrappers, so callers here use one name for each of the authentication page's
		/// working and idle states.
		/// </summary>
		private void SetAuthWorkingState()
		{
			this.SwitchToAuthenticationWorkingState();
		}
		private void SetAuthIdleState()
		{
			this.SwitchToAuthenticationIdleState();
		}

		#endregion
		#region AUTHENTICATION REGION

		/// <summary>
		/// Validates the typed credentials in order: user name, then empty password, then password
		/// length. At the first failure it shows a resource-string message box and moves focus to
		/// the field at fault. Only after all checks pass does it fill _UserInfo, show the working
		/// state and call GetServerURL.
		/// </summary>
		private void AuthenticateUser()
		{
			string userName = txtUserName.Text;

			// IsNullOrEmpty rejects only null or "". A user name of spaces, such as "   ", passes
			// this check.
			if (string.IsNullOrEmpty(userName))
			{
				GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_EMAIL", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				txtUserName.Focus();
				return;
			}

			string password = txtPassword.Text;

			if (string.IsNullOrEmpty(password))
			{
				GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_PASSWORD", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				txtPassword.Focus();
				return;
			}

			// Accepts lengths 6 through 31 inclusive. For example, "abc12" (5 characters) fails,
			// "abcdef" (6) passes, and a 32-character password fails. This check runs only after
			// the empty check, so an empty password shows ERR_INVALID_PASSWORD, not
			// ERR_INVALID_PASSWORD_EX.
			if (password.Length > 31 || password.Length < 6)
			{
				GHelper.GMessageBox(GHelper.GetResourceString("ERR_INVALID_PASSWORD_EX", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
				txtPassword.Focus();
				return;
			}

			// Created only on first use; later attempts reuse the same object.
			if (_UserInfo == null)
			{
				_UserInfo = new GetFilesAndFolders.UserInfo();
			}

			// Cleared before the new values are written, so the three assignments that follow are
			// not wiped by the clear.
			_UserInfo.Clear();
			_UserInfo.UserName = userName;
			_UserInfo.Password = password;
			// Marks these credentials as typed into the form.
			_UserInfo.IsManualLogin = true;

			// Switches the page to its working state before GetServerURL is called, so the change
			// is applied first.
			SetAuthWorkingState();
			this.GetServerURL();
		}
		#endregion
	}
}
