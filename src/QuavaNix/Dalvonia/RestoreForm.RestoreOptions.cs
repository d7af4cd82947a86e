/*
 * Drives the restore-options page of the restore wizard. It sets the page's defaults and localized
 * texts, and it keeps dependent controls enabled or disabled as the user toggles options. On Next
 * it checks the destination, the hybrid folder and the original drives before it builds a
 * RestoreOptions and a RestoreWorkers. The Next handler collects either the checked list-view
 * items or the single selected file version into a dictionary keyed by the machine GUID, switches
 * to the progress page, and hands the dictionary to StartPopulation on a new thread.
 * ValidateOriginalPath and IsAllDrivesExist map remote item paths to local ones and confirm that
 * they can be reached; failures are reported through ShowOriginalDestinationRootError. State is
 * shared through form fields such as _restoreWorker, _sCurrentParentPath, _fileVersion and the
 * hybrid credential fields loaded by IntializeRestoreOptionsPanel.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using DalvoniaListViewLib;
using System.Globalization;
using System.Threading;
using Dalvonia.CommonTypes;
using LanreNor;
using Transitions;

using System.Security.AccessControl;
using System.Security.Principal;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        /// <summary>
        /// Toggles the replace-options panel between a height of 0 and 300 with a 300 ms
        /// ease-in-ease-out transition. The panel's Tag string, "Expanded" or "Collapsed", is the
        /// only record of its state, so each branch must update it or the next click would go the
        /// wrong way.
        /// </summary>
        private void btnRestoreOptionExpand_Click(object sender, EventArgs e)
        {
            // A fresh transition is built on each click, and each branch adds a single Height
            // target before running it.
            Transition opacityAppear = new Transition(new TransitionType_EaseInEaseOut(300));

            if ((string)panelResOptReplaceExpandable.Tag == "Expanded")
            {
                //collapse.
                btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceImage("EXPAND_CONTROL", this);
                opacityAppear.add(panelResOptReplaceExpandable, "Height", 0);
                opacityAppear.run();
                panelResOptReplaceExpandable.Tag = "Collapsed";
                // With AutoSize off, the form keeps its own size instead of resizing to its
                // contents while the panel height changes.
                AutoSize = false;
            }
            else
            {
                //expand.
                btnRestoreOptionExpand.Image = (Image)GHelper.GetResourceImage("COLLAPSE_CONTROL", this);
                opacityAppear.add(panelResOptReplaceExpandable, "Height", 300);
                opacityAppear.run();
                panelResOptReplaceExpandable.Tag = "Expanded";
                AutoSize = false;
            }
        }

        /// <summary>
        /// Puts the page into its default state: restore to the original location, replace only
        /// newer files, date range off, and the hybrid path taken from settings. It also loads the
        /// localized texts and lays out the dependent controls. The Tag must read "Collapsed" to
        /// match the height of 0, because btnRestoreOptionExpand_Click reads the Tag to choose
        /// whether to expand or collapse.
        /// </summary>
        private void IntializeRestoreOptionsPanel()
        {
            panelResOptReplaceExpandable.Height = btnRestoreOptionExpand.Height;
            btnRestoreOptionExpand.Image = GHelper.GetResourceImage("EXPAND_CONTROL", this);
            panelResOptReplaceExpandable.Tag = "Collapsed";
            panelResOptReplaceExpandable.Height = 0;

            //initialize
            rbRestoreOriginal.Checked = true;
            // The alternate-location text box and Browse button start disabled because the
            // original location is selected; rbRestoreOriginalCheckChanged enables them again.
            rbRestoreAlternateLocation.Checked = false;
            txtBoxAlteranteLoc.Enabled = false;

            btnBrowse.Enabled = false;
            // By convention on this page, disabled buttons get the hover-border color and enabled
            // ones get the base-border color; the radio and hybrid handlers follow the same rule.
            btnBrowse.BackColor = Theme.ThemeLoader.GetColor(Theme.ColorIds.Button_Hover_Border);

            rbNewOnly.Checked = true;
            rbDontReplace.Checked = false;
            rbAlwaysReplace.Checked = false;

            ckbEnableDateRange.Checked = false;
            // Both From and To start checked but disabled, so switching the range on in
            // ckbEnableDateRange_CheckedChanged enables both date pickers at once.
            ckbRangeFrom.Checked = true;
            ckbRangeTo.Checked = true;
            ckbRangeFrom.Enabled = false;
            ckbRangeTo.Enabled = false;

            rdbUseLastBackupDate.Enabled = false;
            rdbUseLastModDate.Enabled = false;

            // MaxDate is fixed to the moment this method runs, which blocks choosing future dates.
            dateTimePickFrom.MaxDate = DateTime.Now;
            dateTimePickTo.MaxDate = DateTime.Now;
            dateTimePickFrom.Enabled = false;
            dateTimePickTo.Enabled = false;

            //Set the control images and text.
            lblRestoreOptionsTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            LblRestoreOptions.Text = GHelper.GetResourceString("RESTORE_OPTIONS_TITLE");

            lblRestoreLocation.Text = GHelper.GetResourceString("RESTORE_LOCATION_TITLE");
            rbRestoreOriginal.Text = GHelper.GetResourceString("RESTORE_TO_ORG_RB");
            rbRestoreAlternateLocation.Text = GHelper.GetResourceString("RESTORE_TO_ALT_RB");
            btnBrowse.Text = GHelper.GetResourceString("RESTORE_BTN_BROWSE");

            lblReplaceOptions.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_TITLE");
            lblReplaceFileInfo.Text = GHelper.GetResourceString("RESTORE_REPLACE_FILE_OPTIONS_INFO");
            rbNewOnly.Text = GHelper.GetResourceString("RESTORE_REPLACE_NEWER_RB");
            rbDontReplace.Text = GHelper.GetResourceString("RESTORE_DONT_REPLACE_RB");
            rbAlwaysReplace.Text = GHelper.GetResourceString("RESTORE_ALWAYS_REPLACE_RB");

            //Load the common controls
            btnRestoreOptionsBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
            btnRestoreOptionsBack.Text = GHelper.GetResourceString("BTN_BACK");
            RestoreTip.SetToolTip(btnRestoreOptionsBack, GHelper.GetResourceString("BTN_BACK"));

            btnRestoreOptionsNext.Text = GHelper.GetResourceString("BTN_NEXT");
            RestoreTip.SetToolTip(btnRestoreOptionsNext, GHelper.GetResourceString("BTN_NEXT"));
            btnRestoreOptionsNext.Image = (Image)GHelper.GetResourceImage("IMG_NEXT", this);

            ckbMultiThread.Text = GHelper.GetResourceString("IDS_MULTITHREAD_DOWNLOAD");
            lblDateRangeTitle.Text = GHelper.GetResourceString("IDS_RESTORE_RANGE");
            ckbEnableDateRange.Text = GHelper.GetResourceString("IDS_ENABLE_RESTORE_RANGE");
            
            rdbUseLastBackupDate.Text = GHelper.GetResourceString("IDS_RESTORE_USE_BACKUP_DATE");
            rdbUseLastModDate.Text = GHelper.GetResourceString("IDS_RESTORE_USE_MOD_DATE");

            ckbRangeFrom.Text = GHelper.GetResourceString("FROM");
            ckbRangeTo.Text = GHelper.GetResourceString("TO");

            //Hybrid section
            ckbResOptHybrid.Text = GHelper.GetResourceString("IDS_HYBRID_LOCATION");
            btnHybridChange.Text = GHelper.GetResourceString("LINK_CHANGE");
            // The configured hybrid folder is shown only when hybrid backup is enabled in
            // settings; otherwise the box starts empty.
            txtResOptHybridPath.Text = Settings.GetInstance()._Configurations.EnbaleHybridBackup ? Settings.GetInstance()._Configurations.HybridBackupFolder : "";

            // Fits the path box between the check box and the Change button. For example, with a
            // check box Right of 100 and a button Left of 300, the box gets Left 102 and Width
            // 194, leaving a 4-pixel gap before the button.
            txtResOptHybridPath.Left = ckbResOptHybrid.Right + 2;
            txtResOptHybridPath.Width = btnHybridChange.Left - ckbResOptHybrid.Right - 6;

            // The hybrid credentials are copied into fields so the Next handler can connect to a
            // password-protected hybrid location without reading settings again.
            sRestoreHybridCredentialsEnabled = Settings.GetInstance()._Configurations.EnabledHybridPasswordProtection;
            sRestoreHybridCredentialsUsername = Settings.GetInstance()._Configurations.HybridPasswordProtectionUserName;
            sRestoreHybridCredentialsPassword = Settings.GetInstance()._Configurations.HybridPasswordProtectionPassword;

            ckbResOptHybrid.Checked = false;
            // The hybrid check box ends up checked only when hybrid backup is enabled and a folder
            // is configured; an enabled setting with an empty folder leaves it unchecked.
            if (Settings.GetInstance()._Configurations.EnbaleHybridBackup)
            {
                ckbResOptHybrid.Checked = string.IsNullOrEmpty(Settings.GetInstance()._Configurations.HybridBackupFolder) ? false : true;
            }
            btnHybridChange.Enabled = ckbResOptHybrid.Checked;
            btnHybridChange.BackColor = btnHybridChange.Enabled ? Theme.ThemeLoader.GetColor(Theme.ColorIds.Button_BaseBorder) : Theme.ThemeLoader.GetColor(Theme.ColorIds.Button_Hover_Border);
            
            //move with the container to center positions.
            dateTimePickFrom.Left = ckbRangeFrom.Right + 1;
            ckbRangeTo.Left = dateTimePickFrom.Right + 20;
            dateTimePickTo.Left = ckbRangeTo.Right + 1;

            btnBrowse.Top = txtBoxAlteranteLoc.Top;

            // Colors are applied last, once every control's enabled state has been set.
            LoadOptionsColors();
        }

        private void btnRestoreOptionsBack_Click(object sender, EventArgs e)
        {
            // Back returns to the browse page without building any options or worker.
            GotoPage(Pages.PageBrowse);
        }


        /// <summary>
        /// Shows the drive-not-found warning for a path. When called off the UI thread, it
        /// re-enters itself through Invoke, which blocks the caller until the message box is
        /// closed. The delegate is created once and cached in _delRootError.
        /// </summary>
        private void ShowOriginalDestinationRootError(string RootDrive)
        {
            if (InvokeRequired)
            {
                if (_delRootError == null)
                {
                    _delRootError = new ShowOriginalDestinationRootErrorDelegate(ShowOriginalDestinationRootError);
                }
                Invoke(_delRootError, new object[] { RootDrive });
            }
            else
            {
                // Shortens the path to its root when the root has more than one character, so
                // "D:\Data\x" is reported as "D:\". A root of "" or "\" keeps the full path in the
                // message.
                string sPathRoot = Path.GetPathRoot(RootDrive);
                if (!string.IsNullOrEmpty(sPathRoot) && sPathRoot.Length > 1)
                {
                    RootDrive = sPathRoot;
                }
                GHelper.GMessageBox(string.Format(GHelper.GetResourceString("IDS_ERR_RESTORE_DRIVE_NOT_FOUND"), RootDrive), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Maps a remote item path to its local path and checks that the destination can be
        /// reached. It strips a leading "Cold Storage" or "Storage" segment, then a "NETWORK"
        /// segment, each with the separator after it; for example, "Cold Storage/C/Users" becomes
        /// "C/Users". It returns false when no local mapping exists, when a local drive is not
        /// ready or cannot be queried, when a UNC root cannot be created, or when a mapped drive
        /// cannot be reconnected. In each of these cases LocalPath names the failing root or path
        /// for the caller's message.
        /// </summary>
        private bool ValidateOriginalPath(string RemotePath, out string LocalPath)
        {
            // bResult is never set to true; every failure path returns it, and every success path
            // returns true directly.
            bool bResult = false;

            //remove the first step of cold storage
            if (RemotePath.StartsWith("Cold Storage"))
            {
                RemotePath = RemotePath.Remove(0, "Cold Storage".Length);
                if (!string.IsNullOrEmpty(RemotePath))
                {
                    RemotePath = RemotePath.Remove(0, 1);//remove and slash
                }
            }
            else if (RemotePath.StartsWith("Storage"))
            {
                RemotePath = RemotePath.Remove(0, "Storage".Length);
                if (!string.IsNullOrEmpty(RemotePath))
                {
                    RemotePath = RemotePath.Remove(0, 1);//remove and slash
                }
            }
            //now we may have network
            if (RemotePath.StartsWith("NETWORK"))
            {
                RemotePath = RemotePath.Replace("NETWORK", "");
                if (!string.IsNullOrEmpty(RemotePath))
                {
                    RemotePath = RemotePath.Remove(0, 1);//remove and slash
                }
            }

            // An empty path here means the item was the storage container itself, so there is no
            // local location to check and the call succeeds with an empty LocalPath.
            if (string.IsNullOrEmpty(RemotePath))
            {
                //this mean that our root is located in the storage location or the service is running in a cold storage 
                LocalPath = string.Empty;
                return true;
            }

            string currentLocalPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(RemotePath);
            if (string.IsNullOrEmpty(currentLocalPath))
            {
                LocalPath = string.Empty;
                return bResult;
            }

            // For local drives only readiness is checked. A drive that is not ready, or a root
            // that makes DriveInfo throw, is reported through its root, such as "E:\".
            if (VerifyRestoreRequirements.IsLocalDrive(currentLocalPath))
            {
                string sRoot = Path.GetPathRoot(currentLocalPath);
                try
                {
                    DriveInfo drive = new DriveInfo(sRoot);
                    if (!drive.IsReady)
                    {
                        LocalPath = sRoot;
                        return bResult;
                    }
                }
                catch (Exception)
                {
                    LocalPath = sRoot;
                    return bResult;
                }
            }
            else
            {
                string strTempPath;
                // For a UNC path, the share root (for example "\\host\share" for
                // "\\host\share\dir") is checked and created if missing. A creation failure is
                // logged and reported through that root.
                if (SharedWin32.PathIsUNC(currentLocalPath))
                {
                    strTempPath = Path.GetPathRoot(currentLocalPath);
                    if (string.IsNullOrEmpty(strTempPath))
                    {
                        strTempPath = currentLocalPath;
                    }
                    if (!Directory.Exists(strTempPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(strTempPath);
                        }
                        catch (Exception e)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to verify UNC destination: " + strTempPath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);

                            LocalPath = strTempPath;
                            return bResult;
                        }
                    }
                    LocalPath = currentLocalPath;
                    return true;
                }

                // Any other non-local path, such as a mapped drive, has its parent directory
                // passed to TryReconnectDrive. An exception from that call is logged and treated
                // the same as a failed reconnect.
                strTempPath = Path.GetDirectoryName(currentLocalPath);
                if (string.IsNullOrEmpty(strTempPath))
                {
                    strTempPath = currentLocalPath;
                }

                try
                {
                    strTempPath = PathHelper.AddBS(strTempPath);
                    if (!VerifyRestoreRequirements.TryReconnectDrive(strTempPath))
                    {
                        LocalPath = currentLocalPath;
                        return bResult;
                    }
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + currentLocalPath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + e.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Error);

                    LocalPath = currentLocalPath;
                    return bResult;
                }
            }

            // Reached for a ready local drive or a successfully reconnected non-UNC path.
            LocalPath = currentLocalPath;
            return true;
        }

        /// <summary>
        /// Checks every original destination before a restore to the original location. At the top
        /// level (no current parent path), it validates each checked item except the "NETWORK",
        /// "Cold Storage" and "Storage" containers, which are matched case-insensitively. Inside a
        /// folder, it validates only the parent path. It stops at the first failure, shows the
        /// error and returns false.
        /// </summary>
        private bool IsAllDrivesExist()
        {
            if (string.IsNullOrEmpty(_sCurrentParentPath))
            {
                foreach (MyListViewItem myItem in _ThisForm.myListView1.Items)
                {
                    if (myItem.CheckState == CheckState.Checked && string.Compare(myItem.ItemPath, "NETWORK", true) != 0 && string.Compare(myItem.ItemPath, "Cold Storage", true) != 0 && string.Compare(myItem.ItemPath, "Storage", true) != 0)
                    {
                        string sErrorPath;
                        if (!ValidateOriginalPath(myItem.ItemPath, out sErrorPath))
                        {
                            // Falls back to the item path when ValidateOriginalPath left LocalPath
                            // empty, for example when no local mapping was found.
                            ShowOriginalDestinationRootError(string.IsNullOrEmpty(sErrorPath) ? myItem.ItemPath : sErrorPath);
                            return false;
                        }
                    }
                }
            }
            else
            {
                string sErrorPath = string.Empty;
                if (!ValidateOriginalPath(_sCurrentParentPath, out sErrorPath))
                {
                    ShowOriginalDestinationRootError(string.IsNullOrEmpty(sErrorPath) ? _sCurrentParentPath : sErrorPath);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Records this machine's special folders in the dictionary. Each Add has its own try
        /// block, so a duplicate key or a failing lookup skips only that entry. The
        /// ProgramFiles64Service and ProgramFiles keys both receive the same ProgramFiles folder.
        /// </summary>
        private void FillCurrentMachinePaths(ref Dictionary<RestoreOptions.MachinePaths, string> Paths)
        {
            try
            {
                Paths.Add(RestoreOptions.MachinePaths.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            }
            catch { }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.Documents, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            catch { }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.Pictures, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            }
            catch { }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.Music, Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            }
            catch { }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.ProgramData, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            catch { }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.ProgramFiles64Service, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }
            catch { }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.ProgramFiles, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }
            catch { }

            try
            {
                Paths.Add(RestoreOptions.MachinePaths.SystemDrive, Environment.GetFolderPath(Environment.SpecialFolder.System));
            }
            catch { }
            // The Videos entry comes from the native SHGetFolderPath, using the folder id held in
            // SHGetFolderPath_ForTheUser, into a 259-character buffer. The call's return value is
            // not examined; the entry is added from the buffer as it stands.
            try
            {
                StringBuilder sb = new StringBuilder(259);
                int SHGetFolderPath_ForTheUser = 14;
                Settings.SHGetFolderPath(IntPtr.Zero, SHGetFolderPath_ForTheUser, IntPtr.Zero, 0, sb);
                string myDsktopForUser = sb.ToString();

                Paths.Add(RestoreOptions.MachinePaths.Videos, myDsktopForUser);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Resolves the hybrid folder to restore from. If the chosen path is itself named as the
        /// hybrid folder (case-insensitive), it is returned; otherwise the first direct subfolder
        /// with that name is returned; otherwise the path comes back unchanged. A path that does
        /// not exist is returned as is. The folder name is "_DalvoniaHybrid" by default, "_Hybrid"
        /// for a branded product named "Hybrid", and otherwise "_" plus the product name plus
        /// "Hybrid", so product "X" gives "_XHybrid".
        /// </summary>
        private string UpdateHybridLocation(string currentPath)
        {
            if (!Directory.Exists(currentPath))
            {
                return currentPath;
            }

            BrandingVars branding = _settingsObj._brandingVars;
            string sHybridFolderName = "_DalvoniaHybrid";
            if (branding.IsBranded)
            {
                if (string.Compare(branding.ProductName, "Hybrid") == 0)
                {
                    sHybridFolderName = "_Hybrid";
                }
                else
                {
                    sHybridFolderName = string.Format("_{0}Hybrid", branding.ProductName);
                }
            }
            DirectoryInfo dirInfoObj = new DirectoryInfo(currentPath);
            if (string.Compare(dirInfoObj.Name, sHybridFolderName, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase) == 0)
            {
                return currentPath;
            }
            else
            {
                // Only one level of subfolders is searched; a hybrid folder nested deeper is not
                // found.
                DirectoryInfo[] subDirInfoArr = dirInfoObj.GetDirectories();
                foreach (DirectoryInfo subDir in subDirInfoArr)
                {
                    if (string.Compare(subDir.Name, sHybridFolderName, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase) == 0)
                    {
                        return subDir.FullName;
                    }
                }
            }

            return currentPath;
        }

        /// <summary>
        /// Validates the page and starts the restore. In order, it rejects the click while a
        /// restore thread is alive, rejects a version restore without a selected file, then checks
        /// the alternate location, the hybrid folder and the original drives. Each rejection shows
        /// a message or changes page and returns. After that it builds the options and worker,
        /// fills in the machine paths and items, and starts population on a new thread.
        /// </summary>
        private void btnRestoreOptionsNext_Click(object sender, EventArgs e)
        {
            // Prevents a second click from starting another restore while the previous thread is
            // still running.
            if (_startRestoreThread != null && _startRestoreThread.IsAlive)
            {
                CoreStaticMembers.ologger.LogToFile("Restore thread already running");
                return;
            }

            if (IsVersionRestore && _fileVersion == null)
            {
                CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
                GotoPage(Pages.PageBrowse);
                return;
            }
            else if (IsVersionRestore && _fileVersion != null && string.IsNullOrEmpty(_fileVersion.SelectedFile))
            {
                CoreStaticMembers.ologger.LogError("Could not restore version, insufficient Data");
                GotoPage(Pages.PageBrowse);
                return;
            }

            if (rbRestoreAlternateLocation.Checked)
            {
                if (string.IsNullOrEmpty(txtBoxAlteranteLoc.Text))
                {
                    GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    txtBoxAlteranteLoc.Focus();
                    return;
                }
                else if (txtBoxAlteranteLoc.Text.Length > CoreStaticMembers.MAX_PATH)
                {
                    GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_SPICIFY_DESTINATION_ERR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    txtBoxAlteranteLoc.Focus();
                    return;
                }
                else if (!new VerifyRestoreRequirements().IsLocationAccessible(txtBoxAlteranteLoc.Text, true))
                {
                    GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_CANT_ACCESS_DIRECTORY"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    txtBoxAlteranteLoc.Focus();
                    return;
                }
            }

            if (ckbResOptHybrid.Checked)
            {
                if (!string.IsNullOrEmpty(txtResOptHybridPath.Text))
                {
                    try
                    {
                        // When credentials are enabled and the folder is not visible, it tries to
                        // connect with the stored credentials. Any result other than Success
                        // throws into the catch below, so a failed connection and a missing folder
                        // both end in the same message. Without credentials, a missing folder
                        // alone fails.
                        if (sRestoreHybridCredentialsEnabled && !Directory.Exists(txtResOptHybridPath.Text))
                        {
                            //connect to network         
                            if (Dalvonia.HybridBackup.HybridNetworkLocationsAccess.INSTANCE.ConnectToRemoteNetworkLocation(txtResOptHybridPath.Text, sRestoreHybridCredentialsPassword, sRestoreHybridCredentialsUsername, false) != Dalvonia.HybridBackup.NetworkLocationsAccessErrorCodes.Success)
                            {
                                throw new Exception("Hybrid directory does not exist");
                            }
                        }
                        else if (!sRestoreHybridCredentialsEnabled && !Directory.Exists(txtResOptHybridPath.Text))
                        {
                            throw new Exception("Hybrid directory does not exist");
                        }
                    }
                    catch (Exception)
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("IDS_HYBRID_RESTORE_LOCATION_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        return;
                    }
                }
                else
                {
                    GHelper.GMessageBox(GHelper.GetResourceString("IDS_HYBRID_RESTORE_LOCATION_ERROR"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return;
                }
            }

            RestoreOptions options = new RestoreOptions();
            options.sCurrentViewParentPath = _sCurrentParentPath;

            // The drive check runs only for the original location; an alternate destination was
            // already checked above.
            if (rbRestoreOriginal.Checked)
            {
                if (!IsAllDrivesExist())
                {
                    return;
                }
                options.RL = RestoreOptions.RestoreLocation.RestoreOriginal;
            }
            else
            {
                options.RL = RestoreOptions.RestoreLocation.RestoreAlternate;
                options.sAlternativeLocation = txtBoxAlteranteLoc.Text;
                // For an alternate restore, a leading "Cold Storage/" is stripped from the parent
                // path, so "Cold Storage/C/Docs" becomes "C/Docs".
                if (options.sCurrentViewParentPath.StartsWith("Cold Storage/"))
                {
                    options.sCurrentViewParentPath = options.sCurrentViewParentPath.Remove(0, "Cold Storage/".Length);
                }
            }

            //get the overwrite option
            if (rbNewOnly.Checked)
                options.RO = RestoreOptions.ReplaceOptions.ReplaceNewOnly;
            else if (rbDontReplace.Checked)
                options.RO = RestoreOptions.ReplaceOptions.DontReplace;
            else
                options.RO = RestoreOptions.ReplaceOptions.AlwaysReplace;

            // The download cache is a "DownloadCache" folder under the backup cache directory,
            // joined through PathHelper.AddBS.
            options.sDownloadCacheFolder = _settingsObj._DalvoniaPaths.BackupCacheDirectory;
            options.sDownloadCacheFolder = PathHelper.AddBS(options.sDownloadCacheFolder);
            options.sDownloadCacheFolder += PathHelper.AddBS("DownloadCache");
            // sAlternativeLocation is assigned again here unconditionally, so it holds the text
            // box value even for original-location restores.
            options.sAlternativeLocation = txtBoxAlteranteLoc.Text;

            //Hybrid Settings.
            if (ckbResOptHybrid.Checked)
            {
                options.sHybridLocation = UpdateHybridLocation(txtResOptHybridPath.Text);
                // Forward slashes in the hybrid path are turned into backslashes.
                options.sHybridLocation = options.sHybridLocation.Replace('/', '\\');
            }
            options.sRestoreHybrid = ckbResOptHybrid.Checked;
            options.IsMobile = _CurrentMachine.isMobile();

            // The cache folder is created if missing, then emptied unless an earlier cold-storage
            // restore is being continued, in which case its cached downloads are kept.
            if (!Directory.Exists(options.sDownloadCacheFolder))
            {
                Directory.CreateDirectory(options.sDownloadCacheFolder);
            }
            if (!ContinueOldCSRestore)
            {
                PathHelper.EmptyDirectory(options.sDownloadCacheFolder);
            }

            // A new worker is created on each accepted click; the field keeps it so InitCSDB and
            // the progress handlers can reach it.
            _restoreWorker = new RestoreWorkers();
            _restoreWorker.Options = options;

            MachineInfo mInfo = new MachineInfo();
            mInfo.AccountEmail = _UserInfo.UserName;
            mInfo.AccountPassWord = _UserInfo.Password;
            mInfo.MachineGUID = _UserInfo.GUID;
            mInfo.Flags = _UserInfo.MachineFlags;

            // A separate Settings instance loads the online settings for this account, password
            // and machine GUID; this method does not keep the instance.
            Settings preSettings = Settings.CreateNewInstance();
            preSettings.LoadOnlineSettings(mInfo.AccountEmail, mInfo.AccountPassWord, mInfo.MachineGUID,"","", "", "");

            _restoreWorker.SetMachineInfo(mInfo);
            _restoreWorker.TempServer = _UserInfo.Server;

            // The handlers are attached before StartPopulation runs on its thread.
            _restoreWorker.eventWorkerCopyComplete += CopyComplete;
            _restoreWorker.eventWorkerCopyProgress += CopyProgress;
            _restoreWorker.eventWorkerXDeltaComplete += XDeltaComplete;
            _restoreWorker.eventWorkerCopyChunkComplete += CopyChunkComplete;
           
            if (_UserInfo.IsEncrypted)
            {
                _restoreWorker.IsCustomEncrypted = true;
                _restoreWorker.EncryptionPassword = _UserInfo.EncryptionPassword;
            }

            // Deleted files are included only when the show-deleted box is fully checked; an
            // indeterminate state counts as off.
            _restoreWorker.bRestoreDeletedFiles = (ckbShowDeleted.CheckState == CheckState.Checked);
            _restoreWorker.IsMobile = _CurrentMachine.isMobile();

            // This check runs after the worker is built, but returning here starts nothing. A
            // version restore skips the check because it does not use the list selection.
            if (!_ThisForm.IsAnyItemCheckedInView() && !IsVersionRestore)
            {
                GotoPage(Pages.PageBrowse);
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED"),
                                       GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                return;
            }

            // CurrentMachinePaths holds this machine's folders, and RestoreMachinePaths is copied
            // pair by pair from the machine being restored. A pair whose key already exists makes
            // Add throw and is skipped.
            FillCurrentMachinePaths(ref _restoreWorker.Options.CurrentMachinePaths);

            foreach (KeyValuePair<RestoreOptions.MachinePaths, string> pair in _CurrentMachine.MachinePaths)
            {
                try
                {
                    _restoreWorker.Options.RestoreMachinePaths.Add(pair.Key, pair.Value);
                }
                catch (Exception)
                {
                }
            }

            // There is a single entry keyed by the user's machine GUID, carrying the machine flags
            // and the list of items to restore.
            Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> filesToPopulate = new Dictionary<string, RestoreWorkers.RestoreMachineItemInfo>();
            filesToPopulate[_UserInfo.GUID] =

            new RestoreWorkers.RestoreMachineItemInfo();
            filesToPopulate[_UserInfo.GUID].MachineFlags = _UserInfo.MachineFlags;

            if (!IsVersionRestore)
            {
                #region normal restore
                foreach (MyListViewItem myItem in _ThisForm.myListView1.Items)
                {
                    if (myItem.CheckState == CheckState.Checked)
                    {
                        // The restore is marked cold storage when any checked item lies under
                        // "Cold Storage" or "Storage", or when the machine status has every bit of
                        // ShortageFlags set. Once set, the flag stays true for the remaining
                        // items.
                        if (myItem.ItemPath.StartsWith("Cold Storage") || myItem.ItemPath.StartsWith("Storage") || ((int)(_CurrentMachine.MachineStatus) & (int)MachineCloudStatus.ShortageFlags) == (int)MachineCloudStatus.ShortageFlags)
                        {
                            _restoreWorker.bIsColdStorageRestore = true;
                        }
                        try
                        {
                            // Normal item restores use Version -1, while a version restore carries
                            // the selected version number.
                            filesToPopulate[_UserInfo.GUID].Items.Add(new RestoreWorkers.RestoreItemInfo()
                            {
                                Path = myItem.ItemPath,
                                Folder = myItem.IsFolder,
                                Version = -1
                            });
                        }
                        catch
                        {
                        }
                    }
                }

                if (ckbEnableDateRange.Checked)
                {
                    _restoreWorker.EnableDateRange = true;
                    // An unchecked end is left open: From off gives DateTime.MinValue, and To off
                    // gives DateTime.MaxValue. A range whose end is before its start aborts after
                    // the worker was built but before any thread starts.
                    _restoreWorker.DateRangeStart = ckbRangeFrom.Checked ? dateTimePickFrom.Value : DateTime.MinValue;
                    _restoreWorker.DateRangeEnd = ckbRangeTo.Checked ? dateTimePickTo.Value : DateTime.MaxValue;
                    if (_restoreWorker.DateRangeEnd < _restoreWorker.DateRangeStart)
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("IDS_DATE_RANGE_INVALID"), GHelper.GetResourceString("APP_TITLE"),
                                               MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                        return;
                    }
                    // The backup-date radio selects EntryDate; otherwise ModifiedDate is used.
                    _restoreWorker.DateRangeOption = rdbUseLastBackupDate.Checked ? RestoreWorkers.DateRangeOptions.EntryDate : RestoreWorkers.DateRangeOptions.ModifiedDate;
                }

                _restoreWorker.MultiThreadedDownload = ckbMultiThread.Checked;
                #endregion
            }
            else
            {
                // Applies the same cold-storage test as the normal path, but to the single
                // selected version file.
                if (_fileVersion.SelectedFile.StartsWith("Cold Storage") || _fileVersion.SelectedFile.StartsWith("Storage") || ((int)(_CurrentMachine.MachineStatus) & (int)MachineCloudStatus.ShortageFlags) == (int)MachineCloudStatus.ShortageFlags)
                {
                    _restoreWorker.bIsColdStorageRestore = true;
                }
                _restoreWorker.IsVersionRestore = true;
                _restoreWorker.FileVersion = _fileVersion.VersionNumber;
                filesToPopulate[_UserInfo.GUID].Items.Add(new RestoreWorkers.RestoreItemInfo
                {
                    Path = _fileVersion.SelectedFile,
                    Folder = false,
                    Version = _fileVersion.VersionNumber
                });
            }

            if (filesToPopulate.Count == 0)
            {
                GotoPage(Pages.PageBrowse);
                return;
            }
            // The cold-storage restore database is opened before the page switch and before the
            // population thread starts.
            if (_restoreWorker.bIsColdStorageRestore)
            {
                InitCSDB();
            }
            GotoPage(Pages.PageProgress);
            // StartPopulation runs off the UI thread, with the lambda capturing filesToPopulate.
            Thread populateThread = new Thread(() => StartPopulation(filesToPopulate));
            populateThread.Start();

        }
        /// <summary>
        /// Prepares the cold-storage restore job: InitCSRestoreJob receives true to start fresh
        /// unless an earlier restore is being continued, and then the database writers are opened.
        /// Failures are only logged, and the caller carries on.
        /// </summary>
        private void InitCSDB()
        {
            if (!_restoreWorker.InitCSRestoreJob(!ContinueOldCSRestore))
            {
                CoreStaticMembers.ologger.LogError("Failed to create or open CS restore DB");
            }

            if (!_restoreWorker.InitCSRestoreDBForWriting())
            {
                CoreStaticMembers.ologger.LogError("Failed to open data base writers");
            }
        }
        /// <summary>
        /// Opens the folder dialog at the current destination text. The dialog result is not read,
        /// so after Cancel, SelectedPath still holds the start folder and that folder is written
        /// back to the text box.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            folderBrowserDialog1.ShowNewFolderButton = true;
            folderBrowserDialog1.Description = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");

            if (!string.IsNullOrEmpty(txtBoxAlteranteLoc.Text))
            {
                folderBrowserDialog1.SelectedPath = txtBoxAlteranteLoc.Text;
            }

            folderBrowserDialog1.ShowDialog();
            if (!string.IsNullOrEmpty(folderBrowserDialog1.SelectedPath))
            {
                txtBoxAlteranteLoc.Text = PathHelper.AddBS(folderBrowserDialog1.SelectedPath);
            }
        }

        /// <summary>
        /// Keeps the location radios and the alternate-location controls in step: the alternate
        /// text box and Browse button are enabled only while the original location is unchecked.
        /// </summary>
        private void rbRestoreOriginalCheckChanged(object sender, EventArgs args)
        {
            if (rbRestoreOriginal.Checked)
            {
                rbRestoreAlternateLocation.Checked = false;
                txtBoxAlteranteLoc.Enabled = false;
                btnBrowse.Enabled = false;
                btnBrowse.BackColor = Theme.ThemeLoader.GetColor(Theme.ColorIds.Button_Hover_Border);
            }
            else
            {
                rbRestoreAlternateLocation.Checked = true;
                txtBoxAlteranteLoc.Enabled = true;
                btnBrowse.Enabled = true;
                btnBrowse.BackColor = Theme.ThemeLoader.GetColor(Theme.ColorIds.Button_BaseBorder);
            }
        }

        /// <summary>
        /// Master switch for the date range. Each picker is enabled only when the range is on and
        /// its own From or To box is checked; the basis radios follow the switch.
        /// </summary>
        private void ckbEnableDateRange_CheckedChanged(object sender, EventArgs e)
        {
            ckbRangeFrom.Enabled = ckbEnableDateRange.Checked;
            ckbRangeTo.Enabled = ckbEnableDateRange.Checked;

            dateTimePickFrom.Enabled = ckbEnableDateRange.Checked && ckbRangeFrom.Checked;
            dateTimePickTo.Enabled = ckbEnableDateRange.Checked && ckbRangeTo.Checked;

            rdbUseLastBackupDate.Enabled = ckbEnableDateRange.Checked;
            rdbUseLastModDate.Enabled = ckbEnableDateRange.Checked;
        }

        private void ckbRangeFrom_CheckedChanged(object sender, EventArgs e)
        {
            // ckbRangeFrom is itself enabled only while the range is on, so the picker follows its
            // own box.
            dateTimePickFrom.Enabled = ckbRangeFrom.Checked;
        }

        private void ckbRangeTo_CheckedChanged(object sender, EventArgs e)
        {
            dateTimePickTo.Enabled = ckbRangeTo.Checked;
        }

        /// <summary>
        /// Works like btnBrowse_Click but for the hybrid path box, including writing back the start
        /// folder after Cancel.
        /// </summary>
        private void btnHybridBrowse_Click(object sender, EventArgs e)
        {
            folderBrowserDialog1.ShowNewFolderButton = true;
            folderBrowserDialog1.Description = GHelper.GetResourceString("IDS_RESTORE_APP_TITLE");

            if (!string.IsNullOrEmpty(txtResOptHybridPath.Text))
            {
                folderBrowserDialog1.SelectedPath = txtResOptHybridPath.Text;
            }

            folderBrowserDialog1.ShowDialog();
            if (!string.IsNullOrEmpty(folderBrowserDialog1.SelectedPath))
            {
                txtResOptHybridPath.Text = PathHelper.AddBS(folderBrowserDialog1.SelectedPath);
            }
        }

        private void ckbResOptHybrid_CheckedChanged(object sender, EventArgs e)
        {
            // The Change button follows the hybrid check box, using the page's color convention
            // for enabled and disabled buttons.
            btnHybridChange.Enabled = ckbResOptHybrid.Checked;
            btnHybridChange.BackColor = btnHybridChange.Enabled ? Theme.ThemeLoader.GetColor(Theme.ColorIds.Button_BaseBorder) : Theme.ThemeLoader.GetColor(Theme.ColorIds.Button_Hover_Border);
        }

        private void rdbUseLastModDate_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps the two date-basis radios opposite each other; the backup-date radio's own
            // handler is empty, so syncing goes through this one.
            rdbUseLastBackupDate.Checked = !rdbUseLastModDate.Checked;
        }

        private void rdbUseLastBackupDate_CheckedChanged(object sender, EventArgs e)
        {

        }
    }
}
