namespace Dalvonia.Core.OCR.Languages
{
    /// <summary>
    /// OCR language of a file (the names the code uses).
    /// </summary>
    public enum LanguagesEnum
    {
        None,
        Unknown,
        eLanguages_English
    }
}
