// Replacement of Xceed Zip for .NET (Xceed.Zip) for this build, with only the members the code calls:
// a zip file seen as a folder, each copy into it saved at once as Xceed does; DotNetZip does the zip work.
using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;
using Xceed.FileSystem;
using CompressionLevel = Xceed.Compression.CompressionLevel;
using CompressionMethod = Xceed.Compression.CompressionMethod;

namespace Xceed.Zip
{
    // Values are DotNetZip's EncryptionAlgorithm values.
    public enum EncryptionMethod
    {
        WinZipAes256 = 3
    }

    public class ZipArchive : AbstractFolder
    {
        public CompressionLevel DefaultCompressionLevel { get; set; } = CompressionLevel.Normal;
        public CompressionMethod DefaultCompressionMethod { get; set; } = CompressionMethod.Deflated;
        public bool AllowSpanning { get; set; }

        public ZipArchive(AbstractFile zipFile) : base(zipFile.FullName) { }

        // The items at the root of the archive (the code asks for these only, recursive = false).
        public FileSystemItem[] GetItems(bool recursive)
        {
            List<FileSystemItem> items = new List<FileSystemItem>();
            HashSet<string> roots = new HashSet<string>();
            using (ZipFile zip = ZipFile.Read(FullName))
            {
                foreach (ZipEntry entry in zip)
                {
                    string name = entry.FileName.TrimEnd('/');
                    int slash = name.IndexOf('/');
                    string root = slash < 0 ? name : name.Substring(0, slash);
                    if (roots.Add(root))
                        items.Add(new ZippedItem(this, root, entry.IsDirectory || slash >= 0));
                }
            }
            return items.ToArray();
        }

        internal override void Receive(FileSystemItem item, bool replaceExistingFiles)
        {
            using (ZipFile zip = File.Exists(FullName) ? ZipFile.Read(FullName) : new ZipFile(FullName))
            {
                zip.CompressionLevel = (Ionic.Zlib.CompressionLevel)DefaultCompressionLevel;
                zip.CompressionMethod = (Ionic.Zip.CompressionMethod)DefaultCompressionMethod;
                if (item is AbstractFolder)
                {
                    if (replaceExistingFiles) zip.UpdateDirectory(item.FullName, item.Name);
                    else zip.AddDirectory(item.FullName, item.Name);
                }
                else
                {
                    if (replaceExistingFiles) zip.UpdateFile(item.FullName, "");
                    else zip.AddFile(item.FullName, "");
                }
                zip.Save();
            }
        }
    }

    // A file or folder at the root of a ZipArchive.
    internal class ZippedItem : FileSystemItem
    {
        private readonly ZipArchive _archive;
        private readonly bool _isFolder;

        internal ZippedItem(ZipArchive archive, string nameInArchive, bool isFolder) : base(nameInArchive)
        {
            _archive = archive;
            _isFolder = isFolder;
        }

        public override FileAttributes Attributes
        {
            get { return _isFolder ? FileAttributes.Directory : FileAttributes.Normal; }
        }

        internal override void ExtractTo(string folder, bool replaceExistingFiles)
        {
            using (ZipFile zip = ZipFile.Read(_archive.FullName))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (entry.FileName.TrimEnd('/') == FullName || (_isFolder && entry.FileName.StartsWith(FullName + "/")))
                        entry.Extract(folder, replaceExistingFiles ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.Throw);
                }
            }
        }
    }
}
