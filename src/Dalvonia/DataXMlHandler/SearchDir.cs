/*
 * Walks a folder tree and fills a BackupList with the files, long paths and, in one mode, empty
 * folders that the versioning manager says need backing up. It also groups file extensions into
 * sets that carry compression, streaming and thumbnail flags. A SearchDir is built with a root and
 * a list, filled with included and excluded extensions, and given a ScanOptions before
 * StartSearching runs an iterative walk over the tree. Each candidate file passes path exclusion,
 * a hidden-file test, the excluded-extension set and the included-extension set, then is counted
 * in DataXMLHandler.nPopulatedCount and passed to ConsumeItem. Static cancel, event-sent and
 * main-scanner flags are shared by every instance and checked during the walk.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using LanreNor;
using Dalvonia.BackupManager;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Holds the filter settings for one root and performs the walk; extension filters have to be
    /// added before StartSearching for them to take effect.
    /// </summary>
    class SearchDir
    {
        /// <summary>
        /// Root of the walk; bCheckForIncludeCacheFiles also uses it as a case-insensitive prefix,
        /// so a path outside it is rejected there.
        /// </summary>
        public String m_sRootDirectory;
        /// <summary>
        /// Matched case-insensitively through the dictionary comparer and stored as given; lookups
        /// pass Path.GetExtension or FileInfo.Extension values, which include the leading dot, so
        /// an entry like ".tmp" matches while "tmp" does not.
        /// </summary>
        private Dictionary<String, bool> m_excludedExtensions;
        /// <summary>
        /// Keys are lowercased on insert and lookups lowercase too; an empty set means every
        /// extension counts as included.
        /// </summary>
        private Dictionary<String, bool> m_includedExtensions;
        /// <summary>
        /// When true and the included set is non-empty, IsExtensionIncluded accepts every
        /// extension.
        /// </summary>
        public bool isBackupAndOCR = false;
        /// <summary>
        /// Keys are lowercased full paths; a duplicate is logged and dropped.
        /// </summary>
        private Dictionary<String, bool> m_excludedChilds;
        /// <summary>
        /// IsExcluded calls into this directly, so it must be assigned before any search or cache
        /// check; inside the walk a failure here is caught and skips the current folder.
        /// </summary>
        public Scanner.ScanOptions oScanOption;
        private Dalvonia.BackupManager.BackupList m_pBackupList;
        /// <summary>
        /// Static, so the started event fires at most once across all instances; nothing in this
        /// class sets it back to false.
        /// </summary>
        public static bool bEventSent = false;
        /// <summary>
        /// Together with core count and scanner state, this lets vThrottle skip its pause.
        /// </summary>
        public static bool bIsMainScanner = false;
        /// <summary>
        /// Static and shared by every instance; the constructor resets it to false, so creating a
        /// new SearchDir also clears a pending cancel for any walk already running.
        /// </summary>
        public static bool bCancle = false;


        public delegate void delegateSearchStarting();

        /// <summary>
        /// Raised the first time an entry or long path is added while bEventSent is false.
        /// </summary>
        public event delegateSearchStarting eventSearchStarted;

        /// <summary>
        /// Existence is used only to decide whether the root passes through AddBS; a path that does
        /// not exist, or whose check throws, is kept unchanged.
        /// </summary>
        public SearchDir(String sDir, BackupList bl)
        {

            bool flag = false;
            try
            {
                if (Directory.Exists(sDir))
                    flag = true;
            }
            catch (Exception)
            {
            }
            m_sRootDirectory = (flag == true ? LanreNor.PathHelper.AddBS(sDir) : sDir);
            m_includedExtensions = new Dictionary<String, bool>(12);
            m_excludedExtensions = new Dictionary<String, bool>(12, StringComparer.OrdinalIgnoreCase);
            m_excludedChilds = new Dictionary<string, bool>(12);
            m_pBackupList = bl;
            bCancle = false;
        }

        /// <summary>
        /// Splits on semicolons and drops empty pieces, so ".tmp;;.bak" adds ".tmp" and ".bak". A
        /// duplicate makes Dictionary.Add throw; that is logged and the remaining pieces are still
        /// added. No lowercasing is needed because the dictionary ignores case.
        /// </summary>
        public void AddExcludedExtensions(String semiColSeparatedWilds)
        {

            String[] aExtensions = semiColSeparatedWilds.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String s in aExtensions)
            {
                try
                {
                    m_excludedExtensions.Add(s, true);
                }
                catch (Exception ex)
                {

                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);

                }
            }

        }

        /// <summary>
        /// Same split as the excluded variant, but each piece is lowercased before storing so
        /// IsExtensionIncluded can match by lowercasing its lookup; ".JPG;.jpg" stores ".jpg" once
        /// and logs the duplicate.
        /// </summary>
        public void AddIncludedExtensions(String semiColSeparatedWilds)
        {
            foreach (String s in semiColSeparatedWilds.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    if (!string.IsNullOrEmpty(s))
                        m_includedExtensions.Add(s.ToLower(), true);
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
                }
            }

        }

        /// <summary>
        /// List overload; the list is passed by ref but never reassigned. Duplicate or null entries
        /// throw inside the loop, are logged, and the rest still go in.
        /// </summary>
        public void AddExcludedExtensions(ref List<string> extensionList)
        {
            foreach (string extension in extensionList)
            {
                try
                {
                    m_excludedExtensions.Add(extension, true);
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
                }
            }
        }

        /// <summary>
        /// True once at least one included extension is set, which is when IsExtensionIncluded
        /// starts filtering.
        /// </summary>
        public bool HasIncludedExtensions()
        {
            return (m_includedExtensions != null && m_includedExtensions.Count > 0);
        }

        /// <summary>
        /// List overload; null or empty entries are skipped before lowercasing, so they never reach
        /// the dictionary.
        /// </summary>
        public void AddIncludedExtensions(ref List<string> extensionList)
        {
            foreach (string extension in extensionList)
            {
                try
                {
                    if (!string.IsNullOrEmpty(extension))
                        m_includedExtensions.Add(extension.ToLower(), true);
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddIncludedExtensions Exception :: " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
                }
            }
        }

        /// <summary>
        /// Stores the path lowercased, so adding the same path again in any letter case throws on
        /// Add and is only logged.
        /// </summary>
        public void AddExcludedChild(string childFullPath)
        {
            try
            {
                m_excludedChilds.Add(childFullPath.ToLower(), true);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- AddExcludedChild Exception :: " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
            }
        }

        /// <summary>
        /// After clearing, IsExtensionIncluded accepts every extension again.
        /// </summary>
        public void RemoveIncludedExtensions()
        {
            m_includedExtensions.Clear();
        }

        /// <summary>
        /// After clearing, IsExtensionExcluded rejects nothing.
        /// </summary>
        public void RemoveExcludeExtensions()
        {
            m_excludedExtensions.Clear();
        }

        /// <summary>
        /// Checks one path outside the tree walk. It must start with the root (case-insensitive,
        /// over the root's length), not be excluded as a file, not have an excluded extension, and
        /// have an included one. With root "C:\Data\", "c:\data\x\a.doc" passes the prefix test but
        /// "D:\a.doc" does not. A matching file is queued only if the versioning manager says it
        /// needs backup, yet it is counted and consumed either way and the method returns true; a
        /// cancelled search returns false.
        /// </summary>
        public bool bCheckForIncludeCacheFiles(String sCacheFile)
        {
            bool bAdded = false;

            if (String.Compare(sCacheFile, 0, m_sRootDirectory, 0,
                m_sRootDirectory.Length, true) == 0 &&
                !IsExcluded(sCacheFile, false) &&
                !IsExtensionExcluded(Path.GetExtension(sCacheFile)) &&
                IsExtensionIncluded(Path.GetExtension(sCacheFile)))
            {
                if (bCancle)
                    return false;

                FileInfo fil = new FileInfo(sCacheFile);
                if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager != null &&
                    Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.IsBackupNeeded(fil.FullName))
                {
                    m_pBackupList.AddEntry(fil, false, PendingReason.NotBackedUp);
                    if (eventSearchStarted != null && !bEventSent)
                    {
                        eventSearchStarted();
                        bEventSent = true;
                    }
                }

                // Incremented even when IsBackupNeeded was false, so the count covers every
                // matching file seen, not only queued ones.
                DataXMLHandler.nPopulatedCount += 1;
                Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.ConsumeItem(fil.FullName);
                bAdded = true;
            }
            return bAdded;
        }

        /// <summary>
        /// In search-only mode, files skip the path, hidden and extension filters and are neither
        /// counted nor consumed; subfolders are still filtered through IsExcluded before being
        /// pushed.
        /// </summary>
        public void StartSearching(Boolean bSearchOnly = false)
        {
            recursiveSearch(m_sRootDirectory, bSearchOnly);
        }

        /// <summary>
        /// Starts from the scan options' rule for a folder or file, then excludes hidden items when
        /// the configuration disallows hidden files. The attribute test runs only for paths of 250
        /// characters or fewer; longer paths keep the scan-option result. If reading settings or
        /// attributes throws, the error is logged and the scan-option result stands.
        /// </summary>
        private bool IsExcluded(String sFullItemPath, Boolean bFolder)
        {
            bool bexcluded = false;

            bexcluded = oScanOption.IsPathExcluded(sFullItemPath, bFolder == true ? Scanner.ExcludeRule.EXCLUDE_FOLDER : Scanner.ExcludeRule.EXCLUDE_FILE, true);
            try
            {
                var setObj = Settings.GetInstance();
                var configObj = setObj._Configurations;
                if (sFullItemPath.Length <= 250 && ((System.IO.File.GetAttributes(sFullItemPath) & FileAttributes.Hidden) == FileAttributes.Hidden) && !(configObj.AllowHiddenFiles))
                    bexcluded = true;
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to check file attributes: " + sFullItemPath, ex);
            }
            return bexcluded;

        }

        private bool IsExtensionExcluded(String ext)
        {
            return m_excludedExtensions.ContainsKey(ext);
        }

        /// <summary>
        /// With {".jpg"} set, ".JPG" is lowercased and accepted, while ".png" is rejected unless
        /// isBackupAndOCR is true; with the set empty, everything passes.
        /// </summary>
        private bool IsExtensionIncluded(String ext)
        {
            return ((m_includedExtensions.Count > 0) ? isBackupAndOCR || (m_includedExtensions.ContainsKey(ext.ToLower())) : true);
        }

        /// <summary>
        /// Receives any path over 250 characters met during the walk. Such paths are filtered only
        /// by IsExcluded, which skips its hidden test at that length, not by extension. The started
        /// event fires as it does for a normal entry.
        /// </summary>
        public void AddLongFileNameToDB(String longFilePath)
        {
            if (IsExcluded(longFilePath, false))
                return;

            m_pBackupList.AddLongPath(longFilePath);

            if (eventSearchStarted != null && !bEventSent)
            {
                eventSearchStarted();
                bEventSent = true;
            }
        }

        /// <summary>
        /// Queues a file or folder only when the versioning manager reports it needs backup, and
        /// fires the started event on the first queued item. Counting and ConsumeItem are left to
        /// the callers that need them.
        /// </summary>
        private void vAddFileToBackupList(FileSystemInfo oFileInfo)
        {
            if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.IsBackupNeeded(oFileInfo.FullName))
            {
                m_pBackupList.AddEntry(oFileInfo, false, PendingReason.NotBackedUp);
                if (eventSearchStarted != null && !bEventSent)
                {
                    eventSearchStarted();
                    bEventSent = true;
                }
            }
        }

        /// <summary>
        /// Depth-first walk using an explicit stack instead of recursion, so deep trees do not grow
        /// the call stack. Each popped path is either a file, handled alone before the method
        /// returns, or a folder. A folder is checked against junction rules and the job folder, its
        /// subfolders are listed, its files are filtered and queued, and non-excluded subfolders
        /// are pushed. A failure on one folder is logged and the loop moves on; a failure outside
        /// the loop ends the walk.
        /// </summary>
        private void recursiveSearch(string curRoot, Boolean bSearchOnly)
        {
            if (bCancle)
                return;

            // Logged with FAIL status even though it only marks the start.
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch START ", JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
            try
            {
                // LIFO order: the subfolder pushed last is visited first, so siblings come out in
                // reverse listing order.
                Stack<string> folders = new Stack<string>(20);

                folders.Push(curRoot);

                while (folders.Count > 0)
                {
                    try
                    {
                        var currentFolderPath = PathHelper.GetWindowsPhysicalPath( folders.Pop() );

                        DirectoryInfo curDir = null;

                        try
                        {
                            var dirPath = PathHelper.GetWindowsPhysicalPath(currentFolderPath);
                            // A folder path over 250 characters is not opened; it is recorded
                            // whole through AddLongFileNameToDB and none of its contents are
                            // walked.
                            if (dirPath.Length > 250)
                            {
                                AddLongFileNameToDB(dirPath);
                                continue;
                            }
                            curDir = new DirectoryInfo(dirPath);
                        }
                        catch (Exception ex)
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch skipping Iterating Folder :: " + currentFolderPath + "Ex Message : " + ex.Message, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
                            continue;
                        }

                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Iterating Folder :: " + curDir.FullName, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);


                        // Skips the job folder and anything under it. The popped path is compared
                        // case-insensitively with the job folder over the job folder's length, so
                        // a job folder "C:\Jobs" matches "C:\Jobs\run1\".
                        if (string.Compare(LanreNor.PathHelper.AddBS(Settings.GetInstance()._DalvoniaPaths.JobFolder), 0, LanreNor.PathHelper.AddBS(currentFolderPath), 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skip populating job directory");
                            continue;
                        }

                        // A popped path without the Directory attribute is handled as a single
                        // file. Only folders are pushed later, so this applies to the root alone,
                        // and handling it ends the method.
                        if ((curDir.Attributes & FileAttributes.Directory) <= 0)
                        {
                            if (!bSearchOnly)
                            {
                                // Only adds backable files but searches for all
                                if (!IsExcluded(curDir.FullName, false))
                                {
                                    if (!IsExtensionExcluded(curDir.Extension))
                                    {
                                        if (IsExtensionIncluded(curDir.Extension))
                                        {
                                            // Cancel is checked before the file is touched, and it
                                            // ends the whole walk.
                                            if (bCancle)
                                                return;

                                            FileInfo fil = null;

                                            string longPathName = PathHelper.GetWindowsPhysicalPath(curDir.FullName);
                                            // A long file path is recorded instead of opened; the
                                            // stack is empty at this point, so continue ends the
                                            // loop.
                                            if (longPathName.Length > 250)
                                            {
                                                AddLongFileNameToDB(longPathName);
                                                continue;
                                            }
                                            fil = new FileInfo(longPathName);

                                            // A file that has vanished or cannot be seen is
                                            // logged, and it is neither queued nor counted.
                                            if (fil.Exists)
                                            {
                                                vAddFileToBackupList(fil);

                                                DataXMLHandler.nPopulatedCount += 1;
                                                Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.ConsumeItem(fil.FullName);

                                            }
                                            else
                                            {
                                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("File is inaccessible: " + fil.FullName);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("Extensions: {0} -- Excluded from backup", curDir.Extension));
                                    }
                                }
                                else
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(string.Format("File: {0} -- Excluded from backup", curDir.FullName));
                                }
                            }
                            else
                            {
                                // Search-only handling of a root file: no filters and no count,
                                // only the needs-backup test in vAddFileToBackupList.
                                string longPathName = PathHelper.GetWindowsPhysicalPath(curDir.FullName);
                                if (longPathName.Length > 250)
                                {
                                    AddLongFileNameToDB(longPathName);
                                    continue;
                                }

                                FileInfo fil = new FileInfo(longPathName);
                                vAddFileToBackupList(fil);
                            }
                            // File search is done, stop the loop
                            return;
                        }
                        else
                        {
                            // Is a folder
                            if (currentFolderPath.Length > 250)
                            {
                                AddLongFileNameToDB(currentFolderPath);
                                continue;
                            }
                            DirectoryInfo objDir = new DirectoryInfo(currentFolderPath);

                            // With DontFollowJunctions set, a reparse-point folder is skipped
                            // along with its contents. Otherwise an accessible junction is
                            // resolved to its target and an inaccessible one is skipped. An
                            // exception while resolving is logged, and the original path is kept.
                            if (Settings.GetInstance()._Configurations.DontFollowJunctions && ((objDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skipping junction point due to user configuration: " + objDir.FullName);
                                continue;
                            }
                            else if (!Settings.GetInstance()._Configurations.DontFollowJunctions && ((objDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint))
                            {
                                // folder is a junction point
                                try
                                {
                                    if (JunctionPoint.IsReparsePointAccessible(currentFolderPath))
                                    {
                                        string tempDest = PathHelper.AddBS(JunctionPoint.GetTarget(currentFolderPath, false));
                                        if (!string.IsNullOrEmpty(tempDest))
                                        {
                                            // A target longer than 250 characters is recorded as a
                                            // long path instead of being followed.
                                            if (tempDest.Length > 250)
                                            {
                                                AddLongFileNameToDB(tempDest);
                                                continue;
                                            }
                                            DirectoryInfo _destFolder = new DirectoryInfo(tempDest);

                                            //break if its like(c:\ => c:\a\bb) Junction Point 

                                            if (String.Compare(_destFolder.FullName, 0, currentFolderPath, 0, _destFolder.FullName.Length, true) == 0)
                                            {
                                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch : Junction point pointing to one of  its parents, skip it DirName : " + currentFolderPath + "  JunctionDestination : " + tempDest, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
                                                continue;
                                            }
                                            // From here currentFolderPath holds the target, and
                                            // the later job-folder check, empty-folder entry and
                                            // IsBackedup test see that path; listing still goes
                                            // through curDir.
                                            currentFolderPath = tempDest;
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- recursiveSearch Excpetion when retriving junction point  ::: " + ex.Message + curDir.FullName, JalteTra.LogActionStatus.FAIL, JalteTra.LogActionType.FILE);
                                }


                            }

                            // This second job-folder check uses the possibly resolved path, so it
                            // also catches a junction whose target lies inside the job folder.
                            if (string.Compare(Settings.GetInstance()._DalvoniaPaths.JobFolder, 0, currentFolderPath, 0, Settings.GetInstance()._DalvoniaPaths.JobFolder.Length, true) == 0)
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skip populating job directory");
                                continue;
                            }
                            #region Search in Folders recursively

                            string[] foundDirs;
                            try
                            {
                                // Subfolders are listed before files, so an access or not-found
                                // error here skips the folder's files too.
                                foundDirs = Directory.GetDirectories(curDir.FullName);
                            }
                            catch (UnauthorizedAccessException)
                            {

                                continue;
                            }
                            catch (DirectoryNotFoundException)
                            {
                                continue;
                            }

                            #endregion

                            #region Search in Files within current folder

                            FileInfo[] foundFiles = null;
                            try
                            {
                                // An error listing files skips the folder; subfolders already
                                // listed are not pushed, because pushing happens after the file
                                // loop.
                                foundFiles = curDir.GetFiles();
                            }
                            catch (UnauthorizedAccessException)
                            {

                                continue;
                            }
                            catch (DirectoryNotFoundException)
                            {
                                continue;
                            }


                            // Each file's physical path is computed, and a path over 250
                            // characters goes to the long-path list. When junctions are followed
                            // and the file resolves to a target, the FileInfo points at the
                            // target, and the target's extension is what gets tested; path
                            // exclusion and ConsumeItem still use the file's own path. Cancel is
                            // checked before and after queuing.
                            foreach (FileInfo curFile in foundFiles)
                            {

                                String junctionDest = JunctionPoint.GetTarget(curFile.FullName, false);
                                string longPathFileName = PathHelper.GetWindowsPhysicalPath(curFile.FullName);
                                if (longPathFileName.Length > 250)
                                {
                                    AddLongFileNameToDB(longPathFileName);
                                    continue;
                                }
                                FileInfo fil = new FileInfo(longPathFileName);
                                if (!Settings.GetInstance()._Configurations.DontFollowJunctions && junctionDest != String.Empty)
                                {
                                    string longJunctionDest = PathHelper.GetWindowsPhysicalPath(junctionDest);
                                    if (longJunctionDest.Length > 250)
                                    {
                                        AddLongFileNameToDB(longJunctionDest);
                                        continue;
                                    }
                                    // original path search
                                    fil = new FileInfo(longJunctionDest);
                                }
                                if (!bSearchOnly)
                                {
                                    if (!IsExcluded(curFile.FullName, false) &&
                                    !IsExtensionExcluded(fil.Extension) &&
                                    IsExtensionIncluded(fil.Extension))
                                    {
                                        if (bCancle)
                                            return;

                                        vAddFileToBackupList(fil);
                                        if (bCancle)
                                            return;

                                        DataXMLHandler.nPopulatedCount += 1;
                                        Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.ConsumeItem(LanreNor.PathHelper.GetWindowsPhysicalPath(curFile.FullName));
                                    }
                                }
                                else
                                    vAddFileToBackupList(fil);

                                // Pauses once per file, whether or not the file was queued.
                                vThrottle();
                            }
                            #endregion

                            // Subfolders are pushed only after the folder's files are done.
                            // Excluded folders are never pushed, so their whole subtree is
                            // skipped.
                            foreach (String foundDir in foundDirs)
                            {
                                if (!IsExcluded(foundDir, true))
                                    folders.Push(PathHelper.GetWindowsPhysicalPath(foundDir));
                            }

                            // In Intelli mode, folders themselves become items. An empty,
                            // non-excluded folder is queued as a DirectoryInfo entry, then counted
                            // and consumed. A non-empty folder is counted and consumed only when
                            // the versioning manager says it is already backed up.
                            if (Settings.GetInstance().IsIntelli())
                            {
                                if (foundDirs.Length == 0 && foundFiles.Length == 0)
                                {
                                    if (!IsExcluded(currentFolderPath, true))
                                    {
                                        if (bCancle)
                                            return;
                                        string tempDirPath = PathHelper.GetWindowsPhysicalPath(currentFolderPath);
                                        if (tempDirPath.Length > 250)
                                        {
                                            AddLongFileNameToDB(tempDirPath);
                                            continue;
                                        }
                                        vAddFileToBackupList(new DirectoryInfo(tempDirPath));
                                        if (bCancle)
                                            return;

                                        DataXMLHandler.nPopulatedCount += 1;
                                        Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.ConsumeItem(currentFolderPath);
                                    }
                                }
                                else
                                {
                                    if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.IsBackedup(currentFolderPath))
                                    {
                                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("File is already backed up: " + currentFolderPath);
                                        DataXMLHandler.nPopulatedCount += 1;
                                        Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.ConsumeItem(currentFolderPath);
                                    }

                                }
                            }


                        } // Is a folder else end


                    }
                    catch (Exception ex)
                    {
                        // Per-folder catch: the failing folder is logged and the walk continues
                        // with the next one on the stack.
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch (contiue Next Direcotry ...) Exception Msg :: ", ex);
                        continue;
                    }
                } // Loop ends here
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-folder try; the walk stops here.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("DataXmLTypes --- recursiveSearch Exception :: ", ex);

            }
        }

        /// <summary>
        /// Sleeps 10 ms per file unless the CPU mode is TurboMode. The pause is also skipped for
        /// the main scanner while the manager is in Scanning state on machines with 8 or more
        /// cores. For example, 5,000 files on a 4-core machine in a non-turbo mode add about 50
        /// seconds of sleep.
        /// </summary>
        void vThrottle()
        {
            if (Dalvonia.CommonTypes.CoreStaticMembers.oSettings.CPUMode != Dalvonia.CommonTypes.eunmCPUMode.TurboMode)
            {
                if (Dalvonia.CommonTypes.CoreStaticMembers.oSettings.NumberofCPUCores >= 8 && Dalvonia.CommonTypes.CoreStaticMembers.oCurrentBackupManagerState == BackupManagerStatus.Scanning && bIsMainScanner)
                    return;

                System.Threading.Thread.Sleep(10);
            }
        }
    }


    /// <summary>
    /// One extension group: a type tag, the extensions that belong to it, and flags for thumbnails,
    /// streaming and compression.
    /// </summary>
    class FilesExtensions
    {
        public FilesExtensionsTypes enumExtensiontype;
        public List<string> lstExtensions;
        public Boolean bGenerateThumbnail, bIsStreamable, bForceCompress,bSkipCompression;

        public FilesExtensions()
        {
            enumExtensiontype = FilesExtensionsTypes.NotSet;
            lstExtensions = new List<string>();
        }

        /// <summary>
        /// Blank or dot-only values such as "", " " or "..." are rejected. Anything else is stored
        /// exactly as passed, untrimmed and in its original case.
        /// </summary>
        public void vAddExtension(String sExtension)
        {
            //Prevent the possibilty of having blank entries
            if (string.IsNullOrEmpty(sExtension.Trim().TrimStart(new char[] { '.' })))
                return;

            lstExtensions.Add(sExtension);
        }

        /// <summary>
        /// Exact, case-sensitive list match, so "JPG" does not match a stored "jpg".
        /// </summary>
        public bool bIsExtensionIncluded(String sExtension)
        {
            return lstExtensions.Contains(sExtension);
        }

        /// <summary>
        /// Finds the group an extension belongs to. The argument has its leading dots dropped and
        /// is lowercased, so ".JPG" becomes "jpg"; groups must store extensions in that form to
        /// match. The GenerateThumbs group is never returned, and the first match in dictionary
        /// enumeration order wins. A blank extension, or one found in no group, yields a new Custom
        /// group marked streamable and not force-compressed when compression is disabled, and null
        /// otherwise.
        /// </summary>
        public static FilesExtensions oSearchForExtensionOnFilesLists(String sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> DicListToSearch)
        {
            if (string.IsNullOrEmpty(sExtension.Trim().TrimStart(new char[] { '.' })))
            {
                if (Settings.GetInstance().DisableCompression())
                    return new FilesExtensions()
                    {
                        bIsStreamable = true,
                        bForceCompress = false,
                        bGenerateThumbnail = false,
                        lstExtensions = new List<string>(),
                        enumExtensiontype = FilesExtensionsTypes.Custom
                    };

                return null;
            }
            foreach (FilesExtensions oCurElem in DicListToSearch.Values)
            {
                if (oCurElem.enumExtensiontype != FilesExtensionsTypes.GenerateThumbs)
                {
                    if (oCurElem.lstExtensions.Contains(sExtension.TrimStart(new char[] { '.' }).ToLower()))
                        return oCurElem;
                }
            }

            if (Settings.GetInstance().DisableCompression())
                return new FilesExtensions()
                    {
                        bIsStreamable = true,
                        bForceCompress = false,
                        bGenerateThumbnail = false,
                        enumExtensiontype = FilesExtensionsTypes.Custom,
                        lstExtensions = new List<string>()
                    };

            return null;

        }

        /// <summary>
        /// Reports whether an extension is in the GenerateThumbs group, after dropping leading dots
        /// and lowercasing. It is always false in Intelli mode or for an empty extension. The
        /// dictionary must contain a GenerateThumbs key, because the indexer throws
        /// KeyNotFoundException otherwise. A null or empty group gives false.
        /// </summary>
        public static Boolean isGenerateThumbExtension(String extension, Dictionary<FilesExtensionsTypes, FilesExtensions> DicListToSearch)
        {
            if (Settings.GetInstance().IsIntelli())
                return false;

            String sExtensionToCheck = extension.TrimStart(new char[] { '.' }).ToLower();

            if (String.IsNullOrEmpty(sExtensionToCheck))
                return false;

            FilesExtensions f2 = DicListToSearch[FilesExtensionsTypes.GenerateThumbs];

            if (f2 == null || f2.lstExtensions.Count == 0)
                return false;

            return f2.lstExtensions.Contains(sExtensionToCheck);
        }
    }
}
