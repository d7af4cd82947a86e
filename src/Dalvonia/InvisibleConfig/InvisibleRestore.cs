/*
 * Declares an empty class whose only member is a parameterless constructor that does nothing.
 */
using System.Windows.Forms;

using Dalvonia;
using Dalvonia.BackupManager;
using LanreNor;
using Dalvonia.CommonTypes;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleRestore
    {
        public InvisibleRestore()
        {
        }
    }
}
