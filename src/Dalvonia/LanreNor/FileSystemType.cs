/*
 * Marks an entry as a file (0), folder (1) or unknown (2).
 */
namespace LanreNor
{
    public enum FileSystemType
    {
        FILE = 0x000,
        FOLDER = 0x001,
        UNKNOWN = 0x002
    }
}
