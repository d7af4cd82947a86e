using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using CSWindowsServiceRecoveryProperty;

namespace Dalvonia
{
    /// <summary>
    /// Connects the network drives that a loaded user profile lists (its HKCU\Network\&lt;letter&gt;\RemotePath),
    /// for the user the caller impersonates.
    /// </summary>
    public class MappedDrives
    {
        public bool ConnectAllMappedDrives(IntPtr userToken, CommonWin32.PROFILEINFO profInfo)
        {
            if (userToken == IntPtr.Zero || profInfo.hProfile == IntPtr.Zero)
                return false;

            bool result = true;
            using (RegistryKey hkcu = RegistryKey.FromHandle(new SafeRegistryHandle(profInfo.hProfile, false)))
            using (RegistryKey network = hkcu.OpenSubKey("Network"))
            {
                if (network == null)
                    return true;
                NetworkDrive nd = new NetworkDrive();
                foreach (string letter in network.GetSubKeyNames())
                {
                    using (RegistryKey drive = network.OpenSubKey(letter))
                    {
                        string remotePath = drive == null ? null : drive.GetValue("RemotePath") as string;
                        if (string.IsNullOrEmpty(remotePath))
                            continue;
                        int mapResult = nd.MapNetworkDrive(remotePath, letter + ":", "", "");
                        if (mapResult == 0 || mapResult == 85)
                            SessionLogger.LogString("Network " + remotePath + " into drive : " + letter + ": Connected successfully");
                        else
                        {
                            SessionLogger.LogError(string.Format("couldn't map : Network {0} into drive {1}: . Error Code : {2}", remotePath, letter, mapResult));
                            result = false;
                        }
                    }
                }
            }
            return result;
        }
    }
}
