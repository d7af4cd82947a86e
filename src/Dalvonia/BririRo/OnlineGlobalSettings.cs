using System;
using System.IO;
using System.Xml;

namespace BririRo
{
    /// <summary>
    /// Global settings that describe how the connection for uploading or downloading
    /// files from/to the server will be setup.
    /// </summary>
    public class OnlineGlobalSettings
    {
        string sPipeName;
        int nMaxTransfer;
        string sTempDirectoryPath;
        string sStatePath;
        string sLongPathFolder;
        string sMergeFolder;
        int nChunkSize;
        int nMaxDownloadFileSize;
        int nMaxDownloadedFilesPerGroup;
        int nMaxUploadFileSize;
        int nMaxUploadedFilesPerGroup;
        int nMinUpdateRate;
        int nMaxNameLength;
        double dMaxSpeed;
        bool bThrottlingEnabled;
        string sPluginName;
        string sClassName;
        string sPluginSettings;
        int nStreamingBufferSize;
        int nPortNumber;
    
        /// <value> Exchange id to uniquly identify this upload</value>
        public string PipeName
        {
            get { return sPipeName; }
        }
        /// <value> See value in implemetation</value>
        public int MaxTransfer
        {
            get { return nMaxTransfer; }
        }
        /// <value>The path in which the selected file (to be downloaded or uploaded) 
        /// will be copied (client) plus the grouped StreamData files </value>
        public string TempDirectoryPath
        {
            get { return sTempDirectoryPath; }
        }
        /// <value>The client cache path in which all the data will be saved</value>
        public string StatePath
        {
            get { return sStatePath; }
        }
        /// <value>The path that will be used to hold the file with a long name path</value>
        public string LongPathFolder
        {
            get { return sLongPathFolder; }
        }

        /// <value>The path that will be used to hold the merge copy file</value>
        public string MergeFolder
        {
            get { return sMergeFolder; }
        }
        /// <value>See description in implementation</value>
        public int ChunkSize
        {
            get { return nChunkSize; }
        }
        /// <value>See description in implementation</value>
        public int MaxDownloadFileSize
        {
            get { return nMaxDownloadFileSize; }
        }
        /// <value>See description in implementation</value>
        public int MaxDownloadedFilesPerGroup
        {
            get { return nMaxDownloadedFilesPerGroup; }
        }
        /// <value>See description in implementation</value>
        public int MaxUploadFileSize
        {
            get { return nMaxUploadFileSize; }
        }
        /// <value>See description in implementation</value>
        public int MaxUploadedFilesPerGroup
        {
            get { return nMaxUploadedFilesPerGroup; }
        }
        /// <value>min number of files to upload before updating the caller status</value>
        public int MinUpdateRate
        {
            get { return nMinUpdateRate; }
        }
        /// <value>max name length</value>
        public int MaxNameLength
        {
            get { return nMaxNameLength; }
        }
        /// <value>max upload speed</value>
        public double MaxSpeed
        {
            get { return dMaxSpeed; }
        }
        /// <value>If set to true the max upload speed will be applied on the online manager</value>
        public bool ThrottlingEnabled
        {
            get { return bThrottlingEnabled; }
        }
        /// <value>The dll for the corresponding client created using the online api</value>
        public string PluginName
        {
            get { return sPluginName; }
        }
        /// <value>The class that implements the conection and operation with the running manager</value>
        public string ClassName
        {
            get { return sClassName; }
        }
        /// <value>All the parameters needed by the manager and client such as chunk size and so on...</value>
        public string PluginSettings
        {
            get { return sPluginSettings; }
        }
        /// <value>the packet size of the data that will travel between the manager and the plugin through the pipe</value>
        public int StreamingBufferSize
        {
            get { return this.nStreamingBufferSize; }
            set { this.nStreamingBufferSize = value; }
        }
        /// <value>the port number on which the manager's client will listen on</value>
        public int PortNumber
        {
            get { return this.nPortNumber; }
            set { this.nPortNumber = value; }
        }

        /// <summary>
        /// Load online manager settings file.
        /// </summary>
        /// <param name="xdocSettings"> The settings in xml format</param>
        /// <returns> negative value for faild value or postive for success </returns>
        public int nLoadGloabalSettings(XmlDocument xdocSettings)
        {
            int result = 0;

            try
            {
                sPipeName = xdocSettings.SelectSingleNode(
                    "OnlineApi/GUID").InnerText.Trim();

                nMaxTransfer = Convert.ToInt32(xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/MaxTransfer").InnerText.Trim());

                sTempDirectoryPath = xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/TempDir").InnerText.Trim();
                sStatePath = sTempDirectoryPath;

                nChunkSize = Convert.ToInt32(xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/ChunkSize").InnerText.Trim());

                nStreamingBufferSize = 16 * 1024; // Default 16K

                nMaxDownloadFileSize = Convert.ToInt32(xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/MaxDownloadFileSize").InnerText.Trim());

                nMaxDownloadedFilesPerGroup = Convert.ToInt32(xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/MaxDownloadedFilesPerGroup").InnerText.Trim());


                nMaxUploadFileSize = Convert.ToInt32(xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/MaxUploadFileSize").InnerText.Trim());

                nMaxUploadedFilesPerGroup = Convert.ToInt32(xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/MaxUploadedFilesPerGroup").InnerText.Trim());

                XmlNode xn = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MinUpdateRate");
                if (xn != null)
                {
                    nMinUpdateRate = Convert.ToInt32(xn.InnerText.Trim());
                }

                xn = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxNameLength");
                nMaxNameLength = (xn == null) ? 0 : Convert.ToInt32(xn.InnerText.Trim());

                sLongPathFolder = xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/LongPathFolder").InnerText.Trim();

                sMergeFolder = xdocSettings.SelectSingleNode(
                    "OnlineApi/Action/Global/MergeFolder").InnerText.Trim();

                xn = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/Throttle");
                if (xn != null)
                {
                    bThrottlingEnabled = Convert.ToBoolean(xn.InnerText.Trim().ToLower());
                }
                else
                {
                    bThrottlingEnabled = false;
                }

                xn = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/MaxSpeed");
                if (xn != null && bThrottlingEnabled)
                {
                    dMaxSpeed = Convert.ToDouble(xn.InnerText.Trim());
                }

                xn = xdocSettings.SelectSingleNode("OnlineApi/Action/Global/PortNumber");
                if (xn != null)
                {
                    nPortNumber = Convert.ToInt32(xn.InnerText.Trim());
                }

                sPluginName = sPluginName.Replace(
                    "%DIR%", Path.GetDirectoryName(this.GetType().Assembly.Location)).Replace(
                    "%Name%", xdocSettings.SelectSingleNode(
                        "OnlineApi/Action/Client").Attributes["Name"].Value.Trim());
                sClassName = sClassName.Replace(
                    "%Name%", Path.GetFileNameWithoutExtension(sPluginName));

                XmlNode  xdNode = xdocSettings.SelectSingleNode("OnlineApi/Action/Client");
                if (xdNode.InnerText != string.Empty)
                {
                    XmlNode  cNode = xdocSettings.CreateElement("ChunkSize");
                    cNode.InnerText = nChunkSize.ToString();
                    xdNode.AppendChild(cNode);
                    
                    XmlNode bNode = xdocSettings.CreateElement("BufferSize");
                    bNode.InnerText = nStreamingBufferSize.ToString();
                    xdNode.AppendChild(bNode);

                    XmlNode  dNode = xdocSettings.CreateElement("TempDirPath");
                    dNode.InnerText = this.TempDirectoryPath;
                    xdNode.AppendChild(dNode);
                }
                else
                {
                    return -99;
                }
                sPluginSettings = xdNode.OuterXml;

                result = 99;
            }
            catch 
            {
                result = -99;
            }

            return result;
        }

        public OnlineGlobalSettings()
        {
            sPluginName = "%DIR%" + Path.DirectorySeparatorChar + "%Name%.dll";
            sClassName = "Timeline.Online.%Name%";
            nStreamingBufferSize = 4096;
            this.nPortNumber = 8001;
        }
    }
}
