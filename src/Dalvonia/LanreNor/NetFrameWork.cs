using System.Threading;

namespace LanreNor
{
    /// <summary> This class is Singelton pattern matching implementation. 
    /// For this instance creation I mean that to make thread safe when
    ///  instance = object creation is run. </summary>
    public sealed class NetFrameWork
    {
        /// <summary>
        /// PADLOCk is a object reference type. 
        /// </summary>
        private static NetFrameWork instance = null;               /// This object is for thread safe implementation. (Storage)
        private static readonly object padlock = new object();    /// This object is for lock implementation.(Lock)
   
        public bool Ver_4_5_andLater;

        #region Class Constructor
        /// <summary> Class constructor</summary>
        private NetFrameWork()
        {
  
        }
        #endregion

        /// <summary>
        /// Creation and detection both run inside the lock, so the registry is read once and no
        /// caller gets the instance before Ver_4_5_andLater is set.
        /// </summary>
        public static NetFrameWork Instance()
        {
            lock(padlock)
            {
                if (instance == null)
                {
                    instance = new NetFrameWork();
                    instance.detectFrameWorkVersion();
     
                }
            return instance;
            }
        }



        private static bool Get45or451FromRegistry()
        {
            try
            {
                // Always reads the 32-bit registry view, whatever the process bitness.
                using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    // A missing key, a missing Release value or a non-int value throws inside the
                    // try, and the method returns false.
                    int releaseKey = (int)registryKey.GetValue("Release");
                    
                    // Release values at or above this threshold set the flag. Lower values give
                    // false.
                    return (releaseKey >= 378389);
                }
            }
            catch
            {
                return false;
            }
        }
       
        private void detectFrameWorkVersion()
        {
            Ver_4_5_andLater = NetFrameWork.Get45or451FromRegistry();
        }
    }
}
