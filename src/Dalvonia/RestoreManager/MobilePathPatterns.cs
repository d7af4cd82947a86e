/*
 * Turns mobile backup paths of the form "<storage>/<folder>/..." into readable paths. The regexes
 * accept a storage digit 1 or 2, either kind of slash, and a folder number taken from
 * MobileFolderIDs. MobileDirectoryNames is a process-wide registry that is filled through AddName.
 * GetReadableMobilePath checks a path against AllowedMobilePaths, splits it, and replaces both
 * numeric parts with their registered names, so names must be added before translation or the
 * result is an empty string.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using JalteTra;
using Dalvonia.CommonTypes;

namespace Dalvonia.RestoreManager
{
    public class MobilePathPatterns
    {
        public static Regex DocumentsPath = new Regex("^[12](\\\\|\\/)40.*", RegexOptions.Compiled);
        public static Regex DocumentsFolder = new Regex("^[12](\\\\|\\/)40$", RegexOptions.Compiled);
        public static Regex PhotosPath = new Regex("^[12](\\\\|\\/)50.*", RegexOptions.Compiled);
        public static Regex PhotosFolder = new Regex("^[12](\\\\|\\/)50$", RegexOptions.Compiled);
        public static Regex MusicPath = new Regex("^[12](\\\\|\\/)60.*", RegexOptions.Compiled);
        public static Regex MusicFolder = new Regex("^[12](\\\\|\\/)60$", RegexOptions.Compiled);
        public static Regex VideosPath = new Regex("^[12](\\\\|\\/)70.*", RegexOptions.Compiled);
        public static Regex VideosFolder = new Regex("^[12](\\\\|\\/)70$", RegexOptions.Compiled);
        /// <summary>
        /// Union of the four Path patterns; a path that fails it makes GetReadableMobilePath return
        /// "" before any splitting happens.
        /// </summary>
        public static Regex AllowedMobilePaths = new Regex(@"^[12](\\|\/)(40|50|60|70).*",RegexOptions.Compiled);

        /// <summary>
        /// The numeric values are the segments the regexes match, e.g. Photos = 50 appears in a
        /// path as "1/50".
        /// </summary>
        public enum MobileFolderIDs : int
        {
            InternalStorage = 1,
            ExternalStorage = 2,
            Contacts = 10,
            CallLog = 20,
            SMS = 30,
            Bookmarks = 35,
            Documents = 40,
            Photos = 50,
            Music = 60,
            Videos = 70,
            Calendar = 80
        };

        public class MobileDirectoryNames
        {
            /// <summary>
            /// Filled only through AddName; looking up an absent id yields "" rather than throwing.
            /// </summary>
            private Dictionary<MobileFolderIDs, string> _names;            

            private MobileDirectoryNames()
            {
                _names = new Dictionary<MobileFolderIDs, string>();                
            }

            /// <summary>
            /// Returns the singleton instance, created under a lock
            /// </summary>
            /// <returns></returns>
            static private MobileDirectoryNames _instace = null;
            static private Object _lock = new Object();
            /// <summary>
            /// The lock makes concurrent first calls share one instance, so names added through one
            /// caller are visible to all callers.
            /// </summary>
            static public MobileDirectoryNames Instance()
            {
                lock (_lock)
                {
                    return _instace ?? (_instace = new MobileDirectoryNames());
                }
            }

            /// <summary>
            /// The first name registered for an id wins; later calls with the same id are ignored
            /// rather than overwriting it.
            /// </summary>
            public void AddName(MobileFolderIDs id, string name)
            {
                if (_names.ContainsKey(id))
                    return;

                _names[id] = name;
            }

            public String GetName(MobileFolderIDs id)
            {
                if (!_names.ContainsKey(id))
                    return "";

                return _names[id];
            }

            public String GetReadableMobilePath(string path)
            {
                if (!MobilePathPatterns.AllowedMobilePaths.IsMatch(path))
                    return "";

                path = path.Replace('\\', '/');

                // The search starts at index 2 to skip the storage digit and its separator, so
                // "1/40/a/b" finds the slash at 4, giving location "1/40" and rest "a/b".
                int firstPartOfPath = path.IndexOf('/', 2);

                string location="";
                string rest="";

                if (firstPartOfPath != -1)
                {
                    location = path.Substring(0, firstPartOfPath).Trim('/');
                    rest = path.Substring(firstPartOfPath).Trim('/');
                }
                else
                {
                    // With no further slash, e.g. "2/70", the whole path is the location and rest
                    // stays empty.
                    location = path;
                }

                string mountPoint = location.Substring(0, location.IndexOf('/')).Trim('/');
                string locationName = location.Substring(location.IndexOf('/')).Trim('/');

                // Only "1" maps to internal storage; the allowed pattern leaves "2" as the only
                // other value, and it gets the external name.
                if (mountPoint.CompareTo(((int)MobileFolderIDs.InternalStorage).ToString()) == 0)
                    mountPoint = GetName(MobileFolderIDs.InternalStorage);
                else
                    mountPoint = GetName(MobileFolderIDs.ExternalStorage);

                if (MobilePathPatterns.DocumentsPath.IsMatch(path))
                    locationName = GetName(MobileFolderIDs.Documents);
                else if (MobilePathPatterns.PhotosPath.IsMatch(path))
                    locationName = GetName(MobileFolderIDs.Photos);
                else if (MobilePathPatterns.MusicPath.IsMatch(path))
                    locationName = GetName(MobileFolderIDs.Music);
                else if (MobilePathPatterns.VideosPath.IsMatch(path))
                    locationName = GetName(MobileFolderIDs.Videos);

                // If either the storage name or the folder name is unregistered, the result is
                // empty rather than partially readable.
                if (string.IsNullOrEmpty(mountPoint) || string.IsNullOrEmpty(locationName))
                    return "";

                // For "1/40/a/b" with "Phone" and "Docs" registered, this gives "Phone\Docs\a/b"
                // on Windows, because rest keeps its forward slashes.
                return Path.Combine(mountPoint, locationName, rest);            
            }
        }
    }
}
