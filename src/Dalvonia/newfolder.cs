/*
 * Three handlers each queue a request on the shared oBririRo object and pass its callbacks on as
 * their own events. vSendOnlineHandlerRequest builds two XML documents and hands both to
 * oBririRo.vPrepareActions: first the base class's settings document, then an action document.
 * Each action document starts from xmlDocBuildActionHeader, and one element is appended under
 * OnlineApi/Action. newfolder subscribes once per instance and stays subscribed. UpdateBackupDate
 * and UpdatePassword subscribe on every send and unsubscribe in whichever of their completion or
 * error handlers runs. UpdatePassword also sends an RSA-encrypted copy of the account password.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.IO;
using System.Diagnostics;

using System.Security.Cryptography;

using System.Text;

using Dalvonia.CommonTypes;
using LanreNor;
namespace Dalvonia
{
    /// <summary>
    /// Adds the newfolder request to queue.
    /// </summary>
    class newfolder : OnlineHandlerBase
    {
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;
        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;
        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;

        /// <summary>
        /// Set on the first send so that later sends on the same instance do not attach the
        /// handlers again; a second attachment would raise each relayed event twice per oBririRo
        /// callback.
        /// </summary>
        private bool bEventsSubscribed = false;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oBririRo.FilesDeDuplicationCheck += new SharedEvents.DeDuplicationCheckDelegate(oBririRo_Failednewfolder);
                oBririRo.CheckDeDupQueCompleteEvent += new SharedEvents.CheckDeDpQueComplete(oBririRo_ChecknewfolderCompleteEvent);
                oBririRo.UploadMultiFilesComplete += new SharedEvents.MultiFilesCompleteDelegate(oBririRo_newfolderComplete);
                oBririRo.WebDeletedFilesCompleteEvent += new SharedEvents.WebDeletedFilesComplete(oBririRo_WebDeletedFilesCompleteEvent);
                oBririRo.UserFlagsUpdateEvent += new SharedEvents.UserFlagsUpdate(oBririRo_UserFlagsUpdateEvent);

                oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
            }

            // The settings document goes before the NewFolder action document in the array. The
            // null, false, false and true arguments are passed through unchanged.
            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null,false,false), xDocCreateFolderSyncActionXML() },true);
        }

        void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            this.OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }


        void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            this.OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        void oBririRo_ChecknewfolderCompleteEvent()
        {
            // Subscribers get only the fixed string "newfolderComplete" to identify which action
            // finished.
            this.OnlineHandlerActionCompleteEvent("newfolderComplete");
        }

        void oBririRo_Failednewfolder(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer)
        {
            // The four parallel arrays are relayed unchanged, with a fixed false added as the last
            // argument.
            this.DeDuplicationFailedEvent(filesName, errorCode, sArrFilesGUIDz, sArrFilesIDzFromServer, false);
        }

        void oBririRo_newfolderComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("oBririRo_newfolderComplete - ENTER");

            // The upload-complete event is raised before the progress event, so subscribers see
            // the per-file results before the 100 percent report.
            this.UploadFilesCompleteEvent(filesName, errorCode);
            // The two branches differ only in nFilesCount. Both report the file at index 0 as
            // Complete at 100 percent. For three uploaded files, the report carries the first
            // file's name with nFilesCount 3.
            if (filesName.Length == 1)
            {
                BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
                // The file name arrives as Base64 of UTF-8 bytes. The decoded full path is kept,
                // and GetFileName takes its last segment, so "C:\docs\a.txt" gives "a.txt".
                oBackupProgressInfo.sFullFileName = this.sDecodeFrom64(filesName[0].sFileName);
                oBackupProgressInfo.sFileName = System.IO.Path.GetFileName(oBackupProgressInfo.sFullFileName);
                oBackupProgressInfo.enumProgressState = BackupProgressState.Complete;
                oBackupProgressInfo.dFileProgressPercentage = 100;
                oBackupProgressInfo.nFilesCount = 1;
                this.OnlineHandlerActionProgressEvent(oBackupProgressInfo);
            }
            else
            {
                BackupProgressInfo oBackupProgressInfo = new BackupProgressInfo();
                oBackupProgressInfo.sFullFileName = this.sDecodeFrom64(filesName[0].sFileName);
                oBackupProgressInfo.sFileName = System.IO.Path.GetFileName(oBackupProgressInfo.sFullFileName);
                oBackupProgressInfo.enumProgressState = BackupProgressState.Complete;
                oBackupProgressInfo.dFileProgressPercentage = 100;
                oBackupProgressInfo.nFilesCount = filesName.Length;
                this.OnlineHandlerActionProgressEvent(oBackupProgressInfo);
            }
        }
        /// <summary>
        /// Convert.FromBase64String throws FormatException on input that is not valid Base64. That
        /// exception is not caught here, so it leaves the event handler that called this method.
        /// </summary>
        private string sDecodeFrom64(string encodedData)
        {
            byte[] asFileName = Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(asFileName);
        }

        void oBririRo_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {
        }


        void oBririRo_ErrorOccurred(LanreNor.DalvoniaErrorCodes errorCode, string errorMessage)
        {
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a NewFolder action with count 1 and an empty third argument, then adds a
        /// DeDupTempDirDirectory element holding the configured FoldersTempFolderPath. If anything
        /// throws, the error is logged and whatever xDocAction holds is returned: null if the
        /// header build failed, or the header without the new element if the failure came later.
        /// </summary>
        private XmlDocument xDocCreateFolderSyncActionXML()
        {
            XmlDocument xDocAction = null;
            try
            {
                xDocAction = xmlDocBuildActionHeader("NewFolder", 1, "");

                // If the header has no OnlineApi/Action node, xAction is null and AppendChild
                // throws; the catch below handles that case.
                XmlElement xAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
                XmlElement xDalvoniaClient = xDocAction.CreateElement("DeDupTempDirDirectory");
                xDalvoniaClient.InnerText = CoreStaticMembers.oSettings.FoldersTempFolderPath;
                xAction.AppendChild(xDalvoniaClient);
                
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("newfolder --- xDocCreateFolderSyncActionXML Exception ::: " + oEx.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ERROR);
            }
            return xDocAction;
        }




    }

    /// <summary>
    /// Sends a MetaFunction request whose client XML names the UpdateBackupDate action for the
    /// account and machine in the given MachineInfo.
    /// </summary>
    class UpdateBackupDate : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath
        {
            get;
            set;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;


        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            // Handlers are attached on each call and detached by whichever of the two handlers
            // runs, so each send is paired with a single outcome.
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null,false,false), xDocCreateGetUserInfoActionXML(oMachineInfo) },true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending SyncBackupRun request: " + errorCode + " " + errorMessage);
            this.OnlineHandlerErrorEvent(errorCode, errorMessage);

            // Both handlers are detached, so a later completion callback does not reach this
            // instance after an error has already been reported.
            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            this.OnlineHandlerActionCompleteEvent(sMetaActionResult);

            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }



        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The client payload is assembled as a string and then parsed by the InnerXml setter,
        /// which throws XmlException if the text is not well-formed. Email and password go inside
        /// CDATA sections after sEscapeCData; the GUID is inserted as is. On any exception the
        /// method logs and returns the header without ClientXml.
        /// </summary>
        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = null;
            try
            {
                xDocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
                XmlElement xClient = xDocAction.CreateElement("ClientXml");

                StringBuilder sbClient = new StringBuilder();

                // If no file exists at RootDirectory followed directly by MainExecName,
                // GetVersionInfo throws and the catch below returns the document without
                // ClientXml.
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                sbClient.Append("<Root><Settings>");
                sbClient.Append("<Action>UpdateBackupDate</Action>");
                sbClient.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClient.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");
                sbClient.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                sbClient.Append("</Settings></Root>");

                xClient.InnerXml = sbClient.ToString();
                xAction.AppendChild(xClient);

             
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("UpdateBackupDate --- sCreateGetUserInfoActionXML Exception ::: " + oEx.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ERROR);
            }
            return xDocAction;
        }



    }

    /// <summary>
    /// Sends a MetaFunction request with action SetADP. It carries the same account fields as
    /// UpdateBackupDate plus a DeploymentPassword element.
    /// </summary>
    public class UpdatePassword : OnlineHandlerBase
    {
        public string sGetUserInfoXMLPath
        {
            get;
            set;
        }

        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;


        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            oBririRo.MetaFunctionCompleteEvent += new SharedEvents.MetaFunctionsCompleteDelegate(oBririRo_MetaFunctionCompleteEvent);
            oBririRo.ErrorOccurred += new SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);

            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateGetUserInfoActionXML(oMachineInfo) },true);
        }

        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            CoreStaticMembers.ologger.LogToFile("Error sending UpdatePassword request: " + errorCode + " " + errorMessage);
            // The complete event is raised only if something has subscribed. The unsubscribe below
            // runs either way.
            if (this.OnlineHandlerErrorEvent != null)
            {
                this.OnlineHandlerErrorEvent(errorCode, errorMessage);
            }

            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }

        void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            // The same subscriber check applies to the completion relay, and both handlers are
            // detached afterwards.
            if (this.OnlineHandlerActionCompleteEvent != null)
            {
                this.OnlineHandlerActionCompleteEvent(sMetaActionResult);
            }


            oBririRo.MetaFunctionCompleteEvent -= oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred -= oBririRo_ErrorOccurred;
        }



        public override bool bComparePolicy(XmlNode xNodeData)
        {
            throw new NotImplementedException();
        }

        private XmlDocument xDocCreateGetUserInfoActionXML(MachineInfo oMachineInfo)
        {
            XmlDocument xDocAction = null;
            try
            {
                xDocAction = xmlDocBuildActionHeader("MetaFunction", 1, "");

                XmlElement xAction = (XmlElement)xDocAction.SelectSingleNode("OnlineApi/Action");
                XmlElement xClient = xDocAction.CreateElement("ClientXml");

                StringBuilder sbClient = new StringBuilder();

                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Settings.GetInstance()._DalvoniaPaths.RootDirectory + Settings.GetInstance().MainExecName);

                sbClient.Append("<Root><Settings>");
                sbClient.Append("<Action>SetADP</Action>");
                sbClient.Append("<AccountEmail><![CDATA[" + sEscapeCData(oMachineInfo.AccountEmail) + "]]></AccountEmail>");
                sbClient.Append("<AccountPassWord><![CDATA[" + sEscapeCData(oMachineInfo.AccountPassWord) + "]]></AccountPassWord>");

                sbClient.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // EncryptPass returns Base64, which contains only letters, digits, '+', '/' and
                // '=', so it needs no CDATA escaping. If EncryptPass throws, the catch logs the
                // error and the header is returned without ClientXml.
                sbClient.Append("<DeploymentPassword><![CDATA[" + EncryptPass(oMachineInfo.AccountPassWord) + "]]></DeploymentPassword>");
                
                sbClient.Append("</Settings></Root>");


                xClient.InnerXml = sbClient.ToString();
                xAction.AppendChild(xClient);

             
            }
            catch (Exception oEx)
            {
                CoreStaticMembers.ologger.LogToFile("UpdatePassword --- sCreateGetUserInfoActionXML Exception ::: " + oEx.Message, JalteTra.LogActionStatus.ERROR, JalteTra.LogActionType.ERROR);
            }
            return xDocAction;
        }
        /// <summary>
        /// Reads key text from dppk.enc in the application base directory through
        /// Settings.LoadSecureFile, using _DK. It loads that text as an RSA key, encrypts the UTF-8
        /// bytes of the password and returns the ciphertext as Base64. Every failure is rethrown as
        /// a plain Exception that wraps the cause.
        /// </summary>
        private string EncryptPass(string password)
        {
            string sDK = string.Empty;
            try
            {
                Settings.LoadSecureFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dppk.enc"), Settings.GetInstance()._DK, ref sDK);
            }
            catch (Exception pexec)
            {
                throw new Exception("Failed reading DPPK", pexec);
            }
            // An empty result is rejected here so that FromXmlString is never given empty key
            // text.
            if (string.IsNullOrEmpty(sDK))
            {
                throw new Exception("Failed reading DPPK. Key is null or empty");
            }

            try
            {
                var key = new RSACryptoServiceProvider();
                key.FromXmlString(sDK);
                var pwd = Encoding.UTF8.GetBytes(password);
                // Passing false selects PKCS#1 v1.5 padding. This limits the input to the key size
                // in bytes minus 11, so a 2048-bit key accepts at most 245 bytes. A longer UTF-8
                // password throws CryptographicException, which the catch below wraps.
                string encryptedPwd = Convert.ToBase64String(key.Encrypt(pwd, false));
                if (string.IsNullOrEmpty(encryptedPwd))
                {
                    throw new Exception("Failed reading DPPK DX or its simply empty");
                }
                return encryptedPwd;
            }
            catch (Exception pexecDX)
            {
                // This catch also takes the exception thrown for an empty result above and wraps
                // it again under this message.
                throw new Exception("Failed reading DPPK DX", pexecDX);
            }
        }

    }
}
