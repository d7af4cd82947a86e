/*
 * Drives the file-browsing list of the restore wizard. It starts a background thread that loads a
 * folder's contents, turns each returned Files record into a list row, and handles the mouse,
 * scroll, sort and selection events on that list. Methods that can be reached from worker threads
 * (AddItem, SetSorting, Compare, GetChechedItems, GetIndeterminedItems, SetBrowserIdleState) check
 * InvokeRequired and re-enter themselves through Invoke, so they touch the controls on the UI
 * thread. Form fields such as _sCurrentParentPath, _bIsColdStorageCurrentPath, sortColumn,
 * sorting, wait and ManualCheck carry state between these handlers. The Next button checks the
 * selection, plan, encryption password and cold-storage mix before moving to the options page.
 */
#region Using

using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using DalvoniaListViewLib;
using QuavaNix.Restore;
using Dalvonia.RestoreManager;
using Dalvonia.Theme;
using Dalvonia.CommonTypes;
using JalteTra;
using Dalvonia.Forms;

#endregion

namespace Dalvonia
{
    /// <summary>
    /// Represents the main restore wizard form of the application.
    /// </summary>
    public partial class RestoreForm : Form
    {
        #region Constructor
        /// <summary>
        /// Puts the browser back into its usable state: it re-enables Next, machine selection,
        /// navigation, refresh, sign-in and the select/clear links, and hides the loader panel. It
        /// is the counterpart of SetBrowserWorkingState and is called when a fetch is cancelled or
        /// a sort finishes.
        /// </summary>
        void SetBrowserIdleState()
        {
            // When called from a fetch or sort thread, Invoke blocks that thread until the else
            // branch has run on the UI thread.
            if (InvokeRequired)
            {
                // The delegate points back at this same method, so the marshalled call takes the
                // else branch.
                _delSetBrowseIdel = new SetBrowseIdleStateDelegate(SetBrowserIdleState);
                Invoke(_delSetBrowseIdel);
            }
            else
            {
                btnRestoreViewNext.Enabled = true;
                MachinesCBox.Enabled = true;
                panelNavServer.Enabled = true;
                btnRefresh.Enabled = true;
                pnlSettingsLoader.Visible = false;
                btnSignInDiff.Enabled = true;
                // The sign-in button's back colour is reset from the theme here, along with
                // re-enabling it.
                btnSignInDiff.BackColor = ThemeLoader.GetColor(ColorIds.EditableButtonsBack);
                lnkSelectAll.Enabled = true;
                lnkClearAll.Enabled = true;
            }
        }

        /// <summary>
        /// Starts loading the entries of PathtoBrowse on a background thread. An empty path stands
        /// for the root level, as btnUP_Click and AddItemstoList treat it. The cold-storage and
        /// force-refresh flags are passed straight through to ThreadGetFiles.
        /// </summary>
        void FetchViewFiles(string PathtoBrowse, bool bIsColdStorage = false, bool bForceRefresh = true)
        {
            // On the browse page, if any row is fully checked, the user must answer Yes before the
            // view is reloaded. Answering No returns before any thread is started, so the current
            // list and its checks stay as they are.
            if (IsAnyItemCheckedInView() && _CurrentPage == Pages.PageBrowse
                        && DialogResult.No == GHelper.GMessageBox(GHelper.GetResourceString("RETORE_VIEW_CHECKED_WARNING"),
                            GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.YesNo,
                            MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
            {
                // Callers such as btnUP_Click and the scroll handler set the working state before
                // calling here, so it has to be undone on this early exit or the controls would
                // stay disabled.
                SetBrowserIdleState();
                return;
            }
            // Only one fetch thread may run. A call made while the previous fetch is still alive
            // is dropped silently, and the working state is not set again.
            if (_FetchFilesthread == null || !_FetchFilesthread.IsAlive)
            {
                // The lambda captures the parameters. Note that ThreadGetFiles takes them in the
                // order path, force-refresh, cold-storage, which differs from this method's order.
                _FetchFilesthread = new System.Threading.Thread(() => { ThreadGetFiles(PathtoBrowse, bForceRefresh, bIsColdStorage); });
                _FetchFilesthread.Name = "GetFiles";
                _FetchFilesthread.Start();

                // The working state is set only when a new thread was actually started.
                SetBrowserWorkingState();
            }
        }

        /// <summary>
        /// Returns true at the first row whose state is Checked. Indeterminate rows do not count,
        /// and an empty list gives false.
        /// </summary>
        private bool IsAnyItemCheckedInView()
        {
            foreach (MyListViewItem item in myListView1.Items)
            {
                if (item.CheckState == CheckState.Checked)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A double-click on a folder row opens that folder with a forced refresh. File rows are
        /// ignored, and any exception is swallowed so the UI keeps running.
        /// </summary>
        private void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (myListView1.SelectedItem != null && myListView1.SelectedItem.IsFolder)
                {
                    FetchViewFiles(myListView1.SelectedItem.ItemPath, myListView1.SelectedItem.IsColdStorage, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds one list row from a Files record and appends it through AddItem, which marshals
        /// onto the UI thread, so this can be called from the fetch thread. Info must be a Files;
        /// any exception, including a failed cast, is swallowed and the row is simply not added.
        /// PATH is the folder being listed, and empty means the root.
        /// </summary>
        void AddItemstoList(object Info, String PATH)
        {
            MyListViewItem lv = new MyListViewItem();
            ListViewItem.ListViewSubItem lvsi;

            try
            {
                Files f = (Files)Info;

                // Deleted entries are skipped unless the show-deleted checkbox is on. When they
                // are shown, they are drawn in gray further down.
                if (!_bShowDeleted && f.IsDeleted)
                {
                    return;
                }

                // A cold-storage entry counts as the cold-storage root only at root level (empty
                // PATH) and only when the machine is not in Freeze status.
                bool isColdStorageRoot = f.IsColdStorage && string.IsNullOrEmpty(PATH) && _CurrentMachine.MachineStatus != Dalvonia.CommonTypes.MachineInfo.MachineStatus.Freeze;
                if (isColdStorageRoot)
                {
                    // The flag is written back onto the record before GetImageIndex runs, so that
                    // method can pick the cold-storage icon (index 8) for this entry.
                    f.IsColdStorageRoot = true;
                }

                int ImageIndex = GetImageIndex(f);

                // Folders get three empty sub-items, each tagged "0". File rows instead store a
                // file-time value or a byte count in the Tag of those slots.
                if (!f.IsFile)
                {
                    lvsi = lv.SubItems.Add("");
                    lvsi.Tag = "0"; // its a folder

                    lvsi = lv.SubItems.Add("");
                    lvsi.Tag = "0"; // its a folder

                    lvsi = lv.SubItems.Add("");
                    lvsi.Tag = "0"; // its a folder
                }
                else
                {
                    #region Modification date
                    // The modification date is formatted by hand. DateTime.MinValue means there is
                    // no date, and the cell is then left empty.
                    String _StrDeactivation = string.Empty;
                    if (f.ModificationDate > DateTime.MinValue)
                    {
                        // EditionMode 0 selects the month/day/year layout with the AM/PM marker at
                        // the end. Any other value selects year/month/day with the marker before
                        // the time.
                        int EM = Convert.ToInt32(Settings.GetInstance().GetValue("AppConfig:EditionMode", Settings.SettingsType.KeyValue_));

                        // Converts the 24-hour value to a 12-hour clock. Hour 0 becomes 12 AM, 12
                        // stays 12 PM, and 13 gives 13 % 12 = 1 PM.
                        int Hours = Convert.ToInt32(f.ModificationDate.ToString("%H").Trim());
                        string PM = GHelper.GetResourceString("AM");
                        if (Hours == 0)
                            Hours = 12;
                        else if (Hours >= 12)
                        {
                            Hours %= 12;
                            PM = GHelper.GetResourceString("PM");
                            if (Hours == 0)
                                Hours = 12;
                        }

                        // Day, month, hour, minute and second are each zero-padded to two digits,
                        // so 5 becomes "05" and 14 stays "14".
                        string day;
                        int d = f.ModificationDate.Day;
                        if (d < 10)
                            day = string.Format("0{0}", d);
                        else
                            day = string.Format("{0}", d);

                        string month;
                        int m = f.ModificationDate.Month;
                        if (m < 10)
                            month = string.Format("0{0}", m);
                        else
                            month = string.Format("{0}", m);

                        string year = string.Format("{0}", f.ModificationDate.Year);

                        string Hour;
                        if (Hours < 10)
                            Hour = string.Format("0{0}", Hours);
                        else
                            Hour = string.Format("{0}", Hours);

                        string Minute;
                        if (f.ModificationDate.Minute < 10)
                            Minute = string.Format("0{0}", f.ModificationDate.Minute);
                        else
                            Minute = string.Format("{0}", f.ModificationDate.Minute);

                        string Second;
                        if (f.ModificationDate.Second < 10)
                            Second = string.Format("0{0}", f.ModificationDate.Second);
                        else
                            Second = string.Format("{0}", f.ModificationDate.Second);

                        // Worked example: the time 14:05:09 with EM 0 gives "MM/dd/yyyy 02:05:09
                        // PM". Any other EM gives "yyyy/MM/dd PM 02:05:09". Both AM and PM come
                        // from localized resources.
                        if (EM == 0)
                            _StrDeactivation = string.Format("{0}/{1}/{2} {3}:{4}:{5} {6}", month, day, year,
                                                            Hour, Minute, Second, PM);
                        else
                            _StrDeactivation = string.Format("{0}/{1}/{2} {3} {4}:{5}:{6}", year, month, day, PM, Hour,
                                                            Minute, Second);
                    }
                    else
                    {
                        _StrDeactivation = "";
                    }

                    // The cell Tag holds ToFileTimeUtc as a string, a count of 100-nanosecond
                    // ticks, so the raw time travels with the localized text. When there is no
                    // date, the Tag is empty.
                    lvsi = lv.SubItems.Add(_StrDeactivation);
                    if (f.ModificationDate > DateTime.MinValue)
                        lvsi.Tag = f.ModificationDate.ToFileTimeUtc().ToString();
                    else
                        lvsi.Tag = "";

                    #endregion // Modification date

                    // size
                    lvsi = lv.SubItems.Add(f.Size >= 0 ? GHelper.SizeFormat(f.Size) : GHelper.GetResourceString("IDS_NOT_AVAILABLE"));
                    // The Tag keeps the raw size, even when it is negative and the cell shows the
                    // not-available text.
                    lvsi.Tag = f.Size.ToString();

                    //versions

                    if (!_CurrentMachine.IsMac())
                    {
                        // Non-Mac machines get a clickable "show versions" cell at sub-item index
                        // 3. MouseMove underlines it and MouseClick opens the versions dialog from
                        // it.
                        lvsi = lv.SubItems.Add(GHelper.GetResourceString("IDS_SHOW_VERSIONS"));
                        lvsi.ForeColor = SystemColors.Highlight;
                        // Without this, the row's own style would override the sub-item's
                        // highlight colour and the underline font set in MouseMove.
                        lv.UseItemStyleForSubItems = false;

                    }
                }

                // Chooses the display name. Special-folder flags come first, then the literal name
                // "Cold Storage". On mobile machines, the names "1" and "2" map to internal and
                // external storage, and then path patterns are tried. Otherwise the record's own
                // Text is used.
                if (f.IsDesktop)
                {
                    lv.Text = GHelper.GetResourceString("DESKTOP");
                }
                else if (f.IsDocuments)
                {
                    lv.Text = GHelper.GetResourceString("DOCUMENTS");
                }
                else if (f.IsMusic)
                {
                    lv.Text = GHelper.GetResourceString("MUSIC");
                }
                else if (f.IsPhotos)
                {
                    lv.Text = GHelper.GetResourceString("PHOTOS");
                }
                else if (f.IsVideos)
                {
                    lv.Text = GHelper.GetResourceString("VIDEOS");
                }
                else if (f.IsNetwork)
                {
                    lv.Text = GHelper.GetResourceString("NETWORK");
                }
                else if (f.Name.CompareTo("Cold Storage") == 0)
                {
                    lv.Text = GHelper.GetResourceString("COLD_STORAGE");
                }
                else if (_CurrentMachine.isMobile())
                {
                    if (f.Name.CompareTo("1") == 0)
                    {
                        lv.Text = GHelper.GetResourceString("IDS_INTERNAL_STORAGE");
                    }
                    else if (f.Name.CompareTo("2") == 0)
                    {
                        lv.Text = GHelper.GetResourceString("IDS_EXTERNAL_STORAGE");
                    }
                    else if (MobilePathPatterns.DocumentsFolder.IsMatch(f.FilePath))
                    {
                        lv.Text = GHelper.GetResourceString("DOCUMENTS");
                    }
                    else if (MobilePathPatterns.MusicFolder.IsMatch(f.FilePath))
                    {
                        lv.Text = GHelper.GetResourceString("MUSIC");
                    }
                    else if (MobilePathPatterns.PhotosFolder.IsMatch(f.FilePath))
                    {
                        lv.Text = GHelper.GetResourceString("PHOTOS");
                    }
                    else if (MobilePathPatterns.VideosFolder.IsMatch(f.FilePath))
                    {
                        lv.Text = GHelper.GetResourceString("VIDEOS");
                    }
                    else
                    {
                        lv.Text = f.Text;
                    }
                }
                else
                {
                    lv.Text = f.Text;
                }

                // The Tag mirrors the display text chosen above.
                lv.Tag = lv.Text;

                lv.Name = f.Name;
                lv.ImageIndex = ImageIndex;
                lv.CheckState = CheckState.Unchecked;
                lv.ItemPath = f.FilePath;
                lv.IsFolder = !f.IsFile;
                // Rows for special folders, and for the cold-storage root, are marked IsSpecial.
                lv.IsSpecial = f.IsDesktop || f.IsDocuments || f.IsMusic || f.IsPhotos || f.IsVideos || f.IsNetwork || isColdStorageRoot;
                lv.IsColdStorage = f.IsColdStorage;
                lv.IsColdStorageRoot = isColdStorageRoot;

                if (f.IsDeleted)
                {
                    lv.ForeColor = Color.Gray;                    
                }

                AddItem(lv);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Toggling the show-deleted option reloads the current folder with a forced refresh. The
        /// new value is read by AddItemstoList while the rows are rebuilt.
        /// </summary>
        private void ckbShowDeleted_CheckedChanged(object sender, EventArgs e)
        {
            _bShowDeleted = ckbShowDeleted.CheckState == CheckState.Checked;
            FetchViewFiles(_sCurrentParentPath, _bIsColdStorageCurrentPath, true);
        }
        /// <summary>
        /// Maps an entry to its icon index: 2 for desktop, 3 for documents, 4 for photos, 5 for
        /// videos, 6 for music, 7 for network, 8 for the cold-storage root, 1 for a plain file and
        /// 0 for a plain folder. The checks run in that order, so the first matching flag wins. On
        /// mobile machines, path patterns also select the media icons. Any exception yields 8.
        /// </summary>
        int GetImageIndex(Files file)
        {
            try
            {
                if (file.IsDesktop)
                {
                    return 2;
                }
                else if (file.IsDocuments || (MobilePathPatterns.DocumentsFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()))
                {
                    return 3;
                }
                else if (file.IsPhotos || (MobilePathPatterns.PhotosFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()))
                {
                    return 4;
                }
                else if (file.IsVideos || (MobilePathPatterns.VideosFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()))
                {
                    return 5;
                }
                else if (file.IsMusic || (MobilePathPatterns.MusicFolder.IsMatch(file.FilePath) && _CurrentMachine.isMobile()))
                {
                    return 6;
                }
                else if (file.IsNetwork)
                {
                    return 7;
                }
                else if (file.IsColdStorageRoot)
                {
                    return 8;
                }
                else if (file.IsFile)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception)
            {
                return 8;
            }
        }

        /// <summary>
        /// Loads the next page of the current folder when the user scrolls to the end. The loop
        /// finds the first row lying at least partly past the bottom edge (and, outside Details
        /// view, past the right edge). Example: with a 400 px client height and 20 px rows, a row
        /// at Y=385 qualifies because 385 + 40 &gt; 400. If that row is the last one and NextMarker
        /// is non-empty, more entries are fetched.
        /// </summary>
        private void myListView1_Scroll(object sender, ScrollEventArgs e)
        {
            try
            {
                if (e.Type == ScrollEventType.EndScroll || e.Type == ScrollEventType.SmallDecrement
                    || e.Type == (ScrollEventType)40 || e.Type == (ScrollEventType)35)
                {
                    // The wait flag lets only one page request start per scroll sequence. It is
                    // cleared here only when the trigger row is not the last one, so after a
                    // request is started it stays set.
                    if (!wait)
                    {
                        wait = true;
                        int VisibleHeight = myListView1.ClientRectangle.Height;
                        int VisibleWidth = myListView1.ClientRectangle.Width;
                        int visibleitemsID = 0;
                        for (int i = 0; i < myListView1.Items.Count; i++)
                        {
                            if (myListView1.Items[i].Bounds.Y + 2 * myListView1.Items[i].Bounds.Height > VisibleHeight)
                            {
                                if (myListView1.Items[i].Bounds.X + 2 * myListView1.Items[i].Bounds.Width > VisibleWidth
                                    || myListView1.View == View.Details)
                                {
                                    visibleitemsID = i;
                                    break;
                                }
                            }
                        }
                        // visibleitemsID stays 0 when no row qualifies. With a single-row list,
                        // that still equals Count - 1.
                        if (visibleitemsID == myListView1.Items.Count - 1)
                        {
                            if (NextMarker != "")
                            {
                                SetBrowserWorkingState();
                                // VisitedDirs[CurrentIndex] is the folder currently shown, so the
                                // same folder is fetched again to continue from NextMarker.
                                FetchViewFiles(VisitedDirs[CurrentIndex].ToString(), _bIsColdStorageCurrentPath, true);
                            }
                        }
                        else
                        {
                            wait = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks every row. ManualCheck is true only while each Checked assignment runs.
        /// </summary>
        private void lnkSelectAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            for (int i = 0; i < myListView1.Items.Count; i++)
            {
                ManualCheck = true;
                myListView1.Items[i].Checked = true;
                ManualCheck = false;
            }
        }

        /// <summary>
        /// Unchecks every row, with the same ManualCheck bracketing as lnkSelectAll_LinkClicked.
        /// </summary>
        private void lnkClearAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            for (int i = 0; i < myListView1.Items.Count; i++)
            {
                ManualCheck = true;
                myListView1.Items[i].Checked = false;
                ManualCheck = false;
            }
        }

        /// <summary>
        /// Gives hover feedback by the row's horizontal zone. Between x=3 and the item's Position.X
        /// is the checkbox area, where the cursor is normal and underlines are removed. Up to the
        /// end of the first column is the name area, where folder names are underlined and the
        /// cursor becomes a hand. On non-Mac machines, file rows also have the versions cell. Rows
        /// not under the mouse lose their underline. CursorIsHand stops later rows in the same pass
        /// from resetting a hand cursor.
        /// </summary>
        private void myListView1_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                bool CursorIsHand = false;
                foreach (MyListViewItem lv in myListView1.Items)
                {
                    if (lv.Bounds.Contains(e.Location))
                    {
                        // the mouse is on the item
                        if (e.X < lv.Position.X && e.X > 3)
                        {
                            // restore to normal font, the mouse is on the checkbox
                            if (!CursorIsHand)
                            {
                                this.Cursor = Cursors.Default;
                            }
                            if (lv.IsFolder)
                            {
                                string fnt = GHelper.GetFont();
                                Font lv_fnt = lv.Font;
                                if (lv_fnt.Underline)
                                {
                                    // A new Font is built from the same name, size and unit with
                                    // only Regular style, so any other style on the row font is
                                    // replaced.
                                    lv.Font = new Font(lv_fnt.Name, lv_fnt.Size, FontStyle.Regular,
                                    lv_fnt.Unit);
                                }
                            }
                        }
                        else if (e.X < lv.Bounds.Left + myListView1.Columns[0].Width) // over the name only
                        {
                            if (lv.IsFolder)
                            {
                                CursorIsHand = true;
                                this.Cursor = Cursors.Hand;

                                string fnt = GHelper.GetFont();
                                Font lv_fnt = lv.Font;
                                if (!lv_fnt.Underline)
                                {
                                    lv.Font = new Font(lv_fnt.Name, lv_fnt.Size, FontStyle.Underline,
                                            lv_fnt.Unit);
                                }
                            }
                        }
                        //For versions file
                        else if (!_CurrentMachine.IsMac())
                        {
                            // w2 is where the versions column starts, counted back from the row's
                            // right edge by the width of column 3. For example, Right=600 and
                            // width 100 give w2=500.
                            int w2 = lv.Bounds.Right - myListView1.Columns[3].Width;
                            if (e.X < ((w2) + myListView1.Columns[0].Width) && e.X > (w2) && !lv.IsFolder)
                            {
                                CursorIsHand = true;
                                this.Cursor = Cursors.Hand;
                                string fnt = GHelper.GetFont();
                                // SubItems[3] is the versions cell. Index 0 is the name, and 1 and
                                // 2 are the date and size.
                                Font lv_fnt = lv.SubItems[3].Font;
                                if (!lv_fnt.Underline)
                                {
                                    lv.SubItems[3].Font = new Font(lv_fnt.Name, lv_fnt.Size, FontStyle.Underline,
                                            lv_fnt.Unit);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (!CursorIsHand)
                        {
                            this.Cursor = Cursors.Default;
                        }
                        if (lv.IsFolder)
                        {
                            string fnt = GHelper.GetFont();
                            Font lv_fnt = lv.Font;
                            if (lv_fnt.Underline)
                            {
                                lv.Font = new Font(lv_fnt.Name, lv_fnt.Size, FontStyle.Regular,
                                    lv_fnt.Unit);
                            }
                        }
                        else if (!_CurrentMachine.IsMac())
                        {
                            string fnt = GHelper.GetFont();
                            Font lv_fnt = lv.SubItems[3].Font;
                            if (lv_fnt.Underline)
                            {
                                lv.SubItems[3].Font = new Font(lv_fnt.Name, lv_fnt.Size, FontStyle.Regular,
                                    lv_fnt.Unit);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles single clicks on rows. A checkbox hit copies the check state into
        /// StateImageIndex: 1 when Checked, else 0. A click on a folder's name opens it. On non-Mac
        /// machines, a click in a file's versions cell opens the versions dialog. ManualCheck is
        /// set before the rows are scanned.
        /// </summary>
        private void listView1_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                ManualCheck = true;
                foreach (MyListViewItem lv in myListView1.Items)
                {
                    if (lv.Bounds.Contains(e.Location))
                    {
                        // the mouse is on the item
                        if (View.LargeIcon == myListView1.View)
                        {
                            // In LargeIcon view, the checkbox hit box is taken as 13 px wide, from
                            // 17 to 31 px below the item's Position. This covers x values up to
                            // Position.X + 12.
                            if (e.Y > (lv.Position.Y + 17) && e.Y < (lv.Position.Y + 31) && e.X < (lv.Position.X + 13))
                            {
                                if (lv.CheckState == CheckState.Checked)
                                {
                                    lv.StateImageIndex = 1;
                                }
                                else
                                {
                                    lv.StateImageIndex = 0;
                                }
                            }
                            // one select
                            else if (e.X < lv.Bounds.Left + myListView1.Columns[0].Width)//over the name only
                            {
                                if (lv.IsFolder)
                                {
                                    FetchViewFiles(lv.ItemPath, lv.IsColdStorage, true);
                                }
                            }
                        }
                        else
                        {
                            // In the other views, the checkbox area is between x=3 and the item's
                            // Position.X, the same zone MouseMove uses.
                            if (e.X < lv.Position.X && e.X > 3)
                            {
                                if (lv.CheckState == CheckState.Checked)
                                {
                                    lv.StateImageIndex = 1;
                                }
                                else
                                {
                                    lv.StateImageIndex = 0;
                                }
                            }
                            else if (e.X < lv.Bounds.Left + myListView1.Columns[0].Width) // over the name only
                            {
                                if (lv.IsFolder)
                                {
                                    FetchViewFiles(lv.ItemPath, lv.IsColdStorage, true);
                                }
                            }
                            //For Versions
                            else if (!_CurrentMachine.IsMac())
                            {
                                int w2 = lv.Bounds.Right - myListView1.Columns[3].Width;
                                // The click must fall between w2 and the row's right edge, on a
                                // file row.
                                if (e.X > w2 && e.X < w2 + myListView1.Columns[3].Width && !lv.IsFolder)
                                {
                                    /*On click of versions column item, show
                                     * previous versions of selected file*/
                                    try
                                    {
                                        // The versions dialog gets the user info, the file path
                                        // and its cold-storage flag. Its SelectedVersion is read
                                        // only after OK.
                                        QuavaNix.Restore.Versions frm = new QuavaNix.Restore.Versions(_UserInfo,
                                                lv.ItemPath, lv.IsColdStorage);
                                        frm.StartPosition = FormStartPosition.CenterParent;
                                        DialogResult result = frm.ShowDialog();
                                        if (result == DialogResult.OK)
                                        {
                                            // IsVersionRestore lets btnRestoreViewNext_Click
                                            // proceed even when no row is checked, and
                                            // _fileVersion records which file and version to
                                            // restore.
                                            IsVersionRestore = true;
                                            _fileVersion = new FileVersion();
                                            _fileVersion.SelectedFile = lv.ItemPath;
                                            _fileVersion.VersionNumber = frm.SelectedVersion;
                                            // The Next handler is invoked directly; it does not
                                            // read its sender or event arguments, so passing null
                                            // is fine.
                                            btnRestoreViewNext_Click(this, null);
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        // Failures opening the dialog are logged rather than
                                        // swallowed like the outer catch.
                                        CoreStaticMembers.ologger.LogException(exc.Message, exc);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Sets a control's visibility from any thread. Only the marshalled path also calls
        /// Refresh.
        /// </summary>
        public void setImageVisibilty(Control Control, bool msg)
        {
            if (Control.InvokeRequired)
            {
                Control.Invoke(new MethodInvoker(delegate { Control.Visible = msg; Control.Refresh(); }));
                return;
            }
            Control.Visible = msg;
        }

        /// <summary>
        /// Appends a row on the UI thread. Invoke blocks the fetch thread until the row is added,
        /// so rows appear in the order AddItemstoList produced them. The object must be a
        /// MyListViewItem.
        /// </summary>
        void AddItem(object o)
        {
            if (myListView1.InvokeRequired)
            {
                AddItemCallback d = new AddItemCallback(AddItem);
                this.Invoke(d, new object[] { o });
            }
            else
            {
                myListView1.Items.Add((MyListViewItem)o);
            }
        }

        /// <summary>
        /// Reuses the object-taking AddItemCallback delegate, so the argument must be a boxed
        /// SortOrder.
        /// </summary>
        void SetSorting(object o)
        {
            if (myListView1.InvokeRequired)
            {
                AddItemCallback d = new AddItemCallback(SetSorting);
                this.Invoke(d, new object[] { o });
            }
            else
            {
                SortOrder s = (SortOrder)o;
                myListView1.Sorting = s;
            }
        }

        /// <summary>
        /// Returns the list's CheckedItems count. When marshalled, the boxed result of Invoke is
        /// cast back to int.
        /// </summary>
        int GetChechedItems(object LV)
        {
            if (myListView1.InvokeRequired)
            {
                getCurrentItemCallBack d = new getCurrentItemCallBack(GetChechedItems);
                return (int)this.Invoke(d, new object[] { LV });
            }
            else
            {
                return myListView1.CheckedItems.Count;
            }
        }

        /// <summary>
        /// Returns true if any row is in the Indeterminate state, marshalling through Invoke and
        /// unboxing the bool when needed.
        /// </summary>
        bool GetIndeterminedItems(int Itemscount)
        {
            if (myListView1.InvokeRequired)
            {
                getIndeterminedItemCallBack d = new getIndeterminedItemCallBack(GetIndeterminedItems);
                return (bool)this.Invoke(d, new object[] { Itemscount });
            }
            else
            {
                foreach (MyListViewItem lv in myListView1.Items)
                {
                    if (lv.CheckState == CheckState.Indeterminate)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Installs the comparer as the list's ListViewItemSorter on the UI thread. In WinForms,
        /// assigning a sorter also re-sorts the items.
        /// </summary>
        void Compare(object o)
        {
            if (myListView1.InvokeRequired)
            {
                AddItemCallback d = new AddItemCallback(Compare);
                this.Invoke(d, new object[] { o });
            }
            else
            {
                ListViewItemComparer cc = (ListViewItemComparer)o;
                myListView1.ListViewItemSorter = cc;
            }
        }




        /// <summary>
        /// Sets a checkbox's state from any thread. The marshalled call uses the checkbox's own
        /// Invoke.
        /// </summary>
        public void setCheckboxState(CheckBox Control, CheckState msg)
        {
            if (Control.InvokeRequired)
            {
                Control.Invoke(new MethodInvoker(delegate { Control.CheckState = msg; }));
                return;
            }
            Control.CheckState = msg;
        }
        private void btnLargeIcons_Click(object sender, EventArgs e)
        {
            myListView1.View = View.LargeIcon;
        }

        private void btnDetails_Click(object sender, EventArgs e)
        {
            myListView1.View = View.Details;
        }

        /// <summary>
        /// Column indexes 3 and above, which include the versions column, do not sort. For the
        /// others, the working state is set and the sort runs on a new thread; sort restores the
        /// idle state in its finally block.
        /// </summary>
        private void ListView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column >= 3)
            {
                return;
            }

            SetBrowserWorkingState();

            // invoke using threading
            Thread sorting = new Thread(sort);
            sorting.Start(e);
        }

        /// <summary>
        /// Sorts by a given column and order instead of toggling. It follows the same steps as
        /// sort, but calls myListView1.Sort directly rather than through Invoke.
        /// </summary>
        void ForceSort(int column, SortOrder order)
        {
            SetSorting(order);
            sorting = myListView1.Sorting;

            myListView1.Sort();

            sortColumn = column;
            ListViewItemComparer cc = new ListViewItemComparer(column, myListView1.Sorting);
            Compare(cc);
            SetSorting(SortOrder.None);
        }

        /// <summary>
        /// Toggles the sort order for the clicked column. A new column starts Ascending; clicking
        /// the same column again switches Ascending to Descending and anything else back to
        /// Ascending. For example, clicking column 1 three times gives Ascending, Descending,
        /// Ascending.
        /// </summary>
        void sort(object o)
        {
            try
            {
                // An empty culture name is the invariant culture, so comparisons on this sort
                // thread do not depend on the user's locale.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(String.Empty);

                ColumnClickEventArgs cce = (ColumnClickEventArgs)o;
                if (cce.Column != sortColumn)
                {
                    sortColumn = cce.Column;
                    SetSorting(SortOrder.Ascending);
                    sorting = myListView1.Sorting;
                }
                else if (sorting == SortOrder.Ascending)
                {
                    SetSorting(SortOrder.Descending);
                    sorting = myListView1.Sorting;
                }
                else
                {
                    SetSorting(SortOrder.Ascending);
                    sorting = myListView1.Sorting;
                }

                // The list sort runs through Invoke because this method runs on a worker thread.
                this.Invoke(new MethodInvoker(myListView1.Sort));
                // The comparer gets the column and the order just set. Sorting is then reset to
                // None while the comparer stays installed.
                ListViewItemComparer cc = new ListViewItemComparer(cce.Column, myListView1.Sorting);
                Compare(cc);
                SetSorting(SortOrder.None);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The idle state is restored even if sorting threw, and a failure there is also
                // swallowed.
                try
                {
                    SetBrowserIdleState();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Goes up one level by cutting the path at its last '/'. "A/B/C" becomes "A/B", and a path
        /// with no '/' becomes empty, meaning the root. The cold-storage flag is kept only when the
        /// new path is not the root.
        /// </summary>
        private void btnUP_Click(object sender, EventArgs e)
        {
            string _sNewParentPath = string.Empty;
            if (_sCurrentParentPath.LastIndexOf('/') != -1)
            {
                _sNewParentPath = _sCurrentParentPath.Remove(_sCurrentParentPath.LastIndexOf('/'));
            }

            SetBrowserWorkingState();
            FetchViewFiles(_sNewParentPath, !string.IsNullOrEmpty(_sNewParentPath) && _bIsColdStorageCurrentPath, true);
        }



        /// <summary>
        /// Validates the selection before moving to the options page. It checks, in order: at least
        /// one checked row or a chosen version, the mobile-restore plan, the password for encrypted
        /// machines, the cold-storage mix at root level, and the restore-and-continue confirmation.
        /// Any failed check returns and the page stays the same.
        /// </summary>
        private void btnRestoreViewNext_Click(object sender, EventArgs e)
        {
            // The manual restore path box is cleared first, even when a later check stops the
            // move.
            txtManualPathRestore.Text = "";
            bool validmanualEndPoint;

            if (!IsAnyItemCheckedInView() && !IsVersionRestore)
            {
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED"),
                    GHelper.GetResourceString("APP_TITLE"));
                return;
            }
            // When no machine is selected, nothing beyond the selection check happens.
            if (_CurrentMachine != null)
            {
                // Mobile restores need plan permission. A missing PlanInfo skips this check.
                if (_CurrentMachine.isMobile() && _UserInfo.PlanInfo != null)
                {// check plan access
                    if (!_UserInfo.PlanInfo.AllowMobileRestore())
                    {
                        //show plans dlg
                        SimpleErrorMessage err = new SimpleErrorMessage(SimpleErrorMessage.SimpleError.UserSpecifiedError,
                            GHelper.GetResourceString("IDS_MOBILE_RESTORE_PLAN_ERR"),
                            SimpleErrorMessage.BlockMode.Blocking,
                            SimpleErrorMessage.MessageButtons.ButtonsOk);
                        err.SetData(GHelper.GetResourceString("IDS_MOBILE_RESTORE_PLAN_ERR"),
                        301, GHelper.GetResourceString("IDS_UPGRADE_NOW"));
                        err.StartPosition = FormStartPosition.CenterParent;
                        err.ShowDialog();
                        return;
                    }
                }
                // An encrypted machine must carry a stored password hash. Without one, the attempt
                // is logged and stops with no message to the user. Otherwise the entered password
                // must verify before it is kept on _UserInfo for the restore.
                if (_CurrentMachine.IsEncrypted)
                {
                    if(String.IsNullOrEmpty(_CurrentMachine.EncPass))
                    {
                        CoreStaticMembers.ologger.LogToFile("Selected machine is encrypted yet password hash was not sent", LogActionStatus.Error, LogActionType.OperationFinished);
                        return;
                    }
                    Restore.PasswordCheck encpass = new Restore.PasswordCheck(_CurrentMachine.EncPass);
                    encpass.ShowInTaskbar = false;
                    encpass.StartPosition = FormStartPosition.CenterParent;
                    encpass.ShowDialog();

                    if (encpass.IsPasswordVerified())
                    {
                        _UserInfo.IsEncrypted = true;
                        _UserInfo.EncryptionPassword = encpass.GetPassword();
                    }
                    else
                    {
                        return;
                    }
                }
                validmanualEndPoint = true;
                // At the root, cold-storage entries cannot be restored together with other
                // entries. Any checked path starting with "Cold Storage" or "Storage", alongside
                // at least one other checked row, shows a notice and blocks the move. For example,
                // cold storage plus Documents gives a count of 2 and is blocked, while cold
                // storage alone passes.
                if (string.IsNullOrEmpty(_sCurrentParentPath))
                {
                    bool coldStorage = false;
                    int StorSelected = 0;

                    foreach (MyListViewItem lv in _ThisForm.myListView1.Items)
                    {
                        if (lv.CheckState == CheckState.Checked)
                        {
                            if (lv.ItemPath.StartsWith("Cold Storage") || lv.ItemPath.StartsWith("Storage"))
                            {
                                coldStorage = true;
                            }
                            StorSelected++;
                        }
                    }
                    if (coldStorage && StorSelected > 1)
                    {
                        using (Restore.ColdStorageNotification frm = new Restore.ColdStorageNotification())
                        {
                            frm.StartPosition = FormStartPosition.CenterParent;
                            frm.ShowInTaskbar = false;
                            frm.ShowDialog();
                        }
                        validmanualEndPoint = false;
                    }
                }


                // In restore-and-continue mode, the user must answer Yes in the migration dialog
                // to go on.
                if (_backupContinueOpts != null && _backupContinueOpts.IsRestoreAndContinue)
                {
                    Restore.MigrationInfo frm = new Restore.MigrationInfo(_CurrentMachine.ComputerName);
                    frm.StartPosition = FormStartPosition.CenterParent;
                    validmanualEndPoint = (frm.ShowDialog() == DialogResult.Yes);
                }
                if (validmanualEndPoint)
                {
                    // The restore-location radio buttons are set before the options page is shown.
                    EnableRestoreOriginal();
                    GotoPage(Pages.PageOption);
                }
            }
        }

        /// <summary>
        /// Decides whether restoring to the original location is offered. Frozen, offline,
        /// Mac-flagged (MAC bit set in MachineFlags) and mobile machines get it disabled, with the
        /// alternate location selected and false returned. All others get it enabled and selected,
        /// and true is returned.
        /// </summary>
        bool EnableRestoreOriginal()
        {
            if (_CurrentMachine.MachineStatus == Dalvonia.CommonTypes.MachineInfo.MachineStatus.Freeze ||
                _CurrentMachine.MachineStatus == MachineInfo.MachineStatus.Offline ||
                (_CurrentMachine.MachineFlags & MachineInfo.FlagsNumbers.MAC) == MachineInfo.FlagsNumbers.MAC ||
                _CurrentMachine.isMobile())
            {
                rbRestoreOriginal.Enabled = false;
                rbRestoreAlternateLocation.Select();
                return false;
            }
            rbRestoreOriginal.Enabled = true;
            rbRestoreOriginal.Select();
            return true;
        }
        #endregion // Constructor
    }
}
