/*
 * Holds the nested helper types, shared static state, lock objects and delegate signatures of the
 * restore form, plus the logic of its SQL database pages. ListDatabasesInView fills dgvDatabases
 * from an argument array and maps each new row index to its Databases object in
 * ListOfDatabasesAndTheirBackups. The Timeline link opens a modal SQLTimeline for that row, and
 * clicking any cell makes its row the only checked one. The Next handler clears DicRestoreCriteria
 * and records criteria for the current row, using either the row's stored timeline selections or a
 * background fetch whose completion event runs RetrieveDefaultBackups. It then shows the options
 * page, with the path controls arranged by whether the row's name contains the local machine name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Transitions;

using QuavaNix.Restore;
using QuavaNix;
using DalvoniaListViewLib;

namespace Dalvonia
{
    /// <summary>
    /// QuavaNix form class.
    /// </summary>
    public partial class RestoreForm : Form
    {
        #region Data Structure

        /// <summary>
        /// Pairs a folder path with an untyped ArrayList of files.
        /// </summary>
        private class CacheItems
        {
            public string FolderPath;
            public ArrayList files;
        }

        /// <summary>
        /// Orders MyListViewItem rows in three tiers: special items, then folders, then the value
        /// in column col. A descending order negates every tier, so special items and folders end
        /// up at the bottom instead of the top. Any order other than Ascending or Descending makes
        /// every pair compare equal. Both arguments must be MyListViewItem, or the casts throw
        /// InvalidCastException.
        /// </summary>
        private class ListViewItemComparer : IComparer
        {
            private CaseInsensitiveComparer ObjectCompare = new CaseInsensitiveComparer();
            private int col;
            private SortOrder order;
            public ListViewItemComparer()
            {
                // The parameterless constructor sorts column 0 in ascending order.
                col = 0;
                order = SortOrder.Ascending;
            }
            public ListViewItemComparer(int column, SortOrder order)
            {
                col = column;
                this.order = order;
            }
            public int Compare(object x, object y)
            {
                int returnVal = -1;
                MyListViewItem a, b;

                a = (MyListViewItem)x;
                b = (MyListViewItem)y;
                // When exactly one of the two items is special, that alone decides the result,
                // before the folder and column checks are reached.
                if (a.IsSpecial != b.IsSpecial)
                {
                    // Here a is the special one, so ascending returns -1 and places a first, and
                    // descending returns 1 and places it last.
                    if (a.IsSpecial)//text is set, its ".."
                        //always top
                    {
                        if (order == SortOrder.Ascending)
                            return -1;
                        else if (order == SortOrder.Descending)
                            return 1;
                        else
                            return 0;
                    }
                    else//an is special and bn is not
                    {
                        if (order == SortOrder.Ascending)
                            return 1;
                        else if (order == SortOrder.Descending)
                            return -1;
                        else
                            return 0;
                    }
                }
                // Folder status is checked only when both items share the same special status.
                // Within that, a folder sorts before a file in ascending order.
                if (a.IsFolder != b.IsFolder)
                {
                    if (a.IsFolder)//always top
                    {
                        if (order == SortOrder.Ascending)
                            return -1;
                        else if (order == SortOrder.Descending)
                            return 1;
                        else
                            return 0;
                    }
                    else//b is folder and a isnt
                    {
                        if (order == SortOrder.Ascending)
                            return 1;
                        else if (order == SortOrder.Descending)
                            return -1;
                        else
                            return 0;
                    }
                }


                // The cell's Tag takes priority over its displayed text as the sort key, so a cell
                // can show formatted text and still sort on a raw value. A Tag that is not a
                // string throws InvalidCastException, and a null Tag falls back to the Text.
                string tag1 = (string)a.SubItems[col].Tag;
                if (tag1 == null)
                    tag1 = a.SubItems[col].Text;

                string tag2 = (string)b.SubItems[col].Tag;
                if (tag2 == null)
                    tag2 = b.SubItems[col].Text;
                ulong u1, u2;
                // Values are compared numerically only when both keys parse as ulong. For example,
                // "9" and "10" compare as 9 < 10, while a plain string comparison would put "10"
                // first. Keys such as "-5" or "1.5" fail to parse and are compared as
                // case-insensitive strings.
                if (ulong.TryParse(tag1, out u1) & ulong.TryParse(tag2, out u2))
                    returnVal = ObjectCompare.Compare(u1, u2);
                else
                    returnVal = ObjectCompare.Compare(tag1, tag2);

                // Determine whether the sort order is descending.
                if (order == SortOrder.Ascending)
                    return returnVal;
                else if (order == SortOrder.Descending)
                    return -returnVal;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Positions of the first five dgvDatabases columns. Columns 5 (JobID) and 6 (Index) have
        /// no member here and are addressed by their raw numbers.
        /// </summary>
        private enum enumDGServerDBsIndex
        {
            Checked = 0,
            DatabaseName = 1,
            LastBackup = 2,
            SelectedTime = 3,
            PointInTime = 4
        }
        #endregion Data Structure
        /// <summary>
        /// Wizard pages passed to GotoPage and compared with _CurrentPage.
        /// </summary>
        public enum Pages
        {

            PageAuth,

            PageResType,

            PageBrowse,

            PageOption,

            PageResSQL,

            PageResSQLOptions,

            PageProgress,

            PageFinish
        }

        /// <summary>
        /// Static, so the value is shared by every RestoreForm instance.
        /// </summary>
        public static bool FilesRestore = true;

        /// <summary>
        /// Maps a grid row index to the Databases object shown in that row. ListDatabasesInView
        /// rebuilds it, and the Next handler looks it up with CurrentRow.Index.
        /// </summary>
        public static Dictionary<int, Databases> ListOfDatabasesAndTheirBackups = new Dictionary<int, Databases>();

        /// <summary>
        /// Keyed by the segment that GetDatabaseInfo returns and holding the timeline selections to
        /// restore. It is cleared on each Next click, and because Dictionary.Add is used, a second
        /// entry with the same key throws ArgumentException.
        /// </summary>
        public static Dictionary<string, List<Databases.TimelineSelection>> DicRestoreCriteria = new Dictionary<string, List<Databases.TimelineSelection>>();
        
        #region Locks
        /// <summary>
        /// Separate static lock objects, so that each of these pieces of state can be locked
        /// without blocking the others, across all form instances.
        /// </summary>
        private static readonly object LockProgress = new object();
        private static readonly object SpeedLock = new object();
        private static readonly object FailedCountLock = new object();
        private static readonly object FinishedCountLock = new object();
        private static readonly object DownloadFinishLock = new object();
        #endregion Locks
        #region Progress
        /// <summary>
        /// Three ulong byte counters, each starting at zero.
        /// </summary>
        private class ProgressBytes
        {
            public ulong LastDownloadProgress;
            public ulong LastCopyProgress;
            public ulong LastDBRestoreProgress;

            public ProgressBytes()
            {
                this.LastCopyProgress = 0;
                this.LastDownloadProgress = 0;
                this.LastDBRestoreProgress = 0;
            }

        };
        #endregion Progress

        #region Restore UI
        private delegate bool ShowPendingCSJobsDelegate();
        #endregion

        #region Delegates
        /// <summary>
        /// Delegate types whose signatures match form methods, so those methods can be passed
        /// around as delegates.
        /// </summary>
        private delegate void SwitchToAuthenticationWorkingStateDelegate();
        private delegate void SwitchToAuthenticationIdleStateDelegate();
        public delegate void ResumeBackupDelegate();
        public delegate void AbortBackupDelegate();
        public delegate void RestoreStartedDelegate();
        public delegate void RestoreCompletedDelegate();
        public delegate bool ForceCloseUIDel(bool bAbortedByUser, bool bForceInvoke);
        private delegate void AddItemCallback(object o);
        private delegate void DownloadErrorHandlerDelegate(object[] param);
        private delegate void RefreshViewDelegate();
        private delegate void SetBrowseIdleStateDelegate();
        private delegate void SetBrowserWorkingStateDelegate();
        private delegate void SetCSCalculatingDelegate();
        private delegate void SetCSIdleDelegate();
        private delegate void SetSQLBrowseIdleStateDelegate();
        private delegate void SetSQLBrowserWorkingStateDelegate();
        private delegate void SetSQLOptionsBrowseIdleStateDelegate();
        private delegate void SetSQLOptionsBrowserWorkingStateDelegate();
        private delegate void UpdateDatabasesListDel(object[] args);
        private delegate void UpdateFilesListDel(object[] args);
        private delegate void UpdateMachinesListDel(List<BrowserManage.MachineItem> Machines, BrowserManage.PlanInfo PlanInfo);
        private delegate void UpdateProgressDel(object[] args);
        private delegate void VoidIntDelegate(int n, bool b);
        private delegate void WorkAreaCheckDelegate(object sender, ElapsedEventArgs e);
        private delegate void t_TransitionCompletedEventDelegate(object sender, Transition.Args e);
        #endregion Delegates

        private delegate void AbortCSJobDelegate(bool bHide);
        private delegate void ShowOriginalDestinationRootErrorDelegate(string Drive);
        private delegate void LisMachinesErrorDelegate(LanreNor.DalvoniaErrorCodes code);
        private delegate void ListFilesErrorDelegate(LanreNor.DalvoniaErrorCodes code);
        private delegate void ListDatabasesErrorDelegate(LanreNor.DalvoniaErrorCodes code);
        private delegate void GotoPageDel(RestoreForm.Pages page);
        
        public delegate int getCurrentItemCallBack(object LV);
        public delegate bool getIndeterminedItemCallBack(int ItemsCount);

        #region SQL
        private delegate void HideNonBlock();
        private delegate void ShowLogDelegate();
        private delegate void AbortRestoreDelegate();
        private delegate void ComputeProgressDelegate(object[] obj);
        private delegate void ForceSortDelegate();
        private delegate void ShowNonBlockDel(string message, int LinkId, string LinkText);
        private delegate void FinalizeRestoreDelegate();
        private delegate void FinishDelegate();
        private delegate void ShowSQLException(string msg);
        private delegate void SQLUpdateMachinesListDel(List<SQLBrowserManager.MachineItem> Machines);
        private delegate void SQLListMachinesErrorDelegate(LanreNor.DalvoniaErrorCodes code);

        #region Databases
        /// <summary>
        /// args[0] must be an ArrayList whose elements are all Databases, and args[1] a bool
        /// cold-storage flag. The object[] shape matches UpdateDatabasesListDel. The grid, the
        /// Databases list and the row map are all rebuilt from scratch.
        /// </summary>
        private void ListDatabasesInView(object[] args)
        {
            ArrayList tempDBs = ((ArrayList)args[0]);
            bool bIsColdStorageCurrentPath = ((bool)args[1]);
            Databases.Clear();
            Databases = tempDBs;
            dgvDatabases.Rows.Clear();
            ListOfDatabasesAndTheirBackups.Clear();
            using (Graphics gOriginal = this.CreateGraphics())
            {
                var logicalHeight = 30; // 30px high row
                // Converts 30 to 30 * DpiX / 72. For example, at 96 DPI this gives 40 px, and at
                // 144 DPI it gives 60 px.
                float desiredHeight = logicalHeight / (72.0f / gOriginal.DpiX); // divide by DPI resolution to get desired height in pixels
                if (tempDBs.Count > 0)
                {
                    int ItemIndex = 0;
                    foreach (object o in tempDBs)
                    {
                        // If an element is not a Databases, db is null and the next line throws
                        // NullReferenceException.
                        Databases db = o as Databases;
                        #region Write in datagridview

                        DataGridViewRow dr = new DataGridViewRow();
                        dr.CreateCells(dgvDatabases);
                        // Stores the text as "ServerName/DatabaseName". GetDatabaseInfo later
                        // splits this text on '/', and the local-machine check searches it for the
                        // machine name.
                        dr.Cells[(int)enumDGServerDBsIndex.DatabaseName].Value = db.ServerName + @"/" + db.DatabaseName;
                        dr.Cells[(int)enumDGServerDBsIndex.LastBackup].Value = db.LastBackupDate;
                        // SelectedTime starts out equal to the last backup date and is overwritten
                        // when the timeline dialog returns OK.
                        dr.Cells[(int)enumDGServerDBsIndex.SelectedTime].Value = db.LastBackupDate;
                        // JobID goes in column 5. Column 6 holds the item's position in tempDBs,
                        // which CellContentClick uses to index Databases, the list assigned from
                        // tempDBs above.
                        dr.Cells[5].Value = db.JobID;
                        dr.Cells[6].Value = ItemIndex;
                        dgvDatabases.Rows.Add(dr);
                        //set timeline link column
                        dgvDatabases.Rows[dr.Index].Cells[(int)enumDGServerDBsIndex.PointInTime].Value = GHelper.GetResourceString("TIMELINE", true);
                        // The Tag copies the combined server/database text, and CellContentClick
                        // reads it back into dbName.
                        dgvDatabases.Rows[dr.Index].Cells[(int)enumDGServerDBsIndex.PointInTime].Tag = dr.Cells[1].Value.ToString();
                        dr.Height = (int)desiredHeight;
                        // Because the rows were cleared first, dr.Index equals ItemIndex while the
                        // grid is being built.
                        ListOfDatabasesAndTheirBackups.Add(dr.Index, db);
                        ItemIndex++;
                        #endregion write in datagridview

                    }
                    #region Header configuration
                    // Column names are set so that later code can address cells by name, for
                    // example "Timeline", "LastBackup", "Index", "SelectedTime" and "JobID". They
                    // are assigned only when at least one database is listed.
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.Checked].Name = "Select";
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.DatabaseName].Name = "DatabaseName";
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.LastBackup].Name = "LastBackup";
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.SelectedTime].Name = "SelectedTime";
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.PointInTime].Name = "Timeline";
                    dgvDatabases.Columns[5].Name = "JobID";
                    dgvDatabases.Columns[6].Name = "Index";
                    
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.Checked].HeaderText = "";
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.DatabaseName].HeaderText = GHelper.GetResourceString("DATABASE_NAME", true);// "Database name";
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.LastBackup].HeaderText = GHelper.GetResourceString("LAST_BACKUP", true);//"Last backup";
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.SelectedTime].HeaderText = GHelper.GetResourceString("SELECTED_Time", true);
                    dgvDatabases.Columns[(int)enumDGServerDBsIndex.PointInTime].HeaderText = GHelper.GetResourceString("POINT_IN_TIME", true);//"Point in time";
                    dgvDatabases.Columns[5].HeaderText = GHelper.GetResourceString("JOB_ID", true);//"Job ID";
                    dgvDatabases.Columns[6].HeaderText = GHelper.GetResourceString("INDEX", true);
                    #endregion Header configuration;
                    // Clearing the selection leaves no row highlighted after a reload.
                    dgvDatabases.ClearSelection();

                }
            }
            // The cold-storage flag and the idle state are set even when the list is empty.
            _bSQLIsColdStorageCurrentPath = bIsColdStorageCurrentPath;
            SetSQLBrowserIdleState();

            // The form moves to the SQL page only when the list arrives while the authentication
            // page is showing. A reload on any other page stays where it is.
            if (this._CurrentPage == Pages.PageAuth)
            {
                GotoPage(Pages.PageResSQL);
            }
            
        }
        
        /// <summary>
        /// Handles clicks on the Timeline link column, skipping the header, whose RowIndex is -1.
        /// It copies the row's name, last backup date and Index into form fields before opening
        /// SQLTimeline modally for Databases[DBIndex].
        /// </summary>
        private void dgvDatabases_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView dv = (DataGridView)sender;
            if (dv.Columns[e.ColumnIndex] is DataGridViewLinkColumn && (e.RowIndex >= 0))
            {
                dbName = dv.Rows[e.RowIndex].Cells["Timeline"].Tag.ToString();
                lastBackupDate = Convert.ToDateTime(dv.Rows[e.RowIndex].Cells["LastBackup"].Value);
                DBIndex = Convert.ToInt32(dv.Rows[e.RowIndex].Cells["Index"].Value);


                SQLTimeline stl = new SQLTimeline(this.sqlbrowserManager, this._UserInfo, Databases[DBIndex], DBIndex);

                stl.StartPosition = FormStartPosition.CenterParent;
                DialogResult dr = stl.ShowDialog();

                // On OK, the form field selectedBackupDate is written into SelectedTime. This
                // method does not set that field itself.
                if (dr == DialogResult.OK)
                {
                    dv.Rows[e.RowIndex].Cells["SelectedTime"].Value = selectedBackupDate;
                }
            }
        }

        private void dgvDatabases_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {

        }

        /// <summary>
        /// Returns true only for the SelectedTime column of an existing row, so header cells (row
        /// -1) are excluded.
        /// </summary>
        private bool IsValidCellAddress(int rowIndex, int columnIndex)
        {
            return (rowIndex >= 0 && rowIndex < dgvDatabases.RowCount && //valid row index
                    columnIndex == (int)enumDGServerDBsIndex.SelectedTime);//valid column index
        }

        /// <summary>
        /// Shows a hand cursor over SelectedTime cells. CellMouseLeave restores the default cursor
        /// for the same cells.
        /// </summary>
        private void dgvDatabases_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (IsValidCellAddress(e.RowIndex, e.ColumnIndex))
            {
                dgvDatabases.Cursor = Cursors.Hand;
            }
        }

        private void dgvDatabases_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            if (IsValidCellAddress(e.RowIndex, e.ColumnIndex))
            {
                dgvDatabases.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// With database backup enabled, Back returns to the restore-type page. Otherwise it
        /// returns to the file browse page.
        /// </summary>
        private void btnSQLRestoreBack_Click(object sender, EventArgs e)
        {
            if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled() == true)
                GotoPage(Pages.PageResType);
            else
                GotoPage(Pages.PageBrowse);
        }


        /// <summary>
        /// Refetches the database list. Any exception is swallowed, so a failed refresh leaves the
        /// current grid unchanged.
        /// </summary>
        private void btnRefresh2_Click(object sender, EventArgs e)
        {
            try
            {
                FetchDatabases(_bIsColdStorageCurrentPath, true);
            }
            catch (Exception)
            {
            }
        }
        


        /// <summary>
        /// The loop tests CurrentRow's checkbox rather than the loop variable, so the check passes
        /// only when the current row is checked. With no rows, the loop does not run and the error
        /// message is shown.
        /// </summary>
        private void btnSQLRestoreOptionsNext_Click(object sender, MouseEventArgs e)
        {
            bool atLeastOneSource = false;
            foreach (DataGridViewRow row in dgvDatabases.Rows)
            {
                if (Convert.ToBoolean(((DataGridViewCheckBoxCell)dgvDatabases.CurrentRow.Cells[0]).Value) == true)
                {
                    atLeastOneSource = true;
                    break;
                }
            }

            if (!atLeastOneSource)
            {
                GMessageBox.MsgBox.Show(GHelper.GetResourceString("BACKUP_DATABASE_ERROR", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                return;
            }

            #region Old logic
            #region Get sources

            // Only one database's criteria are kept, so the previous entries are cleared before
            // the current row is recorded.
            DicRestoreCriteria.Clear();

            if (dgvDatabases.Rows.Count == 0 || dgvDatabases.Rows == null)
                return;


            #region New logic to include timeline
            // If the row's Databases object already holds timeline selections, they are stored
            // directly. Otherwise the default backups are fetched.
            if (ListOfDatabasesAndTheirBackups[dgvDatabases.CurrentRow.Index].ListTimelineSelection != null)
            {
                DicRestoreCriteria.Add(GetDatabaseInfo(dgvDatabases), ListOfDatabasesAndTheirBackups[dgvDatabases.CurrentRow.Index].ListTimelineSelection);
            }
            else
            {
                // Each handler is removed before it is added, so repeated clicks leave exactly one
                // subscription. Removing a handler that is not subscribed does nothing. Without
                // this, RetrieveDefaultBackups could run twice and Add the same key twice.
                sqlbrowserManager.eventListBackuptTypesComplete -= new SQLBrowserManager.BackupTypesListCompleteDelegate(RetrieveDefaultBackups);
                sqlbrowserManager.eventListBackupTypesError -= new SQLBrowserManager.BackupTypesListErrorDelegeate(BackupTypesError);
                sqlbrowserManager.eventListBackuptTypesComplete += new SQLBrowserManager.BackupTypesListCompleteDelegate(RetrieveDefaultBackups);
                sqlbrowserManager.eventListBackupTypesError += new SQLBrowserManager.BackupTypesListErrorDelegeate(BackupTypesError);

                // A new fetch starts only if no earlier fetch thread is still alive. While one is
                // running, the click starts nothing new but still moves on to the options page.
                if ((_FetchBackupTypesThread == null) || (!_FetchBackupTypesThread.IsAlive))
                {
                    this._FetchBackupTypesThread = new Thread(new ThreadStart(delegate()
                    {
                        // The background thread reads SelectedTime, JobID and DatabaseName from
                        // SelectedRows[0] when it runs, not when it is created.
                        sqlbrowserManager.GetBackupTypesToView(this._UserInfo, false, Convert.ToDateTime(dgvDatabases.SelectedRows[0].Cells["SelectedTime"].Value), Convert.ToString(dgvDatabases.SelectedRows[0].Cells["JobID"].Value), Convert.ToString(dgvDatabases.SelectedRows[0].Cells["DatabaseName"].Value));

                    }));
                    this._FetchBackupTypesThread.Name = "DefaultBackups";
                    _FetchBackupTypesThread.Start();
                }
            }
            #endregion
            #endregion
            #endregion

            #region new logic:  set automatically to restore path either local path or manual and according to source

            // Uses a case-sensitive substring match. For example, a machine named "PC1" also
            // matches a row named "PC12/Sales".
            if (((string)dgvDatabases.SelectedRows[0].Cells[(int)enumDGServerDBsIndex.DatabaseName].Value).Contains(Environment.MachineName))
                IsLocal = true;
            else
                IsLocal = false;
            // For a local source, both the drive option and the manual path option are visible,
            // with the manual path at y = 540 and disabled. For a remote source, only the manual
            // path is shown, enabled and moved up to y = 487.
            if (IsLocal)
            {
                rbLocalPathRestore.Visible = true;
                lblDLocation.Visible = true;
                cmbLocalDrivesRestore.Visible = true;
                cmbLocalDrivesRestore.Enabled = true;
                rbManualPathRestore.Visible = true;
                lblManualPathRestore.Visible = true;
                txtManualPathRestore.Visible = true;
                lblManualPathRestore.Location = new System.Drawing.Point(62, 540);
                txtManualPathRestore.Top = lblManualPathRestore.Top;
                txtManualPathRestore.Enabled = false;
                lblManualPathRestore.Enabled = false;
            }
            else
            {
                lblManualPathRestore.Enabled = true;
                txtManualPathRestore.Enabled = true;
                rbLocalPathRestore.Visible = false;
                lblDLocation.Visible = false;
                cmbLocalDrivesRestore.Visible = false;
                cmbLocalDrivesRestore.Enabled = false;
                rbManualPathRestore.Visible = false;
                lblManualPathRestore.Visible = true;
                txtManualPathRestore.Visible = true;
                lblManualPathRestore.Location = new System.Drawing.Point(62, 487);
                txtManualPathRestore.Top = lblManualPathRestore.Top;
            }
            #endregion

            // The options panel is brought to the front before the page switch. The fetch thread
            // may still be running at this point.
            pnlSQLRestoreOptions.BringToFront();
            GotoPage(Pages.PageResSQLOptions);





        }


        /// <summary>
        /// An error from the backup-type fetch is ignored, so no criteria are added for that row.
        /// </summary>
        private void BackupTypesError(LanreNor.DalvoniaErrorCodes zCode)
        {
        }
        private delegate void RefreshStateDelegate();

        /// <summary>
        /// if user has not selected a specific backup point, we retrive main backups from the web service.
        /// </summary>
        public void RetrieveDefaultBackups(ArrayList backuptypes, bool bIsColdStorage)
        {
            // Each element is cast to TimelineSelection, and a different type throws
            // InvalidCastException. An empty result still adds an entry with an empty list, keyed
            // by the row that is current when the event fires.
            List<Databases.TimelineSelection> tls = new List<Databases.TimelineSelection>();
            if (backuptypes.Count > 0)
            {
                foreach (object o in backuptypes)
                {
                    tls.Add((Databases.TimelineSelection)o);
                }   
            }
            
            DicRestoreCriteria.Add(GetDatabaseInfo(dgvDatabases), tls);
            

        }

        /// <summary>
        /// Splits the DatabaseName cell on '/' and returns its third segment. For example,
        /// "SRV/Sales/42" returns "42". A value with fewer than three segments makes the index
        /// throw. The catch then logs the error, returns to the SQL page, shows a message and
        /// returns null.
        /// </summary>
        private string GetDatabaseInfo(DataGridView sqlData)
        {
            try
            {
                string[] ServerDBSplitterArr = ((string)sqlData.CurrentRow.Cells["DatabaseName"].Value).Split('/');
                string sRemoteDBFolderName = ServerDBSplitterArr[0] + "/" + ServerDBSplitterArr[1];
                string sDBProviderID = ServerDBSplitterArr[2];
                return sDBProviderID;

            }
            catch (Exception ex)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
                GotoPage(Pages.PageResSQL);
                GMessageBox.MsgBox.Show("There were no files to restore", GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return null;
            }
        }

        #endregion
        #region Helper Methods

        /// <summary>
        /// Makes the clicked cell's row the only checked row. Every row is reset to unchecked with
        /// blue link colours, and then the current row is checked and its Timeline link is set to
        /// white.
        /// </summary>
        private void dgvDatabases_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (dgvDatabases.Rows.Count == 0 || dgvDatabases.Rows == null)
                return;
            foreach (DataGridViewRow dr in dgvDatabases.Rows)
            {
                ((DataGridViewCheckBoxCell)dr.Cells[0]).Value = false;
                ((DataGridViewLinkCell)dr.Cells["Timeline"]).LinkColor = Color.FromArgb(0, 114, 198);
                ((DataGridViewLinkCell)dr.Cells["Timeline"]).VisitedLinkColor  = Color.FromArgb(0, 114, 198);
            }
            ((DataGridViewCheckBoxCell)dgvDatabases.CurrentRow.Cells[0]).Value = true;
            ((DataGridViewLinkCell)dgvDatabases.CurrentRow.Cells["Timeline"]).LinkColor = Color.FromArgb(255, 255, 255);
            ((DataGridViewLinkCell)dgvDatabases.CurrentRow.Cells["Timeline"]).VisitedLinkColor = Color.FromArgb(255, 255, 255);
        }

        #endregion Helper Methods
        #endregion SQL



        /// <summary>
        /// Holds an email, a password and a restore-and-continue flag that defaults to false.
        /// </summary>
        public class RestorePreset
        {
            public string Email;
            public string Password;
            public bool IsRestoreAndContinue = false;
        }

    }
}
