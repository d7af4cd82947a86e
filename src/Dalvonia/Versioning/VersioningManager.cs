using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia;
using Dalvonia.CommonTypes;

namespace Dalvonia.Versioning
{
    public delegate void LoadCounterDelegate(int nLoadedRecords);

    /// <summary>
    /// Base of the versioning managers: keeps the cached snapshot of backed up items (hash -> info),
    /// the hashes of the previous snapshot not seen yet by the current scan, and the manually watched files.
    /// </summary>
    public abstract class VersioningManager
    {
        public enum CompEngEnum
        {
            None = 0,
            XCeed = 1
        }

        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords = new Dictionary<ulong, VersioningInfo>();
        public HashSet<ulong> m_dicBackedUpSnapshotPrev = new HashSet<ulong>();
        public Dictionary<string, DateTime> DicManuallyWatchedFiles = new Dictionary<string, DateTime>();
        public Dictionary<string, BackupInterval> DicSpecialRulesExetinsions = new Dictionary<string, BackupInterval>(StringComparer.OrdinalIgnoreCase);
        public int nModifedFilesCount = 0;
        public int nCreatedFilesCount = 0;
        protected bool bIsDBFileExists = false;

        public abstract event LoadCounterDelegate LoadCounterEvent;

        /// <summary>
        /// Marks an item as found by the current scan: what is left of the previous snapshot was deleted.
        /// </summary>
        public void ConsumeItem(string sFullItemPath)
        {
            lock (this.m_dicBackedUpSnapshotPrev)
            {
                m_dicBackedUpSnapshotPrev.Remove(Platform.ComputeHashEx(sFullItemPath));
            }
        }

        public abstract void vTerminateDBVersioningManager();
        public abstract void ForceUpdateManualWatchEntry(string filePath);
        public abstract bool AddItem(string sFullItemPath, DateTime ModDate, long ulItemSize, ulong fileFlags);
        public abstract bool IsBackedup(string sFullItemPath);
        public abstract bool IsBackupNeeded(string sFullItemPath);
        public abstract bool IsBackupNeeded(ref FileInfo fi);
        public abstract bool SerializeInto(string sFileName);
        public abstract bool DeserializeFrom(string sFileName);
        public abstract int GetBlockLevelFiles(out Dictionary<ulong, VersioningInfoEx> result);
        public abstract bool StopProcessing();
        public abstract void WaitTillProcessingFinish();
        public abstract List<DeletedFile> GetDeletedItems();
        public abstract int GetBackupItemByKey(ulong key, out VersioningInfoEx vi);
        public abstract int PagedGet(int page, int limit, out Dictionary<ulong, VersioningInfoEx> result);
        public abstract List<DeletedFile> HandleDeletedItems();
        public abstract void HandleRenamedItems(List<Dalvonia.BackupManager.RenamedPath> lsRenamedFiles);
        public abstract void HandleRenamedItems(string sOldPath, string sNewPath, bool bFolderRename);
        public abstract int GetBackedUpDirectoryChildren(string path, out Dictionary<ulong, VersioningInfoEx> result);
        public abstract void RemoveMultiItemsHashIds(List<ulong> ids);
        public abstract bool DeleteNonOCRFiles(List<string> files);
        public abstract bool DeleteNonOCRDirectories(List<string> directories);
        public abstract void RemoveMultiItems(List<string> Paths);
        public abstract DeletedFile HandleDeletedItems(string sPath, bool bRemove);
        public abstract DeletedFile HandleDeletedFolderItems(string sPath, bool bRemove);
        public abstract bool bBackupManuallyWatchedFile(FileInfo oFileInfo);
        public abstract bool IsNewCompressionEngineVersion(CompEngEnum compEngVer);
        public abstract bool CreateCompressionEngineVersionTable(CompEngEnum compEngVer, bool updateWithLatestVersion = false);
        public abstract bool DeleteCorruptPSTFiles();
    }
}
