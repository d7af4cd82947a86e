using System.IO;

namespace Dalvonia.BackupManager
{
    public static class StaticHelpers
    {
        /// <summary>
        /// A plain (not compressed) copy is good when the destination has the source's size and content.
        /// </summary>
        public static bool VerifyNormalCopyResult(string source, string destination)
        {
            FileInfo src = new FileInfo(source);
            FileInfo dst = new FileInfo(destination);
            if (!src.Exists || !dst.Exists || src.Length != dst.Length)
                return false;
            using (FileStream a = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream b = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] bufA = new byte[65536];
                byte[] bufB = new byte[65536];
                int n;
                while ((n = a.Read(bufA, 0, bufA.Length)) > 0)
                {
                    int m = 0;
                    while (m < n)
                    {
                        int r = b.Read(bufB, m, n - m);
                        if (r <= 0)
                            return false;
                        m += r;
                    }
                    for (int i = 0; i < n; i++)
                        if (bufA[i] != bufB[i])
                            return false;
                }
            }
            return true;
        }
    }
}
