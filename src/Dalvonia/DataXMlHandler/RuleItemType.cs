namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// The "type" of a data XML item, as RuleItem writes it (0 file, 1 folder, as the data XML readers take it).
    /// </summary>
    public enum ItemType : ushort
    {
        File = 0,
        Directory = 1,
        Vitrual = 2
    }
}
