using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using LanreNor;

namespace QuavaNix.Restore
{
    /// <summary>Lists the versions of one backed-up file (through ListVersions) and lets the user pick one.</summary>
    public class Versions : Form
    {
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill };
        private readonly ListVersions _listVersions = new ListVersions();

        public int SelectedVersion { get; private set; }

        public Versions(GetFilesAndFolders.UserInfo userInfo, string filePath, bool isColdStorage)
        {
            Text = GHelper.GetResourceString("FILE_VERSIONS", true);
            ClientSize = new Size(480, 320);
            _list.Columns.Add(GHelper.GetResourceString("VERSION", true), 80);
            _list.Columns.Add(GHelper.GetResourceString("MODIFIED_DATE", true), 220);
            _list.Columns.Add(GHelper.GetResourceString("SIZE", true), 120);
            Button ok = new Button { Text = GHelper.GetResourceString("RESTORE", true), Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            ok.Click += (s, e) =>
            {
                if (_list.SelectedItems.Count == 0)
                    DialogResult = DialogResult.None;
                else
                    SelectedVersion = ((ViewInfo)_list.SelectedItems[0].Tag).OriginalVnum;
            };
            Controls.Add(_list);
            Controls.Add(ok);

            MachineInfo info = new MachineInfo();
            info.AccountEmail = userInfo.UserName;
            info.AccountPassWord = userInfo.Password;
            info.MachineGUID = userInfo.GUID;
            Settings settings = Settings.GetInstance();
            settings._Configurations.TempServiceURL = userInfo.Server;
            settings.LoadOnlineSettings(info.AccountEmail, info.AccountPassWord, info.MachineGUID,
                string.Empty, string.Empty, string.Empty, string.Empty);
            _listVersions.SetSettings(settings);
            _listVersions.FilePath = filePath;
            _listVersions.ListVersionsComplete += versions => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action<List<RestoreVersionInfo>>(ShowVersions), versions); };
            _listVersions.OnlineHandlerErrorEvent += (code, message) => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() =>
                GHelper.GMessageBox(GHelper.GetResourceString("ERR_LIST_VERSIONS", true), Text, MessageBoxButtons.OK, MessageBoxIcon.Error))); };
            Shown += (s, e) => _listVersions.GetVersions(info);
        }

        private void ShowVersions(List<RestoreVersionInfo> versions)
        {
            _list.Items.Clear();
            foreach (RestoreVersionInfo version in versions)
            {
                ViewInfo view = new ViewInfo
                {
                    ModificationDate = version.ModificationDate,
                    FileSize = version.FileSize,
                    VersionNumber = version.VersionNumber.ToString(),
                    OriginalVnum = version.VersionNumber
                };
                ListViewItem item = new ListViewItem(new[] { view.VersionNumber, view.ModDate, view.Size }) { Tag = view };
                _list.Items.Add(item);
            }
        }
    }
}

namespace QuavaNix
{
    /// <summary>Lists the backups of one database (full, differential, log) and lets the user pick the point to restore to.</summary>
    public class SQLTimeline : Form
    {
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, CheckBoxes = true, Dock = DockStyle.Fill };
        private readonly Databases _database;

        public SQLTimeline(SQLBrowserManager browser, GetFilesAndFolders.UserInfo userInfo, object database, int index)
        {
            _database = (Databases)database;
            Text = _database.DatabaseName;
            ClientSize = new Size(480, 320);
            _list.Columns.Add(GHelper.GetResourceString("BACKUP_TYPE", true), 120);
            _list.Columns.Add(GHelper.GetResourceString("BACKUP_TIME", true), 220);
            Button ok = new Button { Text = GHelper.GetResourceString("OK", true), Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            ok.Click += (s, e) => SaveSelection();
            Controls.Add(_list);
            Controls.Add(ok);
            browser.eventListBackuptTypesComplete += (types, isCS) => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action<ArrayList>(ShowTypes), types); };
            Shown += (s, e) => browser.GetBackupTypesToView(userInfo, _database.IsColdStorage, _database.LastBackupDate, _database.JobID, _database.DatabaseName);
        }

        private void ShowTypes(ArrayList types)
        {
            _list.Items.Clear();
            foreach (Databases.TimelineSelection t in types)
                _list.Items.Add(new ListViewItem(new[] { t.BackupType.ToString(), t.BackupTime.ToString() }) { Tag = t });
        }

        private void SaveSelection()
        {
            List<Databases.TimelineSelection> selected = new List<Databases.TimelineSelection>();
            foreach (ListViewItem item in _list.CheckedItems)
            {
                Databases.TimelineSelection t = (Databases.TimelineSelection)item.Tag;
                selected.Add(t);
                if (t.BackupTime > RestoreForm.selectedBackupDate)
                    RestoreForm.selectedBackupDate = t.BackupTime;
            }
            _database.ListTimelineSelection = selected;
        }
    }
}

namespace ExtendedWebBrowser
{
    /// <summary>The web browser that shows the social sign-in pages.</summary>
    public class ExtendedBrowser : System.Windows.Forms.WebBrowser
    {
        /// <summary>The user agent sent with each page asked for; the browser's own when null.</summary>
        public string UserAgent { get; set; }

        public new void Navigate(Uri url)
        {
            if (string.IsNullOrEmpty(UserAgent))
                base.Navigate(url);
            else
                base.Navigate(url, null, null, "User-Agent: " + UserAgent + "\r\n");
        }
    }
}
