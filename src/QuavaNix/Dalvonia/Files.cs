using System;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    /// <summary>One file or folder of a backed-up machine, as the restore browser lists it.</summary>
    public class Files
    {
        public string FilePath = string.Empty;
        public long Size;
        public DateTime ModificationDate = DateTime.MinValue;
        public FileFlags.FlagsNumbers Flags;
        public bool IsColdStorageRoot;

        public Files(ListFilesForView.FileInfoItem item)
        {
            FilePath = item.FilePath;
            Size = item.FileSize;
            ModificationDate = item.modDate;
            Flags = item.fileFlags;
        }

        public string Name
        {
            get { return FilePath.TrimEnd('/', '\\').Substring(FilePath.TrimEnd('/', '\\').LastIndexOfAny(new[] { '/', '\\' }) + 1); }
        }

        public string Text { get { return Name; } }

        private bool Has(FileFlags.FlagsNumbers flag) { return (Flags & flag) == flag; }

        public bool IsFile { get { return !Has(FileFlags.FlagsNumbers.Folder); } }
        public bool IsDeleted { get { return Has(FileFlags.FlagsNumbers.Deleted); } }
        public bool IsColdStorage { get { return Has(FileFlags.FlagsNumbers.ColdStorage); } }
        public bool IsDesktop { get { return Has(FileFlags.FlagsNumbers.Desktop); } }
        public bool IsDocuments { get { return Has(FileFlags.FlagsNumbers.Documents); } }
        public bool IsPhotos { get { return Has(FileFlags.FlagsNumbers.Pictures); } }
        public bool IsVideos { get { return Has(FileFlags.FlagsNumbers.Videos); } }
        public bool IsMusic { get { return Has(FileFlags.FlagsNumbers.Music); } }
        public bool IsNetwork { get { return Has(FileFlags.FlagsNumbers.Network); } }
    }
}
