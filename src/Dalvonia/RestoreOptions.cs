/*
 * Collects the settings for one restore run. These are where files go (original or alternative
 * location), how existing files are handled, and the cache, extraction and hybrid folders. It also
 * holds credentials and a mobile flag, plus two maps of known machine folders. Every field is
 * public and mutable, string fields start empty, and the two maps start empty.
 */
namespace Dalvonia
{
    public class RestoreOptions
    {
        /// <summary>
        /// The nine base values run from 0 to 8, and each has two aliases with the same value, so
        /// Desktop, DESKTOP and PathDesktop are the same key.
        /// </summary>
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
            Desktop = PathDesktop,
            Documents = PathDocuments,
            Music = PathMusic,
            Pictures = PathPictures,
            ProgramData = PathProgramData,
            ProgramFiles64Service = PathProgFiles64,
            ProgramFiles = PathProgFiles86,
            Videos = PathVideos,
            SystemDrive = PathWindows,
            DESKTOP = PathDesktop,
            MY_DOCUMENTS = PathDocuments,
            MY_MUSIC = PathMusic,
            MY_PICTURES = PathPictures,
            PROGRAM_DATA_ALL_USERS = PathProgramData,
            PROGRAM_FILES_X64 = PathProgFiles64,
            PROGRAM_FILES_X86 = PathProgFiles86,
            MY_VIDEOS = PathVideos,
            WINDOWS = PathWindows,
        }
        
        public enum RestoreLocation
        {
            RL_ORIGINAL = 0,
            RL_ALTERNATIVE,
            RestoreOriginal = RL_ORIGINAL,
            RestoreAlternate = RL_ALTERNATIVE,
        }

        /// <summary>
        /// Aliases share the three base values; RO_REPLACE_BY_MODIFICATION_DATE and ReplaceNewOnly
        /// both equal RO_REPLACE_NEWER, which is 0.
        /// </summary>
        public enum ReplaceOptions
        {
            RO_REPLACE_NEWER = 0,
            RO_ALWAYS_REPLACE,
            RO_DONT_REPLACE,
            RO_REPLACE_BY_MODIFICATION_DATE = RO_REPLACE_NEWER,
            ReplaceNewOnly = RO_REPLACE_NEWER,
            AlwaysReplace = RO_ALWAYS_REPLACE,
            DontReplace = RO_DONT_REPLACE,
        }

        public bool sRestoreHybrid;
        public bool sRestoreHybridCredentialsEnabled;
        public bool IsMobile;



        /// <summary>
        /// Unassigned enum fields hold 0, so RL starts as RL_ORIGINAL and RO as RO_REPLACE_NEWER.
        /// </summary>
        public RestoreOptions.RestoreLocation RL;
        public ReplaceOptions RO;

        public string sAlternativeLocation = string.Empty;
        public string sCurrentViewParentPath = string.Empty;
        public string sDownloadCacheFolder = string.Empty;
        public string sExtractedDownloadFolder = string.Empty;
        public string sHybridLocation = string.Empty;
        public string sRestoreHybridCredentialsUsername = string.Empty;
        public string sRestoreHybridCredentialsPassword = string.Empty;

        /// <summary>
        /// Both maps use the same MachinePaths keys, so one enum value looks up a folder in each;
        /// because aliases share values, Documents and MY_DOCUMENTS address one entry.
        /// </summary>
        public System.Collections.Generic.Dictionary<MachinePaths, string> CurrentMachinePaths = new System.Collections.Generic.Dictionary<MachinePaths, string>();
        public System.Collections.Generic.Dictionary<MachinePaths, string> RestoreMachinePaths = new System.Collections.Generic.Dictionary<MachinePaths, string>();
    }
}
