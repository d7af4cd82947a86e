using System;
using System.Collections.Generic;
using System.Threading;

namespace LanreNor
{
    /// <summary>
    /// Drives of the data selection as recorded (volume ID -> drive letter) and as attached now: a drive letter
    /// now held by another volume (another USB disk) is neither scanned nor taken as deleted.
    /// </summary>
    public class AttachedDrives
    {
        public static string sOSDriveLetter = string.Empty;
        public static List<string> lstMappedDrives = new List<string>();
        public static Dictionary<string, string> DicCurrentlyAttachedDrives = new Dictionary<string, string>();
        public static Dictionary<string, string> DicDeserialzedDrives = new Dictionary<string, string>();
        public static ManualResetEvent eventDesirizedDrivelsLoaded = new ManualResetEvent(false);

        public void bShouldDeletedOrScanFromUSB(string sDriveLetter, string sVolumeID, out bool bShouldDelete, out bool bShouldScan)
        {
            string sLetter = PathHelper.AddBS(sDriveLetter.ToLower());
            bool bSameVolume = true;
            if (!string.IsNullOrEmpty(sVolumeID) && sLetter != PathHelper.AddBS(sOSDriveLetter) && !lstMappedDrives.Contains(PathHelper.RemoveBS(sLetter)) && !lstMappedDrives.Contains(sLetter))
            {
                lock (DicDeserialzedDrives)
                {
                    foreach (KeyValuePair<string, string> drive in DicDeserialzedDrives)
                    {
                        if (PathHelper.AddBS(drive.Value.ToLower()) == sLetter && string.Compare(drive.Key, sVolumeID, StringComparison.OrdinalIgnoreCase) != 0)
                            bSameVolume = false;
                        if (string.Compare(drive.Key, sVolumeID, StringComparison.OrdinalIgnoreCase) == 0 && PathHelper.AddBS(drive.Value.ToLower()) == sLetter)
                        {
                            bSameVolume = true;
                            break;
                        }
                    }
                }
            }
            bShouldDelete = bSameVolume;
            bShouldScan = bSameVolume;
        }
    }
}
