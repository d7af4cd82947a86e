// Replacement of AlphaVSS (Alphaleonis.Win32.Vss) for this build, with only the members the code calls.
// The Volume Shadow Copy service is a Windows service that does not exist here: VssUtils.LoadImplementation
// reports so by throwing, and the callers take their own no-VSS path (no snapshot, the file is read as it is).
// Nothing implements the interfaces: they only give the callers' code its types.
using System;

namespace Alphaleonis.Win32.Vss
{
    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            throw new NotSupportedException("The Volume Shadow Copy service is not available on this system.");
        }
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bcDocumentXml);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        IVssAsyncResult BeginGatherWriterMetadata(AsyncCallback userCallback, object stateObject);
        Guid StartSnapshotSet();
        bool IsVolumeSupported(string volumeName);
        Guid AddToSnapshotSet(string volumeName);
        IVssAsyncResult BeginPrepareForBackup(AsyncCallback userCallback, object stateObject);
        IVssAsyncResult BeginDoSnapshotSet(AsyncCallback userCallback, object stateObject);
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
        void AbortBackup();
    }

    public interface IVssAsyncResult : IAsyncResult, IDisposable
    {
    }

    public enum VssBackupType
    {
        Full = 1
    }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; }
    }

    public class VssSnapshotSetInProgressException : Exception
    {
    }
}
