/*
 * Plain data holder that carries a file system entry together with its original path, volume
 * source, custom extension, block-level flags and a cost value.
 */
using System;
using System.IO;

namespace Dalvonia.CommonTypes
{
    public class CompressorFileInfo
    {
        public FileSystemInfo SourceFileInfo;
        public String sCustomExtension = String.Empty;
        public String sOriginalFilePath;
        public String sVolumeSource;
        public bool bIsBlockLevel = false;
        public bool bIsBlockLevelRSync = false;
        public bool bIsBlockSource = false;
        public bool bUseThisFileCost = false;
        public Int64 nFileCost = 0;
    }
}
