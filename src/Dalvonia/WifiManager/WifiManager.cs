using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dalvonia.WifiManager
{
    /// <summary>
    /// Wireless networks the machine is connected to, checked against the networks the backup may use.
    /// </summary>
    public class WifiManager
    {
        // Names of the networks the backup may run on; empty: any network.
        public static List<string> AllowedSSIDs = new List<string>();

        /// <summary>
        /// SSIDs of the connected wireless interfaces, read from "netsh wlan show interfaces" (none when there is no WLAN service).
        /// </summary>
        public List<string> GetConnectedSSIDs()
        {
            List<string> ssids = new List<string>();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netsh", "wlan show interfaces") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    string line;
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        string[] parts = line.Split(new[] { ':' }, 2);
                        if (parts.Length == 2 && parts[0].Trim() == "SSID")
                            ssids.Add(parts[1].Trim());
                    }
                    p.WaitForExit();
                }
            }
            catch (Exception)
            {
            }
            return ssids;
        }

        public bool IsSSIDAllowed()
        {
            if (AllowedSSIDs.Count == 0)
                return true;
            foreach (string ssid in GetConnectedSSIDs())
            {
                if (!AllowedSSIDs.Contains(ssid))
                    return false;
            }
            return true;
        }
    }
}
