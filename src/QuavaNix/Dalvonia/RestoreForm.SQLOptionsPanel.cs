/*
 * Sets up and drives two pages of the restore wizard: the page that chooses between a files
 * restore and a SQL restore, and the page of SQL restore options. Each page's Initialize method
 * hides the form, fixes its border, then applies fonts, resource strings and theme colors in that
 * order; the SQL options page also resets its checkboxes and combo boxes before styling. The Next
 * handler on the options page authenticates against the server picked in the database grid, waits
 * for restore criteria, and checks the chosen folders. It then turns the criteria into item
 * records for the current machine, hooks the worker's progress and completion events, and starts
 * population on a background thread before showing the progress page.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Dalvonia;
using GMessageBox;
using QuavaNix;
using Dalvonia.Theme;
using Dalvonia.SQLBackupManager;
using Dalvonia.CommonTypes;
using System.Threading;

#endregion Usings

using static Dalvonia.RestoreWorkers;
using static Dalvonia.Databases;
namespace Dalvonia {


    public partial class RestoreForm : Form {

        #region Pages Panels Initializations

        /// <summary>
        /// Callback function for restore type panel
        /// </summary>
        public void InitializeRestoreTypePanel() {
            // Kept hidden while fonts, strings and colors are applied below.
            Visible = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;

            initFormFonts();
            initFormStrings();
            LoadColors();
        }

        /// <summary>
        /// Initializes the restore type form fonts
        /// </summary>
        public void initFormFonts() {
            // Every font here uses the single family returned by GHelper; only the size and style
            // differ.
            string fam = GHelper.GetFont();
            lblRestoreType.Font = new Font(fam, 14f, FontStyle.Regular, GraphicsUnit.Point);
            lblRestoreTypeTitle.Font = new Font(fam, 16, FontStyle.Regular, GraphicsUnit.Point);
            btnRestoreTypeFiles.Font = new Font(fam, 16, FontStyle.Bold, GraphicsUnit.Point);
            btnRestoreTypeSQL.Font = new Font(fam, 16, FontStyle.Bold, GraphicsUnit.Point);
        }
        /// <summary>
        /// Initializes the restore type form strings
        /// </summary>
        public void initFormStrings() {
            lblRestoreType.Text = GHelper.GetResourceString("RESTORE_OPTION_LBL", true);
            lblRestoreTypeTitle.Text = GHelper.GetResourceString("RESTORE_TITLE", true);
            // The two leading spaces separate the label from the icon image assigned to the same
            // button below.
            btnRestoreTypeFiles.Text = "  " + GHelper.GetResourceString("FILES", true);
            btnRestoreTypeSQL.Text = "  " + GHelper.GetResourceString("SQL", true);

            btnRestoreTypeFiles.Image = GHelper.GetResourceImage("RESTORE_FILES_ICON", this);
            btnRestoreTypeSQL.Image = GHelper.GetResourceImage("RESTORE_SQL_ICON", this);
            btnRestoreTypeClose.Text = GHelper.GetResourceString("ID_LATER", true);
        }

        /// <summary>
        /// Both restore type buttons get the same primary palette from the theme: resting back and
        /// fore colors, plus the hover and pressed backgrounds.
        /// </summary>
        public void LoadColors() {
            btnRestoreTypeSQL.BackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpBack);
            btnRestoreTypeSQL.ForeColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpFore);

            btnRestoreTypeSQL.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryHoverBack);
            btnRestoreTypeSQL.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryPressedBack);

            btnRestoreTypeFiles.BackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpBack);

            btnRestoreTypeFiles.ForeColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpFore);

            btnRestoreTypeFiles.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryHoverBack);
            btnRestoreTypeFiles.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryPressedBack);
        }

        private void btnRestoreTypeFiles_Click(object sender, EventArgs e) {
            // FilesRestore records which branch the wizard took; the SQL handler sets it to false.
            FilesRestore = true;
            //get list of machines
            GetMachines();
            GotoPage(Pages.PageBrowse);
        }

        private void btnRestoreTypeSQL_Click(object sender, EventArgs e) {
            FilesRestore = false;
            // Clearing the grid first drops rows left from an earlier visit before SQL machines
            // are fetched again.
            dgvDatabases.Rows.Clear();
            GetSQLMachines();
            // Brought to the front so the SQL panel sits above the other panels that share the
            // form.
            pnlSQLRestore.BringToFront();
            GotoPage(Pages.PageResSQL);
        }

        private void btnRestoreTypeClose_Click(object sender, EventArgs e) {
            Close();
        }
        /// <summary>
        /// Callback function for restore sql options panel
        /// </summary>
        public void InitializeRestoreSQLOptionsPanel() {
            Visible = false;
            // The loader overlay starts hidden.
            pnlSQLOptionsLoader.Visible = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            // Starts on the first recovery state, which matches the disabled standby folder
            // controls set below.
            cmbRecoveryState.SelectedIndex = 0;
            // DropDownList stops free typing, so the user can only pick one of the listed states.
            cmbRecoveryState.DropDownStyle = ComboBoxStyle.DropDownList;
            btnBrowseStandbyFile.Cursor = Cursors.Hand;
            btnBrowseBackupFile.Cursor = Cursors.Hand;
            btnBrowseBackupFile.Text = btnBrowseStandbyFile.Text = "...";
            // The standby folder controls stay off until the STANDBY state, at index 2, is picked.
            txtBoxStandbyFile.Enabled = false;
            btnBrowseStandbyFile.Enabled = false;
            txtBoxBackupFile.Enabled = true;
            btnBrowseBackupFile.Enabled = true;
            // Tail-log options start enabled and checked, which matches the Checked branch of
            // ckbTaillogRestore_CheckStateChanged; that branch also enables the backup folder
            // controls, as the two lines above do.
            ckbTaillogNoRecovery.Enabled = true;
            ckbTaillogRestore.Enabled = true;
            ckbTaillogNoRecovery.CheckState = CheckState.Checked;
            ckbTaillogRestore.CheckState = CheckState.Checked;

            // Assumes GetLocalDrives returns at least one drive, because index 0 must exist for
            // the selection on the next line.
            cmbLocalDrivesRestore.DataSource = LocalDrivesDetection.GetLocalDrives();
            cmbLocalDrivesRestore.SelectedIndex = 0;

            initSQLOptionsFormFonts();
            initSQLOptionsFormResources();
            RestoreOptionsLoadColors();
            // Called directly with null event args after resources and colors are set, so whatever
            // this handler adjusts matches the initial radio selection.
            rbLocalPathRestore_CheckedChanged(this, null);
        }

        /// <summary>
        /// Initialize fonts for the restore sql options form
        /// </summary>

        public void initSQLOptionsFormFonts() {
            // Sizes go by role: 16 for the title, 13 for the navigation buttons, 12 for section
            // labels, 10 for options and 8.25 for the long explanatory label.
            string fam = GHelper.GetFont();

            lblSQLRestoreOptionsTitle.Font = new Font(fam, 16, FontStyle.Regular, GraphicsUnit.Point);
            btnSQLRestoreOptionsDone.Font = new Font(fam, 13F, FontStyle.Regular, GraphicsUnit.Point);
            btnSQLRestoreOptionsBack.Font = new Font(fam, 13F, FontStyle.Regular, GraphicsUnit.Point);

            lblSQLRestoreOptions.Font = new Font(fam, 12F, FontStyle.Regular, GraphicsUnit.Point);
            lblTaillogBackup.Font = new Font(fam, 12F, FontStyle.Regular, GraphicsUnit.Point);

            ckbSQLOverwrite.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);
            ckbSQLPreserve.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);
            ckbSQLRestrict.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);

            lblRecoveryState.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);
            lblStandby.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);
            label1.Font = new Font(fam, 8.25F, FontStyle.Regular, GraphicsUnit.Point);

            ckbTaillogRestore.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);
            ckbTaillogNoRecovery.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);

            lblBackupFile.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);

            rbLocalPathRestore.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);
            lblDLocation.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);

            rbManualPathRestore.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);
            lblManualPathRestore.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);

            ckbDeleteAfterRestore.Font = new Font(fam, 10F, FontStyle.Regular, GraphicsUnit.Point);

        }

        /// <summary>
        /// Initialize form content for the restore sql options form
        /// </summary>
        public void initSQLOptionsFormResources() {
            lblSQLRestoreOptionsTitle.Text = GHelper.GetResourceString("RESTORE_TITLE", true);

            btnSQLRestoreOptionsDone.Text = GHelper.GetResourceString("BTN_NEXT", true);
            btnSQLRestoreOptionsDone.Image = GHelper.GetResourceImage("IMG_NEXT", this);
            btnSQLRestoreOptionsBack.Image = GHelper.GetResourceImage("IMG_BACK", this);

            btnSQLRestoreOptionsBack.Text = GHelper.GetResourceString("BTN_BACK", true);

            // The order RECOVERY, NORECOVERY, STANDBY matters, because
            // cmbRecoveryState_SelectedIndexChanged treats index 2 as standby.
            List<string> recoveryStates = new List<string>();
            recoveryStates.Add(GHelper.GetResourceString("RECOVERY", true));
            recoveryStates.Add(GHelper.GetResourceString("NORECOVERY", true));
            recoveryStates.Add(GHelper.GetResourceString("STANDBY", true));

            cmbRecoveryState.DataSource = recoveryStates;

            // This runs after InitializeRestoreSQLOptionsPanel sets both browse buttons to "...",
            // so the ALL_SEL text replaces that value.
            btnBrowseStandbyFile.Text = GHelper.GetResourceString("ALL_SEL", true);

            btnBrowseBackupFile.Text = GHelper.GetResourceString("ALL_SEL", true);

            lblSQLRestoreOptions.Text = GHelper.GetResourceString("RESTORE_OPTIONS_TITLE", true);

            ckbSQLOverwrite.Text = GHelper.GetResourceString("OVERWRITE_EXISTING_DATABASE", true);

            ckbSQLPreserve.Text = GHelper.GetResourceString("PRESERVE_REPLICATION_SETTINGS", true);

            ckbSQLRestrict.Text = GHelper.GetResourceString("RESTRICT_ACCESS_DB", true);

            lblRecoveryState.Text = GHelper.GetResourceString("RECOVERY_STATE", true);

            lblStandby.Text = GHelper.GetResourceString("STANDBY_FILE", true);

            label1.Text = GHelper.GetResourceString("RESTORE_OPTION_LONG_MESSAGE", true);

            lblTaillogBackup.Text = GHelper.GetResourceString("TAIL_LOG_BACKUP", true);

            ckbTaillogRestore.Text = GHelper.GetResourceString("TAKE_TAIL_LOG_BACKUP", true);

            ckbTaillogNoRecovery.Text = GHelper.GetResourceString("LEAVE_SOURCE_DATABASE", true);

            lblBackupFile.Text = GHelper.GetResourceString("BACKUP_FILE", true);

            rbLocalPathRestore.Text = GHelper.GetResourceString("LOCAL_DRIVE", true);
            lblDLocation.Text = GHelper.GetResourceString("DOWNLOAD_LOCATION", true);

            rbManualPathRestore.Text = GHelper.GetResourceString("CHOOSE_PATH", true);
            // Only this label gets a colon appended.
            lblManualPathRestore.Text = GHelper.GetResourceString("TYPE_DOWNLOAD_LCOATION", true) + ":";

            ckbDeleteAfterRestore.Text = GHelper.GetResourceString("DELETE_BACKUP_FILE", true);

            // Places each input just right of its label with a 2-pixel gap. For example, a label
            // whose Right is 120 puts its box at 122, and the browse button starts 2 pixels past
            // the box's right edge. This must come after the texts above, because the label Right
            // values are read at this point.
            int padding = 2;
            cmbRecoveryState.Left = lblRecoveryState.Right + padding;

            txtBoxStandbyFile.Left = lblStandby.Right + padding;
            btnBrowseStandbyFile.Left = txtBoxStandbyFile.Right + padding;

            txtBoxBackupFile.Left = lblBackupFile.Right + padding;
            btnBrowseBackupFile.Left = txtBoxBackupFile.Right + padding;

            cmbLocalDrivesRestore.Left = lblDLocation.Right + padding;

            // The manual path box is also aligned vertically with its label.
            txtManualPathRestore.Top = lblManualPathRestore.Top;
            txtManualPathRestore.Left = lblManualPathRestore.Right + padding;

        }
        /// <summary>
        /// Restore sql options load colors
        /// </summary>
        public void RestoreOptionsLoadColors() {

            // Both browse buttons get the same primary palette as the restore type buttons, and
            // the header and footer panels take the tab colors.
            btnBrowseStandbyFile.BackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpBack);
            btnBrowseStandbyFile.ForeColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpFore);

            btnBrowseStandbyFile.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryHoverBack);
            btnBrowseStandbyFile.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryPressedBack);

            btnBrowseBackupFile.BackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpBack);
            btnBrowseBackupFile.ForeColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryUpFore);

            btnBrowseBackupFile.FlatAppearance.MouseOverBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryHoverBack);
            btnBrowseBackupFile.FlatAppearance.MouseDownBackColor = ThemeLoader.GetColor(ColorIds.BtnPrimaryPressedBack);
            // Form tab header and footer colors

            pnlSQLRestoreOptionsHeader.BackColor = ThemeLoader.GetColor(ColorIds.TabHeaderBack);
            pnlSQLRestoreOptionsFooter.BackColor = ThemeLoader.GetColor(ColorIds.TabFooterBack);
        }
        private void btnSQLRestoreOptionsBack_Click(object sender, MouseEventArgs e) {

            // Selecting the local path radio again, detaching both backup-type listeners and
            // calling ResetOptions returns the page to its defaults before going back. The -=
            // calls build new delegates, but they still remove a matching subscription, because
            // delegate equality compares target and method; if no subscription exists, the call
            // does nothing.
            rbLocalPathRestore.Checked = true;
            sqlbrowserManager.eventListBackuptTypesComplete -= new SQLBrowserManager.BackupTypesListCompleteDelegate(RetrieveDefaultBackups);
            sqlbrowserManager.eventListBackupTypesError -= new SQLBrowserManager.BackupTypesListErrorDelegeate(BackupTypesError);
            ResetOptions();
            GotoPage(RestoreForm.Pages.PageResSQL);
        }

        private void ckbTaillogRestore_CheckStateChanged(object sender, EventArgs e) {
            CheckBox chk = (CheckBox)sender;
            // Ties the backup folder controls and the leave-source option to the tail-log
            // checkbox. Checking it enables them and re-checks the option; unchecking disables the
            // folder controls and both clears and disables the option. The Indeterminate state
            // changes nothing.
            if (chk.CheckState == CheckState.Checked) {
                txtBoxBackupFile.Enabled = true;
                btnBrowseBackupFile.Enabled = true;
                ckbTaillogNoRecovery.Enabled = true;
                ckbTaillogNoRecovery.CheckState = CheckState.Checked;
            }
            else if (chk.CheckState == CheckState.Unchecked) {
                txtBoxBackupFile.Enabled = false;
                btnBrowseBackupFile.Enabled = false;
                // Cleared as well as disabled, so a disabled option never stays checked.
                ckbTaillogNoRecovery.CheckState = CheckState.Unchecked;
                ckbTaillogNoRecovery.Enabled = false;
            }
        }

        private void cmbRecoveryState_SelectedIndexChanged(object sender, EventArgs e) {
            // Depends on the list order built in initSQLOptionsFormResources; any other index,
            // including -1 when nothing is selected, disables the standby controls.
            int index = ((ComboBox)sender).SelectedIndex;
            //standby restore
            if (index == 2) {
                txtBoxStandbyFile.Enabled = true;
                btnBrowseStandbyFile.Enabled = true;
            }
            else {
                txtBoxStandbyFile.Enabled = false;
                btnBrowseStandbyFile.Enabled = false;
            }
        }

        private void btnBrowseStandbyFile_Click(object sender, EventArgs e) {

            // Picks a folder, not a file. If the dialog is cancelled, the text box keeps its old
            // value.
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            if (fbd.ShowDialog() == DialogResult.OK) {
                txtBoxStandbyFile.Text = fbd.SelectedPath;
            }
        }

        private void btnBrowseBackupFile_Click(object sender, EventArgs e) {
            // Works the same way as the standby browser; the Next handler later checks that this
            // folder exists and can be written to.
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            if (fbd.ShowDialog() == DialogResult.OK) {
                txtBoxBackupFile.Text = fbd.SelectedPath;
            }
        }

        private void btnSQLRestoreOptionsDone_Click(object sender, EventArgs e) {

            // Each early return below happens before the worker events are attached or the
            // population thread is started.
            bool authSuccess = false;
            bool connectSuccess = false;

            // Column 1 of the current grid row holds server and instance joined by '/', so
            // "HOST/SQLEXPRESS" becomes HOST\SQLEXPRESS further down. This needs a current row,
            // and a value with at least one '/'.
            String[] serverInfo = dgvDatabases.CurrentRow.Cells[1].Value.ToString().Split('/');
            // Goes on when the local drive option is chosen or a manual path was typed; otherwise
            // the empty-path message at the end is shown.
            if (rbLocalPathRestore.Checked || !string.IsNullOrEmpty(txtManualPathRestore.Text)) {
                // The options are captured from the controls before either authentication branch
                // runs.
                SaveRestoreOptions(serverInfo);
                // With credentials on disk, this builds the server name, starts the worker's
                // progress timer, and opens both the main and the progress connections. A failed
                // connection string is only logged, and the page stays as it is.
                if (VerifyAuthenticationOnDisk()) {
                    AuthObj.ServerName = serverInfo[0] + '\\' + serverInfo[1];
                    _restoreWorker.InitializeProgressTimer(AuthObj.ServerName);

                    if (!_restoreWorker._SQLRestore.BuildConnectionString(AuthObj)) {
                        CoreStaticMembers.ologger.LogError("Failed creating connection string");
                        return;
                    }
                    _restoreWorker._SQLRestore.OpenDBConnection(AuthObj.ServerName);
                    _restoreWorker._SQLRestore.OpenProgressDBConnection(AuthObj.ServerName);
                    authSuccess = true;

                }
                else {
                    //refresh SQL Instances
                    List<String> sInstancesNames = objServer.findLocalServers();
                    // A null result keeps the previous sqlServerNames array.
                    if (sInstancesNames != null) {
                        sqlServerNames = sInstancesNames.ToArray();
                    }
                    LoadAuthenticator();

                    // If _restoreWorker is still null after LoadAuthenticator, the click ends
                    // without a message.
                    if (_restoreWorker == null)
                        return;
                    authSuccess = true;
                }
                // The server list for the chosen instance is filled before the page enters its
                // working state.
                DBBackup.FillServersList(AuthObj, serverInfo[0] + '\\' + serverInfo[1]);
                SetSQLOptionsBrowserWorkingState();
                if (authSuccess) {
                    // If no restore criteria have arrived yet, a 5000 ms timer is armed. The loop
                    // then spins until criteria appear, or until OnTimedEvent turns the timer off;
                    // in that case the click returns without restoring.
                    if (DicRestoreCriteria.Count == 0) {
                        aTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                        aTimer.Interval = 5000;
                        aTimer.Enabled = true;
                        while (DicRestoreCriteria.Count == 0) {
                            if (!aTimer.Enabled) {
                                return;
                            }
                        }

                    }
                    connectSuccess = true;

                }
                else {
                    GMessageBox.MsgBox.Show(GHelper.GetResourceString("SQL_CONNECTION_ERROR", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    SetSQLOptionsBrowserIdleState();
                    return;
                }
                if (connectSuccess) {
                    string path = "";
                    // The backup folder is checked only while it is enabled, that is, while
                    // tail-log backup is on. It must be non-empty, must exist and must pass
                    // CheckWriteAccess.
                    if (txtBoxBackupFile.Enabled) {
                        if (string.IsNullOrEmpty(txtBoxBackupFile.Text)) {
                            GMessageBox.MsgBox.Show(GHelper.GetResourceString("MISSING_BACKUP_FILE", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                            // Each validation failure returns the page to idle, undoing the
                            // working state set above, so the user can correct the field and press
                            // Next again.
                            SetSQLOptionsBrowserIdleState();
                            return;
                        }
                        path = txtBoxBackupFile.Text;
                        if (!Directory.Exists(path) || !CheckWriteAccess(path)) {
                            GMessageBox.MsgBox.Show(GHelper.GetResourceString("DIRECTORY_ERROR", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                            SetSQLOptionsBrowserIdleState();
                            return;
                        }
                    }
                    // The standby folder gets the same three checks, and only when STANDBY is
                    // selected.
                    if (txtBoxStandbyFile.Enabled) {
                        if (string.IsNullOrEmpty(txtBoxStandbyFile.Text)) {
                            GMessageBox.MsgBox.Show(GHelper.GetResourceString("MISSING_STANDBY_FILE", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                            SetSQLOptionsBrowserIdleState();
                            return;
                        }
                        path = txtBoxStandbyFile.Text;
                        if (!Directory.Exists(path) || !CheckWriteAccess(path)) {
                            GMessageBox.MsgBox.Show(GHelper.GetResourceString("DIRECTORY_ERROR", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                            SetSQLOptionsBrowserIdleState();
                            return;
                        }
                    }
                    //verify local restore path
                    path = cmbLocalDrivesRestore.Text;
                    // cmbLocalDrivesRestore.Text is always tested for write access, even when a
                    // manual path was typed.
                    if (!CheckWriteAccess(path)) {
                        GMessageBox.MsgBox.Show(GHelper.GetResourceString("NO_ACCESS", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        SetSQLOptionsBrowserIdleState();
                        return;

                    }
                }
                else {
                    GMessageBox.MsgBox.Show(GHelper.GetResourceString("RESTORE_OPERATION_ERROR", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    return;
                }


                // The handlers are attached only after every check passes, and before the
                // population thread is started.
                _restoreWorker.eventWorkerDBRestoreComplete += new WorkerDBRestoreCompleteDelegate(DBRestoreComplete);
                _restoreWorker.eventWorkerDBRestoreProgress += new WorkerDBRestoreProgressDelegate(DBRestorationProgress);
                _restoreWorker.eventWorkerDBRestoreError += DBRestoreError;
                _restoreWorker.eventWorkerCopyComplete += new WorkerCopyCompleteDelegate(CopyComplete);
                _restoreWorker.eventWorkerCopyProgress += new WorkerCopyProgressDelegate(CopyProgress);
                // Flattens every timeline selection under every criteria key into one item list,
                // filed under the current user's GUID; the criteria keys themselves are dropped.
                // For example, two keys holding 1 and 2 selections give three items in a single
                // GUID entry.
                Dictionary<string, RestoreMachineSQLItemInfo> filesToPopulate = new Dictionary<string, RestoreMachineSQLItemInfo>();
                RestoreMachineSQLItemInfo temp = new RestoreMachineSQLItemInfo();
                List<RestoreSQLItemInfo> items = new List<RestoreSQLItemInfo>();
                foreach (KeyValuePair<string, List<TimelineSelection>> kvp in DicRestoreCriteria) {
                    foreach (TimelineSelection timelineItem in kvp.Value) {
                        RestoreSQLItemInfo item = new RestoreSQLItemInfo();
                        item.Path = timelineItem.Path;
                        item.Completed = false;
                        // BackupType passes through Convert.ToInt32 before the enum cast, so it
                        // must convert to an integer; text that is not numeric throws
                        // FormatException.
                        item.RestoreType = (SharedClass.RestorationType)Convert.ToInt32(timelineItem.BackupType);
                        item.FileSize = timelineItem.FileSize;
                        item.MurmerHash = timelineItem.MurmerHash;
                        item.FileID = timelineItem.FileID;
                        item.BackupDate = timelineItem.BackupTime;
                        items.Add(item);
                    }
                }
                temp.Items = items;
                filesToPopulate.Add(_UserInfo.GUID, temp);
                // The worker gets the machine identity and the stored account details before
                // population begins.
                MachineInfo currentmachine = new MachineInfo();
                currentmachine.AccountEmail = _UserInfo.UserName;
                currentmachine.AccountPassWord = _UserInfo.Password;
                currentmachine.MachineGUID = _UserInfo.GUID;
                currentmachine.Flags = _UserInfo.MachineFlags;
                _restoreWorker.SetMachineInfo(currentmachine);
                // Population runs on its own thread, so this handler can go on to show the
                // progress page at once.
                Thread RestoreStart = new Thread(() => {
                    StartSQLPopulation(filesToPopulate);
                });
                RestoreStart.Start();
                SetSQLOptionsBrowserIdleState();

                panelRestoreProgress.BringToFront();
                GotoPage(Pages.PageProgress);
            }
            else {
                GMessageBox.MsgBox.Show(GHelper.GetResourceString("RESTORE_EMPTY_PATH", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Fires after 5000 ms while enabled, and either outcome disables the timer, which ends the
        /// wait loop in btnSQLRestoreOptionsDone_Click. When criteria are still empty, the error
        /// box is shown first, and the timer is disabled only after it is dismissed, so the loop
        /// keeps spinning until then.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e) {
            if (DicRestoreCriteria.Count != 0) {
                aTimer.Enabled = false;
                return;
            }
            GMessageBox.MsgBox.Show(GHelper.GetResourceString("RESTORE_OPERATION_ERROR", true), GHelper.GetResourceString("APP_TITLE", true), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            aTimer.Enabled = false;
        }


        #endregion Pages Panels Initializations
    }
}
