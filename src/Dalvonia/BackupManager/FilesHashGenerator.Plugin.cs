using System.IO;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    // The IBackupPlugin members FilesHashGenerator.cs lacks: they hash the file the same way.
    partial class FilesHashGenerator
    {
        public string vProcessFile(CompressorFileInfo file, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            if (!string.IsNullOrEmpty(file.sVolumeSource))
            {
                return vProcessFile(string.IsNullOrEmpty(file.sOriginalFilePath) ? file.SourceFileInfo.FullName : file.sOriginalFilePath, file.sVolumeSource, sDestination, bGenerateMetaData, out bAborted, CSVal, OCRVal, bCopyOnly, sFileIDFromServer);
            }
            return vProcessFile(file.SourceFileInfo, sDestination, bGenerateMetaData, out bAborted, CSVal, OCRVal, bCopyOnly, sFileIDFromServer);
        }

        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, LanreNor.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            return vProcessFile(sFileName, sVolumePath, sDestination, bGenerateMetaData, out bAborted, CSVal, OCRVal, bCopyOnly, sFileIDFromServer);
        }
    }
}
