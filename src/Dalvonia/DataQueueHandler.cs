/*
 * Applies a pending backup queue file to the stored include and exclude XML lists, then passes the
 * same changes to the backup manager. AddQueueItem moves Queue.xml aside and parses its Item
 * entries into per-drive filter lists through LoadFilters and AddSingleFilter. It drops include
 * items on drives that are not allowed, folds the rest into the data and auto-exclude documents
 * with MergeXmls, and then asks the DalvoniaBackupManager to add, remove, reload filters and
 * restart its watcher. Cold-storage items are mirrored into the policy XML's CustomItems section:
 * AddOnPolicy adds them and MergeXmls removes them. Filter lists are keyed by lower-case drive
 * root, such as "c:\", and each drive's list is sorted with DepthComparer after loading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Xml;
using JalteTra;
using Dalvonia.CommonTypes;
using LanreNor;
using DordeLix.GSFilters;
using FileAttributes = System.IO.FileAttributes;

namespace Dalvonia
{
    /// <summary>
    /// Holds an optional backup manager. Without one, AddQueueItem logs and returns before touching
    /// the queue, while the static members work on their own.
    /// </summary>
    public class DataQueueHandler
    {
        /// <summary>
        /// Receives the add, remove and reload calls from AddQueueItem; stays null when the
        /// parameterless constructor is used.
        /// </summary>
        private DalvoniaBackupManager _backupManager = null;
        /// <summary>
        /// Settings singleton captured when the instance is created, then used for the job folder
        /// and the XML paths in AddQueueItem.
        /// </summary>
        private Settings _settings = Settings.GetInstance();

        public DataQueueHandler(DalvoniaBackupManager Manager)
        {
            _backupManager = Manager;
        }

        /// <summary>
        /// Leaves the manager null, so AddQueueItem on such an instance only logs an error once it
        /// finds the queue file.
        /// </summary>
        public DataQueueHandler()
        {
            _backupManager = null;
        }

        public delegate void NonAllowedDriveNotificationDelegate();

        /// <summary>
        /// Raised from AddQueueItem after include items on drives rejected by IsDriveAllowed have
        /// been dropped from the queue, and only when a subscriber is attached.
        /// </summary>
        public event NonAllowedDriveNotificationDelegate NonAllowedDriveNotification;

        /// <summary>
        /// Discards the pending queue by deleting Queue.xml in the job folder, so a later
        /// AddQueueItem finds no file and returns after logging.
        /// </summary>
        public static void RemoveUnAuthorizedChanges()
        {
            var settings = Settings.GetInstance();
            var strFile = PathHelper.AddBS(settings._DalvoniaPaths.JobFolder) + "Queue.xml";
            var queFileGui = Path.Combine(settings._DalvoniaPaths.JobFolder, "QueueGUI.xml");
            File.Delete(strFile);
        }

        /// <summary>
        /// Returns true for every path when non-local drives are allowed. Otherwise it compares the
        /// path's root, ignoring case, with the names in LocalDrivesEnumHandler.LocalDrivesList.
        /// For the key "c:\" built by AddSingleFilter, Path.GetPathRoot gives "c:\", which matches
        /// a DriveInfo named "C:\". The list is read as it stands; AddQueueItem refreshes it with
        /// LoadLocalDrivesList before the checks.
        /// </summary>
        private bool IsDriveAllowed(string path)
        {
            if (Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup)
                return true;

            string drv = string.Empty;
            try
            {
                drv = Path.GetPathRoot(path);
                foreach (DriveInfo di in LocalDrivesEnumHandler.LocalDrivesList)
                {
                    if (string.Compare(drv, di.Name, true) == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // A path whose root cannot be parsed, or a failure while reading the drive list,
                // counts as not allowed.
                return false;
            }
        }

        /// <summary>
        /// Processes Queue.xml in the job folder, pass after pass, while a queue file is present.
        /// Each pass merges the queue's items into the data and auto-exclude XML files and then
        /// pushes the same changes to the backup manager. Any exception inside a pass ends the
        /// whole run with a log entry. The finally block then deletes the renamed copy, falling
        /// back to Queue.xml itself if that delete throws.
        /// </summary>
        public void AddQueueItem()
        {
            var strQueueFilePath = PathHelper.AddBS(_settings._DalvoniaPaths.JobFolder) + "Queue.xml";
            // Without a queue file there is nothing to do, and the miss is only logged.
            if (!File.Exists(strQueueFilePath))
            {
                CoreStaticMembers.ologger.LogToFile("Could not find file: " + strQueueFilePath);
                return;
            }

            if (_backupManager == null)
            {
                CoreStaticMembers.ologger.LogToFile("null backup manager specified", LogActionStatus.Error, LogActionType.Exception);
                return;
            }

            int ManagerState = (int)_backupManager.GetBackupManagerStatus();

            try
            {
                // One pass per queue file; if a new Queue.xml exists when a pass ends, the while
                // condition starts another pass for it.
                do
                {
                    string sTempPath;
                    try
                    {
                        // Renaming to Queue.xml.tmp lets a newly written Queue.xml exist next to
                        // the one being processed. File.Move throws if the .tmp file already
                        // exists or the source is locked, and the pass then reads Queue.xml in
                        // place.
                        File.Move(strQueueFilePath, strQueueFilePath + ".tmp");
                        sTempPath = strQueueFilePath + ".tmp";
                    }
                    catch
                    {
                        sTempPath = strQueueFilePath;
                    }

                    // Created fresh on each pass so filters from an earlier queue file are not
                    // applied again.
                    Dictionary<string, List<GsFilter>> QueueFilters = new Dictionary<string, List<GsFilter>>();
                    // Groups the queue's items by drive root. If the file cannot be loaded, the
                    // dictionary stays empty and the merge and manager steps below are skipped.
                    LoadFilters(sTempPath, ref QueueFilters);

                    // With non-local drives disallowed, every drive key is checked. Include items
                    // on rejected drives are taken out of this pass and flagged in the GUI queue
                    // file.
                    if (!Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup)
                    {
                        // Refreshes the local drive list that IsDriveAllowed compares against.
                        LocalDrivesEnumHandler.LoadLocalDrivesList(false);
                        List<string> excludedList = new List<string>();
                        // The keys are copied so entries can be removed from QueueFilters inside
                        // the loop without breaking the enumeration.
                        var drvKeys = new List<string>(QueueFilters.Keys);
                        bool triggerNotification = false;
                        foreach (string drv in drvKeys)
                        {
                            List<GsFilter> filterList = QueueFilters[drv];
                            if (IsDriveAllowed(drv) == false)
                            {
                                bool hasExclude = false;
                                foreach (GsFilter fltr in filterList)
                                {
                                    // Only include items are collected for the GUI file and the
                                    // notification; exclude items on the same drive are not.
                                    if (fltr.enumFilterMode == FilterMode.Include)
                                    {
                                        triggerNotification = true;
                                        excludedList.Add(fltr.sItemPath);
                                        hasExclude = true;
                                    }
                                }

                                // The whole drive entry is removed, exclude items included, when
                                // it held at least one include item. A rejected drive that holds
                                // only exclude items stays and is merged normally.
                                if (hasExclude)
                                    QueueFilters.Remove(drv);
                            }
                        }

                        // Fires at most once per pass, after all drives are checked, and only if
                        // some include item was dropped.
                        if (triggerNotification && NonAllowedDriveNotification != null)
                            NonAllowedDriveNotification();

                        var queFileGui = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "QueueGUI.xml");
                        var guiDocument = new XmlDocument();
                        // With a null XmlResolver, external resources referenced by the GUI
                        // document are not fetched while loading.
                        guiDocument.XmlResolver = null;
                        if (File.Exists(queFileGui))
                        {
                            guiDocument.Load(queFileGui);
                            foreach (string strPath in excludedList)
                            {
                                if (!string.IsNullOrEmpty(strPath))
                                {
                                    var xpath = Settings.XPathLiteral(strPath);
                                    // Only the first Data/Item whose path attribute equals the
                                    // path exactly gets the flag; XPath equality is
                                    // case-sensitive, so a differently cased path finds no node
                                    // and is skipped.
                                    XmlNode node = guiDocument.SelectSingleNode("Data/Item[@path=" + xpath + "]");
                                    if (node != null)
                                    {
                                        // XmlAttributeCollection.Append replaces an attribute of
                                        // the same name, so a repeated run leaves a single
                                        // exclude="1" on the node.
                                        XmlAttribute xAttrib = guiDocument.CreateAttribute("exclude");
                                        xAttrib.InnerText = "1";
                                        node.Attributes.Append(xAttrib);
                                    }
                                }
                            }
                            // Saved only when the GUI file already existed; this code never
                            // creates it.
                            Settings.SaveXml(guiDocument, queFileGui);
                        }
                    }

                    Dictionary<string, List<GsFilter>> DataCollection = new Dictionary<string, List<GsFilter>>();

                    XmlDocument xDataType = null;
                    // Both lists are reloaded from disk on each pass, so a pass sees what the
                    // previous pass saved. A missing file leaves its document null, and MergeXmls
                    // creates it.
                    if (File.Exists(_settings._DalvoniaPaths.DataXMLPath))
                    {
                        xDataType = new XmlDocument();
                        xDataType.Load(_settings._DalvoniaPaths.DataXMLPath);
                    }

                    XmlDocument xExecludeType = null;
                    if (File.Exists(_settings._DalvoniaPaths.AutoExcludeXMLPathEx))
                    {
                        xExecludeType = new XmlDocument();
                        xExecludeType.Load(_settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                    }

                    // An empty queue, or one whose drives were all removed above, skips saving,
                    // the in-pass delete of the queue copy and the manager calls.
                    if (QueueFilters.Count > 0)
                    {
                        // Both documents are passed by reference because MergeXmls replaces a null
                        // one with a newly created and saved file.
                        MergeXmls(ref xDataType, ref xExecludeType, QueueFilters);

                        // Written back after the merge, since MergeXmls itself only writes these
                        // files when it has to create them.
                        if (xDataType != null) 
                            Settings.SaveXml(xDataType, _settings._DalvoniaPaths.DataXMLPath);

                        if (xExecludeType != null) 
                            Settings.SaveXml(xExecludeType, _settings._DalvoniaPaths.AutoExcludeXMLPathEx);

                        try
                        {
                            // Removes the processed copy inside the pass. When the pass read
                            // Queue.xml in place, this deletes that file, which lets the loop end.
                            File.Delete(sTempPath);
                        }
                        catch (Exception ex) //not crucial fail, it will not harm the product
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to delete Queue file: " + sTempPath, LogActionStatus.Error, LogActionType.Debug);
                            CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                        }

                        if (_backupManager != null)
                        {
                            Dictionary<string, Dalvonia.Scheduler.ItemType> RemoveFiltersList = new Dictionary<string, Dalvonia.Scheduler.ItemType>();
                            Dictionary<string, Dalvonia.BackupManager.ItemType> AddFiltersList = new Dictionary<string, Dalvonia.BackupManager.ItemType>();
                            // Splits the merged filters by mode: exclude items go to the removal
                            // list, and include items go to the addition list and to the policy
                            // file. Both lists are dictionaries keyed by path, so a path that
                            // appears twice throws ArgumentException, which ends the run through
                            // the outer catch.
                            foreach (string sDrive in QueueFilters.Keys)
                            {
                                foreach (GsFilter filter in QueueFilters[sDrive])
                                {
                                    if (filter.enumFilterMode == FilterMode.Exclude)
                                    {
                                        // ItemType.File maps to TypeFile, and every other item
                                        // type maps to TypeFolder.
                                        RemoveFiltersList.Add(filter.sItemPath, filter.enumItemType == ItemType.File ? Dalvonia.Scheduler.ItemType.TypeFile : Dalvonia.Scheduler.ItemType.TypeFolder);
                                    }
                                    else
                                    {
                                        AddFiltersList.Add(filter.sItemPath, filter.enumItemType == ItemType.File ? Dalvonia.BackupManager.ItemType.TypeFile : Dalvonia.BackupManager.ItemType.TypeFolder);

                                        //Add cold storage updates
                                        AddOnPolicy(filter.sItemPath, filter.enumItemType, filter.bIsColdStorage);
                                    }
                                }
                            }

                            CoreStaticMembers.ologger.LogToFile("Reloading cold storage rules");
                            // Reloaded on every pass that reaches this point, even when no include
                            // item wrote to the policy file.
                            _backupManager.ReloadColdStorageRules();
                            CoreStaticMembers.ologger.LogToFile("Cold storage rules reloaded");
                            
                            bool filtersAlreadyReloaded = false;

                            if (AddFiltersList.Count > 0)
                            {
                                // Filters are reloaded before AddQueueItems is called, and the
                                // flag prevents a second reload after the watcher restarts.
                                _backupManager.ReloadFilters();
                                filtersAlreadyReloaded = true;
                                _backupManager.AddQueueItems(AddFiltersList);
                            }

                            if (RemoveFiltersList.Count > 0)
                                _backupManager.RemoveItems(RemoveFiltersList, false, true);

                            if ((RemoveFiltersList.Count > 0 || AddFiltersList.Count > 0))
                            {
                                // The watcher restarts once per pass whenever anything was added
                                // or removed. Filters are reloaded here only if the addition
                                // branch has not already done it.
                                _backupManager.RestartWatcher(true);
                                if (!filtersAlreadyReloaded)
                                    _backupManager.ReloadFilters();
                            }
                        }
                    }

                    // Handles the in-place case: if the rename failed and Queue.xml still exists
                    // after processing, the while condition would read it again without end, so
                    // the run stops here instead.
                    if (sTempPath == strQueueFilePath && File.Exists(sTempPath))
                        break;
                }
                while (File.Exists(strQueueFilePath));

                return;
            }
            catch (Exception ex)
            {
                // Any failure in a pass, including XML parse or save errors, is logged here and
                // ends the run without starting another pass.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing added/removed items", LogActionStatus.Error, LogActionType.Debug);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
            }
            finally
            {
                try
                {
                    // Removes the renamed copy left behind by a finished or failed pass. If this
                    // delete throws, Queue.xml itself is deleted instead, and an exception from
                    // that second delete escapes the method.
                    File.Delete(strQueueFilePath+".tmp");
                }
                catch
                {
                    File.Delete(strQueueFilePath);
                }
            }
        }

        /// <summary>
        /// Appends one entry to Policy/Data/CustomItems in the policy XML: itemCS for cold storage,
        /// item otherwise. The whole file is loaded and saved on each call. Failures, such as a
        /// missing policy file, are logged and the entry is dropped.
        /// </summary>
        private void AddOnPolicy(string path, ItemType type, bool isCold)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath);
                var node = doc.SelectSingleNode("Policy/Data/CustomItems");
                if (node == null)
                {
                    node = doc.CreateElement("CustomItems");
                    // The new element goes under Policy/Data; if that element is absent, the call
                    // throws and the catch logs it.
                    node = doc.SelectSingleNode("Policy/Data").AppendChild(node);
                }

                // Folder paths go through AddBS, the same step LoadFilters applies to folder
                // items.
                if (type == ItemType.Folder)
                    path = PathHelper.AddBS(path);
                XmlElement item = doc.CreateElement(isCold ? "itemCS" : "item");
                item.InnerText = path;
                node.AppendChild(item);

                Settings.SaveXml(doc, Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed adding path to policy: " + path, ex);
            }
        }

        /// <summary>
        /// Case-insensitive prefix test: true when the first PresumedParent.Length characters of
        /// Path equal PresumedParent. Path "C:\Data\a.txt" with PresumedParent "C:\Data\" gives
        /// true. "C:\Database" against "C:\Data\" gives false because the eighth character differs.
        /// </summary>
        private bool IsParentAdded(string Path, string PresumedParent)
        {
            if (string.Compare(Path, 0, PresumedParent, 0, PresumedParent.Length, true) == 0)
            {
                return true;
            }
            return false;
        }

        #region Recursive Enumeration Methods

        /// <summary>
        /// Walks sDirectory depth-first and records every subdirectory under it as a TypeFolder
        /// entry in RemovedFiles; files are not added. Junctions are followed to their targets
        /// unless DontFollowJunctions is set. Failures are logged per directory, so one unreadable
        /// child does not stop its siblings.
        /// </summary>
        private void RemovePendingFilesInDirectory(string sDirectory, ref Dictionary<string, Dalvonia.Scheduler.ItemType> RemovedFiles)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(sDirectory);

                foreach (DirectoryInfo chld in di.GetDirectories())
                {
                    try
                    {
                        DirectoryInfo diTarget = chld;
                        // Only reparse-point children are resolved, and only when following
                        // junctions is enabled. When it is disabled, the junction is recorded and
                        // walked under its own path.
                        if (!Settings.GetInstance()._Configurations.DontFollowJunctions && (chld.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        {
                            try
                            {
                                // A reparse point that cannot be accessed is skipped entirely,
                                // neither recorded nor walked.
                                if (JunctionPoint.IsReparsePointAccessible(chld.FullName))
                                {
                                    string sTarget = JunctionPoint.GetTarget(chld.FullName, true);
                                    // An empty target keeps the junction's own path as the entry.
                                    if (!string.IsNullOrEmpty(sTarget))
                                        diTarget = new DirectoryInfo(sTarget);
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // If resolving the target throws, the failure is logged and the
                                // junction's own path is used.
                                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + chld.FullName, LogActionStatus.Error, LogActionType.Debug);
                                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                            }
                        }
                        // Adding a path already in the dictionary throws ArgumentException, for
                        // example when two junctions lead to the same target. The catch below logs
                        // it, and that subtree is not walked again.
                        RemovedFiles.Add(diTarget.FullName, Dalvonia.Scheduler.ItemType.TypeFolder);
                        RemovePendingFilesInDirectory(diTarget.FullName, ref RemovedFiles);
                    }	
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + chld.FullName, LogActionStatus.Error, LogActionType.Debug);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when sDirectory itself cannot be listed; RemovedFiles keeps whatever was
                // added before the failure.
                CoreStaticMembers.ologger.LogToFile("Failed to enumerate directory: " + sDirectory, LogActionStatus.Error, LogActionType.Debug);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
            }
        }

        #endregion Recursive Enumeration Methods

        /// <summary>
        /// Folds queue filters into the data document (include items) and the auto-exclude document
        /// (exclude items). For each filter, matching entries are first removed from the target
        /// document and the new entry is written, then matching entries are removed from the other
        /// document, so the path stays only in the list its filter names. Folder filters match by
        /// prefix and file filters by whole path, both ignoring case. Removing an entry marked
        /// IsColdStorage also removes matching itemCS entries from the policy XML.
        /// </summary>
        public static void MergeXmls(ref XmlDocument xDataXml, ref XmlDocument xExcludeXml, Dictionary<string, List<GsFilter>> QueueFilters, bool bCheckCMStates = false)
        {
            Settings settings = Settings.GetInstance();
            // Both kinds of change are applied unless bCheckCMStates is true. In that case
            // EnableAddFiles and EnableRemoveFiles can turn either kind off, and filters of a
            // disabled kind are skipped.
            bool addFiles = true;
            bool removeFiles = true;
            if (bCheckCMStates)
            {
                addFiles = settings._Configurations.EnableAddFiles;
                removeFiles = settings._Configurations.EnableRemoveFiles;
            }

            foreach (string sPartition in QueueFilters.Keys)
            {
                foreach (GsFilter filter in QueueFilters[sPartition])
                {
                    // Filters without a path are skipped; with a zero length, the prefix
                    // comparison below would match every entry.
                    if (string.IsNullOrEmpty(filter.sItemPath))
                        continue;

                    if (filter.enumFilterMode == FilterMode.Include && addFiles)
                    {
                        bool needToAdd = true;
                        if (xDataXml != null)
                        {
                            // GetElementsByTagName returns a live list, so it is walked from the
                            // end; removing node i leaves the indexes below i unchanged.
                            XmlNodeList nList = xDataXml.GetElementsByTagName("Item");
                            for (int i = nList.Count - 1; i >= 0; i--)
                            {
                                string sPath = nList[i].Attributes["path"].Value;
                                // Folder entries (type "1") go through AddBS before the
                                // comparison, so they have the same form as folder filter paths
                                // from LoadFilters.
                                if (nList[i].Attributes["type"].Value == "1")
                                {
                                    sPath = PathHelper.AddBS(sPath);
                                }

                                // An entry without an IsColdStorage attribute throws
                                // NullReferenceException on .Value, and the empty catch keeps the
                                // default "0".
                                string isColdStorage = "0";
                                try
                                {
                                    isColdStorage = nList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                { }

                                bool removeItem = false;
                                // A file filter removes only the entry with the same path. A
                                // folder filter removes every entry whose path starts with the
                                // filter path. Filter "C:\Docs\" removes "C:\Docs\" and the folder
                                // "C:\Docs\Work" (compared as "C:\Docs\Work\"), but not
                                // "C:\Docs2\", whose eighth character is "2".
                                if (filter.enumItemType == ItemType.File)
                                    removeItem = string.Compare(sPath, filter.sItemPath, true) == 0;
                                else
                                    //if the filter is a folder, we need to check if the current parent is a sub path for the new item, and remove it if that is the case
                                    removeItem = string.Compare(sPath, 0, filter.sItemPath, 0, filter.sItemPath.Length, true) == 0;

                                // The matching entry is removed so the item appended below
                                // replaces it, and entries nested under a newly added folder
                                // disappear.
                                if (removeItem && needToAdd)
                                {
                                    //item is a sub path for the item we need to add, remove it
                                    nList[i].ParentNode.RemoveChild(nList[i]);

                                    try
                                    {
                                        // For a removed cold-storage entry, every itemCS in the
                                        // policy whose text equals the entry path, ignoring case,
                                        // is removed, and the file is saved after each removal. A
                                        // missing file or node is silently passed over, and any
                                        // error is swallowed without logging.
                                        if (isColdStorage == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                var node = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (node != null)
                                                {
                                                    var nodes = node.SelectNodes("itemCS");
                                                    for (int coldIndex = nodes.Count - 1; coldIndex >= 0; coldIndex--)
                                                    {
                                                        XmlNode coldItem = nodes[coldIndex];
                                                        string coldValue = coldItem.InnerText;
                                                        if (string.Compare(coldValue, sPath, true) == 0 && !string.IsNullOrEmpty(coldValue))
                                                        {
                                                            coldItem.ParentNode.RemoveChild(coldItem);
                                                            Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                }
                            }

                            // The filter's own entry is appended after the sweep, with type "0"
                            // for files or "1" for folders, includeSub="1" for folders, and
                            // IsColdStorage="1" when the filter is cold storage.
                            if (needToAdd)
                            {
                                try
                                {
                                    XmlElement xItem = xDataXml.CreateElement("Item");
                                    xItem.SetAttribute("type", filter.enumItemType == ItemType.File ? "0" : "1");
                                    xItem.SetAttribute("path", filter.sItemPath);
                                    if (filter.enumItemType == ItemType.Folder)
                                        xItem.SetAttribute("includeSub", "1");
                                    if (filter.bIsColdStorage)
                                        xItem.SetAttribute("IsColdStorage", "1");

                                    xDataXml.DocumentElement.AppendChild(xItem);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                                }
                            }
                        }
                        else
                        {
                            // With no data document yet, a new one with root Data and this single
                            // Item is written to DataXMLPath and loaded back. Later filters in the
                            // same call then append to it through the ref parameter.
                            XmlDocument doc = new XmlDocument();
                            XmlElement root = doc.CreateElement("Data");
                            try
                            {
                                XmlElement xItem = doc.CreateElement("Item");
                                xItem.SetAttribute("type", filter.enumItemType == ItemType.File ? "0" : "1");
                                xItem.SetAttribute("path", filter.sItemPath);
                                if (filter.enumItemType == ItemType.Folder)
                                    xItem.SetAttribute("includeSub", "1");
                                root.AppendChild(xItem);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                            }
                            doc.AppendChild(root);
                            Settings.SaveXml(doc, settings._DalvoniaPaths.DataXMLPath);
                            xDataXml = new XmlDocument();
                            xDataXml.Load(settings._DalvoniaPaths.DataXMLPath);
                        }

                        // The same sweep runs over the auto-exclude document, so an include filter
                        // also clears matching or nested exclusions; nothing is added to that
                        // document here.
                        if (xExcludeXml != null)
                        {
                            XmlNodeList nList = xExcludeXml.GetElementsByTagName("Item");
                            for (int i = nList.Count - 1; i >= 0; i--)
                            {
                                string sPath = nList[i].Attributes["path"].Value;
                                if (nList[i].Attributes["type"].Value == "1")
                                {
                                    sPath = PathHelper.AddBS(sPath);
                                }

                                string isColdStorage = "0";
                                try
                                {
                                    isColdStorage = nList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                { }

                                bool removeItem = false;
                                if (filter.enumItemType == ItemType.File)
                                    removeItem = string.Compare(sPath, filter.sItemPath, true) == 0;
                                else
                                    //if the filter is a folder, we need to check if the current parent is a sub path for the new item, and remove it if that is the case
                                    removeItem = string.Compare(sPath, 0, filter.sItemPath, 0, filter.sItemPath.Length, true) == 0;

                                if (removeItem)
                                {
                                    //item is a sub path for the item we need to add, remove it
                                    nList[i].ParentNode.RemoveChild(nList[i]);

                                    try
                                    {
                                        if (isColdStorage == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                var node = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (node != null)
                                                {
                                                    var nodes = node.SelectNodes("itemCS");
                                                    for (int coldIndex = nodes.Count - 1; coldIndex >= 0; coldIndex--)
                                                    {
                                                        XmlNode coldItem = nodes[coldIndex];
                                                        string coldValue = coldItem.InnerText;
                                                        if (string.Compare(coldValue, sPath, true) == 0 && !string.IsNullOrEmpty(coldValue))
                                                        {
                                                            coldItem.ParentNode.RemoveChild(coldItem);
                                                            Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                }
                            }
                        }
                    }
                    else if (filter.enumFilterMode == FilterMode.Exclude && removeFiles)
                    {
                        // Exclude branch: the auto-exclude document receives the new entry, and
                        // the data document loses any matching entries.
                        if (xExcludeXml != null)
                        {
                            XmlNodeList nList = xExcludeXml.GetElementsByTagName("Item");
                            // Set once a matching exclusion has been replaced, so the fallback
                            // append after the loop is skipped.
                            bool shouldAddItem = false;
                            for (int i = nList.Count - 1; i >= 0; i--)
                            {
                                string sPath = nList[i].Attributes["path"].Value;
                                if (nList[i].Attributes["type"].Value == "1")
                                {
                                    sPath = PathHelper.AddBS(sPath);
                                }

                                string isColdStorage = "0";
                                try
                                {
                                    isColdStorage = nList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                { }

                                bool removeItem = false;
                                if (filter.enumItemType == ItemType.File)
                                    removeItem = string.Compare(sPath, filter.sItemPath, true) == 0;
                                else
                                    //if the filter is a folder, we need to check if the current parent is a sub path for the new item, and remove it if that is the case
                                    removeItem = string.Compare(sPath, 0, filter.sItemPath, 0, filter.sItemPath.Length, true) == 0;

                                if (removeItem)
                                {
                                    //item is a sub path for the item we need to add, remove it
                                    nList[i].ParentNode.RemoveChild(nList[i]);

                                    try
                                    {
                                        // Each removed matching exclusion is followed by an
                                        // appended entry for the filter path with exclude="1";
                                        // with several matches, one entry is appended per match.
                                        XmlElement xItem = xExcludeXml.CreateElement("Item");
                                        xItem.SetAttribute("type", filter.enumItemType == ItemType.File ? "0" : "1");
                                        xItem.SetAttribute("path", filter.sItemPath);
                                        xItem.SetAttribute("exclude", "1");
                                        if (filter.enumItemType == ItemType.Folder)
                                            xItem.SetAttribute("includeSub", "1");
                                        xExcludeXml.DocumentElement.AppendChild(xItem);
                                        shouldAddItem = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                                    }

                                    try
                                    {
                                        if (isColdStorage == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                var node = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (node != null)
                                                {
                                                    var nodes = node.SelectNodes("itemCS");
                                                    for (int coldIndex = nodes.Count - 1; coldIndex >= 0; coldIndex--)
                                                    {
                                                        XmlNode coldItem = nodes[coldIndex];
                                                        string coldValue = coldItem.InnerText;
                                                        if (string.Compare(coldValue, sPath, true) == 0 && !string.IsNullOrEmpty(coldValue))
                                                        {
                                                            coldItem.ParentNode.RemoveChild(coldItem);
                                                            Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                }
                            }

                            // No existing exclusion matched, so the filter's entry is appended
                            // once.
                            if (!shouldAddItem)
                            {
                                try
                                {
                                    XmlElement xItem = xExcludeXml.CreateElement("Item");
                                    xItem.SetAttribute("type", filter.enumItemType == ItemType.File ? "0" : "1");
                                    xItem.SetAttribute("path", filter.sItemPath);
                                    xItem.SetAttribute("exclude", "1");
                                    if (filter.enumItemType == ItemType.Folder)
                                        xItem.SetAttribute("includeSub", "1");
                                    xExcludeXml.DocumentElement.AppendChild(xItem);
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                                }
                            }
                        }
                        else
                        {
                            // With no auto-exclude document yet, one is created with root Data and
                            // this Item, saved to AutoExcludeXMLPathEx and reloaded into the ref
                            // parameter.
                            XmlDocument doc = new XmlDocument();
                            XmlElement root = doc.CreateElement("Data");
                            try
                            {
                                XmlElement xItem = doc.CreateElement("Item");
                                xItem.SetAttribute("type", filter.enumItemType == ItemType.File ? "0" : "1");
                                xItem.SetAttribute("path", filter.sItemPath);
                                xItem.SetAttribute("exclude", "1");
                                if (filter.enumItemType == ItemType.Folder)
                                    xItem.SetAttribute("includeSub", "1");
                                root.AppendChild(xItem);
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogToFile("DataXmLTypes --- WriteToXML Exception :: " + ex.Message, LogActionStatus.Error, LogActionType.Debug);
                            }
                            doc.AppendChild(root);
                            Settings.SaveXml(doc, settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                            xExcludeXml = new XmlDocument();
                            xExcludeXml.Load(settings._DalvoniaPaths.AutoExcludeXMLPathEx);
                        }

                        // Matching and nested entries are removed from the data document so the
                        // excluded path no longer appears there.
                        if (xDataXml != null)
                        {
                            XmlNodeList nList = xDataXml.GetElementsByTagName("Item");
                            for (int i = nList.Count - 1; i >= 0; i--)
                            {
                                string sPath = nList[i].Attributes["path"].Value;
                                if (nList[i].Attributes["type"].Value == "1")
                                {
                                    sPath = PathHelper.AddBS(sPath);
                                }

                                string isColdStorage = "0";
                                try
                                {
                                    isColdStorage = nList[i].Attributes["IsColdStorage"].Value;
                                }
                                catch (Exception)
                                { }

                                bool removeItem = false;
                                if (filter.enumItemType == ItemType.File)
                                    removeItem = string.Compare(sPath, filter.sItemPath, true) == 0;
                                else
                                    //if the filter is a folder, we need to check if the current parent is a sub path for the new item, and remove it if that is the case
                                    removeItem = string.Compare(sPath, 0, filter.sItemPath, 0, filter.sItemPath.Length, true) == 0;

                                if (removeItem)
                                {
                                    //item is a sub path for the item we need to add, remove it
                                    nList[i].ParentNode.RemoveChild(nList[i]);

                                    try
                                    {
                                        if (isColdStorage == "1")
                                        {
                                            XmlDocument doc = new XmlDocument();
                                            if (File.Exists(settings._DalvoniaPaths.PolicyXMLPath))
                                            {
                                                doc.Load(settings._DalvoniaPaths.PolicyXMLPath);
                                                var node = doc.SelectSingleNode("Policy/Data/CustomItems");
                                                if (node != null)
                                                {
                                                    var nodes = node.SelectNodes("itemCS");
                                                    for (int coldIndex = nodes.Count - 1; coldIndex >= 0; coldIndex--)
                                                    {
                                                        XmlNode coldItem = nodes[coldIndex];
                                                        string coldValue = coldItem.InnerText;
                                                        if (string.Compare(coldValue, sPath, true) == 0 && !string.IsNullOrEmpty(coldValue))
                                                        {
                                                            coldItem.ParentNode.RemoveChild(coldItem);
                                                            Settings.SaveXml(doc, settings._DalvoniaPaths.PolicyXMLPath);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    { }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends Filter to the list for its drive root and creates the list on first use. The key
        /// is Directory.GetDirectoryRoot in lower case, so "C:\Docs\a.txt" goes under "c:\". A path
        /// whose root cannot be read is logged and dropped, and an empty root adds nothing.
        /// </summary>
        public static void AddSingleFilter(GsFilter Filter, ref Dictionary<string, List<GsFilter>> DicFilters)
        {
            string sDrive = string.Empty;
            try
            {
                sDrive = Directory.GetDirectoryRoot(Filter.sItemPath).ToLower();
            }
            catch (Exception)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to get root directory for item: " + Filter.sItemPath, LogActionStatus.Error, LogActionType.Debug);
                return;
            }

            if (sDrive != string.Empty)
            {
                string value = sDrive;
                // The lookup and append run under a lock on the dictionary. The new list is built
                // outside the lock, and the key is checked again under the second lock before Add,
                // so a list created by another thread in between receives the filter instead of
                // being added twice.
                lock (DicFilters)
                {
                    if (DicFilters.ContainsKey(value))
                    {
                        DicFilters[value].Add(Filter);
                        return;
                    }
                }

                List<GsFilter> filterList = new List<GsFilter>();
                filterList.Add(Filter);

                lock (DicFilters)
                {
                    if (DicFilters.ContainsKey(value))
                    {
                        DicFilters[value].Add(Filter);
                        return;
                    }

                    DicFilters.Add(value, filterList);
                }
            }
        }

        /// <summary>
        /// Parses a queue-format XML file into drive-keyed filter lists and sorts each list.
        /// Document-wide SizeMask and MDateMask, -99 when absent, are the defaults for items that
        /// lack their own sizemask or mdatemask. Returns false when the file cannot be loaded or
        /// any item fails to parse. In the second case, filters read before the failure stay in
        /// filtersList unsorted.
        /// </summary>
        public static bool LoadFilters(string sXmLFilePath, ref Dictionary<string, List<GsFilter>> filtersList)
        {
            try
            {
                long lMDateMask = -99;
                long lSizeMask = -99;
                string sSkipPath = string.Empty;
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, DTDs and external entities in the file are not fetched.
                xDoc.XmlResolver = null;
                try
                {
                    xDoc.Load(sXmLFilePath);
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Application);
                    return false;
                }

                XmlNode xNode = xDoc.GetElementsByTagName("BackupFolderName").Item(0);
                if (xNode != null)
                {
                    sSkipPath = xNode.InnerText;
                }
                else
                {
                    sSkipPath = string.Empty;
                }
                // Convert.ToInt64 throws on non-numeric text, which fails the whole load through
                // the outer catch.
                xNode = xDoc.GetElementsByTagName("SizeMask").Item(0);
                if (xNode != null)
                {
                    lSizeMask = Convert.ToInt64(xNode.InnerText);
                }
                else
                {
                    lSizeMask = -99;
                }

                xNode = xDoc.GetElementsByTagName("MDateMask").Item(0);
                if (xNode != null)
                {
                    lMDateMask = Convert.ToInt64(xNode.InnerText);
                }
                else
                {
                    lMDateMask = -99;
                }

                XmlNodeList xNodeList = xDoc.GetElementsByTagName("Item");

                bool ExcludesList = false;

                foreach (XmlNode node in xNodeList)
                {
                    ExcludesList = false;
                    GsFilter Filter = new GsFilter();
                    // An Item without a path or type attribute throws NullReferenceException and
                    // ends the load with false.
                    Filter.sItemPath = node.Attributes["path"].Value;

                    XmlAttribute xAttrib = node.Attributes["includeSub"];
                    if (xAttrib != null)
                    {
                        // Only the value 1 counts as true here and for skipwatch and ColdStorage;
                        // any other integer is false, and non-numeric text throws.
                        Filter.bIncludeSub = Convert.ToInt32(xAttrib.Value) == 1 ? true : false;
                    }
                    else
                    {
                        Filter.bIncludeSub = false;
                    }

                    xAttrib = node.Attributes["exclude"];
                    if (xAttrib != null)
                    {
                        // exclude="1" makes the item a manual exclusion; any other value, or no
                        // attribute, makes it an include.
                        if (Convert.ToInt32(xAttrib.Value) == 1)
                        {
                            Filter.enumFilterMode = FilterMode.Exclude;
                            Filter.bManualExclude = true;
                            ExcludesList = true;
                        }
                        else
                        {
                            Filter.enumFilterMode = FilterMode.Include;
                        }
                    }
                    else
                    {
                        Filter.enumFilterMode = FilterMode.Include;
                    }

                    // The numeric type is cast directly to ItemType; the writers in MergeXmls use
                    // 0 for files and 1 for folders.
                    Filter.enumItemType = (ItemType)Convert.ToInt32(node.Attributes["type"].Value);

                    // Folder paths go through AddBS here, which the "C:\Docs\" versus "C:\Docs2\"
                    // distinction in the MergeXmls prefix matches depends on.
                    if (Filter.enumItemType == ItemType.Folder)
                        Filter.sItemPath = PathHelper.AddBS(Filter.sItemPath);

                    xAttrib = node.Attributes["masktype"];
                    if (xAttrib != null) //it should not ever be null, but doesn't take 3 minutes to check it
                    {
                        Filter.nMaskType = Convert.ToInt32(xAttrib.Value);
                    }
                    else
                    {
                        Filter.nMaskType = 0;
                    }

                    xAttrib = node.Attributes["mask"];
                    if (xAttrib != null)
                    {
                        // Masks are split on semicolons, with empty pieces dropped: "*.tmp;;*.bak"
                        // gives two masks.
                        string[] Temp = xAttrib.Value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        Filter.sMasks = new List<string>(Temp);
                    }
                    else
                    {
                        Filter.sMasks = new List<string>();
                    }

                    xAttrib = node.Attributes["sizemask"];
                    if (xAttrib != null)
                    {
                        Filter.lSizeMask = Convert.ToInt64(xAttrib.Value);
                    }
                    else
                    {
                        // Without its own attribute, the item takes the document-wide value, which
                        // may be -99.
                        Filter.lSizeMask = lSizeMask;
                    }

                    xAttrib = node.Attributes["mdatemask"];
                    if (xAttrib != null)
                    {
                        Filter.lMDateMask = Convert.ToInt64(xAttrib.Value);
                    }
                    else
                    {
                        Filter.lMDateMask = lMDateMask;
                    }
                    xAttrib = node.Attributes["skipwatch"];
                    if (xAttrib != null)
                    {
                        Filter.bSkipWatch = Convert.ToInt32(xAttrib.Value) == 1 ? true : false;
                    }
                    else
                    {
                        Filter.bSkipWatch = false;
                    }

                    // Read from the ColdStorage attribute; when the attribute is absent, the item
                    // is not cold storage.
                    xAttrib = node.Attributes["ColdStorage"];
                    if (xAttrib != null)
                    {
                        Filter.bIsColdStorage = Convert.ToInt32(xAttrib.Value) == 1 ? true : false;
                    }
                    else
                    {
                        Filter.bIsColdStorage = false;
                    }

                    // An include item with mask type 2 and at least one mask is split in two. A
                    // copy with no masks stays an include and is added first, and the original
                    // becomes a manual exclude that keeps the masks. Both have the same path and
                    // therefore the same drive key.
                    if ((Filter.nMaskType == 2) && Filter.sMasks.Count > 0 && !ExcludesList)
                    {
                        GsFilter WatcherIncludeFilter = new GsFilter()
                        {
                            bIncludeSub = Filter.bIncludeSub,
                            bManualExclude = Filter.bManualExclude,
                            enumFilterMode = Filter.enumFilterMode,
                            enumItemType = Filter.enumItemType,
                            nMaskType = Filter.nMaskType,
                            sMasks = Filter.sMasks,
                            sItemPath = Filter.sItemPath,
                            lSizeMask = Filter.lSizeMask,
                            lMDateMask = Filter.lMDateMask,
                        };
                        Filter.enumFilterMode = FilterMode.Exclude;
                        Filter.bManualExclude = true;
                        // The copy gets its own empty list, so clearing it leaves the original's
                        // masks untouched.
                        WatcherIncludeFilter.sMasks = new List<string>();
                        WatcherIncludeFilter.enumFilterMode = FilterMode.Include;

                        AddSingleFilter(WatcherIncludeFilter, ref filtersList);
                    }

                    AddSingleFilter(Filter, ref filtersList);
                }

                // Each drive's list is sorted only after every item has been read.
                vSortFiltersList(ref filtersList);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("GsFilterOperations --- bLoadFilters ...Exception" + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.Application);
                return false;
            }
        }

        /// <summary>
        /// Sorts every drive's list in place with DepthComparer while holding the dictionary lock,
        /// the same lock AddSingleFilter takes.
        /// </summary>
        public static void vSortFiltersList(ref Dictionary<string, List<GsFilter>> DicFilters)
        {
            lock (DicFilters)
            {
                foreach (var vlu in DicFilters.Values)
                {
                    vlu.Sort(new DepthComparer());
                }
            }
        }
    }
}
