namespace LanreNor
{
    public enum EventChangeType
    {
        CREATING = 0,
        CREATED = 1,
        DELETED = 2,
        MODIFIED = 3,
        RENAMED = 4,
        RESTART = 5
    }
}
