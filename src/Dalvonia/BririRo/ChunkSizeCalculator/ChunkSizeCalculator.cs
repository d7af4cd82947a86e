using Dalvonia;

namespace BririRo.ChunkSizeCalculator
{
    /// <summary>
    /// The chunk size the online storage uses for a file (the ChunkSize of the online settings).
    /// </summary>
    public class ChunkSizeCalculator
    {
        private static readonly ChunkSizeCalculator _instance = new ChunkSizeCalculator();

        public static ChunkSizeCalculator Instance()
        {
            return _instance;
        }

        public int GetChunkSize(ulong lFileSize)
        {
            return (int)Settings.GetInstance()._OnlineSettings.ChunkSize;
        }
    }
}
