using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using JalteTra;
using LanreNor;

namespace BririRo
{
    /// <summary>
    /// Members the handlers and the other pieces call that none of the pieces held.
    /// </summary>
    public partial class DalvoniaOnlineManager : SharedEvents
    {
        public override event DeleteFilesCompleteDelegate DeleteFilesComplete;
        public override event RenameFilesCompleteDelegate RenameFilesComplete;

        /// <summary>
        /// Makes the next action hand the (new) settings to the plugin again.
        /// </summary>
        public void ForceSettings()
        {
            bSetSettingCalled = false;
        }

        private void onlinenewfolder_NewFolderCheck(string[] filesName, DalvoniaErrorCodes[] errorCode, string[] sArrFilesIDz)
        {
            onlineObject_CheckDeDuplicationComplete(filesName, errorCode, sArrFilesIDz);
        }

        /// <summary>
        /// Downloads the files of a DownloadFromLink action one by one, then releases the caller.
        /// </summary>
        private void vProcessDownloadFromLink()
        {
            bIsDownloadFromLinkAction = true;
            if (oDownLoadSemaphore == null)
                oDownLoadSemaphore = new Semaphore(0, oSettings.MaxTransfer);
            foreach (OnlineFile oFile in lstFilesToBeDownloiadedFromLink.ToArray())
            {
                if (bDownloadAbort)
                    break;
                vDownloadFromLink(oFile.FileSource, oFile.FileDestination, oFile.FiledID, oFile.DisableMerge);
            }
            bIsDownloadFromLinkAction = false;
            oDownloadFromLinkComplete.Set();
        }

        /// <summary>
        /// Downloads one file from the link (URL) the server gave into its destination, reporting progress and completion.
        /// </summary>
        private void vDownloadFromLink(string sLink, string sDestination, ulong lFileID, bool bDisableMerge)
        {
            long lDownloaded = 0;
            DalvoniaErrorCodes enumError = DalvoniaErrorCodes.Success;
            try
            {
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(sLink);
                oRequest.UserAgent = _userAgent;
                using (WebResponse oResponse = oRequest.GetResponse())
                using (Stream oStream = oResponse.GetResponseStream())
                using (FileStream oFile = new FileStream(sDestination, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[oSettings.StreamingBufferSize];
                    int nRead;
                    while ((nRead = oStream.Read(buffer, 0, buffer.Length)) > 0 && !bDownloadAbort)
                    {
                        oFile.Write(buffer, 0, nRead);
                        lDownloaded += nRead;
                        onlineObject_DownloadProgress(sDestination, lDownloaded, oResponse.ContentLength, 1, nRead, false);
                    }
                    if (bDownloadAbort)
                        enumError = DalvoniaErrorCodes.WebException;
                }
            }
            catch (Exception ex)
            {
                enumError = DalvoniaErrorCodes.WebException;
                if (ologger != null)
                    ologger.LogException("vDownloadFromLink " + sLink + " : " + ex.Message, ex);
            }
            onlineObject_DownloadComplete(sDestination, enumError == DalvoniaErrorCodes.Success, enumError, lDownloaded);
        }
    }
}
