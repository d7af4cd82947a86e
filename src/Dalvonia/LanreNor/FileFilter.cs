using System.Collections.Generic;
using Dalvonia.Core.OCR.Languages;

namespace LanreNor
{
    /// <summary>
    /// Class to filter the file/folder data query with respect to the path and the file extensions(if its a file)
    /// </summary>
    public class FileFilter
    {
        /// <summary>
        /// constructor
        /// </summary>
        public FileFilter()
        { }

        /// <summary>
        /// string to store the path
        /// </summary>
        public string Path = string.Empty;

        /// <summary>
        /// List to store the file extensions.
        /// </summary>
        public List<string> Mask = new List<string>();

        /// <summary>
        /// Flag to check if a path is folder
        /// </summary>
        public bool bIsFolder;

        /// <summary>
        /// Read together with OCRlanguage, which holds the enum's default value unless set. Path
        /// and Mask start empty, never null, so Mask can be added to directly.
        /// </summary>
        public bool bIsOCR;

        public LanguagesEnum OCRlanguage;
    }
}
