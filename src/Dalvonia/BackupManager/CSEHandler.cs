/*
 * Keeps the records of client-side-encrypted files for one backup job and mirrors each one into an
 * SQLite signature database whose file name carries the HD GUID. vCreateNewGUID starts a job by
 * making a new GUID, clearing the list and opening or creating that database, so it has to run
 * before any record is added. vGenerateMetaDataForFile builds a CSEFile from a GSXML metadata file
 * or from a supplied OnlineFile. It passes the record to vAddToCSEFilesList, which keeps it in
 * memory and writes a row, and vUpdateFileIDFromServer later fills in the server ID by destination
 * path. vUploadSigXMLzToServer uploads a directory on a worker thread and raises
 * CSEFinializingCompleteEvent once the expected number of files has completed.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using LanreNor;
using Dalvonia.CommonTypes;
using BririRo;
using System.Threading;
using System.Data.SQLite;
using System.Data.Common;
namespace Dalvonia.BackupManager
{
    public class CSEHandler
    {
        /// <summary>
        /// Starts as a fresh GUID. vCreateNewGUID replaces it and vResetCSEJob clears it to empty;
        /// it becomes the suffix of the signature database file name.
        /// </summary>
        private string sHDGUID = System.Guid.NewGuid().ToString();

        /// <summary>
        /// A random GUID with its hyphens removed, so 32 hex characters; it is written into the
        /// CSEPWD element of the signature metadata.
        /// </summary>
        private string sSignutureXMLEncryPWD = System.Guid.NewGuid().ToString().Replace("-", "");
        /// <summary>
        /// Copied into every CSEFile that vGenerateMetaDataForFile builds; it stays empty until
        /// FilesEncryptionPWD is set.
        /// </summary>
        private string sFilesEncryptionPWD = string.Empty;
        /// <summary>
        /// The next value handed out by FileSequeceONHD; vResetCSEJob puts it back to 1.
        /// </summary>
        private long lFileONHDSequece = 1;

        /// <summary>
        /// The expected number of signature files, set by vUploadSigXMLzToServer before its thread
        /// starts.
        /// </summary>
        int nSigFilesCount = 0;
        /// <summary>
        /// A running total of completed signature uploads; it goes back to 0 once it matches
        /// nSigFilesCount.
        /// </summary>
        int nCompletedSigFilesCount = 0;
        /// <summary>
        /// In-memory records for the current job, searched by oGetOnlineInfoForCSEFile and cleared
        /// by vCreateNewGUID.
        /// </summary>
        List<CSEFile> lstCSFiles = new List<CSEFile>();

        /// <summary>
        /// Set by vCreateNewGUID to the database file path passed to vOpenConnection.
        /// </summary>
        string sSignutureDBFilePath = string.Empty;
        /// <summary>
        /// The single table name used by the create, insert and update statements.
        /// </summary>
        string sSigDBTableFIleName = "CESFiles";
        /// <summary>
        /// Opened by vOpenConnection and closed by vTerminateSigFileDB; every command in this class
        /// runs on it, so it is null until vCreateNewGUID has run.
        /// </summary>
        SQLiteConnection m_dbConn;

        public delegate void BackupManagerProgress(BackupProgressInfo oProgreesInfo);
        public virtual event BackupManagerProgress BackupManagerProgressEvent;

        public delegate void BackupManagerErrorOcurred(DalvoniaErrorCodes enumErroCode, String sErrorMessage);
        public virtual event BackupManagerErrorOcurred BackupManagerErrorOcurredEvent;

        public delegate void CSEFinializingComplete();
        /// <summary>
        /// Raised by oUploadOnlineHandler_UploadFilesCompleteEvent when the completed count reaches
        /// nSigFilesCount.
        /// </summary>
        public virtual event CSEFinializingComplete CSEFinializingCompleteEvent;

        public string HDGUID
        {
            get { return sHDGUID; }
            set { sHDGUID = value; }
        }
           

        public string SignutureXMLEncryPWD
        {
            get { return sSignutureXMLEncryPWD; }
            set { sSignutureXMLEncryPWD = value; }
        }

        public string FilesEncryptionPWD
        {
            get { return sFilesEncryptionPWD; }
            set { sFilesEncryptionPWD = value; }
        }

        /// <summary>
        /// The getter post-increments, so each read returns the current value and then advances it.
        /// After a reset the first read gives 1 and the second gives 2, and any read, even one made
        /// only for display, uses up a number.
        /// </summary>
        public long FileSequeceONHD
        {
            get { return this.lFileONHDSequece++; }
        }

        /// <summary>
        /// Starts a new job: a new GUID, an empty list and a connection to a database named after
        /// the new GUID.
        /// </summary>
        public void vCreateNewGUID()
        {
            sHDGUID = System.Guid.NewGuid().ToString();
            lstCSFiles.Clear();
       
            // For a GUID g the path is CESSignTemp + "\Signature.xml_" + g. The GUID is read
            // through the shared CoreStaticMembers.oCSHandler, which gives this same value when
            // this object is that instance.
            sSignutureDBFilePath = Settings.GetInstance()._DalvoniaPaths.CESSignTemp + "\\Signature.xml_" + CoreStaticMembers.oCSHandler.HDGUID;
            // If the file does not exist yet, vOpenConnection also creates the CESFiles table in
            // it.
            vOpenConnection(sSignutureDBFilePath);
            
        }

        public void vGenerateCompleteSigXML(string sXMLFilePath, string sSigXMLGUID)
        {
            // The database connection is closed before the file is processed, so no more rows can
            // be added after this point until vCreateNewGUID opens a new one.
            vTerminateSigFileDB();
            // The GSXML metadata is written only when bEncryptSigXMLFile reports success.
            if (bEncryptSigXMLFile(sXMLFilePath))
                bGenerateMetaDataForSignitureXMLFile(sXMLFilePath, sSigXMLGUID);
        }

        public void vUploadSigXMLzToServer(string sSigXMLFilesDir, int nSigXMLFilesCount)
        {
            // The expected count is stored before the thread starts, so the completion handler
            // always compares against this call's value.
            nSigFilesCount = nSigXMLFilesCount;
            // The upload runs on a new thread and this method returns at once; completion is
            // reported only through CSEFinializingCompleteEvent.
            Thread oThread = new Thread(delegate() { vSendSignXMLtoServer(sSigXMLFilesDir); });
            oThread.Start();
        }

        private bool bEncryptSigXMLFile(string sXMLFilePath)
        {
            return false;
        }

        /// <summary>
        /// Builds an OnlineApi/GSXml document that describes the encrypted copy (path + "_Enc") of
        /// the given file and saves it as path + "_Enc.gsxml". Any exception is logged and gives
        /// false.
        /// </summary>
        private bool bGenerateMetaDataForSignitureXMLFile(string sXMLFilePath, string sSigXMLGUID)
        {
            try
            {
                FileFlags fileFlags = new FileFlags();
                XmlDocument objXmlDOC = new XmlDocument();
                //XML Declaration
                XmlNode declarationNode = objXmlDOC.CreateXmlDeclaration("1.0", "utf-8", null);
                objXmlDOC.AppendChild(declarationNode);

                XmlElement objXmlMainElement = objXmlDOC.CreateElement("OnlineApi");
                objXmlDOC.AppendChild(objXmlMainElement);

                XmlElement objXmlSub = objXmlDOC.CreateElement("GSXml");
                objXmlMainElement.AppendChild(objXmlSub);

                XmlElement SourcePath = null;
                SourcePath = objXmlDOC.CreateElement("SourcePath");
                // The same "_Enc" path is used as both SourcePath and CallbackPath.
                string FilePathValue = sXMLFilePath + "_Enc";
                SourcePath.InnerText = FilePathValue;
                objXmlSub.AppendChild(SourcePath);

                XmlElement DestinationPath = objXmlDOC.CreateElement("DestinationPath");
                // Backslashes become slashes and colons are dropped, so C:\Sig\a.xml becomes
                // C/Sig/a.xml; vUpdateFileIDFromServer derives its match key the same way.
                DestinationPath.InnerText = sXMLFilePath.Replace(@"\", @"/").Replace(":", "");
                objXmlSub.AppendChild(DestinationPath);

                XmlElement IsSystemFile = objXmlDOC.CreateElement("IsSystemFile");   //<IsSystemFile>false</IsSystemFile>
                IsSystemFile.InnerText = "True";
                objXmlSub.AppendChild(IsSystemFile);

                XmlElement IsThumbnail = objXmlDOC.CreateElement("IsThumbnail"); //<IsThumbnail>true</IsThumbnail>
                IsThumbnail.InnerText = "False";
                objXmlSub.AppendChild(IsThumbnail);

                // Sizes, dates and attributes are taken from the unencrypted file. If that file is
                // missing, reading Length throws FileNotFoundException, the catch logs it and the
                // method returns false.
                FileInfo oFileInfo = new FileInfo(sXMLFilePath);

                XmlElement UploadSize = objXmlDOC.CreateElement("UploadSize");   //<UploadSize>25289965</UploadSize>
                UploadSize.InnerText = oFileInfo.Length.ToString();
                objXmlSub.AppendChild(UploadSize);

                XmlElement FileCost = objXmlDOC.CreateElement("FileCost");    //<FileCost>335535</FileCost>
                FileCost.InnerText = "0";
                objXmlSub.AppendChild(FileCost);

                XmlElement UncompressedSize = objXmlDOC.CreateElement("UncompressedSize"); // <UncompressedSize>33553453</UncompressedSize>
                UncompressedSize.InnerText = "0";
                objXmlSub.AppendChild(UncompressedSize);

                XmlNode DisableMerge = objXmlDOC.CreateElement("DisableMerge");
                DisableMerge.InnerText = "True";
                objXmlSub.AppendChild(DisableMerge);

                XmlElement FileHash = objXmlDOC.CreateElement("FileHash");
                FileHash.InnerText = string.Empty;
                objXmlSub.AppendChild(FileHash);

                XmlElement FileModificationDate = objXmlDOC.CreateElement("FileModificationDate");  //<FileModificationDate>633266246446182370</FileModificationDate>
                // ToFileTimeUtc gives an integer count of 100-nanosecond ticks since 1601, which
                // vGenerateMetaDataForFile reads back with Convert.ToInt64.
                FileModificationDate.InnerText = oFileInfo.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                objXmlSub.AppendChild(FileModificationDate);

                XmlElement FileCreationDate = objXmlDOC.CreateElement("FileCreationDate");  //<FileCreationDate>633266246446182370</FileCreationDate>
                FileCreationDate.InnerText = oFileInfo.CreationTimeUtc.ToFileTimeUtc().ToString();
                objXmlSub.AppendChild(FileCreationDate);

                XmlElement FileAttributes = objXmlDOC.CreateElement("FileAttributes");  //<FileAttributes>33</FileAttributes>
                // The FileAttributes flags are written as their integer value; ReadOnly plus
                // Archive, for example, gives 33.
                FileAttributes.InnerText = Convert.ToInt32(oFileInfo.Attributes).ToString();
                objXmlSub.AppendChild(FileAttributes);

                XmlElement CallbackPath = objXmlDOC.CreateElement("CallbackPath");
                CallbackPath.InnerText = FilePathValue;
                objXmlSub.AppendChild(CallbackPath);

                XmlElement CSEPWD = objXmlDOC.CreateElement("CSEPWD");
                // This instance's signature password, not the per-file password in
                // sFilesEncryptionPWD.
                CSEPWD.InnerText = sSignutureXMLEncryPWD;
                objXmlSub.AppendChild(CSEPWD);

                XmlElement CSEGUID = objXmlDOC.CreateElement("CSEGUID");
                CSEGUID.InnerText = sSigXMLGUID;
                objXmlSub.AppendChild(CSEGUID);

                XmlElement Flags = objXmlDOC.CreateElement("Flags");
                // The value comes from a newly constructed FileFlags and is also logged just
                // below.
                Flags.InnerText = fileFlags.Flags.ToString();
                objXmlSub.AppendChild(Flags);

                CoreStaticMembers.ologger.LogToFile(String.Format("Flags for file: {0} = {1}", FilePathValue, Flags.InnerText));

                // For C:\Sig\a.xml the output file is C:\Sig\a.xml_Enc.gsxml.
                Settings.SaveXml(objXmlDOC, sXMLFilePath + "_Enc.gsxml");

                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + sXMLFilePath + ex.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);
                return false;
            }
        }

        /// <summary>
        /// Runs on the thread started by vUploadSigXMLzToServer. All four handlers are attached
        /// before vSendOnlineHandlerRequest so that no event is raised before a subscriber exists.
        /// </summary>
        private void vSendSignXMLtoServer(string sGUIDPath)
        {
            // CultureInfo with an empty name is the invariant culture, so numbers and dates that
            // this thread formats do not depend on the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
            Upload oUploadOnlineHandler = new Upload(false, true, sGUIDPath);
            oUploadOnlineHandler.OnlineHandlerErrorEvent += new OnlineHandlerBase.OnlineHandlerError(oUploadOnlineHandler_OnlineHandlerError);
            oUploadOnlineHandler.OnlineHandlerActionProgressEvent += new OnlineHandlerBase.OnlineHandlerActionProgress(oUploadOnlineHandler_OnlineHandlerActionProgress);
            oUploadOnlineHandler.UploadFilesCompleteEvent += new OnlineHandlerBase.UploadFilesCompleteDelegate(oUploadOnlineHandler_UploadFilesCompleteEvent);
            oUploadOnlineHandler.RemoveDeletedItemEvent += new SharedEvents.RemoveItemDelegate(OUploadOnlineHandler_RemoveDeletedItemEvent);
            oUploadOnlineHandler.vSendOnlineHandlerRequest(new MachineInfo());
        }

        /// <summary>
        /// Subscribed in vSendSignXMLtoServer; it takes no action on the reported path and GUID.
        /// </summary>
        private void OUploadOnlineHandler_RemoveDeletedItemEvent(string filePath, string guid)
        {

        }

        /// <summary>
        /// Each call adds its batch size to the running total, and the finishing event fires only
        /// on exact equality. With nSigFilesCount 3, a batch of 2 brings the total to 2 and a batch
        /// of 1 brings it to 3, which resets the counter and raises CSEFinializingCompleteEvent.
        /// </summary>
        void oUploadOnlineHandler_UploadFilesCompleteEvent(UploadedFileInfo[] filesName, DalvoniaErrorCodes[] errorCode)
        {
            foreach (UploadedFileInfo file in filesName)
            {
                CoreStaticMembers.ologger.LogToFile("Upload Sig.xml file completed for the file : " + file.sFileName, JalteTra.LogActionStatus.Failed,  JalteTra.LogActionType.Start);
            }

            nCompletedSigFilesCount += filesName.Length;

            if (nCompletedSigFilesCount == nSigFilesCount)
            {
                CoreStaticMembers.ologger.LogToFile("Sending  CSEFinializingCompleteEvent to Backup Manager ", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Start);
                // The counter is reset before the event is raised, so a new upload round starts
                // counting from 0.
                nCompletedSigFilesCount = 0;
                this.CSEFinializingCompleteEvent();
            }
        }

        /// <summary>
        /// Subscribed so that progress events from the upload handler have a target; nothing is
        /// forwarded.
        /// </summary>
        void oUploadOnlineHandler_OnlineHandlerActionProgress(BackupProgressInfo oProgressInfo)
        {
        }

        /// <summary>
        /// Errors from the upload handler are received here and not passed on to
        /// BackupManagerErrorOcurredEvent.
        /// </summary>
        void oUploadOnlineHandler_OnlineHandlerError(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {
        }

        /// <summary>
        /// The list and the database are updated together, and a duplicate record is appended to
        /// the list again.
        /// </summary>
        public void vAddToCSEFilesList(CSEFile oCSEFile)
        {
            lstCSFiles.Add(oCSEFile);
            vSaveCSItemtoSigXML(oCSEFile);

        }

        /// <summary>
        /// Clears only the GUID and the sequence counter; the list and the open connection stay as
        /// they are until vCreateNewGUID runs.
        /// </summary>
        public void vResetCSEJob()
        {
            sHDGUID = string.Empty;
            lFileONHDSequece = 1;
        }

        /// <summary>
        /// Compares lower-cased paths, so C:\A.txt matches c:\a.txt. List.Find returns the first
        /// match or null when there is none, and an exception such as a null argument is logged and
        /// also gives null.
        /// </summary>
        public CSEFile oGetOnlineInfoForCSEFile(string sFilePath)
        {
            try
            {
                return lstCSFiles.Find(delegate(CSEFile file) { return file.sOriginalFilePath.ToLower() == sFilePath.ToLower(); });
            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogToFile(" CSEHandler --- oGetOnlineInfoForCSEFile Exeption while searching for online File " + exc.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);
                return null;
            }
        }

        /// <summary>
        /// Returns without doing anything when the metadata file is missing and no OnlineFile is
        /// supplied. When an OnlineFile is supplied, the GSXML is not read at all, even if the file
        /// exists.
        /// </summary>
        public void vGenerateMetaDataForFile(string sMetaDataFilePath, string sEncyptedFileHash, long lFileSequeceNo, string sOriginalFilePath, string sFileIDFromServer, OnlineFile oParamOnlineFile = null)
        {
            if (!File.Exists(sMetaDataFilePath) && oParamOnlineFile == null)
                return;
            try
            {
                OnlineFile oOnlineFile = new OnlineFile();
                if (oParamOnlineFile == null)
                {
                    #region Reading From GSXML
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(sMetaDataFilePath);

                    // A missing DestinationPath node throws NullReferenceException, which the
                    // outer catch logs, and no record is added.
                    string sDestinationPath = xmlDocument.SelectSingleNode("OnlineApi/GSXml/DestinationPath").InnerText.Trim().Replace(":", string.Empty);
                    oOnlineFile.FileDestination = sDestinationPath;
                    XmlNode oUploadSizeNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/UploadSize");
                    // When UploadSize is missing, the size is taken from FileInfo on
                    // oOnlineFile.FileName.
                    oOnlineFile.FileSize = oUploadSizeNode == null ? new FileInfo(oOnlineFile.FileName).Length : Convert.ToInt64(oUploadSizeNode.InnerText.Trim().ToLower());
                    XmlNode oUncompressedSizeNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/UncompressedSize");
                    oOnlineFile.FileUnCompressedSize = oUncompressedSizeNode == null ? 0 : Convert.ToInt64(oUncompressedSizeNode.InnerText.Trim().ToLower());
                    XmlNode oCompressedSizeNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/CompressedSize");
                    oOnlineFile.FileCompressedSize = oCompressedSizeNode == null ? new FileInfo(oOnlineFile.FileName).Length : Convert.ToInt64(oCompressedSizeNode.InnerText.Trim().ToLower());
                    XmlNode oFileCostNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/FileCost");
                    oOnlineFile.FileCost = oFileCostNode == null ? 0 : Convert.ToInt64(oFileCostNode.InnerText.Trim().ToLower());
                    XmlNode oIsSystemFileNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/IsSystemFile");
                    // Convert.ToBoolean ignores case, so the "True" written by the generator
                    // parses. A missing node gives false, while unparsable text throws and drops
                    // the whole record.
                    oOnlineFile.IsSystemFile = oIsSystemFileNode != null && Convert.ToBoolean(oIsSystemFileNode.InnerText.Trim().ToLower());
                    XmlNode oFileHashNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/FileHash");
                    oOnlineFile.FileHash = oFileHashNode == null ? string.Empty : (string.IsNullOrEmpty(oFileHashNode.InnerText) ? string.Empty : oFileHashNode.InnerText.Trim());
                    XmlNode oFileAttributesNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/FileAttributes");
                    // The attributes are parsed as a signed int and then cast to uint.
                    oOnlineFile.FilesAttributes = (uint)(oFileAttributesNode == null ? 0 : Convert.ToInt32(oFileAttributesNode.InnerText.Trim()));
                    XmlNode oFileFlagsNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/Flags");
                    oOnlineFile.FileFlags = oFileFlagsNode == null ? 0 : Convert.ToUInt64(oFileFlagsNode.InnerText.Trim());

                    // Every record read from GSXML starts at offset 0, marked for backup.
                    oOnlineFile.FileOffset = 0;
                    oOnlineFile.FileStatus = OnlineFileStatus.ToBackup;
                    oOnlineFile.OnlineAction = BririRo.OnlineAction.Backup;

                    XmlNode oFileModifiacationNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/FileModificationDate");
                    oOnlineFile.FileModifcationDate = oFileModifiacationNode == null ? 0 : Convert.ToInt64(oFileModifiacationNode.InnerText.Trim().ToLower());

                    XmlNode oFileCreationNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/FileCreationDate");
                    oOnlineFile.FileCreationDate = oFileCreationNode == null ? 0 : Convert.ToInt64(oFileCreationNode.InnerText.Trim().ToLower());

                    XmlNode oIsThumbnail = xmlDocument.SelectSingleNode("OnlineApi/GSXml/IsThumbnail");
                    oOnlineFile.IsThumbnailFile = oIsThumbnail != null && Convert.ToBoolean(oIsThumbnail.InnerText.Trim());
                    XmlNode oIsSQLBackup = xmlDocument.SelectSingleNode("OnlineApi/GSXml/IsSQLBackup");
                    oOnlineFile.IsSQLDBBackup = oIsSQLBackup != null && Convert.ToBoolean(oIsSQLBackup.InnerText.Trim());
                    XmlNode oSmallThumbHash = xmlDocument.SelectSingleNode("OnlineApi/GSXml/SmallThumbHash");
                    oOnlineFile.SmallThumbHash = oSmallThumbHash == null ? string.Empty : oSmallThumbHash.InnerText.Trim();
                    XmlNode oLargeThumbHash = xmlDocument.SelectSingleNode("OnlineApi/GSXml/LargeThumbHash");
                    oOnlineFile.LargeThumbHash = oLargeThumbHash == null ? string.Empty : oLargeThumbHash.InnerText.Trim();

                    XmlNode oExifDataNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/ExifData");
                    // OuterXml keeps the ExifData element itself as well as its children.
                    oOnlineFile.ExifInfostringsAsXML = oExifDataNode == null ? string.Empty : oExifDataNode.OuterXml.Trim();

                    XmlNode oCSEGUIDNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/CSEGUID");
                    oOnlineFile.CSEGGUID = oCSEGUIDNode == null ? string.Empty : oCSEGUIDNode.InnerText.Trim();

                    XmlNode oCSEPWDNode = xmlDocument.SelectSingleNode("OnlineApi/GSXml/CSEPWD");
                    oOnlineFile.CSEEncPWD = oCSEPWDNode == null ? string.Empty : oCSEPWDNode.InnerText.Trim();
                    #endregion
                }
                CSEFile oCSEFile = new CSEFile();
                // A supplied OnlineFile is used as it is, and the freshly built one is used only
                // when the XML was read.
                oCSEFile.OnlineFile = oParamOnlineFile == null ? oOnlineFile : oParamOnlineFile;
                oCSEFile.sOriginalFilePath = sOriginalFilePath;
                oCSEFile.sCSEHash = sEncyptedFileHash;
                // The per-file password comes from this instance's field, not from the CSEPWD
                // element in the GSXML.
                oCSEFile.sFileEncryptionPWD = sFilesEncryptionPWD;
                oCSEFile.lFileSequeceNumber = lFileSequeceNo;
                oCSEFile.sFileIDFromServer = sFileIDFromServer;
                // The record is handed to the shared CoreStaticMembers.oCSHandler, which may be a
                // different object from this one.
                Dalvonia.CommonTypes.CoreStaticMembers.oCSHandler.vAddToCSEFilesList(oCSEFile);
            }
            catch (Exception exc)
            {
                // Any failure while reading or parsing is logged, and nothing is added to the list
                // or the database.
                CoreStaticMembers.ologger.LogToFile("Exception while Reading GSXMl for file: " + sMetaDataFilePath + exc.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);

            }
        }

        /// <summary>
        /// SQLite errors are caught by the inner handler and all other exceptions, such as a null
        /// OnlineFile, by the outer one. Both only log, so the record stays in lstCSFiles even when
        /// no row is written.
        /// </summary>
        private void vSaveCSItemtoSigXML(CSEFile oCSEFile)
        {
            try
            {
                CoreStaticMembers.ologger.LogToFile("Saving file to Sig .xml , File Path  : " + sSignutureDBFilePath, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);

                try
                {
                    // The values are positional and must follow the column order in
                    // vCreateSigTable, although parameters bind by name so the AddWithValue order
                    // does not matter. The table has no key or unique column, so insert or replace
                    // adds a new row on each call.
                    String query = String.Format(@"insert or replace into {0} values(@FileHash,@lFileSequeceNumber,@sCSEHash,@sFileEncryptionPWD ,@FileFlags, @FileModifcationDate,@FileCreationDate,@FileUnCompressedSize , @FileCompressedSize , @FileDestination ,@FileIDFromServer)", sSigDBTableFIleName);
                    SQLiteCommand cmd = new SQLiteCommand(query, m_dbConn);

                    cmd.Parameters.AddWithValue("@FileFlags", oCSEFile.OnlineFile.FileFlags);
                    cmd.Parameters.AddWithValue("@FileDestination", oCSEFile.OnlineFile.FileDestination);
                    cmd.Parameters.AddWithValue("@FileUnCompressedSize", oCSEFile.OnlineFile.FileUnCompressedSize);
                    cmd.Parameters.AddWithValue("@FileCompressedSize", oCSEFile.OnlineFile.FileCompressedSize);
                    cmd.Parameters.AddWithValue("@FileModifcationDate", oCSEFile.OnlineFile.FileModifcationDate);
                    cmd.Parameters.AddWithValue("@FileCreationDate", oCSEFile.OnlineFile.FileCreationDate);
                    cmd.Parameters.AddWithValue("@sCSEHash", oCSEFile.sCSEHash);
                    cmd.Parameters.AddWithValue("@lFileSequeceNumber", oCSEFile.lFileSequeceNumber);
                    cmd.Parameters.AddWithValue("@sFileEncryptionPWD", oCSEFile.sFileEncryptionPWD);
                    cmd.Parameters.AddWithValue("@FileHash", oCSEFile.OnlineFile.FileHash);
                    cmd.Parameters.AddWithValue("@FileIDFromServer", oCSEFile.sFileIDFromServer);
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException sqlEx)
                {
                    CoreStaticMembers.ologger.LogToFile("DBVersioningManager --- AddItem Exception ::: " + sqlEx.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);

                }


            }
            catch (Exception exc)
            {
                CoreStaticMembers.ologger.LogToFile("Exception while saving Signature file: Ex.Message : " + exc.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);
            }
        }

        /// <summary>
        /// Updates the database only, not the matching CSEFile in lstCSFiles. The start and end of
        /// the update are logged whether or not it succeeds.
        /// </summary>
        public void vUpdateFileIDFromServer(string sFileIDFromServer, string sOrigianlFilePath)
        {
            CoreStaticMembers.ologger.LogToFile(" BEGIN Updating FileID for the file : " + sOrigianlFilePath, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Start);
            // Builds the same form as DestinationPath: C:\Docs\a.txt becomes C/Docs/a.txt.
            string sFileDestination = sOrigianlFilePath.Replace("\\", @"/").Replace(":", "");
            try
            {
                // Every row whose FileDestination matches is updated, and a path with no match
                // changes nothing and raises no error. The comparison is case-sensitive under
                // SQLite's default collation.
                String query = String.Format(@"UPDATE {0} SET FileIDFromServer = @FileIDFromServer  where FileDestination = @FileDestination", sSigDBTableFIleName);
                SQLiteCommand cmd = new SQLiteCommand(query, m_dbConn);

                cmd.Parameters.AddWithValue("@FileIDFromServer", sFileIDFromServer);
                cmd.Parameters.AddWithValue("@FileDestination", sFileDestination);


                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException sqlEx)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler  --- vUpdateFileIDFromServer Exception ::: " + sqlEx.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);
            }
            finally
            {
                CoreStaticMembers.ologger.LogToFile(" END Updating FileID for the file : " + sOrigianlFilePath, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Start);
            }
        }

        /// <summary>
        /// Existence is checked before Open, because opening creates an empty file; the table is
        /// created only for a database that was new. Only SQLiteException is caught, so other
        /// failures reach the caller.
        /// </summary>
        void vOpenConnection(string sDBFileName)
        {
            bool bDatabaseExists = false;
            SQLiteConnectionStringBuilder oConnectionString = new SQLiteConnectionStringBuilder();
            oConnectionString.Add("Data Source", sDBFileName);
            if (File.Exists(sDBFileName))
            {
                bDatabaseExists = true;
            }
            try
            {
                m_dbConn = new SQLiteConnection(oConnectionString.ConnectionString);
                m_dbConn.Open();
                if (!bDatabaseExists)
                {
                    vCreateSigTable(sSigDBTableFIleName);
                }
            }
            catch (SQLiteException sqlEx)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler --- vOpenConnection Exception ::: " + sqlEx.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);
            }
        }

        /// <summary>
        /// Expects vCreateNewGUID to have run first, because only SQLiteException is caught, not a
        /// failure from a connection that was never opened.
        /// </summary>
        public void vTerminateSigFileDB()
        {
            CoreStaticMembers.ologger.LogToFile("CESHandler --- Terminating vTerminateSigFileDB", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);
            try
            {
                m_dbConn.Close();
            }
            catch (SQLiteException sqlEx)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler --- Terminating vTerminateSigFileDB Exception ::: " + sqlEx.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Exception);
            }
        }

        /// <summary>
        /// The date columns have TEXT affinity, so the long values bound in vSaveCSItemtoSigXML are
        /// stored as text; IF NOT EXISTS makes a repeated call harmless.
        /// </summary>
        bool vCreateSigTable(string sTableName)
        {
            CoreStaticMembers.ologger.LogToFile("CESHandler --- CreateSigTable", JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Start);
            try
            {
                DbCommand cmdMain = new SQLiteCommand(m_dbConn);
                string createSQL = string.Format("CREATE TABLE IF NOT EXISTS {0} ( FileHash TEXT ,lFileSequeceNumber INTEGER , sCSEHash TEXT , sFileEncryptionPWD TEXT ,FileFlags INTEGER , FileModifcationDate TEXT, FileCreationDate TEXT,FileUnCompressedSize INTEGER , FileCompressedSize INTEGER , FileDestination TEXT ,FileIDFromServer TEXT )", sTableName);
                cmdMain.CommandText = createSQL;
                cmdMain.ExecuteNonQuery();
                return true;
            }
            catch (SQLiteException sqlEx)
            {
                CoreStaticMembers.ologger.LogToFile("CESHandler --- CreateSigTable excpetion Msg ::: " + sqlEx.Message, JalteTra.LogActionStatus.Failed, JalteTra.LogActionType.Start);
                return false;
            }
        }

    }
}
