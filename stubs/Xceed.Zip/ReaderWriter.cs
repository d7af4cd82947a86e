// Replacement of Xceed Zip for .NET (Xceed.Zip.ReaderWriter) for this build, with only the members the code
// calls: a zip written to / read from a stream item by item; DotNetZip's zip streams do the zip work.
using System;
using System.IO;
using System.Text;
using Ionic.Zip;
using CompressionLevel = Xceed.Compression.CompressionLevel;
using CompressionMethod = Xceed.Compression.CompressionMethod;

namespace Xceed.Zip.ReaderWriter
{
    public class ZipItemLocalHeader
    {
        public string FileName { get; set; }
        public CompressionLevel CompressionLevel { get; set; }
        public CompressionMethod CompressionMethod { get; set; }
        public EncryptionMethod EncryptionMethod { get; set; }
        public string EncryptionPassword { get; set; }
        public DateTime LastWriteDateTime { get; set; } = DateTime.Now;
    }

    public class ZipWriter : IDisposable
    {
        private readonly ZipOutputStream _zip;

        // DotNetZip makes the WinZipAes key from the password as UTF-8, the encoding the code sets here.
        public Encoding DefaultPasswordTextEncoding { get; set; }

        public ZipWriter(Stream outputStream) : this(outputStream, false) { }

        // Writes straight on (each item's sizes in a descriptor after its data), never seeking back in the output.
        public ZipWriter(Stream outputStream, bool leaveOpen)
        {
            _zip = new ZipOutputStream(new ForwardStream(outputStream), leaveOpen);
        }

        public void WriteItemLocalHeader(ZipItemLocalHeader header)
        {
            _zip.CompressionMethod = (Ionic.Zip.CompressionMethod)header.CompressionMethod;
            _zip.Password = header.EncryptionPassword;
            _zip.Encryption = (EncryptionAlgorithm)header.EncryptionMethod;
            ZipEntry entry = _zip.PutNextEntry(header.FileName.Replace('\\', '/').TrimStart('/'));
            entry.CompressionLevel = (Ionic.Zlib.CompressionLevel)header.CompressionLevel;
            entry.LastModified = header.LastWriteDateTime;
        }

        public void WriteItemData(byte[] buffer, int offset, int count)
        {
            _zip.Write(buffer, offset, count);
        }

        // Ends the last item and writes the zip's central directory.
        public void CloseZipFile()
        {
            _zip.Dispose();
        }

        public void Dispose()
        {
            _zip.Dispose();
        }
    }

    // The output as a stream that can't seek, so DotNetZip writes it straight on.
    internal class ForwardStream : Stream
    {
        private readonly Stream _output;

        internal ForwardStream(Stream output)
        {
            _output = output;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { _output.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { _output.Write(buffer, offset, count); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _output.Dispose();
        }
    }

    public class ZipReader : IDisposable
    {
        private readonly ZipInputStream _zip;

        // DotNetZip makes the WinZipAes key from the password as UTF-8, the encoding the code sets here.
        public Encoding DefaultPasswordTextEncoding { get; set; }

        public ZipReader(Stream inputStream, string password)
        {
            _zip = new ZipInputStream(inputStream);
            _zip.Password = password;
        }

        // Moves to the next item; null past the last one.
        public ZipItemLocalHeader ReadItemLocalHeader()
        {
            ZipEntry entry = _zip.GetNextEntry();
            return entry == null ? null : new ZipItemLocalHeader { FileName = entry.FileName };
        }

        public int ReadItemData(byte[] buffer, int offset, int count)
        {
            return _zip.Read(buffer, offset, count);
        }

        public void Dispose()
        {
            _zip.Dispose();
        }
    }
}
