/*
 * Holds the application's folder and file paths, log configuration, port, CPU core count and
 * current CPU mode. nLoadGlobalSettings copies the paths from the Settings singleton into private
 * fields and builds a LogSettings. Most properties are read-only, so they return null until that
 * method has run. CPUMode and UserForcedCPUMode stay writable and are changed at runtime, for
 * example by CPUModesHandler switching to TurboMode and back. A failed load is reported through
 * the return code and ErrorMessage, not an exception.
 */
using System;
using System.IO;
using JalteTra;

namespace Dalvonia.CommonTypes
{
    public class GlobalSettings
    {
        private string sAppDataRootPath;
        private string sTempFolderPath;
        private LogSettings ologSettings;
        private int nPortNumber;
        private string sErrorMessage;
        private string sSettingsFilePath;
        private string sDataXMLFilePath;
        private string sRuleXMLFilePath;
        private string sAutoExcludeXMLFilePath;
        private string sPolicyXMLFilePath;
        private string sSmartSelectionsFilePath;
        private string sBackupCacheFolderPath;
        private string sSQLBackupCacheFolderPath;
        private string sThumbnailsCacheFolder;
        private string sOnlinePurgeFolderPath;
        private string sDeDupTempFolderPath;
        private string sFoldersTempFolderPath;
        

        private string sDataBasePath;
        /// <summary>
        /// Remains 0 if the load never ran or if reading Environment.ProcessorCount threw.
        /// </summary>
        private int nNumberofCPUCores = 0;
        /// <summary>
        /// Shared mutable mode. CPUModesHandler saves it, overwrites it with TurboMode and later
        /// restores it through the CPUMode property.
        /// </summary>
        private eunmCPUMode _CPUMode;
        private bool _userForceCPUMode;
        

        public string AppDataRootPath
        {
            get { return sAppDataRootPath; }
        }

        public string TempFolderPath
        {
            get { return sTempFolderPath; }
        }

        public LogSettings logSettings
        {
            get { return ologSettings; }
            set { ologSettings = value; }
        }

        public int PortNumber
        {
            get { return nPortNumber; }
            set { nPortNumber = value; }
        }

        public string ErrorMessage
        {
            get { return sErrorMessage; }
            set { sErrorMessage = value; }
        }

        public string SettingsFilePath
        {
            get { return sSettingsFilePath; }
            set { sSettingsFilePath = value; }
        }

        public string DataXMLFilePath
        {
            get { return sDataXMLFilePath; }
        }

        public string RulesXMLFilePath
        {
            get { return sRuleXMLFilePath; }
        }

        public string AutoExcludeXMLFilePath
        {
            get { return sAutoExcludeXMLFilePath; }
        }

        public string PolicyXMLFilePath
        {
            get { return sPolicyXMLFilePath; }
           
        }

        public string SmartSelectionsFilePath
        {
            get { return sSmartSelectionsFilePath; }
            
        }

        public string BackupCacheFolderPath
        {
            get { return sBackupCacheFolderPath; }
        }

        public string SQLBackupCacheFolderPath
        {
            get { return sSQLBackupCacheFolderPath; }
        }

        public string ThumbnailsCacheFolder
        {
            get { return sThumbnailsCacheFolder; }
        }

        public string OnlinePurgeFolderPath
        {
            get { return sOnlinePurgeFolderPath; }
        }

        public string DeDupTempFolderPath
        {
            get { return sDeDupTempFolderPath; }
        }

        public string FoldersTempFolderPath
        {
            get { return sFoldersTempFolderPath; }
        }

        public string DataBasePath
        {
            get { return sDataBasePath; }
        }

        public int NumberofCPUCores
        {
            get { return nNumberofCPUCores; }
        }

        public eunmCPUMode CPUMode
        {
            get { return _CPUMode; }
            set { _CPUMode = value; }
        }

        public bool UserForcedCPUMode
        {
            get { return _userForceCPUMode; }
            set { _userForceCPUMode = value; }
        }

        
        // this method loads all the global variables from the settings
        public int nLoadGlobalSettings(string sLogFileName = "MainLog.txt")
        {
            try
            {

                Settings settings = Settings.GetInstance();
                sAppDataRootPath = settings._DalvoniaPaths.DataFolderPath;
                sTempFolderPath = settings._DalvoniaPaths.OnlineTempPath;
                sOnlinePurgeFolderPath = settings._DalvoniaPaths.OnlinePurgeTemp;
                sDataXMLFilePath = settings._DalvoniaPaths.DataXMLPath;
                sPolicyXMLFilePath = settings._DalvoniaPaths.PolicyXMLPath;
                sRuleXMLFilePath = settings._DalvoniaPaths.RulesXMLPath;
                sAutoExcludeXMLFilePath = settings._DalvoniaPaths.AutoExcludeXMLPath;
                sSmartSelectionsFilePath = settings._DalvoniaPaths.SmartSelectionXMLPath;
                sBackupCacheFolderPath = settings._DalvoniaPaths.BackupCacheDirectory;
                sSQLBackupCacheFolderPath = settings._DalvoniaPaths.SQLBackupCacheDirectory;
                sThumbnailsCacheFolder = settings._DalvoniaPaths.ThumbsCacheFolderPath;
                sDeDupTempFolderPath = settings._DalvoniaPaths.DeDupTempFolderPath;
                sFoldersTempFolderPath = settings._DalvoniaPaths.FoldersTempFolderPath;
                sDataBasePath = settings._DalvoniaPaths.DBPath;
                // Every load resets the mode to SmartMode, replacing any value set earlier,
                // including a Turbo switch in progress.
                _CPUMode = eunmCPUMode.SmartMode;
                try
                {
                    // Guarded separately so a failure here leaves the core count at 0 but still
                    // lets the log settings be built.
                    nNumberofCPUCores = Environment.ProcessorCount;
                }
                catch { }
                ologSettings = new LogSettings();
                ologSettings.LoggingEnabled = settings._Configurations.EnableLog;
                ologSettings.MinLogLevel = LogActionType.INFORMATION;
                // The log file sits in the configured logs folder, for example LogsFolder plus the
                // default name gives LogsFolder\MainLog.txt.
                ologSettings.FilePath = Path.Combine(settings._DalvoniaPaths.LogsFolder, sLogFileName);
                ologSettings.MultiInstance = true;
                ologSettings.bIsServerLog = true;
                ologSettings.bForceFlush = true;

                // Cleared on success so a message from an earlier failed load does not linger.
                sErrorMessage = String.Empty;

                return 0;
                
            }
            catch (Exception e)
            {
                // Fields assigned before the throwing line keep their new values, while later ones
                // keep whatever they held before.
                sErrorMessage = e.Message;
                return -99;
            }
        }



    }  // class GlobalSettings

}
