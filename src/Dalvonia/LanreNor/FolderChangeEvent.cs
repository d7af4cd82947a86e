using System.IO;

namespace LanreNor
{
    /// <summary>
    /// A data structure describing a folder related event.
    /// </summary>
    public class FolderChangeEvent
    {
        /// <summary>
        /// Folder counterpart of FileChangeEvent, with the same shape and the same constructor
        /// rules.
        /// </summary>
        private DirectoryInfo _oldPath;
        private DirectoryInfo _newPath;
        private EventChangeType _event;

        public DirectoryInfo OldPath
        {
            get
            {
                return _oldPath;
            }
            set
            {
                _oldPath = value;
            }
        }

        public DirectoryInfo NewPath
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

        /// <summary>
        /// Event has a setter, so the type set by a constructor, including RENAMED, can be changed
        /// later.
        /// </summary>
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
        /// Constructor for FolderChangeEvent structure
        /// </summary>
        /// <param name="oldPath">A DirectoryInfo of the folder path involved in the change event.</param>
        /// <param name="e">A EventChangeType stating the type of folder change event.</param>
        public FolderChangeEvent(DirectoryInfo oldPath, EventChangeType e)
        {
            // Single-path events keep NewPath null. Only the rename constructor fills it.
            _oldPath = oldPath;
            _newPath = null;
            _event = e;
        }


        /// <summary>
        /// Constructor for FolderChangeEvent structure
        /// </summary>
        /// <param name="oldPath">A DirectoryInfo of the old folder path involved in the change event.</param>
        /// <param name="newPath">A DirectoryInfo of the new folder path involved in the change event.</param>
        public FolderChangeEvent(DirectoryInfo oldPath, DirectoryInfo newPath)
        {
            // Two DirectoryInfo arguments always make a RENAMED event, with the old path first.
            _oldPath = oldPath;
            _newPath = newPath;
            _event = EventChangeType.RENAMED;
        }
    }
}
