/*
 * Lazily creates one shared instance. On first access it queries WMI Win32_OperatingSystem for the
 * version string and parses its first two dot-separated numbers into Major and Minor. Instance
 * holds a lock around creation and the parse, so later callers get the same object with the fields
 * already set.
 */
using System;
using System.Management;
using System.Threading;
using System.Collections.Generic;

namespace LanreNor
{
    /// <summary> This class is Singelton pattern matching implementation. 
    /// For this instance creation I mean that to make thread safe when
    ///  instance = object creation is run. </summary>
    public sealed class Operating_System_Info
    {
        /// <summary>
        /// PADLOCk is a object reference type. 
        /// </summary>
        private static Operating_System_Info instance = null;               /// This object is for thread safe implementation. (Storage)
        private static readonly object padlock = new object();    /// This object is for lock implementation.(Lock)
   

        #region Class Constructor
        /// <summary> Class constructor</summary>
        private Operating_System_Info()
        {
  
        }
        #endregion

        public static Operating_System_Info Instance()
        {
            // The null check, creation and OS_Info all run under the lock, so no caller receives
            // the instance before parsing has run.
            lock(padlock)
            {
                if (instance == null)
                {
                    instance = new Operating_System_Info();
                    instance.OS_Info();
     
                }
            return instance;
            }
        }

        public int Major; 
        public int Minor;




        /// <summary>
        /// Returns the caption as Key and the version as Value. If several rows come back, the last
        /// one wins. With no rows or on an exception, both stay null.
        /// </summary>
        private static KeyValuePair<string ,string> GetOSVersionAndCaption()
        {
            KeyValuePair<string ,string> versionAndCaption = new KeyValuePair<string ,string>();
            System.Management.ManagementObjectSearcher searcher =
            new System.Management.ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");

            try
            {
                foreach (System.Management.ManagementObject os in searcher.Get())
                {
                    string version = os["Version"].ToString();
                    string caption = os["Caption"].ToString();

                    versionAndCaption = new KeyValuePair<string, string>(caption, version);

                }
            }
            catch { }

            return versionAndCaption;

        }

        private void OS_Info()
        {
            KeyValuePair<string, string> versionAndCaption = Operating_System_Info.GetOSVersionAndCaption();
            string operatingSystemVersion = versionAndCaption.Value.ToString();
           
            // The version must contain at least two dots. For example, with 6.1.7601 the first dot
            // is at 1, giving major "6". The second dot is at 3, so the minor part is the
            // substring from 2 with length 1, which is "1".
            int indexOfFirstDot = operatingSystemVersion.IndexOf('.');
            string majorVersionAsString = operatingSystemVersion.Substring(0, indexOfFirstDot);
            int indexOfSeccondDot = operatingSystemVersion.IndexOf('.' , indexOfFirstDot+1);
            string minorVersionAsString = operatingSystemVersion.Substring(indexOfFirstDot + 1, indexOfSeccondDot-(indexOfFirstDot+1));

            Major = int.Parse(majorVersionAsString);
            Minor = int.Parse(minorVersionAsString);

        }

    }
}
