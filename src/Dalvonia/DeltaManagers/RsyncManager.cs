/*
 * Drives an external rdiff-style executable as a hidden child process to produce per-file
 * signatures, deltas against those signatures, and patched files, and removes the temporary files
 * these steps leave behind. Signature and delta file names come from Platform.ComputeHashEx of the
 * source path, so the same path always maps to the same files. DoRsync is the entry point for
 * backups: the first call for a file, or a call after the block-level backup-set period has
 * passed, writes a signature and returns SuccessSignatureCreated, and later calls write a delta
 * and return Success. The most recently started process is kept in _rdiffProc with a running flag,
 * so AbortRSyncOPs can kill it, and KillLastRdiffSession kills a process whose ID was saved to a
 * file in the job folder.
 */
using System;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Threading;

using JalteTra;
using Dalvonia.CommonTypes;

namespace Dalvonia.DeltaManagers
{
	public class RSyncManager
	{
		/// <summary>
		/// Results of this class's operations: UseRSync returns GenerateSignature or GenerateDelta,
		/// CreateSignature returns SuccessSignatureCreated on success, and DoRsync and PatchRSync
		/// return Success.
		/// </summary>
		public enum ErrorCodes
		{
			Success = 0,
			FailedRSync,
			GenerateSignature,
			SuccessSignatureCreated,
			GenerateDelta
		}
		/// <summary>
		/// True only while a wait or poll on _rdiffProc is in progress; this is what IsrdiffRunning
		/// reports and what AbortRSyncOPs checks before killing.
		/// </summary>
		private bool _bIsrdiffRunning = false;
		/// <summary>
		/// Holds the last process started by any operation, and keeps it after that process has
		/// exited.
		/// </summary>
		private Process _rdiffProc = null;

		#region Public Functions
		// This function will try to abort any rsync operation and kill the rdiff process.
		public void AbortRSyncOPs()
		{
			if (_rdiffProc == null)
				return;

			// Kill is attempted only while the running flag is set, so a process object left over
			// from a finished operation is not touched.
			if (IsrdiffRunning())
				_rdiffProc.Kill();

		}
		// This function returns true if rdiff process is found running.
		public bool IsrdiffRunning()
		{
			return _bIsrdiffRunning;
		}


		/// <summary>
		/// The hash is of the path string, not the file contents; for example, a path whose hash is
		/// 12345 maps to RSyncTempFolder\12345.sig.
		/// </summary>
		public static String GetSignatureFilePath(string sFileLocation)
		{
			Settings oSettings = Settings.GetInstance();
			string newName = Platform.ComputeHashEx(sFileLocation).ToString();

			newName += ".sig";

			return Path.Combine(oSettings._DalvoniaPaths.RSyncTempFolder, newName);
		}
		/// <summary>
		/// Uses the same hash as the signature path but a different folder and extension, so a
		/// file's delta and signature never collide.
		/// </summary>
		public string GetDeltaFilePath(string sFileLocation)
		{
			Settings oSettings = Settings.GetInstance();
			String newName = Platform.ComputeHashEx(sFileLocation).ToString();

			newName += ".zxd";
			return Path.Combine(oSettings._DalvoniaPaths.RSyncBlocksTemp, newName);
		}

		public ErrorCodes UseRSync(string sCurrentFilePath)
		{
			CoreStaticMembers.ologger.LogToFile("Checking signature for file: " + sCurrentFilePath);
			// Only the existence of the signature decides the result; its age is checked
			// separately by NeedNewSignature.
			if (File.Exists(GetSignatureFilePath(sCurrentFilePath)))
				return ErrorCodes.GenerateDelta;

			return ErrorCodes.GenerateSignature;
		}

		public void RemoveDeltaResidues(String sFileLocation, bool removeDeltaOnly)
		{

			CoreStaticMembers.ologger.LogToFile("Begin removing delta residues");
			// With removeDeltaOnly set, the signature is kept; DoRsync relies on this to clear an
			// old delta while keeping the signature it will diff against.
			if (!removeDeltaOnly)
			{
				string signatureFile = GetSignatureFilePath(sFileLocation);
				CoreStaticMembers.ologger.LogToFile("Deleting signature file: " + signatureFile);

				if (File.Exists(signatureFile))
				{
					try
					{
						int retryConut = 0;
						// The post-increment allows at most 10 delete attempts, with a 1 second
						// sleep after each attempt that leaves the file in place. A throwing
						// File.Delete leaves the loop at once for the catch below.
						while (File.Exists(signatureFile) && retryConut++ < 10)
						{
							File.Delete(signatureFile);
							if (File.Exists(signatureFile))
								Thread.Sleep(1000);
						}

						if (File.Exists(signatureFile))
						{
							CoreStaticMembers.ologger.LogError("***** FAILED DELETING SIGNATURE FILE *****");
						}
					}
					catch (Exception exp)
					{
						CoreStaticMembers.ologger.LogToFile("Failed to delete file: "
							+ signatureFile, LogActionStatus.Failure, LogActionType.Error);

						CoreStaticMembers.ologger.LogToFile("Exception: " + exp.Message,
							LogActionStatus.Failure, LogActionType.Error);
					}

					// Logged whether or not the retries succeeded, so the final state is always
					// recorded.
					CoreStaticMembers.ologger.LogToFile("Signature file deleted: "
						+ (!File.Exists(signatureFile)).ToString());
				}
				else
				{
					CoreStaticMembers.ologger.LogToFile("Cannot find signature file: " + signatureFile);
				}
			}

			// always delete delta file
			string deltaFile = GetDeltaFilePath(sFileLocation);
			// The delta file gets a single delete attempt, and any failure is only logged.
			if (File.Exists(deltaFile))
			{
				try
				{
					File.Delete(deltaFile);
				}
				catch (Exception exp)
				{
					CoreStaticMembers.ologger.LogToFile("Failed to delete file: "
						+ deltaFile, LogActionStatus.Failure, LogActionType.Error);

					CoreStaticMembers.ologger.LogToFile("Exception: " + exp.Message,
						LogActionStatus.Failure, LogActionType.Error);
				}
			}
		}

		#endregion

		#region Private

		/// <summary>
		/// File name, inside the job folder, that holds the ID of the last rdiff process.
		/// </summary>
		const string rdiffIdMark = @"rdfpid";

		#region Methods

		private void SaveLastRdiffProcID(int procId)
		{
			// Overwrites the file, so it only ever holds the most recent process ID.
			File.WriteAllText(Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, rdiffIdMark), procId.ToString());
			CoreStaticMembers.ologger.LogToFile("Current rdiff procID saved. ProcId: " + procId);
		}
		public static void KillLastRdiffSession()
		{
			string filePath = Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, rdiffIdMark);
			if (!File.Exists(filePath))
				return;

			// Stays -1 in the failure log when reading or parsing fails before an ID is known.
			int procId = -1;
			try
			{
				string contents = File.ReadAllText(filePath);
				if (string.IsNullOrEmpty(contents))
					return;

				// int.Parse throws FormatException on non-numeric contents, which the catch below
				// logs.
				procId = int.Parse(contents);
				CoreStaticMembers.ologger.LogToFile("Found orphaned rdiff process running. ProcID: " + procId);

				// GetProcessById throws ArgumentException when no process with that ID is running,
				// which is the usual case after a clean exit; that is logged as a failure below.
				Process lastInstance = Process.GetProcessById(procId);
				if (lastInstance != null)
					lastInstance.Kill();
			}
			catch (Exception exp)
			{
				CoreStaticMembers.ologger.LogException(string.Format("Failed killing orphan rdiff process. Process ID: {0}", procId), exp);
			}
		}

		/// <summary>
		/// rdiff writes to a .tmp file that is renamed to the final .sig only after exit code 0.
		/// This way a .sig, whose existence UseRSync and DoRsync check, never comes from an
		/// incomplete run.
		/// </summary>
		private ErrorCodes CreateSignature(string source, out string signaturePath, string VolumePath = null)
		{
			CoreStaticMembers.ologger.LogToFile("Begin creating signiture file");

			ErrorCodes oErrorCode = ErrorCodes.FailedRSync;
			string signatureFile = GetSignatureFilePath(source);
			string oldSigFile = signatureFile;
			signatureFile += ".tmp";

			// Clears a .tmp left by an interrupted run; a failed delete is ignored and rdiff is
			// left to overwrite the file.
			if (File.Exists(signatureFile))
			{
				try
				{
					File.Delete(signatureFile);
				}
				catch (Exception)
				{ }
			}

			string numberOfCores = "2";
			// Maps the core count to the -c argument: 1 core gives "0", 2 cores give "1", and any
			// other count keeps "2".
			switch (CoreStaticMembers.oSettings.NumberofCPUCores)
			{
				case 1:
					numberOfCores = "0";
					break;

				case 2:
					numberOfCores = "1";
					break;
			}

			if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder))
				Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncTempFolder);

			CoreStaticMembers.ologger.LogToFile("Begin creating signature file: " + signatureFile);
			// When VolumePath is given, rdiff reads from it, but the signature name still comes
			// from source. For example: signature -c 1 "C:\a.doc" "<temp>\12345.sig.tmp".
			string argsSignature = string.Format(
				@"signature -c {0} ""{1}"" ""{2}""",
				numberOfCores,
				string.IsNullOrEmpty(VolumePath) ? source : VolumePath,
				signatureFile);

			Settings oSettings = Settings.GetInstance();
			try
			{
				ProcessStartInfo start = new ProcessStartInfo()
				{
					FileName = oSettings._DalvoniaPaths.RSyncExecPath,
					Arguments = argsSignature,
					CreateNoWindow = true,
					UseShellExecute = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory
				};

				_rdiffProc = Process.Start(start);
				if (_rdiffProc == null)
				{
					CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + argsSignature, LogActionStatus.Error, LogActionType.Execute);
					CoreStaticMembers.ologger.LogToFile("Process instance is null", LogActionStatus.Error, LogActionType.Execute);

					signaturePath = string.Empty;
					if (File.Exists(signatureFile))
					{
						try
						{
							File.Delete(signatureFile);
						}
						catch (Exception)
						{ }
					}
					return ErrorCodes.FailedRSync;
				}

				_bIsrdiffRunning = true;
				// WaitForExit blocks this thread until rdiff ends; the running flag covers only
				// this wait, so AbortRSyncOPs can kill the process meanwhile, which ends here with
				// a nonzero exit code.
				_rdiffProc.WaitForExit();
				_bIsrdiffRunning = false;

				if (_rdiffProc.ExitCode != 0)
				{
					CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode,
							LogActionStatus.Error, LogActionType.Execute);

					signaturePath = string.Empty;
					if (File.Exists(signatureFile))
					{
						try
						{
							File.Delete(signatureFile);
						}
						catch (Exception)
						{ }
					}
					return ErrorCodes.FailedRSync;
				}
				// Process completed fine, rename the signature file to the apropreate name
				CoreStaticMembers.ologger.LogToFile(string.Format("Renaming signature file: {0} to {1}", signatureFile, oldSigFile));
				// File.Move throws IOException if the .sig already exists; the catch below turns
				// that into FailedRSync.
				File.Move(signatureFile, oldSigFile);

				if (!File.Exists(oldSigFile))
				{
					CoreStaticMembers.ologger.LogError("Failed renaming signature file.");

					signaturePath = "";
					return ErrorCodes.FailedRSync;
				}
			}
			catch (Exception exp)
			{
				CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + argsSignature, LogActionStatus.Error, LogActionType.Error);
				CoreStaticMembers.ologger.LogToFile("Exception: " + exp.Message, LogActionStatus.Error, LogActionType.Error);

				signaturePath = string.Empty;
				return ErrorCodes.FailedRSync;
			}

			if (!string.IsNullOrEmpty(oldSigFile) && File.Exists(oldSigFile))
			{
				CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
				CoreStaticMembers.ologger.LogToFile("signature file generated: " + oldSigFile);
				FileInfo info = new System.IO.FileInfo(oldSigFile);
				CoreStaticMembers.ologger.LogToFile("signature creation date: " + info.CreationTimeUtc.ToShortDateString());

				// A new signature means no delta was produced, so the caller gets
				// SuccessSignatureCreated instead of Success, and signaturePath points to the
				// .sig.
				oErrorCode = ErrorCodes.SuccessSignatureCreated;
				signaturePath = oldSigFile;
			}
			else
			{
				CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(oldSigFile) ?
					"RSync signature completed but output path string got corrupted in memory" :
						"Rsync signature Completed but no signature file was generated", LogActionStatus.Failure, LogActionType.Execute);

				// oErrorCode still holds FailedRSync from its initial value.
				signaturePath = string.Empty;
			}

			return oErrorCode;
		}
		
		/// <summary>
		/// Returns true only when block-level backup sets are enabled, the period is valid, and the
		/// signature's last write time plus the period is before now. For example, a signature
		/// written 10 days ago with a 7-day period was due 3 days ago, so the result is true. Any
		/// exception gives false.
		/// </summary>
		public static bool NeedNewSignature(string source)
		{
			try
			{
				if (!Settings.GetInstance().IsBlockLevelBackupSetsEnabled())
					return false;

				int periodDays = Settings.GetInstance().GetBLBackupSetPeriod();
				// Int32.MaxValue is the value that marks an invalid period, and it disables the
				// check.
				if (periodDays == Int32.MaxValue)
				{
					CoreStaticMembers.ologger.LogError("Invalid BL backup set period specified in features. Backup set feature will not apply");
					return false;
				}

				CoreStaticMembers.ologger.LogToFile(string.Format("BL Backup sets are enabled with period of {0} days", periodDays));

				string signatureFile = GetSignatureFilePath(source);
				// The last write time is used as the signature's age; for a file that does not
				// exist, FileInfo returns a fixed early time, which makes the due date already
				// past.
				DateTime creationDate = new FileInfo(signatureFile).LastWriteTimeUtc;

				CoreStaticMembers.ologger.LogToFile("Checking signature dates for file: " + source);
				CoreStaticMembers.ologger.LogToFile("Signature Creation Date: " + creationDate.ToShortDateString());

				DateTime dueDate = creationDate.AddDays(periodDays);

				CoreStaticMembers.ologger.LogToFile("New Signature Due Date: " + dueDate.ToShortDateString());

				return dueDate < DateTime.UtcNow;
			}
			catch (Exception exp)
			{
				CoreStaticMembers.ologger.LogException("Failed comapring BL backup set due dates", exp);
			}
			return false;
		}

		#endregion

		#endregion

		#region Public methods

		/// <summary>
		/// Steps: kill any orphaned rdiff, validate source, create a signature if none exists or
		/// the current one has expired, and otherwise create a delta. On a signature-only path,
		/// Output is the signature path and the result comes from CreateSignature; on a delta path,
		/// Output is the delta path and the result is Success.
		/// </summary>
		public ErrorCodes DoRsync(string source, out string Output, string VolumePath = null)
		{
			CoreStaticMembers.ologger.LogToFile("DoRsync.Begin");

			// just in case
			RSyncManager.KillLastRdiffSession();

			// Output must be assigned on every return because it is an out parameter; each failure
			// sets it to an empty string.
			if (string.IsNullOrEmpty(source))
			{
				CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", LogActionStatus.Error, LogActionType.Execute);
				CoreStaticMembers.ologger.LogToFile("DoRsync.End");
				Output = string.Empty;

				return ErrorCodes.FailedRSync;
			}
			if (!File.Exists(source))
			{
				CoreStaticMembers.ologger.LogToFile("Invalid file path specified, File not found: " + source, LogActionStatus.Error, LogActionType.Execute);
				CoreStaticMembers.ologger.LogToFile("DoRsync.End");
				Output = string.Empty;

				return ErrorCodes.FailedRSync;
			}

			ulong hashval = Platform.ComputeHashEx(source);

			if (CoreStaticMembers.oVersioningManager != null)
				CoreStaticMembers.oVersioningManager.m_dicCachedDBRecords.ContainsKey(hashval);

			string signatureFile = GetSignatureFilePath(source);
			if (!File.Exists(signatureFile))
			{
				CoreStaticMembers.ologger.LogToFile("Cannot find signature file, creating a new file");
				return CreateSignature(source, out Output, VolumePath);
			}

			// When the signature has expired, the file's versioning records are removed and its
			// signature is deleted, so this call starts over with a fresh signature instead of
			// producing a delta.
			if (RSyncManager.NeedNewSignature(source))
			{
				CoreStaticMembers.ologger.LogToFile("Signature expiery date passed. Will create a new signature for file: " + source);

				CoreStaticMembers.oVersioningManager.RemoveMultiItems(new System.Collections.Generic.List<string>{ source });

				File.Delete(signatureFile);

				CoreStaticMembers.ologger.LogToFile("Cannot find signature file, creating a new file");
				return CreateSignature(source, out Output, VolumePath);
			}

			CoreStaticMembers.ologger.LogToFile("Removing old block files");
			// Only the previous delta is removed; the signature is needed as the rdiff basis
			// below.
			RemoveDeltaResidues(source, removeDeltaOnly: true);

			string numberOfCores = "2";
			// Same core-count mapping as in CreateSignature.
			switch (CoreStaticMembers.oSettings.NumberofCPUCores)
			{
				case 1:
					numberOfCores = "0";
					break;

				case 2:
					numberOfCores = "1";
					break;
			}

			if (!Directory.Exists(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp))
				Directory.CreateDirectory(Settings.GetInstance()._DalvoniaPaths.RSyncBlocksTemp);

			string deltaFile = GetDeltaFilePath(source);

			// Create the delta file.
			String args = String.Empty;
			// Argument order is signature, new input (VolumePath when given), then delta output,
			// for example: delta -c 2 "<sig>" "C:\a.doc" "<blocks>\12345.zxd".
			args = string.Format(
				@"delta -c {0} ""{1}"" ""{2}"" ""{3}""", numberOfCores,
				signatureFile,
				string.IsNullOrEmpty(VolumePath) ? source : VolumePath,
				deltaFile);

			Settings oSettings = Settings.GetInstance();
			try
			{
				ProcessStartInfo start = new ProcessStartInfo()
				{
					FileName = oSettings._DalvoniaPaths.RSyncExecPath,
					Arguments = args,
					CreateNoWindow = true,
					UseShellExecute = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory
				};

				_rdiffProc = Process.Start(start);
				if (_rdiffProc == null)
				{
					CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + args, LogActionStatus.Error, LogActionType.Execute);
					CoreStaticMembers.ologger.LogToFile("Process instance is null", LogActionStatus.Error, LogActionType.Execute);
					CoreStaticMembers.ologger.LogToFile("Rsync.End");
					Output = string.Empty;

					return ErrorCodes.FailedRSync;
				}

				_bIsrdiffRunning = true;
				_rdiffProc.WaitForExit();
				_bIsrdiffRunning = false;
				

				if (_rdiffProc.ExitCode != 0)
				{
					
					CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode,
							LogActionStatus.Error, LogActionType.Execute);
					CoreStaticMembers.ologger.LogToFile("Rsync.End");
					Output = string.Empty;

					return ErrorCodes.FailedRSync;
				}
				
			}
			catch (Exception exp)
			{
				CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + args, 
					LogActionStatus.Error,LogActionType.Error);
				CoreStaticMembers.ologger.LogToFile("Exception: " + exp.Message,
					LogActionStatus.Error,LogActionType.Error);
				CoreStaticMembers.ologger.LogToFile("Rsync.End");
				Output = string.Empty;

				return ErrorCodes.FailedRSync;
			}

			// A zero exit code alone is not treated as success; the delta file must also exist.
			if (!string.IsNullOrEmpty(deltaFile) && File.Exists(deltaFile))
			{
				CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
				CoreStaticMembers.ologger.LogToFile("Delta file generated: " + deltaFile);

				Output = deltaFile;
			}
			else
			{
				CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(deltaFile) ? 
					"rdiff completed but output delta path string got corrupted in memory" : 
						"rdiff Completed but no delta file was generated", LogActionStatus.Failure, LogActionType.Execute);

				Output = string.Empty;
				return ErrorCodes.FailedRSync;
			}

			return ErrorCodes.Success;
		}



		/// <summary>
		/// This function is used to generate Saved File from provided Source File and Delta File.
		/// </summary>
		/// <param name="SourceFile">Source file</param>
		/// <param name="DeltaFile">Delta file</param>
		/// <param name="DestinationFile">Saved file for sourcefile</param>
		/// <param name="AbortHandle">Indicates if an abort signal was sent</param>
		public ErrorCodes PatchRSync(string SourceFile, string DeltaFile, string DestinationFile, System.Threading.ManualResetEvent AbortHandle)
		{

			CoreStaticMembers.ologger.LogToFile("PatchRSync.Begin");

			// DestinationFile is not checked here; an empty destination is caught only by the
			// existence check after rdiff runs.
			if (string.IsNullOrEmpty(SourceFile) || string.IsNullOrEmpty(DeltaFile))
			{
				CoreStaticMembers.ologger.LogToFile("Invalid file path specified, string is either null or empty", LogActionStatus.Error, LogActionType.Execute);
				CoreStaticMembers.ologger.LogToFile("PatchRSync.End");
				return ErrorCodes.FailedRSync;
			}


			String args = String.Empty;

			//Prepare rdiff parameters
			args = string.Format(@"patch ""{0}"" ""{1}"" ""{2}""", SourceFile, DeltaFile, DestinationFile);

			Settings oSettings = Settings.GetInstance();
			try
			{
				ProcessStartInfo start = new ProcessStartInfo()
				{
					FileName = oSettings._DalvoniaPaths.RSyncExecPath,
					Arguments = args,
					CreateNoWindow = true,
					UseShellExecute = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					WorkingDirectory = oSettings._DalvoniaPaths.RootDirectory
				};

				_rdiffProc = Process.Start(start);
				if (_rdiffProc == null)
				{
					
					CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + args, LogActionStatus.Error, LogActionType.Execute);
					CoreStaticMembers.ologger.LogToFile("Process instance is null", LogActionStatus.Error, LogActionType.Execute);
					CoreStaticMembers.ologger.LogToFile("PatchRSync.End");

					return ErrorCodes.FailedRSync;
				}

				_bIsrdiffRunning = true;
				bool killedByRequest = false;
				while (!_rdiffProc.HasExited)
				{
					if (AbortHandle.WaitOne(0))
					{
						// Abort signal was received, kill the process.
						_rdiffProc.Kill();
						killedByRequest = true;
						break;
					}

					// wait for half a second and check the handles again
					Thread.Sleep(500);
				}
				_bIsrdiffRunning = false;

				// Either a nonzero exit code or an abort through AbortHandle makes the patch fail.
				if (_rdiffProc.ExitCode != 0 | killedByRequest)
				{
					CoreStaticMembers.ologger.LogToFile("Process returned code: " + _rdiffProc.ExitCode,
						LogActionStatus.Error, LogActionType.Execute);
					CoreStaticMembers.ologger.LogToFile("PatchRSync.End");

					return ErrorCodes.FailedRSync;
				}
			}
			catch (Exception exp)
			{
				CoreStaticMembers.ologger.LogToFile("Failed running rdiff.exe with params: " + args,
					LogActionStatus.Error,LogActionType.Error);
				CoreStaticMembers.ologger.LogToFile("Exception: " + exp.Message,
					LogActionStatus.Error,LogActionType.Error);
				CoreStaticMembers.ologger.LogToFile("PatchRSync.End");

				return ErrorCodes.FailedRSync;
			}

			// Success needs both a zero exit code and an existing destination file.
			if (!string.IsNullOrEmpty(DestinationFile) && File.Exists(DestinationFile))
			{
				CoreStaticMembers.ologger.LogToFile("Operation completed successfully");
				CoreStaticMembers.ologger.LogToFile("File generated: " + DestinationFile);
			}
			else
			{
				CoreStaticMembers.ologger.LogToFile(string.IsNullOrEmpty(DestinationFile) ?
					"rdiff completed but output block path string got corrupted in memory" : 
						"rdiff Completed but no block file was generated", LogActionStatus.Failure, LogActionType.Execute);				
				return ErrorCodes.FailedRSync;
            }

			return ErrorCodes.Success;
		}
		#endregion
	}//public class RSyncManager
}
