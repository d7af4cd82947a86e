using System;
using System.Windows.Forms;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Holds what is known about one file in the current job. vSaveCSItemtoSigXML writes these
    /// fields, together with some fields of OnlineFile, as one row in the signature table.
    /// </summary>
    [Serializable]
    public class CSEFile
    {
        /// <summary>
        /// This Object contains the file meta data as an online file...
        /// </summary>
        public BririRo.OnlineFile OnlineFile = null;

        /// <summary>
        /// File Sequence number on HD  
        /// </summary>
        public long lFileSequeceNumber = 1;

        /// <summary>
        /// Path of some original file on the PC
        /// </summary>
        public string sOriginalFilePath = string.Empty;

        /// <summary>
        /// The hash of file after encrytion
        /// </summary>
        public string sCSEHash = string.Empty;

        /// <summary>
        /// The encryption password for file
        /// </summary>       
        public string sFileEncryptionPWD = string.Empty;

        /// <summary>
        /// the id is when upload success... file come with uploaded id
        /// </summary>       
        public string sFileIDFromServer = string.Empty;
    }
}
