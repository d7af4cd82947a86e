using System;
using System.IO;
using System.Security.Cryptography;
using Dalvonia.CommonTypes;

namespace Dalvonia.ThumbnailsManager
{
    /// <summary>
    /// Makes the small (.Sgsthumb) and large (.Lgsthumb) thumbnails of an image in the thumbnails cache, and their hashes.
    /// </summary>
    public class ThumbnailsManager
    {
        private string m_sFilePath;
        public string sSmallThumbHash = string.Empty;
        public string sLargeThumbHash = string.Empty;

        public ThumbnailsManager(string sFilePath)
        {
            m_sFilePath = sFilePath;
        }

        public void vGenerateThumbs()
        {
            string sBase = Path.Combine(CoreStaticMembers.oSettings.ThumbnailsCacheFolder, Platform.ComputeHashEx(m_sFilePath).ToString());
            sSmallThumbHash = sGenerate(sBase + ".Sgsthumb", 90, 40);
            sLargeThumbHash = sGenerate(sBase + ".Lgsthumb", 600, 60);
        }

        private string sGenerate(string sThumbPath, int nSize, long lQuality)
        {
            try
            {
                new BririRo.ThumbnailsGenerator().vGenerateThumbnail(m_sFilePath, sThumbPath, nSize, nSize, lQuality, null);
                HashGenerator oHash = new HashGenerator(new MD5CryptoServiceProvider());
                using (FileStream fs = new FileStream(sThumbPath, FileMode.Open, FileAccess.Read))
                {
                    oHash.byteArrComputeHash(fs);
                }
                return oHash.ToString();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed generating thumbnail: " + sThumbPath, ex);
                return string.Empty;
            }
        }
    }
}
