/*
 * Keeps a 64-bit file flag word and a set of bool fields in step. Each setter stores its bool and
 * then ORs in or masks out one bit of flags, and the ulong constructor unpacks the word into the
 * bools. Bits that have no property stay in flags exactly as they were passed to the constructor
 * and come back unchanged through Flags. FlagsNumbers names the bit values, including bits with no
 * property here and a few aliases that share one value.
 */
using System;

namespace Dalvonia.BackupManager
{
  public class FileFlags
  {
    /// <summary>
    /// Cached copies of single bits, so the getters return a field instead of testing flags; each
    /// setter keeps the cached bool and its bit in agreement.
    /// </summary>
    private bool isFlat = false;
    private bool isFolder = false;
    private bool isCompressed = false;
    private bool isXCeedCompressed = false;
    private bool isEncrypted = false;
    private bool isDeleted = false;
    private bool isWebHidden = false;
    private bool isWebDeleted = false;
    private bool isBlockLevel = false;
    private bool isHasThumb = false;
    private bool isSmallThumb = false;
    private bool isLargeThumb = false;
    private bool isBlockSource = false;
    private bool isRsync = false;
    private bool isColdStorage = false;
    private bool isHybrid = false;
    private bool isOCR = false;
    /// <summary>
    /// The packed word that Flags returns; it changes only through the constructors and the setters
    /// below.
    /// </summary>
    private ulong flags;

    public ulong Flags
    {
      get
      {
        return this.flags;
      }
    }

    public bool IsCompressed
    {
      get
      {
        return this.isCompressed;
      }
      set
      {
        this.isCompressed = value;
        // The clear mask is ulong.MaxValue minus 2, so every bit except value 2 is set and the AND
        // clears only that bit; for example flags 7 (folder, compressed, encrypted) with
        // IsCompressed set false gives 7 & ~2 = 5.
        if (this.isCompressed)
          this.flags |= 2UL;
        else
          this.flags &= 18446744073709551613UL;
      }
    }

    public bool IsXCeedCompressed
    {
      get
      {
        return this.isXCeedCompressed;
      }
      set
      {
        this.isXCeedCompressed = value;
        // The XCeed bit is 2^34, above the low 32 bits, which is why the word is a ulong; its
        // clear mask is again ulong.MaxValue minus that bit.
        if (this.isXCeedCompressed)
          this.flags |= 17179869184UL;
        else
          this.flags &= 18446744056529682431UL;
      }
    }

    public bool IsColdStorage
    {
      get
      {
        return this.isColdStorage;
      }
      set
      {
        this.isColdStorage = value;
        // ColdStorage is bit 0x40000; clearing it with the complement mask leaves every other bit,
        // including ones with no property, as they were.
        if (this.isColdStorage)
          this.flags |= 262144UL;
        else
          this.flags &= 18446744073709289471UL;
      }
    }

    public bool IsOCR
    {
      get
      {
        return this.isOCR;
      }
      set
      {
        this.isOCR = value;
        if (this.isOCR)
          this.flags |= 67108864UL;
        else
          this.flags &= 18446744073642442751UL;
      }
    }

    /// <summary>
    /// Copies the raw word first, so every bit survives, including bits with no property such as
    /// S3Storage 524288. Each bool is then set from a masked test, and Convert.ToBoolean on a ulong
    /// is true for any nonzero value. For example 262146 (0x40002) gives isCompressed and
    /// isColdStorage true and all the others false.
    /// </summary>
    public FileFlags(ulong flags)
    {
      this.flags = flags;
      // This one line goes through the setter rather than the field, which writes bit 2 back into
      // flags; the word does not change because that bit was just read from it.
      this.IsCompressed = Convert.ToBoolean(flags & 2UL);
      this.isXCeedCompressed = Convert.ToBoolean(flags & 17179869184UL);
      this.isEncrypted = Convert.ToBoolean(flags & 4UL);
      this.isWebHidden = Convert.ToBoolean(flags & 16UL);
      this.isBlockLevel = Convert.ToBoolean(flags & 64UL);
      this.isFlat = Convert.ToBoolean(flags & 0UL);
      this.isFolder = Convert.ToBoolean(flags & 1UL);
      this.isHasThumb = Convert.ToBoolean(flags & 128UL);
      this.isSmallThumb = Convert.ToBoolean(flags & 256UL);
      this.isLargeThumb = Convert.ToBoolean(flags & 512UL);
      this.isBlockSource = Convert.ToBoolean(flags & 1024UL);
      this.isRsync = Convert.ToBoolean(flags & 8388608UL);
      this.isWebDeleted = Convert.ToBoolean(flags & 32UL);
      this.isColdStorage = Convert.ToBoolean(flags & 262144UL);
      this.isOCR = Convert.ToBoolean(flags & 67108864UL);
      this.isDeleted = Convert.ToBoolean(flags & 8UL);
      this.isHybrid = Convert.ToBoolean(flags & 4194304UL);
    }

    /// <summary>
    /// Starts with every bool false and an empty word; setting properties afterwards builds the
    /// word, for example IsFolder and then IsEncrypted gives 1 | 4 = 5.
    /// </summary>
    public FileFlags()
    {
      this.flags = 0UL;
    }

    public bool IsFolder
    {
      get
      {
        return this.isFolder;
      }
      set
      {
        this.isFolder = value;
        if (this.isFolder)
          this.flags |= 1UL;
        else
          this.flags &= 18446744073709551614UL;
      }
    }

    public bool IsFlat
    {
      get
      {
        return this.isFlat;
      }
      set
      {
        this.isFlat = value;
        if (this.isFlat)
          this.flags |= 0UL;
        else
          this.flags &= ulong.MaxValue;
      }
    }

    public bool IsEncrypted
    {
      get
      {
        return this.isEncrypted;
      }
      set
      {
        this.isEncrypted = value;
        if (this.isEncrypted)
          this.flags |= 4UL;
        else
          this.flags &= 18446744073709551611UL;
      }
    }

    public bool IsWebHidden
    {
      get
      {
        return this.isWebHidden;
      }
      set
      {
        this.isWebHidden = value;
        if (this.isWebHidden)
          this.flags |= 16UL;
        else
          this.flags &= 18446744073709551599UL;
      }
    }
    /// <summary>
    /// Bit 8 is separate from IsWebDeleted's bit 32 and from the PermanentDeleted enum value, which
    /// has no property here.
    /// </summary>
    public bool IsDeleted
    {
      get
      {
        return this.isDeleted;
      }
      set
      {
        this.isDeleted = value;
        if (this.isDeleted)
          this.flags |= 8UL;
        else
          this.flags &= 18446744073709551607UL;
      }
    }

    public bool IsBlockLevel
    {
      get
      {
        return this.isBlockLevel;
      }
      set
      {
        this.isBlockLevel = value;
        if (this.isBlockLevel)
          this.flags |= 64UL;
        else
          this.flags &= 18446744073709551551UL;
      }
    }

    public bool IsHasThumb
    {
      get
      {
        return this.isHasThumb;
      }
      set
      {
        this.isHasThumb = value;
        if (this.isHasThumb)
          this.flags |= 128UL;
        else
          this.flags &= 18446744073709551487UL;
      }
    }

    public bool IsLargeThumb
    {
      get
      {
        return this.isLargeThumb;
      }
      set
      {
        this.isLargeThumb = value;
        if (this.isLargeThumb)
          this.flags |= 512UL;
        else
          this.flags &= 18446744073709551103UL;
      }
    }

    public bool IsSmallThumb
    {
      get
      {
        return this.isSmallThumb;
      }
      set
      {
        this.isSmallThumb = value;
        if (this.isSmallThumb)
          this.flags |= 256UL;
        else
          this.flags &= 18446744073709551359UL;
      }
    }

    /// <summary>
    /// Bit 8388608 (2^23) is the value that both FlagsNumbers.RSyncDelta and its alias RsyncDelta
    /// carry.
    /// </summary>
    public bool IsRSync
    {
      get
      {
        return this.isRsync;
      }
      set
      {
        this.isRsync = value;
        if (this.isRsync)
          this.flags |= 8388608UL;
        else
          this.flags &= 18446744073701163007UL;
      }
    }

    public bool IsBlockSource
    {
      get
      {
        return this.isBlockSource;
      }
      set
      {
        this.isBlockSource = value;
        if (this.isBlockSource)
          this.flags |= 1024UL;
        else
          this.flags &= 18446744073709550591UL;
      }
    }

    public bool IsWebDeleted
    {
      get
      {
        return this.isWebDeleted;
      }
      set
      {
        this.isWebDeleted = value;
        if (this.isWebDeleted)
          this.flags |= 32UL;
        else
          this.flags &= 18446744073709551583UL;
      }
    }

    public bool IsHybrid
    {
      get
      {
        return this.isHybrid;
      }
      set
      {
        this.isHybrid = value;
        if (this.isHybrid)
          this.flags |= 4194304UL;
        else
          this.flags &= 18446744073705357311UL;
      }
    }

    /// <summary>
    /// Each non-zero member is a single power of two, so any set can be ORed into one word and
    /// tested with &amp;, as the properties do. Flat is 0 and so can never be found set by a mask
    /// test.
    /// </summary>
    [Flags]
    public enum FlagsNumbers : ulong
    {
      Flat = (ulong) 0,
      Folder = (ulong) 1,
      Compressed = (ulong) 2,
      Encrypted = (ulong) 4,
      Deleted = (ulong) 8,
      WebHidden = (ulong) 16,
      WebDeleted = (ulong) 32,
      BlockLevel = (ulong) 64,
      HasThumb = (ulong) 128,
      SmallThumb = (ulong) 256,
      LargeThumb = (ulong) 512,
      BlockSource = (ulong) 1024,
      /// <summary>
      /// CalVersion through Network, and most members after them, have no property in this class;
      /// they persist only inside the raw word that Flags returns.
      /// </summary>
      CalVersion = (ulong) 2048,
      Desktop = (ulong) 4096,
      Music = (ulong) 8192,
      Videos = (ulong) 16384,
      Pictures = (ulong) 32768,
      Documents = (ulong) 65536,
      Network = (ulong) 131072,
      ColdStorage = (ulong) 262144, // 0x0000000000040000
      S3Storage = (ulong) 524288, // 0x0000000000080000
      WebUpload = (ulong) 1048576, // 0x0000000000100000
      CESP = (ulong) 2097152, // 0x0000000000200000
      HybridEnabled = (ulong) 4194304, // 0x0000000000400000
      RSyncDelta = (ulong) 8388608, // 0x0000000000800000
      MissingFile = (ulong) 16777216, // 0x0000000001000000
      HasTranscode = (ulong) 33554432, // 0x0000000002000000
      OCR = (ulong) 67108864, // 0x0000000004000000
      MediumThumb = (ulong) 134217728, // 0x0000000008000000
      TranscodingPending = (ulong) 268435456, // 0x0000000010000000
      CroppedThumb = (ulong) 536870912, // 0x0000000020000000
      HDTranscoding = (ulong) 1073741824, // 0x0000000040000000
      FHDTranscoding = (ulong) 2147483648, // 0x0000000080000000
      PermanentDeleted = (ulong) 4294967296, // 0x0000000100000000
      VirusRenameFile = (ulong) 8589934592, // 0x0000000200000000
      XCeedCompressed = (ulong) 17179869184, // 0x0000000400000000
      Delta = BlockLevel, // a block level file stored as its delta
      RsyncDelta = RSyncDelta,
      RSyncSource = BlockSource, // the base an rsync delta applies to
    }
  }
}
