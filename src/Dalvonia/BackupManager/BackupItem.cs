/*
 * Holds one entry to be backed up: a file-system entry paired with its backup status. It is
 * serializable, and both public fields can be set directly or through the two-argument
 * constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// container for item to be backed up
    /// </summary>
    [System.Serializable]
    public class BackupItem
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "file")]
        public FileSystemInfo fsiFile;
        public BackupItemStatus enumFileStatus;

        #region Constructors

        public BackupItem()
        {
        }

        public BackupItem(FileSystemInfo _fsiFile, BackupItemStatus _enumFileStatus)
        {
            fsiFile = _fsiFile;
            enumFileStatus = _enumFileStatus;
        }

        #endregion Constructors
    }
}
