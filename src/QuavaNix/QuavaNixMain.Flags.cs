// Piece of QuavaNixMain (missing from the first commit): the user flags. They come from the server's GetUserFlags answer
// (AccountManager, polled every 15 minutes) and from the backup's uploads (DalvoniaBackupManager._UserUpdateFlagsComplete);
// the flags that ask for the logs send them (ForcedLogsManager), SendADP the deployment password (UpdatePassword), a
// missing-files flag starts the missing files' listing (LMF).
using System;
using System.Threading;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.LogsManager;
using Dalvonia.OnlineHandler;

namespace QuavaNix
{
    public static partial class QuavaNixMain
    {
        private static AccountManager _accountManager;

        /// <summary>Asks the server for the user flags (once, or every 15 minutes until the app ends) and acts on them.</summary>
        internal static void GetUserFlags(bool once)
        {
            _accountManager = new AccountManager();
            _accountManager._actionComplete += (code, values) =>
            {
                if (values != null && values.ContainsKey("Flags"))
                    OnUserFlags(int.Parse(values["Flags"]));
            };
            _accountManager.GetUserFlags(once, false);
        }

        internal static void OnUserFlags(int flags)
        {
            UserFlags userFlags = new UserFlags(flags);
            Settings settings = Settings.GetInstance();
            if (userFlags.IsSendLogsStartBackup || userFlags.IsSendLogsNoBackup
                || (userFlags.IsSendLogsAfterDay && DateTime.Now - settings._Configurations.LastForcedLogsSent >= TimeSpan.FromDays(1)))
            {
                new ForcedLogsManager().SendLogs();
                settings._Configurations.LastForcedLogsSent = DateTime.Now;
                settings.SaveConfig();
                ResetLogFlags reset = new ResetLogFlags();
                reset.OnlineHandlerActionCompleteEvent += answer => { };
                reset.OnlineHandlerErrorEvent += (code, message) => { };
                MachineInfo machine = new MachineInfo();
                machine.bloadMachineInfoFromDisk();
                reset.vSendOnlineHandlerRequest(machine);
                if (userFlags.IsSendLogsStartBackup && _backupManager != null && _backupManager.IsBackupInitialized())
                    _backupManager.vStartBackupNow();
            }
            if (userFlags.IsSendADP) // the server asks for the deployment password: UpdatePassword sends it (SetADP)
            {
                UpdatePassword adp = new UpdatePassword();
                MachineInfo machine = new MachineInfo();
                machine.bloadMachineInfoFromDisk();
                adp.vSendOnlineHandlerRequest(machine);
            }
            if (userFlags.IsGlacierReauth && _backupManager != null && !_backupManager.IsLMFRunning())
                new Thread(_backupManager.LMFInit) { IsBackground = true }.Start();
        }
    }
}
