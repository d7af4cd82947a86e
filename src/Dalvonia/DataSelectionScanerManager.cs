/*
 * Runs file-system scans for categories of user data on background threads and relays the results
 * of one shared Scanner to subscribers. The constructor loads filter rules into
 * _autoExcludeAndFiltersPaths, configures the scanner and hooks its events. UpdateAutoExclude can
 * append more rules; every rule in the list when SearchDataDirectory builds its ScanOptions is
 * handed to the scanner. The Start overloads create threads whose DoScan methods turn category
 * definitions or path lists into ZDataObj lists and pass them to SearchDataDirectory. That method
 * walks each path, decrements _counter and raises completion, so IsAllScanersCompleted reads zero
 * outstanding scans as done, while the Stop overloads abort threads and adjust the counter
 * themselves.
 */
using System;
using System.Collections.Generic;
using LanreNor;
using static Dalvonia.DalvoniaDataManager;
using System.Threading;
using static LanreNor.SharedEvents;
using System.IO;
using System.Globalization;
using System.Xml;

namespace Dalvonia
{
    /// <summary>
    /// Every thread started by one instance calls into the same dataSelectionScaner object.
    /// Per-scan values such as size totals and item counters are locals of each thread, and
    /// ScanOptions are built fresh for each data object.
    /// </summary>
    public class DataSelectionScanerManager
    {
        #region Local Variable

        /// <summary>
        /// Initialised as a field so that it is already set when the constructor body runs
        /// UpdateFilters, which reads the filters path from it.
        /// </summary>
        Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// The one Scanner that does the actual file and directory walking for every thread of this
        /// instance; its events are hooked once in the constructor.
        /// </summary>
        Scanner dataSelectionScaner;

        #region Threads

        /// <summary>
        /// othread through othread11 hold the scans of the standard data types; GetScanThread gives
        /// the mapping (othread is DESKTOP, othread1 is PHOTOS, and so on). othread11 is reused by
        /// both COLDSTORAGE and OCRSCAN starts.
        /// </summary>
        Thread othread;
        Thread othread1;
        Thread othread2;
        Thread othread3;
        Thread othread4;
        Thread othread5;
        Thread othread6;
        Thread othread7;
        Thread othread8;
        Thread othread9;
        Thread othread10;
        Thread othread11;
        /// <summary>
        /// One thread per category for COLDSTORAGECUSTOM scans; Start aborts the old thread of a
        /// category before replacing it, and only the parameterless Stop aborts these.
        /// </summary>
        Thread othreadCSSDesktop;
        Thread othreadCSSDocs;
        Thread othreadCSSMail;
        Thread othreadCSSOffice;
        Thread othreadCSSPictures;
        Thread othreadCSSMusic;
        Thread othreadCSSVideos;
        Thread othreadCSSBooks;
        Thread othreadCSSBookmarks;
        Thread othreadCSSFinc;

        #endregion

        /// <summary>
        /// Shared rule list filled by UpdateFilters at construction and by any later
        /// UpdateAutoExclude call, then passed to each ScanOptions built in SearchDataDirectory.
        /// Nothing in this class clears it, so each load appends to what is already there.
        /// </summary>
        public List<Scanner.GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<Scanner.GlobalRuleObj>();

        private Dictionary<string, long> _SizeFilter = new Dictionary<string, long>();

        /// <summary>
        /// Resolves a DalvoniaData category into the ZDataObj path definitions that the DoScan
        /// methods feed to SearchDataDirectory.
        /// </summary>
        private DalvoniaDataManager _dalvoniaDataMan = new DalvoniaDataManager();

        /// <summary>
        /// Count of scans still outstanding: raised by the Start overloads, lowered once per
        /// SearchDataDirectory call or null-list shortcut, lowered by Stop(DataType) for a live
        /// thread, and reset to zero by Stop().
        /// </summary>
        private int _counter;

        /// <summary>
        /// These are raised from the worker threads, so subscriber handlers run on those threads,
        /// not on the thread that called Start.
        /// </summary>
        public event ActionCompeleteDelegate _actionComplete;
        public event ActionErrorDelegate _actionError;
        public event ActionProgressDelegate _actionProgress;
        #endregion

        /// <summary>
        /// isSSColdStorage is stored on the Scanner type itself, not on this instance's scanner, so
        /// the value from the latest construction applies to every Scanner.
        /// </summary>
        public DataSelectionScanerManager(bool isSSColdStorage)
        {
            // Runs before the scanner exists because it only fills _autoExcludeAndFiltersPaths;
            // the rules reach the scanner later through ScanOptions.
            UpdateFilters();
            dataSelectionScaner = new Scanner();
            dataSelectionScaner.BLExts = _settingsObj.GetForcedBlockLevelExts();
            // Static assignment: it changes the setting for all Scanner instances, including those
            // owned by other managers.
            Scanner.IsSSColdStorage = isSSColdStorage;
            // When the versioning manager does not exist yet, the scanner keeps its own record
            // cache; ForceSetDB can attach the shared one later.
            if (CommonTypes.CoreStaticMembers.oVersioningManager != null)
            {
                // The scanner is given the versioning manager's dictionary object itself, so both
                // read the same cached records.
                dataSelectionScaner.m_dicCachedDBRecords = CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }
            // Hooked once here; the handlers below re-raise progress and completion on this
            // class's events, and scanner errors go no further.
            dataSelectionScaner._actionError += new ActionErrorDelegate(dataSelectionScaner__actionError);
            dataSelectionScaner._actionComplete += new ActionCompeleteDelegate(dataSelectionScaner__actionComplete);
            dataSelectionScaner._actionProgress += new ActionProgressDelegate(dataSelectionScaner__actionProgress);
        }

        
        #region Public Methods

        /// <summary>
        /// Reports done only when _counter is exactly zero. Because each outstanding scan holds one
        /// unit, a value left below zero also reads as not complete.
        /// </summary>
        public bool IsAllScanersCompleted()
        {
            if (_counter == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Use to Stop all threads
        /// </summary>
        public void Stop()
        {
            // Zeroed before the aborts because an aborted SearchDataDirectory skips its own
            // decrement on ThreadAbortException, so the counter would otherwise keep counting the
            // stopped scans.
            _counter = 0;
            if (othread != null)
            {
                othread.Abort();
            }
            if (othread1 != null)
            {
                othread1.Abort();
            }
            if (othread2 != null)
            {
                othread2.Abort();
            }
            if (othread3 != null)
            {
                othread3.Abort();
            }
            if (othread4 != null)
            {
                othread4.Abort();
            }
            if (othread5 != null)
            {
                othread5.Abort();
            }
            if (othread6 != null)
            {
                othread6.Abort();
            }
            if (othread7 != null)
            {
                othread7.Abort();
            }
            if (othread8 != null)
            {
                othread8.Abort();
            }
            if (othread9 != null)
            {
                othread9.Abort();
            }
            if (othread10 != null)
            {
                othread10.Abort();
            }
            if (othread11 != null)
            {
                othread11.Abort();
            }
            if (othreadCSSBookmarks != null)
            {
                othreadCSSBookmarks.Abort();
            }
            if (othreadCSSBooks != null)
            {
                othreadCSSBooks.Abort();
            }
            if (othreadCSSDesktop != null)
            {
                othreadCSSDesktop.Abort();
            }
            if (othreadCSSDocs != null)
            {
                othreadCSSDocs.Abort();
            }
            if (othreadCSSFinc != null)
            {
                othreadCSSFinc.Abort();
            }
            if (othreadCSSMail != null)
            {
                othreadCSSMail.Abort();
            }
            if (othreadCSSMusic != null)
            {
                othreadCSSMusic.Abort();
            }
            if (othreadCSSOffice != null)
            {
                othreadCSSOffice.Abort();
            }
            if (othreadCSSPictures != null)
            {
                othreadCSSPictures.Abort();
            }
            if (othreadCSSVideos != null)
            {
                othreadCSSVideos.Abort();
            }
        }

        /// <summary>
        /// Use to Stop thread of specified data type
        /// </summary>
        /// <param name="DataType">Data type of thread</param>
        public void Stop(DataSelectionType DataType)
        {
            // The counter is lowered here, and only for a live thread, because the aborted
            // thread's SearchDataDirectory will not decrement it. COLDSTORAGECUSTOM and OCRSCAN
            // map to null, so stopping them leaves the counter unchanged.
            Thread target = GetScanThread(DataType);
            if (target != null && target.IsAlive)
            {
                _counter--;
            }
            // Only the branch matching DataType aborts anything. Stop(COLDSTORAGE) aborts
            // othread11 whether it currently runs a cold-storage or an OCR scan, and no branch
            // handles OCRSCAN or COLDSTORAGECUSTOM.
            if (othread != null && DataType == DataSelectionType.DESKTOP)
            {
                othread.Abort();
            }
            if (othread1 != null && DataType == DataSelectionType.PHOTOS)
            {
                othread1.Abort();
            }
            if (othread2 != null && DataType == DataSelectionType.MUSIC)
            {
                othread2.Abort();
            }
            if (othread3 != null && DataType == DataSelectionType.VIDEOS)
            {
                othread3.Abort();
            }
            if (othread4 != null && DataType == DataSelectionType.FINANCIAL)
            {
                othread4.Abort();
            }
            if (othread5 != null && DataType == DataSelectionType.OFFICE)
            {
                othread5.Abort();
            }
            if (othread6 != null && DataType == DataSelectionType.BOOKS)
            {
                othread6.Abort();
            }
            if (othread7 != null && DataType == DataSelectionType.BOOKMARKS)
            {
                othread7.Abort();
            }
            if (othread8 != null && DataType == DataSelectionType.DOCUMENTS)
            {
                othread8.Abort();
            }
            if (othread9 != null && DataType == DataSelectionType.MAIL)
            {
                othread9.Abort();
            }
            if (othread10 != null && DataType == DataSelectionType.FILES)
            {
                othread10.Abort();
            }
            if (othread11 != null && DataType == DataSelectionType.COLDSTORAGE)
            {
                othread11.Abort();
            }
        }

        /// <summary>
        /// Maps a data type to the field its thread is stored in, following the same pairs as the
        /// abort branches of Stop(DataType); types without a dedicated field give null.
        /// </summary>
        private Thread GetScanThread(DataSelectionType DataType)
        {
            switch (DataType)
            {
                case DataSelectionType.DESKTOP: return othread;
                case DataSelectionType.PHOTOS: return othread1;
                case DataSelectionType.MUSIC: return othread2;
                case DataSelectionType.VIDEOS: return othread3;
                case DataSelectionType.FINANCIAL: return othread4;
                case DataSelectionType.OFFICE: return othread5;
                case DataSelectionType.BOOKS: return othread6;
                case DataSelectionType.BOOKMARKS: return othread7;
                case DataSelectionType.DOCUMENTS: return othread8;
                case DataSelectionType.MAIL: return othread9;
                case DataSelectionType.FILES: return othread10;
                case DataSelectionType.COLDSTORAGE: return othread11;
                default: return null;
            }
        }

        /// <summary>
        /// Re-points the scanner at the versioning manager's current record cache; use it when that
        /// manager was created or replaced after this object was built.
        /// </summary>
        public void ForceSetDB()
        {
            if (Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager != null)
            {
                dataSelectionScaner.m_dicCachedDBRecords = CommonTypes.CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords;
            }
        }

        public void Start()
        {
            // Static scanner preparation, run once before any of the ten threads can start calling
            // into the scanner.
            Scanner.InitFilesList();
            // Ten units for the ten threads started below, one per SearchDataDirectory call each
            // makes. For example, after all ten complete the counter falls from 10 back to 0.
            _counter += 10;

            Dictionary<string, string> temp = new Dictionary<string, string>();

            // All ten category scans run concurrently against the same scanner; FILES, COLDSTORAGE
            // and OCR scans are only started through the other overload.
            othread = new Thread(new ParameterizedThreadStart(DoScanDesktop));
            othread.Start(temp);

            othread1 = new Thread(new ParameterizedThreadStart(DoScanPhotos));
            othread1.Start(temp);

            othread2 = new Thread(new ParameterizedThreadStart(DoScanMusic));
            othread2.Start(temp);

            othread3 = new Thread(new ParameterizedThreadStart(DoScanVideos));
            othread3.Start(temp);

            othread4 = new Thread(new ParameterizedThreadStart(DoScanFinancial));
            othread4.Start(temp);

            othread5 = new Thread(new ParameterizedThreadStart(DoScanOffice));
            othread5.Start(temp);

            othread6 = new Thread(new ParameterizedThreadStart(DoScanBooks));
            othread6.Start(temp);

            othread7 = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
            othread7.Start(temp);

            othread8 = new Thread(new ParameterizedThreadStart(DoScanDocuments));
            othread8.Start(temp);

            othread9 = new Thread(new ParameterizedThreadStart(DoScanMail));
            othread9.Start(temp);
        }

        public void Start(DataSelectionType DataType, List<string> FilesFoldersList = null, DalvoniaDataManager.DalvoniaData CSSSdataType = DalvoniaData.None)
        {
            // One unit per call, matching the single SearchDataDirectory completion of most
            // branches. In a COLDSTORAGECUSTOM scan, each selected category runs its own
            // SearchDataDirectory call, and each call lowers the counter once.
            _counter++;
            // Carries the caller's path list to DoScanFilesFolders, DoScanColdStorage and
            // DoScanOCR under the key each of them reads; the other DoScan methods do not read it.
            Dictionary<string, object> temp = new Dictionary<string, object>();
            switch (DataType)
            {
                case DataSelectionType.DESKTOP:
                    othread = new Thread(new ParameterizedThreadStart(DoScanDesktop));
                    othread.Start(temp);
                    break;
                case DataSelectionType.PHOTOS:
                    othread1 = new Thread(new ParameterizedThreadStart(DoScanPhotos));
                    othread1.Start(temp);
                    break;
                case DataSelectionType.MUSIC:
                    othread2 = new Thread(new ParameterizedThreadStart(DoScanMusic));
                    othread2.Start(temp);
                    break;
                case DataSelectionType.VIDEOS:
                    othread3 = new Thread(new ParameterizedThreadStart(DoScanVideos));
                    othread3.Start(temp);
                    break;
                case DataSelectionType.FINANCIAL:
                    othread4 = new Thread(new ParameterizedThreadStart(DoScanFinancial));
                    othread4.Start(temp);
                    break;
                case DataSelectionType.OFFICE:
                    othread5 = new Thread(new ParameterizedThreadStart(DoScanOffice));
                    othread5.Start(temp);
                    break;
                case DataSelectionType.BOOKS:
                    othread6 = new Thread(new ParameterizedThreadStart(DoScanBooks));
                    othread6.Start(temp);
                    break;
                case DataSelectionType.BOOKMARKS:
                    othread7 = new Thread(new ParameterizedThreadStart(DoScanBookmarks));
                    othread7.Start(temp);
                    break;
                case DataSelectionType.DOCUMENTS:
                    othread8 = new Thread(new ParameterizedThreadStart(DoScanDocuments));
                    othread8.Start(temp);
                    break;
                case DataSelectionType.MAIL:
                    othread9 = new Thread(new ParameterizedThreadStart(DoScanMail));
                    othread9.Start(temp);
                    break;
                case DataSelectionType.FILES:
                    othread10 = new Thread(new ParameterizedThreadStart(DoScanFilesFolders));
                    // The key is added even when FilesFoldersList is null, so the indexer in
                    // DoScanFilesFolders finds it and takes its null branch instead of throwing.
                    temp.Add("FilesFoldersList", FilesFoldersList);
                    othread10.Start(temp);
                    break;
                // Custom cold-storage scans get their own thread per category, so scans of
                // different categories can run side by side with the standard ones.
                case DataSelectionType.COLDSTORAGECUSTOM:
                    DalvoniaData type = CSSSdataType;

                    // The switch compares whole values, so a CSSSdataType that is not exactly one
                    // of these cases, such as None or a combined value, starts no thread.
                    switch (type)
                    {
                        case DalvoniaData.Desktop:
                            // A running scan of the same category is aborted before the field is
                            // replaced, so only one custom scan per category stays reachable.
                            if (othreadCSSDesktop != null)
                            {
                                othreadCSSDesktop.Abort();
                            }
                            // The lambda captures the method arguments, so the thread scans with
                            // the type and list passed to this call.
                            othreadCSSDesktop = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSDesktop.Start();
                            break;
                        case DalvoniaData.Documents:
                            if (othreadCSSDocs != null)
                            {
                                othreadCSSDocs.Abort();
                            }
                            othreadCSSDocs = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSDocs.Start();
                            break;
                        case DalvoniaData.Email:
                            if (othreadCSSMail != null)
                            {
                                othreadCSSMail.Abort();
                            }
                            othreadCSSMail = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSMail.Start();
                            break;
                        case DalvoniaData.Financial:
                            if (othreadCSSFinc != null)
                            {
                                othreadCSSFinc.Abort();
                            }
                            othreadCSSFinc = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSFinc.Start();
                            break;
                        case DalvoniaData.Office:
                            if (othreadCSSOffice != null)
                            {
                                othreadCSSOffice.Abort();
                            }
                            othreadCSSOffice = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSOffice.Start();
                            break;
                        case DalvoniaData.Music:
                            if (othreadCSSMusic != null)
                            {
                                othreadCSSMusic.Abort();
                            }
                            othreadCSSMusic = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSMusic.Start();
                            break;
                        case DalvoniaData.Pictures:
                            if (othreadCSSPictures != null)
                            {
                                othreadCSSPictures.Abort();
                            }
                            othreadCSSPictures = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSPictures.Start();
                            break;
                        case DalvoniaData.Videos:
                            if (othreadCSSVideos != null)
                            {
                                othreadCSSVideos.Abort();
                            }
                            othreadCSSVideos = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSVideos.Start();
                            break;
                        case DalvoniaData.Books:
                            if (othreadCSSBooks != null)
                            {
                                othreadCSSBooks.Abort();
                            }
                            othreadCSSBooks = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSBooks.Start();
                            break;
                        case DalvoniaData.Bookmarks:
                            if (othreadCSSBookmarks != null)
                            {
                                othreadCSSBookmarks.Abort();
                            }
                            othreadCSSBookmarks = new Thread(() => { DoScanColdSS(CSSSdataType, FilesFoldersList); });
                            othreadCSSBookmarks.Start();
                            break;
                        default:
                            break;
                    }
                    break;

                // The list travels under the key DoScanColdStorage reads; every existing path
                // becomes a path entry for one cold-storage scan.
                case DataSelectionType.COLDSTORAGE:
                    othread11 = null;
                    othread11 = new Thread(new ParameterizedThreadStart(DoScanColdStorage));
                    temp.Add("ColdStorageList", FilesFoldersList);
                    othread11.Start(temp);
                    break;
                // OCR scans are stored in othread11 as well, so starting one replaces the
                // reference to a cold-storage thread there.
                case DataSelectionType.OCRSCAN:
                    othread11 = null;
                    othread11 = new Thread(new ParameterizedThreadStart(DoScanOCR));
                    temp.Add("OCRList", FilesFoldersList);
                    othread11.Start(temp);
                    break;
            }
        }



        /// <summary>
        /// Scans every category whose flag is set in dataType, one after another on the calling
        /// thread. Each category gets its own try, so a failure in one is logged and the remaining
        /// categories still run.
        /// </summary>
        private void DoScanColdSS(DalvoniaDataManager.DalvoniaData dataType, List<string> FilesFoldersList = null)
        {
            #region DoScanColdSS
            try
            {


                // Shared by all categories below through ref, so after the method both totals hold
                // the sum over every category scanned.
                long size = 0;
                long realSize = 0;
                try
                {
                    // A bit test, so a combined value runs several categories. For example, Music
                    // plus Videos runs the Music and Videos blocks and skips the others.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Bookmarks) == DalvoniaDataManager.DalvoniaData.Bookmarks)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Bookmarks, null);
                        // The scan runs as COLDSTORAGE while the last argument passes the category
                        // on to the scanner as coldSSType.
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.BOOKMARKS);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Bookmarks");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }


                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Books) == DalvoniaDataManager.DalvoniaData.Books)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Books, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.BOOKS);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Books");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Desktop) == DalvoniaDataManager.DalvoniaData.Desktop)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Desktop, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.DESKTOP);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Desktop");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Documents) == DalvoniaDataManager.DalvoniaData.Documents)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Documents, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.DOCUMENTS);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Documents");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Email) == DalvoniaDataManager.DalvoniaData.Email)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Email, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.MAIL);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Email");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Financial) == DalvoniaDataManager.DalvoniaData.Financial)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Financial, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.FINANCIAL);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Financial");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Misc) == DalvoniaDataManager.DalvoniaData.Misc)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Misc, null);
                        // Misc definitions are passed on with FILES as their category.
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.FILES);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Misc");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Music) == DalvoniaDataManager.DalvoniaData.Music)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Music, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.MUSIC);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Music");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Office) == DalvoniaDataManager.DalvoniaData.Office)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Office, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.OFFICE);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Office");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Pictures) == DalvoniaDataManager.DalvoniaData.Pictures)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Pictures, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.PHOTOS);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Photos");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Videos) == DalvoniaDataManager.DalvoniaData.Videos)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.Videos, null);
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.VIDEOS);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS Videos");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    if ((dataType & DalvoniaDataManager.DalvoniaData.iPhone) == DalvoniaDataManager.DalvoniaData.iPhone)
                    {
                        List<ZDataObj> ZDataObjs = _dalvoniaDataMan.GetDataObject(DalvoniaData.iPhone, null);
                        // iPhone definitions are also passed on with FILES as their category.
                        SearchDataDirectory(ZDataObjs, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.FILES);
                    }
                }
                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS iPhone");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }

                try
                {
                    // Runs for the Custom flag, or when no category is given but a non-empty list
                    // is, so a plain path list still gets scanned.
                    if ((dataType & DalvoniaDataManager.DalvoniaData.Custom) == DalvoniaDataManager.DalvoniaData.Custom ||
                        (dataType == DalvoniaData.None && FilesFoldersList != null && FilesFoldersList.Count > 0))
                    {
                        Dictionary<string, object> temp = new Dictionary<string, object>();

                        temp.Add("ColdStorageList", FilesFoldersList);
                        // Called directly rather than on a new thread, so this thread waits for
                        // the list scan to finish before returning.
                        DoScanColdStorage(temp);
                    }

                }

                catch (Exception ex)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning CS files");
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                }
            }
            catch (Exception ex)
            {
                // Outer safety net; each category already has its own handler.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }

        /// <summary>
        /// Scan the predefined or user defined paths of Desktop
        /// </summary>
        private void DoScanDesktop(Object _param)
        {
            #region DoScanDesktop
            try
            {
                // A CultureInfo built from an empty name is the invariant culture, so formatting
                // and parsing on this worker thread do not depend on the user's regional settings.
                // Each DoScan method sets it for its own thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Builds the Desktop category's path definitions; SearchDataDirectory then lowers
                // the counter and raises completion for this scan.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Desktop, null);
                SearchDataDirectory(obj, DataSelectionType.DESKTOP, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Photos
        /// </summary>
        private void DoScanPhotos(Object _param)
        {
            #region DoScanPhotos
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // The Pictures category is reported under the PHOTOS data type.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Pictures, null);
                SearchDataDirectory(obj, DataSelectionType.PHOTOS, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Music
        /// </summary>
        private void DoScanMusic(Object _param)
        {
            #region DoScanMusic
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Music definitions are scanned and reported as MUSIC.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Music, null);
                SearchDataDirectory(obj, DataSelectionType.MUSIC, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Videos
        /// </summary>
        private void DoScanVideos(Object _param)
        {
            #region DoScanVideos
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Videos definitions are scanned and reported as VIDEOS.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Videos, null);
                SearchDataDirectory(obj, DataSelectionType.VIDEOS, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Financial
        /// </summary>
        private void DoScanFinancial(Object _param)
        {
            #region DoScanFinancial
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Financial definitions are scanned and reported as FINANCIAL.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Financial, null);
                SearchDataDirectory(obj, DataSelectionType.FINANCIAL, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Office
        /// </summary>
        private void DoScanOffice(Object _param)
        {
            #region DoScanOffice
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Office definitions are scanned and reported as OFFICE.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Office, null);
                SearchDataDirectory(obj, DataSelectionType.OFFICE, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Books
        /// </summary>
        private void DoScanBooks(Object _param)
        {
            #region DoScanBooks
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Books definitions are scanned and reported as BOOKS.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Books, null);
                SearchDataDirectory(obj, DataSelectionType.BOOKS, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Bookmarks
        /// </summary>
        private void DoScanBookmarks(Object _param)
        {
            #region DoScanBookmarks
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Bookmarks definitions are scanned and reported as BOOKMARKS.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Bookmarks, null);
                SearchDataDirectory(obj,DataSelectionType.BOOKMARKS, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Documents
        /// </summary>
        private void DoScanDocuments(Object _param)
        {
            #region DoScanDocuments
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // Documents definitions are scanned and reported as DOCUMENTS.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Documents, null);
                SearchDataDirectory(obj, DataSelectionType.DOCUMENTS, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        /// <summary>
        /// Scan the predefined or user defined paths of Mail
        /// </summary>
        private void DoScanMail(Object _param)
        {
            #region DoScanMail
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                // The Email category is reported under the MAIL data type.
                List<ZDataObj> obj = _dalvoniaDataMan.GetDataObject(DalvoniaData.Email, null);
                SearchDataDirectory(obj, DataSelectionType.MAIL, ref size, ref realSize);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }

        /// <summary>
        /// Builds one ZDataObj from a caller-supplied list of file and folder paths and scans it as
        /// FILES; started by Start(FILES).
        /// </summary>
        private void DoScanFilesFolders(Object _param)
        {
            #region DoScanFilesFolders
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> obj = new List<ZDataObj>();
                // The parameter is the Dictionary<string, object> built in Start; the cast throws
                // for any other argument type and lands in the catch below.
                Dictionary<string, Object> param = (Dictionary<string, Object>)_param;

                ZDataObj zObj = new ZDataObj();
                List<ZDataObj.ZPath> lstPath1 = new List<ZDataObj.ZPath>();

                if (param["FilesFoldersList"] != null)
                {
                    foreach (string temp in (List<string>)param["FilesFoldersList"])
                    {
                        ZDataObj.ZPath zpath = new ZDataObj.ZPath();
                        zpath.stPath = temp;

                        FileAttributes fileattr;
                        try
                        {
                            // Paths that no longer exist or cannot be read throw here and are
                            // skipped, so they never become path entries.
                            fileattr = File.GetAttributes(temp);
                        }
                        catch
                        {
                            continue;
                        }

                        // Bit test on the attributes, so a folder that also has other attributes
                        // such as Hidden is still treated as a directory.
                        if ((fileattr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            //It is a directory.
                            zpath.type = ZDataObj.ZPath.PathType.Directory;
                        }
                        else
                        {
                            //It is a file.
                            zpath.type = ZDataObj.ZPath.PathType.File;
                        }
                        // Folders from this list are always scanned with their subfolders; the
                        // flag has no effect on file entries, which go to CheckFileInclusion
                        // instead.
                        zpath.bIncludeSub = true;
                        lstPath1.Add(zpath);
                    }
                    // All surviving paths go into a single data object, so they share one
                    // ScanOptions and one item count in SearchDataDirectory.
                    zObj.DataPaths = lstPath1;
                    obj.Add(zObj);
                    SearchDataDirectory(obj, DataSelectionType.FILES, ref size, ref realSize);
                }
                else
                {
                    // With no list, SearchDataDirectory is never called, so the counter and the
                    // completion event are handled here to keep IsAllScanersCompleted balanced.
                    _counter--;
                    Dictionary<string, string> pp = new Dictionary<string, string>();
                    pp.Add("DataType", DataSelectionType.FILES.ToString());
                    _actionComplete(DalvoniaErrorCodes.SUCCESS, pp);
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }

        /// <summary>
        /// Same pattern as DoScanFilesFolders for the ColdStorageList key; it runs either on
        /// othread11 or directly on a custom cold-storage thread from DoScanColdSS.
        /// </summary>
        private void DoScanColdStorage(Object _param)
        {
            #region DoScanColdStorage
            try
            {
                // When called from DoScanColdSS this changes the culture of that custom
                // cold-storage thread as well.
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> obj = new List<ZDataObj>();
                Dictionary<string, Object> param = (Dictionary<string, Object>)_param;

                ZDataObj zObj = new ZDataObj();
                List<ZDataObj.ZPath> lstPath = new List<ZDataObj.ZPath>();

                if (param["ColdStorageList"] != null)
                {
                    foreach (string temp in (List<string>)param["ColdStorageList"])
                    {
                        ZDataObj.ZPath zpath = new ZDataObj.ZPath();
                        zpath.stPath = temp;
                        FileAttributes fileattr;
                        try
                        {
                            fileattr = File.GetAttributes(temp);
                        }
                        catch
                        {
                            continue;
                        }
                        if ((fileattr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            zpath.type = ZDataObj.ZPath.PathType.Directory;
                        }
                        else
                        {
                            //It is a file.
                            zpath.type = ZDataObj.ZPath.PathType.File;
                        }
                        zpath.bIncludeSub = true;
                        lstPath.Add(zpath);
                    }
                    zObj.DataPaths = lstPath;
                    obj.Add(zObj);
                   // COLDSTORAGE is passed both as the data type and as coldSSType, so the scanner
                   // sees the list as a cold-storage scan with no narrower category.
                   SearchDataDirectory(obj, DataSelectionType.COLDSTORAGE, ref size, ref realSize, DataSelectionType.COLDSTORAGE);
                }
                else
                {
                    // A null list still consumes its counter unit and reports completion, as in
                    // DoScanFilesFolders.
                    _counter--;
                    Dictionary<string, string> pp = new Dictionary<string, string>();
                    pp.Add("DataType", DataSelectionType.COLDSTORAGE.ToString());
                    _actionComplete(DalvoniaErrorCodes.SUCCESS, pp);
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }

        /// <summary>
        /// Scans the paths under the OCRList key, limited by an extension mask built from the OCR
        /// settings.
        /// </summary>
        private void DoScanOCR(Object _param)
        {
            #region DoScanOCR
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);
                long size = 0;
                long realSize = 0;
                List<ZDataObj> obj = new List<ZDataObj>();
                Dictionary<string, Object> param = (Dictionary<string, Object>)_param;

                ZDataObj zObj = new ZDataObj();
                List<ZDataObj.ZPath> lstPath = new List<ZDataObj.ZPath>();

                if (param["OCRList"] != null)
                {
                    foreach (string temp in (List<string>)param["OCRList"])
                    {
                        ZDataObj.ZPath zpath = new ZDataObj.ZPath();
                        zpath.stPath = temp;

                        FileAttributes fileattr;
                        try
                        {
                            fileattr = File.GetAttributes(temp);
                        }
                        catch
                        {
                            continue;
                        }
                        if ((fileattr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            //It is a directory
                            zpath.type = ZDataObj.ZPath.PathType.Directory;
                            // Only directory entries have their subfolder flag set here; file
                            // entries keep the ZPath default and go to CheckFileInclusion anyway.
                            zpath.bIncludeSub = true;
                        }
                        else
                        {
                            //It is a file.
                            zpath.type = ZDataObj.ZPath.PathType.File;
                        }

                        lstPath.Add(zpath);
                    }

                    // The OCR extension list becomes one semicolon-separated mask. For example, a
                    // list of .jpg and .png becomes the string .jpg;.png, which
                    // SearchDataDirectory passes as the extension filter.
                    zObj.Mask = new ZDataObj.ZMask { type = ZDataObj.ZMask.MaskType.FilesExts, stMask = string.Join(";", Settings.GetInstance()._OnlineSettings.OCRExtensions.ToArray()) };
                    zObj.DataPaths = lstPath;
                    obj.Add(zObj);

                    // Reported under OCRSCAN, so subscribers can tell OCR completions apart from
                    // cold-storage ones that share othread11.
                    SearchDataDirectory(obj, DataSelectionType.OCRSCAN, ref size, ref realSize, DataSelectionType.OCRSCAN);
                }
                else
                {
                    _counter--;
                    Dictionary<string, string> pp = new Dictionary<string, string>();
                    pp.Add("DataType", DataSelectionType.COLDSTORAGE.ToString());
                    _actionComplete(DalvoniaErrorCodes.SUCCESS, pp);
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while scanning items");
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
            }
            #endregion
        }
        
        #region Dalvonia.Scanner Events
        /// <summary>
        /// Every progress report from the scanner is re-raised with SUCCESS whatever code it
        /// arrived with; only param is passed through.
        /// </summary>
        private void dataSelectionScaner__actionProgress(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _actionProgress(DalvoniaErrorCodes.SUCCESS, param);
        }

        /// <summary>
        /// Scanner completions are forwarded with SUCCESS; these come in addition to the per-scan
        /// completions raised by SearchDataDirectory.
        /// </summary>
        private void dataSelectionScaner__actionComplete(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
            _actionComplete(DalvoniaErrorCodes.SUCCESS, param);
        }

        /// <summary>
        /// Scanner error events end here and reach no subscriber of this class.
        /// </summary>
        private void dataSelectionScaner__actionError(DalvoniaErrorCodes errorCode, Dictionary<string, string> param)
        {
        }
        #endregion

        #endregion
        #region DataSelectionScaner Private Methods
        /// <summary>
        /// Scans every data object of one request, then lowers _counter once and raises one
        /// completion event carrying DataType. size and realSize are ref parameters, so totals add
        /// to whatever the caller passed in. coldSSType defaults to the enum's zero value when
        /// omitted.
        /// </summary>
        private void SearchDataDirectory(List<ZDataObj> zDataobjs, DataSelectionType DataType, ref long size, ref long realSize, DataSelectionType coldSSType = default(DataSelectionType))
        {
            try
            {
                if (zDataobjs == null)
                {
                    // A null list is routed into the catch below, which still lowers the counter
                    // and reports completion for this DataType.
                    throw (new Exception("zDataObjs is null"));
                }
                foreach (ZDataObj tempObj in zDataobjs)
                {
                    if (tempObj == null)
                    {
                        // A null entry is logged and skipped; the remaining objects are still
                        // scanned.
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("A data object was null for type: " + DataType.ToString());
                        continue;
                    }
                    // Built fresh for each data object so masks and subfolder settings of one
                    // object do not carry over to the next.
                    Scanner.ScanOptions options = new Scanner.ScanOptions();

                    // The mask string goes to the first filter argument for extension masks and to
                    // the second for every other mask type.
                    if (tempObj.Mask.type == ZDataObj.ZMask.MaskType.FilesExts)
                    {
                        options.CreateFileFilters(tempObj.Mask.stMask, null);
                    }
                    else
                    {
                        options.CreateFileFilters(null, tempObj.Mask.stMask);
                    }
                    // Hidden files are skipped unless the configuration allows them, and junctions
                    // are followed unless DontFollowJunctions is set; both are inverted settings.
                    options.m_bSkipHidden = !_settingsObj._Configurations.AllowHiddenFiles;
                    options.m_bAllowNonLocalDrives = _settingsObj._OnlineSettings.AllowNonLocalDrivesBackup;
                    options.m_Invariant = Settings.GetInstance().IsIntelli();
                    options.m_followJunctions = !Settings.GetInstance()._Configurations.DontFollowJunctions;
                    // Applies every filter and auto-exclude rule loaded so far to this object's
                    // scan.
                    options.AddGlobalRules(_autoExcludeAndFiltersPaths);

                    // OCR rules are added only when the online settings enable the combined
                    // intelligent and OCR mode.
                    if(_settingsObj._OnlineSettings.IntelligentAndOCR())
                    {
                        options.AddOCRRules(_settingsObj._OnlineSettings.OCRExtensions);
                    }

                    // These item and disk counters restart for each data object, while size and
                    // realSize keep adding up across objects.
                    int icount = 0;
                    int Idisk = 0;
                    foreach (ZDataObj.ZPath path in tempObj.DataPaths)
                    {
                        if (path.type == ZDataObj.ZPath.PathType.File)
                        {
                            // File entries are checked one by one instead of being walked as
                            // folders.
                            dataSelectionScaner.CheckFileInclusion(DataType, path.stPath, ref size, ref realSize, ref icount, ref Idisk, options, coldSSType);
                        }
                        else
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(path.stPath);
                            // Set before each directory because the options object is shared by
                            // every path of the data object, so each folder uses its own subfolder
                            // flag.
                            options.m_bIncludeSub = path.bIncludeSub;
                            dataSelectionScaner.SearchDirectory(DataType,dirInfo, ref size, ref realSize, ref icount, ref Idisk, options, coldSSType: coldSSType);
                        }
                    }
                }

                // Reached once per call after all objects, however many paths they held.
                _counter--;
                Dictionary<string, string> param = new Dictionary<string, string>();
                param.Add("DataType", DataType.ToString());
                _actionComplete(DalvoniaErrorCodes.SUCCESS, param);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Exception while scanning data: " + DataType.ToString());
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Message: ", ex);
                // On a thread abort the Stop method that aborted the thread has already adjusted
                // _counter, so only other exceptions lower it here. The runtime raises
                // ThreadAbortException again when this catch block ends.
                if (!(ex is ThreadAbortException))
                {
                    _counter--;
                    Dictionary<string, string> param = new Dictionary<string, string>();
                    param.Add("DataType", DataType.ToString());
                    _actionComplete(DalvoniaErrorCodes.SUCCESS, param);
                }
            }
        }

        /// <summary>
        /// Appends auto-exclude rules to the shared list when the feature is enabled: items from
        /// the main XML file, items from the optional Ex file, then exclusions for the hybrid
        /// backup folder and the parent of the cache folder. Nothing happens when EnableAutoExclude
        /// is off.
        /// </summary>
        public void UpdateAutoExclude()
        {
            if (_settingsObj._Configurations.EnableAutoExclude)
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities named in the XML are not fetched
                // while loading.
                doc.XmlResolver = null;
                // The main file is loaded without an existence check, unlike the Ex file below; a
                // load failure escapes to the caller.
                doc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPath);
                // Each Item element under the Data root becomes at most one rule; items with an
                // empty path are skipped.
                foreach (XmlNode node in doc.SelectNodes("Data/Item"))
                {
                    Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
                    string path = node.Attributes["path"].Value.ToString();
                    if (!string.IsNullOrEmpty(path))
                    {
                        rule.Path = path;
                        // includeSub is read only for type 1. For example, type 1 with includeSub
                        // 1 gives an EXCLUDE rule that covers subfolders, while type 0 gives an
                        // INCLUDE rule without subfolders.
                        if (node.Attributes["type"].Value.ToString() == "1")
                            rule.IncludeSubDir = (Convert.ToInt32(node.Attributes["includeSub"].Value.ToString()) == 1 ? true : false);
                        else
                            rule.IncludeSubDir = false;
                        // Type 0 means INCLUDE and any other number means EXCLUDE; type 2, for
                        // example, becomes EXCLUDE with IncludeSubDir false.
                        rule.RuleType = Convert.ToInt32(node.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.INCLUDE : Scanner.ExcludeRule.EXCLUDE;

                        //HGC48134 - Backup fails if there is a customized  item in AutoExclude
                        try
                        {
                            // A mask that UpdateMask rejects is dropped by the empty catch, and
                            // the rule is still appended with its path and type. Masks here are
                            // always passed false for the second argument.
                            if (node.Attributes["mask"] != null && !string.IsNullOrEmpty(node.Attributes["mask"].Value.ToString()))
                                rule.UpdateMask(node.Attributes["mask"].Value.ToString(), false);
                        }
                        catch
                        {
                        }
                        _autoExcludeAndFiltersPaths.Add(rule);
                    }
                }

                // The Ex file is optional; the same XmlDocument is reused, and Load replaces its
                // earlier content.
                if (File.Exists(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx))
                {
                    doc.Load(_settingsObj._DalvoniaPaths.AutoExcludeXMLPathEx);
                    foreach (XmlNode node in doc.SelectNodes("Data/Item"))
                    {
                        Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
                        string path = node.Attributes["path"].Value.ToString();
                        if (!string.IsNullOrEmpty(path))
                        {
                            rule.Path = path;
                            if (node.Attributes["type"].Value.ToString() == "1")
                                rule.IncludeSubDir = (Convert.ToInt32(node.Attributes["includeSub"].Value.ToString()) == 1 ? true : false);
                            else
                                rule.IncludeSubDir = false;
                            rule.RuleType = Convert.ToInt32(node.Attributes["type"].Value.ToString()) == 0 ? Scanner.ExcludeRule.INCLUDE : Scanner.ExcludeRule.EXCLUDE;

                            //HGC48134 - Backup fails if there is a customized  item in AutoExclude
                            try
                            {
                                if (node.Attributes["mask"] != null && !string.IsNullOrEmpty(node.Attributes["mask"].Value.ToString()))
                                    rule.UpdateMask(node.Attributes["mask"].Value.ToString(), false);
                            }
                            catch
                            {
                            }
                            _autoExcludeAndFiltersPaths.Add(rule);
                        }
                    }
                }

                // The hybrid backup target folder is excluded together with all its subfolders.
                if (_settingsObj._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(_settingsObj._Configurations.HybridBackupFolder))
                {
                    Scanner.GlobalRuleObj exludeRule = new Scanner.GlobalRuleObj();
                    string HybridBackupFolder = _settingsObj._Configurations.HybridBackupFolder;
                    exludeRule.Path = HybridBackupFolder;
                    exludeRule.IncludeSubDir = true;
                    exludeRule.RuleType = Scanner.ExcludeRule.EXCLUDE;
                    _autoExcludeAndFiltersPaths.Add(exludeRule);
                }

                if (!string.IsNullOrEmpty(_settingsObj._Configurations.CacheFolder))
                {
                    Scanner.GlobalRuleObj exludeRule = new Scanner.GlobalRuleObj();
                    string cacheFolder = _settingsObj._Configurations.CacheFolder;
                    // The last path segment is cut off, so the cache folder's parent is excluded.
                    // For example, C:\Data\Cache becomes C:\Data. The value must contain a
                    // separator, because Remove throws when LastIndexOf returns -1.
                    cacheFolder = cacheFolder.Remove(cacheFolder.LastIndexOf(Path.DirectorySeparatorChar));
                    exludeRule.Path = cacheFolder;
                    exludeRule.IncludeSubDir = true;
                    exludeRule.RuleType = Scanner.ExcludeRule.EXCLUDE;
                    _autoExcludeAndFiltersPaths.Add(exludeRule);
                }
            }
        }

        /// <summary>
        /// Reads the Filters file, when it exists, into EXCLUDE rules covering subfolders, with
        /// optional mask, size and modified-date conditions. The constructor calls it, so these
        /// rules sit ahead of any auto-exclude rules in the list.
        /// </summary>
        public void UpdateFilters()
        {
            if (File.Exists(_settingsObj._DalvoniaPaths.FiltersPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(_settingsObj._DalvoniaPaths.FiltersPath);
                foreach (XmlNode node in doc.SelectNodes("Filters/Filter"))
                {
                    Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();

                    string mask = string.Empty;
                    string maskType = string.Empty;
                    bool isRegEx = false;
                    string size = string.Empty;
                    DateTime modifed = DateTime.MinValue;
                    // Read before the try, so a Filter element without a Path attribute throws out
                    // of this method instead of being skipped.
                    string path = node.Attributes["Path"].Value.ToString();

                    // One try covers all optional attributes; a bad value stops reading the
                    // remaining ones, but values already read still go into the rule.
                    try
                    {
                        if (node.Attributes["Mask"] != null)
                            mask = node.Attributes["Mask"].Value.ToString();

                        if (node.Attributes["MaskType"] != null)
                            maskType = node.Attributes["MaskType"].Value.ToString();

                        // Any value except exactly 0 turns regex matching on; for example, "1" or
                        // "true" both set it.
                        if (node.Attributes["isRegEx"] != null)
                            isRegEx = node.Attributes["isRegEx"].Value.ToString() == "0" ? false : true;

                        // A size of 0 is treated as no size rule.
                        if (node.Attributes["Size"] != null && node.Attributes["Size"].Value != "0")
                            size = node.Attributes["Size"].Value.ToString();

                        // Date holds a Windows file time (100-nanosecond ticks since 1601),
                        // converted to local time; 0 means no date rule.
                        if (node.Attributes["Date"] != null && node.Attributes["Date"].Value != "0")
                            modifed = DateTime.FromFileTime(Int64.Parse(node.Attributes["Date"].Value.ToString()));


                    }
                    catch
                    {
                    }

                    if (!string.IsNullOrEmpty(path))
                    {
                        rule.Path = path;
                        // Every filter becomes an exclusion that covers its subfolders, whatever
                        // its other attributes say.
                        rule.IncludeSubDir = true;
                        rule.RuleType = Scanner.ExcludeRule.EXCLUDE;
                        if (!string.IsNullOrEmpty(mask))
                            rule.UpdateMask(mask, isRegEx);

                        if (!string.IsNullOrEmpty(maskType))
                            rule.maskType = maskType == "0" ? Scanner.MaskType.FilesExts : Scanner.MaskType.RegExp;

                        if (!string.IsNullOrEmpty(size))
                            rule.SizeRule = Int64.Parse(size);

                        // MinValue marks a missing or unreadable date, so only a parsed date sets
                        // TimeRule.
                        if (modifed > DateTime.MinValue)
                            rule.TimeRule = modifed;

                        _autoExcludeAndFiltersPaths.Add(rule);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a count in the given unit to bytes using powers of 1024. For example, 5 MB
        /// gives 5 × 1,048,576 = 5,242,880.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {
                case "Byte":
                    {
                        return size;
                    }
                case "KB":
                    {
                        return (size * 1024);
                    }
                case "MB":
                    {
                        return (size * 1024 * 1024);
                    }
                case "GB":
                    {
                        // Long arithmetic is unchecked by default, so a count of 8,589,934,592 GB
                        // (2^33) or more wraps around instead of throwing.
                        return (size * 1024 * 1024 * 1024);
                    }
                default:
                    {
                        // An unknown or null unit name returns the value unchanged, the same as
                        // Byte.
                        return size;
                    }
            }
        }

        #endregion
    }
}
