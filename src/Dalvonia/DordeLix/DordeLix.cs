using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using LanreNor;
using DordeLix.GSFilters;

namespace DordeLix
{
    public class DordeLixEvents
    {
        public delegate void FileChangeEventDelegate(FileChangeEvent oChangeEventParam);
        public delegate void FolderChangeEventDelegate(FolderChangeEvent oChangeEventParam);
        public delegate void FileDeletedEventDelegate(DeleteChangeEvent oFileDeleteEventParam);
        public delegate void DriveConnectedEventDelegate(FolderChangeEvent oChangeEventParam);
    }

    /// <summary>
    /// The file watcher: watches the folders of the data selection (FileSystemWatcher) and reports created,
    /// changed, renamed and deleted items outside the auto-exclude paths, created, changed and renamed ones only when
    /// the data selection's filters (GsFiltersManager over the data XML) take them, and drives that get connected.
    /// </summary>
    public class DordeLix
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVTYP_VOLUME = 2;

        private List<FileSystemWatcher> m_lstWatchers = new List<FileSystemWatcher>();
        private List<string> m_lstExcluded = new List<string>();
        private GsFiltersManager m_oFilters;

        public event DordeLixEvents.FileChangeEventDelegate eventFileChanged;
        public event DordeLixEvents.FolderChangeEventDelegate eventFolderChanged;
        public event DordeLixEvents.FileDeletedEventDelegate eventFileDeleted;
        public event DordeLixEvents.DriveConnectedEventDelegate eventDriveConected;

        private static List<string> lstReadPaths(string sXMLPath, bool bIncludedOnly)
        {
            List<string> paths = new List<string>();
            if (string.IsNullOrEmpty(sXMLPath) || !File.Exists(sXMLPath))
                return paths;
            XmlDocument doc = new XmlDocument();
            doc.Load(sXMLPath);
            foreach (XmlNode item in doc.GetElementsByTagName("Item"))
            {
                if (item.Attributes["path"] == null || (bIncludedOnly && item.Attributes["exclude"] != null && item.Attributes["exclude"].Value == "1"))
                    continue;
                string path = item.Attributes["path"].Value;
                paths.Add(VolumesPopulator.Instance().IsVolumePath(path) ? VolumesPopulator.Instance().GetPath(path) : path);
            }
            return paths;
        }

        /// <summary>
        /// Watches the included paths of the data XML (with bForceAddDrives, their whole drives).
        /// </summary>
        public void vStartWatcher(string sDataXMLPath, string sAutoExcludeXMLPath, bool bForceAddDrives)
        {
            VolumesPopulator.Instance().LoadVolumes();
            lock (m_lstExcluded)
            {
                m_lstExcluded.AddRange(lstReadPaths(sAutoExcludeXMLPath, false));
            }
            m_oFilters = new GsFiltersManager();
            List<string> lstSelectedDrives;
            m_oFilters.bLoadFilters(sDataXMLPath, out lstSelectedDrives);
            List<string> watched = new List<string>();
            foreach (string sPath in lstReadPaths(sDataXMLPath, true))
            {
                string sWatch = bForceAddDrives ? Path.GetPathRoot(sPath) : sPath;
                if (!Directory.Exists(sWatch) || watched.Exists(w => string.Compare(w, sWatch, true) == 0))
                    continue;
                watched.Add(sWatch);
                FileSystemWatcher fsw = new FileSystemWatcher(sWatch);
                fsw.IncludeSubdirectories = true;
                fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                fsw.Created += (s, e) => vOnChanged(e.FullPath, EventChangeType.CREATED);
                fsw.Changed += (s, e) => vOnChanged(e.FullPath, EventChangeType.MODIFIED);
                fsw.Renamed += (s, e) => vOnRenamed(e.OldFullPath, e.FullPath);
                fsw.Deleted += (s, e) => vOnDeleted(e.FullPath, sWatch);
                fsw.EnableRaisingEvents = true;
                m_lstWatchers.Add(fsw);
            }
        }

        public void vStopWatcher()
        {
            foreach (FileSystemWatcher fsw in m_lstWatchers)
            {
                fsw.EnableRaisingEvents = false;
                fsw.Dispose();
            }
            m_lstWatchers.Clear();
        }

        public void vAddExcludeFileFilter(List<string> lstFilePath)
        {
            lock (m_lstExcluded)
            {
                m_lstExcluded.AddRange(lstFilePath);
            }
        }

        private bool bIsExcluded(string sPath)
        {
            lock (m_lstExcluded)
            {
                return m_lstExcluded.Exists(x => sPath.StartsWith(x, StringComparison.OrdinalIgnoreCase));
            }
        }

        // auto-excluded, or not taken by the data selection's filters (as the scan leaves it out)
        private bool bIsLeftOut(string sPath, bool bFolder)
        {
            List<GsFilter> lstMatched;
            string sJunction;
            return bIsExcluded(sPath) || m_oFilters.enumCheckForInclusion(sPath, out lstMatched, out sJunction, false, bFolder) != InclusionType.Included;
        }

        private void vOnChanged(string sPath, EventChangeType eType)
        {
            bool bFolder = Directory.Exists(sPath);
            if (bIsLeftOut(sPath, bFolder))
                return;
            if (bFolder)
            {
                if (eventFolderChanged != null)
                    eventFolderChanged(new FolderChangeEvent(new DirectoryInfo(sPath), eType));
            }
            else if (eventFileChanged != null)
            {
                eventFileChanged(new FileChangeEvent(new FileInfo(sPath), eType));
            }
        }

        private void vOnRenamed(string sOldPath, string sNewPath)
        {
            bool bFolder = Directory.Exists(sNewPath);
            if (bIsLeftOut(sNewPath, bFolder) && bIsLeftOut(sOldPath, bFolder))
                return;
            if (bFolder)
            {
                if (eventFolderChanged != null)
                    eventFolderChanged(new FolderChangeEvent(new DirectoryInfo(sOldPath), new DirectoryInfo(sNewPath)));
            }
            else if (eventFileChanged != null)
            {
                eventFileChanged(new FileChangeEvent(new FileInfo(sOldPath), new FileInfo(sNewPath)));
            }
        }

        private void vOnDeleted(string sPath, string sWatchPath)
        {
            if (!bIsExcluded(sPath) && eventFileDeleted != null)
                eventFileDeleted(new DeleteChangeEvent(new DirectoryInfo(sPath), new DirectoryInfo(sWatchPath)));
        }

        /// <summary>
        /// WM_DEVICECHANGE: a volume arrived; reports each new drive root.
        /// </summary>
        public void vHandleDriveChange(ref Message m)
        {
            if (m.Msg != WM_DEVICECHANGE || m.WParam.ToInt32() != DBT_DEVICEARRIVAL || m.LParam == IntPtr.Zero)
                return;
            if (Marshal.ReadInt32(m.LParam, 4) != DBT_DEVTYP_VOLUME)
                return;
            int nUnitMask = Marshal.ReadInt32(m.LParam, 12);
            for (int i = 0; i < 26; i++)
            {
                if ((nUnitMask & (1 << i)) != 0 && eventDriveConected != null)
                    eventDriveConected(new FolderChangeEvent(new DirectoryInfo((char)('A' + i) + ":\\"), EventChangeType.CREATED));
            }
        }
    }
}
