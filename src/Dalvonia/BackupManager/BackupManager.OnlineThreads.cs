/*
 * Starts the background work that talks to the online service and handles what comes back from it.
 * Each vStart method checks bBackupManagerAborted, builds a handler (Upload, RemoveFile, Delete,
 * Rename, GlobalDeDup or newfolder), subscribes this class's methods to its events, and calls
 * vSendOnlineHandlerRequest with a new MachineInfo on a dedicated thread. The bShouldStartOM flags
 * are cleared while a handler is being created or run, and set back to true on failure, so a later
 * call can build it again. Files the service reports as deleted on the web are converted to local
 * paths and written as excluded items into QueueGUI.xml and Queue.xml. Remove-item events take a
 * file out of the backup list and the versioning cache, and delete its temporary files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Xml.XPath;
using JalteTra;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using LanreNor;

namespace Dalvonia.BackupManager
{
    partial class BackupManager
    {
        /// <summary>
        /// Caling abortspeed function in OMHandlerBase 
        /// </summary>
        private void AbortSpeedCalculation()
        {
            // Only acts once vStartOnlineManagerUploadThread has assigned the handler. When CES is
            // enabled no upload handler is built there, so this call does nothing unless an
            // earlier handler is still stored.
            if (oUploadOnlineHandler != null)
                oUploadOnlineHandler.AbortSpeed();
        }

        /// <summary>
        /// Start OnlineManager Upload Thread
        /// </summary>
        private void vStartOnlineManagerUploadThread()
        {
            // An aborted manager starts no new upload work.
            if (bBackupManagerAborted)
                return;

            if (oSettings._DalvoniaCESConfig.CESEnabled)
                return;

            // The flag is cleared on the caller's thread before the handler exists. Only the
            // generic exception path on the worker sets it back to true. An abort leaves it false.
            bShouldStartOMForUpload = false;

            // The handler is built and its events are subscribed before the worker starts, so no
            // event raised by the request can be missed.
            oUploadOnlineHandler = new Upload();

            oUploadOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oUploadOnlineHandler_OnlineHandlerActionComplete);
            oUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
            oUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
            oUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
            oUploadOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);
            oUploadOnlineHandler.ReportSpeedEvent += new OnlineHandlerBase.ReportSpeedDelegate(oUploadOnlineHandler_ReportSpeedEvent);

            // The user-flags and remove-item events go to the same methods that the dedup and
            // newfolder handlers use, so all three share that handling.
            oUploadOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);


            oUploadOnlineHandler.RemoveDeletedItemEvent += new LanreNor.SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);
            // The request blocks, so it runs on its own thread. The thread is kept in
            // oUploadThread, which the caller can reach after this method returns.
            oUploadThread = new Thread(() =>
            {
                try
                {
                    // A culture built from an empty name is the invariant culture. Number and date
                    // formatting on this worker therefore does not follow the user's locale.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    CoreStaticMembers.ologger.LogToFile("Enter vStartOnlineManagerUploadThread ", LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);

                    // Everything the handler raises during this call runs on this worker thread,
                    // not on the thread that started the upload.
                    oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());//Start upload Thread 
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    // Logs the failure and re-arms bShouldStartOMForUpload so that a later start
                    // attempt can build a fresh handler.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Upload instance ... Ex.Message " + e.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                    bShouldStartOMForUpload = true;
                }
            });
            oUploadThread.Start();
        }

        /// <summary>
        /// OnlineManager Upload Speed
        /// </summary>
        /// <param name="dSpeedinBytes"></param>
        private void oUploadOnlineHandler_ReportSpeedEvent(double dSpeedinBytes)
        {
            // Keeps only the most recent figure. Each report overwrites the previous one with no
            // averaging.
            dCalculatedUploadSpeed = dSpeedinBytes;
        }

        /// <summary>
        /// Start OnlineManager Remove Thread
        /// </summary>
        public void vStartOnlineManagerRemoveThread(List<string> lstRemovedFiles)
        {
            // Unlike the upload start, there is no CES check and no start flag here. Every call
            // that is not aborted starts a new thread.
            if (bBackupManagerAborted)
                return;

            Thread oRemoveThread;

            oRemoveThread = new Thread(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);
                    // The RemoveFile handler is built on the worker and stored in a shared field,
                    // so overlapping calls replace each other's reference. The lambda captures the
                    // caller's list object itself, not a copy.
                    oRemoveOnlineHandler = new RemoveFile(lstRemovedFiles);
                    oRemoveOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oRemoveHandler_OnlineHandlerActionCompleteEvent);
                    oRemoveOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRemoveHandler_OnlineHandlerErrorEvent);

                    oRemoveOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());

                }
                catch (Exception e)
                {
                    // A failed remove is only logged. No flag is re-armed and nothing is retried.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Remove instance ... Ex.Message " + e.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);

                }
            });
            oRemoveThread.Start();
        }

        /// <summary>
        /// OnlineManager remove File Complete events
        /// </summary>
        private void oRemoveHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            #region Write Log File

            // Writes the raw server response to the debug log and takes no other action.
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerActionCompleteEvent --- Sucess Remove From Server  " + sXMLResponse, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
            #endregion

        }

        /// <summary>
        /// OnlineManager Error Events
        /// </summary>
        private void oRemoveHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            #region Write Log File

            // The error code and the server's response text are logged together; nothing else is
            // done on a failed remove.
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
            #endregion
        }


        /// <summary>
        /// Upload, GlobalDeDup and newfolder handlers all subscribe to this one public method, so
        /// it can run on any of their worker threads.
        /// </summary>
        public void OnlineHandler_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... BEGIN REMOVE FILES ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

            // The GUI queue is updated first, then Queue.xml, and only then is
            // WebDeletedfilesRecievedEvent raised. The boolean results of both writes are ignored,
            // so the event is raised even if a write failed.
            bAddtoQueGUIXML(lstWebDeletedFiles);
            AddToQueueXML(lstWebDeletedFiles);
            WebDeletedfilesRecievedEvent(lstWebDeletedFiles);

            CoreStaticMembers.ologger.LogToFile("OnlineHandler_WebDeletedFilesCompleteEvent .... END REMOVE FILES ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);
        }

        /// <summary>
        /// Add PathList into Queue.xml to be back in file created scenario
        /// and user can change his/her mind and backup directory again
        /// </summary>
        /// <param name="lstPaths">PathList which is needed to be backed-up</param>
        /// <returns> True if success</returns>
        private bool AddToQueueXML(List<string> lstPaths)
        {
            // Queue.xml sits in the job folder, next to the QueueGUI.xml that bAddtoQueGUIXML
            // writes.
            string sQueFile = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "Queue.xml");
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities named in the file.
            xmlDoc.XmlResolver = null;

            //write into xml file
            try
            {
                // If the file is missing, the document stays empty and a new root is created
                // below.
                if (File.Exists(sQueFile))
                    xmlDoc.Load(sQueFile);

                // An existing root is reused whatever its name. Otherwise a new Data element is
                // created, which is attached only at the end.
                XmlElement elemData = xmlDoc.DocumentElement ?? xmlDoc.CreateElement("Data");



                // Every path is appended as a new Item without looking for an existing one, so
                // repeated reports of the same path add duplicate entries.
                foreach (string sPath in lstPaths)
                {
                    // The converter returns an empty string for input it cannot map. That value
                    // passes through the steps below and becomes an item with type "0" and an
                    // empty path.
                    string sConvertedPath = sConvertFilePathFromRelative(sPath);

                    try
                    {

                        XmlElement elemItem = xmlDoc.CreateElement("Item");

                        XmlAttribute attrType = xmlDoc.CreateAttribute("type");
                        // A trailing backslash marks a folder. For example, "/C/Docs/" converts to
                        // "C:\Docs\", giving type "1", while "C:\Docs\a.txt" gives type "0".
                        attrType.InnerText = sConvertedPath.EndsWith(@"\") ? "1" : "0";
                        elemItem.Attributes.Append(attrType);

                        XmlAttribute attrPath = xmlDoc.CreateAttribute("path");
                        // TrimEnd strips every trailing backslash, so "C:\Docs\" is stored as
                        // "C:\Docs". The folder or file distinction is kept only in the type
                        // attribute.
                        attrPath.InnerText = sConvertedPath.TrimEnd(new char[] { '\\' });
                        elemItem.Attributes.Append(attrPath);

                        XmlAttribute attrExclude = xmlDoc.CreateAttribute("exclude");
                        // Every item written here is marked as excluded.
                        attrExclude.InnerText = "1";
                        elemItem.Attributes.Append(attrExclude);

                        elemData.AppendChild(elemItem);
                    }
                    catch (Exception exX)
                    {
                        // A failure on one path is logged and the loop moves on to the next path.
                        CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sConvertedPath + "   Ex.Message ::: " + exX.Message, LogActionStatus.clsFailed, LogActionType.clsLogInformational);
                    }
                }

                // Only a newly created root has no parent. A root loaded from the file is already
                // attached.
                if (elemData.ParentNode == null)
                    xmlDoc.AppendChild(elemData);
                // Errors from loading or saving fall through to the outer catch, which returns
                // false.
                Settings.SaveXml(xmlDoc, sQueFile);
                return true;
            }
            catch (Exception exX)
            {
                CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + exX.Message, LogActionStatus.clsFailed, LogActionType.clsLogInformational);
                return false;
            }


        }


        /// <summary>
        /// Add PathList into QueueGUI.xml to be back in file created scenario
        /// and user can change his/her mind and backup directory again
        /// </summary>
        /// <param name="lstPaths">PathList which is needed to be backed-up</param>
        /// <returns> True if success</returns>
        private bool bAddtoQueGUIXML(List<string> lstPaths)
        {
            // QueueGUI.xml is updated in place when it exists, and is rebuilt from scratch when it
            // does not.
            string sQueFile = Path.Combine(oSettings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;

            if (File.Exists(sQueFile))
            {
                //write into xml file
                try
                {
                    // A load failure, for example from malformed XML, skips every path and returns
                    // false without writing the file.
                    xmlDoc.Load(sQueFile);
                    foreach (string sslitedPath in lstPaths)
                    {
                        string sPath = sConvertFilePathFromRelative(sslitedPath);
                        // The lookup key is trimmed exactly as stored paths are. That lets
                        // "C:\Docs\" match an existing Item whose path is "C:\Docs".
                        // Settings.XPathLiteral turns the key into the literal that is spliced
                        // into the query text.
                        string sPathLiteral = Settings.XPathLiteral(sPath.TrimEnd(new char[] { '\\' }));
                        try
                        {
                            // The query only finds Item elements directly under a root named Data.
                            // The same expression is evaluated again on the next line to get the
                            // node.
                            if (xmlDoc.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]") != null)
                            {
                                XmlNode xmlNodeParent = xmlDoc.SelectSingleNode("Data/Item[@path=" + sPathLiteral + "]");
                                XmlAttribute attrExclude = xmlDoc.CreateAttribute("exclude");
                                attrExclude.InnerText = "1";
                                // XmlAttributeCollection.Append replaces an attribute of the same
                                // name. An existing item therefore ends with exactly one
                                // exclude="1", and its type and path are left as they were.
                                xmlNodeParent.Attributes.Append(attrExclude);

                            }
                            else
                            {
                                // If the root is not named Data, this returns null. AppendChild
                                // then throws, and the per-path catch logs it, so the path is
                                // skipped.
                                XmlNode xmlNodeParent = xmlDoc.SelectSingleNode("Data");
                                XmlElement elemItem = xmlDoc.CreateElement("Item");

                                XmlAttribute attrType = xmlDoc.CreateAttribute("type");
                                // The type is taken from the untrimmed converted path, so a
                                // trailing backslash still marks a folder.
                                attrType.InnerText = sPath.EndsWith(@"\") ? "1" : "0";
                                elemItem.Attributes.Append(attrType);

                                XmlAttribute attrPath = xmlDoc.CreateAttribute("path");
                                attrPath.InnerText = sPath.TrimEnd(new char[] { '\\' });
                                elemItem.Attributes.Append(attrPath);

                                XmlAttribute attrExclude = xmlDoc.CreateAttribute("exclude");
                                attrExclude.InnerText = "1";
                                elemItem.Attributes.Append(attrExclude);

                                xmlNodeParent.AppendChild(elemItem);
                            }
                        }
                        catch (Exception exX)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sPath + "   Ex.Message ::: " + exX.Message, LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                        }
                    }
                    // The file is saved even if some paths failed, so the paths that succeeded are
                    // kept.
                    Settings.SaveXml(xmlDoc, sQueFile);
                    return true;
                }
                catch (Exception exX)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + exX.Message, LogActionStatus.clsFailed, LogActionType.clsLogInformational);
                    return false;
                }

            }
            else
            {
                //write into xml file
                try
                {

                    // This branch builds a new document whose root is Data. The query in the other
                    // branch expects that root on later runs.
                    XmlElement elemData = xmlDoc.CreateElement("Data");



                    foreach (string sPath in lstPaths)
                    {
                        string sConvertedPath = sConvertFilePathFromRelative(sPath);

                        try
                        {

                            XmlElement elemItem = xmlDoc.CreateElement("Item");

                            XmlAttribute attrType = xmlDoc.CreateAttribute("type");
                            attrType.InnerText = sConvertedPath.EndsWith(@"\") ? "1" : "0";
                            elemItem.Attributes.Append(attrType);

                            XmlAttribute attrPath = xmlDoc.CreateAttribute("path");
                            attrPath.InnerText = sConvertedPath.TrimEnd(new char[] { '\\' });
                            elemItem.Attributes.Append(attrPath);

                            XmlAttribute attrExclude = xmlDoc.CreateAttribute("exclude");
                            attrExclude.InnerText = "1";
                            elemItem.Attributes.Append(attrExclude);

                            elemData.AppendChild(elemItem);
                        }
                        catch (Exception exX)
                        {
                            CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing the file on Que GUI : " + sConvertedPath + "   Ex.Message ::: " + exX.Message, LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                        }
                    }

                    // The root is attached after all items have been added, and the result then
                    // overwrites any file written in the meantime.
                    xmlDoc.AppendChild(elemData);
                    Settings.SaveXml(xmlDoc, sQueFile);
                    return true;
                }
                catch (Exception exX)
                {
                    CoreStaticMembers.ologger.LogToFile("BackupManager ... bAddtoQueGUIXML ...  Error While Writing  on Que GUI :   Ex.Message ::: " + exX.Message, LogActionStatus.clsFailed, LogActionType.clsLogInformational);
                    return false;
                }

            }
        }

        /// <summary>
        /// Update sub-folders overlay
        /// </summary>
        /// <param name="sDirectory">can be a file or folder path</param>
        private void UpdateRemovedDirectoriesOverlay(string sDirectory)
        {
            try
            {
                // The walk is depth-first using an explicit stack instead of recursion. The
                // capacity of 20 is only a starting size; the stack grows as needed.
                Stack<string> stkDirectories = new Stack<string>(20);

                // Only the subfolders of the start path have their overlay cleared. The start path
                // itself is pushed but never passed to the overlay handlers.
                stkDirectories.Push(sDirectory);

                while (stkDirectories.Count > 0)
                {
                    string sDir = stkDirectories.Pop();
                    string[] directories;
                    try
                    {
                        // An IOException here, such as the start path being a file, is not caught
                        // by the two handlers below. It reaches the outer catch and ends the whole
                        // walk.
                        directories = System.IO.Directory.GetDirectories(sDir);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A folder that cannot be listed is skipped, along with everything beneath
                        // it.
                        continue;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }

                    foreach (string currentDirectory in directories)
                    {
                        try
                        {
                            DirectoryInfo directoryInfo = new DirectoryInfo(currentDirectory);

                            // Junctions are resolved only when DontFollowJunctions is false.
                            // Otherwise a junction is treated like any other folder.
                            if (!Settings.GetInstance()._Configurations.DontFollowJunctions)
                            {
                                if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                                {
                                    // The directory is a junction point
                                    try
                                    {
                                        // An inaccessible reparse point is skipped completely. The
                                        // continue also skips the push below, so its subfolders
                                        // are never visited.
                                        if (JunctionPoint.IsReparsePointAccessible(currentDirectory))
                                        {
                                            string sJunctionTarget = JunctionPoint.GetTarget(currentDirectory, true);
                                            if (!string.IsNullOrEmpty(sJunctionTarget))
                                            {
                                                // Only the overlay update uses the junction target.
                                                // The original junction path is still what gets
                                                // pushed for further listing.
                                                directoryInfo = new DirectoryInfo(sJunctionTarget);
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // When the target cannot be read, the junction's own path
                                        // is used for the overlay update.
                                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + directoryInfo.FullName, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                                        // If we cannot get the reparse point target continue to next folders
                                    }
                                }
                            }

                            // Update overlay status of folder
                            if (CoreStaticMembers.oIconOverlayhandler != null && CoreStaticMembers.oShellNotifyHandler != null)
                            {
                                // The overlay update needs both shell handlers. If either one is
                                // null, folders are still walked but nothing is updated.
                                CoreStaticMembers.oIconOverlayhandler.bDeleteStatus(directoryInfo.FullName);
                                CoreStaticMembers.oShellNotifyHandler.vRemoveItem(directoryInfo.FullName, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while updating one folder is logged, and that folder is
                            // still pushed so its children are visited.
                            CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + currentDirectory, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                            // Continue to next item
                        }

                        // Every subfolder that was not skipped is pushed, so the whole tree below
                        // the start path is visited.
                        stkDirectories.Push(currentDirectory);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the inner handlers end up here, and they stop the
                // rest of the walk.
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                // Skip this folder
            }
        }

        /// <summary>
        /// convert from relative path format returned from updater to full absolute path
        /// </summary>
        /// <param name="sFilePath"></param>
        /// <returns></returns>
        private string sConvertFilePathFromRelative(string sFilePath)
        {
            // The incoming path uses '/' separators, with the drive letter or server name as its
            // first segment.
            string sFixedPath = sFilePath;// Actual File Path from server

            // replace / with Directory.Seperator
            sFixedPath = sFixedPath.Replace('/', Path.DirectorySeparatorChar);

            // remove leading Directory.Seperator if there
            int znIndex = -1;
            // Strips every leading separator, one per pass, until the first separator is no longer
            // at position 0.
            do
            {
                znIndex = sFixedPath.IndexOf(Path.DirectorySeparatorChar);
                if (znIndex == 0)
                {
                    sFixedPath = sFixedPath.Remove(0, 1);
                    // An input made only of separators, such as "/" or "//", becomes empty and is
                    // rejected.
                    if (string.IsNullOrEmpty(sFixedPath))
                    {
                        //log the message as the file path specified is incorrect & return
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + sFilePath, LogActionStatus.clsFailed,
                               LogActionType.clsLogCriticalErrors);
                        return string.Empty;
                    }
                }
            } while (znIndex == 0);

            // A path with no separator left after stripping, such as "file.txt", has no root
            // segment and is rejected with an empty string.
            if (znIndex == -1)
            {
                //log the message as the file path specified is incorrect & return
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + sFilePath, LogActionStatus.clsFailed,
                         LogActionType.clsLogCriticalErrors);
                return string.Empty;
            }

            // A one-character first segment is read as a drive letter: "/C/Users/a.txt" becomes
            // "C\Users\a.txt" and then "C:\Users\a.txt". Any longer segment becomes a UNC path:
            // "/srv/share/f.txt" becomes "\\srv\share\f.txt".
            if (znIndex == 1)
                sFixedPath = sFixedPath.Insert(znIndex, ":");
            else
                sFixedPath = sFixedPath.Insert(0, @"\\");

            return sFixedPath;
        }

        /// <summary>
        /// Start OnlineManager Purge Thread
        /// </summary>
        private void vStartOnlineManagerPurgeThread(List<DeletedFile> lstDeletedFiles)
        {
            // Aborting only blocks new purges. It does not stop one that is already running.
            if (bBackupManagerAborted)
                return;

            Thread oPurgeThread;

            oPurgeThread = new Thread(() =>
            {
                try
                {
                    // Uses the invariant culture here as well, so number and date formatting on
                    // this worker does not follow the user's locale.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                    // This flag is cleared on the worker, not the caller. It is set back to true
                    // both after the request returns and on failure, so it is false only while a
                    // purge is running.
                    bShouldStartOMForPurge = false;

                    // The Delete handler is stored in a shared field, so a second purge replaces
                    // the first one's reference.
                    oPurgeOnlineHandler = new Delete(lstDeletedFiles);

                    oPurgeOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                    oPurgeOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oPurgeOnlineHandler_OnlineHandlerErrorEvent);

                    oPurgeOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());

                    bShouldStartOMForPurge = true;
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Purge instance ... Ex.Message " + e.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                    bShouldStartOMForPurge = true;
                }
            });
            oPurgeThread.Start();

        }

        /// <summary>
        /// Start OnlineManager Rename Thread
        /// </summary>
        private void vStartOnlineManagerRenameThread(List<RenamedPath> lstRenamedFiles)
        {
            // Aborting only blocks new renames. It does not stop one that is already running.
            if (bBackupManagerAborted)
                return;

            Thread oRenameThread;

            oRenameThread = new Thread(() =>
            {
                // The thread body has no try block of its own. vCallOnlineRename catches its own
                // exceptions.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                vCallOnlineRename(lstRenamedFiles);
            });
            oRenameThread.Start();

        }

        private void vCallOnlineRename(List<RenamedPath> lstRenamedFiles)
        {
            try
            {
                // As with purge, the flag is false only while the rename request runs, and it is
                // set back to true whether the request succeeds or throws.
                bShouldStartOMForRename = false;

                oRenameOnlineHandler = new Rename(lstRenamedFiles);

                // Completion and delete-files events are routed to the purge handlers, whose
                // bodies are empty, so a finished rename triggers no further work here.
                oRenameOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent);
                oRenameOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oRenameOnlineHandler_OnlineHandlerErrorEvent);
                oRenameOnlineHandler.OnlineHandleDeleteFilesCompleteEvent += new OnlineHandlerBase.OnlineHandleDeleteFilesCompleteDelegate(oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent);

                // The rename request blocks for as long as vSendOnlineHandlerRequest runs, keeping
                // the flag cleared until it returns.
                oRenameOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());

                bShouldStartOMForRename = true;
            }
            catch (Exception e)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM Rename instance ... Ex.Message " + e.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                bShouldStartOMForRename = true;
            }
        }
        /// <summary>
        /// OnlineManager Error Events
        /// </summary>
        /// <param name="enumErrorCode"></param>
        /// <param name="sXMLResponse"></param>
        private void oPurgeOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            // Purge errors are only logged; nothing is retried and no flag is changed.
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Remove ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
        }

        private void oRenameOnlineHandler_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            // Rename errors are logged only. The rename flag is still set back to true by
            // vCallOnlineRename once the request returns.
            CoreStaticMembers.ologger.LogToFile("oRemoveHandler_OnlineHandlerErrorEvent --- Failed to Rename ErrorCode : " + enumErrorCode + "Error Message : " + sXMLResponse, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
        }

        /// <summary>
        /// OnlineManager Purge File Complete events
        /// </summary>
        /// <param name="sXMLResponse"></param>
        private void oPurgeOnlineHandler_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {

        }
        /// <summary>
        /// The per-file result dictionary is accepted and ignored.
        /// </summary>
        private void oPurgeOnlineHandler_OnlineHandleDeleteFilesCompleteEvent(Dictionary<string, bool> filesStates)
        {

        }


        /// <summary>
        /// Start OnlineManager CheckDeDup Thread
        /// </summary>
        private void vStartOnlineManagerCheckDeDupThread()
        {
            // The BEGIN line is logged before the abort check, so it also appears for calls that
            // do nothing.
            CoreStaticMembers.ologger.LogToFile("BEGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

            if (bBackupManagerAborted)
                return;

            Thread oCheckDeDupThread;

            oCheckDeDupThread = new Thread(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                    // The handler and its timer are built only the first time, or again after a
                    // failure has set the flag back to true. Later calls reuse the stored handler.
                    if (bShouldStartOMForCheckDeDup)
                    {
                        CoreStaticMembers.ologger.LogToFile("Create CheckDeDup OnlinHandler Object ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                        // The flag is cleared before construction, so a concurrent call that reads
                        // it afterwards skips creation and goes straight to the lock.
                        bShouldStartOMForCheckDeDup = false;
                        oCheckDeDupOnlineHandler = new GlobalDeDup();
                        oCheckDeDupOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(oCheckDeDupOnlineHandler_OnlineHandlerActionComplete);
                        oCheckDeDupOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oCheckDeDupOnlineHandler_OnlineHandlerError);
                        oCheckDeDupOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                        oCheckDeDupOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(oCheckDeDupOnlineHandler_DeDuplicationFailedEvent);
                        oCheckDeDupOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oCheckDeDupOnlineHandler_UploadFilesCompleteEvent);
                        oCheckDeDupOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);

                        oCheckDeDupOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                        oCheckDeDupOnlineHandler.RemoveDeletedItemEvent += new LanreNor.SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);


                        // The timer fires every 15000 ms (15 seconds) on a thread-pool thread and
                        // keeps running after this thread ends. Enabled = true starts it.
                        oGlobalDeDupTimer = new System.Timers.Timer();
                        oGlobalDeDupTimer.Interval = 15000;
                        //Hook up the Elapsed event for the timer. 
                        oGlobalDeDupTimer.Elapsed += new ElapsedEventHandler(oGlobalDeDupTimer_Elapsed);
                        oGlobalDeDupTimer.Enabled = true;


                    }

                    CoreStaticMembers.ologger.LogToFile("WAITING BIGIN  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                    // The lock lets only one dedup request run at a time. A second call waits here
                    // until the first request returns.
                    lock (ODeDupLockObject)
                    {
                        // The abort flag is checked again after the wait, so threads that were
                        // queued behind a long request give up once the manager has been aborted.
                        if (bBackupManagerAborted)
                            return;
                        CoreStaticMembers.ologger.LogToFile("WAITING END  vStartOnlineManagerCheckDeDupThread .... ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                        CoreStaticMembers.ologger.LogToFile("Send CheckDeDup Request to OM ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);
                        oCheckDeDupOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    // Setting the flag back to true makes the next call build a new handler and a
                    // new timer.
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM CheckDeDup instance ... Ex.Message " + e.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                    bShouldStartOMForCheckDeDup = true;
                }
            });
            oCheckDeDupThread.Start();

        }

        private void OCheckDeDupOnlineHandler_RemoveItemEvent(string filePath, string guid)
        {
            try
            {
                // Removes the file from the backup list first, so that step still happens if the
                // versioning lookup below throws.
                m_backupList.RemoveEntryEx(filePath);

                // Find matching items in DB and include it as deleted item
                List<string> lstDeletedItems = new List<string>();
                if (CoreStaticMembers.oVersioningManager != null)
                {
                    // The cache is keyed by the hash of the full path, so at most this one path
                    // can be added to the list.
                    UInt64 hashCode = Platform.ComputeHashEx(filePath);
                    if (CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(hashCode))
                    {
                        lstDeletedItems.Add(filePath);
                        CoreStaticMembers.ologger.LogToFile("Add file to Deleted items  : " + filePath + "  because it child of the watcher folder Path :::  " + filePath, LogActionStatus.clsFailed, LogActionType.clsLogInformational);
                    }

                }
                if (lstDeletedItems.Count > 0)
                {
                    // Reached only when the list is non-empty, which already requires
                    // oVersioningManager to be non-null.
                    CoreStaticMembers.oVersioningManager.RemoveMultiItems(lstDeletedItems);

                }
                // Delete used temp files
                try
                {
                    // Temporary files are named after the guid, with .gsxml and ._gsxml
                    // companions, in both the dedup temp folder and the backup cache. File.Delete
                    // does not throw for a missing file, but the first deletion that does throw
                    // skips the rest.
                    string sFilePath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, guid);
                    File.Delete(sFilePath);
                    File.Delete(sFilePath + ".gsxml");
                    File.Delete(sFilePath + "._gsxml");

                    sFilePath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory, guid);
                    File.Delete(sFilePath);
                    File.Delete(sFilePath + ".gsxml");
                    File.Delete(sFilePath + "._gsxml");
                }
                catch (Exception)
                {
                    CoreStaticMembers.ologger.LogException("Failed deleting file and gsxml");
                }
            }
            catch (Exception)
            {
                // Any failure before the temp-file cleanup skips that cleanup entirely, and only
                // this message is logged.
                CoreStaticMembers.ologger.LogException("Failed removing deleted file from pending and backup lists: " + filePath);
            }
        }
        /// <summary>
        /// Start OnlineManager newfolder Thread
        /// </summary>
        private void vStartOnlineManagernewfolderThread()
        {
            // NOTE: This is applicale to Intelli Version only
            if (!Settings.GetInstance().IsIntelli())
                return;

            // Non-Intelli installations return before anything is logged. The abort check comes
            // after this log line.
            CoreStaticMembers.ologger.LogToFile("BEGIN  vStartOnlineManager newfolder Thread .... ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

            if (bBackupManagerAborted)
                return;

            Thread onewfolderThread;

            onewfolderThread = new Thread(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

                    // Follows the same create-once pattern as the dedup thread, with its own flag,
                    // handler, timer and lock.
                    if (bShouldStartOMFornewfolder)
                    {
                        CoreStaticMembers.ologger.LogToFile("Create newfolder OnlinHandler Object ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                        bShouldStartOMFornewfolder = false;
                        onewfolderOnlineHandler = new newfolder();
                        onewfolderOnlineHandler.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(onewfolderOnlineHandler_OnlineHandlerActionComplete);
                        onewfolderOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(onewfolderOnlineHandler_OnlineHandlerError);
                        onewfolderOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
                        onewfolderOnlineHandler.DeDuplicationFailedEvent += new OnlineHandlerBase.DeDuplicationCheckFailedDelegate(onewfolderOnlineHandler_DeDuplicationFailedEvent);
                        onewfolderOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(onewfolderOnlineHandler_UploadFilesCompleteEvent);
                        onewfolderOnlineHandler.OnlineHandlerWebDeletedFilesCompleteEvent += new OnlineHandlerBase.OnlineHandlerWebDeletedFilesCompleteDelegate(OnlineHandler_WebDeletedFilesCompleteEvent);

                        onewfolderOnlineHandler.OnlineHandlerUserFlagsUpdatedEvent += new OnlineHandlerBase.OnlineHandlerUserFlagsUpdated(oCheckDeDupOnlineHandler_UserFlagsUpdateEvent);
                        onewfolderOnlineHandler.RemoveDeletedItemEvent += new LanreNor.SharedEvents.RemoveItemDelegate(OCheckDeDupOnlineHandler_RemoveItemEvent);


                        // A separate 15-second timer, independent of the dedup timer, is started
                        // for the newfolder handler.
                        onewfolderTimer = new System.Timers.Timer();
                        onewfolderTimer.Interval = 15000;
                        //Hook up the Elapsed event for the timer. 
                        onewfolderTimer.Elapsed += new ElapsedEventHandler(onewfolderTimer_Elapsed);
                        onewfolderTimer.Enabled = true;


                    }

                    CoreStaticMembers.ologger.LogToFile("WAITING BIGIN  vStartOnlineManagernewfolderThread .... ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                    // This lock is separate from the dedup lock, so a newfolder request and a
                    // dedup request can run at the same time.
                    lock (OnewfolderLockObject)
                    {
                        if (bBackupManagerAborted)
                            return;
                        CoreStaticMembers.ologger.LogToFile("WAITING END  vStartOnlineManagernewfolderThread .... ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);

                        CoreStaticMembers.ologger.LogToFile("Send newfolder Request to OM ", LogActionStatus.clsFailed, LogActionType.clsLogInformational);
                        onewfolderOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
                    }
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    CoreStaticMembers.ologger.LogToFile("Exception while trying to start OM newfolder instance ... Ex.Message " + e.Message, LogActionStatus.clsFailed, LogActionType.clsLogDebugMessages);
                    // Re-arming the flag makes the next call rebuild the newfolder handler and its
                    // timer.
                    bShouldStartOMFornewfolder = true;
                }
            });
            onewfolderThread.Start();

        }


        /// <summary>
        /// OnlineManager user flags updated events
        /// </summary>
        /// <param name="nFlags"></param>
        private void oCheckDeDupOnlineHandler_UserFlagsUpdateEvent(int nFlags)
        {
            // Forwards the flags only when something has subscribed, and does nothing otherwise.
            if (BackupManagerBackupManagerUserFlagsUpdatedEvent != null)
                BackupManagerBackupManagerUserFlagsUpdatedEvent(nFlags);
        }

    }
}
