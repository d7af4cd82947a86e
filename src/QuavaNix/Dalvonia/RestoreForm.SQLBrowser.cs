#define UseQuavaNix

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;


using QuavaNix;
using QuavaNix.Restore;

using Dalvonia.Forms.SQLRunNow;
using System.Linq;
using System.Globalization;
using LanreNor;
using Dalvonia.SQLBackupManager;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    public partial class RestoreForm : System.Windows.Forms.Form
    {
        #region SQL_RESTORE

        #region helping functions

        private bool CheckWriteAccess(string filename)
        {
            var permissions = new System.Security.PermissionSet(System.Security.Permissions.PermissionState.None);

            var writePermission = new System.Security.Permissions.FileIOPermission(
                          System.Security.Permissions.FileIOPermissionAccess.Write, filename);
            permissions.AddPermission(writePermission);

            if (permissions.IsSubsetOf(System.AppDomain.CurrentDomain.PermissionSet))
            {
                return true;
            }

            return false;
        }

        private void SaveRestoreOptions(string[] _dbInfo)
        {
            SQLRestoreOptions options = new SQLRestoreOptions();

            options.ServerName = _dbInfo[0] + "\\" + _dbInfo[1];
            options.DBName = _dbInfo[2];

            options.ckbOverWriteDatabase = ckbSQLOverwrite.Checked;
            options.ckbPreserveReplication = ckbSQLPreserve.Checked;
            options.ckbRestrictAccess = ckbSQLRestrict.Checked;

            int idx = cmbRecoveryState.SelectedIndex;

            options.RecoveryState = (SharedClass.RecoveryState)(idx);
            options.StandbyFile = txtBoxStandbyFile.Text;

            options.ckbTaillogBeforeRestore = ckbTaillogRestore.Checked;
            options.ckbMaintainRestoringState = ckbTaillogNoRecovery.Checked;

            options.BackupFile = txtBoxBackupFile.Text;
            options.ckbDeleteBackup = ckbDeleteAfterRestore.Checked;


            options.sDownloadCacheFolder = _settingsObj._DalvoniaPaths.JobFolder;
            options.sDownloadCacheFolder = PathHelper.AddBS(options.sDownloadCacheFolder);
            options.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
            if (Directory.Exists(options.sDownloadCacheFolder) == false)
            {
                Directory.CreateDirectory(options.sDownloadCacheFolder);
            }

            string temp = "Dalvonia_SQLRestore";
            if (_settingsObj._brandingVars.IsBranded)
            {
                temp = temp.Replace("Dalvonia", _settingsObj._brandingVars.ProductName);
            }

            string RestoreLocation = null;
            if (cmbLocalDrivesRestore.Enabled == true)
            {
                RestoreLocation = Path.Combine(cmbLocalDrivesRestore.SelectedValue.ToString(), temp);
            }
            else if (txtManualPathRestore.Enabled == true)
            {
                RestoreLocation = Path.Combine(txtManualPathRestore.Text, temp);
            }

            if (Directory.Exists(RestoreLocation) == false)
            {
                Directory.CreateDirectory(RestoreLocation);
            }

            options.DownloadLocation = RestoreLocation;
            _restoreWorker = new RestoreWorkers { SQLOptions = options, DicRestoreDBFiles = DicRestoreCriteria, IsFilesRestore = false };
        }

        private void ResetOptions()
        {
            this.txtManualPathRestore.Text = "";
            this.cmbRecoveryState.SelectedIndex = 0;
            this.cmbLocalDrivesRestore.SelectedIndex = 0;

            txtBoxStandbyFile.Enabled = false;
            btnBrowseStandbyFile.Enabled = false;

            txtBoxBackupFile.Enabled = true;
            btnBrowseBackupFile.Enabled = true;

            ckbTaillogNoRecovery.Enabled = true;
            ckbTaillogRestore.Enabled = true;

            ckbTaillogNoRecovery.CheckState = CheckState.Checked;
            ckbTaillogRestore.CheckState = CheckState.Checked;

            RestoreOptions options = new RestoreOptions();

            options.sDownloadCacheFolder = _settingsObj._DalvoniaPaths.JobFolder;
            options.sDownloadCacheFolder = PathHelper.AddBS(options.sDownloadCacheFolder);
            options.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
            if (Directory.Exists(options.sDownloadCacheFolder) == false)
            {
                Directory.CreateDirectory(options.sDownloadCacheFolder);
            }

            options = null;

        }

        #endregion

        #region SQL_RESTORE_OPTIONS_PAGE


        /// <summary>
        /// Sets the SQL backup options browse working state.
        /// </summary>
        private void SetSQLOptionsBrowserWorkingState()
        {
            if (InvokeRequired)
            {
                _delSetSQLOptionsBrowseWork = SetSQLOptionsBrowserWorkingState;
                Invoke(_delSetSQLOptionsBrowseWork);
                return;
            }
            this.pnlSQLOptionsLoader.BringToFront();
            this.pnlSQLOptionsLoader.Visible = true;
            this.btnSQLRestoreOptionsDone.Enabled = false;
            this.btnSQLRestoreOptionsBack.Enabled = false;
        }


        /// <summary>
        /// Sets the SQL backup options browse idle state.
        /// </summary>
        private void SetSQLOptionsBrowserIdleState()
        {
            if (InvokeRequired)
            {
                _delSetSQLOptionsBrowseIdel = SetSQLOptionsBrowserIdleState;
                Invoke(_delSetSQLOptionsBrowseIdel);
                return;
            }
            this.pnlSQLOptionsLoader.Visible = false;
            this.btnSQLRestoreOptionsDone.Enabled = true;
            this.btnSQLRestoreOptionsBack.Enabled = true;
        }




        private bool VerifyAuthenticationOnDisk()
        {
            string filepath = Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath;
            FileInfo fi = new FileInfo(filepath);
            if (fi.Exists)
            {
                string filetext = "";
                Settings.LoadSecureFile(filepath, Settings.GetInstance()._MK, ref filetext);

                XmlDocument SQLAuthFile = new XmlDocument();
                SQLAuthFile.LoadXml(filetext);

                foreach (XmlNode serverNode in SQLAuthFile.DocumentElement.ChildNodes)
                {
                    if (serverNode.Name == "Server" && serverNode.HasChildNodes == true)
                    {
                        ServerName = serverNode.Attributes["Name"].Value;
                        AuthObj.ServerName = serverNode.Attributes["Name"].Value;

                        foreach (XmlNode serverInfo in serverNode)
                        {
                            if (serverInfo.Name == "AuthType")
                            {
                                if (serverInfo.InnerText == "WindowsAuthentication")
                                {
                                    AuthObj.AuthType = SharedClass.AuthenticationType.WindowsAuthentication;
                                    AuthObj.Username = "";
                                    AuthObj.Password = "";
                                }
                                else if (serverInfo.InnerText == "SQLServerAuthentication")
                                {
                                    AuthObj.AuthType = SharedClass.AuthenticationType.SQLServerAuthentication;
                                }
                            }
                            else if (serverInfo.Name == "Username")
                            {
                                AuthObj.Username = serverInfo.InnerText.ToString();
                            }
                            else if (serverInfo.Name == "Password")
                            {
                                AuthObj.Password = serverInfo.InnerText.ToString();
                            }
                        }
                    }
                }

                if (AuthObj.AuthType == SharedClass.AuthenticationType.SQLServerAuthentication)
                {
                    if (_restoreWorker._SQLRestore.sConnectToServer(AuthObj).IsSucceeded == false)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        private void LoadAuthenticator()
        {
            if (dlgAuthentication == null)
            {
                dlgAuthentication = new ServerAuthentication(sqlServerNames);
                dlgAuthentication.StartPosition = FormStartPosition.CenterParent;
                dR = dlgAuthentication.ShowDialog();
            }

            if (dR == DialogResult.OK)
            {
                if (dlgAuthentication.Authentication == SharedClass.AuthenticationType.SQLServerAuthentication)
                {
                    AuthObj.AuthType = SharedClass.AuthenticationType.SQLServerAuthentication;
                    AuthObj.Username = dlgAuthentication.Login;
                    AuthObj.Password = dlgAuthentication.Password;
                }
                else
                {
                    AuthObj.AuthType = SharedClass.AuthenticationType.WindowsAuthentication;
                    AuthObj.Username = "";
                    AuthObj.Password = "";
                }

                if (_restoreWorker._SQLRestore.BuildConnectionString(AuthObj) == false)
                {
                    CoreStaticMembers.ologger.LogError("Failed creating connection string");
                    return;
                }

                _restoreWorker.InitializeProgressTimer(AuthObj.ServerName);
                _restoreWorker._SQLRestore.OpenDBConnection(AuthObj.ServerName);
                _restoreWorker._SQLRestore.OpenProgressDBConnection(AuthObj.ServerName);

                serversAuthDic.Clear();
                serversAuthDic.Add(dlgAuthentication.Server, AuthObj);

                string filepath = Settings.GetInstance()._DalvoniaPaths.SQLServerAuthenticationXmlPath;
                XmlDocument tempXmlDoc = AuthObj.LoadXMLDocument();
                if (tempXmlDoc.DocumentElement == null)
                {
                    tempXmlDoc = new XmlDocument();
                    tempXmlDoc.LoadXml("<Servers></Servers>");
                }

                AuthObj.vSaveXML(dlgAuthentication.Server, tempXmlDoc);

                tempXmlDoc.PreserveWhitespace = true;
                Settings.SaveSecureFile(filepath, Settings.GetInstance()._MK, tempXmlDoc.InnerXml);

#if UseQuavaNix
                ReleaseAuthenticator();
                return;
#endif
            }
            else if (dR == DialogResult.Abort || dR == DialogResult.Cancel)
            {
                ReleaseAuthenticator();
#if UseQuavaNix
                _restoreWorker = null;
                GotoPage(Pages.PageResSQL);
#endif

            }
        }

        private void ReleaseAuthenticator()
        {
            dlgAuthentication.Dispose();
            dlgAuthentication = null;
            dR = DialogResult.None;
        }

        public void vDeleteBkpFile(string sFilePath)
        {
            if (File.Exists(sFilePath))
            {
                try
                {
                    File.Delete(sFilePath);
                }
                catch (IOException ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
        #endregion

        #region Restore SQL Callbacks
        private void DBRestoreComplete(ulong fileID, bool bSuccess, string RestoreLocation)
        {
            _restoreFinishEvent.Signal();
            RestoreFileInfoItem item = _restoreWorker.GetItemInRestoreListByID(fileID);

            ulong ItemHashPath = Platform.ComputeHash(item.FilePath);

            RestoreWorkers.FinishedItems finishedItem = new RestoreWorkers.FinishedItems
            {
                IsSuccess = bSuccess,
                ItemPath = !string.IsNullOrEmpty(item.RestoreLocation) ? item.RestoreLocation : item.FilePath,
                ItemPathHash = ItemHashPath,
                ErrorCode = RestoreErrors.ERR_NONE
            };

            _restoreWorker.AddFileToFinishedList(finishedItem.ItemPathHash, finishedItem, true);

            if (ckbDeleteAfterRestore.Checked)
            {
                vDeleteBkpFile(RestoreLocation);
            }
        }

        private void DBRestorationProgress(ulong TotalDBProgress, ulong FileSize, ulong fileID)
        {

            RestoreFileInfoItem _foundItem = _restoreWorker.GetItemInRestoreListByID(fileID);
            if (string.IsNullOrEmpty(_foundItem.FilePath))
                return;

            if (_bFormClosing)
            {
                return;
            }

            ProgressInfo pInfo = new ProgressInfo
            {
                type = ProgressInfo.ProgressType.TYPE_RESTORE,
                fileId = fileID,
                fileName = Path.GetFileName(_foundItem.RestoreLocation),
                ProgressSizeBytes = TotalDBProgress,
                TotalFileSizeBytes = FileSize
            };

            ComputeProgressDelegate delProg = ComputeProgress;
            Invoke(delProg, new object[] { new object[] { pInfo } });
        }

        private void DBRestoreError(ulong SourceFileID, bool bSuccess, RestoreErrors code)
        {
            Dictionary<string, string> errorList = new Dictionary<string, string>();
            errorList.Add("ErrorMessage", "Error While Restoring DB : " + code);

            CoreStaticMembers.ologger.LogError(code.ToString());
        }

        #endregion

        #region RESTORE SQL Panel

        public void InitializeRestoreSQLPanel()
        {
            Visible = false;
            pnlSQLLoader.Visible = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;

            #region Cursors

            cmbLocalDrivesRestore.Cursor = System.Windows.Forms.Cursors.Hand;

            #endregion

            // Draw list-view
            using (Graphics g = CreateGraphics())
            {
                int leftSpace = 35; // in pixel
                int listViewWidth = 570; // in pixel
                int listViewHeight = 315; // in pixel
                float width = listViewWidth / (72 / g.DpiX);
                float height = listViewHeight / (72 / g.DpiX);
                float arrangePosition = leftSpace / (72 / g.DpiX);
                dgvDatabases.Width = (int)width;
                dgvDatabases.Height = (int)height;
                Point pt = new Point((int)arrangePosition, pnlSQLRestoreHeader.Height + 2 * (int)arrangePosition);
                dgvDatabases.Location = pt;
                g.Dispose();
            }

            // set coloring for SQL browser table
            dgvDatabases.RowsDefaultCellStyle.BackColor = SystemColors.Highlight;

            #region DataGridView style

            dgvDatabases.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            dgvDatabases.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            dgvDatabases.RowHeadersVisible = false;
            dgvDatabases.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            dgvDatabases.ColumnHeadersHeight = 45;
            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.DatabaseName].Resizable = DataGridViewTriState.True;

            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.DatabaseName].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgvDatabases.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Raised;

            #endregion

            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.DatabaseName].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.LastBackup].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.SelectedTime].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.PointInTime].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            dgvDatabases.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvDatabases.MultiSelect = false;
            dgvDatabases.AllowUserToAddRows = false;
            dgvDatabases.AllowUserToResizeRows = false;

            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.LastBackup].SortMode = DataGridViewColumnSortMode.Automatic;
            dgvDatabases.Columns[(int)RestoreForm.enumDGServerDBsIndex.SelectedTime].SortMode = DataGridViewColumnSortMode.Automatic;

            dgvDatabases.DefaultCellStyle.BackColor = System.Drawing.Color.White;
            dgvDatabases.RowsDefaultCellStyle.BackColor = System.Drawing.Color.White;

            initSQLFormFonts();
            initSQLFormResources();
        }



        public void initSQLFormFonts()
        {
            String FontName;
            FontName = GHelper.GetFont();

            // label1
            this.lblSQLRestoreTitle.Font = new System.Drawing.Font(FontName, (float)16, FontStyle.Regular, GraphicsUnit.Point);
            this.btnSQLRestoreNext.Font = new System.Drawing.Font(FontName, (float)13, FontStyle.Regular, GraphicsUnit.Point);
            this.btnSQLRestoreBack.Font = new System.Drawing.Font(FontName, (float)13, FontStyle.Regular, GraphicsUnit.Point);
            this.dgvDatabases.Font = new System.Drawing.Font(FontName, (float)10, FontStyle.Regular, GraphicsUnit.Point);
        }

        public void initSQLFormResources()
        {

            this.lblSQLRestoreTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            this.lblSQLDBTitle.Text = GHelper.GetResourceString("IDS_RESTORE_DATABASES");
            this.lblPCName.Text = GHelper.GetResourceString("LBL_COMPUTER_NAME");

            this.btnSQLRestoreNext.Text = GHelper.GetResourceString("BTN_NEXT");
            this.btnSQLRestoreNext.Image = (System.Drawing.Image)GHelper.GetResourceImage("IMG_NEXT", this);
            this.btnSQLRestoreBack.Image = (System.Drawing.Image)GHelper.GetResourceImage("IMG_BACK", this);
            this.btnSQLRestoreBack.Text = GHelper.GetResourceString("BTN_BACK");

            dgvDatabases.Columns[(int)enumDGServerDBsIndex.DatabaseName].HeaderText = GHelper.GetResourceString("DB_NAME");
            dgvDatabases.Columns[(int)enumDGServerDBsIndex.LastBackup].HeaderText = GHelper.GetResourceString("LAST_BACKUP");
            dgvDatabases.Columns[(int)enumDGServerDBsIndex.SelectedTime].HeaderText = GHelper.GetResourceString("SELECTED_Time");
            dgvDatabases.Columns[(int)enumDGServerDBsIndex.PointInTime].HeaderText = GHelper.GetResourceString("POINT_IN_TIME");
            cmbMachines.Left = lblPCName.Right + 2;
            btnRefresh2.Left = cmbMachines.Right + 2;

        }

        #region SQL browser functions

        private void GetSQLMachines()
        {
            SetSQLBrowserWorkingState();
            if (_GetSQLMachinesThread != null && _GetSQLMachinesThread.IsAlive)
            {
                _GetSQLMachinesThread.Abort(); //this is so ugly, but there's no nice way in .NET 1.0
                _GetSQLMachinesThread.Join();
            }
            _GetSQLMachinesThread = new System.Threading.Thread(() => { sqlbrowserManager.GetSQLMachinesList(_UserInfo); });
            _GetSQLMachinesThread.Name = "GetSQLMachines";
            _GetSQLMachinesThread.Start();
        }


        private void GetSQLServerURL()
        {
            SetSQLBrowserWorkingState();
            if (_SQLServerURLThread != null && _SQLServerURLThread.IsAlive)
            {
                _SQLServerURLThread.Abort(); //this is so ugly, but there's no nice way in .NET 1.0
                _SQLServerURLThread.Join();
            }

            _SQLServerURLThread = new System.Threading.Thread(() => { sqlbrowserManager.GetSQLServerURL(_UserInfo); });

            _SQLServerURLThread.Name = "GetSQLServerURL";
            _SQLServerURLThread.Start();
        }

        private void SQLPopulateMachineListView(List<SQLBrowserManager.MachineItem> Machines)
        {
            SQLUpdateMachinesListDel delMachList = new SQLUpdateMachinesListDel(SQLUpdateMachines);
            BeginInvoke(delMachList, new Object[] { Machines });
        }

        private void SQLPopulateMachinesError(DalvoniaErrorCodes code)
        {
            SQLListMachinesErrorDelegate delError = new SQLListMachinesErrorDelegate(SQLListMachinesErrorHandler);
            BeginInvoke(delError, new Object[] { code });
        }

        private void SQLUpdateMachines(List<SQLBrowserManager.MachineItem> Machines)
        {
            //If the machine list is empty:
            if (Machines.Count == 0)
            {
                btnAuthBack.Image = (System.Drawing.Image)GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                btnAuthBack.Text = GHelper.GetResourceString("ID_LATER");
                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER"));
                btnAuthBack.Tag = (object)(int)1;
                SetAuthIdleState();
                GotoPage(Pages.PageAuth);

                GHelper.GMessageBox(GHelper.GetResourceString("ERR_NO_MACHINES"),
                                    GHelper.GetResourceString("APP_TITLE"),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Asterisk,
                                    MessageBoxDefaultButton.Button1
                                    );
                return;
            }

            cmbMachines.SelectedValueChanged -= SQLMachineSelectionChanged;
            cmbMachines.DataSource = Machines;
            cmbMachines.DisplayMember = "MachineName";
            cmbMachines.ValueMember = "MachineGUID";
            cmbMachines.SelectedValueChanged += SQLMachineSelectionChanged;

            //try set machine item by selection passed (default if possible)
            if (string.IsNullOrEmpty(_UserInfo.GUID) == false)
            {
                foreach (object item in cmbMachines.Items)
                {
                    SQLBrowserManager.MachineItem curItem = (SQLBrowserManager.MachineItem)item;
                    if (string.Compare(_UserInfo.GUID, curItem.MachineGUID, true) == 0)
                    {
                        cmbMachines.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                cmbMachines.SelectedItem = cmbMachines.Items[0];
            }

            _SQLmachinesList.Clear();
            foreach (SQLBrowserManager.MachineItem machine in Machines)
            {
                try
                {
                    _SQLmachinesList.Add(machine.MachineGUID, machine);
                }
                catch { }
            }

            SQLMachineSelectionChanged(this, null);
        }

        private void SQLMachineSelectionChanged(object senders, EventArgs args)
        {
            try
            {
                string currentValue = cmbMachines.SelectedValue.ToString();
                if (currentValue.Length == 32)//guid lenght
                {
                    try
                    {
                        _SQLmachinesList.TryGetValue(currentValue, out _SQLCurrentMachine);
                    }
                    catch (Exception) { }

                    SetSQLBrowserWorkingState();

                    _UserInfo.GUID = currentValue;
                    _UserInfo.MachineFlags = _SQLCurrentMachine.MachineFlags;
                    _UserInfo.MachineStatus = _SQLCurrentMachine.MachineStatus;

                    _BrowserCache.Clear();
                    FetchDatabases(false);
                }
                else
                {
                    SetSQLBrowserIdleState(); //no selection/clear the UI
                }
            }
            catch (Exception)
            {
                SetSQLBrowserIdleState();
            }
        }

        private void SQLListMachinesErrorHandler(DalvoniaErrorCodes code)
        {
            SetSQLBrowserIdleState();
            switch (code)
            {
                case DalvoniaErrorCodes.ERR_ACCOUNT_NOT_AUTHORIZED:
                case DalvoniaErrorCodes.ERR_ACCOUNT_PASSWORD_CHANGED:
                case DalvoniaErrorCodes.AUTHENTICATION_FAILED:
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION"),
                                            GHelper.GetResourceString("APP_TITLE"),
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Hand,
                                            MessageBoxDefaultButton.Button1
                                            );
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;

                case DalvoniaErrorCodes.ERR_ACCOUNT_EXPIRED:
                    {
                        AccountExpiredMessage dlgExpAccount = new AccountExpiredMessage();
                        dlgExpAccount.ShowInTaskbar = true;
                        dlgExpAccount.StartPosition = FormStartPosition.CenterScreen;
                        dlgExpAccount.ShowDialog();

                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;
                case DalvoniaErrorCodes.ERR_ACCOUNT_SUSPENDED:
                case DalvoniaErrorCodes.ERR_ACCOUNT_BLOCKED:
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_SUSPENDED"),
                                            GHelper.GetResourceString("APP_TITLE"),
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Hand,
                                            MessageBoxDefaultButton.Button1
                                            );
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;
                case DalvoniaErrorCodes.ERR_MASTER_USER_ONLY:
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("IDS_SEARCH_ONLY_USER_ERROR"),
                                            GHelper.GetResourceString("APP_TITLE"),
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Hand,
                                            MessageBoxDefaultButton.Button1
                                            );
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;
                case DalvoniaErrorCodes.ERR_IP_ADDRESS_FILTER:
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("IDS_STATUS_ACCOUNT_BLOCKED_IP_ADDRESS"),
                                            GHelper.GetResourceString("APP_TITLE"),
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Hand,
                                            MessageBoxDefaultButton.Button1
                                            );
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;

                default:
                    if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"),
                                                                  GHelper.GetResourceString("APP_TITLE"),
                                                                  MessageBoxButtons.RetryCancel,
                                                                  MessageBoxIcon.Hand,
                                                                  MessageBoxDefaultButton.Button1))
                    {
                        if (this._CurrentPage == Pages.PageResSQL)
                        {
                            GetSQLMachines();
                        }
                        else
                            AuthenticateUser();
                    }
                    else
                    {
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets the SQL backup browse working state.
        /// </summary>
        private void SetSQLBrowserWorkingState()
        {
            if (InvokeRequired)
            {
                _delSetSQLBrowseWork = SetSQLBrowserWorkingState;
                Invoke(_delSetSQLBrowseWork);
                return;
            }
            cmbMachines.Enabled = false;
            btnRefresh.Enabled = false;
            pnlSQLLoader.BringToFront();
            pnlSQLLoader.Visible = true;
        }

        /// <summary>
        /// Sets the SQL backup browse idle state.
        /// </summary>
        private void SetSQLBrowserIdleState()
        {
            if (InvokeRequired)
            {
                _delSetSQLBrowseIdel = SetSQLBrowserIdleState;
                Invoke(_delSetSQLBrowseIdel);
                return;
            }
            cmbMachines.Enabled = true;
            btnRefresh.Enabled = true;
            pnlSQLLoader.Visible = false;
        }

        #endregion

        #endregion

        #region furutre functionality

        private void FetchDatabases(bool bIsColdStorage = false, bool bForceRefresh = false)
        {
            if (!(_FetchDatabasesThread != null && _FetchDatabasesThread.IsAlive))
            {
                _FetchDatabasesThread = new System.Threading.Thread(() => { ThreadGetDatabases(bForceRefresh, bIsColdStorage); });
                _FetchDatabasesThread.Name = "GetDatabases";
                _FetchDatabasesThread.Start();
                SetSQLBrowserWorkingState();
            }
        }

        private void ThreadGetDatabases(bool bForceRefresh, bool bIsColdStorage)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
            try
            {
                try
                {
                    sqlbrowserManager.GetDatabasesToView(_UserInfo, bIsColdStorage);
                }
                catch (Exception)
                {
                    sqlbrowserManager.GetDatabasesToView(_UserInfo, bIsColdStorage);
                }
            }
            catch
            {
            }
        }

        private void PopulateDatabasesListView(ArrayList databases, bool bIsColdStorage)
        {
            object[] para = new object[2] { databases, bIsColdStorage };
            UpdateDatabasesListDel delgUpdateDBsList = new UpdateDatabasesListDel(ListDatabasesInView);
            BeginInvoke(delgUpdateDBsList, new Object[] { para });
        }

        private void ListDatabasesError(DalvoniaErrorCodes code)
        {
            ListDatabasesErrorDelegate delError = new ListDatabasesErrorDelegate(ListDatabasesErrorHandler);
            BeginInvoke(delError, new Object[] { code });
        }

        private void ListDatabasesErrorHandler(DalvoniaErrorCodes code)
        {
            SetSQLBrowserIdleState();

            if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"),
                                                    GHelper.GetResourceString("APP_TITLE"),
                                                    MessageBoxButtons.RetryCancel,
                                                    MessageBoxIcon.Hand,
                                                    MessageBoxDefaultButton.Button1))
            {

                FetchDatabases(_bSQLIsColdStorageCurrentPath, true);

            }
            else
            {
                this.Close();
            }

        }

        #endregion
    }
}

#endregion
