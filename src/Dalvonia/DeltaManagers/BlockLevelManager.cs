/*
 * Chooses a block-level delta method for a file by asking a new xdeltaManager whether xdelta
 * applies to the path, then mapping two of its failure codes to Rsync and every other result to
 * XDelta.
 */
using Dalvonia.xDeltaManager;

namespace Dalvonia.DeltaManagers
{
    class BlockLevelManager
    {


        public enum BlockLevelType
        {
            NoBlockLevel,
            Rsync,
            XDelta
        }

        /// <summary>
        /// Never returns NoBlockLevel; the result is always Rsync or XDelta.
        /// </summary>
        public static BlockLevelType GetBlockLevelType(string path)
        {
            if (IsUseRSync(path))
            {
                return BlockLevelType.Rsync;
            }
            else
            {
                return BlockLevelType.XDelta;
            }
        }


        private static bool IsUseRSync(string path)
        {
            xdeltaManager tempXdelta = new xdeltaManager();
            
            xdeltaManager.ErrorCodes returnCode = tempXdelta.IsUseXdeltaOnFile(path);
            
            // True only for ErrFailFindBase or ErrStartNewVersion; success and all other error
            // codes fall through to XDelta.
            bool result = (   returnCode ==  xdeltaManager.ErrorCodes.ErrFailFindBase || 
                                                 returnCode ==  xdeltaManager.ErrorCodes.ErrStartNewVersion);

            return result;
        }

    }
}
