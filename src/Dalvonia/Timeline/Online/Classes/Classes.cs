using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Serialization;
using Dalvonia;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace Timeline.Online.Classes
{
    /// <summary>
    /// A read-only Stream over a COM IStream (as SHCreateStreamOnFile gives).
    /// </summary>
    public class ComStreamWrapper : Stream
    {
        private IStream _stream;

        public ComStreamWrapper(IStream stream)
        {
            _stream = stream;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }

        public override long Length
        {
            get
            {
                STATSTG stat;
                _stream.Stat(out stat, 1);
                return stat.cbSize;
            }
        }

        public override long Position
        {
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] data = offset == 0 ? buffer : new byte[count];
            IntPtr pRead = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                _stream.Read(data, count, pRead);
                int nRead = Marshal.ReadInt32(pRead);
                if (offset != 0)
                    Array.Copy(data, 0, buffer, offset, nRead);
                return nRead;
            }
            finally
            {
                Marshal.FreeCoTaskMem(pRead);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            IntPtr pPosition = Marshal.AllocCoTaskMem(sizeof(long));
            try
            {
                _stream.Seek(offset, (int)origin, pPosition);
                return Marshal.ReadInt64(pPosition);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pPosition);
            }
        }

        public override void Flush() { }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (_stream != null)
            {
                if (Marshal.IsComObject(_stream))
                    Marshal.ReleaseComObject(_stream);
                else
                    (_stream as IDisposable)?.Dispose();
                _stream = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// State of a file compressed and uploaded chunk by chunk, kept to resume the upload.
    /// </summary>
    public class CompressedFileInfo
    {
        public string _sFilePath;
        public long _nCompressedPosition;
        public long _nTotalBytesRead;
        public long _nCompressedChunckOffset;
        public string _sFileHash;

        public CompressedFileInfo()
        {
        }

        public CompressedFileInfo(string sFilePath, long nCompressedPosition, long nTotalBytesRead, long nCompressedChunckOffset, string sFileHash)
        {
            _sFilePath = sFilePath;
            _nCompressedPosition = nCompressedPosition;
            _nTotalBytesRead = nTotalBytesRead;
            _nCompressedChunckOffset = nCompressedChunckOffset;
            _sFileHash = sFileHash;
        }
    }

    /// <summary>
    /// Zips a file on the fly into oCompressedOutputStream, from which the uploader takes chunks: one item, as the backup
    /// cache's files (FileCompressor), encrypted (WinZip AES 256) with the encryption password when the file's flags say so.
    /// The compressed bytes not yet uploaded and the state are kept in the online temp folder
    /// (hash_Remaing.dat, hash_CompressedFileInfo.xml) so an interrupted upload resumes.
    /// </summary>
    public class OntheflyZipStreamXceedClass
    {
        public MemoryStream oCompressedOutputStream = new CompressedOutputStream();
        private ZipWriter _compressor;

        public OntheflyZipStreamXceedClass(bool bEncrypted, string sFileName)
        {
            ZipItemLocalHeader header = new ZipItemLocalHeader();
            header.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
            header.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
            header.FileName = "\\" + Path.GetFileName(sFileName ?? "");
            string sPassword = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
            if (bEncrypted && !string.IsNullOrEmpty(sPassword))
            {
                header.EncryptionMethod = EncryptionMethod.WinZipAes256;
                header.EncryptionPassword = sPassword;
            }
            _compressor = new ZipWriter(oCompressedOutputStream, true);
            _compressor.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8;
            _compressor.WriteItemLocalHeader(header);
        }

        private static string sStatePath(string sFilePath, string sSuffix)
        {
            return Path.Combine(Settings.GetInstance()._DalvoniaPaths.OnlineTempPath, Platform.ComputeHashEx(sFilePath) + sSuffix);
        }

        public void vCompress(byte[] buffer, int nCount)
        {
            _compressor.WriteItemData(buffer, 0, nCount);
        }

        public void vCloseCompressedStream()
        {
            _compressor.CloseZipFile();
        }

        public void oReadRemaingFromDisk(string sFilePath, out CompressedFileInfo oInfo)
        {
            oInfo = new CompressedFileInfo("", 0, 0, 0, "");
            string sInfoPath = sStatePath(sFilePath, "_CompressedFileInfo.xml");
            if (!File.Exists(sInfoPath))
                return;
            using (FileStream fs = File.OpenRead(sInfoPath))
                oInfo = (CompressedFileInfo)new XmlSerializer(typeof(CompressedFileInfo)).Deserialize(fs);
            string sRemainingPath = sStatePath(sFilePath, "_Remaing.dat");
            if (File.Exists(sRemainingPath))
            {
                byte[] remaining = File.ReadAllBytes(sRemainingPath);
                oCompressedOutputStream.Write(remaining, 0, remaining.Length);
            }
        }

        public void vResetZipMemoryStream(int nOffset, MemoryStream oRemaining, CompressedFileInfo oState, bool bSaveState)
        {
            oCompressedOutputStream.SetLength(nOffset);
            oRemaining.WriteTo(oCompressedOutputStream);
            if (!bSaveState)
                return;
            File.WriteAllBytes(sStatePath(oState._sFilePath, "_Remaing.dat"), oRemaining.ToArray());
            using (FileStream fs = File.Create(sStatePath(oState._sFilePath, "_CompressedFileInfo.xml")))
                new XmlSerializer(typeof(CompressedFileInfo)).Serialize(fs, oState);
        }

        public void vDeleteStateFilesOnComplete(string sFilePath)
        {
            File.Delete(sStatePath(sFilePath, "_Remaing.dat"));
            File.Delete(sStatePath(sFilePath, "_CompressedFileInfo.xml"));
        }

        public void vClear()
        {
            _compressor.Dispose();
            oCompressedOutputStream.Dispose();
        }
    }

    /// <summary>
    /// The compressed bytes not yet uploaded. The uploader sets the length of all the file's compressed bytes (the chunks
    /// sent and those kept), and -1 once compression ends: a length past the bytes kept leaves them as they are.
    /// </summary>
    public class CompressedOutputStream : MemoryStream
    {
        public override void SetLength(long value)
        {
            if (value >= 0 && value <= Length)
                base.SetLength(value);
        }
    }

    /// <summary>
    /// Files the server stored but could not index (ElasticSearch failure), by hash of destination and file hash.
    /// </summary>
    public class FailedElasticDB
    {
        private static readonly FailedElasticDB _instance = new FailedElasticDB();
        private readonly HashSet<ulong> _items = new HashSet<ulong>();

        public static FailedElasticDB Instance()
        {
            return _instance;
        }

        public static ulong CalculateHash(string sDestination, string sFileHash)
        {
            return Platform.ComputeHashEx(sDestination + "|" + sFileHash);
        }

        public bool IsFileFailed(ulong nHash)
        {
            lock (_items)
                return _items.Contains(nHash);
        }

        public void AddItem(ulong nHash)
        {
            lock (_items)
                _items.Add(nHash);
        }

        public bool TryRemoveItem(ulong nHash)
        {
            lock (_items)
                return _items.Remove(nHash);
        }
    }
}
