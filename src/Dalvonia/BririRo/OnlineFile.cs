using System;
using System.Xml.Serialization;
using LanreNor;
using Dalvonia.Core.OCR.Languages;

namespace BririRo
{
    ///<summary>Class define online file object</summary>
    [Serializable]
    public class OnlineFile : IComparable
    {
        /// <summary>
        /// Initializes a new instance of the OnlineFile class.
        /// </summary>
        public OnlineFile()
        {
            // XmlSerializer builds instances through this public constructor. A deserialized file
            // therefore starts as PARCEL until a stored ArchiveType replaces it.
            ArchiveType = UploadArchiveType.PARCEL;
        }

        /// <value>File relative path according to the uploaded property</value>
        public string FileName
        {
            get { return sFileName; }
            set { sFileName = value; }
        }

        public bool IsRestore { get; set; }

        /// <value>File last modification date and time</value>
        public string ModificationDate
        {
            get { return this.sModificationDate; }
            set { this.sModificationDate = value; }
        }

        /// <value>absolute path to the file that will be uploaded </value>
        public string FileSource
        {
            get { return sFileSource; }
            set { sFileSource = value; }
        }

        public bool IsSQLDBBackup
        {
            get { return _isSQLDBBackup; }
            set { _isSQLDBBackup = value; }
        }

        /// <value>Identify if the file is a thmbnail or a normal file</value>
        public bool IsThumbnailFile
        {
            get { return bThumbnail; }
            set { bThumbnail = value; }
        }

        /// <value>Call back path on which the thumbnail will be uploaded </value>
        public string CallBackPath
        {
            get { return sCallBackPath; }
            set { sCallBackPath = value; }
        }

        /// <value>Relative offset in remote temp file</value>
        public long FileOffset
        {
            get { return nFileOffset; }
            set { nFileOffset = value; }
        }

        /// <value>The cost</value>
        public long FileCost
        {
            get { return lFileCost; }
            set { lFileCost = value; }
        }

        /// <value>Uncompressed size of the file</value>
        public long FileUnCompressedSize
        {
            get { return lFileUnCompressedSize; }
            set { lFileUnCompressedSize = value; }
        }

        /// <value>Compressed size of the file</value>
        public long FileCompressedSize
        {
            get { return lFileCompressedSize; }
            set { lFileCompressedSize = value; }
        }

        /// <value>see description on OLMAPIClient class</value>
        public bool DisableMerge
        {
            get { return bDisableMerge; }
            set { bDisableMerge = value; }
        }

        /// <value>File size in bytes</value>
        public long FileSize
        {
            get { return lFileSize; }
            set { lFileSize = value; }
        }

        /// <value>Relative path of the current uploaded file.
        /// The path is relative to the call on which the file is currently uploaded (set).
        /// </value>
        public string FileDestination
        {
            get { return sFileDestination; }
            set { sFileDestination = value; }
        }

        /// <value>May be filled by the application. Allow knowing the data id of a file after the upload. 
        /// the id must be unique. </value>
        public ulong FiledID
        {
            get { return lFiledID; }
            set { lFiledID = value; }
        }

        /// <value>The query that must be executed instead of uploading/downloading the data to the server.
        /// Note that this query will be executed after updating an existing file data.</value>
        public string SQLQuery
        {
            get { return sSQLQuery; }
            set { sSQLQuery = value; }
        }

        /// <value>The file hash of the small thumb</value>
        public string SmallThumbHash
        {
            get { return this.sSmallThumbHash; }
            set { this.sSmallThumbHash = value; }
        }
        public string LargeThumbHash
        {
            get { return this.sLargeThumbHash; }
            set { this.sLargeThumbHash = value; }
        }

        /// <value>the exif information as xml</value>
        public string ExifInfostringsAsXML
        {
            get { return this.sExifInfostringsAsXML; }
            set { this.sExifInfostringsAsXML = value; }
        }

        /// <value>Returns the file hash .
        /// </value>
        public string FileHash
        {
            get { return sFileHash; }
            set { sFileHash = value; }
        }

        /// <value>The CSE encrypted password.
        /// will return "" if the file is not a CSE backup Mode2
        /// </value>
        [XmlIgnore]
        public string CSEEncPWD
        {
            // XmlIgnore keeps this out of XML, so after an XML round trip it reads "". Under
            // [Serializable], binary serialization still carries the backing field.
            get { return sCSEEncPWD; }
            set { sCSEEncPWD = value; }
        }

        /// <value>The CSE GUID.
        /// will return "" if the file is not a CSE backup Mode2
        /// </value>
        [XmlIgnore]
        public string CSEGGUID
        {
            // Same as CSEEncPWD: left out of XML, but the field is kept by binary serialization.
            get { return sCSEGGUID; }
            set { sCSEGGUID = value; }
        }

        public UploadArchiveType ArchiveType { get; set; }

        /// <value>Returns the names of the sub files of the archive
        /// will return "" if the file is an SQLBackup db file or any other type of archive
        /// </value>
        public string SubFilesNames
        {
            get { return sSubFilesNames; }
            set { sSubFilesNames = value; }
        }

        public ulong FileFlags
        {
            get { return sFileFlags; }
            set { sFileFlags = value; }
        }

        public LanguagesEnum OCRLanguage
        {
            get { return ocrLanguage; }
            set { ocrLanguage = value; }
        }

        public int OCRPageCount
        {
            get { return ocrPageCount; }
            set { ocrPageCount = value; }
        }

        public DalvoniaDriveTypes DriveType
        {
            get { return _driveType; }
            set { _driveType = value; }
        }

        /// <value>The attributes of the file</value>
        public uint FilesAttributes
        {
            get { return nFilesAttributes; }
            set { nFilesAttributes = value; }
        }

        /// <value>Wether the file is a system file or not</value>
        public bool IsSystemFile
        {
            get { return bIsSystemFile; }
            set { bIsSystemFile = value; }
        }

        public OnlineAction OnlineAction
        {
            get { return enumOnlineAction; }
            set { enumOnlineAction = value; }
        }

        public OnlineFileStatus FileStatus
        {
            get { return enumFileStatus; }
            set { enumFileStatus = value; }
        }

        public long FileModifcationDate
        {
            get { return lFileModifcationDate; }
            set { lFileModifcationDate = value; }
        }

        public long FileCreationDate
        {
            get { return lFileCreationDate; }
            set { lFileCreationDate = value; }
        }

        public bool IsDalvoniaDataArchive
        {
            get { return bIsDalvoniaDataArchive; }
            set { bIsDalvoniaDataArchive = value; }
        }

        /// <summary>
        /// This starts as "" rather than null. So do the modification date, hash, sub-file and CSE
        /// strings; every other string field starts null until set.
        /// </summary>
        string _sMachineKey = string.Empty;

        /// <value>The machine key corresponding to this file</value>
        public string MachineKey
        {
            get { return _sMachineKey; }
            set { _sMachineKey = value; }
        }

        public string VSSPath
        {
            get { return sVsspath; }
            set { sVsspath = value; }
        }


        /// <summary>
        /// Orders by FileSize only, so files of equal size compare as 0. obj must be an OnlineFile:
        /// any other type throws InvalidCastException, and null throws NullReferenceException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            OnlineFile other = (OnlineFile)obj;

            int result = FileSize.CompareTo(other.FileSize);
            if (result == 0)
                result = FileSize.CompareTo(other.FileSize);
            return result;
        }

        string sFileName;
        string sModificationDate = String.Empty;
        string sFileSource;

        bool _isSQLDBBackup;

        bool bThumbnail;
        string sCallBackPath;
        long nFileOffset;
        long lFileCost;
        long lFileUnCompressedSize;
        long lFileCompressedSize;
        bool bDisableMerge;
        long lFileSize;
        string sFileDestination;
        ulong lFiledID;
        string sSQLQuery;
        string sSmallThumbHash;
        string sLargeThumbHash;
        string sExifInfostringsAsXML;
        string sFileHash = string.Empty;
        string sSubFilesNames = string.Empty;
        string sCSEEncPWD = string.Empty;
        string sCSEGGUID = string.Empty;
        ulong sFileFlags;
        LanguagesEnum ocrLanguage;
        int ocrPageCount;
        DalvoniaDriveTypes _driveType;

        uint nFilesAttributes;
        bool bIsSystemFile;
        OnlineAction enumOnlineAction;
        OnlineFileStatus enumFileStatus;
        long lFileModifcationDate;
        long lFileCreationDate;
        bool bIsDalvoniaDataArchive;
        string sVsspath;
    }
}
