/*
 * Reports whether SQL Server appears to be installed by probing two registry keys under HKLM. The
 * view is chosen to match the operating system's bitness. Either key being present yields true,
 * and any exception yields false.
 */
using System;
using System.Management;
using System.Data.SqlClient;
using System.Data.Sql;


using Microsoft.Win32;

namespace LanreNor
{
    public class MSSQLVerifier
    {
        public static bool IsMSSQLInstalled()
        {
            bool retValue = false;

            try
            {
                // On a 64-bit OS the 64-bit view is opened so that native keys are visible. The
                // second key reads the Wow6432Node path directly.
                RegistryView type = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, type))
                {
                    RegistryKey regKeyLM = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL", false);
                    RegistryKey regKeyLM32 = hklm.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server", false);


                    if (regKeyLM != null)
                        retValue = true;

                    else if (regKeyLM32 != null)
                        retValue = true;
                    else
                        retValue = false;
                }

            }
            catch (Exception ex)
            {
                retValue = false;

            }

            return retValue;
        }
    }
}
