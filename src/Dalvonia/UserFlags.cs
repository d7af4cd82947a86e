using System;
using System.Linq;

namespace Dalvonia
{
    public class UserFlags
    {
        public enum FlagsNumbers
        {
            IsPolicyUpdated = 1,
            IsAccountUpdated = 2,
            IsSoftwareUpdated = 4,
            IsHashDeleted = 8,
            SendLogsForceBackup = 16,
            SendLogsNoBackup = 32,
            SendLogsAfterDay = 64,
            IsRemoteRestore = 128,
            InvalidFlag = 256,
            HasMissingFiles = 512,
            UrgentUpdate = 1024,
            MandatoryUpdate = 2048,
            SendADP = 4096,
            IsStartBackup = 8192,
        }

        private bool bPolicyUpdated = false; //first bit set to 1
        private bool bRemoteRestore = false; //8th bit set to 1
        private bool bGlacierReauth = false; //10th bit set to 1
        private bool bSendADP = false; //13th bit set to 1
        private bool bAccountUpdated = false; //second bit set to 1
        private bool bSoftwareUpdated = false; //third bit set to 1
        private bool bUrgentUpdate = false; //11th bit set to 1
        private bool bMandatoryUpdate = false; //12th bit set to 1
        private bool bHashDeleted = false; //4th bit set to 1
        private bool bIsSendLogsStartBackup = false; //5th bit set to 1
        private bool bIsSendLogsNoBackup = false; //6th bit set to 1
        private bool bIsSendLogsAfterDay = false; //7th bit set to 1
        private bool bIsStartBackup = false; //14th bit set to 1
        private int nUserFlags = 0;

        public UserFlags(int flags)
        {
            nUserFlags = flags;

            bPolicyUpdated = Convert.ToBoolean(nUserFlags & 0x1);
            bAccountUpdated = Convert.ToBoolean(nUserFlags & 0x2);
            bSoftwareUpdated = Convert.ToBoolean(nUserFlags & 0x4);
            bHashDeleted = Convert.ToBoolean(nUserFlags & 0x8);
            bRemoteRestore = Convert.ToBoolean(nUserFlags & 0x80);
            bGlacierReauth = Convert.ToBoolean(nUserFlags & 0x200);
            bUrgentUpdate = Convert.ToBoolean(nUserFlags & 0x400);
            bMandatoryUpdate = Convert.ToBoolean(nUserFlags & 0x800);
            bSendADP = Convert.ToBoolean(nUserFlags & 0x1000);
            bIsSendLogsStartBackup = Convert.ToBoolean(nUserFlags & 0x10);
            bIsSendLogsNoBackup = Convert.ToBoolean(nUserFlags & 0x20);
            bIsSendLogsAfterDay = Convert.ToBoolean(nUserFlags & 0x40);

            bIsStartBackup = Convert.ToBoolean(nUserFlags & 0x2000);
           
        }

        public bool IsPolicyUpdated
        {
            get
            {
                return bPolicyUpdated;
            }
            set
            {
                bPolicyUpdated = value;
                if (bPolicyUpdated)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.IsPolicyUpdated; //bitwise or -- add into flag with 2^0 (1)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.IsPolicyUpdated; //bitwise complement & and -- remove from flag with 2^0 (1)
                }
            }
        }

        public bool IsRemoteRestore
        {
            get
            {
                return bRemoteRestore;
            }
            set
            {
                bRemoteRestore = value;
                if (bRemoteRestore)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.IsRemoteRestore; //bitwise or -- add into flag with 2^7 (128)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.IsRemoteRestore; //bitwise complement & and -- remove from flag with 2^7 (128)
                }
            }
        }

        public bool IsGlacierReauth
        {
            get
            {
                return bGlacierReauth;
            }
            set
            {
                bGlacierReauth = value;
                if (bGlacierReauth)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.HasMissingFiles; //bitwise or -- add into flag with 2^9 (512)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.HasMissingFiles; //bitwise complement & and -- remove from flag with 2^9 (512)
                }
            }
        }

        public bool IsSendADP
        {
            get
            {
                return bSendADP;
            }
            set
            {
                bSendADP = value;
                if (bSendADP)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.SendADP; //bitwise or -- add into flag with 2^12 (4096)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.SendADP; //bitwise complement & and -- remove from flag with 2^12 (4096)
                }
            }
        }

        public bool IsAccountUpdated
        {
            get
            {
                return bAccountUpdated;
            }
            set
            {
                bAccountUpdated = value;
                if (bAccountUpdated)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.IsAccountUpdated; //bitwise or -- add into flag with 2^1 (2)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.IsAccountUpdated; //bitwise complement & and -- remove from flag with 2^1 (2)
                }
            }
        }

        public bool IsSoftwareUpdated
        {
            get
            {
                return bSoftwareUpdated;
            }
            set
            {
                bSoftwareUpdated = value;
                if (bSoftwareUpdated)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.IsSoftwareUpdated; //bitwise or -- add into flag with 2^2 (4)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.IsSoftwareUpdated; //bitwise complement & and -- remove from flag with 2^2 (4)
                }
            }
        }

        public bool UrgentUpdate
        {
            get
            {
                return bUrgentUpdate;
            }
            set
            {
                bUrgentUpdate = value;
                if (bUrgentUpdate)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.UrgentUpdate; //bitwise or -- add into flag with 2^10 (1024)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.UrgentUpdate; //bitwise complement & and -- remove from flag with 2^10 (1024)
                }
            }
        }

        public bool MandatoryUpdate
        {
            get
            {
                return bMandatoryUpdate;
            }
            set
            {
                bMandatoryUpdate = value;
                if (bMandatoryUpdate)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.MandatoryUpdate; //bitwise or -- add into flag with 2^11 (2048)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.MandatoryUpdate; //bitwise complement & and -- remove from flag with 2^11 (2048)
                }
            }
        }

        public bool IsHashDeleted
        {
            get
            {
                return bHashDeleted;
            }
            set
            {
                bHashDeleted = value;
                if (bHashDeleted)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.IsHashDeleted; //bitwise or -- add into flag with 2^3 (8)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.IsHashDeleted; //bitwise complement & and -- remove from flag with 2^3 (8)
                }
            }
        }

        public bool IsSendLogsStartBackup
        {

            get
            {
                return bIsSendLogsStartBackup;
            }
            set
            {
                bIsSendLogsStartBackup = value;
                if (bIsSendLogsStartBackup)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.SendLogsForceBackup; //bitwise or -- add into flag with 2^4 (16)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.SendLogsForceBackup; //bitwise complement & and -- remove from flag with 2^4 (16)
                }
            }
        }

        public bool IsSendLogsNoBackup
        {
            get
            {
                return bIsSendLogsNoBackup;
            }
            set
            {
                bIsSendLogsNoBackup = value;
                if (bIsSendLogsNoBackup)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.SendLogsNoBackup; //bitwise or -- add into flag with 2^5 (32)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.SendLogsNoBackup; //bitwise complement & and -- remove from flag with 2^5 (32)
                }
            }
        }

        public bool IsSendLogsAfterDay
        {
            get
            {
                return bIsSendLogsAfterDay;
            }
            set
            {
                bIsSendLogsAfterDay = value;
                if (bIsSendLogsAfterDay)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.SendLogsAfterDay; //bitwise or -- add into flag with 2^6 (64)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.SendLogsAfterDay; //bitwise complement & and -- remove from flag with 2^6 (64)
                }
            }
        }

        public bool IsStartBackup
        {
            get
            {
                return bIsStartBackup;
            }
            set
            {
                bIsStartBackup = value;
                if (bIsStartBackup)
                {
                    nUserFlags = nUserFlags | (int)FlagsNumbers.IsStartBackup; //bitwise or -- add into flag with 2^13 (8192)
                }
                else
                {
                    nUserFlags = nUserFlags & ~(int)FlagsNumbers.IsStartBackup; //bitwise complement & and -- remove from flag with 2^13 (8192)
                }
            }
        }

        public int UsersFlags
        {
            get
            {
                return nUserFlags;
            }
            set
            {
                nUserFlags = value;

                bPolicyUpdated = Convert.ToBoolean(nUserFlags & 0x1);
                bAccountUpdated = Convert.ToBoolean(nUserFlags & 0x2);
                bSoftwareUpdated = Convert.ToBoolean(nUserFlags & 0x4);
                bHashDeleted = Convert.ToBoolean(nUserFlags & 0x8);
                bRemoteRestore = Convert.ToBoolean(nUserFlags & 0x80);
                bGlacierReauth = Convert.ToBoolean(nUserFlags & 0x200);
                bUrgentUpdate = Convert.ToBoolean(nUserFlags & 0x400);
                bMandatoryUpdate = Convert.ToBoolean(nUserFlags & 0x800);
                bSendADP = Convert.ToBoolean(nUserFlags & 0x1000);
                bIsSendLogsStartBackup = Convert.ToBoolean(nUserFlags & 0x10);
                bIsSendLogsNoBackup = Convert.ToBoolean(nUserFlags & 0x20);
                bIsSendLogsAfterDay = Convert.ToBoolean(nUserFlags & 0x40);

                bIsStartBackup = Convert.ToBoolean(nUserFlags & 0x2000);
            }
        }

    }
}
