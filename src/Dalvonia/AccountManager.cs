/*
 * Runs the account-related online requests for this machine: keep-alive, user flags, policy,
 * machine info, deleted files and the encryption password. Each public method builds an
 * OnlineHandlerBase subclass and subscribes its own private callbacks. It loads MachineInfo from
 * the encrypted files on disk, pushes those credentials into the shared Settings singleton with
 * LoadOnlineSettings, then sends the request. The callbacks read the XML reply and report through
 * _actionComplete, with a dictionary of named values, or through _actionError. IsAlive and the
 * repeating mode of GetUserFlags are long-running loops that stop only when _abortFlags is
 * signalled by AbortFlags. The flags loop and its callback share forceUpdateAccountInfo under a
 * lock, so that one reply gets bit 0x02 added to its flags.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Dalvonia.CommonTypes;
using LanreNor;
using System.Threading;
using System.Globalization;
using System.Xml.XPath;
using Dalvonia;

namespace Dalvonia
{
    public class AccountManager
    {
        #region Members and Delegates

        /// <summary>
        /// Shared singleton; every request method calls LoadOnlineSettings on it, so the
        /// credentials it holds are those of the most recent call from any method here.
        /// </summary>
        private Settings _settingsObj = Settings.GetInstance();
        /// <summary>
        /// Holds the GetUserMachinesInfo handler; each call to GetUserMachinesInfo replaces it with
        /// a new one.
        /// </summary>
        private OnlineHandlerBase AccountManagerObj = null;
        /// <summary>
        /// Manual-reset event, so once AbortFlags sets it every WaitOne returns true until the
        /// field is replaced. The repeating mode of GetUserFlags assigns a fresh unset event, so
        /// only an abort signalled after that point stops its loop.
        /// </summary>
        public ManualResetEvent _abortFlags = new ManualResetEvent(false);
        private OnlineHandlerBase SendEncryptionPasswordObj;

        private GetUserFlags getUserFlagsObj = null;

        private OnlineHandlerBase getDeletedFiles;
        private OnlineHandlerBase GetPolicyObj;
        /// <summary>
        /// Records whether the latest flags request was one-shot; the flags callback reports it
        /// under the "IsOnce" key.
        /// </summary>
        private bool _IsOnce = false;
        /// <summary>
        /// Set from isByUserRequest; the flags callbacks clear it the first time they run, so
        /// _syncCompleted is raised once per user-requested fetch.
        /// </summary>
        public bool NeedVerification = false;

        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;

        /// <summary>
        /// Copied into each flags request at the moment it is sent, so updating these between loop
        /// rounds changes what the next request carries.
        /// </summary>
        public long TotalBackedUpFiles { get; set; }
        public long TotalPendingFiles { get; set; }

        /// <summary>
        /// Raised by the flags callbacks only while NeedVerification is true, with the final error
        /// code of that response.
        /// </summary>
        public delegate void SyncCompletedDelegate(DalvoniaErrorCodes e);
        public event SyncCompletedDelegate _syncCompleted;
        #endregion

        #region Constructor

        public AccountManager()
        {
            // Both totals start at -1, so a flags request sent before any caller assigns them
            // carries -1 for each.
            TotalBackedUpFiles = -1;
            TotalPendingFiles = -1;
        }

        #region forceAccountInfo
        /// <summary>
        /// Guards forceUpdateAccountInfo, which the flags loop sets before sending and the
        /// completion callback reads and clears.
        /// </summary>
        private readonly object forceAccountInfoLock = new object();
        private Boolean forceUpdateAccountInfo = false;
        #endregion

        #endregion

        #region Abort

        /// <summary>
        /// Signals every loop waiting on the current event. IsAlive returns and the repeating
        /// GetUserFlags loop ends within about one second of this call.
        /// </summary>
        public void AbortFlags()
        {
            if (_abortFlags != null)
            {
                _abortFlags.Set();
            }
        }

        #endregion

        #region IsAlive Requests and Responses

        /// <summary>
        /// Written by the IsAlive callbacks and read by the IsAlive loop right after each send, to
        /// decide whether to restart the six-hour quiet period.
        /// </summary>
        private bool _isLastIsAliveSuccess = false;

        /// <summary>
        /// Any failure only marks the last keep-alive as unsuccessful; the code and response text
        /// are not used.
        /// </summary>
        private void OnIsAliveError(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            _isLastIsAliveSuccess = false;
        }

        /// <summary>
        /// A reply with no ErrorCode node counts as success. A non-success code goes to the error
        /// path. Unparseable XML or a non-numeric code is logged and treated as a retrieval
        /// failure.
        /// </summary>
        private void OnIsAliveComplete(string sMetaActionResult)
        {
            try
            {
                XmlDocument xmlResultDoc = new XmlDocument();
                xmlResultDoc.LoadXml(sMetaActionResult);
                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.ZBE_SUCCESS;
                XmlNode Node = xmlResultDoc.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (Node != null)
                {
                    errorCode = (DalvoniaErrorCodes)Convert.ToInt32(Node.InnerText);
                    if (errorCode != DalvoniaErrorCodes.ZBE_SUCCESS)
                    {
                        OnIsAliveError(errorCode, sMetaActionResult);
                        return;
                    }
                }
                _isLastIsAliveSuccess = true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed parsing status report response");
                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                OnIsAliveError(DalvoniaErrorCodes.ONLINE_QUERY_RESULT_RETRIEVAL_FAILED, sMetaActionResult);
            }
        }



        /// <summary>
        /// Sends a keep alive request to Dalvonia servers.  Thread will sleep unless _abortFlags is
        /// set to abort the operation.
        /// </summary>
        public void IsAlive()
        {
            // new CultureInfo(string.Empty) is the invariant culture, so number and date
            // formatting on this thread does not follow the user's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            // One handler is created here and reused for every round of the loop below.
            IsMachineAlive IsAliveObj = new IsMachineAlive();
            IsAliveObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(OnIsAliveComplete);
            IsAliveObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(OnIsAliveError);


            MachineInfo oMachineInfo = new MachineInfo();
            // Loads machine info when either the machine info file or the temp credentials file
            // exists. If neither exists but online setup is already loaded in memory, it goes on
            // with those in-memory values.
            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath) ||
                 File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                oMachineInfo.bloadMachineInfoFromDisk();
            }
            else if (!oMachineInfo.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                // Reports through the error callback, which only clears _isLastIsAliveSuccess, and
                // returns before the loop starts.
                OnIsAliveError(DalvoniaErrorCodes.ONLINE_INVALID_OPERATION, "");
                return;
            }

            // Recreates the event if it was cleared, since every wait in the loop calls WaitOne on
            // it.
            if (_abortFlags == null)
            {
                _abortFlags = new ManualResetEvent(false);
            }

            _settingsObj.LoadOnlineSettings(oMachineInfo.AccountEmail, oMachineInfo.AccountPassWord, oMachineInfo.MachineGUID,
                oMachineInfo.MachineName, oMachineInfo.SystemAccount, oMachineInfo.EncryptionPassWord, "");

            // MinValue means no success yet; the quiet-period test also checks for it, so the
            // first pass sends at once.
            DateTime lastTimeSucess = DateTime.MinValue;

            while (true)
            {
                try
                {
                    //after a successful request wait 6 hours, checking each second if it needs to exit
                    if (((DateTime.Now - lastTimeSucess).TotalHours < 6) && (lastTimeSucess != DateTime.MinValue))
                    {
                        // Worked example: two hours after a success, 2 < 6, so this pass only
                        // waits up to one second and loops back to the test. Once six hours have
                        // passed, the request is sent again.
                        if (_abortFlags.WaitOne(1000))
                        {   //if it need to shutdown
                            return;
                        }
                        continue; //for next loop the minimum time that this execute will be 1 second!
                    }

                    CoreStaticMembers.ologger.LogToFile("Send IsALive Request to Server",
                        JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);
                    // Reloads from disk every round, so changes written to the credentials files
                    // are picked up by the next request.
                    oMachineInfo.bloadMachineInfoFromDisk();
                    IsAliveObj.vSendOnlineHandlerRequest(oMachineInfo);

                    //if the request was succesful
                    if (_isLastIsAliveSuccess)
                    {
                        // Only a success moves the timestamp, so a failed round is retried after
                        // the 300-second wait below rather than after six hours.
                        lastTimeSucess = DateTime.Now;
                    }

                    // A non-blocking check, so an abort raised during the send is honoured before
                    // the five-minute wait begins.
                    if (_abortFlags.WaitOne(0))
                    {    // if it needs to shutdown
                        return;
                    }

                    // The 300-second wait is split into one-second WaitOne calls, so an abort is
                    // noticed within about a second instead of after the whole wait.
                    DateTime start = DateTime.Now;
                    //wait five minutes but still check if the shutdown happened
                    while ((DateTime.Now - start).TotalSeconds < 300)
                    {
                        if (_abortFlags.WaitOne(1000))
                        {    // if it needs to shutdown
                            return;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions from one round are logged and the loop carries on; only the abort
                    // event ends it.
                    CoreStaticMembers.ologger.LogException("Failed sending is alive request", ex);
                }
            }
        }

        #endregion

        #region User Flags Requests and Responses

        /// <summary>
        /// When IsOnce is true it sends one request and returns. Otherwise it sends a request every
        /// 900 seconds until _abortFlags is set. IsOnce must be a boxed bool, or the cast below
        /// throws.
        /// </summary>
        public void GetUserFlags(object IsOnce,bool isByUserRequest)//bool isbyUserReq is a parameter for deciding to shwo sync compelete msg on BM or not
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            CoreStaticMembers.ologger.LogToFile("ENTER GetUserFlags",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            // A new handler is created per call, and its callbacks are subscribed on this
            // instance.
            getUserFlagsObj = new GetUserFlags();
            getUserFlagsObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(getUserFlagsObj_OnlineHandlerActionCompleteEvent);
            getUserFlagsObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(getUserFlagsObj_OnlineHandlerErrorEvent);

            MachineInfo o = new MachineInfo();

            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath) ||
                 File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath))
            {
                o.bloadMachineInfoFromDisk();
            }
            else if (!o.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserFlags");
                // Invalid setup goes through the flags error callback, so it reaches callers as
                // _actionComplete carrying ONLINE_INVALID_OPERATION.
                getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ONLINE_INVALID_OPERATION, "");
                return;
            }
            _settingsObj.LoadOnlineSettings(o.AccountEmail, o.AccountPassWord, o.MachineGUID, o.MachineName, o.SystemAccount, o.EncryptionPassWord, "");
            // Must be set before the request is sent, because the callbacks read and clear it.
            NeedVerification = isByUserRequest;
            if ((bool)IsOnce)
            {
                _IsOnce = true;
                CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server ONCE",
                    JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

                // Loads machine info from disk a second time, just before sending.
                o.bloadMachineInfoFromDisk();

                getUserFlagsObj.TotalFilesBackedUp = TotalBackedUpFiles;
                getUserFlagsObj.TotalPendingFiles = TotalPendingFiles;

                getUserFlagsObj.vSendOnlineHandlerRequest(o);
            }
            else
            {
                // Replaces any earlier event, including one already set, so this loop starts
                // unaborted.
                _abortFlags = new ManualResetEvent(false);
                do
                {
                    _IsOnce = false;
                    CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server",
                        JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);
                    o.bloadMachineInfoFromDisk();

                    // 15 * 60 = 900 seconds, counted below as 900 one-second steps.
                    int DelyTimeInSecond = 15 * 60; //After 15 minutes

                    //checking if it has problem with Extensions or not!
                    bool HasProblem_WithOnlineDB = string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompVideo) || string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompArchives)
                        || string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompAudio) || string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompDocuments) ||
                         string.IsNullOrEmpty(Settings.GetInstance()._Configurations.NonCompImages);

                    // If the settings ask for user info, or any of the five NonComp values is null
                    // or empty, the next reply is forced to carry bit 0x02. The completion
                    // callback then clears both the force flag and IsNeedUserInfo.
                    if ((Settings.GetInstance()._OnlineSettings.IsNeedUserInfo) || (HasProblem_WithOnlineDB))
                    {
                        lock (forceAccountInfoLock)
                        {
                            forceUpdateAccountInfo = true;
                        }
                    }

                    getUserFlagsObj.TotalFilesBackedUp = TotalBackedUpFiles;
                    getUserFlagsObj.TotalPendingFiles = TotalPendingFiles;

                    getUserFlagsObj.vSendOnlineHandlerRequest(o);
                    //loop per second!
                    for (int i = 0; i < DelyTimeInSecond; i++)
                    {
                        if (_abortFlags.WaitOne(0))
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }

                } while (!_abortFlags.WaitOne(0));
            }
        }

        /// <summary>
        /// Raises _syncCompleted once if this was a user request. The error then reaches listeners
        /// through _actionComplete with no value dictionary, not through _actionError. It is
        /// started with BeginInvoke, so this callback does not wait for the listener.
        /// </summary>
        private void getUserFlagsObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (NeedVerification)
            {
                NeedVerification = false;
                if (_syncCompleted != null)
                {
                    _syncCompleted(enumErrorCode);
                }
            }

            _actionComplete.BeginInvoke(enumErrorCode, null, null, null);
        }

        /// <summary>
        /// Parses the reply into Flags, BuildNumber, URL and IsOnce values for _actionComplete,
        /// then raises _syncCompleted if a user request is pending.
        /// </summary>
        private void getUserFlagsObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument xmlResultDoc = new XmlDocument();
            xmlResultDoc.LoadXml(sXMLResponse);

            CoreStaticMembers.ologger.LogToFile("Flags Response:" + sXMLResponse);

            DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.ZBE_SUCCESS;
            // If the reply has no Response node, _actionComplete is not raised. errorCode stays
            // ZBE_SUCCESS for the _syncCompleted notification below.
            if (xmlResultDoc.SelectSingleNode("OnlineApi/Response") != null)
            {
                try
                {
                    string s_Flags = string.Empty;
                    string s_BuildNumber = string.Empty;
                    string s_URL = string.Empty;

                    // ErrorCode and Flags are required. If either node is missing, the null access
                    // throws, and the outer catch turns it into
                    // ONLINE_QUERY_RESULT_RETRIEVAL_FAILED.
                    errorCode = (DalvoniaErrorCodes)int.Parse(xmlResultDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);

                    s_Flags = xmlResultDoc.SelectSingleNode("OnlineApi/Response/Message/Flags").InnerText;

                    try
                    {
                        // BuildNo and URL are optional; when their nodes are absent the values
                        // stay empty strings.
                        s_BuildNumber = xmlResultDoc.SelectSingleNode("OnlineApi/Response/Message/root/BuildNo").InnerText;
                    }
                    catch { }  // sometimes buildno not sent

                    try
                    {
                        s_URL = xmlResultDoc.SelectSingleNode("OnlineApi/Response/Message/root/URL").InnerText;
                    }
                    catch { } // sometimes URL not sent 

                    #region forceAccountInfo
                    lock (forceAccountInfoLock)
                    {
                        // Worked example: flags "5" becomes 5 | 0x02 = 7, sent as "7"; flags "2"
                        // stays "2". Both the force flag and IsNeedUserInfo are cleared here, so
                        // only this one reply carries the forced bit.
                        if (forceUpdateAccountInfo)
                        {
                            Int32 tempFlags = Int32.Parse(s_Flags);
                            tempFlags |= 0x02;
                            s_Flags = tempFlags.ToString();

                            Settings.GetInstance()._OnlineSettings.IsNeedUserInfo = false;
                            forceUpdateAccountInfo = false;
                        }
                    }
                    #endregion

                    Dictionary<string, string> DicReturnedVals = new Dictionary<string, string>();
                    DicReturnedVals.Add("Flags", s_Flags);
                    DicReturnedVals.Add("BuildNumber", s_BuildNumber);
                    DicReturnedVals.Add("URL", s_URL);

                    // Tells listeners whether this reply came from a one-shot request or from the
                    // repeating loop.
                    DicReturnedVals.Add("IsOnce", _IsOnce.ToString()); //add if its request was for once or not! (sevaral time)

                    CoreStaticMembers.ologger.LogToFile("Get User Flags Request to Server Flags:" + s_Flags.ToString(),
                    JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

                    // Called synchronously inside the try, so an exception thrown by a listener is
                    // also caught below and reported as ONLINE_QUERY_RESULT_RETRIEVAL_FAILED to
                    // _syncCompleted.
                    _actionComplete(errorCode, DicReturnedVals);

                }
                catch { errorCode = DalvoniaErrorCodes.ONLINE_QUERY_RESULT_RETRIEVAL_FAILED; }
            }
            // Uses the final errorCode, which is the parsed server code, the retrieval-failure
            // code, or success when no Response node was present.
            if (NeedVerification)
            {
                NeedVerification = false;
                if (_syncCompleted != null)
                {
                    _syncCompleted(errorCode);
                }
            }
        }

        #endregion

        #region IS has policy

        /// <summary>
        /// Reads the machine info file if it exists, otherwise the temp credentials file, and
        /// decrypts it with _MK. Returns true only when MachineInfo/IsHasPolicy has exactly the
        /// text "1". An empty load throws, and a missing node throws as well.
        /// </summary>
        public bool IshasPolicy()
        {
            XmlDocument doc = new XmlDocument();

            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                var encryptedData = string.Empty;
                // The static lock serialises this file read with any other code that takes
                // Settings._machineInfoLock.
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.MachineInfoPath, _settingsObj._MK, ref encryptedData);
                }
                if (string.IsNullOrEmpty(encryptedData)) throw new Exception("Failed to load temp credential file");
                doc.LoadXml(encryptedData);
            }
            else
            {
                var encryptedData = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref encryptedData);
                }
                if (string.IsNullOrEmpty(encryptedData)) throw new Exception("Failed to load temp credential file");
                doc.LoadXml(encryptedData);
            }

            return (doc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1") ? true : false;
        }

        /// <summary>
        /// Unlike the other request methods, this one does not check for the credential files
        /// first; it always loads machine info from disk and sends.
        /// </summary>
        public void GetPolicy()
        {
            GetPolicyObj = new GetPolicy();
            GetPolicyObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetPolicyObj_OnlineHandlerActionCompleteEvent);
            GetPolicyObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(GetPolicyObj_OnlineHandlerErrorEvent);
            GetPolicyObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(GetPolicyObj_OnlineHandlerActionProgressEvent);

            MachineInfo o = new MachineInfo();
            o.bloadMachineInfoFromDisk();

            _settingsObj.LoadOnlineSettings(o.AccountEmail, o.AccountPassWord, o.MachineGUID, o.MachineName, o.SystemAccount, o.EncryptionPassWord, "");
            GetPolicyObj.vSendOnlineHandlerRequest(o);
        }

        /// <summary>
        /// Progress reports from the policy handler are ignored.
        /// </summary>
        void GetPolicyObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Reports the failure through _actionError with no value dictionary.
        /// </summary>
        private void GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        private void GetPolicyObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument xmlResultDoc = new XmlDocument();
                xmlResultDoc.LoadXml(sXMLResponse);

                // A missing ErrorCode node throws, and the catch below reports it as
                // ONLINE_QUERY_RESULT_RETRIEVAL_FAILED.
                int nResultCode = Convert.ToInt32(xmlResultDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);

                if (nResultCode == (int)DalvoniaErrorCodes.ZBE_SUCCESS)
                {
                    // OuterXml keeps the Policy element itself, so listeners get a whole XML
                    // fragment under "PolicyXML". A missing Policy node throws into the catch.
                    string sResult = xmlResultDoc.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;
                    if (nResultCode == (int)DalvoniaErrorCodes.ZBE_SUCCESS)
                    {
                        Dictionary<string, string> o = new Dictionary<string, string>();
                        o.Add("PolicyXML", sResult);
                        _actionComplete(DalvoniaErrorCodes.ZBE_SUCCESS, o);
                    }
                }
                else
                {
                    // A non-success server code is passed on unchanged through the policy error
                    // path.
                    GetPolicyObj_OnlineHandlerErrorEvent((DalvoniaErrorCodes)nResultCode, sXMLResponse);
                }
            }
            catch (Exception)
            {
                // This also catches exceptions thrown by _actionComplete listeners, so a listener
                // failure shows up as a policy retrieval error.
                GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ONLINE_QUERY_RESULT_RETRIEVAL_FAILED, sXMLResponse);
            }

        }

        #endregion

        #region Account Info Requests and Responses

        //to get user info like seeing serial number or plan name
        //also get availde options for the user!
        public void GetUserMachinesInfo(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetUserInfo",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            // A new handler replaces the stored one on each call.
            AccountManagerObj = new GetUserMachinesInfo();
            AccountManagerObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(AccountManagerObj_OnlineHandlerActionCompleteEvent);
            AccountManagerObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(AccountManagerObj_OnlineHandlerErrorEvent);
            AccountManagerObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(AccountManagerObj_OnlineHandlerActionProgressEvent);

            MachineInfo o = new MachineInfo();

            // Either credential file is enough. With neither file and no online setup loaded, the
            // error goes through _actionError as ONLINE_INVALID_OPERATION.
            if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath) ||
                File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                o.bloadMachineInfoFromDisk();
            }
            else if (!o.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetUserMachinesInfo");
                AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ONLINE_INVALID_OPERATION, "");
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Load Online Settings",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            _settingsObj.LoadOnlineSettings(o.AccountEmail, o.AccountPassWord, o.MachineGUID, o.MachineName, o.SystemAccount, o.EncryptionPassWord, "");

            CoreStaticMembers.ologger.LogToFile("Send Get User Machine Info Request to Server",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            AccountManagerObj.vSendOnlineHandlerRequest(o);
        }

        /// <summary>
        /// Progress reports for the machine info request are ignored.
        /// </summary>
        private void AccountManagerObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }
        private void AccountManagerObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }
        /// <summary>
        /// Passes the raw reply under "UserInfo" as ZBE_SUCCESS without reading its ErrorCode, so
        /// listeners must check the XML themselves.
        /// </summary>
        private void AccountManagerObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            Dictionary<string, string> o = new Dictionary<string, string>();
            o.Add("UserInfo", sXMLResponse);
            _actionComplete(DalvoniaErrorCodes.ZBE_SUCCESS, o);
        }
        #endregion

        #region Deleted Files Requests and Responses

        /// <summary>
        /// Only the machine info file is checked here, not the temp credentials file. Without it,
        /// and with no online setup loaded, the request is not sent.
        /// </summary>
        public void GetDeletedFiles(object param = null)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER GetDeletedFiles",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            getDeletedFiles = new GetDeletedFiles();
            getDeletedFiles.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(getDeletedFiles_OnlineHandlerActionCompleteEvent);
            getDeletedFiles.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(getDeletedFiles_OnlineHandlerErrorEvent);
            getDeletedFiles.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(getDeletedFiles_OnlineHandlerActionProgressEvent);

            MachineInfo o = new MachineInfo();

            if (File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                o.bloadMachineInfoFromDisk();
            }
            else if (!o.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for GetDeletedFiles");
                getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ONLINE_INVALID_OPERATION, "");
                return;
            }

            CoreStaticMembers.ologger.LogToFile("Load Online Settings",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            _settingsObj.LoadOnlineSettings(o.AccountEmail, o.AccountPassWord, o.MachineGUID, o.MachineName, o.SystemAccount, o.EncryptionPassWord, "");

            CoreStaticMembers.ologger.LogToFile("Get Deleted Files Request to Server",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            getDeletedFiles.vSendOnlineHandlerRequest(o);
        }

        /// <summary>
        /// Progress reports for the deleted-files request are ignored.
        /// </summary>
        void getDeletedFiles_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {
        }

        void getDeletedFiles_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// Raises _actionComplete only when the reply has a non-empty ErrorCode; otherwise no event
        /// is raised at all. A non-numeric code makes int.Parse throw out of this callback.
        /// </summary>
        void getDeletedFiles_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument xmlResultDoc = new XmlDocument();
            xmlResultDoc.LoadXml(sXMLResponse);

            DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.ZBE_SUCCESS;
            XmlNode errorCodeNode = xmlResultDoc.SelectSingleNode("OnlineApi/Response/ErrorCode");
            if (errorCodeNode != null && !string.IsNullOrEmpty(errorCodeNode.InnerXml))
            {
                XmlNode Node = xmlResultDoc.SelectSingleNode("OnlineApi/Response/ErrorCode");
                if (Node != null)
                {
                    errorCode = (DalvoniaErrorCodes)int.Parse(Node.InnerXml);
                }
                Dictionary<string, string> _retVals = new Dictionary<string, string>();
                // If there is no Files node, the dictionary is still passed, but empty, so
                // listeners must check for the "DeletedFiles" key.
                XmlNode deletedFilesNode = xmlResultDoc.SelectSingleNode("OnlineApi/Response/Message/Files");
                if (deletedFilesNode != null)
                {
                    _retVals.Add("DeletedFiles", deletedFilesNode.OuterXml);
                }
                _actionComplete(errorCode, _retVals);
            }
        }

        #endregion

        #region Encryption Password Requests and Responses
        /// <summary>
        /// The new password is sent with IsCustomEncryption set on the loaded machine info. If no
        /// credential file exists and online setup is not loaded, it only logs and returns, raising
        /// no event.
        /// </summary>
        public void SendEncryptionPassword(string password)
        {
            CoreStaticMembers.ologger.LogToFile("ENTER SendEncryptionPassword",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);

            SendEncryptionPasswordObj = new SendEncryptionPassword();
            SendEncryptionPasswordObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent);
            SendEncryptionPasswordObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(SendEncryptionPasswordObj_OnlineHandlerErrorEvent);
            
            MachineInfo o = new MachineInfo();
            if (File.Exists(_settingsObj._DalvoniaPaths.TempCredentialsPath) ||
                File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                o.bloadMachineInfoFromDisk();
            }
            else if (!o.bIsOnlineSetupLoaded)
            {
                CoreStaticMembers.ologger.LogError("Invalid or NO Parameters specified for SendEncryptionPassword");
                return;
            }

            // Settings receives the encryption password stored on disk; the new password is
            // assigned to the machine info only afterwards, so it goes only into this request.
            _settingsObj.LoadOnlineSettings(o.AccountEmail, o.AccountPassWord, o.MachineGUID, o.MachineName, o.SystemAccount, o.EncryptionPassWord, "");

            CoreStaticMembers.ologger.LogToFile("Send Encryption Password Request to Server",
                JalteTra.LogActionStatus.Success, JalteTra.LogActionType.Online);
            o.EncryptionPassWord = password;
            o.IsCustomEncryption = true;
            
            SendEncryptionPasswordObj.vSendOnlineHandlerRequest(o);
        }

        private void SendEncryptionPasswordObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            if (_actionError != null)
            {
                _actionError(enumErrorCode, null);
            }
        }

        /// <summary>
        /// Raises _actionComplete with the server's error code and no value dictionary, only when
        /// the ErrorCode node has text; an empty code raises nothing.
        /// </summary>
        private void SendEncryptionPasswordObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            XmlDocument xmlResultDoc = new XmlDocument();
            xmlResultDoc.LoadXml(sXMLResponse);
            if (!String.IsNullOrEmpty(xmlResultDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml))
            {
                DalvoniaErrorCodes errorCode = (DalvoniaErrorCodes)int.Parse((string)xmlResultDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerXml);
                if (_actionComplete != null)
                {
                    _actionComplete(errorCode, null);
                }
            }
        }
        #endregion
    }

    #region Structures

    /// <summary>
    /// Plain data holder with public fields and no behaviour.
    /// </summary>
    public class MiniUserInfo
    {
        public OnlineSettings.PlanType PlanType;
        public int UsedComputers;
        public int ComputersCapacity;
        public ulong ColdCap;
    }
    #endregion
}
