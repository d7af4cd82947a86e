/*
 * Queues paths whose folders need refreshing and flushes the queue on a timer. vAddItem and
 * vRemoveItem change a dictionary keyed by a hash of the path, under a lock on that dictionary.
 * Each timer tick takes a snapshot of the dictionary and clears it. It then sets the path and each
 * ancestor below the drive root to OLS_FOLDER_INCLOUD through the shared overlay handler, and on
 * Windows NT 6 or later it tells the shell to refresh the path. vStartShellNotifyHandler starts
 * the ticks and vStopShellNotifyHandler stops them.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using Dalvonia.CommonTypes;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.IO;

namespace Dalvonia
{
    public class ShellNotifyHandler
    {
        [DllImportAttribute("shell32.dll", EntryPoint = "SHChangeNotify")]
        private static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Milliseconds between flushes; only vStartShellNotifyHandler reads it, so changing it
        /// after start does not affect the running timer.
        /// </summary>
        private int nShellNotifyTimeInterval = 30000;
        public int ShellNotifyTimeInterval
        {
            get
            {
                return nShellNotifyTimeInterval;
            }
            set
            {
                nShellNotifyTimeInterval = value;
            }
        }
        private bool bIsIconOvelryEngineEnabled = false;
        public bool IsIconOvelryEngineEnabled
        {
            get
            {
                return bIsIconOvelryEngineEnabled;
            }
            set
            {
                bIsIconOvelryEngineEnabled = value;
            }
        }

        private System.Timers.Timer oShellNotifyTimer;
        private bool bIsCallShellNotify = false;
        /// <summary>
        /// Maps the hash string of a path to the path itself, and also serves as the lock object
        /// for every access.
        /// </summary>
        private Dictionary<string, string> DicCurrentlyBackedUpFilesParents;
        public ShellNotifyHandler()
        {
            DicCurrentlyBackedUpFilesParents = new Dictionary<string, string>();
            OperatingSystem os = Environment.OSVersion;
            // SHChangeNotify is called only on NT-family systems with major version 6 or higher;
            // on other systems ticks still set overlays but send no shell notification.
            bIsCallShellNotify = ((os.Platform == PlatformID.Win32NT) && (os.Version.Major >= 6));

            oShellNotifyTimer = new System.Timers.Timer();

        }

        public void vStartShellNotifyHandler()
        {
            oShellNotifyTimer.Interval = nShellNotifyTimeInterval;
            oShellNotifyTimer.Elapsed += new ElapsedEventHandler(oShellNotifyTimer_Elapsed);
            oShellNotifyTimer.Enabled = true;
        }

        public void vAddItem(string sItemPath, bool bRemoveIcon = false)
        {
            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    string key = Platform.ComputeHashEx(sItemPath).ToString();
                    // A path that is already queued under the same hash key is ignored, so
                    // repeated adds within one interval lead to a single flush.
                    if(!DicCurrentlyBackedUpFilesParents.ContainsKey(key))
                        DicCurrentlyBackedUpFilesParents.Add(key, sItemPath);
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vAddItem Exception .... Ex Message " + exp.Message);
            }
        }
        public void vRemoveItem(string sItemPath, bool bRemoveIcon = false)
        {
            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    string key = Platform.ComputeHashEx(sItemPath).ToString();
                    if (DicCurrentlyBackedUpFilesParents.ContainsKey(key))
                    {
                        DicCurrentlyBackedUpFilesParents.Remove(key);
                        CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem ::: " + sItemPath);
                    }
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem Exception .... Ex Message " + exp.Message);
            }
        }


        private void oShellNotifyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // An empty culture name gives the invariant culture, which this timer thread then uses
            // for the rest of the pass.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            // The timer stays disabled for the whole pass and is re-enabled in finally, so a slow
            // pass cannot overlap the next tick.
            oShellNotifyTimer.Enabled = false;
            try
            {
                string[] arrPathList;
                // Snapshot and clear under the lock, so paths added during the pass wait for the
                // next tick.
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    arrPathList = new string[DicCurrentlyBackedUpFilesParents.Count];
                    DicCurrentlyBackedUpFilesParents.Values.CopyTo(arrPathList, 0);
                    DicCurrentlyBackedUpFilesParents.Clear();
                }

                foreach (string FilePath in arrPathList)
                {
                    List<string> lstParentPath = new List<string>();
                    lstParentPath = lstGetAllParentsonPath(FilePath);
                    if (lstParentPath != null)
                    {
                        foreach (string sParentPath in lstParentPath)
                        {
                            if (CoreStaticMembers.oIconOverlayhandler != null)
                            {
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sParentPath, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                            }
                        }
                    }

                   if (bIsCallShellNotify)
                   {
                        // StringToHGlobalAuto gives a wide string on NT systems, which matches
                        // SHCNF_PATHW; finally frees the buffer even if the call throws.
                        IntPtr pFilePath = Marshal.StringToHGlobalAuto(FilePath);
                        try
                        {
                            SHChangeNotify(HChangeNotifyEventID.SHCNE_UPDATEITEM, HChangeNotifyFlags.SHCNF_PATHW |
                            HChangeNotifyFlags.SHCNF_FLUSH, pFilePath, IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pFilePath);
                        }
                   }

                   lock (DicCurrentlyBackedUpFilesParents)
                    {
                        // If vAddItem queued this same path again during the pass, this also drops
                        // that entry, so it is not flushed on the next tick.
                        DicCurrentlyBackedUpFilesParents.Remove(Platform.ComputeHashEx(FilePath).ToString());
                    }
                }
            }
            catch (Exception exp)
            {
                // An exception ends the pass, and the paths left in the snapshot are not retried,
                // because the dictionary was already cleared.
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ oShellNotifyTimer_Elapsed Exception .... Ex Message " + exp.Message);
            }
            finally
            {
                oShellNotifyTimer.Enabled = true;
            }
        }

        public void vStopShellNotifyHandler()
        {
            if (oShellNotifyTimer != null)
                oShellNotifyTimer.Stop();
        }


        /// <summary>
        /// Returns sPath and each ancestor up to the drive root, but not the root itself:
        /// C:\Data\Docs\a.txt gives C:\Data\Docs\a.txt, C:\Data\Docs and C:\Data. A root path gives
        /// an empty list, and on an exception the list built so far is returned.
        /// </summary>
        private List<string> lstGetAllParentsonPath(string sPath)
        {
            List<string> lstParents = new List<string>();
            try
            {
                bool isRootPath = Path.GetPathRoot(sPath).ToLower() == sPath.ToLower();
                string sNewPath = sPath;
                while (!isRootPath)
                {
                    lstParents.Add(sNewPath);
                    sNewPath = Directory.GetParent(sNewPath).FullName;
                    isRootPath = Path.GetPathRoot(sNewPath).ToLower() == sNewPath.ToLower();
                }
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ lstGetAllParentsonPath Exceptiion ::: " + exp.Message);
            }
            return lstParents;
        }

    }


    /// <summary>
    /// Holds a path and a flag; its only constructor is private, so no code outside this class can
    /// create one.
    /// </summary>
    public class ShellNotifyItem
    {
        public string sItemPath;
        bool bRemoveIcon;
        private ShellNotifyItem(string _sItemType, bool _bRemoveIcon)
        {
            sItemPath = _sItemType;
            bRemoveIcon = _bRemoveIcon;
        }
    }

}
