using System;
using System.IO;


namespace LanreNor
{
    /// <summary>
    /// Pairs the kind of drive change with the DriveInfo of the drive involved. Both can be
    /// replaced after construction through the setters.
    /// </summary>
    public class DriveChangeEvent
    {
        private DriveChangeType _type;
        private DriveInfo _info;

        public DriveChangeType Type
        {
            get {
                return _type;
            }

            set {
                _type = value;
            }
        }

        public DriveInfo Info
        {
            get {
                return _info;
            }

            set {
                _info = value;
            }
        }

        /// <summary>
        /// Constructor for DriveChangeEvent structure
        /// </summary>
        /// <param name="type">A DriveChangeType stating the type of drive change event.</param>
        /// <param name="info">A DriveInfo of the drive involved in the change event.</param>
        public DriveChangeEvent(DriveChangeType type,DriveInfo info)
        {
            _type = type;
            _info = info;
        }
    }
}
