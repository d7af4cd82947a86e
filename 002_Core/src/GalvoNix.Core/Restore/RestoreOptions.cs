namespace Dalvonia
{
    public class RestoreOptions
    {
        public enum MachinePaths
        {
            PathDesktop = 0,
            PathDocuments,
            PathMusic,
            PathPictures,
            PathProgramData,
            PathProgFiles64,
            PathProgFiles86,
            PathVideos,
            PathWindows,
        }
        
        public enum RestoreLocation
        {
            RL_ORIGINAL = 0,
            RL_ALTERNATIVE,
        }

        public enum ReplaceOptions
        {
            RO_REPLACE_NEWER = 0,
            RO_ALWAYS_REPLACE,
            RO_DONT_REPLACE,
        }

        public bool sRestoreHybrid;
        public bool sRestoreHybridCredentialsEnabled;
        public bool IsMobile;



        public RestoreOptions.RestoreLocation RL;
        public ReplaceOptions RO;

        public string sAlternativeLocation = string.Empty;
        public string sCurrentViewParentPath = string.Empty;
        public string sDownloadCacheFolder = string.Empty;
        public string sExtractedDownloadFolder = string.Empty;
        public string sHybridLocation = string.Empty;
        public string sRestoreHybridCredentialsUsername = string.Empty;
        public string sRestoreHybridCredentialsPassword = string.Empty;

        public System.Collections.Generic.Dictionary<MachinePaths, string> CurrentMachinePaths = new System.Collections.Generic.Dictionary<MachinePaths, string>();
        public System.Collections.Generic.Dictionary<MachinePaths, string> RestoreMachinePaths = new System.Collections.Generic.Dictionary<MachinePaths, string>();
    }
}
