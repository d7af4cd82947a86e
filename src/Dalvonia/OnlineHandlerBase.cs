/*
 * Builds the XML control documents that drive an online transfer manager and supplies shared
 * helpers for the handlers derived from it. Each control call (pause, resume, abort, download
 * abort) builds a fresh Settings document with xDocCreateSettingsXMLforOMCall. It pairs that with
 * a one-action document from xmlDocBuildActionHeader and passes both, settings first, to the
 * manager's vPrepareActions. The manager instance is created in the constructor and shared by
 * every call. Other helpers write and read small XML files for machine credentials and the
 * previous machine GUID, delete cached copies of aborted files, and declare the events derived
 * handlers raise.
 */
using System;
using System.Collections.Generic;
using BririRo;
using LanreNor;
using System.IO;
using System.Xml;
using JalteTra;
using System.Threading;
using System.Net;
using Dalvonia;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>
    /// Derived handlers must implement vSendOnlineHandlerRequest; the other members have working
    /// defaults and are virtual so they can be replaced.
    /// </summary>
    public abstract class OnlineHandlerBase : SharedEvents
    {

        #region Events declarations

        /// <summary>
        /// Raised with the raw XML reply when an online action finishes.
        /// </summary>
        public delegate void OnlineHandlerActionComplete(string sXMLResponse);
        public virtual event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;

        public delegate void OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo);
        public virtual event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;

        /// <summary>
        /// Carries both an error code and the server's XML so listeners can report details beyond
        /// the code.
        /// </summary>
        public delegate void OnlineHandlerError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse);
        public virtual event OnlineHandlerError OnlineHandlerErrorEvent;

        /// <summary>
        /// The file name, error code, GUID and server-ID arrays are parallel: each index describes
        /// the same file.
        /// </summary>
        public delegate void DeDuplicationCheckFailedDelegate(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer, bool bIsRecovery = false);
        public virtual event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;

        /// <summary>
        /// The file-info array and the error-code array are parallel, one entry per uploaded file.
        /// </summary>
        public delegate void UploadFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode);
        public virtual event UploadFilesCompleteDelegate UploadFilesCompleteEvent;

        /// <summary>
        /// Extends the upload-complete report with the SQL backup schedule, database, server and
        /// backup type the files belong to.
        /// </summary>
        public delegate void UploadSQLFilesCompleteDelegate(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode, Dalvonia.SQLBackupManager.BkpScheduleClass BkpSchdObj, string DB, string srv, int BkpType);
        public virtual event UploadSQLFilesCompleteDelegate UploadSQLFilesCompleteEvent;

        /// <summary>
        /// Maps each file to whether its delete succeeded.
        /// </summary>
        public delegate void OnlineHandleDeleteFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public virtual event OnlineHandleDeleteFilesCompleteDelegate OnlineHandleDeleteFilesCompleteEvent;

        public delegate void OnlineHandleRenameFilesCompleteDelegate(Dictionary<string, bool> filesStates);
        public virtual event OnlineHandleRenameFilesCompleteDelegate OnlineHandleRenameFilesCompleteEvent;

        /// <summary>
        /// Lists files that were deleted on the web side.
        /// </summary>
        public delegate void OnlineHandlerWebDeletedFilesCompleteDelegate(List<string> lstDeletedFiles);
        public virtual event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;

        public delegate void OnlineHandlerUserFlagsUpdated(int nFlags);
        public virtual event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        /// <summary>
        /// RemoveDeletedItemEvent is typed with SharedEvents.RemoveItemDelegate rather than this
        /// delegate, so handlers must match the SharedEvents signature.
        /// </summary>
        public delegate void RemoveDeltedItemDelegate(string filePath);
        public virtual event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        /// <summary>
        /// Reports the measured transfer rate in bytes.
        /// </summary>
        public delegate void ReportSpeedDelegate(double dSpeedinBytes);
        public virtual event ReportSpeedDelegate ReportSpeedEvent;
        #endregion

        #region Abstract Methods
        public abstract void vSendOnlineHandlerRequest(MachineInfo oMachineInfo);
        /// <summary>
        /// Base behaviour accepts every policy node; derived handlers override it to compare real
        /// policy data.
        /// </summary>
        public virtual bool bComparePolicy(XmlNode xNodeData) { return true; }
        #endregion
        /// <summary>
        /// Single manager that receives every action document built here; created once per handler
        /// in the constructor.
        /// </summary>
        protected DalvoniaOnlineManager oBririRo;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public OnlineHandlerBase()
        {
            // Sets a static, process-wide limit on how much of an HTTP error response body is
            // kept, so larger server error replies can be read; it affects every HttpWebRequest in
            // the process, not just this handler's.
            HttpWebRequest.DefaultMaximumErrorResponseLength = 1048576;
            oBririRo = new DalvoniaOnlineManager();
        }

        /// <summary>
        /// Writes the manager's error message to the console only.
        /// </summary>
        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            System.Console.WriteLine("Error While Activation  " + errorMessage);
        }

        private void OnComplete(string userInfoXML)
        {
            System.Console.WriteLine(userInfoXML);
        }

        /// <summary>
        /// Any failure, such as a missing file or a locked file, is swallowed, so callers get no
        /// signal that the file still exists.
        /// </summary>
        public virtual void vDeleteTempCredentialsFile(string sLockFilePath)
        {
            try
            {
                System.IO.File.Delete(sLockFilePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the GUID stored by GenerateOldMachineGUIDRef. Throws on a null or empty path, but
        /// a missing file is only logged and yields an empty string. A file without an OldGUID/GUID
        /// node also yields an empty string.
        /// </summary>
        public virtual string GetSavedOldMachineGUID(string sPath)
        {
            if (string.IsNullOrEmpty(sPath))
            {
                throw new Exception("File path specified is incorrect");
            }
            if (!File.Exists(sPath))
            {
                CoreStaticMembers.ologger.LogError("Specified path does not exist....");
                return string.Empty;
            }
            // The file is loaded as plain XML, so it must be readable by XmlDocument.Load as
            // stored on disk.
            XmlDocument xDocXML = new XmlDocument();
            xDocXML.Load(sPath);

            XmlNode xNodeOldMachineGUID = xDocXML.SelectSingleNode("OldGUID/GUID");
            if (xNodeOldMachineGUID != null)
            {
                return xNodeOldMachineGUID.InnerText;
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes &lt;OldGUID&gt;&lt;GUID&gt;value&lt;/GUID&gt;&lt;/OldGUID&gt; through
        /// Settings.SaveSecureFile. A null or empty path or GUID is logged and then rejected with
        /// an exception before anything is written.
        /// </summary>
        public virtual void GenerateOldMachineGUIDRef(string sPath, string sOldGUID)
        {
            if (string.IsNullOrEmpty(sPath) || string.IsNullOrEmpty(sOldGUID))
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError(string.Format("Invalid path or GUID specified..... Path:{0} , GUID:{1}", sPath, sOldGUID));
                throw new Exception("Invalid Parameters specified");
            }
            XmlDocument xDoc = new XmlDocument();
            XmlElement xElementOldGUIDRoot = xDoc.CreateElement("OldGUID");
            xDoc.AppendChild(xElementOldGUIDRoot);

            XmlElement xElementGUID = xDoc.CreateElement("GUID");
            xElementGUID.InnerText = sOldGUID;
            xElementOldGUIDRoot.AppendChild(xElementGUID);
            Settings oSettings = Settings.GetInstance();
            Settings.SaveSecureFile(sPath, oSettings._MK, xDoc.OuterXml);
        }

        /// <summary>
        /// Builds a complete MachineInfo document for a freshly activated machine and saves it
        /// through Settings.SaveSecureFile. The optional activation code and third email default to
        /// empty strings and are still written as elements.
        /// </summary>
        public virtual void vCreateTempCredentialsFile(string sLockFilePath, string AccountEmail, string AccountPassWord,
            string MachineGUID, string SystemAccount, string encryptionPassWord, MachineInfo.ActivationType activationType, string ActivationCode = "", string email3 = "")
        {
            // Holding Settings._machineInfoLock keeps this write from interleaving with other code
            // that takes the same lock around machine info.
            lock (Settings._machineInfoLock)
            {
                XmlDocument xmlDocXML = new XmlDocument();
                XmlElement xeMachineInfo = xmlDocXML.CreateElement("MachineInfo");
                xmlDocXML.AppendChild(xeMachineInfo);

                XmlElement xeIsBackupPaused = xmlDocXML.CreateElement("IsBackupPaused");
                // A new machine always starts unpaused ("0").
                xeIsBackupPaused.InnerText = "0";
                xeMachineInfo.AppendChild(xeIsBackupPaused);

                XmlElement xeState = xmlDocXML.CreateElement("State");
                // The state is stored as the integer value of the activation enum, not its name.
                xeState.InnerText = Convert.ToInt32(Settings.ActivationState.ENUM_ACTIVATED).ToString();
                xeMachineInfo.AppendChild(xeState);

                XmlElement xeIsHasPolicy = xmlDocXML.CreateElement("IsHasPolicy");
                // Convert.ToInt32(false) is 0, so the file always starts with no policy.
                xeIsHasPolicy.InnerText = Convert.ToInt32(false).ToString();
                xeMachineInfo.AppendChild(xeIsHasPolicy);

                XmlElement xeAccountEmail = xmlDocXML.CreateElement("AccountEmail");
                xeAccountEmail.InnerText = AccountEmail;
                xeMachineInfo.AppendChild(xeAccountEmail);

                XmlElement xeAccountPassWord = xmlDocXML.CreateElement("AccountPassWord");
                xeAccountPassWord.InnerText = AccountPassWord;
                xeMachineInfo.AppendChild(xeAccountPassWord);

                XmlElement xeActivationCode = xmlDocXML.CreateElement("ActivationCode");
                xeActivationCode.InnerText = ActivationCode;
                xeMachineInfo.AppendChild(xeActivationCode);

                XmlElement xmeMachineGUID = xmlDocXML.CreateElement("MachineGUID");
                xmeMachineGUID.InnerText = MachineGUID;
                xeMachineInfo.AppendChild(xmeMachineGUID);

                XmlElement xeSystemAccount = xmlDocXML.CreateElement("SystemAccount");
                xeSystemAccount.InnerText = SystemAccount;
                xeMachineInfo.AppendChild(xeSystemAccount);

                XmlElement xeMachineName = xmlDocXML.CreateElement("MachineName");
                // Machine name is left empty here.
                xeMachineName.InnerText = "";
                xeMachineInfo.AppendChild(xeMachineName);

                XmlElement xeEncryptionPassWord = xmlDocXML.CreateElement("EncryptionPassWord");
                xeEncryptionPassWord.InnerText = encryptionPassWord;
                xeMachineInfo.AppendChild(xeEncryptionPassWord);

                XmlElement xeActivation = xmlDocXML.CreateElement("ActivationType");
                // Stored as the enum's integer value, so readers must cast it back to
                // MachineInfo.ActivationType.
                xeActivation.InnerText = ((int)activationType).ToString();
                xeMachineInfo.AppendChild(xeActivation);

                XmlElement xeEmail3 = xmlDocXML.CreateElement("Email3");
                xeEmail3.InnerText = email3;
                xeMachineInfo.AppendChild(xeEmail3);

                Settings oSettings = Settings.GetInstance();
                Settings.SaveSecureFile(sLockFilePath, oSettings._MK, xmlDocXML.OuterXml);
            }
        }

        /// <summary>
        /// File.Create makes the file or truncates an existing one to zero length; Close releases
        /// the handle at once so other code can open or delete it.
        /// </summary>
        public virtual void vCreateLockFile(string sLockFilePath)
        {
            File.Create(sLockFilePath).Close();
        }
        /// <summary>
        /// Base implementation ignores the path and always reports success.
        /// </summary>
        public virtual bool bCheckStatus(string sLockFilePath)
        {
            return true;
        }

        /// <summary>
        /// Sends the settings document first, then the Pause action, in one batch to the manager.
        /// </summary>
        public virtual void vPause()
        {
            XmlDocument xDocActionPause = xDocCreatePauseActionXML();
            XmlDocument xDocActionSettings = xDocCreateSettingsXMLforOMCall();

            oBririRo.vPrepareActions(new XmlDocument[] { xDocActionSettings, xDocActionPause }, true);
        }

        public virtual void vResume()
        {
            XmlDocument xDocActionResume = xDocCreateResumeActionXML();
            XmlDocument xDocActionSettings = xDocCreateSettingsXMLforOMCall();

            oBririRo.vPrepareActions(new XmlDocument[] { xDocActionSettings, xDocActionResume }, true);
        }

        /// <summary>
        /// Same pattern as vPause but with an "Abort" action.
        /// </summary>
        public virtual void vAbrot()
        {
            XmlDocument xDocActionAbort = xDocCreateAbortActionXML();
            XmlDocument xDocActionSettings = xDocCreateSettingsXMLforOMCall();

            oBririRo.vPrepareActions(new XmlDocument[] { xDocActionSettings, xDocActionAbort }, true);
        }

        /// <summary>
        /// Uses the "AbortDownload" action type instead of "Abort".
        /// </summary>
        public virtual void vDownloadAbort(bool bSleep = true)
        {
            XmlDocument xDocActionAbort = xDocCreateAbortActionXML(true);
            XmlDocument xDocActionSettings = xDocCreateSettingsXMLforOMCall();

            oBririRo.vPrepareActions(new XmlDocument[] { xDocActionSettings, xDocActionAbort }, true);
            // When bSleep is true the calling thread blocks for 3000 ms after the abort is posted.
            if (bSleep)
                Thread.Sleep(3000);
        }

        /// <summary>
        /// Exceptions from the manager are logged, not rethrown; a null manager is skipped.
        /// </summary>
        public void AbortSpeed()
        {
            try
            {
                if (oBririRo != null)
                    oBririRo.AbortSpeed();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Pauses the online backup, removes every cached copy of each aborted file, tells the
        /// manager to abort that file, then resumes. Each delete sits in its own try so one failure
        /// does not stop the others. A failure outside those inner blocks, such as a null list or a
        /// hashing error, jumps to the outer catch; the remaining files and the resume are then
        /// skipped.
        /// </summary>
        public virtual void vAbortFile(List<string> lstAbortedFilePaths)
        {
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("OnlineHandler :::  vAbrotFile.... BEGIN REMOVE FILES ", LogActionStatus.ACTION_FAIL);
            try
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Send Online Pause Action ...", LogActionStatus.ACTION_FAIL);
                XmlDocument xDocActionPause = xDocCreatePauseActionXML();
                XmlDocument xDocActionSettings = xDocCreateSettingsXMLforOMCall();
                oBririRo.vPrepareActions(new XmlDocument[] { xDocActionSettings, xDocActionPause }, true);
                foreach (string sAbortedFile in lstAbortedFilePaths)
                {
                    // Cache files are named by the path's hash plus its original extension. For
                    // example, C:\d\a.txt hashing to H gives H.txt and H.txt.gsxml in both the
                    // backup cache and the de-dup temp folder.
                    string filename = Platform.ComputeHashEx(sAbortedFile).ToString();
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Delete From Backup cache ...", LogActionStatus.ACTION_FAIL);
                    try
                    {
                        // Paths are joined by plain concatenation, so BackupCacheDirectory and
                        // DeDupTempFolderPath must already end with a directory separator.
                        System.IO.File.Delete(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory + filename + System.IO.Path.GetExtension(sAbortedFile) + ".gsxml");
                    }
                    catch (Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.ACTION_FAIL);
                    }
                    try
                    {
                        System.IO.File.Delete(Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory + filename + System.IO.Path.GetExtension(sAbortedFile));
                    }
                    catch (Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.ACTION_FAIL);
                    }

                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Delete From DeDup Temp ...", LogActionStatus.ACTION_FAIL);
                    try
                    {
                        System.IO.File.Delete(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath + filename + Path.GetExtension(sAbortedFile));
                    }
                    catch (Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.ACTION_FAIL);
                    }
                    try
                    {
                        System.IO.File.Delete(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath + filename + Path.GetExtension(sAbortedFile) + ".gsxml");
                    }
                    catch (Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.ACTION_FAIL);
                    }
                    try
                    {
                        // Any exception from the manager's per-file abort is ignored.
                        oBririRo.AbortFile(sAbortedFile);
                    }
                    catch (Exception)
                    {
                    }
                }
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Send Online Resume Action ...", LogActionStatus.ACTION_FAIL);
                //Resume Online Backup
                XmlDocument xDocActionResume = xDocCreateResumeActionXML();
                // Builds a fresh settings document for the resume rather than reusing the one sent
                // with the pause.
                oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(), xDocActionResume }, true);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("vAbortFile Exception ... Exception : " + ex.Message, LogActionStatus.ACTION_FAIL);
            }
            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("OnlineHandler :::  vAbrotFile.... END REMOVE FILES ", LogActionStatus.ACTION_FAIL);

        }
        /// <summary>
        /// Produces an OnlineApi document with Action type="Settings" id="1" holding a Global block
        /// of transfer limits and a Client block of identity and server data. Online values come
        /// from AppSettings when given, otherwise from the Settings singleton. Throttle and thread
        /// decisions always read the singleton's configuration.
        /// </summary>
        protected XmlDocument xDocCreateSettingsXMLforOMCall(Settings AppSettings = null, bool bUseSignupService = false, bool bIsDownload = false)
        {
            XmlDocument oXmlDoc = new XmlDocument();

            Settings oSettings = Settings.GetInstance();
            OnlineSettings oOnlineSetting = null;

            if (AppSettings == null)
                oOnlineSetting = oSettings._OnlineSettings;
            else
                oOnlineSetting = AppSettings._OnlineSettings;

            oXmlDoc = xmlDocBuildActionHeader("Settings", 1);

            XmlNode xNodeActionSetting = oXmlDoc.SelectSingleNode("OnlineApi/Action");



            XmlNode xNodeGlobal = oXmlDoc.CreateElement("Global");

            XmlNode xNodeMaxTransfer = oXmlDoc.CreateElement("MaxTransfer");

            if (!bIsDownload)
            {
                // Uploads run multi-threaded only if enabled and throttling is either off now or
                // set to -1. With multi-threading enabled, throttling on and ThrottleSpeedBytes
                // 51200, the value is false and MaxTransfer becomes "1".
                bool MultiThreadedUpload = oSettings._Configurations.EnableMultiThreadedUpload && (!oSettings._Configurations.IsThrottleEnabledNow || oSettings._Configurations.ThrottleSpeedBytes == -1);
                xNodeMaxTransfer.InnerText = MultiThreadedUpload ? oOnlineSetting.MaxTransfer.ToString() : "1";
            }
            else
            {
                // Downloads take their thread count from the settings object instead of
                // MaxTransfer.
                int dwTransfer = oSettings.GetDownloadThreadsCount();
                xNodeMaxTransfer.InnerText = dwTransfer.ToString();
                CoreStaticMembers.ologger.LogToFile("Allowed Download Threads: " + dwTransfer.ToString());
            }
            xNodeGlobal.AppendChild(xNodeMaxTransfer);

            // If reading the temp path throws, the TempDir element is simply left out of the
            // document.
            try
            {
                XmlNode xNodeTempDir = oXmlDoc.CreateElement("TempDir");
                xNodeTempDir.InnerText = Settings.GetInstance()._DalvoniaPaths.OnlineTempPath;
                xNodeGlobal.AppendChild(xNodeTempDir);
            }
            catch { }

            XmlNode xNodeChunkSize = oXmlDoc.CreateElement("ChunkSize");
            xNodeChunkSize.InnerText = oOnlineSetting.ChunkSize.ToString();
            xNodeGlobal.AppendChild(xNodeChunkSize);

            XmlNode xNodeMaxDownloadFileSize = oXmlDoc.CreateElement("MaxDownloadFileSize");
            xNodeMaxDownloadFileSize.InnerText = oOnlineSetting.MaxDownloadFileSize.ToString();
            xNodeGlobal.AppendChild(xNodeMaxDownloadFileSize);

            XmlNode xNodeMaxDownloadedFilesPerGroup = oXmlDoc.CreateElement("MaxDownloadedFilesPerGroup");
            xNodeMaxDownloadedFilesPerGroup.InnerText = oOnlineSetting.MaxDownloadedFilesPerGroup.ToString();
            xNodeGlobal.AppendChild(xNodeMaxDownloadedFilesPerGroup);

            XmlNode xNodeMaxUploadFileSize = oXmlDoc.CreateElement("MaxUploadFileSize");
            xNodeMaxUploadFileSize.InnerText = oOnlineSetting.MaxUploadFileSize.ToString();
            xNodeGlobal.AppendChild(xNodeMaxUploadFileSize);

            XmlNode xNodeMaxUploadFilesPerGroup = oXmlDoc.CreateElement("MaxUploadedFilesPerGroup");
            xNodeMaxUploadFilesPerGroup.InnerText = oOnlineSetting.MaxUploadedFilesPerGroup.ToString();
            xNodeGlobal.AppendChild(xNodeMaxUploadFilesPerGroup);

            XmlNode xNodeMinUpdateRate = oXmlDoc.CreateElement("MinUpdateRate");
            xNodeMinUpdateRate.InnerText = oOnlineSetting.MinUpdateRate.ToString();
            xNodeGlobal.AppendChild(xNodeMinUpdateRate);

            XmlNode xNodeBufferSize = oXmlDoc.CreateElement("BufferSize");
            xNodeBufferSize.InnerText = oOnlineSetting.BufferSize.ToString();
            xNodeGlobal.AppendChild(xNodeBufferSize);

            XmlNode xNodeMaxNameLength = oXmlDoc.CreateElement("MaxNameLength");
            xNodeMaxNameLength.InnerText = oOnlineSetting.MaxNameLength.ToString();
            xNodeGlobal.AppendChild(xNodeMaxNameLength);

            XmlNode xNodeLongPathFolder = oXmlDoc.CreateElement("LongPathFolder");
            xNodeLongPathFolder.InnerText = oOnlineSetting.LongPathFolder.ToString();
            xNodeGlobal.AppendChild(xNodeLongPathFolder);

            XmlNode xNodeMergeFolder = oXmlDoc.CreateElement("MergeFolder");
            xNodeMergeFolder.InnerText = oOnlineSetting.MergeFolder.ToString();
            xNodeGlobal.AppendChild(xNodeMergeFolder);

            XmlNode xNodeThrottle = oXmlDoc.CreateElement("Throttle");
            xNodeThrottle.InnerText = oOnlineSetting.Throttle.ToString();
            xNodeGlobal.AppendChild(xNodeThrottle);

            XmlNode xNodeMaxSpeed = oXmlDoc.CreateElement("MaxSpeed");
            xNodeMaxSpeed.InnerText = oOnlineSetting.MaxSpeed.ToString();
            xNodeGlobal.AppendChild(xNodeMaxSpeed);

            XmlNode xNodeLogEnabled = oXmlDoc.CreateElement("LogEnabled");
            xNodeLogEnabled.InnerText = oOnlineSetting.LogEnabled.ToString();
            xNodeGlobal.AppendChild(xNodeLogEnabled);

            XmlNode xNodeLogLevel = oXmlDoc.CreateElement("LogLevel");
            xNodeLogLevel.InnerText = oOnlineSetting.LogLevel.ToString();
            xNodeGlobal.AppendChild(xNodeLogLevel);

            XmlNode xNodeLogPath = oXmlDoc.CreateElement("LogPath");
            xNodeLogPath.InnerText = oOnlineSetting.LogPath.ToString();
            xNodeGlobal.AppendChild(xNodeLogPath);

            xNodeActionSetting.AppendChild(xNodeGlobal);


            XmlNode xNodeClient = oXmlDoc.CreateElement("Client");
            XmlAttribute xAttClientName = oXmlDoc.CreateAttribute("Name");
            xAttClientName.Value = oOnlineSetting.ClientName;
            xNodeClient.Attributes.Append(xAttClientName);

            // Server URL priority: a non-empty TempServiceURL on the passed-in settings wins, then
            // the signup URL when bUseSignupService is set, otherwise the configured
            // OnlineServiceURL. Exactly one ServerPageName element is always written.
            if (AppSettings != null && !string.IsNullOrEmpty(AppSettings._Configurations.TempServiceURL))
            {
                XmlNode xNodeServerPageName = oXmlDoc.CreateElement("ServerPageName");
                xNodeServerPageName.InnerText = AppSettings._Configurations.TempServiceURL;
                xNodeClient.AppendChild(xNodeServerPageName);
            }
            else if (bUseSignupService)
            {
                XmlNode xNodeServerPageName = oXmlDoc.CreateElement("ServerPageName");
                xNodeServerPageName.InnerText = oOnlineSetting.SignupServerURL.ToString();
                xNodeClient.AppendChild(xNodeServerPageName);
            }

            else
            {
                XmlNode xNodeServerPageName = oXmlDoc.CreateElement("ServerPageName");
                xNodeServerPageName.InnerText = oSettings._Configurations.OnlineServiceURL;
                xNodeClient.AppendChild(xNodeServerPageName);
            }
            // The client block repeats the upload/download size and per-group count limits already
            // written under Global, under different element names.
            XmlNode xNodeUploadFileMaxSize = oXmlDoc.CreateElement("UploadFileMaxSize");
            xNodeUploadFileMaxSize.InnerText = oOnlineSetting.MaxUploadFileSize.ToString();
            xNodeClient.AppendChild(xNodeUploadFileMaxSize);

            XmlNode xNodeDownloadFileMaxSize = oXmlDoc.CreateElement("DownloadFileMaxSize");
            xNodeDownloadFileMaxSize.InnerText = oOnlineSetting.MaxDownloadFileSize.ToString();
            xNodeClient.AppendChild(xNodeDownloadFileMaxSize);

            XmlNode xNodeMaxFilesToUpload = oXmlDoc.CreateElement("MaxFilesToUpload");
            xNodeMaxFilesToUpload.InnerText = oOnlineSetting.MaxUploadedFilesPerGroup.ToString();
            xNodeClient.AppendChild(xNodeMaxFilesToUpload);

            XmlNode xNodeUsername = oXmlDoc.CreateElement("Username");
            xNodeUsername.InnerText = oOnlineSetting.Email;
            xNodeClient.AppendChild(xNodeUsername);

            XmlNode xNodePassword = oXmlDoc.CreateElement("Password");
            xNodePassword.InnerText = oOnlineSetting.Password;
            xNodeClient.AppendChild(xNodePassword);

            XmlNode xNodeGUID = oXmlDoc.CreateElement("GUID");
            xNodeGUID.InnerText = oOnlineSetting.MachineGUID;
            xNodeClient.AppendChild(xNodeGUID);

            XmlNode xNodeSystemAccount = oXmlDoc.CreateElement("SystemAccount");
            xNodeSystemAccount.InnerText = oOnlineSetting.SystemAccount;
            xNodeClient.AppendChild(xNodeSystemAccount);

            XmlNode xNodeMachineName = oXmlDoc.CreateElement("MachineName");
            xNodeMachineName.InnerText = oOnlineSetting.MachineName;
            xNodeClient.AppendChild(xNodeMachineName);

            xNodeActionSetting.AppendChild(xNodeClient);


            return oXmlDoc;
        }

        /// <summary>
        /// Returns null if building the header throws; the error is logged, not rethrown.
        /// </summary>
        private XmlDocument xDocCreatePauseActionXML()
        {
            XmlDocument oXmlDoc = null;
            try
            {
                oXmlDoc = xmlDocBuildActionHeader("Pause", 1);
            }
            catch (Exception ExpObj)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreatePauseActionXML Exception ::: " + ExpObj.Message, LogActionStatus.ACTION_FAIL, LogActionType.ENUM_INFORMATION_LOG);
            }
            return oXmlDoc;
        }

        private XmlDocument xDocCreateResumeActionXML()
        {
            XmlDocument oXmlDoc = null;
            try
            {
                oXmlDoc = xmlDocBuildActionHeader("Resume", 1);
            }
            catch (Exception ExpObj)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreateResumeActionXML Exception ::: " + ExpObj.Message, LogActionStatus.ACTION_FAIL, LogActionType.ENUM_INFORMATION_LOG);
            }
            return oXmlDoc;
        }

        /// <summary>
        /// bDownloadAbort selects the "AbortDownload" action type over "Abort"; returns null on
        /// failure, as the pause and resume builders do.
        /// </summary>
        private XmlDocument xDocCreateAbortActionXML(bool bDownloadAbort = false)
        {
            XmlDocument oXmlDoc = null;
            try
            {
                if (!bDownloadAbort)
                    oXmlDoc = xmlDocBuildActionHeader("Abort", 1);
                else
                    oXmlDoc = xmlDocBuildActionHeader("AbortDownload", 1);
            }
            catch (Exception ExpObj)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("OnlineHandlerBase --- sCreateAbortActionXML Exception ::: " + ExpObj.Message, LogActionStatus.ACTION_FAIL, LogActionType.ENUM_INFORMATION_LOG);
            }
            return oXmlDoc;
        }

        /// <summary>
        /// Builds the common skeleton: an XML declaration, an OnlineApi root with a GUID element
        /// (empty unless sInstantGUID is given), and an Action element. For ("Pause", 1) the result
        /// is &lt;OnlineApi&gt;&lt;GUID/&gt;&lt;Action type="Pause" id="1"/&gt;&lt;/OnlineApi&gt;,
        /// and callers append their payload under OnlineApi/Action.
        /// </summary>
        protected XmlDocument xmlDocBuildActionHeader(string sResoponseName, int nID, string sInstantGUID = "")
        {
            XmlDocument xmlDocXML = new XmlDocument();
            XmlNode xNodeDecLine = xmlDocXML.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            xmlDocXML.AppendChild(xNodeDecLine);

            XmlElement xElementOnlineApi = xmlDocXML.CreateElement("OnlineApi");
            xmlDocXML.AppendChild(xElementOnlineApi);

            XmlElement xElementInstantGUID = xmlDocXML.CreateElement("GUID");
            xElementInstantGUID.InnerText = sInstantGUID;
            xElementOnlineApi.AppendChild(xElementInstantGUID);

            XmlElement xElementAction = xmlDocXML.CreateElement("Action");

            XmlAttribute xAttributeType = xmlDocXML.CreateAttribute("type");
            xAttributeType.Value = sResoponseName;
            xElementAction.Attributes.Append(xAttributeType);

            XmlAttribute xAttributeID = xmlDocXML.CreateAttribute("id");
            xAttributeID.Value = nID.ToString();
            // InsertAfter keeps the attribute order fixed as type then id.
            xElementAction.Attributes.InsertAfter(xAttributeID, xAttributeType);

            xElementOnlineApi.AppendChild(xElementAction);

            return xmlDocXML;
        }

        /// <summary>
        /// Splits any "]]&gt;" so the value can sit inside a CDATA section. "a]]&gt;b" becomes
        /// "a]]]]&gt;&lt;![CDATA[&gt;b", which when wrapped reads as two CDATA sections whose
        /// joined text is the original. Null passes through as null.
        /// </summary>
        protected static string sEscapeCData(string sValue)
        {
            return sValue == null ? null : sValue.Replace("]]>", "]]]]><![CDATA[>");
        }
    }
}
