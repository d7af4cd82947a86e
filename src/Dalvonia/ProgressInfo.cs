/*
 * Holds one progress report as public mutable fields: a report kind, byte totals and progress,
 * file identity, speed, a count and completion flags.
 */
namespace Dalvonia
{
	using System;

	public class ProgressInfo
	{
		/// <summary>
		/// Aliases reuse the seven base values, which count up from -1, so download and
		/// DownloadProgress both equal ProgressDownload (0) and blcopy is 4.
		/// </summary>
		public enum ProgressType
		{
			ProgressNone = -1,
			ProgressDownload,
			ProgrssCopy,
			ProgressDelta,
			ProgrssDBRestore,
			blcopy,
			UpdateTextProgess,
			none = ProgressNone,
			Unknown = ProgressNone,
			download = ProgressDownload,
			DownloadProgress = ProgressDownload,
			copy = ProgrssCopy,
			FlatProgress = ProgrssCopy,
			DeltaProgress = ProgressDelta,
			dbrestore = ProgrssDBRestore,
			TYPE_RESTORE = ProgrssDBRestore,
		}
		
		public ProgressType type = ProgressType.ProgressNone;
		
		public UInt64 TotalFileSizeBytes = 0;
		public UInt64 ProgressSizeBytes = 0;
		public UInt64 fileId = 0;
		public String fileName = String.Empty;
		public UInt64 DownloadSpeed = 0;
		public Int64 Count = 0;
		public Boolean bComplete = false;
        public Boolean bSuccess = false;
        public Boolean bForceRefresh = false;
		public Boolean bIsChunks = false;
	}
}
