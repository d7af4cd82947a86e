/*
 * Decides, for each item of a restore, where it should be written and whether it still has to be
 * downloaded, and checks that the destination folder can be written to. `IsNeedDownloadItem` is
 * the entry point: it calls `BuildRestoreDestiantion` to fill `RestoreLocation`, then
 * `IsLocationAccessible` for original-location restores, then applies the replace option. Items
 * that need no download are handled there: empty files are created directly and existing files are
 * skipped. `IsLocationAccessible` shares a per-instance cache of verified folders, so repeated
 * checks of one folder skip the slow probe until `ClearData` is called. The static helpers turn
 * stored paths such as "C/Users/x" or "server/share/x" into local drive-letter, UNC or Unix-rooted
 * paths, and can reconnect a persistent mapped drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using LanreNor;
using Dalvonia.CommonTypes;
using Dalvonia.InvisibleConfig;

namespace Dalvonia
{
    /// <summary>
    /// Holds the folder-access cache between calls, so one instance is meant to be reused across
    /// the items of a restore and cleared with ClearData between runs.
    /// </summary>
    public class VerifyRestoreRequirements
    {
        #region Members

        /// <summary>
        /// Cache of folder access results keyed by the hash `Platform.ComputeHash` gives for the
        /// folder string, not by the string itself; only Accessible or Inaccessible are ever
        /// stored, and a missing key reads as Undetermined.
        /// </summary>
        private Dictionary<ulong, LocationAccess> _verifiedLocations = new Dictionary<ulong, LocationAccess>();

        /// <summary>
        /// Matches the characters Windows rejects in file names; callers run it from index 2, so
        /// the colon of a "C:" prefix or the "\\" of a UNC prefix is kept.
        /// </summary>
        private static readonly Regex rxInvalidChars = new Regex("[:*?\"<>|]", RegexOptions.Compiled);

        #endregion

        #region Public Functions

        /// <summary>
        /// The field initializer already gives an empty dictionary, so this call only keeps
        /// construction and reset on the same path.
        /// </summary>
        public VerifyRestoreRequirements()
        {
            ClearData();
        }

        public void ClearData()
        {
            _verifiedLocations.Clear();
        }

        /// <summary>
        /// Writes an empty file at `RestoreLocation` instead of downloading zero bytes, then copies
        /// the backed-up modification time and attributes onto it. Only the create step decides the
        /// result: false means the file could not be created, and timestamp or attribute failures
        /// are ignored.
        /// </summary>
        public bool CreateZeroByteFile(RestoreFileInfoItem item)
        {

            try
            {
                // For a location with no parent folder `GetDirectoryName` gives null,
                // `CreateDirectory(null)` throws, and the method returns false from the catch.
                string path = Path.GetDirectoryName(item.RestoreLocation);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // `File.Create` truncates a file already at that path, so an existing file is
                // replaced by an empty one; `Close` releases the handle before the metadata calls
                // below reopen the file.
                File.Create(item.RestoreLocation).Close();
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to create file at specified destination: " + item.RestoreLocation, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                return false;
            }

            // Best effort: the file already exists, so a failure here still counts as success.
            try
            {
                File.SetLastWriteTime(item.RestoreLocation, item.ModDate);
            }
            catch
            {
            }

            try
            {
                // The stored attribute bits are cast straight to `FileAttributes`; they are
                // applied last, after the write time.
                File.SetAttributes(item.RestoreLocation, (FileAttributes)item.FileAttributes);
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the item must be downloaded to `RestoreLocation`. A false result
        /// has two meanings, told apart by `bFailed`: true means the destination could not be built
        /// or reached; false means the item was already handled (skipped as present, or created as
        /// an empty file). `bSkipCacheCheck` forces a fresh access probe instead of a cached
        /// answer.
        /// </summary>
        public Boolean IsNeedDownloadItem(ref RestoreFileInfoItem restoreItem, RestoreOptions Options, ref bool bFailed, bool bSkipCacheCheck = false)
        {

            // `restoreItem` is passed by ref because building the destination writes
            // `RestoreLocation` (and possibly `UseLongPathAsDest`) on it; an empty location is
            // treated like a build failure.
            if (!BuildRestoreDestiantion(ref restoreItem, Options) || String.IsNullOrEmpty(restoreItem.RestoreLocation))
            {
                CoreStaticMembers.ologger.LogToFile("Failed to generate the restore destination for: " + restoreItem.FilePath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                bFailed = true;
                return false;
            }

            // Only original-location restores are probed for access here; alternative-location
            // restores go straight to the replace-option checks.
            if (Options.RL == RestoreOptions.RestoreLocation.RL_ORIGINAL)
            {

                // `UseCache` is the negation of `bSkipCacheCheck`, so by default a folder already
                // probed is not probed again.
                if (!IsLocationAccessible(restoreItem.RestoreLocation, !bSkipCacheCheck))
                {
                    CoreStaticMembers.ologger.LogToFile("Restore destination drive or path is inaccessible: " + restoreItem.RestoreLocation, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                    bFailed = true;
                    return false;
                }

                // For zero-size items under any replace option that overwrites unconditionally, an
                // empty file is created right away. For don't-replace and replace-by-date, the
                // decision waits for the existence checks below, so an existing file is not
                // truncated.
                if (restoreItem.FileSizeFlat == 0 && Options.RO != RestoreOptions.ReplaceOptions.RO_DONT_REPLACE && Options.RO != RestoreOptions.ReplaceOptions.RO_REPLACE_BY_MODIFICATION_DATE)
                {
                    CreateZeroByteFile(restoreItem);
                    bFailed = false;
                    return false;
                }
            }

            // Replace-by-date compares the destination's last write time with the backed-up one.
            if (Options.RO == RestoreOptions.ReplaceOptions.RO_REPLACE_BY_MODIFICATION_DATE)
            {
                try
                {
                    if (File.Exists(restoreItem.RestoreLocation))
                    {

                        FileInfo alt_file = new FileInfo(restoreItem.RestoreLocation);

                        // Equal or newer wins. Example: destination written at 10:00 and backup
                        // dated 09:00 gives a skip marked as success; destination at 08:00 falls
                        // through to return true and is downloaded.
                        if (alt_file.LastWriteTime >= restoreItem.ModDate)
                        {
                            CoreStaticMembers.ologger.LogToFile("Skipping download for file: " + restoreItem.RestoreLocation);
                            CoreStaticMembers.ologger.LogToFile("File currently in destination is same or newer");
                            restoreItem.IsRestoreSuccess = true;
                            bFailed = false;
                            return false;
                        }
                    }
                    else
                    {
                        //it hasn't been restored yet, check to see if its a 0 KB to create, if not download
                        if (restoreItem.FileSizeFlat == 0)
                        {
                            // Reached only when no file exists yet, so creating the empty file
                            // here overwrites nothing.
                            CreateZeroByteFile(restoreItem);
                            bFailed = false;
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure to read the destination is treated as "file present": the item
                    // is skipped and marked successful rather than failed.
                    CoreStaticMembers.ologger.LogToFile("Failed to check existence or modification date of file: " + restoreItem.RestoreLocation, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    CoreStaticMembers.ologger.LogToFile("Treating it as if it exists" + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    restoreItem.IsRestoreSuccess = true;
                    bFailed = false;
                    return false;
                }
            }
            else if (Options.RO == RestoreOptions.ReplaceOptions.RO_DONT_REPLACE)
            {
                try
                {
                    // Don't-replace skips any file already at the destination, whatever its date
                    // or size.
                    if (File.Exists(restoreItem.RestoreLocation))
                    {
                        CoreStaticMembers.ologger.LogToFile("Skipping download for file: " + restoreItem.RestoreLocation);
                        CoreStaticMembers.ologger.LogToFile("File currently in destination");
                        restoreItem.IsRestoreSuccess = true;
                        bFailed = false;
                        return false;
                    }
                    // When the destination is free, zero-size items are created locally instead of
                    // downloaded.
                    if (restoreItem.FileSizeFlat == 0)
                    {
                        CreateZeroByteFile(restoreItem);
                        bFailed = false;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // As in the branch above, an error is treated as if the file exists, so the
                    // item is skipped and marked successful.
                    CoreStaticMembers.ologger.LogToFile("Failed to check existence of file: " + restoreItem.RestoreLocation,
                        JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    CoreStaticMembers.ologger.LogToFile("Treating it as if it exists" + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    restoreItem.IsRestoreSuccess = true;
                    bFailed = false;
                    return false;
                }
            }

            // Reached when no option handled the item, for example a replace-always restore of a
            // non-empty file to an alternative location.
            return true;
        }

        #endregion

        #region Enumerations

        /// <summary>
        /// Result of a folder access check; Undetermined is used only as the "not cached" answer
        /// and is never stored.
        /// </summary>
        public enum LocationAccess
        {
            Accessible,
            Inaccessible,
            Undetermined
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Returns Undetermined when the location was never checked; any exception from the lookup
        /// is also turned into Undetermined.
        /// </summary>
        private LocationAccess GetCachedLocationAccessState(string sLocation)
        {
            LocationAccess ret = LocationAccess.Undetermined;

            ulong hash = Platform.ComputeHash(sLocation);

            try
            {
                if (_verifiedLocations.ContainsKey(hash))
                {
                    _verifiedLocations.TryGetValue(hash, out ret);
                }
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// Overwrites any earlier result for the same key, so a later Accessible replaces an
        /// earlier Inaccessible.
        /// </summary>
        private void SetCacheLocationAccessState(string sLocation, LocationAccess accessRight)
        {
            ulong hash = Platform.ComputeHash(sLocation);

            _verifiedLocations[hash] = accessRight;
        }

        #endregion
        

        /// <summary>
        /// Accepts UNC paths, rooted paths on '/'-separator systems, and otherwise only paths
        /// starting with a drive letter, colon and backslash. Example: "D:\data\f" passes, while
        /// "D:data" and "data\f" fail.
        /// </summary>
        private bool IsValidPath(string path)
        {
            //check if path is a UNC first
            //since the regex is only going to evaluate drive letter paths
            if (SharedWin32.PathIsUNC(path))
                return true;
            //where the separator is '/' (Mono on Unix) a rooted path stands for a drive-letter one
            if (Path.DirectorySeparatorChar == '/' && Path.IsPathRooted(path))
                return true;

            // Anchored with `$`, and applied below to just the first three characters, so it tests
            // only the "X:\" prefix.
            Regex rexForBackupSource = new Regex(@"^[a-zA-Z]:\\$");

            //first check length
            if (String.IsNullOrWhiteSpace(path) || path.Length < 3)
                return false;

            //and now run the expression
            if (!rexForBackupSource.IsMatch(path.Substring(0, 3)))
                return false;

            // Only the first three characters are checked; the rest of the path is not validated
            // here.
            return true;
        }


        /// <summary>
        /// Decides whether the folder holding `sLocation` can be written to. It checks, in order:
        /// path shape, the cache, drive readiness or mapped-drive reconnection, creating the
        /// folder, and finally creating and deleting a probe file. Each failure caches the folder
        /// or drive root as Inaccessible and returns false; only a passing probe caches Accessible.
        /// </summary>
        public Boolean IsLocationAccessible(string sLocation, bool UseCache = true)
        {
            string dirpath = "";

            // For system backups the path is first rewritten by `MappedDriveToUNC`, so the checks
            // below work on the mapped form.
            if (Settings.GetInstance().IsSystemBackup())
                sLocation = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(sLocation);

            if (!IsValidPath(sLocation))
                return false;

            // The cache key and the probe folder are the parent folder of `sLocation`; when it has
            // none (a root such as "C:\") the location itself is used.
            dirpath = Path.GetDirectoryName(sLocation);

            if (string.IsNullOrEmpty(dirpath))
                dirpath = sLocation;

            // `dirpath` is later used as a prefix for the probe file name, so it is given its
            // trailing separator here.
            dirpath = PathHelper.AddBS(dirpath);

            // With `UseCache` false this lookup is skipped; the drive-root and mapped-folder
            // lookups below still read the cache either way.
            if (UseCache)
            {
                LocationAccess CacheResult = GetCachedLocationAccessState(dirpath);

                if (CacheResult != LocationAccess.Undetermined)
                {
                    if (CacheResult == LocationAccess.Inaccessible)
                        return false;
                    else 
                        return true;
                }
            }

            // `IsLocalDrive` also returns false for network drives and for drives it cannot find,
            // so mapped letters take the else branch.
            if (IsLocalDrive(sLocation))
            {
                string outpath = Path.GetPathRoot(sLocation);

                // Drive roots share the cache with folders, so one not-ready drive fails every
                // later path on it without calling `DriveInfo` again.
                LocationAccess CacheResult = GetCachedLocationAccessState(outpath);

                if (CacheResult != LocationAccess.Undetermined)
                {
                    if (CacheResult == LocationAccess.Inaccessible)
                        return false;
                    else
                        return true;
                }

                try
                {
                    // `DriveInfo.IsReady` is false, for example, for an empty removable drive;
                    // that is recorded against the root before the throw reaches the shared catch.
                    DriveInfo inf = new DriveInfo(outpath);

                    if (!inf.IsReady)
                    {
                        SetCacheLocationAccessState(outpath, LocationAccess.Inaccessible);
                        throw new Exception("Drive not Ready");
                    }
                }
                catch (Exception ex)
                {
                    SetCacheLocationAccessState(outpath, LocationAccess.Inaccessible);
                    CoreStaticMembers.ologger.LogToFile("Path does not exist or inaccessible: " + outpath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    return false;
                }
            }
            else
            {
                // UNC paths are only logged and are checked by the directory and probe-file steps
                // that follow.
                if (SharedWin32.PathIsUNC(sLocation))
                {
                    CoreStaticMembers.ologger.LogToFile("Location is UNC: " + sLocation, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.BackupData);
                }
                else
                {
                    // A mapped drive letter that is not currently reachable: its parent folder is
                    // looked up in the cache first, and a reconnect is tried only on a miss.
                    string outpath = Path.GetDirectoryName(sLocation);

                    try
                    {
                        outpath = PathHelper.AddBS(outpath);

                        LocationAccess CacheResult = GetCachedLocationAccessState(outpath);

                        if (CacheResult != LocationAccess.Undetermined)
                        {
                            return CacheResult == LocationAccess.Inaccessible ? false : true;
                        }

                        // The reconnect result is not used to decide; whether the drive really
                        // works is settled by the probe below.
                        TryReconnectDrive(sLocation);

                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + sLocation, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    }
                }
            }

            // A missing destination folder is created here, so a successful check leaves the
            // folder in place even though nothing was restored yet.
            if (!Directory.Exists(dirpath))
            {
                try
                {
                    Directory.CreateDirectory(dirpath);
                }
                catch (Exception ex)
                {
                    SetCacheLocationAccessState(dirpath, LocationAccess.Inaccessible);
                    CoreStaticMembers.ologger.LogToFile("Failed to create Directory: " + dirpath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                    return false;
                }

            }

            //test further by creating a temp file in the specified location
            //this is probably a more reliable method to check if the destination is accessible than the .NET IO functions
            string dummypath = dirpath + "dummy" + Guid.NewGuid().ToString("N") + ".txt";

            // Kept outside the loop so the handle from a successful `File.Create` can still be
            // closed after the loop or in the catch.
            FileStream dummystream = null;

            try
            {
                int count = 0;
                bool success = false;

                // Up to five attempts 500 ms apart, about 2.5 seconds at most. An attempt fails if
                // `File.Create` throws or the file is still not visible afterwards.
                do
                {
                    try
                    {
                        dummystream = File.Create(dummypath);

                        // A handle that was returned for a file that is not visible is closed
                        // before the retry, so no stream is left open across attempts.
                        if (!File.Exists(dummypath))
                        {
                            count++;
                            Thread.Sleep(500);
                            try
                            {
                                dummystream.Close();
                                dummystream = null;
                            }
                            catch (Exception)
                            { }                            
                        }
                        else
                        {
                            FileInfo inf = new FileInfo(dummypath);
                            success = true;
                        }
                    }
                    catch (Exception)
                    {
                        success = false;
                        count++;
                        Thread.Sleep(500);
                    }

                } while (count < 5 && !success);
                
                // The final judgement rests on existence alone, so a probe file that appeared late
                // still counts as success.
                if(!File.Exists(dummypath))
                    throw new Exception("Failed to create file in desired location");

                if(dummystream != null)
                    dummystream.Close();
                
                try
                {
                    // Deletion is retried up to five times 500 ms apart; a probe file that stays
                    // behind does not change the result, and delete exceptions are ignored.
                    int deleteCount = 0;
                    bool deleteSuccess = true;
                    do
                    {
                        File.Delete(dummypath);

                        if (File.Exists(dummypath))
                        {
                            deleteCount++;
                            deleteSuccess = false;//ensure fail before trying again!
                            Thread.Sleep(500);
                        }
                        else
                            deleteSuccess = true;

                    } while (deleteCount < 5 && !deleteSuccess);
                }
                catch (Exception) { }

            }
            catch (Exception ex)
            {
                // Only the folder is cached as Inaccessible here, not the drive root, so other
                // folders on the same drive are still probed.
                SetCacheLocationAccessState(dirpath, LocationAccess.Inaccessible);
                CoreStaticMembers.ologger.LogToFile("Failed to create dummy file: " + dummypath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                try
                {
                    if (dummystream != null)
                        dummystream.Close();
                }
                catch (Exception)
                { }
                return false;
            }

            //the destination is writable, hence accessible
            var res = true;

            //add destination dir to the cache as an accessible location
            SetCacheLocationAccessState(dirpath, LocationAccess.Accessible);

            // Reached only after the probe file was created, so the folder is now cached as
            // Accessible for later calls.
            return res;
        }

        /// <summary>
        /// Returns true for any drive type other than Network, including removable and optical
        /// drives. Returns false for empty input, for paths whose root matches no drive, and when
        /// the root cannot be read.
        /// </summary>
        public static bool IsLocalDrive(string sPath)
        {

            if (string.IsNullOrEmpty(sPath))
                return false;

            try
            {
                // Only the root of `sPath` is used; it is compared with each drive name without
                // regard to case, e.g. "c:\" matches drive "C:\".
                var p = new DirectoryInfo(Path.GetPathRoot(sPath));
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (String.Compare(p.Root.FullName, drive.Name, StringComparison.OrdinalIgnoreCase) == 0)
                        return drive.DriveType != DriveType.Network;
                }

                // The throw sends "no such drive" through the same logging catch as any other
                // failure.
                throw new DriveNotFoundException();
            }
            catch
            {
                CoreStaticMembers.ologger.LogToFile("Failed to determine drive type for path: " + sPath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
            }

            return false;
        }

        // where the separator is '/' (Mono on Unix) a backed-up path not under a drive letter is one of this machine: rooted
        public static bool IsRootedLocalPath(string path)
        {
            // Always false where the separator is '\'. On '/' systems it is true unless the path
            // is a single letter segment, optionally after slashes. Example: "/home/u/f" is true,
            // while "/C/Users/f" and "C" are false.
            return Path.DirectorySeparatorChar == '/' && !Regex.IsMatch(path, @"^/*[a-zA-Z](/|$)");
        }

        /// <summary>
        /// Turns a stored path into a local one. On '/' systems a non-drive path becomes "/" plus
        /// the path; otherwise the first segment decides the form. Example: "/C/Users/a" becomes
        /// "C:\Users\a", "C" becomes "C:" plus separator, and "srv/share/x" becomes
        /// "\\srv\share\x". It returns an empty string for invalid input.
        /// </summary>
        public static string GetLocalPathFromRemotePath(string RemotePath)
        {
            if (IsRootedLocalPath(RemotePath))
                return "/" + RemotePath.TrimStart('/');
            string InputPath = RemotePath;
            //convert forward slash to backward slashes
            InputPath = InputPath.Replace('/', Path.DirectorySeparatorChar);

            // Strips every leading separator; an input made only of separators is rejected as
            // empty.
            int pos = -1;
            do
            {
                pos = InputPath.IndexOf(Path.DirectorySeparatorChar);
                if (pos == 0)
                {
                    //remove leading '\'s
                    InputPath = InputPath.Remove(0, 1);
                    if (string.IsNullOrEmpty(InputPath))
                    {
                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + RemotePath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid); return String.Empty;
                    }
                }
            } while (pos == 0);

            String OutPath = String.Empty;

            // A single segment with no separator is taken as a drive only when it has at most
            // three characters; "abcd" is rejected.
            if (pos == -1 && InputPath.Length > 3)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + RemotePath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid); return String.Empty;
            }
            else if (pos == -1)
            {

                // The colon is inserted after the first character, so "C" becomes "C:".
                InputPath = InputPath.Insert(1, ":");
                InputPath = PathHelper.AddBS(InputPath);
                OutPath = InputPath;

            }
            else if (pos == 1 || InputPath.Length == 1)//means a drive 
            {
                // A one-letter first segment is a drive letter, e.g. "C\Users" becomes "C:\Users".
                InputPath = InputPath.Insert(pos, ":");
                OutPath = InputPath;
            }
            else
            {
                // A longer first segment is taken as a server name and gets the UNC prefix.
                InputPath = InputPath.Insert(0, @"\\");
                OutPath = InputPath;
            }

            return OutPath;
        }

        #region Win32 Actions

        /// <summary>
        /// Tries to reconnect the mapped drive whose letter starts `MapDrivePath`, using the remote
        /// path that Windows keeps for persistent mappings under HKEY_CURRENT_USER\Network. It
        /// returns true only when a matching letter was found and the reconnect worked, reported
        /// the letter already assigned, or threw.
        /// </summary>
        public static bool TryReconnectDrive(string MapDrivePath)
        {

            // System backups do not reconnect mapped drives here and always report false.
            if (Settings.GetInstance().IsSystemBackup())
                return false;

            //try to find the UNC path from the registry
            var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Network");

            bool Success = false;

            if (reg != null)
            {
                try
                {
                    // Each subkey name under Network is a drive letter; only the first one
                    // matching the path is tried, then the loop stops.
                    foreach (var driveletter in reg.GetSubKeyNames())
                    {
                        var sub_reg = reg.OpenSubKey(driveletter);

                        if (sub_reg != null)
                        {

                            var mapdrivepath = String.Format("{0}:", driveletter);

                            // Compares the first two characters of the path with "X:" without
                            // regard to case, e.g. "z:\docs" matches subkey "Z".
                            if (!string.IsNullOrEmpty(mapdrivepath) && String.Compare(MapDrivePath, 0, mapdrivepath, 0, mapdrivepath.Length, true) == 0)
                            {
                                string unc = (string)sub_reg.GetValue("RemotePath");

                                try
                                {

                                    Win32.NetResource nr = new Win32.NetResource();

                                    nr.lpRemoteName = unc;
                                    nr.lpLocalName = mapdrivepath;
                                    nr.dwType = Win32.RESOURCETYPE.RESOURCETYPE_DISK;

                                    // Empty password and user name with no owner window; the flags
                                    // give 0x1 | 0x8 = 9, which saves the mapping in the profile
                                    // and allows the system to prompt.
                                    Win32.ERRORS returncode = Win32.WNetAddConnection3(IntPtr.Zero, ref nr, "", "", (Convert.ToInt32(Win32.CONNECTFLAGS.CONNECT_UPDATE_PROFILE | Win32.CONNECTFLAGS.CONNECT_INTERACTIVE)));

                                    CoreStaticMembers.ologger.LogToFile(@"WNetAddConnection 3 returned with windows error: " + returncode.ToString());
                                    // ERROR_ALREADY_ASSIGNED means the letter is already in use,
                                    // which is taken as connected.
                                    if (returncode == Win32.ERRORS.NO_ERROR || returncode == Win32.ERRORS.ERROR_ALREADY_ASSIGNED)
                                        Success = true;
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Could not determine if mapped drive is connected: " + mapdrivepath, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                                    CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                                    CoreStaticMembers.ologger.LogToFile("########################### Assuming it is connected ################################", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.RestoreData);
                                    // An exception from the reconnect attempt is treated as
                                    // connected, as the log line states.
                                    Success = true;
                                }

                                break;
                            }
                            sub_reg.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    //nothing to do
                }

                reg.Close();
            }

            // False also when the registry key is missing or no subkey matches the drive letter.
            return Success;
        }

        #endregion Win32 Actions


        /// <summary>
        /// Replaces up to `max` occurrences of `org` in `source`, searching from `start`, writes
        /// the result back through `ref`, and returns how many were replaced. Example: source
        /// "C:\old\x\old", org "old", replace "new", max 5 gives "C:\new\x\new" and returns 2. With
        /// no match, or with bad `start` or `max`, it returns 0 and leaves `source` unchanged.
        /// </summary>
        public static int MyReplace(ref string source, String org, String replace, int start, int max)
        {
            // validate the parameters
            if (start < 0 || max <= 0)
                return 0;

            // find the first pattern
            start = source.IndexOf(org, start);
            // From here `start` is the first match, so the builder starts with only the text
            // before it.
            if (start < 0)
                return 0;

            // allocate a new StringBuilder
            System.Text.StringBuilder tmpBuffer = new System.Text.StringBuilder(source, 0, start, source.Length);

            // here, we know that there is at least one replace
            int counter = 0;

            // while we can find the pattern
            while (max-- > 0)
            {
                // we replace this pattern
                int index = source.IndexOf(org, start);
                if (index < 0)
                    break;

                // Copies the text between the previous match and this one, then the replacement;
                // `start` then skips past the matched text.
                tmpBuffer.Append(source, start, index - start).Append(replace);
                start = index + org.Length;
                counter++;
            }

            // now, process after the last pattern
            tmpBuffer.Append(source, start, source.Length - start);
            // The tail after the last replaced match is appended before the string is replaced.
            source = tmpBuffer.ToString();
            return counter;

        }


        /// <summary>
        /// Use this to build path since dest could require remaping according to destination machine paths
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string BuildPathBasedOnMachine(string path, RestoreOptions Options)
        {

            // Returns the path unchanged for null or empty input and when no entry applies.
            if (String.IsNullOrEmpty(path) || Options == null)
                return path;

            // The first entry whose value is a prefix of `path` (compared without regard to case)
            // decides the result; later entries are not tried.
            foreach (var pair in Options.RestoreMachinePaths)
            {

                if (!String.IsNullOrEmpty(pair.Value) && String.Compare(pair.Value, 0, path, 0, pair.Value.Length, true) == 0)
                {
                    string sValue;

                    Options.CurrentMachinePaths.TryGetValue(pair.Key, out sValue);

                    // When the current machine has no path for the same key, or has the same one,
                    // the loop stops and the path is returned unchanged.
                    if (String.IsNullOrEmpty(sValue) || String.Compare(pair.Value, sValue, true) == 0)
                        break;


                    // Every occurrence of the old value is replaced, not only the prefix, up to as
                    // many replacements as the old value has characters. Example: old
                    // "C:\Users\ann", new "D:\Profiles\ann", path "C:\Users\ann\a.txt" gives
                    // "D:\Profiles\ann\a.txt".
                    if (MyReplace(ref path, pair.Value, sValue, 0, pair.Value.Length) <= 0)
                    {
                        CoreStaticMembers.ologger.LogToFile("Failed to convert path to current machine context", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                        break;
                    }

                    CoreStaticMembers.ologger.LogToFile(String.Format("File path converted from: {0} to: {1}", pair.Value, path));

                    return path;

                }
            }

            return path;
        }

        /// <summary>
        /// True when any segment, after trailing spaces are trimmed, is made only of two or more
        /// dots, such as ".." or "... ". A single "." is not flagged. This keeps an item path from
        /// climbing out of the alternative restore folder.
        /// </summary>
        private static bool HasParentSegment(string path)
        {
            if (String.IsNullOrEmpty(path))
                return false;

            foreach (var segment in path.Split('\\', '/'))
            {
                string s = segment.TrimEnd(' ');
                if (s.Length >= 2 && s.TrimEnd('.').Length == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Fills `item.RestoreLocation` according to `Options.RL` and returns true when a
        /// destination was built. Original restores rebuild the backed-up path (drive letter, UNC
        /// or Unix-rooted); alternative restores append the item's path, relative to the current
        /// view, to `sAlternativeLocation`. For any other `RL` value it returns false and leaves
        /// the location unchanged.
        /// </summary>
        public static Boolean BuildRestoreDestiantion(ref RestoreFileInfoItem item, RestoreOptions Options)
        {
            Boolean bRet = false;

            switch (Options.RL)
            {

                case RestoreOptions.RestoreLocation.RL_ORIGINAL:
                    {

                        // Stored paths use '/', so they are first switched to this system's
                        // separator.
                        String tmpFilePath = item.FilePath;
                        //convert forward slash to backward slashes
                        tmpFilePath = tmpFilePath.Replace('/', Path.DirectorySeparatorChar);

                        if (Settings.GetInstance().IsSystemBackup())
                            tmpFilePath = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(tmpFilePath);


                        //a file not under a drive letter (Mono on Unix) is restored to its path rooted
                        if (IsRootedLocalPath(tmpFilePath))
                        {
                            // On '/' systems a non-drive path is restored rooted, after the
                            // machine path mapping but without the invalid-character replacement.
                            item.RestoreLocation = BuildPathBasedOnMachine("/" + tmpFilePath.TrimStart('/'), Options);
                            bRet = true;
                            break;
                        }

                        // Leading separators are stripped, as in `GetLocalPathFromRemotePath`; a
                        // path made only of separators is rejected.
                        int pos = -1;

                        do
                        {
                            pos = tmpFilePath.IndexOf(Path.DirectorySeparatorChar);
                            if (pos == 0)
                            {
                                //remove leading '\'s
                                try
                                {
                                    tmpFilePath = tmpFilePath.Remove(0, 1);
                                    if (String.IsNullOrEmpty(tmpFilePath))
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File path specified is invalid" + item.FilePath,
                                            JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                                        return false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CoreStaticMembers.ologger.LogException(ex.Message, ex);
                                    return false;
                                }
                            }
                        } while (pos == 0);


                        // A path with no separator left is a bare name with no drive or server, so
                        // no destination can be built.
                        if (pos == -1)
                        {
                            CoreStaticMembers.ologger.LogToFile("Invalid path specified for file" + item.FilePath,
                                JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                            return false;
                        }
                        else if (pos == 1)//means a drive 
                        {
                            // Example: "C\Users\a.txt" becomes "C:\Users\a.txt", is remapped to
                            // this machine's folders, and then has invalid characters replaced
                            // from index 2 onward.
                            tmpFilePath = tmpFilePath.Insert(pos, ":");
                            CoreStaticMembers.ologger.LogToFile("Destination before machine matching: " + tmpFilePath);
                            tmpFilePath = BuildPathBasedOnMachine(tmpFilePath, Options);

                            CoreStaticMembers.ologger.LogToFile("Destination after machine matching: " + tmpFilePath);
                            tmpFilePath = rxInvalidChars.Replace(tmpFilePath, "_", tmpFilePath.Length, 2);
                            item.RestoreLocation = tmpFilePath;
                            bRet = true;
                        }
                        else
                        {
                            //absolute UNC Path
                            if (!tmpFilePath.StartsWith(@"\\"))
                                tmpFilePath = tmpFilePath.Insert(0, @"\\");
                            // UNC destinations skip the machine mapping; only invalid characters
                            // after the "\\" prefix are replaced.
                            tmpFilePath = rxInvalidChars.Replace(tmpFilePath, "_", tmpFilePath.Length, 2);
                            item.RestoreLocation = tmpFilePath;
                            bRet = true;
                        }

                    }
                    break;
                // The alternative branch never reads the drive or server of the backed-up path;
                // that text is removed by the parent-path step or kept as ordinary folder names
                // under the alternative folder.
                case RestoreOptions.RestoreLocation.RL_ALTERNATIVE:
                    {
                        String tmpFilePath = item.FilePath;
                        if (Options.IsMobile)
                        {
                            tmpFilePath = RestoreManager.MobilePathPatterns.MobileDirectoryNames.Instance().GetReadableMobilePath(tmpFilePath);
                        }
                        // `AddBS` runs before the system-backup UNC mapping so the item path can
                        // be appended straight after it.
                        String tMPAlternativeRestoreLocation = Options.sAlternativeLocation;

                        tMPAlternativeRestoreLocation = PathHelper.AddBS(tMPAlternativeRestoreLocation);

                        if (Settings.GetInstance().IsSystemBackup())
                            tMPAlternativeRestoreLocation = InvisibleMappedDrives.GetInstance().MappedDriveToUNC(tMPAlternativeRestoreLocation);


                        // With a current view parent, only the part of the item path below that
                        // parent is kept, so the restore recreates the tree from the viewed folder
                        // down.
                        if (!String.IsNullOrEmpty(Options.sCurrentViewParentPath))
                        {

                            String tmpParentPath = Options.sCurrentViewParentPath;

                            if (Options.IsMobile)
                            {
                                tmpParentPath = RestoreManager.MobilePathPatterns.MobileDirectoryNames.Instance().GetReadableMobilePath(tmpParentPath);
                            }

                            try
                            {

                                // View paths may start with a storage label ("Cold Storage",
                                // "Storage", then "NETWORK") that item paths do not have; it is
                                // removed before lengths are compared.
                                if (tmpParentPath.StartsWith("Cold Storage"))
                                {
                                    tmpParentPath = tmpParentPath.Remove(0, "Cold Storage".Length);
                                }
                                else if (tmpParentPath.StartsWith("Storage"))
                                {
                                    tmpParentPath = tmpParentPath.Remove(0, "Storage".Length);
                                }

                                if (tmpParentPath.StartsWith("NETWORK"))
                                {
                                    tmpParentPath = tmpParentPath.Remove(0, "NETWORK".Length);
                                }

                                while (tmpParentPath.StartsWith("/") || tmpParentPath.StartsWith("\\"))
                                {
                                    tmpParentPath = tmpParentPath.Remove(0, 1);
                                }

                                while (tmpFilePath.StartsWith("/") || tmpFilePath.StartsWith("\\"))
                                {
                                    tmpFilePath = tmpFilePath.Remove(0, 1);
                                }

                                // As many leading characters are cut as the parent has, without
                                // comparing the text. Example: parent "Storage/C/Users" gives
                                // "C/Users" (7 characters), and item "/C/Users/a/b.txt" gives
                                // "/a/b.txt".
                                if (tmpFilePath.Length >= tmpParentPath.Length)
                                {
                                    tmpFilePath = tmpFilePath.Remove(0, tmpParentPath.Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                                tmpFilePath = "";
                            }

                            // An empty remainder means the item is the viewed parent folder
                            // itself, which is rejected instead of restored onto the alternative
                            // folder.
                            if (String.IsNullOrEmpty(tmpFilePath))
                            {
                                CoreStaticMembers.ologger.LogToFile("Invalid item path specified: " + item.FilePath, JalteTra.LogActionStatus.Fail,
                                                    JalteTra.LogActionType.Invalid);
                                CoreStaticMembers.ologger.LogToFile("Path specified was a parent folder", JalteTra.LogActionStatus.Fail,
                                                    JalteTra.LogActionType.Invalid);
                                return false;
                            }
                        }

                        // Rejecting ".." segments keeps the joined path inside
                        // `sAlternativeLocation`.
                        if (HasParentSegment(tmpFilePath))
                        {
                            CoreStaticMembers.ologger.LogToFile("Invalid item path specified: " + item.FilePath, JalteTra.LogActionStatus.Fail,
                                                JalteTra.LogActionType.Invalid);
                            return false;
                        }

                        // The separators are converted only after joining, so a '/' left at the
                        // start of the remainder also becomes a separator.
                        tMPAlternativeRestoreLocation += tmpFilePath;

                        //convert forward slash to backward slashes
                        tMPAlternativeRestoreLocation = (tMPAlternativeRestoreLocation).Replace('/', Path.DirectorySeparatorChar);

                        //we check if destination path is greter than MAX_PATH, otherwise download will fail
                        if (tMPAlternativeRestoreLocation.Length > CoreStaticMembers.MAX_PATH)
                        {
                            // Over `MAX_PATH`, the folder structure is dropped and the file goes
                            // into `LONG_PATH_FOLDER_NAME` under the alternative folder with only
                            // its file name.
                            CoreStaticMembers.ologger.LogToFile("Current destination path is too long, Reverting to long path structure", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                            CoreStaticMembers.ologger.LogToFile("Long Path: " + tMPAlternativeRestoreLocation, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);

                            // The file name is taken from the full long path before that path is
                            // replaced by the shorter fallback.
                            string fileName = Path.GetFileName(tMPAlternativeRestoreLocation);

                            tMPAlternativeRestoreLocation = Options.sAlternativeLocation;
                            tMPAlternativeRestoreLocation = PathHelper.AddBS(tMPAlternativeRestoreLocation);
                            tMPAlternativeRestoreLocation += CoreStaticMembers.LONG_PATH_FOLDER_NAME;
                            tMPAlternativeRestoreLocation = PathHelper.AddBS(tMPAlternativeRestoreLocation);


                            //now we need to deatch the directory structure and file name the destination can not take
                            tMPAlternativeRestoreLocation += fileName;

                            if (tMPAlternativeRestoreLocation.Length > CoreStaticMembers.MAX_PATH)
                            {
                                CoreStaticMembers.ologger.LogToFile("Path is too long", JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                                CoreStaticMembers.ologger.LogToFile("Path: " + tMPAlternativeRestoreLocation, JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                                return false;
                            }
                            // Because the tree is flattened, same-named files can collide in the
                            // long-path folder. Example: if "a.jpg" exists, "a(0).jpg" is tried,
                            // then "a(1).jpg", until a free name is found or the name would reach
                            // `MAX_PATH`.
                            int i = 0;
                            // here we find the alternative feature to put the files with original name 
                            // ex.file1.jpg, file1(0).jpg, file1(1).jpg, ....
                            String sTmpFileName = Path.GetFileNameWithoutExtension(tMPAlternativeRestoreLocation);
                            String sTmpFileNameExtension = Path.GetExtension(tMPAlternativeRestoreLocation);
                            String sMovePath = Path.GetDirectoryName(tMPAlternativeRestoreLocation);

                            if (!String.IsNullOrEmpty(sMovePath))
                            {
                                // Only existing files on disk are checked, so two items built
                                // before either is downloaded can still get the same name.
                                while (System.IO.File.Exists(tMPAlternativeRestoreLocation))
                                {
                                    tMPAlternativeRestoreLocation = Path.Combine(sMovePath, sTmpFileName + "(" + i + ")" + sTmpFileNameExtension);

                                    if (tMPAlternativeRestoreLocation.Length >= CoreStaticMembers.MAX_PATH)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + tMPAlternativeRestoreLocation, 
                                            JalteTra.LogActionStatus.Fail, JalteTra.LogActionType.Invalid);
                                        return false;
                                    }

                                    i++;
                                }
                            }
                            // Tells later steps that this item was placed in the flattened
                            // long-path folder.
                            item.UseLongPathAsDest = true;
                        }

                        // Starting at index 2 keeps a "C:" colon or a "\\" prefix intact, and any
                        // later ':', '*', '?', '"', '<', '>' or '|' becomes '_'.
                        tMPAlternativeRestoreLocation = rxInvalidChars.Replace(tMPAlternativeRestoreLocation, "_", tMPAlternativeRestoreLocation.Length, 2);
                        item.RestoreLocation = tMPAlternativeRestoreLocation;
                        bRet = true;
                    }
                    break;
            }

            // Logged on every path that reaches the end, including an unhandled `RL` value where
            // `RestoreLocation` was not set here.
            CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" will be restore to: \"{1}\"", item.FilePath, item.RestoreLocation));
            return bRet;
        }
    }
}
