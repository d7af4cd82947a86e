/*
 * Describes one file to restore: its source URL, destination and temporary paths, sizes, dates and
 * a bit-flag set that the Is properties test. It can also hold a map of byte-range chunks keyed by
 * offset. A single lock object guards that map, so callers on different threads can add, read and
 * clear chunks. RestoreChunkInfo is the value type stored per chunk.
 */
namespace Dalvonia
{
    using System;
    using System.Collections.Generic;
    using Dalvonia.BackupManager;
    using System.Diagnostics;

    public class RestoreFileInfoItem
    {
        public RestoreFileInfoItem(bool bInit = false)
        {
            this.FilePath = string.Empty;
            this.DownloadURL = string.Empty;
            this.RestoreLocation = string.Empty;
            this.TempCacheLocation = string.Empty;
            this.TempDeltaRepository = string.Empty;
            this.FileSizeFlat = 0; /*unknown*/
            this.FileSizeCompressed = 0; /*unknown*/
            this.FillSize = 0;
            this.FileAttributes = 0;
            this.ModDate = DateTime.MinValue;
            this.BackupDate = DateTime.MinValue;
            // Starts from the Flat flag alone, so every Is flag property reads false until other
            // bits are set.
            this.Flags = FileFlags.FlagsNumbers.Flat; // always init with Flat
            this.CSFileID = 0;
            this.IsRestoreSuccess = false;
            this.UseLongPathAsDest = false;
            this.IsRangedFile = false;
            this.DeleteAfterCopy = true;

            this._fileChunks = null;
            this._offsetLock = new object();
        }

        public String FilePath;
        public String DownloadURL;
        public String RestoreLocation;
        public String TempCacheLocation;
        public String TempDeltaRepository;
        public UInt64 CSFileID;
        public UInt64 FileSizeFlat; // Flat size means uncompressed and unencrypted actual file size
        public UInt64 FileSizeCompressed; // this file size means what is actually there on the ftp server
        public UInt64 FillSize; // filled size, can apply to any file but mostly used for stub files
        public Int32 FileAttributes;
        public DateTime ModDate;
        public DateTime BackupDate;
        public FileFlags.FlagsNumbers Flags;
        public Boolean IsRestoreSuccess;
        public Boolean UseLongPathAsDest;
        public Boolean IsRangedFile;
        public Boolean DeleteAfterCopy;
        public Boolean IsBlockFile
        { 
            get
            {
                // Masks Flags with one bit; Convert.ToBoolean yields true for any nonzero result,
                // so other set bits do not affect the answer.
                return Convert.ToBoolean(this.Flags & FileFlags.FlagsNumbers.BlockLevel);
            } 
        }

        public Boolean IsBlockSource
        {
            get
            {
                return Convert.ToBoolean(this.Flags & FileFlags.FlagsNumbers.BlockSource);
            }
        }

        public Boolean IsFileCompressed
        {
            get
            {
                return Convert.ToBoolean(this.Flags & FileFlags.FlagsNumbers.Compressed);
            }
        }

        public Boolean IsFileEncrypted
        {
            get
            {
                return Convert.ToBoolean(this.Flags & FileFlags.FlagsNumbers.Encrypted);
            }
        }

        public Boolean FakeComplete = false;

        /// <summary>
        /// Stays null until the first valid chunk is added, so an item with no chunks allocates no
        /// dictionary.
        /// </summary>
        private Dictionary<ulong, RestoreChunkInfo> _fileChunks;

        private readonly object _offsetLock;
        
        /// <summary>
        /// Adds or replaces the chunk for offsetId, so a second call with the same id overwrites
        /// the first; chunks whose RangeSize is zero are dropped without error.
        /// </summary>
        public void AddOrUpdateChunkInfo
        (
            ulong offsetId,
            RestoreChunkInfo info
        )
        {
            lock (this._offsetLock)
            {
                if (!info.IsValid)
                    return;

                if (this._fileChunks == null)
                    this._fileChunks = new Dictionary<ulong, RestoreChunkInfo>();

                this._fileChunks[offsetId] = info;
            }
        }

        public RestoreChunkInfo GetChunkInfoFromId(ulong offsetId)
        {
            // Trips in debug builds when no chunk was ever added; release builds skip the assert
            // and fall through to the default result.
            Debug.Assert(this._fileChunks != null);
            lock (this._offsetLock)
            {
                if (this._fileChunks != null &&
                    this._fileChunks.ContainsKey(offsetId))
                {
                    // Returns a copy of the stored struct, so setting IsFinished on the result
                    // does not change the map until it is passed back to AddOrUpdateChunkInfo.
                    RestoreChunkInfo result;
                    this._fileChunks.TryGetValue(offsetId, out result);
                    return result;
                }
            }

            // Missing id or no map yields a default struct: zero range, null strings, IsValid
            // false.
            return new RestoreChunkInfo();
        }

        /// <summary>
        /// Empties the map but keeps the dictionary instance, so later adds reuse it.
        /// </summary>
        public void ClearChunks()
        {
            lock (this._offsetLock)
            {
                if (this._fileChunks != null)
                    this._fileChunks.Clear();
            }
        }
    }

    public struct RestoreChunkInfo
    {
        public UInt64 RangeStart;
        public UInt64 RangeEnd;
        public String DownloadURL;
        public UInt64 RangeSize
        {
            get
            {
                // Byte length of the range, computed as end minus start; for example, 1000 to 1500
                // gives 500.
                return (RangeEnd - RangeStart);
            }
        }

        public Boolean IsValid
        {
            get
            {
                // A zero-length range counts as invalid, which is the test AddOrUpdateChunkInfo
                // uses to reject chunks.
                return (this.RangeSize > 0);
            }
        }

        public Boolean IsFinished;

        public String TempCacheLocation;
    }

}
