using System.Runtime.InteropServices.ComTypes;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The engine names the plugin's stream over a COM IStream (Timeline.Online.Classes) from its own namespace.
    /// </summary>
    class ComStreamWrapper : Timeline.Online.Classes.ComStreamWrapper
    {
        public ComStreamWrapper(IStream stream) : base(stream)
        {
        }
    }
}
