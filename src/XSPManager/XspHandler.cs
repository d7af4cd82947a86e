using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Dalvonia;
using JalteTra;
using LanreNor;

namespace Timeline.Online
{
    /// <summary>
    /// Base of the XSP storage plugin: reads the plugin settings, holds the helpers the XSPManager pieces share
    /// (password hash, time stamp, headers, serialization) and adapts the calls of the online manager
    /// (OnlineHandlerBase) to the XSPManager methods, which take the connection values as arguments.
    /// The server authenticates a request by the Email, TimeStamp and Password headers, where
    /// Password = SH1(email, password, timeStamp) = hex SHA1 of (lower-case email + hex SHA1 of the password + timeStamp).
    /// </summary>
    public abstract class XspHandler : OnlineHandlerBase
    {
        public enum ERequestType { norm = 0 }

        protected const ulong ocrFlag = 0x4000000uL;

        public class ErrorInfo
        {
            public DalvoniaErrorCodes enumErrorCode;
            public string sErrorMessage;
            public GSFile gsfFile;

            public ErrorInfo(DalvoniaErrorCodes errorCode, string errorMessage, GSFile file)
            {
                enumErrorCode = errorCode;
                sErrorMessage = errorMessage;
                gsfFile = file;
            }
        }

        protected Logger _logger;
        protected string _ServerPageName;
        protected string _UserName;
        protected string _Password;
        protected string _GUID;
        protected string _MachineName;
        protected string _SystemAccount;
        protected int _ChunkSize = 1024 * 1024;
        protected int _BufferSize = 16 * 1024;
        protected int _MaxFilesToUpload = 100;
        protected string _TempFolder = Path.GetTempPath();
        protected int _maxNumberToTry = 3;
        protected int _BuildNumber = typeof(XspHandler).Assembly.GetName().Version.Build;
        protected string _userAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/40.0.2214.111 Safari/537.36";
        protected volatile bool _abortSignal;
        public static volatile bool _bPause;
        private static long _nTimeDifference = long.MinValue;

        protected XspHandler(LogSettings oLogSettings)
        {
            _logger = new Logger("XSPManager", oLogSettings);
        }

        #region settings
        public override void SetSettings(string sPluginSettings)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sPluginSettings);
            XmlNode xClient = xDoc.DocumentElement;
            _ServerPageName = sNodeText(xClient, "ServerPageName", _ServerPageName);
            _UserName = sNodeText(xClient, "Username", _UserName);
            _Password = sNodeText(xClient, "Password", _Password);
            _GUID = sNodeText(xClient, "GUID", _GUID);
            _MachineName = sNodeText(xClient, "MachineName", _MachineName);
            _SystemAccount = sNodeText(xClient, "SystemAccount", _SystemAccount);
            _ChunkSize = Convert.ToInt32(sNodeText(xClient, "ChunkSize", _ChunkSize.ToString()));
            _BufferSize = Convert.ToInt32(sNodeText(xClient, "BufferSize", _BufferSize.ToString()));
            _MaxFilesToUpload = Convert.ToInt32(sNodeText(xClient, "MaxFilesToUpload", _MaxFilesToUpload.ToString()));
            _TempFolder = sNodeText(xClient, "TempDirPath", _TempFolder);
        }

        private static string sNodeText(XmlNode xParent, string sName, string sDefault)
        {
            XmlNode xNode = xParent.SelectSingleNode(sName);
            return (xNode == null || xNode.InnerText.Trim() == string.Empty) ? sDefault : xNode.InnerText.Trim();
        }
        #endregion

        #region helpers of the XSPManager pieces
        public static string SH1(string userName, string password, string timeStamp, bool bPasswordHashed)
        {
            string sPasswordHash = bPasswordHashed ? password : sHexSHA1(password ?? string.Empty);
            return sHexSHA1((userName ?? string.Empty).ToLowerInvariant() + sPasswordHash + timeStamp);
        }

        private static string sHexSHA1(string sText)
        {
            using (SHA1 oSHA1 = SHA1.Create())
            {
                return BitConverter.ToString(oSHA1.ComputeHash(Encoding.UTF8.GetBytes(sText))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>UTC time in seconds since 1970, corrected by the difference the server reported.</summary>
        public string GetTimeStamp()
        {
            if (_nTimeDifference == long.MinValue)
            {
                string sPath = Path.Combine(_TempFolder, "TimeDifference.dat");
                _nTimeDifference = File.Exists(sPath) ? Convert.ToInt64(File.ReadAllText(sPath).Trim()) : 0;
            }
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds + _nTimeDifference).ToString();
        }

        /// <summary>Applies the server's TimeDifference (seconds) to the next time stamps and keeps it in the temp folder.</summary>
        public void FixTimeStamp(string sTimeDifference, string sTempFolder)
        {
            long nDifference;
            if (!long.TryParse(sTimeDifference, out nDifference))
                return;
            _nTimeDifference = nDifference;
            try
            {
                File.WriteAllText(Path.Combine(sTempFolder, "TimeDifference.dat"), nDifference.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogException("FixTimeStamp: " + ex.Message, ex);
            }
        }

        public static int GetRequestTimeout(int nChunkSize = 0)
        {
            return 100000 + nChunkSize / 10;
        }

        protected int GetRequestTimeout(long nChunkSize)
        {
            return GetRequestTimeout((int)nChunkSize);
        }

        protected static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>Raises the machine status the server sent in the response headers.</summary>
        public void ParseMachineInfo(WebHeaderCollection headers)
        {
            if (headers["IsMachinePaused"] == null && headers["IsMachineUpdate"] == null && headers["IspolicyUpdate"] == null)
                return;
            MachineStatusInfo oInfo = new MachineStatusInfo();
            oInfo.IsMachinePaused = Convert.ToBoolean(headers["IsMachinePaused"] ?? "False");
            oInfo.IsMachineUpdate = Convert.ToBoolean(headers["IsMachineUpdate"] ?? "False");
            oInfo.IspolicyUpdate = Convert.ToBoolean(headers["IspolicyUpdate"] ?? "False");
            MachineStatusInfoInner(oInfo);
        }

        public void LogHeaders(WebHeaderCollection headers)
        {
            foreach (string sKey in headers.AllKeys)
                _logger.LogToFile("     Header " + sKey + ": " + headers[sKey]);
        }

        public string sEncodeBase64(string sText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText ?? string.Empty));
        }

        /// <summary>A path with '/' separators in this platform's form.</summary>
        public string LinuxToWindows(string sPath)
        {
            return sPath == null ? null : sPath.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>A server (Windows) path with '/' separators.</summary>
        public string WindowsToLinux(string sPath)
        {
            return sPath == null ? null : sPath.Replace('\\', '/');
        }

        public byte[] ConvFileToByte(string sPath)
        {
            return File.ReadAllBytes(sPath);
        }

        /// <summary>
        /// The files list of an upload or a de-duplication check. Files whose local source is gone are left out
        /// and their path hashes returned in deletedAccessPaths.
        /// </summary>
        public string ManualSerialization(GSFile[] files, out List<ulong> deletedAccessPaths)
        {
            deletedAccessPaths = new List<ulong>();
            StringBuilder sb = new StringBuilder("<Files>");
            foreach (GSFile f in files)
            {
                if (!string.IsNullOrEmpty(f.sCallBackPath) && !f.IsThumbnail && !File.Exists(f.sCallBackPath) && !Directory.Exists(f.sCallBackPath))
                {
                    deletedAccessPaths.Add(Platform.ComputeHashEx(f.sCallBackPath));
                    continue;
                }
                sb.Append("<File>");
                sb.Append(sXmlElement("Path", sEncodeBase64(f.fileDestination)));
                sb.Append(sXmlElement("Size", f.fileSize.ToString()));
                sb.Append(sXmlElement("FileHash", f.fileHash));
                sb.Append(sXmlElement("FileCost", f.fileCost.ToString()));
                sb.Append(sXmlElement("CompressedSize", f.fileCompressedSize.ToString()));
                sb.Append(sXmlElement("UnCompressedSize", f.fileUnCompressedSize.ToString()));
                sb.Append(sXmlElement("MDate", f.lModificationDate.ToString()));
                sb.Append(sXmlElement("CDate", f.lCreationDate.ToString()));
                sb.Append(sXmlElement("Flags", f.nFileFlags.ToString()));
                sb.Append(sXmlElement("Attributes", f.nFilesAttributes.ToString()));
                sb.Append(sXmlElement("IsThumbnail", f.IsThumbnail.ToString()));
                sb.Append(sXmlElement("SmallThumbHash", f.smallThumbHash));
                sb.Append(sXmlElement("LargeThumbHash", f.largeThumbHash));
                sb.Append("</File>");
            }
            return sb.Append("</Files>").ToString();
        }

        /// <summary>The descriptors of a DownloadMultipleFile answer: Files/File with fileDestination, fileSize, offset, errorCode.</summary>
        public GSFile[] DeserializeGSFiles(string sXml)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sXml);
            List<GSFile> files = new List<GSFile>();
            foreach (XmlNode xFile in xDoc.GetElementsByTagName("File"))
            {
                GSFile f = new GSFile(null, xFile["fileDestination"].InnerText, Convert.ToInt64(xFile["fileSize"].InnerText));
                f.offset = Convert.ToInt64(xFile["offset"].InnerText);
                f.errorCode = (DalvoniaErrorCodes)Convert.ToInt32(xFile["errorCode"].InnerText);
                files.Add(f);
            }
            return files.ToArray();
        }

        /// <summary>The folders list of a NewFolder request.</summary>
        public string ManualSerializationFolders(GSFile[] folders)
        {
            StringBuilder sb = new StringBuilder("<Folders>");
            foreach (GSFile f in folders)
                sb.Append(sXmlElement("Folder", sEncodeBase64(f.fileDestination)));
            return sb.Append("</Folders>").ToString();
        }

        private static string sXmlElement(string sName, string sValue)
        {
            return "<" + sName + "><![CDATA[" + sValue + "]]></" + sName + ">";
        }
        #endregion

        #region the online manager's calls
        public override void Upload(GSFile file)
        {
            _abortSignal = false;
            vUploadFile(file);
        }

        public override void Upload(GSFile[] files)
        {
            vUploadFiles(files);
        }

        public override void Delete(string fileName, string fileHash, long fileCost, long fileCompressedSize, long fileUnCompressedSize)
        {
            Delete(new List<string> { fileName }, new[] { fileHash }, new[] { fileCost }, new[] { fileCompressedSize }, new[] { fileUnCompressedSize });
        }

        public override void Delete(List<string> filesNames, string[] filesHash, long[] filesCost, long[] filesCompressedSize, long[] filesUnCompressedSize)
        {
            vDeleteFiles(filesNames.ToArray(), filesHash, filesCost, filesCompressedSize, filesUnCompressedSize);
        }

        public override void Remove(List<string> paths)
        {
            int n = paths.Count;
            vRemoveFiles(paths.ToArray(), new string[n], new long[n], new long[n], new long[n]);
        }

        public override bool RemoteSyncRequest(string sRequestsXML, out DalvoniaErrorCodes errorCode, out string sResultXML)
        {
            throw new NotImplementedException();
        }

        public override bool CreateUser(string sClientXML, out DalvoniaErrorCodes errorCode, out string sMessage)
        {
            string sMeta;
            return GeneralSOAPFunction(sClientXML, out errorCode, out sMessage, out sMeta);
        }

        /// <summary>
        /// A MetaFunction: POSTs the client XML (Root/Settings/Action names the function) to the server page,
        /// with the function in the Action header. The answer: errorCode from the errorCode header, sMessage the body's
        /// XML elements (or, without a body, the errorMessage header), sMeta the function's name.
        /// </summary>
        public override bool GeneralSOAPFunction(string sClientXML, out DalvoniaErrorCodes errorCode, out string sMessage, out string sMeta)
        {
            sMeta = string.Empty;
            try
            {
                XmlDocument xRequest = new XmlDocument();
                xRequest.LoadXml(sClientXML);
                XmlNode xAction = xRequest.SelectSingleNode("//Settings/Action");
                sMeta = xAction == null ? string.Empty : SecurityElement.Escape(xAction.InnerText.Trim());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_ServerPageName);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.UserAgent = _userAgent;
                request.Timeout = GetRequestTimeout();
                request.Headers.Add("Action", xAction == null ? string.Empty : xAction.InnerText.Trim());
                byte[] bytes = Encoding.UTF8.GetBytes(sClientXML);
                using (Stream s = request.GetRequestStream())
                    s.Write(bytes, 0, bytes.Length);

                string sBody;
                WebHeaderCollection headers;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    headers = response.Headers;
                    sBody = reader.ReadToEnd();
                }
                errorCode = (DalvoniaErrorCodes)Convert.ToInt32(headers["errorCode"] ?? ((int)DalvoniaErrorCodes.InternalException).ToString());
                sMessage = SecurityElement.Escape(headers["errorMessage"] ?? string.Empty);
                if (sBody.Trim() != string.Empty)
                {
                    XmlDocument xResult = new XmlDocument();
                    xResult.LoadXml("<Message>" + System.Text.RegularExpressions.Regex.Replace(sBody, @"^\s*<\?xml[^>]*\?>", "") + "</Message>");
                    sMessage = xResult.DocumentElement.InnerXml;
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("GeneralSOAPFunction: " + ex.Message, ex);
                errorCode = DalvoniaErrorCodes.WebException;
                sMessage = SecurityElement.Escape(ex.Message);
            }
            return errorCode == DalvoniaErrorCodes.Success;
        }

        public override void Abort(int nReason)
        {
            vAbort(nReason != 0);
        }

        public override void Dispose()
        {
            _abortSignal = true;
        }
        #endregion

        #region the XSPManager methods behind the calls
        protected abstract void vUploadFile(GSFile file);
        protected abstract void vUploadFiles(GSFile[] files);
        protected abstract void vDeleteFiles(string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize);
        protected abstract void vRemoveFiles(string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize);
        protected abstract void vAbort(bool bPause);
        #endregion
    }
}
