/*
 * Lists the progress stages of a restore, from Idle through Finished.
 */
using System.Windows.Forms;

namespace QuavaNix
{  
    public enum RestoreProgressState { Idle, Calculating, Running, Finished }
}
