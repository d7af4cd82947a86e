/*
 * Decides whether this machine has a policy by reading a stored XML file, and fetches the policy
 * from an online handler, reporting the outcome through two events. GetPolicy wires the handler
 * callbacks, loads machine info from disk, loads the online settings and then sends the request.
 * The completion callback parses the XML reply and raises _actionComplete on error code 0; any
 * other code, or any parse failure, goes to the error path. Each GetPolicy call replaces
 * GetPolicyObj and machineInfo.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LanreNor;

namespace Dalvonia
{
    public class PolicyManager
    {
        private Settings _settingsObj = Settings.GetInstance();
        private OnlineHandlerBase GetPolicyObj;
        private Dalvonia.CommonTypes.MachineInfo machineInfo;

        #region Events
        public event LanreNor.SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event LanreNor.SharedEvents.ActionErrorDelegate _actionError;
        #endregion
        public bool IshasPolicy()
        {
            XmlDocument tempCredentialDoc = new XmlDocument();
            // The machine-info file is read when it exists, and the temp-credentials file
            // otherwise. Both reads hold the same lock, and an empty result throws.
            if (System.IO.File.Exists(_settingsObj._DalvoniaPaths.MachineInfoPath))
            {
                string tempCredentialStr = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.MachineInfoPath, _settingsObj._MK, ref tempCredentialStr);
                }
                if (string.IsNullOrEmpty(tempCredentialStr))
                    throw new Exception("Failed to load temp credential file");
                tempCredentialDoc.LoadXml(tempCredentialStr);
            }
            else
            {
                string tempCredentialStr = string.Empty;
                lock (Settings._machineInfoLock)
                {
                    Settings.LoadSecureFile(_settingsObj._DalvoniaPaths.TempCredentialsPath, _settingsObj._MK, ref tempCredentialStr);
                }
                if (string.IsNullOrEmpty(tempCredentialStr))
                    throw new Exception("Failed to load temp credential file");
                tempCredentialDoc.LoadXml(tempCredentialStr);
            }
            // Only the exact text "1" gives true, so "0" or "true" both give false. If the node is
            // missing, SelectSingleNode returns null and this line throws.
            return (tempCredentialDoc.SelectSingleNode("MachineInfo/IsHasPolicy").InnerText == "1") ? true : false;
        }
        public void GetPolicy()
        {            
            GetPolicyObj = new Dalvonia.GetPolicy();
            // The handlers are subscribed before the request is sent, so a callback raised during
            // the send still reaches them.
            GetPolicyObj.OnlineHandlerActionCompleteEvent += new OnlineHandlerBase.OnlineHandlerActionComplete(GetPolicyObj_OnlineHandlerActionCompleteEvent);
            GetPolicyObj.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(GetPolicyObj_OnlineHandlerErrorEvent);
            GetPolicyObj.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(GetPolicyObj_OnlineHandlerActionProgressEvent);
            machineInfo = new Dalvonia.CommonTypes.MachineInfo();
            // Machine info must be loaded first because its fields feed LoadOnlineSettings. An
            // empty string is passed as the last argument.
            machineInfo.bloadMachineInfoFromDisk();
            _settingsObj.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, machineInfo.MachineName, machineInfo.SystemAccount, machineInfo.EncryptionPassWord, "");
            GetPolicyObj.vSendOnlineHandlerRequest(machineInfo);
        }

        void GetPolicyObj_OnlineHandlerActionProgressEvent(BackupProgressInfo oProgressInfo)
        {            
        }

        void GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes enumErrorCode, string sXMLResponse)
        {
            // The error code is forwarded with a null result, so the raw XML response is not
            // passed on.
            if (_actionError != null)
                _actionError(enumErrorCode, null);
        }

        void GetPolicyObj_OnlineHandlerActionCompleteEvent(string sXMLResponse)
        {
            
            try 
	        {	
                XmlDocument machineInfoDoc = new XmlDocument();
                machineInfoDoc.LoadXml(sXMLResponse);
                // A reply with <ErrorCode>0</ErrorCode> converts to 0 and takes the success
                // branch. Non-numeric text makes Convert.ToInt32 throw, which the catch below
                // handles.
                int ErrorCode = Convert.ToInt32(machineInfoDoc.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                if (ErrorCode == 0)
                {
                    string Response = machineInfoDoc.SelectSingleNode("OnlineApi/Response/Message/Policy").OuterXml;
                    Dictionary<string, string> oResult = new Dictionary<string, string>();
                    oResult.Add("PolicyXML", Response);
                    // Subscribers get one entry, "PolicyXML", which holds the whole Policy element
                    // with its own tags.
                    _actionComplete((DalvoniaErrorCodes)ErrorCode, oResult);
                }
                else
                    GetPolicyObj_OnlineHandlerErrorEvent((DalvoniaErrorCodes)ErrorCode, sXMLResponse);
	        }
	        catch (Exception ex)
	        {		        
                // Missing nodes, malformed XML and bad codes all end up here with this single
                // code.
                GetPolicyObj_OnlineHandlerErrorEvent(DalvoniaErrorCodes.ONLINE_QUERY_RESULT_RETRIEVAL_FAILED, sXMLResponse);
	        }
        }
    }
}
