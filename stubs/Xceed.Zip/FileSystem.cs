// Replacement of Xceed Zip for .NET (Xceed.FileSystem) for this build, with only the members the code calls:
// files and folders on disk that are copied into a ZipArchive, and the folder that zipped items are copied to.
using System;
using System.IO;

namespace Xceed.FileSystem
{
    public abstract class FileSystemItem
    {
        internal readonly string FullName;

        protected FileSystemItem(string fullName)
        {
            FullName = fullName;
        }

        public string Name
        {
            get { return Path.GetFileName(FullName.TrimEnd('/', '\\')); }
        }

        public virtual FileAttributes Attributes
        {
            get { return File.GetAttributes(FullName); }
        }

        // Copies this item (a folder with all it holds) into the destination folder.
        public void CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
        {
            destinationFolder.Receive(this, replaceExistingFiles);
        }

        // Writes this item into a folder on disk (done by zipped items).
        internal virtual void ExtractTo(string folder, bool replaceExistingFiles)
        {
            throw new NotSupportedException();
        }
    }

    public abstract class AbstractFile : FileSystemItem
    {
        protected AbstractFile(string fullName) : base(fullName) { }
    }

    public abstract class AbstractFolder : FileSystemItem
    {
        protected AbstractFolder(string fullName) : base(fullName) { }

        internal abstract void Receive(FileSystemItem item, bool replaceExistingFiles);
    }

    public class DiskFile : AbstractFile
    {
        public DiskFile(string fullName) : base(fullName) { }
    }

    public class DiskFolder : AbstractFolder
    {
        public DiskFolder(string fullName) : base(fullName) { }

        internal override void Receive(FileSystemItem item, bool replaceExistingFiles)
        {
            Directory.CreateDirectory(FullName);
            item.ExtractTo(FullName, replaceExistingFiles);
        }
    }
}
