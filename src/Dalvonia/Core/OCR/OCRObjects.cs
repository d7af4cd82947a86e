namespace Dalvonia.Core.OCR
{
    /// <summary>
    /// A path of the OCR data selection and the language its text is read in.
    /// </summary>
    public class OCRObjects
    {
        public string Path;
        public Languages.LanguagesEnum Language;
        public bool IsFolder;
    }
}
