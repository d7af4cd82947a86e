namespace Dalvonia.BackupManager
{
    /// <summary>
    /// File list engine enums.
    /// </summary>
    public enum ItemType
    {
        /// <summary>
        /// Zero value, so default(ItemType) and unset fields read as TypeFile.
        /// </summary>
        TypeFile = 0,
        TypeFolder = 1,
    }
}
