/*
 * Runs a background scan that rebuilds the backup file list from the configured include folders.
 * Start clears the last success time and launches a BackgroundWorker. Its work first deletes
 * cached .gsxml entries that no include root accepts, but only for the main scanner, then searches
 * each root that passes the attached-drive check. The static MrePopulaterStart event is set when
 * any search reports it started, or at the end if none did. On success the count is stored,
 * subscribers are notified, the success time is saved and the backup list is written to disk.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Dalvonia.DataXMlHandler;
using Dalvonia.Versioning;
using Dalvonia.BackupManager;
using LanreNor;
using System.Globalization;
using Dalvonia.CommonTypes;


namespace Dalvonia.BackupManager
{
    class FilesPopulator
    {
        /// <summary>
        /// Both events are static, so every instance shares one pair. This one starts unsignaled
        /// and is set once population has begun.
        /// </summary>
        private static ManualResetEvent mrePopulaterStart = new ManualResetEvent(false);
        /// <summary>
        /// Starts signaled; nothing in this class waits on it or resets it.
        /// </summary>
        private static ManualResetEvent mrePauseEvent = new ManualResetEvent(true);

        /// <summary>
        /// Current File Scan Start
        /// </summary>
        public ManualResetEvent MrePopulaterStart
        {
            get { return FilesPopulator.mrePopulaterStart; }
            // The setter replaces the shared static, so a waiter still holding the old event won't
            // see later Set calls made through this property.
            set { FilesPopulator.mrePopulaterStart = value; }
        }

        public ManualResetEvent MrePauseEvent
        {
            get { return FilesPopulator.mrePauseEvent; }
            set { FilesPopulator.mrePauseEvent = value; }
        }

        private System.ComponentModel.BackgroundWorker BackgroundPopulateBackupList = null;
       
        /// <summary>
        /// Receives the populated count from OnBackupListPopulator_Completed, which invokes it
        /// asynchronously.
        /// </summary>
        public delegate void PopulatorCompleted(int nPopulationCount);
        public event PopulatorCompleted PopulatorCompletedEvent = null;

        private BackupList m_backupList = null;
        /// <summary>
        /// Set only when a run completes without error; it stays false after a failed run.
        /// </summary>
        public bool bPopulationFinished = false;
        /// <summary>
        /// Copy of the worker result, kept apart from the static DataXMLHandler.nPopulatedCount
        /// that PopulateBackupList returns.
        /// </summary>
        public int nPopulatedCount = 0;

        public DataXMLHandler m_currentIncludeHandler = null;

        /// <summary>
        /// Records whether dir_eventSearchStarted ran during the current run, so PopulateBackupList
        /// knows whether it must set MrePopulaterStart itself.
        /// </summary>
        private bool bEventSet;

        public FilesPopulator( DataXMLHandler currentIncludeHandler,BackupList bl)
        {
            this.BackgroundPopulateBackupList = new System.ComponentModel.BackgroundWorker();
            BackgroundPopulateBackupList.DoWork += new System.ComponentModel.DoWorkEventHandler(this.OnBackupListPopulator_DoWork);
            BackgroundPopulateBackupList.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.OnBackupListPopulator_Completed);
            this.m_currentIncludeHandler = currentIncludeHandler;
            this.m_backupList = bl;
            bPopulationFinished = false;
      
        }

        /// <summary>
        /// bMainScanner goes into the static SearchDir.bIsMainScanner, and only a main scanner
        /// deletes stale cache files. LastSuccessScan is set to DateTime.MinValue and saved before
        /// the worker starts. Until a run completes and writes the current UTC time, the saved
        /// configuration shows no successful scan.
        /// </summary>
        public void Start(bool bMainScanner)
        {
            try
            {
                SearchDir.bCancle = false;
                Dalvonia.DataXMlHandler.SearchDir.bIsMainScanner = bMainScanner;
                Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.MinValue;
                Settings.GetInstance().SaveConfig();
                // RunWorkerAsync throws InvalidOperationException while this worker is still busy;
                // the catch below only logs it, and the settings change made above stays saved.
                this.BackgroundPopulateBackupList.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to start files populator", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.BackupAction);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.BackupAction);
                CoreStaticMembers.ologger.LogToFile("Trace: " + ex.StackTrace, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.BackupAction);
            }
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        /// <summary>
        /// Only raises the static cancel flags read by SearchDir and RenamedFilesDetector and
        /// zeroes the shared count. The worker itself is not cancelled, so it still finishes
        /// through the normal completion path and reports whatever count is left.
        /// </summary>
        public void Cancel()
        {
            SearchDir.bCancle = true;
            DataXMLHandler.nPopulatedCount = 0;
            RenamedFilesDetector.bCancle = true;
        }

        private void OnBackupListPopulator_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // An empty culture name gives the invariant culture, so formatting on the worker
            // thread doesn't depend on the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            e.Result = PopulateBackupList(e);
        }

        private int PopulateBackupList(System.ComponentModel.DoWorkEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
            // Both start flags are cleared at the start of each run, so a previous run's state
            // can't suppress the MrePopulaterStart fallback at the end.
            SearchDir.bEventSent = false;
            bEventSet = false;
            CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ...", JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);

            Dictionary<string, SearchDir> searchDirIncludeCoots = m_currentIncludeHandler.GetSearchDirs();
            // Maps each cached file's source path, read from its CallbackPath node, to the path of
            // the cache file itself.
            Dictionary<string, string> lstCachedFile = lstScanBackupCacheDir();

            CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  lstCachedFile Count ..." + lstCachedFile.Count, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
 
            // Cleanup pass: a cached entry whose source path no include root accepts through
            // bCheckForIncludeCacheFiles is deleted, but only when this run is the main scanner.
            foreach (string file in lstCachedFile.Keys)
            {
                bool isincluded = false;
                foreach (SearchDir dir in searchDirIncludeCoots.Values)
                {
                    dir.eventSearchStarted += new Dalvonia.DataXMlHandler.SearchDir.delegateSearchStarting(dir_eventSearchStarted);
                    if (dir.bCheckForIncludeCacheFiles(file))
                    {
                        isincluded = true;
                    }
                }

                if (!isincluded && SearchDir.bIsMainScanner)
                {
                    try
                    {
                        // Deletes the .gsxml file and then its sibling with the same name and no
                        // extension, e.g. ...\abc.gsxml and ...\abc. An exception from the first
                        // delete skips the second, and either failure is only logged.
                        File.Delete(lstCachedFile[file]);
                        string directoryName = Path.GetDirectoryName((lstCachedFile[file]));
                        File.Delete(directoryName + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension((lstCachedFile[file])) + "");

                        CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... DELETE FILE FROM CACHE WHICH DOES NOT INCLUDED ON ANY OF SEARCH DIRECTORIES ;;; " + file, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... CANNOT DELETE FILE FROM CACHE WHICH DOES NOT INCLUDED ON ANY IF SEARCH DIRECTORIES ;;; " + file + "Ex Message :::" + ex.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
                    }
                }
            }

            CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  PopulateBackupList ... SeachDirecotries Count " + searchDirIncludeCoots.Values.Count, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);

            LanreNor.VolumesPopulator.Instance().LoadVolumes();
            foreach (SearchDir dir in searchDirIncludeCoots.Values)
            {
               
                //Subscribed to populate first file and set mrePopulaterStart if for some weird reason first file does not present in DirectoryNodes.
                dir.eventSearchStarted += new Dalvonia.DataXMlHandler.SearchDir.delegateSearchStarting(dir_eventSearchStarted);
                CoreStaticMembers.ologger.LogToFile("FilesPopulator  ..... TRY  Get Direcotry Root for :  + " + dir.m_sRootDirectory, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.BackupAction);

                string sPhysicalPath = LanreNor.PathHelper.GetWindowsPhysicalPath(dir.m_sRootDirectory);

                // A root whose physical path is longer than 250 characters is not searched; it is
                // only passed to AddLongFileNameToDB. Directory.GetDirectoryRoot is reached only
                // for shorter paths.
                if (sPhysicalPath.Length > 250)
                {
                    dir.AddLongFileNameToDB(sPhysicalPath);
                }
                else
                {
                    String sRootDrive = Directory.GetDirectoryRoot(sPhysicalPath);

                    CoreStaticMembers.ologger.LogToFile("FilesPopulator  ..... SUCCESS  Get Direcotry Root for :  + " + dir.m_sRootDirectory, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.BackupAction);

                    bool bshouldBeScanedFromUSB;
                    bool bUSblocked;


                    LanreNor.AttachedDrives mdsm = new AttachedDrives();
                    // The drive root is lowercased, e.g. "C:\" becomes "c:\", and passed with its
                    // volume ID. Only the bUSblocked out value is used below.
                    mdsm.bShouldDeletedOrScanFromUSB(sRootDrive.ToLower(), DataXMLGenerator.GetVolumeID(sRootDrive, false), out bshouldBeScanedFromUSB,out bUSblocked);

                    // A search starts only when bUSblocked comes back true. When it is false, the
                    // root is logged and skipped.
                    if (bUSblocked == false)
                    {
                        CoreStaticMembers.ologger.LogToFile("FilesPopulator  ..... Should not Scan the Disk  :::  " + sRootDrive + "Current Include Dir ::: " + dir.m_sRootDirectory, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.BackupAction);
                        
                    }
                    else
                    {
                        // If this search raises eventSearchStarted, the handler subscribed above
                        // signals MrePopulaterStart early.
                        dir.StartSearching(false);
                    }
                    
                }
            }

         

            // Fallback so that waiters on MrePopulaterStart are released even when no search
            // raised its start event, e.g. every root was skipped or too long.
            if (!bEventSet)
            {
                MrePopulaterStart.Set();
            }
            // The static DataXMLHandler.nPopulatedCount is shared across runs and set to zero by
            // Cancel; this value becomes e.Result.
            return DataXMLHandler.nPopulatedCount;

        }

        /// <summary>
        /// Setting an already-signaled ManualResetEvent changes nothing, so repeated calls only set
        /// bEventSet again.
        /// </summary>
        void dir_eventSearchStarted()
        {
            MrePopulaterStart.Set();
            bEventSet = true;
        }

        /// <summary>
        /// Returns an empty dictionary unless all three cache folders exist. Files are added from
        /// the backup cache, then the thumbs folder, then the dedup folder. A duplicate key makes
        /// Add throw and that later file is skipped, so the earliest folder wins. Only the first
        /// unparsable file is kept under String.Empty.
        /// </summary>
        private Dictionary<string, string> lstScanBackupCacheDir()
        {
            Dictionary<string, string> dictCacheFilesPath = new Dictionary<string, string>();
            Settings oSettings = Settings.GetInstance();

            DirectoryInfo backupCacheDir = new DirectoryInfo(oSettings._DalvoniaPaths.BackupCacheDirectory);
            DirectoryInfo deDupTempFolderPath = new DirectoryInfo(oSettings._DalvoniaPaths.DeDupTempFolderPath);
            DirectoryInfo backUPCacheThumbsPath = new DirectoryInfo(oSettings._DalvoniaPaths.ThumbsCacheFolderPath);

            if (backUPCacheThumbsPath.Exists && deDupTempFolderPath.Exists && backupCacheDir.Exists)
            {
                foreach (FileInfo file in backupCacheDir.GetFiles("*.gsxml"))
                {
                    try
                    {
                        dictCacheFilesPath.Add(vExtractFileNameFromGSXML(file.FullName), file.FullName);
                    }
                    catch { }
                }

                foreach (FileInfo file in backUPCacheThumbsPath.GetFiles("*.gsxml"))
                {
                    try
                    {
                        dictCacheFilesPath.Add(vExtractFileNameFromGSXML(file.FullName), file.FullName);
                    }
                    catch { }
                }

                foreach (FileInfo file in deDupTempFolderPath.GetFiles("*.gsxml"))
                {
                    try
                    {
                        dictCacheFilesPath.Add(vExtractFileNameFromGSXML(file.FullName), file.FullName);
                    }
                    catch { }
                }

            }
            return dictCacheFilesPath;
        }

        /// <summary>
        /// Sets XmlResolver to null so external resources referenced by the file are not resolved,
        /// then returns the text of OnlineApi/GSXml/CallbackPath. Any failure, including a missing
        /// node (SelectSingleNode returning null), yields String.Empty.
        /// </summary>
        private string vExtractFileNameFromGSXML(string sSourceGSXMLFilePath)
        {
            System.Xml.XmlDocument GsXmlDoc = new System.Xml.XmlDocument();
            GsXmlDoc.XmlResolver = null;
            try
            {
                GsXmlDoc.Load(sSourceGSXMLFilePath);
                return GsXmlDoc.SelectSingleNode("OnlineApi/GSXml/CallbackPath").InnerText;
            }
            catch (Exception ex)
            {
                return String.Empty;
            }

        }

        /// <summary>
        /// Only the success branch records results. On error the exception is only logged, so
        /// bPopulationFinished stays false and LastSuccessScan keeps the DateTime.MinValue set in
        /// Start.
        /// </summary>
        private void OnBackupListPopulator_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                // e.Error holds any exception thrown by PopulateBackupList. Reading e.Result in
                // that case would throw, so it is read only in the branch below.
                if (e.Error != null)
                {
                    if (CoreStaticMembers.ologger != null)
                    {
                        CoreStaticMembers.ologger.LogToFile("FilesPopulator ----  OnBackupListPopulator_Completed ... Error : " + e.Error.Message, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
                    }
                }
                else if (!e.Cancelled)
                {
                    try
                    {
                        bPopulationFinished = true;
                        // e.Result is the boxed int returned by PopulateBackupList.
                        nPopulatedCount = Convert.ToInt32(e.Result);
                        if (CoreStaticMembers.oVersioningManager != null)
                        {

                            if (CoreStaticMembers.ologger != null)
                            {
                                CoreStaticMembers.ologger.LogToFile("**************** Populated  **************** ::: " + nPopulatedCount, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
                            }
                            if (CoreStaticMembers.ologger != null)
                            {
                                CoreStaticMembers.ologger.LogToFile("**************** Created Files   **************** ::: " + CoreStaticMembers.oVersioningManager.nCreatedFilesCount, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
                            }
                            if (CoreStaticMembers.ologger != null)
                            {
                                CoreStaticMembers.ologger.LogToFile("**************** Modified Files   **************** ::: " + CoreStaticMembers.oVersioningManager.nModifedFilesCount, JalteTra.LogActionStatus.Information, JalteTra.LogActionType.ScanFilesAction);
                            }
                        }
                        if (PopulatorCompletedEvent != null)
                        {
                            // BeginInvoke runs the subscriber on a thread-pool thread, so saving
                            // settings and dumping the list below don't wait for it.
                            PopulatorCompletedEvent.BeginInvoke(nPopulatedCount, null, null);
                        }

                        // Written only here, after a run that finished without error; it pairs
                        // with the MinValue reset in Start.
                        Settings.GetInstance()._Configurations.LastSuccessScan = DateTime.UtcNow;
                        Settings.GetInstance().SaveConfig();

                        // An exception from notifying, saving or dumping is logged by the inner
                        // catch. The outer catch swallows anything else, so this handler does not
                        // throw.
                        m_backupList.DumpToDisk();

                    }
                    catch (Exception ex)
                    {

                        if (CoreStaticMembers.ologger != null)
                        {
                            CoreStaticMembers.ologger.LogException(ex.Message, ex);
                        }

                    }
                }
            }
            catch (Exception ex) { }
        }

    }
}
