/*
 * Holds a version number, modification date and file size as settable properties.
 */
namespace Dalvonia
{
    using System;

    public class RestoreVersionInfo
    {
        public Int32 VersionNumber { get; set; }

        public DateTime ModificationDate { get; set; }

        public UInt64 FileSize { get; set; }
    }
}
