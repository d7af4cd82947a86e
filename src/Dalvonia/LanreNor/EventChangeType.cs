namespace LanreNor
{
    public enum EventChangeType
    {
        CREATING = 0,
        CREATED = 1,
        DELETED = 2,
        MODIFIED = 3,
        RENAMED = 4,
        RESTART = 5,

        // the watcher callers' names (a buffer overflow loses events: the watcher restarts)
        Created = CREATED,
        EventAdd = CREATED,
        Chnaged = MODIFIED,
        NameChanged = RENAMED,
        EventRenamed = RENAMED,
        BufferOverflow = RESTART
    }
}
