using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dalvonia
{
    /// <summary>
    /// Content hashes (a stream or a file read block by block) and the 64-bit path keys of the snapshot DB.
    /// </summary>
    public class HashGenerator
    {
        private HashAlgorithm m_oAlgorithm;
        private byte[] m_arrHash = new byte[0];

        public HashGenerator(HashAlgorithm oAlgorithm)
        {
            m_oAlgorithm = oAlgorithm;
        }

        public void vComputeSubHash(byte[] buffer, int nCount, bool bIsFinalBlock)
        {
            if (bIsFinalBlock)
            {
                m_oAlgorithm.TransformFinalBlock(buffer, 0, Math.Max(nCount, 0));
                m_arrHash = m_oAlgorithm.Hash;
                m_oAlgorithm.Initialize();
            }
            else
            {
                m_oAlgorithm.TransformBlock(buffer, 0, nCount, null, 0);
            }
        }

        public byte[] byteArrComputeHash(Stream oStream)
        {
            m_arrHash = m_oAlgorithm.ComputeHash(oStream);
            return m_arrHash;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in m_arrHash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        // Path keys (snapshot DB, files lists sent as hashes): FNV-1a 64 of the UTF-8 path; Windows paths ignore case.
        public static ulong uComputeHashForString(string s)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                hash = (hash ^ b) * 1099511628211UL;
            }
            return hash;
        }

        public static ulong uComputeHashForStringInvariant(string s)
        {
            return uComputeHashForString(s.ToLowerInvariant());
        }

        public static ulong sComputeHashForString(string s)
        {
            return uComputeHashForString(s.ToLower());
        }

        public static ulong sComputeHashForStringInvariant(string s)
        {
            return uComputeHashForString(s.ToLowerInvariant());
        }

        public static ulong sComputeHashForString(string s, bool isMac)
        {
            return isMac ? sComputeHashForStringInvariant(s) : sComputeHashForString(s);
        }
    }
}
