using System.IO;

namespace LanreNor
{
    /// <summary>
    /// A data structure describing a Delete directory event.
    /// </summary>
    public class DeleteChangeEvent
    {
        private DirectoryInfo _path;
        /// <summary>
        /// Being a const, every instance reports DELETED, and Event has no setter.
        /// </summary>
        private const EventChangeType _event = EventChangeType.DELETED;
        private DirectoryInfo _watcherPath;

        public DirectoryInfo Path
        {
            get {
                return _path;
            }

            set {
                _path = value;
            }
        }

        public EventChangeType Event
        {
            get {
                return _event;
            }
        }

        /// <summary>
        /// Kept apart from Path: Path is the folder involved in the change, and this is the folder
        /// that was being watched.
        /// </summary>
        public DirectoryInfo WatcherPath
        {
            get {
                return _watcherPath;
            }
            set {
                _watcherPath = value;
            }
        }

        /// <summary>
        /// Constructor for DeleteChangeEvent structure
        /// </summary>
        /// <param name="path">A DirectorInfo of the folder path involved in the change event.</param>
        /// <param name="watcherPath">A DirectorInfo of the original folder path previously being watched.</param>
        public DeleteChangeEvent(DirectoryInfo path, DirectoryInfo watcherPath)
        {
            _path = path;
            _watcherPath = watcherPath;
        }
    }
}
