/*
 * Runs the client's first-run online steps: machine activation, fetching user info, fetching group
 * policy and sending machine statistics. Each public step method stores a new OnlineHandlerBase
 * subtype in the shared oOnlineHandler field and calls bCheckStatus to decide whether to proceed.
 * If it proceeds, it wires the completion, error and progress events to handlers here and sends a
 * request built from the shared oMachineInfo. Completion handlers parse the XML reply and treat
 * ErrorCode 0 as success. On success they save what the step returned and write its lock file
 * where it has one, and every outcome is reported through SendMessageEvent. Each step overwrites
 * oOnlineHandler, so a completion handler that runs after another step has started calls into the
 * newer handler object.
 */
using System;
using JalteTra;
using System.Xml;
using System.IO;
using Dalvonia.CommonTypes;

using LanreNor;

namespace Dalvonia.FirstRunHandler
{

    internal class FirstRunHandler
    {

        /// <summary>
        /// Lock file paths under AppDataRootPath, one for each step that writes a lock on success;
        /// each path is passed to bCheckStatus before its step sends anything.
        /// </summary>
        private string sCreationLockFileName;
        private string sGroupPolicyLockFileName;
        private string sGetUserInfoLockFileName;

        /// <summary>
        /// Replaced by every public step method; completion handlers call vCreateLockFile and
        /// bComparePolicy on whichever instance is stored here when they run.
        /// </summary>
        private OnlineHandlerBase oOnlineHandler;
        /// <summary>
        /// Shared by all steps: activation either calls vGenerateAuthenticationGUIDz on it or loads
        /// it from disk, and every request and vUpdateSettingsFile read from it.
        /// </summary>
        private MachineInfo oMachineInfo;
        /// <summary>
        /// Set only by the disk-load branch of bActivateUserMachine and by the activation
        /// completion handler; bActivateUserMachine returns it as it stands.
        /// </summary>
        private bool bActivationSucceeded;
        public Logger ologger;

        public string sSettingsFilePath;

        /// <summary>
        /// Set true when the received policy fails bComparePolicy or the data XML file is absent;
        /// no code in this class sets it back to false.
        /// </summary>
        public bool bPolicyChanged;
        public bool bDataXMLExist;

        public delegate void SendMessage(string sMessage);

        /// <summary>
        /// Carries the success or failure text from every completion handler and every error
        /// handler.
        /// </summary>
        public event SendMessage SendMessageEvent;

        

        /// <summary>
        /// Builds the three lock paths from CoreStaticMembers.oSettings, so those global settings
        /// must be initialised before construction.
        /// </summary>
        public FirstRunHandler(string sOnlineSetupFilePath)
        {
            oMachineInfo = new MachineInfo();
            sCreationLockFileName = Path.Combine(CoreStaticMembers.oSettings.AppDataRootPath, "creation_lock");
            sGroupPolicyLockFileName = Path.Combine(CoreStaticMembers.oSettings.AppDataRootPath, "GroupPolicy_lock");
            sGetUserInfoLockFileName = Path.Combine(CoreStaticMembers.oSettings.AppDataRootPath, "GetUserInfo_lock");
        }


        #region Activate

        

        /// <summary>
        /// If bCheckStatus accepts the creation lock path, activation is requested. Otherwise the
        /// stored machine info is loaded, and activation is requested only if that load fails. The
        /// returned flag is read straight after the request is sent, so it reflects the completion
        /// handler only if that handler has already run.
        /// </summary>
        public bool bActivateUserMachine()
        {
            try
            {
				ologger.LogToFile(" FirstRunHandler ---  bActivateUserMachine", LogActionStatus.Start, LogActionType.Info);

                oOnlineHandler = new Activate();
                if (oOnlineHandler.bCheckStatus(sCreationLockFileName))
                {
                    vStartActivationProcess();
                }
                else
                {
                    // A successful load from disk counts as already activated, and no network
                    // request is made.
                    if (oMachineInfo.bloadMachineInfoFromDisk() == false)
                    { vStartActivationProcess(); }
                    else
                    { bActivationSucceeded = true; }
                }

				ologger.LogToFile("FirstRunHandler  ---  bActivateUserMachine", LogActionStatus.Success, LogActionType.Info);

                return bActivationSucceeded;
            }
            catch (Exception ex)
            {
                ologger.LogToFile("FirstRunHandler bActivateUserMachine --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
                // Any exception from logging, the handler or the request is reported as plain
                // failure.
                return false;
            }
        }


        /// <summary>
        /// Machine info is prepared and all three events are subscribed before
        /// vSendOnlineHandlerRequest, so a reply raised during the send call still reaches the
        /// handlers.
        /// </summary>
        private void vStartActivationProcess()
        {
            oMachineInfo.vGenerateAuthenticationGUIDz();

            oOnlineHandler.OnlineHandlerActionCompleteEvent +=
                new OnlineHandlerBase.OnlineHandlerActionComplete(oOnlineHandler_OnlineHandlerActivateActionCompleteEvent);

            oOnlineHandler.OnlineHandlerErrorEvent +=
                new OnlineHandlerBase.OnlineHandlerError(oOnlineHandler_OnlineHandlerActivateErrorOccuredeEvent);

            oOnlineHandler.OnlineHandlerActionProgressEvent +=
                new OnlineHandlerBase.OnlineHandlerActionProgress(oOnlineHandler_OnlineHandlerProgress);

              
            oOnlineHandler.vSendOnlineHandlerRequest(oMachineInfo);
        }


        /// <summary>
        /// On ErrorCode 0 this saves machine info, writes the creation lock and marks success. Any
        /// other code reports the code and the server message and marks failure.
        /// </summary>
        private void oOnlineHandler_OnlineHandlerActivateActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                    XmlDocument oResponseDocument = new XmlDocument();
                    // A null resolver stops XmlDocument from fetching external DTDs or entities
                    // referenced in the server response.
                    oResponseDocument.XmlResolver = null;
                    oResponseDocument.LoadXml(sXMLResponse);

                    // A missing ErrorCode node or non-numeric text throws into the catch, which
                    // leaves bActivationSucceeded unchanged.
                    int iErrorCode = Convert.ToInt32(oResponseDocument.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                    if (iErrorCode == 0)
                    {
                        string sErrorMessage = oResponseDocument.SelectSingleNode("OnlineApi/Response/Message").InnerXml;

                        CoreStaticMembers.ologger.LogToFile("Saving Machine info (oOnlineHandler_OnlineHandlerActivateActionCompleteEvent)");
                        // Machine info is saved before the lock is written, so if saving throws,
                        // no creation lock is created.
                        oMachineInfo.vSaveMachineInfo();
                        oOnlineHandler.vCreateLockFile(sCreationLockFileName);

                        SendMessageEvent("Activation Succeded ... ");
                        bActivationSucceeded = true;

                        
                    }
                    else
                    {
                        SendMessageEvent("Activation Failed ... Error Code : " + iErrorCode + "  Error Message : " + oResponseDocument.SelectSingleNode("OnlineApi/Response/Message").InnerText);
                        bActivationSucceeded = false;
                    }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; no message is sent and the success flag keeps its
                // prior value.
                ologger.LogToFile("FirstRunHandler  --- FirstRunHandler --- oOnlineHandler_OnlineHandlerActivateActionCompleteEvent --- Exception " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
        }

        /// <summary>
        /// Forwards only the message text; bActivationSucceeded stays as it was.
        /// </summary>
        private void oOnlineHandler_OnlineHandlerActivateErrorOccuredeEvent(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
           

            SendMessageEvent(sErrorMessage);
        }

        /// <summary>
        /// Shared progress handler for every step; it does nothing with progress reports.
        /// </summary>
        private void oOnlineHandler_OnlineHandlerProgress(BackupProgressInfo oProgressInfo)
        {

        }
            #endregion

        #region GetUserInfo

        /// <summary>
        /// Returns true whenever setup throws nothing, even when bCheckStatus declines and no
        /// request is sent; the real outcome arrives only through SendMessageEvent.
        /// </summary>
        public bool bGetUserInfo()
        {
            try
            {
                oOnlineHandler = new GetUserInfo();
                if (oOnlineHandler.bCheckStatus(sGetUserInfoLockFileName))
                {
                    oOnlineHandler.OnlineHandlerActionCompleteEvent +=
                        new OnlineHandlerBase.OnlineHandlerActionComplete(oOnlineHandler_OnlineHandlerGetUserInfoActionCompleteEvent);

                    oOnlineHandler.OnlineHandlerErrorEvent +=
                        new OnlineHandlerBase.OnlineHandlerError(oOnlineHandler_OnlineHandlerGetUserInfoErrorOccuredeEvent);

                    oOnlineHandler.OnlineHandlerActionProgressEvent +=
                        new OnlineHandlerBase.OnlineHandlerActionProgress(oOnlineHandler_OnlineHandlerProgress);

                    oOnlineHandler.vSendOnlineHandlerRequest(oMachineInfo);

                    
                }
                return true;
            }
            catch(Exception ex)
            {
                ologger.LogToFile("FirstRunHandler bGetUserInfo --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
                return false;
            }
        }


        /// <summary>
        /// On ErrorCode 0, the first child of Response/Message is stored as its own document in
        /// UserInfo.xml under AppDataRootPath. The handler then writes the lock file and updates
        /// the settings file.
        /// </summary>
        private void oOnlineHandler_OnlineHandlerGetUserInfoActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument oResponseDocument = new XmlDocument();
                oResponseDocument.XmlResolver = null;
                oResponseDocument.LoadXml(sXMLResponse);

                int iErrorCode = Convert.ToInt32(oResponseDocument.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                if (iErrorCode == 0)
                {
                    // With no child under Message, ChildNodes[0] yields null and the OuterXml
                    // access throws; the catch below handles it.
                    string sUserInfo = oResponseDocument.SelectSingleNode("OnlineApi/Response/Message").ChildNodes[0].OuterXml;

                    XmlDocument oUserInfo = new XmlDocument();

                    oUserInfo.LoadXml(sUserInfo);

                    Settings.SaveXml(oUserInfo, Path.Combine(CoreStaticMembers.oSettings.AppDataRootPath, "UserInfo.xml"));

                    // The lock is written only after UserInfo.xml is saved, so a failed save
                    // leaves the step unlocked.
                    oOnlineHandler.vCreateLockFile(sGetUserInfoLockFileName);

                    // vUpdateSettingsFile catches its own errors, so a settings failure still ends
                    // in the success message.
                    vUpdateSettingsFile();                    

                    SendMessageEvent("Getuserinfo Succeded ... ");
                }
                else
                {
                    SendMessageEvent("Getuserinfo Failed ... Error Code : " + iErrorCode + "  Error Message : " + oResponseDocument.SelectSingleNode("OnlineApi/Response/Message").InnerText);
                }
            }
            catch (Exception ex)
            {
                ologger.LogToFile("FirstRunHandler oOnlineHandler_OnlineHandlerGetUserInfoActionCompleteEvent --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
        }

        private void oOnlineHandler_OnlineHandlerGetUserInfoErrorOccuredeEvent(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            SendMessageEvent(sErrorMessage);
        }

        #endregion

        #region GetGroupPolicy
        /// <summary>
        /// Same contract as bGetUserInfo: true means only that request setup did not throw.
        /// </summary>
        public bool bGetGroupPolicy()
        {
            try
            {
                oOnlineHandler = new GetPolicy();

                if(oOnlineHandler.bCheckStatus(sGroupPolicyLockFileName))
                {
                    oOnlineHandler.OnlineHandlerActionCompleteEvent +=
                        new OnlineHandlerBase.OnlineHandlerActionComplete(oOnlineHandler_OnlineHandlerGetGroupPolicyActionCompleteEvent);

                    oOnlineHandler.OnlineHandlerErrorEvent +=
                        new OnlineHandlerBase.OnlineHandlerError(oOnlineHandler_OnlineHandlerGetGroupPolicyErrorOccuredeEvent);

                    oOnlineHandler.OnlineHandlerActionProgressEvent +=
                        new OnlineHandlerBase.OnlineHandlerActionProgress(oOnlineHandler_OnlineHandlerProgress);


                    oOnlineHandler.vSendOnlineHandlerRequest(oMachineInfo);
                }
                return true;
            }
            catch(Exception ex)
            {
                ologger.LogToFile("FirstRunHandler bGetGroupPolicy --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
                return false;
            }
        }


        /// <summary>
        /// On ErrorCode 0 this extracts the Policy element and flags a change if there is one. It
        /// then saves and applies the policy, updates the registry, and writes the group policy
        /// lock last.
        /// </summary>
        private void oOnlineHandler_OnlineHandlerGetGroupPolicyActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument oResponseDocument = new XmlDocument();
                oResponseDocument.XmlResolver = null;
                oResponseDocument.LoadXml(sXMLResponse);

                int iErrorCode = Convert.ToInt32(oResponseDocument.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                if (iErrorCode == 0)
                {
                    // Only the Policy element is copied into a standalone document, so it can be
                    // compared, saved and applied on its own.
                    string sPolicyXML = oResponseDocument.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;

                    XmlDocument oPolicyXML = new XmlDocument();

                    oPolicyXML.LoadXml(sPolicyXML);

                    // Runs before the new policy is saved to PolicyXMLFilePath. A missing data XML
                    // file also counts as a change, so an identical policy on a machine without
                    // DataXMLFilePath still sets bPolicyChanged.
                    if (oOnlineHandler.bComparePolicy(oPolicyXML.SelectSingleNode("Policy")) == false || bIsDataXMLExists() == false)
                    {
                        this.bPolicyChanged = true;
                    }
                    
                    Settings.SaveXml(oPolicyXML, CoreStaticMembers.oSettings.PolicyXMLFilePath);
                    // An existing SmartSelectionsFilePath is never overwritten. The source path is
                    // built by plain string concatenation, so it relies on RootDirectory ending in
                    // a path separator.
                    if (!File.Exists(CoreStaticMembers.oSettings.SmartSelectionsFilePath))
                        File.Copy(Settings.GetInstance()._DalvoniaPaths.RootDirectory + "SmartSelection.xml", CoreStaticMembers.oSettings.SmartSelectionsFilePath);
                    new Policy().ApplyPolicy(oPolicyXML);
                    // Runs after ApplyPolicy and reads AllowBackupMarkers and EnableContextMenu
                    // from the settings instance at that point.
                    Policy.ApplyOnRegistry(Settings.GetInstance()._Configurations.AllowBackupMarkers, Settings.GetInstance()._Configurations.EnableContextMenu);

                    // Written last, so an exception while saving, copying or applying leaves no
                    // group policy lock.
                    oOnlineHandler.vCreateLockFile(sGroupPolicyLockFileName);

                    SendMessageEvent("GetGroupPolicy Succeeded ...");
                }
                else
                {
                    SendMessageEvent("GetGroupPolicy Failed ... Error Code : " + iErrorCode + "  Error Message : " + oResponseDocument.SelectSingleNode("OnlineApi/Response/Message").InnerText);
                }

            }
            catch(Exception ex)
            {
                ologger.LogToFile("FirstRunHandler oOnlineHandler_OnlineHandlerGetGroupPolicyActionCompleteEvent --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
            }

        }
        /// <summary>
        /// True only when DataXMLFilePath exists on disk.
        /// </summary>
        private bool bIsDataXMLExists()
        {
            if (File.Exists(CoreStaticMembers.oSettings.DataXMLFilePath))
            {
                return true;
            }
            return false;

        }

        private void oOnlineHandler_OnlineHandlerGetGroupPolicyErrorOccuredeEvent(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            SendMessageEvent(sErrorMessage);
        }

        #endregion

        #region Send Statistics

        /// <summary>
        /// Unlike the other three steps, this passes no lock path to bCheckStatus, and its
        /// completion handler writes no lock. As with the others, true means only that setup did
        /// not throw.
        /// </summary>
        public bool bSenMachineStatistics()
        {
            try
            {
                oOnlineHandler = new SendMachineStatistics();

                if(oOnlineHandler.bCheckStatus(""))
                {
                    oOnlineHandler.OnlineHandlerActionCompleteEvent +=
                        new OnlineHandlerBase.OnlineHandlerActionComplete(oOnlineHandler_OnlineHandlerSenMachineStatisticsActionCompleteEvent);

                    oOnlineHandler.OnlineHandlerErrorEvent +=
                        new OnlineHandlerBase.OnlineHandlerError(oOnlineHandler_OnlineHandlerSenMachineStatisticsErrorOccuredeEvent);

                    oOnlineHandler.OnlineHandlerActionProgressEvent +=
                        new OnlineHandlerBase.OnlineHandlerActionProgress(oOnlineHandler_OnlineHandlerProgress);

                    oOnlineHandler.vSendOnlineHandlerRequest(oMachineInfo);
                }
                return true;
            }
            catch(Exception ex)
            {
                ologger.LogToFile("FirstRunHandler bSenMachineStatistics --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
                return false;
            }
        }


        /// <summary>
        /// Only reports the result; nothing is stored on success.
        /// </summary>
        private void oOnlineHandler_OnlineHandlerSenMachineStatisticsActionCompleteEvent(string sXMLResponse)
        {
            try
            {
                XmlDocument oResponseDocument = new XmlDocument();
                oResponseDocument.XmlResolver = null;
                oResponseDocument.LoadXml(sXMLResponse);

                int iErrorCode = Convert.ToInt32(oResponseDocument.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                if (iErrorCode == 0)
                {
                    SendMessageEvent("SenMachineStatistics Succeeded ...");
                }
                else
                {
                    SendMessageEvent("SenMachineStatistics Failed ... Error Code : " + iErrorCode + "  Error Message : " + oResponseDocument.SelectSingleNode("OnlineApi/Response/Message").InnerText);
                }



            }
            catch (Exception ex)
            {
                ologger.LogToFile("FirstRunHandler oOnlineHandler_OnlineHandlerSenMachineStatisticsActionCompleteEvent --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
        }


        private void oOnlineHandler_OnlineHandlerSenMachineStatisticsErrorOccuredeEvent(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
            SendMessageEvent(sErrorMessage);
        }

        #endregion

        #region Update SettingsXML File

        /// <summary>
        /// Copies account email, password, machine GUID, machine name and system account from
        /// oMachineInfo into the Client element of the settings XML, then saves the file back in
        /// place.
        /// </summary>
        private void vUpdateSettingsFile()
        {
            try
            {
                XmlDocument oSettingsFile = new XmlDocument();

                oSettingsFile.Load(CoreStaticMembers.oSettings.SettingsFilePath);
                    
                // Each SelectSingleNode must find its element. A missing one throws before SaveXml
                // runs, so the file on disk is left unchanged rather than partly updated.
                oSettingsFile.SelectSingleNode("OnlineApi/Action/Client/Username").InnerText          = oMachineInfo.AccountEmail;
                oSettingsFile.SelectSingleNode("OnlineApi/Action/Client/Password").InnerText          = oMachineInfo.AccountPassWord;
                oSettingsFile.SelectSingleNode("OnlineApi/Action/Client/GUID").InnerText               = oMachineInfo.MachineGUID;
                oSettingsFile.SelectSingleNode("OnlineApi/Action/Client/MachineName").InnerText        = oMachineInfo.MachineName;
                oSettingsFile.SelectSingleNode("OnlineApi/Action/Client/SystemAccount").InnerText      = oMachineInfo.SystemAccount;

                    
                Settings.SaveXml(oSettingsFile, CoreStaticMembers.oSettings.SettingsFilePath);
            }
            catch (Exception ex)
            {
                ologger.LogToFile("FirstRunHandler vUpdateSettingsFile --- Exception ::: " + ex.Message, LogActionStatus.Failure, LogActionType.Exception);
            }
                
            
        }
        #endregion



    }
}
