/*
 * Wraps an icon overlay engine object built from a state file. Its status calls report failure
 * through a bool or a fallback value and keep the exception text in ErrorMessage instead of
 * throwing. vStartIconOvelyEngine must run first, since it creates the wrapper; until it succeeds,
 * every other call fails inside its try block and takes that error path. Set, delete and reset are
 * serialized on lockObject. UpdateRemovedDirectoriesOverlay walks a directory tree, sets each
 * subfolder to OLS_FOLDER_INCLOUD through the shared handler in CoreStaticMembers and collects the
 * file paths it can reach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.CommonTypes;
using JalteTra;

namespace Dalvonia
{
    public class IconOverlyHandler
    {
        /// <summary>
        /// Holds the message of the most recent exception caught by any method; success does not
        /// clear it, so it can describe an older failure.
        /// </summary>
        private string sErrorMessage;
        public string ErrorMessage
        {
            get { return sErrorMessage; }
            set { sErrorMessage = value; }
        }
       
        /// <summary>
        /// Null until vStartIconOvelyEngine succeeds.
        /// </summary>
        IconOverlayComm.CComWrapper oWrapper;
        // object for locking icon ovelrya object
        object lockObject = new Object();

        public IconOverlyHandler()
        {
     
        }

        /// <summary>
        /// If construction throws, oWrapper keeps its previous value (null on the first call), and
        /// the message is both logged and stored.
        /// </summary>
        public void vStartIconOvelyEngine(string sStateFilePath)
        {
            try
            {
                oWrapper = new IconOverlayComm.CComWrapper(sStateFilePath);
            }
            catch (Exception Ex)
            {
                ErrorMessage = Ex.Message;
                CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStartIconOvelyEngine ..... EX message :::" + Ex.Message);
            }
        }

        /// <summary>
        /// Passes the enum's numeric value to the wrapper; true only means the call returned
        /// without throwing.
        /// </summary>
        public bool bSetIconStatus(string sFilePath, IconOverLyStatus enumStatus)
        {
            lock (this.lockObject)
            {
                try
                {
                    oWrapper.UpdateFileStatus(sFilePath, (int)enumStatus);
                    return true;
                }
                catch (Exception Ex)
                {
                    ErrorMessage = Ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes the wrapper's entry for the path; an unstarted engine or any other exception
        /// gives false, with the text in ErrorMessage.
        /// </summary>
        public bool bDeleteStatus(string sFilePath)
        {
            lock (this.lockObject)
            {
                try
                {
                    oWrapper.RemoveFileInfo(sFilePath);
                    return true;
                }
                catch (Exception Ex)
                {
                    ErrorMessage = Ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// The END line is written only when Reset returns normally, so a START line without a
        /// matching END line in the log marks a failed reset.
        /// </summary>
        public bool bResetOvelryaEngine()
        {
            lock (this.lockObject)
            {
                try
                {
                    CoreStaticMembers.ologger.LogToFile("START bResetOvelryaEngine");
                    oWrapper.Reset();
                    CoreStaticMembers.ologger.LogToFile("END bResetOvelryaEngine");
                    return true;
                }
                catch (Exception Ex)
                {
                    ErrorMessage = Ex.Message;
                    return false;
                }
            }

        }

        /// <summary>
        /// Casts the wrapper's int directly to IconOverLyStatus; any exception, such as one from an
        /// unstarted engine, yields NotFound.
        /// </summary>
        public IconOverLyStatus enumGetFileStatus(string sFilePath)
        {
            try
            {
                return (IconOverLyStatus)oWrapper.GetFileStatus(sFilePath);
            }
            catch (Exception Ex)
            {
                ErrorMessage = Ex.Message;
                return IconOverLyStatus.NotFound;
            }
        }


        /// <summary>
        /// Errors are logged and stored but never thrown, so a caller learns of a failed save only
        /// from ErrorMessage.
        /// </summary>
        public void vSaveOverLayStateToDisk()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("START vSaveOverLayStateToDisk");
                oWrapper.SaveOverlayToDisk();
                CoreStaticMembers.ologger.LogToFile("END vSaveOverLayStateToDisk");
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vSaveOverLayStateToDisk ..... EX message :::" + Ex.Message);
                ErrorMessage = Ex.Message;
            }
        }

        /// <summary>
        /// As with saving, a failure to stop is only logged and stored in ErrorMessage.
        /// </summary>
        public void vStopOvelrayEngine()
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("START vStopOvelrayEngine");
                oWrapper.Stop();
                CoreStaticMembers.ologger.LogToFile("END vStopOvelrayEngine");
            }
            catch (Exception Ex)
            {
                CoreStaticMembers.ologger.LogToFile(" IconOverlyHandler --- vStopOvelrayEngine ..... EX message :::" + Ex.Message);
                ErrorMessage = Ex.Message;
            }
        }


        /// <summary>
        /// Starts the walk with an empty visited set compared case-insensitively, so C:\Data and
        /// c:\data count as one folder.
        /// </summary>
        public void UpdateRemovedDirectoriesOverlay(string sNewDirectoryName, ref List<string> lstFilesPaths)
        {
            UpdateRemovedDirectoriesOverlay(sNewDirectoryName, ref lstFilesPaths, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Works depth-first: each subfolder gets its overlay and is walked before the current
        /// folder's own files are appended, so files from deeper folders land in lstFilesPaths
        /// first. The start folder itself gets no overlay.
        /// </summary>
        private void UpdateRemovedDirectoriesOverlay(string sNewDirectoryName, ref List<string> lstFilesPaths, HashSet<string> visited)
        {
            try
            {
                DirectoryInfo newDirectoryInfo = new DirectoryInfo(sNewDirectoryName);
                // Trailing separators are trimmed so C:\x\ and C:\x share one entry; a folder that
                // was already seen, such as one reached again through a junction loop, returns at
                // once.
                if (!visited.Add(newDirectoryInfo.FullName.TrimEnd(Path.DirectorySeparatorChar)))
                    return;

                //  enumerate all directories
                DirectoryInfo[] directories = newDirectoryInfo.GetDirectories();
                foreach (DirectoryInfo di in directories)
                {
                    try
                    {
                        // check if directory is Junction
                        DirectoryInfo di2 = di;
                        // With DontFollowJunctions set, reparse-point folders are skipped
                        // outright, with no overlay and no descent.
                        if (Settings.GetInstance()._Configurations.DontFollowJunctions && (di.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                            continue;
                        if (!Settings.GetInstance()._Configurations.DontFollowJunctions && (di.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        {
                            try
                            {
                                // An inaccessible reparse point is skipped; an accessible one is
                                // replaced by its resolved target, or kept as it is when the
                                // target comes back empty.
                                if (JunctionPoint.IsReparsePointAccessible(di.FullName))
                                {
                                    String sTarget = JunctionPoint.GetTarget(di.FullName, true);
                                    if (!String.IsNullOrEmpty(sTarget))
                                    {
                                        di2 = new DirectoryInfo(sTarget);
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            catch (Exception exinj)
                            {
                                // If resolving fails, di2 still points at the junction itself, so
                                // the junction is marked and walked under its own path.
                                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + di.FullName, LogActionStatus.Information, LogActionType.Folder);
                                CoreStaticMembers.ologger.LogToFile("Exception: " + exinj.Message, LogActionStatus.Information, LogActionType.Folder);
                            }
                        }

                        // update overlay
                        if (CoreStaticMembers.oIconOverlayhandler != null)
                        {
                            // Goes through the shared handler rather than this instance, and its
                            // bool result is ignored.
                            CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(di2.FullName, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                        }
                        UpdateRemovedDirectoriesOverlay(di2.FullName, ref lstFilesPaths, visited);

                    }
                    catch (Exception ex)
                    {
                        // A failure on one subfolder is logged, and the loop moves on to the next.
                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + di.FullName, LogActionStatus.Information, LogActionType.Folder);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Information, LogActionType.Folder);
                    }

                }

                //Adding Files in List
                FileInfo[] fileInfos = newDirectoryInfo.GetFiles();
                foreach (FileInfo fi in fileInfos)
                {
                    try
                    {
                        // Files are only collected here; no overlay is set for them in this
                        // method.
                        lstFilesPaths.Add(fi.FullName);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to Update Ovelrya for  file: " + fi.FullName, LogActionStatus.Information, LogActionType.Folder);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Information, LogActionType.Folder);
                    }

                }
            }
            catch (Exception ex)
            {
                // Reached when the folder itself cannot be listed; nothing more is added for it,
                // but work on subfolders that finished before a GetFiles failure stays done.
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sNewDirectoryName, LogActionStatus.Information, LogActionType.Folder);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Information, LogActionType.Folder);
            }
        }
    }
}
