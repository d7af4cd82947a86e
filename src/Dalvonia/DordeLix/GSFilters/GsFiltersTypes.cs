using System.Collections.Generic;
using System.IO;
using JalteTra;

namespace DordeLix.GSFilters
{
    /// <summary>
    /// What the filters decide for a path: backed up, left out by the user's exclude rule, or left out by the
    /// automatic rules (no matching include, auto-exclude, size/date masks, hidden files).
    /// </summary>
    public enum InclusionType
    {
        Included,
        ManualyExcluded,
        AutoExcluded
    }

    /// <summary>
    /// A drive the filters know: its letter, its volume ID (or network path) and, once reached, its DriveInfo.
    /// </summary>
    public class SystemDriveInfo
    {
        public string VolumeID;
        public string sDriveletter;
        public DriveInfo oDriveInfo;

        public SystemDriveInfo(string sVolumeID, string sDriveLetter, DriveInfo oInfo, string sDrivePath, bool bNetworkDrive)
        {
            VolumeID = sVolumeID;
            sDriveletter = sDriveLetter;
            oDriveInfo = oInfo;
        }
    }
}

namespace DordeLix.Monitor
{
    /// <summary>
    /// The watch layer: one FileSystemWatcher per watched drive or folder.
    /// </summary>
    public class MonitorLayer
    {
        public static readonly MonitorLayer Instance = new MonitorLayer();

        private readonly Dictionary<string, FileSystemWatcher> m_watchers = new Dictionary<string, FileSystemWatcher>();

        public void MonitorPath(string sPath)
        {
            lock (m_watchers)
            {
                if (m_watchers.ContainsKey(sPath) || !Directory.Exists(sPath))
                    return;
                FileSystemWatcher watcher = new FileSystemWatcher(sPath);
                watcher.IncludeSubdirectories = true;
                watcher.EnableRaisingEvents = true;
                m_watchers.Add(sPath, watcher);
            }
        }
    }
}

namespace SharedLib
{
    /// <summary>
    /// The watcher's shared members: its logger is the engine's.
    /// </summary>
    public static class StaticMembers
    {
        public static Logger ologger
        {
            get { return Dalvonia.CommonTypes.CoreStaticMembers.ologger; }
        }
    }
}
