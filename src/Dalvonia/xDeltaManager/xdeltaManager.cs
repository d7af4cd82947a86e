using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using JalteTra;
using Dalvonia.CommonTypes;

namespace Dalvonia.xDeltaManager
{
    /// <summary>
    /// Block level backup with xdelta3 (the tool at _DalvoniaPaths.xDeltaExecPath): a changed file is sent as the
    /// delta against its base copy (kept in xDeltaTempFolder); restore merges base and delta back.
    /// </summary>
    public class xdeltaManager
    {
        public enum ErrorCodes
        {
            Success = 0,
            ErrSuccess = 0,
            ErrFailFindBase,
            ErrStartNewVersion,
            ErrFailedxDelta
        }

        private Process _xdeltaProc = null;

        public static string GetBaseFilePath(string sFileLocation)
        {
            return Path.Combine(Settings.GetInstance()._DalvoniaPaths.xDeltaTempFolder, Platform.ComputeHashEx(sFileLocation) + Path.GetExtension(sFileLocation));
        }

        private static string GetDeltaFilePath(string sFileLocation)
        {
            return Path.Combine(Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp, Platform.ComputeHashEx(sFileLocation) + ".zxd");
        }

        /// <summary>
        /// Success when the file's base copy exists (a delta can be made), else ErrFailFindBase.
        /// </summary>
        public ErrorCodes IsUseXdeltaOnFile(string sFilePath)
        {
            return File.Exists(GetBaseFilePath(sFilePath)) ? ErrorCodes.Success : ErrorCodes.ErrFailFindBase;
        }

        public ErrorCodes DoxDelta(string source, out string Output, string VolumePath)
        {
            Output = string.Empty;
            string baseFile = GetBaseFilePath(source);
            if (!File.Exists(baseFile))
                return ErrorCodes.ErrFailFindBase;
            string deltaFile = GetDeltaFilePath(source);
            Directory.CreateDirectory(Path.GetDirectoryName(deltaFile));
            RemoveDeltaResidues(source, true);
            if (!RunXdelta(string.Format(@"-e -f -s ""{0}"" ""{1}"" ""{2}""", baseFile, string.IsNullOrEmpty(VolumePath) ? source : VolumePath, deltaFile), null) || !File.Exists(deltaFile))
                return ErrorCodes.ErrFailedxDelta;
            // a delta as big as half the file is worth less than a new full version
            if (new FileInfo(deltaFile).Length > new FileInfo(source).Length / 2)
                return ErrorCodes.ErrStartNewVersion;
            Output = deltaFile;
            return ErrorCodes.Success;
        }

        public ErrorCodes MergeDeltaFiles(string SourceFile, string DeltaFile, string DestinationFile, ManualResetEvent AbortHandle)
        {
            if (RunXdelta(string.Format(@"-d -f -s ""{0}"" ""{1}"" ""{2}""", SourceFile, DeltaFile, DestinationFile), AbortHandle) && File.Exists(DestinationFile))
                return ErrorCodes.ErrSuccess;
            return ErrorCodes.ErrFailedxDelta;
        }

        private bool RunXdelta(string args, ManualResetEvent AbortHandle)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(Settings.GetInstance()._DalvoniaPaths.xDeltaExecPath, args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                _xdeltaProc = Process.Start(start);
                while (!_xdeltaProc.WaitForExit(500))
                {
                    if (AbortHandle != null && AbortHandle.WaitOne(0))
                    {
                        _xdeltaProc.Kill();
                        return false;
                    }
                }
                return _xdeltaProc.ExitCode == 0;
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Failed running xdelta with params: " + args, exp);
                return false;
            }
        }

        public void AbortXDeltaOPs()
        {
            try
            {
                if (_xdeltaProc != null && !_xdeltaProc.HasExited)
                    _xdeltaProc.Kill();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the file's delta, and its base copy too unless removeDeltaOnly.
        /// </summary>
        public void RemoveDeltaResidues(string sFileLocation, bool removeDeltaOnly)
        {
            try
            {
                File.Delete(GetDeltaFilePath(sFileLocation));
                if (!removeDeltaOnly)
                    File.Delete(GetBaseFilePath(sFileLocation));
            }
            catch (Exception exp)
            {
                CoreStaticMembers.ologger.LogException("Failed removing delta residues of " + sFileLocation, exp);
            }
        }
    }
}
