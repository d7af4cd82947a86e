/*
 * Command-line maintenance tool that clears, moves or trims Dalvonia cache and per-user
 * application data folders, with the mode chosen by the first argument. Main always starts the
 * logger and records machine details, then dispatches on args[0]; with no argument or an
 * unrecognized one it does nothing further. Each mode walks either the ready fixed drives or the
 * folders beside the current user's profile, and wraps each drive or user in its own try so one
 * failure does not stop the rest. A move is CopyDirectory followed by RemoveDirectory, so a failed
 * copy throws before the source is removed.
 */
using System;
using System.IO;
using System.Threading;
using System.Globalization;

namespace FreeCache
{
    class Program
    {
        /// <summary>
        /// Deletes the files and then the subdirectories (recursively) inside DirectoryPath but
        /// keeps DirectoryPath itself. A missing path returns without logging. Each failed delete
        /// is logged and skipped, so locked items leave the directory partly emptied and no
        /// exception reaches the caller.
        /// </summary>
        public static void EmptyDirectory(string DirectoryPath)
        {
            if (!Directory.Exists(DirectoryPath))
                return;

            FreeLogger.LogString("Begin emptying directory: " + DirectoryPath);
            DirectoryInfo directoryInfo = new DirectoryInfo(DirectoryPath);

            foreach (var file in directoryInfo.GetFiles())
            {
                try
                {
                    FreeLogger.LogString("Deleting file: " + file.FullName);
                    file.Delete();
                }
                catch (Exception e)
                {
                    FreeLogger.LogException("Failed deleting file: " + file.FullName, e);
                }
            }
            foreach (var directory in directoryInfo.GetDirectories())
            {
                try
                {
                    FreeLogger.LogString("Deleting sub-directory: " + directory.FullName);
                    directory.Delete(true);
                }
                catch (Exception e)
                {
                    FreeLogger.LogException("Failed deleting sub-directory: " + directory.FullName, e);
                }
            }
            FreeLogger.LogString("Finished emptying directory: " + DirectoryPath);
        }

        /// <summary>
        /// Recursively copies source into destination, creating destination when it is absent and
        /// overwriting files with the same name. Unlike EmptyDirectory, any failure is logged and
        /// rethrown, so the first failing file aborts the whole copy. As the exception climbs
        /// through the recursion, each enclosing level logs its own "Failed copying directory"
        /// line. The move modes rely on this throw to skip deleting the source after a partial
        /// copy.
        /// </summary>
        private static void CopyDirectory(DirectoryInfo source, DirectoryInfo destination)
        {
            FreeLogger.LogString("Begin copying directory. Source: " + source.FullName + " - Destination: " + destination.FullName);
            if (!destination.Exists)
            {
                FreeLogger.LogString("Creating directory: " + destination.FullName);
                destination.Create();
            }

            // Copy all files.
            FileInfo[] files = source.GetFiles();
            foreach (FileInfo file in files)
            {
                try
                {
                    string destinationFilePath = Path.Combine(destination.FullName, file.Name);
                    FreeLogger.LogString("Copying file: " + file.FullName + " - Destination: " + destinationFilePath);
                    FileInfo copiedFile = file.CopyTo(destinationFilePath, true);
                    // Logs whether the copied file exists afterwards, e.g. "File copied
                    // successfully: True".
                    FreeLogger.LogString("File copied successfully: " + copiedFile.Exists.ToString());
                }
                catch (Exception ex)
                {
                    FreeLogger.LogException("Failed copying file: " + file.FullName, ex);
                    throw;
                }
            }

            // Process sub-directories.
            DirectoryInfo[] dirs = source.GetDirectories();
            foreach (DirectoryInfo dir in dirs)
            {
                try
                {
                    string destinationDir = Path.Combine(destination.FullName, dir.Name);
                    CopyDirectory(dir, new DirectoryInfo(destinationDir));
                }
                catch (Exception ex)
                {
                    FreeLogger.LogException("Failed copying directory: " + dir.FullName, ex);
                    throw;
                }
            }
            FreeLogger.LogString("Finished copying directory. Source: " + source.FullName + " - Destination: " + destination.FullName);
        }

        /// <summary>
        /// Empties the directory first, so deletable items are removed and each failure is logged
        /// on its own. It then tries a recursive delete of whatever is left. Any error from that
        /// final delete is swallowed, so the directory may still exist after the call; the logged
        /// True or False shows whether it is gone.
        /// </summary>
        private static void RemoveDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;
            FreeLogger.LogString("Begin removing directory: " + path);
            EmptyDirectory(path);
            try
            {
                FreeLogger.LogString("Attempting to delete directory: " + path);
                Directory.Delete(path, true);
                FreeLogger.LogString("Directory deleted successfully: " + (!Directory.Exists(path)).ToString());
            }
            catch (Exception) { }
        }

        static void Main(string[] args)
        {
            // Logging must be set up before anything else, because FreeLogger ignores messages
            // until InitLog has run.
            FreeLogger.InitLog();
            FreeLogger.LogString("Start Free Cache");
            FreeLogger.LogString(":::::::::::::::::::::::::::::::::::::::::::::::");
            FreeLogger.LogString("Log object initialized successfully");
            FreeLogger.LogString("Log Init");
            FreeLogger.LogString("User: " + Environment.UserName);
            FreeLogger.LogString("Domain: " + Environment.UserDomainName);
            FreeLogger.LogString("OS Version: " + Environment.OSVersion.VersionString);
            FreeLogger.LogString("Machine Name: " + Environment.MachineName);
            FreeLogger.LogString("Processor Count: " + Environment.ProcessorCount);
            FreeLogger.LogString("Processor Architecture: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            FreeLogger.LogString("Processor Type: " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
            // Switches the thread to the invariant culture for the rest of the run.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            // Machine details are logged even when no mode is given. Only args[0] selects a mode,
            // and further arguments are ignored.
            if (args.Length == 0)
                return;

            if (args[0] == "-clr")
            {
                // -clr: removes the cache folder from the root of each ready fixed drive; drives
                // that are not ready or not fixed are skipped.
                DriveInfo[] drivesList = DriveInfo.GetDrives();
                foreach (var drive in drivesList)
                {
                    try
                    {
                        if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                            continue;
                        string dalvoniaCache = Path.Combine(drive.RootDirectory.FullName, Dalvonia.Settings.GetInstance().DalvoniaCacheDirName);
                        // Skips the drive when the combined cache path is the drive root itself,
                        // so the whole drive is never emptied and deleted.
                        if (String.Compare(dalvoniaCache, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                            continue;
                        if (Directory.Exists(dalvoniaCache))
                        {
                            RemoveDirectory(dalvoniaCache);
                        }
                    }
                    catch (Exception) { }
                }
                return;
            }
            else if (args[0] == "-mvint")
            {
                // -mvint: moves the fixed-name legacy folder at each drive root into the
                // configured cache folder by copying it and then removing it.
                DriveInfo[] drivesList = DriveInfo.GetDrives();
                foreach (var drive in drivesList)
                {
                    try
                    {
                        if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                            continue;
                        string intelligentCache = Path.Combine(drive.RootDirectory.FullName, "_Dalvonia IntelligentCache");
                        if (String.Compare(intelligentCache, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                            continue;
                        if (Directory.Exists(intelligentCache))
                        {
                            string dalvoniaCache = Path.Combine(drive.RootDirectory.FullName, Dalvonia.Settings.GetInstance().DalvoniaCacheDirName);
                            // The copy comes first: if it throws, the per-drive catch below is
                            // reached and the legacy folder is kept. Files of the same name
                            // already in the cache folder are overwritten.
                            CopyDirectory(new DirectoryInfo(intelligentCache), new DirectoryInfo(dalvoniaCache));
                            RemoveDirectory(intelligentCache);
                        }
                    }
                    catch (Exception) { }
                }
                return;
            }
            else if (args[0] == "-mvintappd")
            {
                // -mvintappd: for each profile, moves AppData\Roaming\Zenmevio\Dalvonia
                // Intelligent to a folder named after the configured product.
                FreeLogger.LogString("Start Moving Intlli APPD to SeldaBex for all users");
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                FreeLogger.LogString("Current User profile path: " + userProfile);
                // The users root is taken as the parent of the current profile, e.g. C:\Users\name
                // gives C:\Users, and every folder under it is treated as a profile.
                string usersPath = userProfile.Substring(0, userProfile.LastIndexOf(Path.DirectorySeparatorChar));
                FreeLogger.LogString("Users path: " + usersPath);
                string[] userDirectories = Directory.GetDirectories(usersPath);
                foreach (var userDirectory in userDirectories)
                {
                    try
                    {
                        string oldJobPath = Path.Combine(userDirectory, "AppData", "Roaming", "Zenmevio", "Dalvonia Intelligent");
                        if (!Directory.Exists(oldJobPath))
                            continue;
                        FreeLogger.LogString("Job path found, begin moving: " + oldJobPath);
                        // Swaps the product name into the old path; Replace acts on every
                        // occurrence in the full path, not only the last folder.
                        string newJobPath = oldJobPath.Replace("Dalvonia Intelligent", Dalvonia.Settings.GetInstance()._brandingVars.ProductName);
                        FreeLogger.LogString("New job path: " + newJobPath);
                        // An existing destination is removed first, so the result normally holds
                        // only the copied content instead of a merge with older files.
                        if (Directory.Exists(newJobPath))
                        {
                            FreeLogger.LogString("SeldaBex directory already exist, Deleting old directory");
                            RemoveDirectory(newJobPath);
                        }
                        CopyDirectory(new DirectoryInfo(oldJobPath), new DirectoryInfo(newJobPath));
                        RemoveDirectory(oldJobPath);
                    }
                    catch (Exception ex)
                    {
                        FreeLogger.LogException("Exception moving Dalvonia Intelligent job directory in: " + userDirectory, ex);
                        // Unlike the other modes, failures here are both logged and written to the
                        // console, and the loop moves on to the next user.
                        Console.WriteLine(ex);
                    }
                }
                return;
            }
            else if (args[0] == "-rmappd")
            {
                // -rmappd: removes the Roaming\CompanyName\ProductName folder from every profile
                // under the users root; errors are swallowed without logging.
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string usersPath = userProfile.Substring(0, userProfile.LastIndexOf(Path.DirectorySeparatorChar));
                string[] userDirectories = Directory.GetDirectories(usersPath);
                foreach (var userDirectory in userDirectories)
                {
                    try
                    {
                        string appDataPath = Path.Combine(userDirectory, "AppData", "Roaming", Dalvonia.Settings.GetInstance()._brandingVars.CompanyName, Dalvonia.Settings.GetInstance()._brandingVars.ProductName);
                        if (!Directory.Exists(appDataPath))
                            continue;
                        RemoveDirectory(appDataPath);
                    }
                    catch (Exception) { }
                }
                return;
            }
            else if (args[0] == "-cof")
            {
                // -cof: clears temporary contents without removing the folders. For each subfolder
                // of every drive's cache folder, it empties the BackupCache, DeDupTemp and
                // ThumbsCache folders, and EmptyDirectory skips any that are missing.
                DriveInfo[] drivesList = DriveInfo.GetDrives();
                foreach (var drive in drivesList)
                {
                    try
                    {
                        if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                            continue;
                        string dalvoniaCache = Path.Combine(drive.RootDirectory.FullName, Dalvonia.Settings.GetInstance().DalvoniaCacheDirName);
                        if (String.Compare(dalvoniaCache, drive.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                            continue;
                        if (Directory.Exists(dalvoniaCache))
                        {
                            string[] directoriesListUnderDalvoniaCache = Directory.GetDirectories(dalvoniaCache);
                            foreach (var folder in directoriesListUnderDalvoniaCache)
                            {
                                EmptyDirectory(Path.Combine(folder, "BackupCache"));
                                EmptyDirectory(Path.Combine(folder, "DeDupTemp"));
                                EmptyDirectory(Path.Combine(folder, "ThumbsCache"));
                            }
                        }
                    }
                    catch (Exception) { }
                }
                try
                {
                    // The configured locations are emptied only when LoadFeaturesXML returns true,
                    // and UpdatePaths is called before the three _DalvoniaPaths values are read.
                    if (Dalvonia.Settings.GetInstance().LoadFeaturesXML())
                    {
                        Dalvonia.Settings.GetInstance().UpdatePaths();
                        EmptyDirectory(Dalvonia.Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory);
                        EmptyDirectory(Dalvonia.Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath);
                        EmptyDirectory(Dalvonia.Settings.GetInstance()._DalvoniaPaths.ThumbsCacheFolderPath);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
