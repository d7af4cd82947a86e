/*
 * Restores a SQL database from backup files already listed for download. If the options ask for
 * it, it first takes a tail-log backup of the target database, then restores each listed backup in
 * turn. After a failed step the step repeats while _RstMsg reports Retry; a Cancel calls
 * AbortRestoreAndClose, and success sets _RstMsg to null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using Transitions;
using System.ServiceModel;
using Dalvonia.SQLBackupManager;
using GMessageBox;
using Dalvonia.Theme;
using Dalvonia.CommonTypes;
using System.IO.Compression;
using System.Runtime.InteropServices;
using log4net.Core;
using System.Linq;
using static Dalvonia.RestoreWorkers;
using static Dalvonia.Databases;
namespace Dalvonia {
    public partial class RestoreForm : Form {


        #region SQL Restore

        void RestoreSQLDB() {
            SharedClass.BkpRstrResult bkprstrRes = new SharedClass.BkpRstrResult();
            if (_restoreWorker.SQLOptions.ckbTaillogBeforeRestore) {
                // Builds an unpadded suffix in which hour and minute run together: day 5, month 3,
                // hour 9, minute 7, second 3 give _5_3_<year>_97_3.
                string sTaillogName = '_' + DateTime.Now.Day.ToString() + '_' + DateTime.Now.Month.ToString() + '_' + DateTime.Now.Year.ToString() + '_' + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + '_' + DateTime.Now.Second.ToString();
                // The first key of DicRestoreDBFiles serves as the database name, so that
                // collection must not be empty.
                String taillogFileName = _restoreWorker.DicRestoreDBFiles.Keys.First() + "_Log" + sTaillogName + ".trn";
                do {
                    String name = _restoreWorker.DicRestoreDBFiles.Keys.First();
                    // ckbMaintainRestoringState chooses which tail-log recovery state is passed to
                    // the backup.
                    bkprstrRes = _restoreWorker._SQLRestore.BackupDatabase(_restoreWorker.SQLOptions.BackupFile, name, SharedClass.BackupType.BackupTaillog, taillogFileName, _restoreWorker.SQLOptions.ServerName, ((_restoreWorker.SQLOptions.ckbMaintainRestoringState) ? SharedClass.RecoveryState.BackupTailLogRollbackUndo : SharedClass.RecoveryState.BackupTailLogLeaveNonRecovery));

                    if (!bkprstrRes.bSuccess) {
                        ShowSQLException msg = new ShowSQLException(ShowSQLErrorMsg);
                        msg(bkprstrRes.sErrorMsg);
                    }
                    else {
                        // A null _RstMsg ends the retry loop and skips the cancel check.
                        _RstMsg = null;
                    }
                }
                while (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Retry);
                if (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Cancel) {
                    AbortRestoreAndClose();
                    return;
                }
            }

            ulong sqlFullBackup = 0;
            // The key of the first Full item is passed to every restore call; it stays 0 when no
            // item is Full.
            foreach (KeyValuePair<ulong, RestoreSQLItemInfo> entry in ListDBForDownload._ListSQLBackupFiles) {
                if (entry.Value.RestoreType == SharedClass.RestorationType.Full) {
                    sqlFullBackup = entry.Key;
                    break;
                }
            }
            SharedClass.RecoveryState RecState;
            foreach (KeyValuePair<ulong, RestoreSQLItemInfo> entry in ListDBForDownload._ListSQLBackupFiles) {

                // Only the entry equal to Last() gets the recovery state the user chose; every
                // earlier entry uses RestorePartial.
                if (entry.Equals(ListDBForDownload._ListSQLBackupFiles.Last())) {
                    RecState = (SharedClass.RecoveryState)_restoreWorker.SQLOptions.RecoveryState;
                }
                else {
                    RecState = SharedClass.RecoveryState.RestorePartial;
                }
                do {
                    // The undo path joins StandbyFile, the database name and an unpadded
                    // timestamp, and it is rebuilt on each retry.
                    String UndoFile = _restoreWorker.SQLOptions.StandbyFile + "\\" + _restoreWorker.DicRestoreDBFiles.Keys.First() + "_RollbackUndo_" + DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day + DateTime.Now.Hour + DateTime.Now.Minute + DateTime.Now.Second + ".bak";
                    bkprstrRes = _restoreWorker._SQLRestore.RestoreDB(entry.Value.Path, _restoreWorker.DicRestoreDBFiles.Keys.First(), _restoreWorker.SQLOptions.ServerName, entry.Value.RestoreType, _restoreWorker.SQLOptions.ckbOverWriteDatabase, _restoreWorker.SQLOptions.ckbPreserveReplication, _restoreWorker.SQLOptions.ckbRestrictAccess, RecState, entry.Value.FileSize, sqlFullBackup, UndoFile);
                    if (!bkprstrRes.bSuccess) {
                        ShowSQLException msg = new ShowSQLException(ShowSQLErrorMsg);
                        msg(bkprstrRes.sErrorMsg);
                    }
                    else {
                        _RstMsg = null;
                    }
                }
                while (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Retry);
                if (_RstMsg != null && _RstMsg.DialogResult == DialogResult.Cancel) {
                    AbortRestoreAndClose();
                    // break skips the remaining files after the abort, but the list reset and the
                    // success log below still run.
                    break;
                }
            }
            ListDBForDownload._ListSQLBackupFiles = null;
            CoreStaticMembers.ologger.LogToFile("All DB Files Restored Successfully");


        }
        #endregion
    }
}
