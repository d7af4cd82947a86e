/*
 * Names drive arrival or removal events and drive kinds; Unknown is -1.
 */
namespace LanreNor
{
    public enum DriveChangeType
    {
        DRIVE_IN = 0,
        DRIVE_OUT = 1,
    }

    public enum DalvoniaDriveTypes
    {
        Local,
        Removable,
        Network,
        Unknown = -1
    }
}
