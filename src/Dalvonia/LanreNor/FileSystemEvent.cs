using System;

namespace LanreNor
{
    /// <summary>
    /// A data structure describing a file related event.
    /// </summary>
    public class FileSystemEvent
    {
        /// <summary>
        /// Plain-string form of a file system event. Which of OldPath and WatchPath is filled
        /// depends on the constructor used.
        /// </summary>
        private String _path;
        private String _oldPath;
        private String _watchPath;
        private EventChangeType _eventType;
        private FileSystemType _fileSystemType;

        public String Path
        {
            get {
                return _path;
            }
            set {
                _path = value;
            }
        }

        public String OldPath
        {
            get {
                return _oldPath;
            }
            set {
                _oldPath = value;
            }
        }

        public String WatchPath
        {
            get
            {
                return _watchPath;
            }
            set
            {
                _watchPath = value;
            }
        }
        
        public EventChangeType EventType
        {
            get
            {
                return _eventType;
            }
            set
            {
                _eventType = value;
            }
        }

        public FileSystemType FileSystemType
        {
            get
            {
                return _fileSystemType;
            }
            set
            {
                _fileSystemType = value;
            }
        }

        /// <summary>
        /// Constructor for FileSystemEvent structure
        /// </summary>
        /// <param name="path">The file path involved in the change event.</param>
        /// <param name="eventType">A EventChangeType stating the type of file change event.</param>
        /// <param name="fileSystemType">A FileSystemType stating the type of file system path.</param>
        public FileSystemEvent(String path , EventChangeType eventType , FileSystemType fileSystemType)
        {
            // General events fill only Path, and OldPath and WatchPath stay null.
            _path = path;
            _oldPath = null;
            _watchPath = null;
            _eventType = eventType;
            _fileSystemType = fileSystemType;
        }


        /// <summary>
        /// Constructor for FileSystem Rename Event Structure
        /// </summary>
        /// <param name="oldPath">The old file path involved in the change event.</param>
        /// <param name="newPath">The new file path involved in the change event.</param>
        /// <param name="fileSystemType">A FileSystemType stating the type of file system path.</param>
        public FileSystemEvent(String oldPath, String newPath , FileSystemType fileSystemType)
        {
            // For a rename, Path holds the new path and OldPath the old one, following the
            // argument order old then new.
            _oldPath = oldPath;
            _path = newPath;
            _watchPath = null;
            _eventType = EventChangeType.RENAMED;
            _fileSystemType = fileSystemType;
        }

        /// <summary>
        /// Two strings with no file system type select this overload rather than the rename one. It
        /// always makes a DELETED event with type UNKNOWN.
        /// </summary>
        public FileSystemEvent(String path, String watchPath)
        {
            _path = path;
            _oldPath = null;
            // Only this constructor sets WatchPath; the others leave it null.
            _watchPath = watchPath;
            _eventType = EventChangeType.DELETED;
            _fileSystemType = FileSystemType.UNKNOWN;
        }
    }
}
