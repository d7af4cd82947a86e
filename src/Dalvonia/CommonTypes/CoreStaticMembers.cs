/*
 * Process-wide static slots for shared services such as the logger and GlobalSettings, which other
 * classes, for example CPUModesHandler, read directly. The service fields are null until some
 * startup code assigns them. MAX_PATH (250) and LONG_PATH_FOLDER_NAME are read-only getters over
 * private statics.
 */
using Dalvonia.BackupManager;
using JalteTra;
using Dalvonia.Versioning;

namespace Dalvonia.CommonTypes
{
    public static class CoreStaticMembers
    {
        private static int _MaxPath = 250;
        public static int MAX_PATH
        {
            get { return CoreStaticMembers._MaxPath ; }
        }

        private static string _LongPath = "Long_Path";
        public static string LONG_PATH_FOLDER_NAME 
        {
            get { return CoreStaticMembers._LongPath; }
         }         

        public static BackupManagerStatus oCurrentBackupManagerState;
        public static Logger ologger;
        public static GlobalSettings oSettings;
        public static VersioningManager oVersioningManager;
        public static IconOverlyHandler oIconOverlayhandler;
        public static ShellNotifyHandler oShellNotifyHandler;
        public static CSEHandler oCSHandler;
    }

}
