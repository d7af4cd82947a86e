/*
 * Copies one local file in buffer-sized chunks into a configured destination folder and, when
 * asked, writes a .gsxml XML metadata file next to the copy. bSetSettings has to run first,
 * because it supplies the buffer size, destination folder and naming rule that vProcessFile reads.
 * vProcessFile stores the source in fsiSourceFile, which bGenerateMetaDataFile then reads, so
 * metadata can be written only after a copy call. Outcomes go out through the events, and a pause
 * flag is checked before each chunk; vPause or vAbortFile sets that flag and vResume clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Dalvonia.CommonTypes;
using Dalvonia.DataXMlHandler;
using LanreNor;
using LanreNor.DataSelectionScaner;

namespace Dalvonia.BackupManager
{
  internal class FilesCopier : IBackupPlugin
  {
    /// <summary>
    /// Buffer size for both streams and the chunk array; it is set only by bSetSettings.
    /// </summary>
    private int nCopyBufferSize;
    private string sDestinationFolderPath;
    private bool bPreserveSourceFileName;
    private FileInfo fsiSourceFile;
    /// <summary>
    /// Shared stop signal that vPause and vAbortFile set and vResume clears. vProcessFile never
    /// resets it, so once it is set each later copy stops before its first chunk until vResume
    /// runs.
    /// </summary>
    private bool bOperationPaused;
    private Dictionary<FilesExtensionsTypes, FilesExtensions> _DicFilesExtensionsTypes;
    private string sSmallThumbnailHash = string.Empty;
    private string sLargeThumbnailHash = string.Empty;

    string IBackupPlugin.Hash
    {
        get { throw new NotSupportedException(); }
    }

    /// <summary>
    /// The thumbnail hashes count as not ready while they are empty, so the getters throw until a
    /// setter stores a non-empty value.
    /// </summary>
    string IBackupPlugin.SmallThumbnailHash
    {
      get
      {
        if (sSmallThumbnailHash == "")
          throw new InvalidOperationException("ThumbnailHash is not ready");
        else
          return sSmallThumbnailHash;
      }
      set
      {
        this.sSmallThumbnailHash = value;
      }
    }

    string IBackupPlugin.LargeThumbnailHash
    {
      get
      {
        if (sLargeThumbnailHash == "")
          throw new InvalidOperationException("ThumbnailHash is not ready");
        else
          return sLargeThumbnailHash;
      }
      set
      {
        this.sLargeThumbnailHash = value;
      }
    }
    public event ReportSpeed ReportedSpeedEvent;

    public event ReportProgress ReportedProgressEvent;

    public event FileProcessingCompleted FileProcessingCompletedEvent;

    public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

    Dictionary<FilesExtensionsTypes, FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
    {
        set { this._DicFilesExtensionsTypes = value; }
    }

    public string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
    {
      this.fsiSourceFile = (FileInfo) fsiFile;
      // The target name is either the source name or sDestination plus the source extension; for
      // example source report.pdf with sDestination abc gives abc.pdf inside the destination
      // folder.
      string path = Path.Combine(this.sDestinationFolderPath, this.bPreserveSourceFileName ? fsiFile.Name : sDestination + fsiFile.Extension);
      FileStream fsFileSrc = (FileStream) null;
      FileStream fileStream = (FileStream) null;
      try
      {
        // The source is opened before the target. If creating the target throws, the handlers
        // below still find the source stream and close it.
        fileStream = new FileStream(fsiFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, this.nCopyBufferSize, FileOptions.SequentialScan);
        fsFileSrc = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, this.nCopyBufferSize);
      }
      catch (FileNotFoundException ex1)
      {
        this.FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileCopyFailure, false);
        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ex1.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
        if (fsFileSrc != null)
          fsFileSrc.Close();
        if (fileStream != null)
          fileStream.Close();
        bAborted = false;
        // An open failure reports FileCopyFailure and returns an empty string with bAborted false,
        // so callers can tell it apart from a pause, which sets bAborted true.
        return string.Empty;
      }
      catch (UnauthorizedAccessException ex2)
      {
        this.FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileCopyFailure, false);
        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ex2.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
        if (fsFileSrc != null)
          fsFileSrc.Close();
        if (fileStream != null)
          fileStream.Close();
        bAborted = false;
        return string.Empty;
      }
      catch (IOException ex3)
      {
        this.FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileCopyFailure, false);
        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ex3.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
        if (fsFileSrc != null)
          fsFileSrc.Close();
        if (fileStream != null)
          fileStream.Close();
        bAborted = false;
        return string.Empty;
      }
      try
      {
        long num1 = 0;
        byte[] buffer = new byte[this.nCopyBufferSize];
        int count = 0;
        if (fileStream != null && fsFileSrc != null)
        {
          while (true)
          {
            // Throttles before each read and then checks the pause flag, so a pause or abort takes
            // effect at a chunk boundary rather than in the middle of a write.
            this.ThMonitor();
            if (this.bOperationPaused)
            {
              bAborted = true;
              fsFileSrc.Close();
              fileStream.Close();
              // The partial target is closed and deleted, so an aborted copy leaves no truncated
              // file behind.
              File.Delete(path);
              return string.Empty;
            }
            count = fileStream.Read(buffer, 0, buffer.Length);
            // Read returns 0 at end of file. An empty source therefore breaks out on its first
            // read, before the progress line, and no division by its zero length ever runs.
            if (count <= 0)
              break;
            fsFileSrc.Write(buffer, 0, count);
            num1 += (long) count;
            // Percent done is bytes copied over source length times 100; for example 4096 of 16384
            // bytes reports 25.
            this.ReportedProgressEvent(fsiFile.FullName, (double) num1 / (double) this.fsiSourceFile.Length * 100.0, 100.0);
          }
        }
        if (fsFileSrc != null)
          fsFileSrc.Close();
        if (fileStream != null)
          fileStream.Close();
        // A success event is raised only when metadata is requested and written; a plain copy
        // raises no completion event.
        if (bGenerateMetaData)
        {
          bool bIsColdStorage = false;
          if (CSVal != null)
          {
            // The second argument is true when junctions are followed, which is the inverse of the
            // DontFollowJunctions setting; the raw answer is then passed through
            // ValidateColdStorageitem.
            bIsColdStorage = CSVal.IsColdStorageFile(fsiFile.FullName, !Settings.GetInstance()._Configurations.DontFollowJunctions);
            bIsColdStorage = Settings.ValidateColdStorageitem(bIsColdStorage);
          }
          if (this.bGenerateMetaDataFile(path + ".gsxml", false, "", bIsColdStorage, (CompressorFileInfo) null, OCRVal))
            this.FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.ProcessSucessfully, false);
        }
        bAborted = false;
      }
      catch (IOException ex)
      {
        this.FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileCopyFailure, false);
        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
        bAborted = false;
      }
      catch (Exception ex)
      {
        this.FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.Unknown, false);
        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
        bAborted = false;
      }
      finally
      {
        // Both streams may already be closed here; calling Close again on a FileStream does
        // nothing. An IOException from closing the target is swallowed so the method can still
        // return.
        if (fileStream != null)
          fileStream.Close();
        if (fsFileSrc != null)
        {
          try
          {
            fsFileSrc.Close();
          }
          catch (IOException)
          {
          }
        }
        fsFileSrc = (FileStream) null;
        fileStream = (FileStream) null;
      }
      // Reached after a finished copy and also after a copy-loop exception has already been
      // reported through the event, so the returned path is not by itself proof that the copy
      // succeeded.
      return path;
    }

    public string vProcessFile(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
    {
        throw new NotSupportedException();
    }

    public string vProcessFile(CompressorFileInfo file, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
    {
        throw new NotSupportedException();
    }

    public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Builds an OnlineApi/GSXml document from fsiSourceFile and saves it to the given path. On any
    /// exception it reports Unknown and returns false.
    /// </summary>
    public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileINfo = null, OCRValidator OCRVal = null)
    {
      try
      {
        XmlDocument doc1 = new XmlDocument();
        XmlNode node1 = (XmlNode) doc1.CreateXmlDeclaration("1.0", "utf-8", (string) null);
        doc1.AppendChild(node1);
        XmlElement node2 = doc1.CreateElement("OnlineApi");
        doc1.AppendChild((XmlNode) node2);
        XmlElement xmlElement1 = doc1.CreateElement("GSXml");
        node2.AppendChild((XmlNode) xmlElement1);
        XmlElement node4 = doc1.CreateElement("SourcePath");
        node4.InnerText = this.fsiSourceFile.FullName;
        xmlElement1.AppendChild((XmlNode) node4);
        XmlElement node5 = doc1.CreateElement("DestinationPath");
        string windowsPhysicalPath = PathHelper.GetWindowsPhysicalPath(this.fsiSourceFile.FullName);
        // Turns backslashes into slashes, drops colons and adds the 0/ prefix, so a physical path
        // C:\Docs\a.txt becomes 0/C/Docs/a.txt.
        node5.InnerText = "0/" + windowsPhysicalPath.Replace("\\", "/").Replace(":", "");
        xmlElement1.AppendChild((XmlNode) node5);
        XmlElement node6 = doc1.CreateElement("IsSystemFile");
        node6.InnerText = "False";
        xmlElement1.AppendChild((XmlNode) node6);
        XmlElement node7 = doc1.CreateElement("IsThumbnail");
        node7.InnerText = "False";
        xmlElement1.AppendChild((XmlNode) node7);
        XmlElement node8 = doc1.CreateElement("UploadSize");
        // UploadSize and FileCost both carry the source length in bytes.
        node8.InnerText = this.fsiSourceFile.Length.ToString();
        xmlElement1.AppendChild((XmlNode) node8);
        XmlElement node9 = doc1.CreateElement("FileCost");
        node9.InnerText = this.fsiSourceFile.Length.ToString();
        xmlElement1.AppendChild((XmlNode) node9);
        XmlElement node10 = doc1.CreateElement("FileHash");
        node10.InnerText = string.Empty;
        xmlElement1.AppendChild((XmlNode) node10);
        XmlElement node11 = doc1.CreateElement("FileModificationDate");
        // Both dates are written as Windows file-time values, which count 100-nanosecond intervals
        // since 1601 UTC.
        node11.InnerText = this.fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc().ToString();
        xmlElement1.AppendChild((XmlNode) node11);
        XmlElement node12 = doc1.CreateElement("FileCreationDate");
        node12.InnerText = this.fsiSourceFile.CreationTimeUtc.ToFileTimeUtc().ToString();
        xmlElement1.AppendChild((XmlNode) node12);
        XmlElement node13 = doc1.CreateElement("Flags");
        node13.InnerText = "0";
        xmlElement1.AppendChild((XmlNode) node13);
        XmlElement node14 = doc1.CreateElement("CallbackPath");
        node14.InnerText = this.fsiSourceFile.FullName;
        xmlElement1.AppendChild((XmlNode) node14);
        Settings.SaveXml(doc1, sMetaDataFilePath);
        return true;
      }
      catch (Exception ex)
      {
        this.FileProcessingCompletedEvent(this.fsiSourceFile.FullName, DalvoniaErrorCodes.Unknown, false);
        CoreStaticMembers.ologger.LogToFile("Exception while Gnerating GSXMl " + ex.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
        return false;
      }
    }

    public bool bSetSettings(XmlDocument xdocSettings)
    {
      try
      {
        // A missing node makes SelectSingleNode return null and InnerText throw, which the catch
        // below turns into GetSettingsFailure and a false result. PreserveSourceFileName is on
        // only for the exact text True.
        this.nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
        this.sDestinationFolderPath = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
        this.bPreserveSourceFileName = xdocSettings.SelectSingleNode("Root/Settings/PreserveSourceFileName").InnerText == "True";
        return true;
      }
      catch (Exception ex)
      {
        this.BakupPluginErrorOcurredEvent(DalvoniaErrorCodes.GetSettingsFailure, ex.Message);
        return false;
      }
    }

    public void vPause()
    {
      this.bOperationPaused = true;
    }

    public void vResume()
    {
      this.bOperationPaused = false;
    }

    /// <summary>
    /// Produces the SHA-256 of the file as lowercase hex. Single-digit bytes get a leading zero, so
    /// byte 0x0A becomes 0a and the result is always 64 characters.
    /// </summary>
    private string sGenerateHash(string sFilePath)
    {
      string empty = string.Empty;
      FileStream fileStream = new FileStream(sFilePath, FileMode.Open, FileAccess.Read);
      string str = "";
      foreach (byte num in SHA256.Create().ComputeHash((Stream) fileStream))
      {
        str = num.ToString("X").ToLower();
        empty = empty + (str.Length == 1 ? "0" : "") + str;
      }
      return empty;
    }

    /// <summary>
    /// Sleeps 75 ms per chunk unless the CPU mode is TurboMode. For example a 1 MB file with a 64
    /// KB buffer calls this 17 times (16 data reads plus the final empty one), which adds about 1.3
    /// s.
    /// </summary>
    public void ThMonitor()
    {
      if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
        return;
      Thread.Sleep(75);
    }

    /// <summary>
    /// Acts only when the path matches the file being copied, compared case-insensitively. It uses
    /// the same flag as vPause, so the copy loop deletes the partial target and sets bAborted.
    /// </summary>
    public void vAbortFile(string sFilePath)
    {
      if (!(this.fsiSourceFile.FullName.ToLower() == sFilePath.ToLower()))
        return;
      this.bOperationPaused = true;
    }
  }
}
