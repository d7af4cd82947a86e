/*
 * Maintains one Volume Shadow Copy snapshot set through AlphaVSS and maps ordinary file paths onto
 * the matching shadow-copy device path, so callers can read files from a point-in-time copy.
 * Callers get the single instance from GetInstance, may attach a Logger with SetLog, then call
 * GetVssVolumePath for each file. That call builds the set lazily through CreateVSSSnapshot,
 * snapshots every eligible drive at once, and caches each drive's snapshot id in a dictionary
 * keyed by lowercase root. A request for a drive not in a populated cache tears the whole set down
 * through DisposeSnapshot and rebuilds it so the new drive is included. Tear-down runs on a
 * separate thread with a two-minute limit, and counters and timestamps kept across calls limit how
 * often creation is retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Vss;
using System.Globalization;
using System.Timers;
using JalteTra;
using System.Security.Principal;
using Dalvonia;

namespace VSSManager
{
    public class VSSSnapshotManager
    {
        /// <summary>
        /// Both VSS objects are replaced on each creation attempt; a non-null _VssBComp is what
        /// makes CreateVSSSnapshot tear down the previous set first.
        /// </summary>
        IVssImplementation _VssImpl = null;
        IVssBackupComponents _VssBComp = null;
        /// <summary>
        /// Id returned by StartSnapshotSet; Dispose deletes the set by this id.
        /// </summary>
        Guid _GSnapshotSet;
        /// <summary>
        /// True between a completed CreateVSSSnapshot and the next Dispose; while it is set,
        /// CreateVSSSnapshot returns at once without touching VSS.
        /// </summary>
        bool _bSnapshotValid = false;
        /// <summary>
        /// Written only by StartSnapshotUse and EndSnapshotUse and read only by
        /// WaitForSnapshotEndUse.
        /// </summary>
        bool _bSnapshotInUse = false;
        DateTime _snapshotCreationDate = DateTime.MinValue;
        /// <summary>
        /// Maps a lowercase drive root such as c:\ to the snapshot id from AddToSnapshotSet. An
        /// empty Guid value marks a drive whose snapshot properties could not be read, which makes
        /// the next lookup rebuild the whole set; Dispose clears the map.
        /// </summary>
        Dictionary<string, Guid> _aAddedVolumes = new Dictionary<string, Guid>();
        /// <summary>
        /// Counts GetVssVolumePath calls whose snapshot creation failed; once it is above
        /// _retryCount, CreateVSSSnapshot either refuses or resets it, depending on how old the
        /// last set is.
        /// </summary>
        int snapshotCreationTries = 0;
        /// <summary>
        /// Minutes after _snapshotCreationTime during which a failed path lookup may rebuild the
        /// set; past that, the failure goes back to the caller. Overridden from settings in the
        /// constructor.
        /// </summary>
        int snapshotValidationMins = 60;
        /// <summary>
        /// Serialises DisposeSnapshot so only one tear-down thread runs at a time.
        /// </summary>
        object _disposeLock = new object();
        Logger _logger = null;
        /// <summary>
        /// 1 GiB (1024 × 1024 × 1024 bytes); drives with less free space are neither snapshotted
        /// nor accepted for a lookup.
        /// </summary>
        long minSpaceLimit = 1073741824;
        /// <summary>
        /// Time the current set was built, set on the first successful lookup and on each rebuild;
        /// MinValue means not yet recorded, which both age checks treat specially.
        /// </summary>
        DateTime _snapshotCreationTime = DateTime.MinValue;
        private static VSSSnapshotManager _vssManager = null;
        /// <summary>
        /// Used as three separate limits: attempts at StartSnapshotSet, passes through the
        /// GetVssVolumePath loop, and failed creations tolerated before the age check in
        /// CreateVSSSnapshot.
        /// </summary>
        private const int _retryCount = 2;
        public delegate void CreatingVSSSnapshot();
        /// <summary>
        /// Raised synchronously on the calling thread just before each new snapshot set is built,
        /// after any previous set has been disposed.
        /// </summary>
        public event CreatingVSSSnapshot CreatingVssSnapshtEvent;
        public void SetLog(Logger log)
        {
            _logger = log;
        }

        /// <summary>
        /// The logging helpers do nothing until SetLog supplies a logger.
        /// </summary>
        private void WriteLog(string message)
        {
            if (_logger != null)
                _logger.LogToFile(message);
        }
        private void WriteLogError(string message)
        {
            if (_logger != null)
                _logger.LogError(message);
        }
        private void WriteLogException(string message, Exception ex = null)
        {
            if (_logger != null)
                _logger.LogException(message);
        }

        /// <summary>
        /// Creates the instance on the first call; later calls return the same object, so all
        /// callers share one snapshot set and one set of counters.
        /// </summary>
        public static VSSSnapshotManager GetInstance()
        {
            if (_vssManager == null)
            {
                _vssManager = new VSSSnapshotManager();
            }
            return _vssManager;
        }
        /// <summary>
        /// Private, so instances come only from GetInstance.
        /// </summary>
        private VSSSnapshotManager()
        {
            Settings settingsInstance = Settings.GetInstance();
            try
            {
                // A missing or non-numeric setting lands in the catch, which keeps the 60-minute
                // default.
                snapshotValidationMins = Convert.ToInt32(settingsInstance.GetValue("AppConfig:SnapshotValidationMins", Settings.SettingsType.SYS));
                snapshotCreationTries = 0;
            }
            catch (Exception ex)
            {
                snapshotValidationMins = 60;
            }
        }

        /// <summary>
        /// Blocks the calling thread while the in-use flag is set, checking every 100 ms, and
        /// returns at once if it is clear.
        /// </summary>
        private void WaitForSnapshotEndUse()
        {
            while (_bSnapshotInUse)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Initializes backup components and starts an empty snapshot set, returning true on
        /// success or reuse and false on any failure. Volumes are added and the snapshot is taken
        /// later, in GetVssVolumePath.
        /// </summary>
        private bool CreateVSSSnapshot()
        {
            WriteLog("Creating VSS snapshot set");
            if (_bSnapshotValid)
            {
                WriteLog("Snapshot set already created, using existing");
                return true;
            }

            // After more than _retryCount failed creations, give up if the last set was built more
            // than snapshotValidationMins ago. Example with 60 minutes: set built at 10:00 and
            // three failures; a call at 11:30 returns false, while a call at 10:30 falls through
            // and resets the counter.
            if (snapshotCreationTries > _retryCount && _snapshotCreationTime + new TimeSpan(0, 0, snapshotValidationMins, 0) < DateTime.Now && _snapshotCreationTime != DateTime.MinValue)
            {
                return false;
            }

            if (snapshotCreationTries > _retryCount)
                snapshotCreationTries = 0;
            
            // Any previous backup components are torn down before new ones replace the field.
            if (_VssBComp != null)
                DisposeSnapshot();
            try
            {
                WriteLog("Begin creating VSS snapshot set");
                if (CreatingVssSnapshtEvent != null)
                {
                    CreatingVssSnapshtEvent();
                }
                _VssImpl = VssUtils.LoadImplementation();
                
                _VssBComp = _VssImpl.CreateVssBackupComponents();
                
                // Null means no previous backup document; the state asks for a full backup that
                // includes bootable system state, with no component selection and no partial
                // files.
                _VssBComp.InitializeForBackup(null);
                _VssBComp.SetBackupState(false, true, VssBackupType.Full, false);
                 
                // Writer metadata is gathered before a set is started; the wait is at most two
                // minutes, and the timeout exception reaches the ExternalException handler below.
                using (var t = _VssBComp.BeginGatherWriterMetadata(null, null))
                {
                    if (!t.AsyncWaitHandle.WaitOne(1000 * 60 * 2))
                    {
                        throw new ExternalException("Gether VSS Meta data wait time out");
                    }
                        
                }

                // Up to _retryCount attempts at StartSnapshotSet; only
                // VssSnapshotSetInProgressException, raised while another set is being created,
                // leads to a retry.
                int retry = 0;
                bool created = false;
                EventWaitHandle evt = null;
                do
                {
                    try
                    {
                        // The named event lets another component cancel the wait: if it is
                        // signalled during the pause below, the attempt is abandoned. An empty
                        // name, or a failure to open the event, means the wait cannot be
                        // cancelled.
                        string mutexname = (string)Settings.GetInstance().GetValue("mutexs:GUID_VSS_ABORT_MUTEX", Settings.SettingsType.SYS);
                        if (!string.IsNullOrEmpty(mutexname))
                        {
                            try {
                                evt = new EventWaitHandle(false, EventResetMode.ManualReset, mutexname);
                            } catch(Exception) {}
                        }
                        _GSnapshotSet = _VssBComp.StartSnapshotSet();
                        created = true;
                    }
                    catch (VssSnapshotSetInProgressException vsipe)
                    {   
                        // With _retryCount at 2, only the first failure (retry 0) waits; a second
                        // in-progress failure is rethrown.
                        if (retry + 1 < _retryCount)
                        {
                            // Pauses about ten seconds in one-second steps, polling the abort
                            // event without blocking before each step.
                            int sleeptime = 10;
                            do
                            {
                                if (evt != null && evt.WaitOne(0))
                                {
                                    evt.Close();
                                    throw new Exception(vsipe.Message);
                                }
                                Thread.Sleep(1000);
                                sleeptime--;

                            } while (sleeptime > 0);

                        }
                        else
                        {
                            if (evt!=null)
                                evt.Close();
                            throw new Exception(vsipe.Message);
                        }

                    }
                    catch (Exception e)
                    {
                        if (evt != null)
                            evt.Close();
                        // Rethrown as a plain Exception carrying only the message, so it reaches
                        // the general handler below rather than the ExternalException one.
                        throw new Exception(e.Message);
                    }
                    retry++;

                } while (retry < _retryCount && created==false);
                if (evt != null)
                    evt.Close();
                

            }
            catch (ExternalException eex)
            {
                WriteLogException("Failed to create VSS snapshot set", eex);
                WriteLogException("Exception: " + eex.Message, eex);
                try
                {
                    this.DisposeSnapshot();
                }
                catch (Exception dse) { }
                return false;
            }
            catch (Exception ex)
            {
                WriteLogException("Failed to create VSS snapshot set", ex);
                WriteLogException("Exception: " + ex.Message, ex);
                try
                {
                    this.DisposeSnapshot();
                }
                catch (Exception dse) { }
                return false;
            }
            // Reached only when StartSnapshotSet succeeded; later calls reuse this set until
            // Dispose clears the flag.
            _bSnapshotValid = true;

            return true;
        }
        /// <summary>
        /// Runs on the thread started by DisposeSnapshot. Each VSS call has its own try, so a
        /// failure in one still lets the later steps run, and the map and validity flag are reset
        /// even when every step fails.
        /// </summary>
        private void Dispose()
        {
            try
            {
                
                // An empty culture name gives the invariant culture for this worker thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(string.Empty);
                WriteLog("Disposing Snapshot Set");
                
                if (_VssBComp != null)
                {
                    try
                    {
                        this.WriteLog("Deleting snapshot set");
                        // Deletion is attempted both before and after AbortBackup.
                        _VssBComp.DeleteSnapshotSet(_GSnapshotSet, true);
                         
                    }  catch (Exception e)  {
                        WriteLogException("Failed deleting VSS snapshot", null);
                        WriteLogException("Exception message: ", e);
                    } 
                    try
                    { 
                        this.WriteLog("Aborting snapshot manager");
                        _VssBComp.AbortBackup();
                         
                    } 
                    catch (Exception e)  {
                        WriteLogException("Failed aborting VSS backup", null);
                        WriteLogException("Exception message: ", e);
                    }
                    try
                    { 
                        this.WriteLog("Deleting snapshot set");
                        _VssBComp.DeleteSnapshotSet(_GSnapshotSet, true);
                        
                    } 
                    catch (Exception e) {
                        WriteLogException("Failed deleting VSS snapshot", null);
                        WriteLogException("Exception message: ", e);
                    }
                    try
                    {
                        this.WriteLog("Disposing snapshot manager");
                        _VssBComp.Dispose(); 
                    } 
                    catch (Exception e)  {
                        WriteLogException("Failed disposing VSS snapshot", null);
                        WriteLogException("Exception message: ", e);
                    }
                }
                // After this, the next GetVssVolumePath finds the map empty and snapshots all
                // eligible drives again.
                _aAddedVolumes.Clear();
                _bSnapshotValid = false;
            }
            catch (Exception ex)
            {
                WriteLogException("Failed to Dispose Snapshot set gracefully", ex);
            }
        }
        /// <summary>
        /// Runs Dispose on its own thread so a hung VSS call cannot hold the caller for more than
        /// two minutes; the lock makes a second caller wait until the first tear-down finishes or
        /// is abandoned.
        /// </summary>
        public void DisposeSnapshot()
        {
          
            lock (_disposeLock)
            {
                Thread _snapshotDisposeThread = new Thread(new ThreadStart(this.Dispose));
                _snapshotDisposeThread.Start();
                if (!_snapshotDisposeThread.Join(1000 * 60 * 2))
                {
                    WriteLogException("Disposing snapshot timed-out, possible VSS service is hanging");
                    _snapshotDisposeThread.Abort();
                }
            }
        }
        /// <summary>
        /// Only toggles the flag read by WaitForSnapshotEndUse; nothing is locked or created.
        /// </summary>
        public void StartSnapshotUse()
        {
            WriteLog("Setting InUse flag");
            _bSnapshotInUse = true;
        }

        public void EndSnapshotUse()
        {
            WriteLog("Resetting InUse flag");
            _bSnapshotInUse = false;
        }

        /// <summary>
        /// The signature matches System.Timers elapsed events; each tick tears the current set
        /// down, so the next lookup builds a new one.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DisposeSnapshot();
        }
        

        /// <summary>
        /// Translates a file path into the same path on its volume's shadow copy, returning false
        /// with an empty path when the volume cannot be snapshotted or any step fails. Each pass of
        /// the loop either returns or continues after the cached state changed, such as a rebuilt
        /// set or an invalidated drive entry; createTries caps the number of passes.
        /// </summary>
        public bool GetVssVolumePath(String sFileName, out String sVolumePath)
        {
            if (this.CreateVSSSnapshot())
            {
                String sRelativePath = null;
                String sAbsoluteRoot = null;
                Guid GvolumeId = new Guid();
                VssSnapshotProperties snapshotProps = null;
                int createTries = 0;
                int recovered = 0;
                
                

                // Only the first successful lookup sets this here; the rebuilds below refresh it.
                if (_snapshotCreationTime == DateTime.MinValue)
                    _snapshotCreationTime = DateTime.Now;
                
                while (true)
                {
                    try
                    {
                        createTries++;
                        // Example: a new drive takes pass 1 to rebuild the set and pass 2 to
                        // snapshot it. A third pass exceeds the limit and throws, and the
                        // ExternalException handler turns that into false without a recovery
                        // attempt.
                        if (createTries > _retryCount)
                        {
                            throw new ExternalException("Failed to create VSS snapshot.. retried " + _retryCount + " times. File: " + sFileName);
                        }
                        
                        FileInfo fi = new FileInfo(sFileName);


                        // Root name such as C:\, lowercased below to match the keys written when
                        // drives are added.
                        sAbsoluteRoot = fi.Directory.Root.Name;



                        string driveName = sAbsoluteRoot.ToLower();

                        Guid addedVolumeId = new Guid();
                        Boolean bResult = false;
                        bool needAddVolume = false;

                        // An empty map means no set has been taken yet, so both flags stay false
                        // and the enumeration branch below snapshots every drive.
                        if (_aAddedVolumes.Count > 0)
                        {
                            // A cached non-empty id is used directly; an empty id marks a failed
                            // properties lookup and forces a rebuild.
                            if (_aAddedVolumes.TryGetValue(driveName, out addedVolumeId))
                            {
                                if (addedVolumeId != new Guid())
                                {
                                    bResult = true;
                                    GvolumeId = addedVolumeId;
                                }
                                else
                                    needAddVolume = true;
                            }
                            else
                            {
                                // Drive not in a populated set: reject it when VSS does not
                                // support it or it has under 1 GiB free, otherwise rebuild so it
                                // is included. If the free-space query itself throws, the drive is
                                // still accepted.
                                try
                                {
                                    if (!_VssBComp.IsVolumeSupported(driveName))
                                    {
                                        sVolumePath = "";
                                        return false;
                                    }
                                    try
                                    {
                                        DriveInfo DI = new DriveInfo(driveName);
                                        if (DI.AvailableFreeSpace < minSpaceLimit)
                                        {
                                            sVolumePath = "";
                                            return false;
                                        }
                                       
                                    }
                                    catch(Exception e)
                                    {
                                        WriteLogException("COuld not determine drive free space, will not create shadow copy: " + driveName,e);
                                    }
                                    needAddVolume = true;
                                    
                                }
                                catch (Exception e)
                                {
                                    WriteLogException("Could not determine if drive is VSS supported: " + driveName, e);
                                    sVolumePath = "";
                                    return false;
                                }
                            }
                        }

                        if (needAddVolume)
                        {
                            WriteLog("Need to create a new snapshot set, the requested path volume was not created before");
                            WriteLog("New Drive Added: " + driveName);
                            try
                            {
                                // Dispose clears the map, so the next pass takes the enumeration
                                // branch and snapshots all eligible drives, the new one included.
                                // The result of CreateVSSSnapshot only decides whether the
                                // creation time is refreshed.
                                this.DisposeSnapshot();
                                if (this.CreateVSSSnapshot())
                                {
                                    _snapshotCreationTime= DateTime.Now;
                                }
                                
                            }
                            catch (Exception sne)
                            {
                                _bSnapshotValid = false;
                                WriteLogException("Failed creating a new snapshot set", sne);
                                sVolumePath = "";
                                return false;
                            }
                            continue;

                        }
                        else
                        {
                            
                            if (!bResult)
                            {
                                
                                // Every ready drive that VSS supports and that has at least 1 GiB
                                // free is added to the one set; a failure on one drive is logged
                                // and that drive is skipped.
                                foreach (DriveInfo drive in DriveInfo.GetDrives())
                                {
                                    try
                                    {
                                        if ((drive.IsReady) && (this._VssBComp.IsVolumeSupported(drive.Name)) && (drive.AvailableFreeSpace >= minSpaceLimit))
                                        {
                                         
                                            GvolumeId = _VssBComp.AddToSnapshotSet(drive.Name);
                                            _aAddedVolumes[drive.Name.ToLower()] = GvolumeId;
                                        }
                                    }
                                    catch(Exception e)
                                    {
                                        WriteLogException("Failed creating volume for drive: " + drive.Name, e);
                                    }
                                }
                               
                                // PrepareForBackup finishes before DoSnapshotSet starts; each
                                // waits at most two minutes, and a timeout invalidates the set and
                                // ends the call through the ExternalException handler.
                                using (var t = _VssBComp.BeginPrepareForBackup(null, null))
                                {
                                    if (!t.AsyncWaitHandle.WaitOne(1000 * 60 * 2))
                                    {
                                        _bSnapshotValid = false;
                                        throw new ExternalException("VSS Begin Prepare For Backup Timed out");
                                    }
                                }
                                
                                 
                                using (var t = _VssBComp.BeginDoSnapshotSet(null, null))
                                {
                                    if (!t.AsyncWaitHandle.WaitOne(1000 * 60 * 2))
                                    {
                                        _bSnapshotValid = false;
                                        throw new ExternalException("VSS Begin Do Snapshot Set Timed out");
                                    }
                                }
                                
                                // The requested drive may have been skipped above, for example for
                                // low free space, and then no path can be given.
                                Boolean bHasVolume = false;
                                if (_aAddedVolumes.TryGetValue(driveName, out addedVolumeId))
                                {
                                    if (addedVolumeId != new Guid())
                                    {
                                        GvolumeId = addedVolumeId;                                        
                                        bHasVolume = true;
                                    }
                                }
                                if (!bHasVolume)
                                {
                                    sVolumePath = String.Empty;
                                    return false;
                                }

                            }
                            
                        }
                        //get snapshot properties
                        try
                        {
                            // A null or failing lookup blanks the cached id and loops again, which
                            // on the next pass triggers a full rebuild.
                            snapshotProps = _VssBComp.GetSnapshotProperties(GvolumeId);
                            if (snapshotProps == null)
                            {
                                bResult = false;
                                _aAddedVolumes[driveName] = new Guid();
                                continue;
                            }
                        }
                        catch
                        {
                            bResult = false;
                            _aAddedVolumes[driveName] = new Guid();
                            continue;
                        }

                        // Swaps the root for the snapshot device, so C:\data\a.txt becomes the
                        // device object followed by \data\a.txt. Replace is case-sensitive and
                        // replaces every occurrence of the root text.
                        sRelativePath = sFileName.Replace(sAbsoluteRoot, snapshotProps.SnapshotDeviceObject + "\\");
                        sVolumePath = sRelativePath;

                        WriteLog("Original Path: " + sFileName);
                        WriteLog("VSS Volume Path: " + sVolumePath);
                        return true;
                    }
                    catch (ExternalException e)
                    {
                        WriteLogException("Failed getting VSS volume path", e);
                        sVolumePath = String.Empty;
                        return false;
                    }
                    catch(Exception xe)
                    {
                        WriteLogException("Failed getting VSS volume path", xe);
                        if (_snapshotCreationTime + new TimeSpan(0, 0, snapshotValidationMins, 0) >= DateTime.Now || _snapshotCreationTime == DateTime.MinValue)
                        {
                            if (recovered == 0)
                            {
                                WriteLog("Probably something wrong with the snapshot set, recreating...");
                                this.DisposeSnapshot();
                                if (this.CreateVSSSnapshot())
                                {
                                    _snapshotCreationTime = DateTime.Now;
                                }
                                recovered++;
                                createTries = 0;
                                continue;
                            }
                        }
                        
                        
                        sVolumePath = String.Empty;
                        return false;
                    }
                }
            }
            else
            {
                // Increments the counter that CreateVSSSnapshot compares with _retryCount on later
                // calls.
                WriteLogError("Failed getting VSS volume path due to snapshot creation failure");
                sVolumePath = String.Empty;
                snapshotCreationTries++;
                return false;
            }
        }
       

    }
}
