using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace LanreNor
{
    public static partial class SharedWin32
    {
        // shlwapi's SHCreateStreamOnFile: an IStream reading the file, opened without denying others (STGM_SHARE_DENY_NONE),
        // as the hybrid copy and the hash reader read a file that may be in use
        public static void SHCreateStreamOnFile(string fileName, uint mode, out IStream stream)
        {
            stream = new FileIStream(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        private class FileIStream : IStream, IDisposable
        {
            private readonly FileStream _file;

            public FileIStream(FileStream file)
            {
                _file = file;
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int read = _file.Read(pv, 0, cb);
                if (pcbRead != IntPtr.Zero)
                    Marshal.WriteInt32(pcbRead, read);
            }

            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                long position = _file.Seek(dlibMove, (SeekOrigin)dwOrigin);
                if (plibNewPosition != IntPtr.Zero)
                    Marshal.WriteInt64(plibNewPosition, position);
            }

            public void Stat(out STATSTG pstatstg, int grfStatFlag)
            {
                pstatstg = new STATSTG { type = 2, cbSize = _file.Length, pwcsName = grfStatFlag == 1 ? null : _file.Name }; // STGTY_STREAM
            }

            public void Dispose()
            {
                _file.Dispose();
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void SetSize(long libNewSize) { throw new NotSupportedException(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void Commit(int grfCommitFlags) { }
            public void Revert() { }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
        }
    }
}
