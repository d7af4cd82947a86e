/*
 * Defines enums for backup, restore, authentication, recovery state, migration outcome, XML check
 * mode and monthly scheduling, plus a result structure pairing success with a message. Several
 * enums give second names to existing values, so an alias compares equal to the member it shares a
 * value with.
 */
using Dalvonia.CommonTypes;

namespace Dalvonia.SQLBackupManager
{
    public class SharedClass
    {
        #region Enumerations
        public enum BackupType
        {
            Complete = 0,
            Diff = 1,
            Trans = 2,
            /// <summary>
            /// BackupTaillog shares value 2 with Trans.
            /// </summary>
            BackupTaillog = Trans,
        }
        public enum AuthenticationType
        {
            SQLServerAuthentication = 0,
            WindowsAuthentication = 1,
            /// <summary>
            /// Alias with value 0, so it equals SQLServerAuthentication and is also the value of an
            /// unset field.
            /// </summary>
            SQLAuthentication = SQLServerAuthentication
        }
        public enum RecoveryState
        {
            WithRecovery = 0,
            WithNoRecovery = 1,
            WithStandBy = 2,
            /// <summary>
            /// These aliases map tail-log and partial-restore names onto the three recovery values.
            /// </summary>
            RestorePartial = WithNoRecovery,
            BackupTailLogLeaveNonRecovery = WithNoRecovery,
            BackupTailLogRollbackUndo = WithStandBy
        }
        public enum RestorationType
        {
            Complete = 0,
            Diff = 1,
            Trans = 2,
            Full = Complete
        }
        public enum SQLDatabaseMigration
        {
            Succeeded = 0,
            Ignore = 1,
            Failed = 2
        }
        /// <summary>
        /// Selects which comparison VerifyServerDuplication performs.
        /// </summary>
        public enum XmlElementTag
        {
            Server = 0,
            AuthType = 1,
            Credentials = 2
        }

        public enum enumRunMonthlyOrder
        {
            First = 0,
            Second = 1,
            Third = 2,
            Fourth = 3,
            Last = 4,
        }
        public enum enumAMPM
        {
            AM = 0,
            PM = 1,
        }
        #endregion

        #region Structures

        /// <summary>
        /// Pairs a success flag with error message text.
        /// </summary>
        public struct BkpRstrResult
        {
            public bool bSuccess;
            public string sErrorMsg;
        }
        #endregion
    }
}
