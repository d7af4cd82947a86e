/*
 * Reads and writes keys in an INI file through the kernel32 private-profile functions, using the
 * path given at construction.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace Dalvonia
{
    public class IniFile
    {
        public string path;

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }


        /// <summary>
        /// Returns an empty string for a missing section or key. The 255-character buffer truncates
        /// longer values.
        /// </summary>
        public String IniReadValue(string Section, string Key)
        {
            StringBuilder result = new StringBuilder(255);
            int nChars = GetPrivateProfileString(Section, Key, "", result, 255, this.path);

            return result.ToString();
        }
    }
}
