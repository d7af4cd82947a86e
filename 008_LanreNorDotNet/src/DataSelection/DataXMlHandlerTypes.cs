namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// The "type" of an item of the data XML: 0 a file, 1 a folder; a path that is neither (not on disk) is virtual.
    /// </summary>
    public enum ItemType
    {
        File = 0,
        Directory = 1,
        Vitrual = 2
    }
}
