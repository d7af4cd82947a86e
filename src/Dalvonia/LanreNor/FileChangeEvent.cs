using System.IO;

namespace LanreNor
{
    /// <summary>
    /// A data structure describing a file related event.
    /// </summary>
    public class FileChangeEvent
    {
        private FileInfo _oldPath;
        private FileInfo _newPath;
        private EventChangeType _event;

        public FileInfo OldPath
        {
            get {
                return _oldPath;
            }
            set {
                _oldPath = value;
            }
        }

        public FileInfo NewPath
        {
            get
            {
                return _newPath;
            }

            set
            {
                _newPath = value;
            }
        }

        public EventChangeType Event
        {
            get
            {
                return _event;
            }

            set
            {
                _event = value;
            }
        }

        /// <summary>
        /// Constructor for FileChangeEvent structure
        /// </summary>
        /// <param name="oldPath">A FileInfo of the file path involved in the change event.</param>
        /// <param name="e">A EventChangeType stating the type of file change event.</param>
        public FileChangeEvent(FileInfo oldPath, EventChangeType e)
        {
            // Single-path events keep NewPath null. Only the rename constructor fills it.
            _oldPath = oldPath;
            _newPath = null;
            _event = e;
        }


        /// <summary>
        /// Constructor for FileChangeEvent structure
        /// </summary>
        /// <param name="oldPath">A FileInfo of the old file path involved in the change event.</param>
        /// <param name="newPath">A FileInfo of the new file path involved in the change event.</param>
        public FileChangeEvent(FileInfo oldPath, FileInfo newPath)
        {
            // Two paths always mean a rename, so the event type is fixed to RENAMED.
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.RENAMED;
        }


        /// <summary>
        /// With true, Event is RESTART and both paths are null. With false, every field keeps its
        /// default, so Event is the enum's default value.
        /// </summary>
        public FileChangeEvent(bool bError)
        {
            if (bError == true)
            {
                _event = EventChangeType.RESTART;
            }
        }
    }
}
