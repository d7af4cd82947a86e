/*
 * Runs the deduplication check against the online service and turns the request engine's events
 * into this handler's events. A request is a settings document built with no Settings object,
 * followed by a CheckDeDuplication action that names the local dedup temp folder. Engine
 * subscriptions are made on the first request only, so later requests reuse them. Upload
 * completions are forwarded and then summarized as one DeDupCheckDone progress report, and queue
 * completion is reported as the completion string "DeDupQueComplete".
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Collections.Generic;

using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    internal class GlobalDeDup : OnlineHandlerBase
    {
        /// <summary>
        /// Set on the first request; while it is true, vSendOnlineHandlerRequest skips subscribing,
        /// so each engine event reaches this handler once per raise even after repeated requests.
        /// </summary>
        private bool bEventsSubscribed = false;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        public override event DeDuplicationCheckFailedDelegate DeDuplicationFailedEvent;
        public override event UploadFilesCompleteDelegate UploadFilesCompleteEvent;
        public override event OnlineHandlerWebDeletedFilesCompleteDelegate OnlineHandlerWebDeletedFilesCompleteEvent;
        public override event OnlineHandlerUserFlagsUpdated OnlineHandlerUserFlagsUpdatedEvent;
        public override event SharedEvents.RemoveItemDelegate RemoveDeletedItemEvent;

        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
            if (!bEventsSubscribed)
            {
                bEventsSubscribed = true;
                oBririRo.FilesDeDuplicationCheck += new LanreNor.SharedEvents.DeDuplicationCheckDelegate(oBririRo_FilesDeDuplicationCheck);
                oBririRo.CheckDeDupQueCompleteEvent += new SharedEvents.CheckDeDpQueComplete(oBririRo_CheckDeDupQueCompleteEvent);
                oBririRo.UploadMultiFilesComplete += new SharedEvents.MultiFilesCompleteDelegate(oBririRo_UploadMultiFilesComplete);

                oBririRo.WebDeletedFilesCompleteEvent += new LanreNor.SharedEvents.WebDeletedFilesComplete(oBririRo_WebDeletedFilesCompleteEvent);
                oBririRo.UserFlagsUpdateEvent += new LanreNor.SharedEvents.UserFlagsUpdate(oBririRo_UserFlagsUpdateEvent);
                oBririRo.ErrorOccurred += new LanreNor.SharedEvents.ErrorDelegate(oBririRo_ErrorOccurred);
                oBririRo.RemoveItemEvent += OBririRo_RemoveItemEvent;
            }

            oBririRo.vPrepareActions(new XmlDocument[] { xDocCreateSettingsXMLforOMCall(null, false, false), xDocCreateDeDupActionXML() }, true);
        }

        private void OBririRo_RemoveItemEvent(string filePath, string guid)
        {
            // The null-conditional call means the removal notice is dropped when nothing
            // subscribes to RemoveDeletedItemEvent.
            RemoveDeletedItemEvent?.Invoke(filePath, guid);
        }

        private void oBririRo_UserFlagsUpdateEvent(int nFlags)
        {
            OnlineHandlerUserFlagsUpdatedEvent(nFlags);
        }

        private void oBririRo_WebDeletedFilesCompleteEvent(List<string> lstWebDeletedFiles)
        {
            OnlineHandlerWebDeletedFilesCompleteEvent(lstWebDeletedFiles);
        }

        private void oBririRo_CheckDeDupQueCompleteEvent()
        {
            // Queue completion carries no data, so it is reported through the generic completion
            // event with the fixed string "DeDupQueComplete" for subscribers to match on.
            OnlineHandlerActionCompleteEvent("DeDupQueComplete");
        }

        private void oBririRo_FilesDeDuplicationCheck(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesGUIDz, string[] sArrFilesIDzFromServer)
        {
            // All four arrays are passed through unchanged, with false fixed as the last argument.
            DeDuplicationFailedEvent(filesName, errorCode, sArrFilesGUIDz, sArrFilesIDzFromServer, false);
        }

        private void oBririRo_UploadMultiFilesComplete(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            CoreStaticMembers.ologger.LogToFile("oBririRo_UploadMultiFilesComplete - ENTER");
            // Subscribers receive the raw upload results before the progress summary below is
            // raised.
            UploadFilesCompleteEvent(filesName, errorCode);


            // Both branches report state DeDupCheckDone at 100 percent and name the first file;
            // they differ only in nFilesCount, which is 1 here and the array length otherwise,
            // e.g. 3 for three uploaded files.
            if (filesName.Length == 1) // one file upload complete
            {
                BackupProgressInfo bi = new BackupProgressInfo();
                // File names arrive Base64-encoded; for example "YS50eHQ=" decodes to "a.txt", and
                // GetFileName then strips any directory part.
                bi.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                bi.sFileName = System.IO.Path.GetFileName(bi.sFullFileName);
                bi.enumProgressState = BackupProgressState.DeDupCheckDone;
                bi.dFileProgressPercentage = 100;
                bi.nFilesCount = 1;
                OnlineHandlerActionProgressEvent(bi);
            }
            else //multi file upload complete
            {
                BackupProgressInfo bi = new BackupProgressInfo();
                bi.sFullFileName = sDecodeFrom64(filesName[0].sFileName);
                bi.sFileName = System.IO.Path.GetFileName(bi.sFullFileName);
                bi.enumProgressState = BackupProgressState.DeDupCheckDone;
                bi.dFileProgressPercentage = 100;
                bi.nFilesCount = filesName.Length;
                OnlineHandlerActionProgressEvent(bi);
            }
        }


        private string sDecodeFrom64(string encodedData)
        {
            // FromBase64String throws FormatException on input that is not valid Base64; the
            // decoded bytes are then read as UTF-8.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        private void oBririRo_UploadComplete(string fileName, bool succeded, DalvoniaErrorCodes errorCode)
        {

        }

        private void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            OnlineHandlerErrorEvent(errorCode, errorMessage);
        }

        private XmlDocument xDocCreateDeDupActionXML()
        {
            XmlDocument xdocReturn = null;
            try
            {
                xdocReturn = xmlDocBuildActionHeader("CheckDeDuplication", 1, "");
                XmlElement xdocAction = (XmlElement)xdocReturn.SelectSingleNode("OnlineApi/Action");

                XmlElement xel_DDupTempDir = xdocReturn.CreateElement("DeDupTempDirDirectory");
                // InnerText escapes the folder path, so characters such as & in the path do not
                // break the XML.
                xel_DDupTempDir.InnerText = CoreStaticMembers.oSettings.DeDupTempFolderPath;
                xdocAction.AppendChild(xel_DDupTempDir);
            }
            catch (Exception Ex)
            {

                // Errors are logged, and the method returns null or the header without the temp
                // folder element, depending on which step failed.
                CoreStaticMembers.ologger.LogToFile("GlobalDeDup --- sCreateDeDupActionXML Exception ::: " + Ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.Online);

            }
            return xdocReturn;
        }
    }
}
