/*
 * Drives the restore dialog from sign-in to the first file listing. A custom or social login fills
 * the shared _UserInfo, and a worker thread then asks browserManager for the server URL. Its
 * completion handler stores the URL and starts a second thread that fetches the machine list.
 * UpdateMachines binds the machines to the combo box, and selecting a machine snapshots _UserInfo,
 * clears the path-hash listing cache and requests the root folder. Results and errors raised on
 * worker threads are posted to the UI thread with BeginInvoke before any control is touched, and
 * the state-switch methods marshal themselves with Invoke.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using Transitions;
using LanreNor;
using Dalvonia.CommonTypes;
using System.Resources;
using static QuavaNix.BrowserManage;
using QuavaNix.Restore;
using System.Net.WebSockets;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Any dialog result other than Cancel goes on to the server lookup, even when ExitCode
        /// reports an error; in that case _UserInfo keeps whatever it already held. On success the
        /// social user ID is stored as both user name and password, the same pairing UpdateMachines
        /// later sets for ADFS plans.
        /// </summary>
        private void btnFacebook_Click(object sender, EventArgs e)
        {
            // Created on first use so that Clear and the assignments below always have an object
            // to work on.
            if (_UserInfo == null)
                _UserInfo = new GetFilesAndFolders.UserInfo();

            Forms.SocialLogin.FacebookLogin fbLogin = new Forms.SocialLogin.FacebookLogin();

            if (fbLogin.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
            {
                if (fbLogin.ExitCode == DalvoniaErrorCodes.Common_ErrorNoError)
                {
                    _UserInfo.Clear();
                    _UserInfo.UserName = fbLogin.UserID;
                    _UserInfo.Password = fbLogin.UserID;
                    
                }
                // The panel is switched to its working state before GetServerURL starts the lookup
                // thread, so the inputs are locked while the request runs.
                SetAuthWorkingState();
                GetServerURL();
            }
            else
            {
                // A cancelled login dialog only re-enables the sign-in controls and starts no
                // request.
                SetAuthIdleState();
            }
        }

        /// <summary>
        /// Mirrors btnFacebook_Click with the Google dialog: a result other than Cancel always
        /// continues to the server lookup, and a clean exit code stores the user ID as both name
        /// and password.
        /// </summary>
        private void btnGoogleSignin_Click(object sender, EventArgs e)
        {
            if (_UserInfo == null)
                _UserInfo = new GetFilesAndFolders.UserInfo();

            Forms.SocialLogin.GoogleLogin googleLogin = new Forms.SocialLogin.GoogleLogin();

            if (googleLogin.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
            {
                if (googleLogin.ExitCode == DalvoniaErrorCodes.Common_ErrorNoError)
                {
                    _UserInfo.Clear();
                    _UserInfo.UserName = googleLogin.UserID;
                    _UserInfo.Password = googleLogin.UserID;
                    
                }

                SetAuthWorkingState();
                GetServerURL();
            }
            else
            {
                SetAuthIdleState();
            }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through Invoke, so
        /// the control changes in the else branch only ever run on the UI thread. It locks every
        /// sign-in input and social button, shows the loader, greys the login button and swaps in
        /// the disabled back image.
        /// </summary>
        private void SwitchToAuthenticationWorkingState()
        {
            try
            {
                if (this.InvokeRequired == true)
                {
                    // The marshalling delegate is created once and reused on later cross-thread
                    // calls.
                    if (_delSwichAuthWork == null)
                    {
                        _delSwichAuthWork = new SwitchToAuthenticationWorkingStateDelegate(SwitchToAuthenticationWorkingState);
                    }

                    // Invoke blocks the calling worker thread until the UI thread has applied the
                    // changes, so the caller knows the controls are locked when it continues.
                    this.Invoke(_delSwichAuthWork);
                }
                else
                {
                    ImgSignInLoaderRestore.Visible = true;
                    txtUserName.Enabled = false;
                    txtPassword.Enabled = false;
                    btnLogin.Enabled = false;
                    btnAuthBack.Enabled = false;
                    btnFacebook.Enabled = false;
                    btnGoogleSignin.Enabled = false;
                    btnLogin.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.DisabledButtonBackColor);
                    btnLogin.Cursor = Cursors.Default;
                    ImgSignInLoaderRestore.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.DisabledButtonBackColor);
                    btnAuthBack.Image = GHelper.GetResourceImage("IMG_BACK_DISABLED", this);
                    // AuthIdle records which of the two states the panel is in.
                    AuthIdle = false;
                }
            }
            catch (Exception FuncError)
            {
                // Failures are logged and swallowed, so a partly applied state change leaves the
                // remaining controls as they were.
                CoreStaticMembers.ologger.LogException(FuncError.Message, FuncError);
            }
        }



        /// <summary>
        /// The inverse of SwitchToAuthenticationWorkingState, marshalled the same way. It
        /// re-enables the inputs, hides the loader, restores the blue login button and hand cursor,
        /// and sets AuthIdle to true.
        /// </summary>
        private void SwitchToAuthenticationIdleState()
        {
            try
            {
                if (this.InvokeRequired == true)
                {
                    if (_delSwichAuthIdle == null)
                    {
                        _delSwichAuthIdle = new SwitchToAuthenticationIdleStateDelegate(SwitchToAuthenticationIdleState);
                    }

                    this.Invoke(_delSwichAuthIdle);
                }
                else
                {

                    txtUserName.Enabled = true;
                    txtPassword.Enabled = true;
                    btnAuthBack.Enabled = true;
                    btnLogin.Enabled = true;
                    btnFacebook.Enabled = true;
                    btnGoogleSignin.Enabled = true;
                    ImgSignInLoaderRestore.Visible = false;
                    btnLogin.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.ButtonBlueColor);
                    btnLogin.Cursor = Cursors.Hand;
                    // The back button shows the cancel image here, whatever its Tag value,
                    // replacing the IMG_BACK image set by InitializeAuthPanel.
                    btnAuthBack.Image = GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                    AuthIdle = true;
                }
            }
            catch (Exception FuncError)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(FuncError.Message, FuncError);
            }
        }

        private void lnkForgetPasswordRestore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The target is looked up by numeric link id through LinkBuilder, with an empty second
            // argument.
            LinkBuilder.GetInstance().GoLinkId(297, "");
        }

        #region Server URL & List Machines


        /// <summary>
        /// Handler named for the browserManager server-URL error event, which arrives on a worker
        /// thread. BeginInvoke queues ListMachinesErrorHandler on the UI thread without blocking
        /// the caller, so URL failures and machine-list failures share one error path.
        /// </summary>
        void browserManager_eventServerURLError(LanreNor.DalvoniaErrorCodes code)
        {
            LisMachinesErrorDelegate delListMachinesError = new LisMachinesErrorDelegate(ListMachinesErrorHandler);
            this.BeginInvoke(delListMachinesError, new object[] { code });
        }

        /// <summary>
        /// SQL counterpart of browserManager_eventServerURLError. The error code is passed to
        /// SQLListMachinesErrorHandler on the UI thread.
        /// </summary>
        void sqlbrowserManager_eventSQLServerURLError(LanreNor.DalvoniaErrorCodes code)
        {
            SQLListMachinesErrorDelegate delSQLListMachinesError = new SQLListMachinesErrorDelegate(SQLListMachinesErrorHandler);
            this.BeginInvoke(delSQLListMachinesError, new object[] { code });
        }

        /// <summary>
        /// Runs on the thread that raised the event. A null or empty URL is treated as a data-read
        /// failure and sent down the error path. Otherwise the URL is stored on the shared
        /// _UserInfo and the machine-list request is chained straight after, with no return to the
        /// UI thread in between.
        /// </summary>
        void browserManager_eventServerURLComplete(string serverURL)
        {
            if (string.IsNullOrEmpty(serverURL))
            {
                browserManager_eventServerURLError(LanreNor.DalvoniaErrorCodes.Cloud_ErrorDataReadFailed);
                return;
            }

            _UserInfo.Server = serverURL;
            GetMachines();
        }

        /// <summary>
        /// SQL counterpart: it applies the same empty-URL check, stores the URL the same way and
        /// chains GetSQLMachines.
        /// </summary>
        void sqlbrowserManager_eventSQLServerURLComplete(string serverURL)
        {
            if (string.IsNullOrEmpty(serverURL))
            {
                sqlbrowserManager_eventSQLServerURLError(LanreNor.DalvoniaErrorCodes.Cloud_ErrorDataReadFailed);
                return;
            }

            _UserInfo.Server = serverURL;
            GetSQLMachines();
        }

        #endregion

        #region Custom Login

        private void btnLogin_Click(object sender, EventArgs e)
        {
            AuthenticateUser();
        }

        /// <summary>
        /// Fills the sign-in panel's texts and images from resources and places the optional social
        /// login panel. Tag 0 marks the back button as "go back a page". UpdateMachines changes it
        /// to 1 when the account has no machines, and btnAuthBack_Click then closes the form
        /// instead.
        /// </summary>
        private void InitializeAuthPanel()
        {
            lblRestoreTitleAuth.Text = GHelper.GetResourceString("RESTORE_TITLE");

            lblSignIn.Text = GHelper.GetResourceString("IDS_SIGNIN_TO_DALVONIA");
            lblUserName.Text = GHelper.GetResourceString("EMAIL") + ":";
            lblPassword.Text = GHelper.GetResourceString("PASSWORD") + ":";
            btnLogin.Text = GHelper.GetResourceString("SIGN_IN");
            lnkForgetPasswordRestore.Text = GHelper.GetResourceString("FORGETPASS_DALVONIA");
            btnAuthBack.Visible = true;
            RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("BTN_BACK"));
            btnAuthBack.Tag = 0;
            btnAuthBack.Image = GHelper.GetResourceImage("IMG_BACK", this);
            btnAuthBack.Text = GHelper.GetResourceString("BTN_BACK");

            // The two leading spaces pad the caption away from the button image set below.
            btnFacebook.Text = "  " + GHelper.GetResourceString("IDS_FACEBOOK");
            btnGoogleSignin.Text = "  " + GHelper.GetResourceString("IDS_GPLUS");
            lblSocialMediaRestore.Text = GHelper.GetResourceString("IDS_SIGNIN_SOCIAL_INFO");
            btnFacebook.Image = GHelper.GetResourceImage("FB", this);
            btnGoogleSignin.Image = GHelper.GetResourceImage("GPLUS", this);
            ImgSignInLoaderRestore.Image = GHelper.GetResourceImage("SIGNIN_MINI_LOADER", this);

            if (Settings.GetInstance().AllowSocialLogin())
            {
                // The social panel sits directly under the credential controls and shares their
                // left edge.
                pnlSocialMediaRestore.Visible = true;
                pnlSocialMediaRestore.Top = panelAuthControls.Bottom;
                pnlSocialMediaRestore.Left = panelAuthControls.Left;
            }
            else
            {
                pnlSocialMediaRestore.Visible = false;
            }

            // Centres the label horizontally in panelAuth. For example, a 400 px panel and a 120
            // px label give Left = 200 - 60 = 140.
            lblSignIn.Left = (panelAuth.Width) / 2 - lblSignIn.Width / 2;
            LoadAuthenticationColors();
        }

        /// <summary>
        /// Tag is unboxed as int, so it must hold an int, as InitializeAuthPanel and UpdateMachines
        /// set it. With Tag 0 the button goes to PageResType when DB backup is enabled and to
        /// PageBrowse otherwise. Any other Tag value closes the form.
        /// </summary>
        private void btnAuthBack_Click(object sender, EventArgs e)
        {
            if ((int)btnAuthBack.Tag == 0)
            {
                if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
                {
                    GotoPage(Pages.PageResType);
                }
                else
                {
                    GotoPage(Pages.PageBrowse);
                }
            }
            else
            {
                Close();
            }
        }

        #endregion
        #region Browser Panel

        /// <summary>
        /// Sets up the browse page: captions, the tri-state check images, the icon list, the four
        /// list columns, layout of the link row and the machine selector, and the close button's
        /// role.
        /// </summary>
        private void InitializeBrowserViewPanel()
        {
            lblRestoreTitleBrowse.Text = GHelper.GetResourceString("RESTORE_TITLE");

            lblComputerName.Text = GHelper.GetResourceString("LBL_COMPUTER_NAME") + ":";
            btnRefresh.BackgroundImage = GHelper.GetResourceImage("BTN_REFRESH", this);
            lblNoItems.Text = GHelper.GetResourceString("ERR_NO_ITEMS_IN_VIEW");
            lblNoItems.Visible = false;
            ImgLoader.Image = GHelper.GetResourceImage("RESTORE_LOADER", this);
            lnkSelectAll.Text = GHelper.GetResourceString("SELECT_ALL");
            lnkClearAll.Text = GHelper.GetResourceString("CLEAR_ALL");
            btnSignInDiff.Text = GHelper.GetResourceString("RESTORE_DIFF_LOCATION");
            ImageList triStateImgList = GenerateCheckedTriStateImageList();
            myListView1.StateImageList = triStateImgList;
            btnRestoreViewNext.Image = GHelper.GetResourceImage("IMG_NEXT", this);
            btnRestoreViewNext.Text = GHelper.GetResourceString("BTN_NEXT");
            RestoreTip.SetToolTip(btnRestoreViewNext, GHelper.GetResourceString("BTN_NEXT"));
            RestoreTip.SetToolTip(btnRefresh, GHelper.GetResourceString("REFRESH"));

            // With DB backup enabled, the close button reads as Back. Otherwise it shows the
            // cancel image and the "later" caption.
            if (Settings.GetInstance()._OnlineSettings.IsDBBackupEnabled())
            {
                btnBrowserClose.Image = GHelper.GetResourceImage("IMG_BACK", this);
                btnBrowserClose.Text = GHelper.GetResourceString("BTN_BACK");
                RestoreTip.SetToolTip(btnBrowserClose, GHelper.GetResourceString("BTN_BACK"));
            }
            else
            {
                btnBrowserClose.Image = GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                btnBrowserClose.Text = GHelper.GetResourceString("ID_LATER");
                RestoreTip.SetToolTip(btnBrowserClose, GHelper.GetResourceString("ID_LATER"));
            }

            Image imgFolder = GHelper.GetResourceImage("FOLDER_ICON", this);
            Image imgFile = GHelper.GetResourceImage("FILE_ICON", this);
            Image imgdesktop = GHelper.GetResourceImage("DESKTOP_ICO_LIST", this);
            Image imgdocs = GHelper.GetResourceImage("DOCS_ICO_LIST", this);
            Image imgpics = GHelper.GetResourceImage("PIC_ICO_LIST", this);
            Image imgvids = GHelper.GetResourceImage("VID_ICO_LIST", this);
            Image imgmusic = GHelper.GetResourceImage("MUSIC_ICO_LIST", this);
            Image imgnetwork = GHelper.GetResourceImage("NET_ICO_LIST", this);
            Image imgColdStorage = GHelper.GetResourceImage("COLDSTORAGE_ICO_LIST", this);

            // The order of the images fixes their indices: folder 0, file 1, desktop 2, documents
            // 3, pictures 4, videos 5, music 6, network 7, cold storage 8. Inserting an image
            // earlier in the list shifts every later index.
            ImageList imlList = new ImageList();
            imlList.Images.Add(imgFolder); //0
            imlList.Images.Add(imgFile); //1

            imlList.Images.Add(imgdesktop);
            imlList.Images.Add(imgdocs);
            imlList.Images.Add(imgpics);
            imlList.Images.Add(imgvids);
            imlList.Images.Add(imgmusic);
            imlList.Images.Add(imgnetwork);
            imlList.Images.Add(imgColdStorage);

            // The icon edge length is derived from the horizontal DPI through GetBitmapOnDpi and
            // applied as both width and height.
            int iImgSize = GetBitmapOnDpi((int)DpiChecker.Instance(this).dpiHorizontalResolution);

            myListView1.SmallImageList = imlList;
            myListView1.SmallImageList.ImageSize = new System.Drawing.Size(iImgSize, iImgSize);

            myListView1.Columns.Clear();

            ColumnHeader clName = new ColumnHeader();
            clName.Name = "_Name";
            clName.Text = GHelper.GetResourceString("LISTVIEW_NAME_HEADER");
            clName.Width = 300;
            clName.TextAlign = HorizontalAlignment.Left;

            ColumnHeader clDate = new ColumnHeader();
            clDate.Name = "Date";
            clDate.Text = GHelper.GetResourceString("LISTVIEW_DATEMOD_HEADER");
            clDate.Width = 200;
            clDate.TextAlign = HorizontalAlignment.Left;

            ColumnHeader clSize = new ColumnHeader();
            clSize.Name = "_Size";
            clSize.Text = GHelper.GetResourceString("LISTVIEW_SIZE_HEADER");
            clSize.Width = 100;
            clSize.TextAlign = HorizontalAlignment.Left;

            // The fourth column is named _versions and has no header text.
            ColumnHeader clX = new ColumnHeader();
            clX.Name = "_versions";
            clX.Text = "";
            clX.Width = 150;
            clX.TextAlign = HorizontalAlignment.Left;
            myListView1.Columns.Add(clName);
            myListView1.Columns.Add(clDate);
            myListView1.Columns.Add(clSize);
            myListView1.Columns.Add(clX);

            // The links are laid out left to right from the list's edge: Clear All sits 5 px after
            // Select All, and the show-deleted check box sits 50 px after that.
            lnkSelectAll.Left = myListView1.Left;
            lnkClearAll.Left = lnkSelectAll.Right + 5;
            ckbShowDeleted.Left = lnkClearAll.Right + 50;
            ckbShowDeleted.CheckState = CheckState.Unchecked;
            ckbShowDeleted.Text = GHelper.GetResourceString("IDS_SHOW_DELETED_RESTORE");

            imgLeftCrumb.Image = GHelper.GetResourceImage("rLeft", this);
            imgLeftCrumb.SizeMode = PictureBoxSizeMode.Zoom;

            ImgRightBar.Image = GHelper.GetResourceImage("rRight", this);
            ImgRightBar.SizeMode = PictureBoxSizeMode.Zoom;
            MachinesCBox.Left = lblComputerName.Right + 2;
            btnRefresh.Left = MachinesCBox.Right + 2;
            btnSignInDiff.Visible = Settings.GetInstance().AllowRestoreFromDifferentAccount();

            // Scroll bars are shown in netbook mode or when the form's height or width was
            // adjusted.
            if (_bIsNetBookMode || _FormHeightAdjusted || _FormWidthAdjusted)
                ShowScrollBars();

            // set col widths
            myListView1.Columns[0].Width = 300;
            myListView1.Columns[1].Width = 200;
            myListView1.Columns[2].Width = 75;
            myListView1.Columns[3].Width = 100;
            LoadBrowseColors();
        }

        /// <summary>
        /// Reapplies only the different-account setting each time the panel is loaded.
        /// </summary>
        private void LoadBrowsePanel()
        {
            btnSignInDiff.Visible = Settings.GetInstance().AllowRestoreFromDifferentAccount();
        }

        /// <summary>
        /// At most one server-URL request thread is kept: a live earlier one is aborted, and Join
        /// blocks the caller until it has ended, before a new one starts. The URL comes back
        /// through browserManager's events, not as a return value.
        /// </summary>
        private void GetServerURL()
        {
            SetBrowserWorkingState();
            // abort previous thread
            if (_ServerURLThread != null && _ServerURLThread.IsAlive)
            {
                _ServerURLThread.Abort();
                _ServerURLThread.Join();
            }
            // The lambda reads _UserInfo when the thread runs, so it picks up the credentials
            // stored just before the call.
            _ServerURLThread = new Thread(new ThreadStart(() =>
                   {
                        browserManager.GetServerURL(_UserInfo);
                   }
            ));

            _ServerURLThread.Name = "GetServerURL";
            _ServerURLThread.Start();
        }

        /// <summary>
        /// Same single-thread pattern as GetServerURL for the machine list. Results come back
        /// through PopulateMachineListView or PopulateMachinesError, which marshal to the UI
        /// thread.
        /// </summary>
        private void GetMachines()
        {
            SetBrowserWorkingState();
            // abort previous thread
            if (_GetMachinesThread != null && _GetMachinesThread.IsAlive)
            {
                _GetMachinesThread.Abort();
                _GetMachinesThread.Join();
            }

            _GetMachinesThread = new Thread(new ThreadStart(() =>
                {
                    browserManager.GetMachinesList(_UserInfo);

                }));

            _GetMachinesThread.Name = "GetMachines";
            _GetMachinesThread.Start();
        }



        /// <summary>
        /// Handles combo box changes and is also called directly by UpdateMachines with null
        /// arguments. Only a 32-character selected value is treated as a device GUID; any other
        /// length returns the browser to idle. A null SelectedValue throws in ToString, which the
        /// outer catch also turns into the idle state.
        /// </summary>
        private void MachineSelectionChanged(object senders, EventArgs args)
        {
            try
            {
                string deviceGuid = MachinesCBox.SelectedValue.ToString();

                if (deviceGuid.Length == 32)
                {
                    try
                    {
                        // On a miss, TryGetValue sets _CurrentMachine to its default value rather
                        // than leaving the earlier machine in place.
                        _machinesList.TryGetValue(deviceGuid, out _CurrentMachine);
                    }
                    catch (Exception)
                    {

                    }
                    SetBrowserWorkingState();
                    _UserInfo.GUID = deviceGuid;
                    _UserInfo.MachineFlags = _CurrentMachine.MachineFlags;
                    _UserInfo.MachineStatus = _CurrentMachine.MachineStatus;

                    // The snapshot is taken after the GUID, flags and status are set, so
                    // ListMachinesErrorHandler can roll _UserInfo back to this point.
                    _OriginalUserInfo = new GetFilesAndFolders.UserInfo(_UserInfo);
                    // Cache keys are path hashes only, so without clearing, the same path on a
                    // newly chosen machine would show the previous machine's listing.
                    _BrowserCache.Clear();
                    // Browsing restarts at the empty root path, outside cold storage, with a
                    // forced refresh. The arguments follow the same order ListFilesErrorHandler
                    // uses for its retry.
                    FetchViewFiles("", false, true);

                }
                else
                {
                    SetBrowserIdleState();
                }
            }
            catch (Exception)
            {
                SetBrowserIdleState();
            }
        }

        /// <summary>
        /// Runs on the UI thread through PopulateFilesListView. args is the packed array [ArrayList
        /// files, string path, bool cold storage], read in that order. A non-empty listing is
        /// cached under its path hash, even when it came from the cache. An empty listing is not
        /// cached, so the next visit queries again.
        /// </summary>
        private void ListFilesInView(object[] args)
        {
            ArrayList arFiles = (ArrayList)args[0];
            string sPath = (string)args[1];
            bool bIsColdStorage = (bool)args[2];

            myListView1.Items.Clear();

            if ((arFiles.Count > 0))
            {
                // check the cache
                ulong pathHash = Platform.ComputeHash(sPath);

                // Caching failures are swallowed so that the listing is still displayed.
                try
                {
                    CacheItems CacheIt = new CacheItems();
                    CacheIt.FolderPath = sPath;
                    CacheIt.files = arFiles;
                    _BrowserCache[pathHash] = CacheIt;

                }
                catch (Exception)
                {
                }


                myListView1.BeginUpdate();

                foreach (Files item in arFiles)
                {
                    AddItemstoList(item, sPath);
                }
                myListView1.EndUpdate();
                // Columns 1 to 3 are fitted to their content whenever a row's third cell, under
                // the size header, is non-empty.
                foreach (ListViewItem item in myListView1.Items)
                {
                    if (item.SubItems[2].Text != "")
                    {
                        myListView1.Columns[1].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                        myListView1.Columns[2].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                        myListView1.Columns[3].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                    }
                }

                // Without an earlier choice, the list sorts ascending on column 0. An existing
                // sort column and order are kept, so the user's sort survives navigation.
                if (sorting == SortOrder.None)
                {
                    sorting = SortOrder.Ascending;
                }

                if (sortColumn == -1)
                {
                    sortColumn = 0;
                }

                // A previous sort thread gets up to 5000 ms to finish before it is aborted.
                if (_tsortThread != null && _tsortThread.IsAlive)
                {
                    if (_tsortThread.Join(5000) == false)
                    {
                        _tsortThread.Abort();
                    }
                }


                // The sort thread immediately invokes back onto the UI thread. Because the UI
                // thread is busy in this handler, ForceSort runs only after this method returns
                // and the list is filled.
                _tsortThread = new Thread(new ThreadStart(ForceSortThread)); // sort
                _tsortThread.Start();
            }

            // The path and cold-storage flag are recorded even for an empty listing, because
            // ListFilesErrorHandler retries with them.
            _sCurrentParentPath = sPath;
            _bIsColdStorageCurrentPath = bIsColdStorage;
            SetBrowserIdleState();

            if (arFiles.Count > 0)
            {
                lblNoItems.Visible = false;

            }
            else
            {
                lblNoItems.Visible = true;

            }

            txtPath = _sCurrentParentPath;
            makeNavButtons();

            // Only the first listing after sign-in, while still on the auth page, moves the page
            // forward. It goes to PageResType when MSSQL is installed, restore is enabled and a
            // machine list exists, and to PageBrowse otherwise. Later listings leave the page
            // alone.
            if (_CurrentPage == Pages.PageAuth)
            {
                if (LanreNor.MSSQLVerifier.IsMSSQLInstalled() == true &&
                    Settings.GetInstance()._OnlineSettings.IsRestoreEnabled() == true &&
                    _machinesList != null)
                {
                    GotoPage(Pages.PageResType);
                }
                else
                {
                    GotoPage(Pages.PageBrowse);
                }
            }
        }

        /// <summary>
        /// Worker-thread entry that re-enters itself on the UI thread through Invoke, so ForceSort
        /// always runs there.
        /// </summary>
        private void ForceSortThread()
        {

            if (this.InvokeRequired == true)
            {
                this.Invoke(new ForceSortDelegate(ForceSortThread));
                return;
            }


            this.ForceSort(sortColumn, sorting);
        }

        /// <summary>
        /// BeginInvoke spreads its object array over the delegate's parameters. ListFilesInView
        /// takes one object[], so the three values are packed into args and then wrapped again. The
        /// outer array has a single element, {args}, which arrives whole as the parameter.
        /// </summary>
        private void PopulateFilesListView(ArrayList files, string sPath, bool bIsColdStorage)
        {
            object[] args = new object[3] { files, sPath, bIsColdStorage };
            UpdateFilesListDel delListFilesInView = new UpdateFilesListDel(ListFilesInView);
            this.BeginInvoke(delListFilesInView, new object[] { args });
        }

        /// <summary>
        /// Runs on the UI thread through PopulateMachineListView. For an empty list on an ADFS plan
        /// whose password differs from the user name, the password is set to the user name and the
        /// request is retried once; the retry cannot loop, because the condition is then false.
        /// Otherwise the back button becomes "later" with Tag 1, which closes the form, and the
        /// user returns to sign-in with a message.
        /// </summary>
        private void UpdateMachines(List<MachineItem> Machines, PlanInfo PlanInfo)
        {
            if (Machines.Count == 0)
            {
                if (PlanInfo != null)
                {
                    _UserInfo.PlanInfo = PlanInfo;
                    // handle adfs logins
                    if (PlanInfo.IsADFS == true && _UserInfo.Password != _UserInfo.UserName)
                    {
                        _UserInfo.Password = _UserInfo.UserName;
                        _GetMachinesThread = new Thread(new ThreadStart(() =>
                        {
                            browserManager.GetMachinesList(_UserInfo);
                        }));
                        _GetMachinesThread.Name = "ListMachines";
                        _GetMachinesThread.Start();
                        return;
                    }
                }

                btnAuthBack.Image = GHelper.GetResourceImage("CANCEL_UI_BUTTON", this);
                btnAuthBack.Text = GHelper.GetResourceString("ID_LATER");
                RestoreTip.SetToolTip(btnAuthBack, GHelper.GetResourceString("ID_LATER"));
                btnAuthBack.Tag = 1;
                SetAuthIdleState();
                GotoPage(Pages.PageAuth);

                GHelper.GMessageBox(GHelper.GetResourceString("ERR_NO_MACHINES"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return;
            }

            // Removing the handler before adding it keeps at most one subscription across repeated
            // calls, and it stays detached while DataSource, DisplayMember and ValueMember are
            // bound.
            MachinesCBox.SelectedValueChanged -= new EventHandler(MachineSelectionChanged);

            MachinesCBox.DataSource = Machines;
            MachinesCBox.DisplayMember = "MachineName";
            MachinesCBox.ValueMember = "MachineGUID";

            MachinesCBox.SelectedValueChanged += new EventHandler(MachineSelectionChanged);

            // A previously used machine is reselected by case-insensitive GUID match; if none
            // matches, the selection made by binding stays. Otherwise the first item is chosen,
            // and Items[0] exists because Count was checked above.
            if (!string.IsNullOrEmpty(_UserInfo.GUID))
            {
                foreach (var item in MachinesCBox.Items)
                {
                    MachineItem comboItem = (MachineItem)item;
                    if (string.Compare(_UserInfo.GUID, comboItem.MachineGUID, true) == 0)
                    {
                        MachinesCBox.SelectedItem = item;
                        break;
                    }
                }
            }
            else
            {
                MachinesCBox.SelectedItem = MachinesCBox.Items[0];
            }

            // The lookup dictionary is rebuilt. A duplicate GUID makes Add throw and is skipped,
            // so the first machine with that GUID is kept.
            _machinesList.Clear();
            foreach (MachineItem MachineItem in Machines)
            {
                try
                {
                    _machinesList.Add(MachineItem.MachineGUID, MachineItem);

                }
                catch
                {
                }
            }
            // Called explicitly so that the listing starts even when the bound selection did not
            // change.
            MachineSelectionChanged(this, null);
        }

        /// <summary>
        /// Restores _UserInfo from the snapshot taken at machine selection, discarding changes made
        /// by the failed attempt. Account-state errors show their message and return to the sign-in
        /// page. Any other code offers Retry: on the browse page it refetches machines, and
        /// elsewhere it signs in again. Cancel goes back to sign-in.
        /// </summary>
        private void ListMachinesErrorHandler(LanreNor.DalvoniaErrorCodes code)
        {
            SetBrowserIdleState();
            _UserInfo = new GetFilesAndFolders.UserInfo(_OriginalUserInfo);

            switch (code)
            {
                case LanreNor.DalvoniaErrorCodes.Cloud_ErrorLogin:
                case LanreNor.DalvoniaErrorCodes.Cloud_AccountInactive:
                case LanreNor.DalvoniaErrorCodes.Cloud_ErrorWrongCredentials:
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_AUTHENTICATION"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case LanreNor.DalvoniaErrorCodes.Cloud_AccountBlocked:
                    GHelper.GMessageBox(GHelper.GetResourceString("IDS_USER_BLOCKED"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case LanreNor.DalvoniaErrorCodes.Cloud_AccountExpired:
                    AccountExpiredMessage accmsg = new AccountExpiredMessage() { ShowInTaskbar = true, StartPosition = FormStartPosition.CenterScreen };
                    accmsg.ShowDialog();
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case LanreNor.DalvoniaErrorCodes.Cloud_AccountSuspended:
                case LanreNor.DalvoniaErrorCodes.Cloud_AccountSuspended2:
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_ONLINE_ACCOUNT_SUSPENDED"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case DalvoniaErrorCodes.Cloud_ErrorPlanNotMatch:
                    GHelper.GMessageBox(GHelper.GetResourceString("IDS_SEARCH_ONLY_USER_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                case LanreNor.DalvoniaErrorCodes.Cloud_StatusAccountBlockedIpAddress:
                    GHelper.GMessageBox(GHelper.GetResourceString("IDS_STATUS_ACCOUNT_BLOCKED_IP_ADDRESS"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SetAuthIdleState();
                    GotoPage(Pages.PageAuth);
                    break;
                default:
                    if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error))
                    {
                        if (_CurrentPage == Pages.PageBrowse)
                        {
                            GetMachines();
                            return;
                        }

                        AuthenticateUser();
                        return;

                    }
                    else
                    {
                        SetAuthIdleState();
                        GotoPage(Pages.PageAuth);
                        break;
                    }
            }
        }

        /// <summary>
        /// Retry refetches the current path and cold-storage flag with a forced refresh. Cancel
        /// closes the whole form, not just the page.
        /// </summary>
        private void ListFilesErrorHandler(LanreNor.DalvoniaErrorCodes code)
        {
            SetBrowserIdleState();
            if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error))
            {
                FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
            }
            else
            {
                Close();
            }
        }


        /// <summary>
        /// Posts the file-list error to the UI thread without blocking the worker that reported it.
        /// </summary>
        private void ListFilesError(LanreNor.DalvoniaErrorCodes code)
        {
            ListFilesErrorDelegate delListFilesError = new ListFilesErrorDelegate(ListFilesErrorHandler);
            this.BeginInvoke(delListFilesError, new object[] { code });
        }

        /// <summary>
        /// Routes machine-list failures into the same handler that server-URL errors use.
        /// </summary>
        private void PopulateMachinesError(LanreNor.DalvoniaErrorCodes code)
        {
            LisMachinesErrorDelegate delListMachinesError = new LisMachinesErrorDelegate(ListMachinesErrorHandler);
            this.BeginInvoke(delListMachinesError, new object[] { code });
        }

        /// <summary>
        /// Posts the machine list and plan details to UpdateMachines on the UI thread; BeginInvoke
        /// returns immediately, so the worker is not held up.
        /// </summary>
        private void PopulateMachineListView(List<MachineItem> Machines, PlanInfo PlanInfo)
        {
            UpdateMachinesListDel delListMachines = new UpdateMachinesListDel(UpdateMachines);
            this.BeginInvoke(delListMachines, new object[] { Machines, PlanInfo });
        }

        /// <summary>
        /// Thread body for loading one folder. The thread culture is set to the invariant culture.
        /// Trailing slashes are trimmed before hashing, so "Docs\Work/" and "Docs\Work" share one
        /// cache key. A cached, non-null entry is shown directly; otherwise browserManager is
        /// asked, and it reports back through its callbacks. Any exception during the cache lookup
        /// falls back to the server, and a second failure is swallowed.
        /// </summary>
        private void ThreadGetFiles(string PathtoBrowse, bool bForceRefresh, bool bIsColdStorage)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);
            PathtoBrowse = PathtoBrowse.TrimEnd(new char[] { '/', '\\' });
            ulong pathHash = Platform.ComputeHash(PathtoBrowse);

            try
            {
                try
                {
                    if (!bForceRefresh && _BrowserCache.ContainsKey(pathHash))
                    {
                        CacheItems CacheIt = _BrowserCache[pathHash];

                        if (CacheIt != null)
                        {
                            PopulateFilesListView(CacheIt.files, PathtoBrowse, bIsColdStorage);
                        }
                    }
                    else
                    {
                        browserManager.GetFilesToView(_UserInfo, PathtoBrowse, bIsColdStorage, _CurrentMachine.isMobile());
                    }
                }
                catch (Exception)
                {
                    browserManager.GetFilesToView(_UserInfo, PathtoBrowse, bIsColdStorage, _CurrentMachine.isMobile());
                }
            }
            catch
            {
            }
        }



        /// <summary>
        /// Unlike the auth state switches, this creates a new marshalling delegate on every
        /// cross-thread call. It locks machine selection, navigation, refresh, Next and the select
        /// links while the loader panel is shown.
        /// </summary>
        private void SetBrowserWorkingState()
        {
            if (this.InvokeRequired == true)
            {
                _delSetBrowseWork = new SetBrowserWorkingStateDelegate(SetBrowserWorkingState);
                this.Invoke(_delSetBrowseWork);
            }
            else
            {
                btnRestoreViewNext.Enabled = false;
                lblNoItems.Visible = false;
                MachinesCBox.Enabled = false;
                panelNavServer.Enabled = false;
                btnRefresh.Enabled = false;
                pnlSettingsLoader.Visible = true;
                btnSignInDiff.Enabled = false;
                btnSignInDiff.BackColor = Dalvonia.Theme.ThemeLoader.GetColor(Dalvonia.Theme.ColorIds.DisabledButtonBackColor);
                lnkSelectAll.Enabled = false;
                lnkClearAll.Enabled = false;
            }
        }

        #endregion
    }
}
