/*
 * Fetches SQL backup information from the online service for restore screens: the machines that
 * hold SQL backups, a server URL, the databases backed up from one machine, and the backup entries
 * for one database. Each public request method copies the caller's credentials into a MachineInfo,
 * points the shared Settings singleton at a service URL and loads online settings. It then creates
 * a fresh handler, subscribes private callbacks and sends the request. The callbacks parse the XML
 * response or convert the handler's items, then raise this class's complete event on success or
 * its error event with a DalvoniaErrorCodes value. Settings is a singleton, so each request
 * overwrites the TempServiceURL and credentials left by the previous one, and each handler field
 * holds only the most recently started request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia;
using CommonTypes = Dalvonia.CommonTypes;
using LanreNor;
using System.Threading;
using System.Collections;
using System.Globalization;

namespace QuavaNix
{
    /// <summary>
    /// Callers subscribe to the matching complete/error event pair before starting a request,
    /// because the callbacks invoke those events directly.
    /// </summary>
    public class SQLBrowserManager
    {
        /// <summary>
        /// Handler for the latest GetSQLServerURL call; each call replaces it, and Abort does not
        /// touch it.
        /// </summary>
        private GetServerURL _getsqlServerUrlManager;
        /// <summary>
        /// Handler for the latest GetSQLMachinesList call; each call replaces it, and Abort stops
        /// only the instance stored here.
        /// </summary>
        private ListMachines _SQLMachineListManager;

        #region machine info storage
        /// <summary>
        /// One machine built from a Machine element of the machine-list response. The parsing
        /// callback fills its properties, then drops the item if its flags, status, GUID or
        /// password check fails, so returned items have passed all of those checks.
        /// </summary>
        public class MachineItem
        {
            private string machineName = String.Empty;
            private string machineGUID = String.Empty;
            /// <summary>
            /// Raw value of the numeric Date attribute. Nothing here interprets its unit; it serves
            /// only as the sort key for MachineDateComparer.
            /// </summary>
            private long machineDate;
            /// <summary>
            /// Taken from the IsEx attribute; an item with this set and an empty EncPass is dropped
            /// by the parser.
            /// </summary>
            private bool _IsMachineEncrypted = false;
            private string _EncryptionPassword = String.Empty;

            /// <summary>
            /// Bit set cast from the integer Flags attribute; IsMac and the HasSQLBackup filter
            /// each test a single bit of it.
            /// </summary>
            private Dalvonia.CommonTypes.MachineInfo.FlagsNumbers _machineFlags;
            private CommonTypes.MachineInfo.MachineStatus _machineStatus;
            
            /// <summary>
            /// SystemAccount and ComputerName hold the raw attributes; both also feed the display
            /// name built into MachineName.
            /// </summary>
            public string SystemAccount = String.Empty;
            public string ComputerName = String.Empty;
            /// <summary>
            /// Keyed by folder kind. It holds only the folders whose attribute was present and
            /// non-empty, each already converted by GetLocalPathFromRemotePath, so a missing key
            /// means the server gave no usable path.
            /// </summary>
            public Dictionary<RestoreOptions.MachinePaths, string> MachinePaths = new Dictionary<RestoreOptions.MachinePaths, string>();

            /// <summary>
            /// Masks out every bit but MAC, so other flags set alongside it do not affect the
            /// result.
            /// </summary>
            public bool IsMac()
            {
                return ((_machineFlags & Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.MAC) == Dalvonia.CommonTypes.MachineInfo.FlagsNumbers.MAC);
            }

            #region accessors
            public bool IsEncrypted
            {
                set { _IsMachineEncrypted = value; }
                get { return _IsMachineEncrypted; }
            }
            public string EncPass
            {
                set { _EncryptionPassword = value; }
                get { return _EncryptionPassword; }
            }
            /// <summary>
            /// A display name derived by the parser from status, nickname, account and computer
            /// name, not a raw attribute.
            /// </summary>
            public string MachineName
            {
                set { machineName = value; }
                get { return machineName; }
            }
            public string MachineGUID
            {
                set { machineGUID = value; }
                get { return machineGUID; }
            }
            public long MachineDate
            {
                set { machineDate = value; }
                get { return machineDate; }
            }
            public Dalvonia.CommonTypes.MachineInfo.FlagsNumbers MachineFlags
            {
                set { _machineFlags = value; }
                get { return _machineFlags; }
            }
            public Dalvonia.CommonTypes.MachineInfo.MachineStatus MachineStatus
            {
                set { _machineStatus = value; }
                get { return _machineStatus; }
            }
            #endregion
        }

        /// <summary>
        /// Sorts newest first. A larger MachineDate returns -1 and so comes before a smaller one:
        /// items dated 200 and 100 give Compare(200, 100) = -1, and the 200 item is listed first.
        /// Equal dates return 0, and List.Sort does not keep the order of equal items.
        /// </summary>
        public class MachineDateComparer : IComparer<MachineItem>
        {
            public int Compare(MachineItem X, MachineItem Y)
            {
                if (X.MachineDate > Y.MachineDate)
                    return -1;

                if (X.MachineDate < Y.MachineDate)
                    return 1;

                return 0;
            }
        }
        #endregion

        #region events

        /// <summary>
        /// Each operation reports through one complete/error pair. Error events carry only the
        /// code, because the forwarding lambdas and GetSQLMachinesListErrorEvent drop the handler's
        /// message text. The IsCS flag on the two list events is computed by the conversion
        /// callbacks below.
        /// </summary>
        public virtual event DatabasesListErrorDelegeate eventListDatabasesError;
        public virtual event DatabaseListCompleteDelegate eventListDatabasesComplete;
        public virtual event SQLMachinesListErrorDelegate eventSQLMachinesListError;
        public virtual event SQLMachinesListCompleteDelegate eventListSQLMachineComplete;
        public virtual event SQLServerURLCompleteDelegate eventSQLServerURLComplete;
        public virtual event SQLServerURLErrorDelegate eventSQLServerURLError;
        public virtual event BackupTypesListCompleteDelegate eventListBackuptTypesComplete;
        public virtual event BackupTypesListErrorDelegeate eventListBackupTypesError;

        public delegate void DatabasesListErrorDelegeate(DalvoniaErrorCodes code);
        public delegate void DatabaseListCompleteDelegate(ArrayList databases, bool IsCS);
        public delegate void SQLMachinesListErrorDelegate(DalvoniaErrorCodes code);
        public delegate void SQLMachinesListCompleteDelegate(List<MachineItem> sqlmachines);
        public delegate void SQLServerURLCompleteDelegate(String serverURL);
        public delegate void SQLServerURLErrorDelegate(DalvoniaErrorCodes code);
        public delegate void BackupTypesListCompleteDelegate(ArrayList backuptypes, bool IsCS);
        public delegate void BackupTypesListErrorDelegeate(DalvoniaErrorCodes code);
        #endregion

        /// <summary>
        /// Handlers for the latest database and backup-type requests, replaced on each call; Abort
        /// reaches only the database one.
        /// </summary>
        private ListDatabasesForView _DatabaseListViewManager;
        private ListBackupTypesForView _BackupTypesListViewManager;

        /// <summary>
        /// Calls vDownloadAbort(false) on whichever of the machine-list and database-list handlers
        /// exist. It is a no-op for requests never started, and it leaves the server-URL and
        /// backup-type handlers running.
        /// </summary>
        public void Abort()
        {
            if (_SQLMachineListManager != null)
                _SQLMachineListManager.vDownloadAbort(false);

            if (_DatabaseListViewManager != null)
                _DatabaseListViewManager.vDownloadAbort(false);
        }

        /// <summary>
        /// Requests the databases backed up from the machine identified by Info.GUID. The result
        /// arrives asynchronously through GetDatabasesForViewCompleteEvent or through the error
        /// lambda.
        /// </summary>
        public void GetDatabasesToView(GetFilesAndFolders.UserInfo Info, bool bIsColdStorage)
        {

            // The machine GUID is filled in here, while the machine-list request leaves it empty;
            // credentials and GUID then go both into the settings load and into the request
            // itself.
            MachineInfo info = new MachineInfo();
            info.AccountEmail = Info.UserName;
            info.AccountPassWord = Info.Password;
            info.MachineGUID = Info.GUID;

            Settings oSettings = Settings.GetInstance();
            // Overwrites the singleton's service URL with the caller's server before settings are
            // loaded and handed to the new handler.
            oSettings._Configurations.TempServiceURL = Info.Server;
            oSettings.LoadOnlineSettings(info.AccountEmail, info.AccountPassWord, info.MachineGUID,
                String.Empty, String.Empty, String.Empty, String.Empty);

            _DatabaseListViewManager = new ListDatabasesForView();
            _DatabaseListViewManager.SetSettings(oSettings);

            _DatabaseListViewManager.eventViewDatabasesComplete += new ListDatabasesForView.ListViewDatabasesComplete(GetDatabasesForViewCompleteEvent);
            
            // The lambda discards the message text and forwards only the code to
            // eventListDatabasesError.
            _DatabaseListViewManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError((errorCode, sErrorMessage) => eventListDatabasesError(errorCode));
            // Reuses the empty progress handler, so progress reports are ignored.
            _DatabaseListViewManager.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(GetSQLMachinesListProgressEvent);

            // The last argument is true only when the machine's status is SHARE; bIsColdStorage is
            // passed through unchanged.
            _DatabaseListViewManager.GetDatabasesList(info, bIsColdStorage, Info.MachineStatus == Dalvonia.CommonTypes.MachineInfo.MachineStatus.SHARE);
        }

        /// <summary>
        /// Converts the handler's DatabaseInfoItem list into Databases objects in an ArrayList. Any
        /// code other than NONE goes to the error event instead, and no list is built.
        /// </summary>
        private void GetDatabasesForViewCompleteEvent(LanreNor.DalvoniaErrorCodes code, List<ListDatabasesForView.DatabaseInfoItem> _databases)
        {
            if (code != LanreNor.DalvoniaErrorCodes.NONE)
            {
                eventListDatabasesError(code);
                return;
            }

            // Becomes true once any converted entry reports IsColdStorage and stays true; an empty
            // input list leaves it false and yields an empty ArrayList.
            bool hasColdBackupSessions = false;
            ArrayList databases = new ArrayList();
            #region Fill datagridview
            foreach (ListDatabasesForView.DatabaseInfoItem _db in _databases)
            {
                Databases db = new Databases();
                db.ServerName = _db.ServerName;
                db.DatabaseName = _db.DatabaseName;
                db.LastBackupDate = _db.LastBackupDate;
                db.FirstBackupDate = _db.FirstBackupDate;
                db.JobID = _db.JobID;
                databases.Add(db);
                // Reads IsColdStorage on the newly built Databases object, which only receives the
                // five fields copied above.
                if (db.IsColdStorage && !hasColdBackupSessions)
                {
                    hasColdBackupSessions = true;
                }
            }
            #endregion
            eventListDatabasesComplete(databases,hasColdBackupSessions);
        }
        #region dalvonia server calls

        /// <summary>
        /// Parses the machine-list XML into MachineItems, keeping only machines whose flags include
        /// HasSQLBackup and whose status is ACTIVE, COLD_STORAGE, SHARE or SQLSERVICE. Any
        /// exception not handled inside the loop, including a missing required attribute on a
        /// single machine, aborts the whole list and raises CLIENT_EXCEPTION.
        /// </summary>
        private void GetSQLMachinesListCompleteEvent(String sXMLResponse)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, the parser fetches no external DTDs or entities referenced by
                // the response.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(sXMLResponse);

                // A missing ErrorCode element is treated the same as NONE, and parsing continues.
                XmlNode xErrorCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                if (xErrorCode != null)
                {
                    // A non-numeric error code throws here and ends in the outer catch as
                    // CLIENT_EXCEPTION.
                    DalvoniaErrorCodes status = (DalvoniaErrorCodes)Convert.ToInt32(xErrorCode.InnerText);
                    if(status != DalvoniaErrorCodes.NONE)
                    {
                        eventSQLMachinesListError(status);
                        return;
                    }
                }

                // If the Machines element is missing, SelectSingleNode returns null and the call
                // on it throws into the outer catch. An empty Machines element yields an empty
                // list that is still sorted and reported as complete.
                XmlNodeList nodes = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Machines").SelectNodes("Machine");

                List<MachineItem> machines = new List<MachineItem>();

                foreach (XmlNode machineNode in nodes)
                {
                    MachineItem machItem = new MachineItem();
                    // SystemAccount, ComputerName, Date, Status, GUID, IsEx, EncPass and Flags are
                    // required: GetNamedItem returns null for a missing one, and reading Value
                    // then throws out of the loop.
                    String machineSAccount = machineNode.Attributes.GetNamedItem("SystemAccount").Value;
                    String machineComputerName = machineNode.Attributes.GetNamedItem("ComputerName").Value;
                    String machineNickName = String.Empty;
                    // The nickname is optional. If the attribute is absent, the exception occurs
                    // before assignment and the name stays empty. If the attribute is present but
                    // not valid Base64, the raw attribute text is kept, because it was assigned
                    // before decoding failed.
                    try
                    {
                        machineNickName = machineNode.Attributes.GetNamedItem("NickName").Value;
                        machineNickName = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(machineNickName));

                    }
                    catch (Exception)
                    {
                    }

                    // Read before status filtering, so a malformed Date fails the whole response
                    // even for a machine that would have been skipped.
                    Int64 machineDate = Convert.ToInt64(machineNode.Attributes.GetNamedItem("Date").Value);

                    machItem.SystemAccount = machineSAccount;
                    machItem.ComputerName = machineComputerName;
                    machItem.MachineStatus = (Dalvonia.CommonTypes.MachineInfo.MachineStatus)Convert.ToInt32(machineNode.Attributes.GetNamedItem("Status").Value);
                    // Cold-storage and shared machines always show the computer name and ignore
                    // any nickname.
                    if (machItem.MachineStatus == Dalvonia.CommonTypes.MachineInfo.MachineStatus.COLD_STORAGE || machItem.MachineStatus == Dalvonia.CommonTypes.MachineInfo.MachineStatus.SHARE)
                    {
                        machItem.MachineName = machineComputerName;
                    }
                    else
                    {
                        // With no nickname, account "svc" on computer "HOST1" gives "svc (HOST1)";
                        // a decoded nickname replaces that whole text.
                        machItem.MachineName = String.IsNullOrEmpty(machineNickName) ? String.Format("{0} ({1})", machineSAccount, machineComputerName) : machineNickName;
                    }
                    machItem.MachineGUID = machineNode.Attributes.GetNamedItem("GUID").Value;
                    machItem.MachineDate = machineDate;
                    machItem.IsEncrypted = Convert.ToBoolean(machineNode.Attributes.GetNamedItem("IsEx").Value);
                    machItem.EncPass = machineNode.Attributes.GetNamedItem("EncPass").Value;
                    machItem.MachineFlags = (CommonTypes.MachineInfo.FlagsNumbers)Convert.ToInt32(machineNode.Attributes.GetNamedItem("Flags").Value);
                    // The flag check uses the full bit mask, so only machines with the
                    // HasSQLBackup bit set go on; the others are skipped before their paths are
                    // read.
                    if ((machItem.MachineFlags & CommonTypes.MachineInfo.FlagsNumbers.HasSQLBackup) != CommonTypes.MachineInfo.FlagsNumbers.HasSQLBackup)
                        continue;

                    // ACTIVE, COLD_STORAGE and SHARE keep their name unchanged, SQLSERVICE gets a
                    // suffix, and any other status value skips the machine.
                    switch (machItem.MachineStatus)
                    {
                        case CommonTypes.MachineInfo.MachineStatus.ACTIVE:
                        case CommonTypes.MachineInfo.MachineStatus.COLD_STORAGE:
                        case CommonTypes.MachineInfo.MachineStatus.SHARE:
                            break;
                        case CommonTypes.MachineInfo.MachineStatus.SQLSERVICE:
                            // Appends the localized IDS_MACHINE_ARCHIVED text in parentheses to
                            // the name already built, e.g. "svc (HOST1) (<resource text>)".
                            machItem.MachineName = String.Format("{0} ({1})", machItem.MachineName, GHelper.GetResourceString("IDS_MACHINE_ARCHIVED", true));
                            break;
                        default:
                            continue;
                    }

                    // Each folder path is optional and read in its own try block. A missing
                    // attribute throws and is logged as an error, an empty one is logged as
                    // information, and in neither case is a key added; the machine is still kept.
                    try
                    {
                        String desktopPath = machineNode.Attributes.GetNamedItem("DesktopPath").Value;
                        if (!String.IsNullOrEmpty(desktopPath))
                        {
                            desktopPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(desktopPath);
                            // Add cannot hit a duplicate key here, since each MachineItem is new
                            // and each block adds a different key once.
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.DESKTOP, desktopPath);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Desktop Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Desktop Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String personalPath = machineNode.Attributes.GetNamedItem("DocumentsPath").Value;
                        if (!String.IsNullOrEmpty(personalPath))
                        {
                            personalPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(personalPath);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.MY_DOCUMENTS, personalPath);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Documents Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Documents Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String musicPath = machineNode.Attributes.GetNamedItem("MusicPath").Value;
                        if (!String.IsNullOrEmpty(musicPath))
                        {
                            musicPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(musicPath);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.MY_MUSIC, musicPath);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Music Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Music Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String picturesPath = machineNode.Attributes.GetNamedItem("PicturesPath").Value;
                        if (!String.IsNullOrEmpty(picturesPath))
                        {
                            picturesPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(picturesPath);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.MY_PICTURES, picturesPath);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Pictures Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Pictures Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String programDataPath = machineNode.Attributes.GetNamedItem("ProgramDataPath").Value;
                        if (!String.IsNullOrEmpty(programDataPath))
                        {
                            programDataPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(programDataPath);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.PROGRAM_DATA_ALL_USERS, programDataPath);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Program Data/All Users Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Program Data/All Users Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String programFilesx64Path = machineNode.Attributes.GetNamedItem("ProgramFilesx64Path").Value;
                        if (!String.IsNullOrEmpty(programFilesx64Path))
                        {
                            programFilesx64Path = VerifyRestoreRequirements.GetLocalPathFromRemotePath(programFilesx64Path);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.PROGRAM_FILES_X64, programFilesx64Path);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Program Files x64 Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Program Files x64 Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String programFilesx86Path = machineNode.Attributes.GetNamedItem("ProgramFilesx86Path").Value;
                        if (!String.IsNullOrEmpty(programFilesx86Path))
                        {
                            programFilesx86Path = VerifyRestoreRequirements.GetLocalPathFromRemotePath(programFilesx86Path);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.PROGRAM_FILES_X86, programFilesx86Path);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Program Files x86 Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Program Files x86 Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String videosPath = machineNode.Attributes.GetNamedItem("VideosPath").Value;
                        if (!String.IsNullOrEmpty(videosPath))
                        {
                            videosPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(videosPath);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.MY_VIDEOS, videosPath);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Videos Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Videos Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }

                    try
                    {
                        String windowsPath = machineNode.Attributes.GetNamedItem("WindowsPath").Value;
                        if (!String.IsNullOrEmpty(windowsPath))
                        {
                            windowsPath = VerifyRestoreRequirements.GetLocalPathFromRemotePath(windowsPath);
                            machItem.MachinePaths.Add(RestoreOptions.MachinePaths.WINDOWS, windowsPath);
                        }
                        else
                            CoreStaticMembers.ologger.LogToFile("Windows Path is Empty in Machine XML", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.InformationClose);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to read/store Windows Path from returned XML: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    }


                    // The GUID attribute had to exist to get this far, so this catches only an
                    // empty value; such machines are logged and skipped.
                    if (String.IsNullOrEmpty(machItem.MachineGUID))
                    {
                        CoreStaticMembers.ologger.LogToFile("Machine info is corrupted, No GUID for machine",
                                JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                        continue;
                    }

                    // An encrypted machine is usable only with its password, so one without a
                    // password is logged with its GUID and skipped.
                    if (machItem.IsEncrypted && String.IsNullOrEmpty(machItem.EncPass))
                    {
                        CoreStaticMembers.ologger.LogToFile("Machine is encrypted yet no password returned from server", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                        CoreStaticMembers.ologger.LogToFile("Machine GUID: " + machItem.MachineGUID, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error );
                        continue;
                    }
                    
                        machines.Add(machItem);
                    
                }

                // Ordering happens after filtering, so the list is handed over newest first.
                machines.Sort(new MachineDateComparer());
                // This call is inside the try, so an exception thrown by a subscriber is caught
                // below and also produces a CLIENT_EXCEPTION error event.
                eventListSQLMachineComplete(machines);

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation",
                    JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                // Logs only the response length, with 0 for a null response, rather than its
                // content.
                CoreStaticMembers.ologger.LogToFile("Returned xml length: " + (sXMLResponse == null ? 0 : sXMLResponse.Length),
                    JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                eventSQLMachinesListError(DalvoniaErrorCodes.CLIENT_EXCEPTION);
            }
        }

        /// <summary>
        /// Adapts the handler's two-argument error signature to the code-only public event.
        /// </summary>
        private void GetSQLMachinesListErrorEvent(DalvoniaErrorCodes errorCode, String sErrorMessage)
        {
            eventSQLMachinesListError(errorCode);
        }

        /// <summary>
        /// Intentionally empty; all three request methods attach it so that progress reports are
        /// accepted and ignored.
        /// </summary>
        private void GetSQLMachinesListProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Starts the machine-list request with only account email and password, and no machine
        /// GUID. GetSQLMachinesListCompleteEvent or GetSQLMachinesListErrorEvent delivers the
        /// outcome.
        /// </summary>
        public void GetSQLMachinesList(GetFilesAndFolders.UserInfo Info)
        {
            // new CultureInfo(String.Empty) is the invariant culture; this changes
            // culture-dependent formatting and parsing for the whole calling thread, not just this
            // request.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            MachineInfo info = new MachineInfo();
            info.AccountEmail = Info.UserName;
            info.AccountPassWord = Info.Password;

            Settings oSettings = Settings.GetInstance();
            oSettings._Configurations.TempServiceURL = Info.Server;
            oSettings.LoadOnlineSettings(info.AccountEmail, info.AccountPassWord, String.Empty,
                String.Empty, String.Empty, String.Empty, String.Empty);

            _SQLMachineListManager = new ListMachines();
            _SQLMachineListManager.SetSettings(oSettings);

            _SQLMachineListManager.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetSQLMachinesListCompleteEvent);
            _SQLMachineListManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(GetSQLMachinesListErrorEvent);
            _SQLMachineListManager.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(GetSQLMachinesListProgressEvent);

            // Subscriptions are attached before sending, so a response cannot arrive before its
            // handlers are in place.
            _SQLMachineListManager.vSendOnlineHandlerRequest(info);
        }

        /// <summary>
        /// Asks the service for a server URL using only the account credentials. The result comes
        /// back as a string through eventSQLServerURLComplete.
        /// </summary>
        public void GetSQLServerURL(GetFilesAndFolders.UserInfo Info)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(String.Empty);

            MachineInfo info = new MachineInfo();
            info.AccountEmail = Info.UserName;
            info.AccountPassWord = Info.Password;
            Settings oSettings = Settings.GetInstance();
            // Unlike the other requests, the service URL comes from the AppConfig:ServerPageName
            // extended parameter and ignores Info.Server.
            oSettings._Configurations.TempServiceURL = (String)oSettings.GetValue("AppConfig:ServerPageName", Settings.SettingsType.EXTENDED_PARAMS);
            oSettings.LoadOnlineSettings(info.AccountEmail, info.AccountPassWord, String.Empty,
                String.Empty, String.Empty, String.Empty, String.Empty);

            _getsqlServerUrlManager = new GetServerURL();
            _getsqlServerUrlManager.SetSettings(oSettings);

            _getsqlServerUrlManager.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetSQLServerURLCompleteEvent);
            _getsqlServerUrlManager.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError((errorCode, sErrorMessage) => eventSQLServerURLError(errorCode));
            _getsqlServerUrlManager.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(GetSQLMachinesListProgressEvent);

            _getsqlServerUrlManager.vSendOnlineHandlerRequest(info);
        }

        /// <summary>
        /// Reads /OnlineApi/Response/Message/Region/ServerURL and reports its text. A server error
        /// code goes out unchanged, while every parse failure becomes CLIENT_EXCEPTION.
        /// </summary>
        private void GetSQLServerURLCompleteEvent(String sXMLResponse)
        {
            try
            {
                // The inner catch handles all parse errors, the deliberate throw below and
                // exceptions from complete-event subscribers. The outer catch runs only if logging
                // or the error event inside the inner catch throws.
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(sXMLResponse);

                    XmlNode xErrorCode = xmlDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");

                    if (xErrorCode != null)
                    {
                        DalvoniaErrorCodes status = (DalvoniaErrorCodes)Convert.ToInt32(xErrorCode.InnerText);
                        if (status != DalvoniaErrorCodes.NONE)
                        {
                            eventSQLServerURLError(status);
                            return;
                        }

                    }
                    XmlNode serverUrlNode = xmlDoc.SelectSingleNode("/OnlineApi/Response/Message/Region/ServerURL");

                    // A missing node and an empty URL are treated alike: both throw into the inner
                    // catch and raise CLIENT_EXCEPTION.
                    if (serverUrlNode != null && !String.IsNullOrEmpty(serverUrlNode.InnerText))
                    {
                        eventSQLServerURLComplete(serverUrlNode.InnerText);
                    }
                    else
                        throw (new Exception("No Server URL specified in response or XML is malformed"));
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed parsing server url response...", JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                    eventSQLServerURLError(DalvoniaErrorCodes.CLIENT_EXCEPTION);
                }
            }
            catch (Exception ex)
            {
                // Unlike the machine-list callback, this path logs the full response text.
                CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation",
                                JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("Returned xml: " + sXMLResponse,
                                JalteTra.LogActionStatus.Retry, JalteTra.LogActionType.Error);
                CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                eventSQLServerURLError(DalvoniaErrorCodes.CLIENT_EXCEPTION);
            }
        }
        #endregion
  

        /// <summary>
        /// Requests the backup entries of one database on the machine named by Info.GUID.
        /// LastBackupDate, jobID and DBName are passed straight to the handler, and the result
        /// arrives through GetBackupTypesForViewCompleteEvent.
        /// </summary>
        public void GetBackupTypesToView(GetFilesAndFolders.UserInfo Info, bool bIsColdStorage, DateTime LastBackupDate, string jobID, string DBName)
        {

            MachineInfo info = new MachineInfo();
            info.AccountEmail = Info.UserName;
            info.AccountPassWord = Info.Password;
            info.MachineGUID = Info.GUID;

            Settings oSettings = Settings.GetInstance();
            oSettings._Configurations.TempServiceURL = Info.Server;
            
            oSettings.LoadOnlineSettings(info.AccountEmail, info.AccountPassWord, info.MachineGUID,
                String.Empty, String.Empty, String.Empty, String.Empty);

            _BackupTypesListViewManager = new ListBackupTypesForView();
            _BackupTypesListViewManager.SetSettings(oSettings);

            // Only the completion event is attached here. Errors reach callers through the code
            // passed to that completion, which is turned into eventListBackupTypesError.
            _BackupTypesListViewManager.eventViewBackupTypesComplete += new ListBackupTypesForView.ListVieBackupTypesComplete(GetBackupTypesForViewCompleteEvent);
            // As with databases, the share argument is true only for machines whose status is
            // SHARE.
            _BackupTypesListViewManager.GetBackupTypesList(info, bIsColdStorage, Info.MachineStatus == Dalvonia.CommonTypes.MachineInfo.MachineStatus.SHARE, LastBackupDate,jobID,DBName);
        }

        /// <summary>
        /// Converts each BackupTypeInfoItem into a Databases.TimelineSelection, copying type, time,
        /// path, size, hash and file ID; a code other than NONE raises the error event instead.
        /// </summary>
        private void GetBackupTypesForViewCompleteEvent(LanreNor.DalvoniaErrorCodes code, List<ListBackupTypesForView.BackupTypeInfoItem> backuptypes)
        {
            if (code != LanreNor.DalvoniaErrorCodes.NONE)
            {
                eventListBackupTypesError(code);
                return;
            }

            // Nothing in the loop changes this value, so the completion event always receives
            // false here.
            bool hasColdBackupSessions = false;
            ArrayList backupTypes = new ArrayList();
            #region Fill datagridview
            foreach (ListBackupTypesForView.BackupTypeInfoItem _backuptType in backuptypes)
            {
                Databases.TimelineSelection backupType = new Databases.TimelineSelection();
               
                backupType.BackupType = _backuptType.BackupType;
                // LastBackupDate of each item becomes that entry's BackupTime.
                backupType.BackupTime  = _backuptType.LastBackupDate;
                backupType.Path = _backuptType.FullPath;
                backupType.FileSize=_backuptType.FileSize;
                backupType.MurmerHash = _backuptType.MurmerHash;
                backupType.FileID =_backuptType.FileID;
                backupTypes.Add(backupType);
            }
            #endregion
            eventListBackuptTypesComplete(backupTypes, hasColdBackupSessions);
        }
    }
}
