using Dalvonia.CommonTypes;
using QuavaNix;

namespace Dalvonia
{
    /// <summary>The restore browser's account and machine state.</summary>
    public class GetFilesAndFolders
    {
        public class UserInfo
        {
            public string UserName = string.Empty;
            public string Password = string.Empty;
            public string GUID = string.Empty;
            public string Server = string.Empty;
            public string EncryptionPassword = string.Empty;
            public bool IsEncrypted;
            public bool IsManualLogin;
            public MachineInfo.FlagsNumbers MachineFlags;
            public MachineInfo.MachineStatus MachineStatus;
            public BrowserManage.PlanInfo PlanInfo;

            public UserInfo()
            {
            }

            public UserInfo(UserInfo other)
            {
                UserName = other.UserName;
                Password = other.Password;
                GUID = other.GUID;
                Server = other.Server;
                EncryptionPassword = other.EncryptionPassword;
                IsEncrypted = other.IsEncrypted;
                IsManualLogin = other.IsManualLogin;
                MachineFlags = other.MachineFlags;
                MachineStatus = other.MachineStatus;
                PlanInfo = other.PlanInfo;
            }

            public void Clear()
            {
                UserName = Password = GUID = Server = EncryptionPassword = string.Empty;
                IsEncrypted = IsManualLogin = false;
                PlanInfo = null;
            }
        }
    }
}
