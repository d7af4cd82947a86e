using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using Dalvonia.Versioning;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The backup engine: the compressor plugin puts a file into the backup cache as the restore side opens it,
    /// and the versioning DB keeps what was backed up.
    /// </summary>
    public class EngineTests
    {
        private static string NewFolder()
        {
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new JalteTra.Logger("EngineTests", new JalteTra.LogSettings());
            string dir = Path.Combine(Path.GetTempPath(), "EngineTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Compress(string dir, string source, string password)
        {
            FileCompressor compressor = new FileCompressor();
            XmlDocument settings = new XmlDocument();
            settings.LoadXml("<Root><Settings><CopyBufferSize>65536</CopyBufferSize><DestinationFolderPath>" + dir +
                "</DestinationFolderPath><IsEncrypted>True</IsEncrypted><EncryptionPassWord>" + password + "</EncryptionPassWord></Settings></Root>");
            compressor.bSetSettings(settings);
            compressor.DicStreamingRulesExtensionsTypes = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            compressor.FileProcessingCompletedEvent += (f, code, bl) => { };
            bool bAborted;
            return compressor.vProcessFile(new FileInfo(source), "cached", false, out bAborted);
        }

        private static bool Restore(string cached, string destination, string password, long size)
        {
            RestoreWorkers worker = new RestoreWorkers();
            RestoreCopyManager copier = new RestoreCopyManager(worker);
            copier.eventCopyProgress += (id, total, done) => { };
            RestoreCopyManager.CopyFileInfo info = new RestoreCopyManager.CopyFileInfo();
            info.FileSource = cached;
            info.FileDestination = destination;
            info.IsCompressed = true;
            info.IsEncrypted = true;
            info.EncryptionPassword = password;
            info.TotalSize = (ulong)size;
            RestoreErrors error = RestoreErrors.None;
            bool bCopied = copier.CopyFile(ref info, ref error);
            worker.AbortWorker();
            return bCopied;
        }

        [Fact]
        public void CompressedEncryptedCacheFileIsRestoredByTheRestoreSide()
        {
            string dir = NewFolder();
            byte[] data = new byte[200000];
            new Random(1).NextBytes(data);
            Array.Clear(data, 0, 100000);
            string source = Path.Combine(dir, "report.docx");
            File.WriteAllBytes(source, data);

            string cached = Compress(dir, source, "pässword");
            Assert.True(new FileInfo(cached).Length < data.Length);
            Assert.True(Restore(cached, Path.Combine(dir, "restored.docx"), "pässword", data.Length));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "restored.docx")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void VersioningDBKeepsTheBackedUpVersionAndSeesAChange()
        {
            string dir = NewFolder();
            string file = Path.Combine(dir, "doc.txt");
            File.WriteAllText(file, "version 1");
            FileInfo fi = new FileInfo(file);
            string db = Path.Combine(dir, "versions.db");
            DBVersioningManager written = new DBVersioningManager(db, false);
            written.AddItem(file, fi.LastWriteTimeUtc, fi.Length, 2);
            written.vTerminateDBVersioningManager();

            VersioningManager reopened = new DBVersioningManager(db, true);
            reopened.DeserializeFrom(db);
            reopened.WaitTillProcessingFinish();
            Assert.True(reopened.IsBackedup(file));
            Assert.False(reopened.IsBackupNeeded(file));

            File.WriteAllText(file, "version 2, longer");
            Assert.True(reopened.IsBackupNeeded(file));
            reopened.vTerminateDBVersioningManager();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void BackedUpFileTheScanDoesNotFindIsADeletedItem()
        {
            string dir = NewFolder();
            string kept = Path.Combine(dir, "kept.txt"), gone = Path.Combine(dir, "gone.txt");
            string db = Path.Combine(dir, "versions.db");
            DBVersioningManager written = new DBVersioningManager(db, false);
            foreach (string file in new[] { kept, gone })
            {
                File.WriteAllText(file, file);
                written.AddItem(file, File.GetLastWriteTimeUtc(file), file.Length, 2);
            }
            written.vTerminateDBVersioningManager();

            VersioningManager reopened = new DBVersioningManager(db, true);
            reopened.DeserializeFrom(db);
            reopened.WaitTillProcessingFinish();
            reopened.ConsumeItem(kept);
            List<DeletedFile> deleted = reopened.GetDeletedItems();
            Assert.Single(deleted);
            Assert.Equal(gone, deleted[0].sFilePath);
            reopened.vTerminateDBVersioningManager();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RenamingAFolderLeavesTheVersionsOfASiblingWhoseNameBeginsWithIts()
        {
            string dir = NewFolder();
            string renamed = Path.Combine(dir, "a", "x.txt"), sibling = Path.Combine(dir, "ab", "y.txt");
            DBVersioningManager versions = new DBVersioningManager(Path.Combine(dir, "versions.db"), false);
            versions.AddItem(renamed, DateTime.UtcNow, 4, 2);
            versions.AddItem(sibling, DateTime.UtcNow, 4, 2);
            versions.HandleRenamedItems(Path.Combine(dir, "a"), Path.Combine(dir, "c"), true);
            Assert.False(versions.IsBackedup(renamed));
            Assert.True(versions.IsBackedup(sibling));
            versions.vTerminateDBVersioningManager();
            Directory.Delete(dir, true);
        }
    }
}
