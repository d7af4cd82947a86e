namespace Dalvonia
{
    /// <summary>
    /// FileFlags bits as the hybrid repository names its nodes: a block level file that is not its block
    /// source is kept as a delta (.zxd); a compressed file as a zip (.zip).
    /// </summary>
    public static class CommonConstants
    {
        public enum NodeType : ulong
        {
            File = 64        // FileFlags.FlagsNumbers.BlockLevel
        }

        public enum NodeFlags : ulong
        {
            Upload = 2,      // FileFlags.FlagsNumbers.Compressed
            Read = 1024      // FileFlags.FlagsNumbers.BlockSource
        }
    }
}
