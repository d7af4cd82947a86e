/*
 * Detects renames by pairing files that disappeared with files that appeared. A pair matches when
 * both paths have the same depth and differ in exactly one segment, and size and modification time
 * are equal. lstGetRenamedFilesList collects such pairs and removes each matched entry from both
 * input lists. vDetectRenamedFolder then collapses each group whose new folder holds exactly its
 * renamed files into one folder entry. RenamedPath compares by new path only, which that grouping
 * relies on. A static flag stops matching early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvonia.Versioning;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using JalteTra;

namespace Dalvonia.BackupManager
{
    public class RenameObject
    {
        public RenamedPath renamedPath { get; set; }
        public DateTime lastRenameTime { get; set; }
        public int HitsDetected { get; set; }
        public DateTime firstRenameTime { get; set; }
        /// <summary>
        /// Both counters use local DateTime.Now and truncate toward zero, so 2.9 seconds reads as
        /// 2.
        /// </summary>
        public int SecondsSinceFirstRename
        {
            get
            {
                return (int)(DateTime.Now - firstRenameTime).TotalSeconds;
            }
        }

        public int SecondsSinceLastRename
        {
            get
            {
                return (int)(DateTime.Now - lastRenameTime).TotalSeconds;
            }
        }
    }

    public class RenamedPath
    {
        public string sOldFilePath = null;
        public string sNewFilePath = null;
        public DateTime RenameTime { get; set; }

        /// <summary>
        /// Equality and hash use only sNewFilePath, compared ordinally and case-sensitively. Two
        /// entries with different old paths but the same new path count as one dictionary key,
        /// while paths differing only in letter case don't.
        /// </summary>
        public override int GetHashCode()
        {
            return sNewFilePath == null ? 0 : sNewFilePath.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            RenamedPath oPath = obj as RenamedPath;
            return oPath != null && oPath.sNewFilePath == this.sNewFilePath;
        }
       
    }
    
    class RenamedFilesDetector
    {
       
        /// <summary>
        /// Lives as long as the instance and is returned directly, so repeated calls on one
        /// detector accumulate into it, and callers hold the same list.
        /// </summary>
        private List<RenamedPath> lstRenamedFiles = new List<RenamedPath>();

        /// <summary>
        /// Static, so FilesPopulator.Cancel stops every detector; nothing here resets it.
        /// </summary>
        public static bool bCancle = false;

        public RenamedFilesDetector()
        {

        }



        /// <summary>
        /// For each created path still on disk, every deleted entry is tested in turn:
        /// bIsOneSubRootOfPathChanged first, then equal size, then LastWriteTime as a UTC file
        /// time. Both input lists are modified. Example: deleted C:\Docs\A\r.txt and created
        /// C:\Docs\B\r.txt, with equal size and time, yield one RenamedPath.
        /// </summary>
        public List<RenamedPath> lstGetRenamedFilesList(List<DeletedFile> lstDeletedFiles, BackupList lstCreatedFiles)
        {
            foreach (string sPath in lstCreatedFiles.lstGetCopyOfList())
            {
                FileInfo NewFileInfo = new FileInfo(sPath);

                if (NewFileInfo.Exists)
                {
                    for (int i = 0; i < lstDeletedFiles.Count; i++)
                    {
                        DeletedFile OldPath = lstDeletedFiles[i];

                        if (bIsOneSubRootOfPathChanged(OldPath.sFilePath, NewFileInfo.FullName.ToLower()))
                        {

                            if (OldPath.lUnCompressedSize == NewFileInfo.Length)
                            {
                                if (OldPath.lModificationDate == NewFileInfo.LastWriteTime.ToFileTimeUtc())
                                {
                                    RenamedPath oNavigatedPath = new RenamedPath();
                                    oNavigatedPath.sOldFilePath = OldPath.sFilePath;
                                    oNavigatedPath.sNewFilePath = NewFileInfo.FullName;
                                    lstRenamedFiles.Add(oNavigatedPath);


                                    if (CoreStaticMembers.oIconOverlayhandler != null)
                                    {
                                        try
                                        {

                                            IconOverLyStatus currentFileState = CoreStaticMembers.oIconOverlayhandler.enumGetFileStatus(oNavigatedPath.sOldFilePath);


                                            CoreStaticMembers.ologger.LogToFile("Renamed files Detected While Scannig  ..... Renamed file .... Old file Path State ::: " + currentFileState.ToString(), JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);

                                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(oNavigatedPath.sNewFilePath, currentFileState);
                                        }
                                        catch (Exception ex) { }
                                    }
                                    CoreStaticMembers.ologger.LogToFile("Renamed files Detected While Scannig ... Old FileName : " + oNavigatedPath.sOldFilePath + " New FileName :" + oNavigatedPath.sNewFilePath, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
                                    // Stepping i back after RemoveAt keeps the entry that slid
                                    // into slot i from being skipped.
                                    lstDeletedFiles.RemoveAt(i); //Removing Deleted File....
                                    i--;
                                    //Removing created file also becuse we have to do job for it
                                    lstCreatedFiles.eventWaitForBulkProcessing.WaitOne();
                                    lstCreatedFiles.RemoveEntry(NewFileInfo);
                                }
                            }
                            // A 10 ms pause follows each path-shape match, whether or not size and
                            // time matched.
                            System.Threading.Thread.Sleep(10);
                        }
                        // Checked after each comparison, so a cancel returns the pairs found so
                        // far.
                        if (bCancle == true)
                        {
                            return lstRenamedFiles;
                        }
                    }
                }
            }
            return lstRenamedFiles;
        }


        /// <summary>
        /// Groups renames by their parent folders, keyed by the new parent only. A folder counts as
        /// renamed when its top-level files are exactly the renamed files of its group: same count,
        /// each path found by exact string match. Its files then leave lstInputRenamedFiles, which
        /// is modified, and one parent entry replaces them. Folder entries come first, then the
        /// remaining files. Example: C:\Old\a and C:\Old\b moved to C:\New\a and C:\New\b, with
        /// nothing else in C:\New, become one entry from C:\Old to C:\New.
        /// </summary>
        public List<RenamedPath> vDetectRenamedFolder(List<RenamedPath> lstInputRenamedFiles)
        {
            List<RenamedPath> lstFinalFileAndFolders = new List<RenamedPath>();
            Dictionary<RenamedPath, List<RenamedPath>> dictRenamedFilesGroup = new Dictionary<RenamedPath, List<RenamedPath>>();

            foreach (RenamedPath oPath in lstInputRenamedFiles)
            {
                RenamedPath parentPath = new RenamedPath();
                parentPath.sNewFilePath = Directory.GetParent(oPath.sNewFilePath).FullName;
                // The old parent kept for a group is the one from the first file that created the
                // key.
                parentPath.sOldFilePath = Directory.GetParent(oPath.sOldFilePath).FullName;
                parentPath.RenameTime = DateTime.UtcNow;
                if (!dictRenamedFilesGroup.ContainsKey(parentPath))
                {
                    List<RenamedPath> lstRenamedItems = new List<RenamedPath>();
                    if (!lstRenamedItems.Contains(oPath))
                        lstRenamedItems.Add(oPath);

                    dictRenamedFilesGroup.Add(parentPath, lstRenamedItems);
                }
                else
                {
                    dictRenamedFilesGroup[parentPath].Add(oPath);
                }
            }

            bool IsMatchedAllofFiles = false;
            foreach (RenamedPath oParentPath in dictRenamedFilesGroup.Keys)
            {
                // Lists only files directly in the folder, not those in subfolders.
                string[] sAllChildPath = Directory.GetFiles(oParentPath.sNewFilePath);
               
                List<RenamedPath> lstRenamedFiles = dictRenamedFilesGroup[oParentPath];
                
                IsMatchedAllofFiles = true;
                if (lstRenamedFiles.Count == sAllChildPath.Length)
                {
                    foreach (string item in sAllChildPath)
                    {
                        if (lstRenamedFiles.Find(oPath => oPath.sNewFilePath == item) == null)
                        {
                            IsMatchedAllofFiles = false;
                            break;
                        }
                    }
                }
                else
                {
                    IsMatchedAllofFiles = false;
                }

                if (IsMatchedAllofFiles)
                {
                    for (int i = 0; i < lstInputRenamedFiles.Count; i++)
                    {
                        if (lstRenamedFiles.Contains(lstInputRenamedFiles[i]))
                        {
                            lstInputRenamedFiles.RemoveAt(i);
                            i--;
                        }
                    }
                    lstFinalFileAndFolders.Add(oParentPath);
                }
            }

            lstFinalFileAndFolders.AddRange(lstInputRenamedFiles);
            return  lstFinalFileAndFolders;
        }


        /// <summary>
        /// Returns true only when both paths have the same separator count and exactly one
        /// backslash-separated segment differs, ignoring case. Renaming the file (C:\D\a.txt to
        /// C:\D\b.txt) or one folder on its path qualifies. Identical paths give zero changes and
        /// return false.
        /// </summary>
        private bool bIsOneSubRootOfPathChanged(string sOldPath, string sNewPath)
        {
            if (nCountSlashes(sOldPath) != nCountSlashes(sNewPath))
            {
                return false;
            }

            //Cehcking that only one folder has been changed or not
            string[] sOldPathArray = sOldPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string[] sNewPathArray = sNewPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            int nChangesCount = 0;
            for (int i = 0; i < sOldPathArray.Length; i++)
            {
                if (!sOldPathArray[i].Equals(sNewPathArray[i], StringComparison.OrdinalIgnoreCase))
                {
                    if (++nChangesCount > 1)
                    {
                        return false;
                    }
                }
            }

            //Checking it is changed or not
            if (nChangesCount == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Leading backslashes are trimmed, so a UNC prefix isn't counted. The loop also stops
        /// before the last character, so a trailing separator isn't counted. Example:
        /// \\srv\share\f.txt becomes srv\share\f.txt and gives 2.
        /// </summary>
        private int nCountSlashes(string sPath)
        {
            int nCount = 0;
            sPath = sPath.TrimStart(new char[] { '\\', '\\' });
            for (int i = 0; i < sPath.Length - 1; i++)
            {
                if (sPath[i] == '/' || sPath[i] == '\\')
                {
                    nCount++;
                }
            }
            return nCount;
        }

       



        /// <summary>
        /// Orders RenamedPath items by RenameTime, earliest first; equal times compare as 0.
        /// </summary>
        internal class AscendTimeCompare : System.Collections.Generic.IComparer<RenamedPath>
        {
            public int Compare(RenamedPath X, RenamedPath Y)
            {
                if (X.RenameTime < Y.RenameTime)
                {
                    return -1;
                }
                else if (X.RenameTime > Y.RenameTime)
                {
                    return 1;
                }
                else
                    return 0;
            }
        }
    }

   

}
