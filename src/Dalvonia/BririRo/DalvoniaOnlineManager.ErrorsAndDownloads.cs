/*
 * Reports errors to the agent as XML over the pipe, then picks a recovery path: pause and resume
 * later on a timer, or abort. It also throttles and measures transfer speed, builds image
 * thumbnails with a SHA-256 hash and a ".gsxml" descriptor, and turns download progress and
 * completion callbacks into pipe messages. Every pipe message starts from xmlDocBuildResponse,
 * whose "OnlineApi/Response" element callers look up and fill in. Shared state includes
 * bIsInternalException, the retry counter, the resume timers, the byte counters read by ThMonitor,
 * and the action and link file lists that the download callbacks update under locks.
 */
using System;
using System.Collections.Generic;
using Timeline.Online;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;
using System.Reflection;
using System.Globalization;
using Dalvonia;
using System.Security.Cryptography;
using LanreNor;
using System.Net.NetworkInformation;

namespace BririRo
{

    public partial class DalvoniaOnlineManager : SharedEvents
    {

        #region Event Area

        /// <summary>
        /// Reporting comes first. A RemoteException outside a download is reclassified, an Error
        /// response is built, it is sent over the pipe unless it is internal, and the details are
        /// logged with the call chain. Recovery follows in one of three ways: pause plus a
        /// connection-resume timer for internal exceptions during transfer-type actions, pause plus
        /// a 30-minute timer for an invalid session, or an abort with bOnlineErrorOccured set for
        /// anything else.
        /// </summary>
        public void vSendErrorMessage(DalvoniaErrorCodes errorCode, string sErrorMessage)
        {

            try
            {
                // The flag is reset on every call so it describes only this error;
                // oConnectionResumeTimer_Elapsed reads it later to choose between counted retries
                // and a plain resume.
                bIsInternalException = false;

                //rewrite "Remote Exception" as internal exception
                if (errorCode == DalvoniaErrorCodes.RemoteException && enumCurrentAction != OnlineAction.Download)
                {
                    // For example, a RemoteException while enumCurrentAction is Upload becomes
                    // InternalException and is kept from the agent; the message is saved so the
                    // retry-exhausted path can report it later. During Download a RemoteException
                    // keeps its code and reaches the agent.
                    bIsInternalException = true;
                    sLastInternalExceptionMessage = sErrorMessage;
                    errorCode = DalvoniaErrorCodes.InternalException;
                }

                // The call chain built here goes only into the log, one "Type::Method" line per
                // frame; frames named vSendErrorMessage are skipped so the list starts at the
                // caller.
                StackTrace st = new StackTrace();
                string sStackTrace = string.Empty;

                foreach (var frame in st.GetFrames())
                {
                    var method = frame.GetMethod();

                    if (method.Name.Equals("vSendErrorMessage")) { continue; }

                    // When a frame's method has no ReflectedType, the line is just "::Method".
                    sStackTrace += String.Format("{0}::{1}",
                                        method.ReflectedType != null ? method.ReflectedType.Name : string.Empty,
                                        method.Name) + Environment.NewLine;
                }

                string sStackTraceExp = sErrorMessage + Environment.NewLine + "Stack Trace: " +
                                        Environment.NewLine + sStackTrace;

                XmlDocument xmlDocErrorMessage = xmlDocBuildResponse("Error", sGUID, nID);

                XmlElement element = (XmlElement)xmlDocErrorMessage.SelectSingleNode("OnlineApi/Response");
                XmlElement errorCodeNode = xmlDocErrorMessage.CreateElement("ErrorCode");
                // RemoteInvalidSession goes out with InternalException's number, but the local
                // errorCode keeps its value so the invalid-session branch below still runs.
                errorCodeNode.InnerText = errorCode == DalvoniaErrorCodes.RemoteInvalidSession ? Convert.ToInt32(DalvoniaErrorCodes.InternalException).ToString() : Convert.ToInt32(errorCode).ToString();
                element.AppendChild(errorCodeNode);

                XmlElement errorMessageNode = xmlDocErrorMessage.CreateElement("Message");
                // A null or empty message falls back to the enum name, so the Message element is
                // never empty.
                errorMessageNode.InnerText = (String.IsNullOrEmpty(sErrorMessage) ? errorCode.ToString() : sErrorMessage);
                element.AppendChild(errorMessageNode);

                //if it is internal exception do not send error message to the agent
                if (!bIsInternalException)
                {
                    vSendPipeMessage(xmlDocErrorMessage.OuterXml, true);
                }

                #region Logging

                if (ologger != null)
                {

                    ologger.LogToFile("Error Occured While Running  :: Exception Message :: " +
                                         "Error Code: " + errorCode + "Message: " + sStackTraceExp, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);
                }

                #endregion

                // This branch runs when the error is InternalException and a transfer is running:
                // the current action is Download or Upload, or any of the delete, remote sync,
                // download-from-link, de-dup, remove or rename flags is set. Because a
                // RemoteException during Download is not reclassified, the Download case here is
                // reached only when the caller passes InternalException directly.
                if (errorCode == DalvoniaErrorCodes.InternalException &&
                    (enumCurrentAction == OnlineAction.Download ||
                     enumCurrentAction == OnlineAction.Upload ||
                     bIsDeletecAction ||
                     bIsRemoteSyncAction ||
                     bIsDownloadFromLinkAction ||
                     bIsDeDupAction ||
                     bIsRemoveAction ||
                     bIsRenameAction))
                {
                    // Pausing and timer setup run on a new thread, so the caller does not wait for
                    // vProcessPuaseAction. The thread uses the invariant culture, as the timer
                    // handlers do.
                    new Thread(() =>
                    {
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(CultureInfo.InvariantCulture.Name);

                        vProcessPuaseAction();

                        // Without an available network the timer is not enabled, so nothing in
                        // this method schedules a resume.
                        if (NetworkInterface.GetIsNetworkAvailable())
                        {
                            if (bIsInternalException == true)
                            {
                                // Internal exceptions get a 180000 ms (3 minute) interval; other
                                // errors enable the timer with whatever interval it already has.
                                oConnectionResumeTimer.Interval = 180000; //resuming the connection after 3 min
                                oConnectionResumeTimer.Enabled = true;
                            }
                            else
                                oConnectionResumeTimer.Enabled = true;
                        }

                    }).Start();
                }
                else if (errorCode == DalvoniaErrorCodes.RemoteInvalidSession)
                {

                    #region Logging

                    if (ologger != null)
                    {

                        ologger.LogToFile("Error Occured While Running  :: Invalid Session " +
                                            "'May be due to change of IP Address !!! starting Half an hour Timer '", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);

                    }

                    #endregion

                    // The same background pattern is used for an invalid session, but with its own
                    // timer, which the handler disables after its first tick.
                    new Thread(() =>
                    {
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(CultureInfo.InvariantCulture.Name);

                        vProcessPuaseAction();

                        if (NetworkInterface.GetIsNetworkAvailable())
                        {
                            // A new Timer and handler are created on each invalid-session error;
                            // 30 * 60 * 1000 gives 1,800,000 ms.
                            oInvalidSessionResumeTimer = new System.Timers.Timer();
                            oInvalidSessionResumeTimer.Elapsed += new System.Timers.ElapsedEventHandler(oInvalidSessionResumeTimer_Elapsed);
                            oInvalidSessionResumeTimer.Interval = 30 * 60 * 1000; // 30 minutes
                            oInvalidSessionResumeTimer.Enabled = true;
                        }
                    }).Start();
                }
                else
                {
                    // All other errors abort the online object with argument 1 and set
                    // bOnlineErrorOccured; no resume is scheduled.
                    if (onlineObject != null)
                        onlineObject.Abort(1);

                    bOnlineErrorOccured = true;
                }

            }
            catch (Exception exp)
            {
                // Failures while reporting are only logged, so the caller never sees an exception
                // from this method.
                if (ologger != null)
                {
                    ologger.LogToFile("Expetion on vSendErrorMessage ... Ex Message ::: " + exp.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);
                }
            }
        }

        /// <summary>
        /// Tick handler for the connection-resume timer. It does nothing once bAbort is set. For
        /// internal exceptions, ticks 1 to 10 disable the timer and resume. The 11th resets the
        /// count to 0 and sends the agent a RemoteException Error with the last saved message
        /// instead of resuming. The count is reset only at that limit, so it carries across
        /// successive internal errors.
        /// </summary>
        void oConnectionResumeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(CultureInfo.InvariantCulture.Name);

            if (bAbort)
            {
                return;
            }

            if (bIsInternalException)
            {
                nInternalExceptionRetryCount++;

                if (nInternalExceptionRetryCount <= 10)
                {
                    ologger.LogToFile("3 minutes timer 3 minutes timer 3 minutes timer 3 minutes timer 3 minutes timer 3 minutes timer ... nInternalExceptionRetryCount : " + nInternalExceptionRetryCount.ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
                    // Disabling before resuming makes each tick one-shot; another retry needs
                    // vSendErrorMessage to enable the timer again.
                    oConnectionResumeTimer.Enabled = false;
                    vProcessResumeAction();
                }
                else
                {
                    ologger.LogToFile("stopping 3 minutes timer for internal exception  ...   nInternalExceptionRetryCount : " + nInternalExceptionRetryCount.ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
                    nInternalExceptionRetryCount = 0;
                    oConnectionResumeTimer.Enabled = false;
                    XmlDocument xmlDocErrorMessage = xmlDocBuildResponse("Error", sGUID, nID);

                    XmlElement element = (XmlElement)xmlDocErrorMessage.SelectSingleNode("OnlineApi/Response");
                    XmlElement errorCodeNode = xmlDocErrorMessage.CreateElement("ErrorCode");
                    // The final report uses RemoteException's number, the code that
                    // vSendErrorMessage reclassified, so the agent finally sees the kind of error
                    // the remote side raised.
                    errorCodeNode.InnerText = Convert.ToInt32(DalvoniaErrorCodes.RemoteException).ToString();
                    element.AppendChild(errorCodeNode);

                    XmlElement errorMessageNode = xmlDocErrorMessage.CreateElement("Message");
                    errorMessageNode.InnerText = (String.IsNullOrEmpty(sLastInternalExceptionMessage) ? DalvoniaErrorCodes.RemoteException.ToString() : sLastInternalExceptionMessage);
                    element.AppendChild(errorMessageNode);

                    vSendPipeMessage(xmlDocErrorMessage.OuterXml, true);
                }
            }
            else
            {
                // Errors that are not internal resume on every tick, with no retry limit.
                ologger.LogToFile("60 seconds timer 60 seconds timer 60 seconds timer 60 seconds timer 60 seconds timer 60 seconds timer ", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);
                oConnectionResumeTimer.Enabled = false;
                vProcessResumeAction();
            }
        }

        /// <summary>
        /// One-shot handler for the invalid-session timer: it disables its timer and resumes.
        /// Unlike the connection-resume handler, it does not check bAbort.
        /// </summary>
        private void oInvalidSessionResumeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(CultureInfo.InvariantCulture.Name);

            ologger.LogToFile("30 min timer 30 min timer 30 min timer 30 min timer 30 min timer 30 min timer ", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);
            oInvalidSessionResumeTimer.Enabled = false;
            vProcessResumeAction();
        }

        /// <summary>
        /// Throttles by comparing the rate since _start, _byteCount * 1000 / elapsed, with Speed,
        /// and sleeping off the excess. For example, _byteCount 500,000 after 250 elapsed and Speed
        /// 1,000,000 gives a rate of 2,000,000; NAP = 500,000 * 1000 / 1,000,000 - 250 = 250, so
        /// the thread sleeps 250. bufferSizeInBytes is used only in the guard, and a non-positive
        /// value for either argument turns throttling off.
        /// </summary>
        void ThMonitor(int bufferSizeInBytes, int Speed)
        {
            if (Speed <= 0 || bufferSizeInBytes <= 0)
                return;

            long milliseconds = CurrentMilliseconds - _start;

            // The elapsed > 0 check avoids dividing by zero when called in the same tick as
            // _start.
            if (milliseconds > 0 && (double)(_byteCount * 1000) / milliseconds > Speed)
            {
                int NAP = (int)((_byteCount * 1000 / Speed) - milliseconds);
                if (NAP > 1)
                {
                    try
                    {
                        Thread.Sleep(NAP);
                        ologger.LogToFile("NAP time ::: " + NAP.ToString(), JalteTra.LogActionStatus.Error, JalteTra.LogActionType.General);

                    }
                    catch (ThreadAbortException) { }
                    // Reset runs only after an actual sleep longer than 1.
                    Reset();
                }
            }
        }

        /// <summary>
        /// Restarts the measuring window only once more than 1000 has passed since _start, so the
        /// rate in ThMonitor is always taken over at least that span. Interlocked is used because
        /// onlineObject_DownloadProgress adds to _byteCount from other threads.
        /// </summary>
        protected void Reset()
        {
            if (CurrentMilliseconds - _start > 1000)
            {
                Interlocked.Exchange(ref _byteCount, 0);
                Interlocked.Exchange(ref _start, CurrentMilliseconds);
            }
        }

        /// <summary>
        /// Under a lock on qUploadTimes, the queued samples are appended to speedList. speedList
        /// keeps its contents between calls, so samples pile up until SpeedSamplePopulationLimit is
        /// reached. Until then the result is _identefier.GetAndUpdateNetworkSpeed(0). After that
        /// the list is sorted with SpeedComparer and narrowed to a window around its middle. The
        /// method averages the samples from position 20 up to the position before limit - 20, and
        /// returns whatever GetAndUpdateNetworkSpeed gives for that average.
        /// </summary>
        private double dCalculateUploadSpeed()
        {
            lock (qUploadTimes)
            {
                double dAvgUploadTime = 0;
                ulong nSpeed = 0;

                List<double> uploadTimes = new List<double>(qUploadTimes.ToArray());

                // qUploadTimes itself is not dequeued here.
                speedList.AddRange(uploadTimes);

                if (speedList.Count < SpeedSamplePopulationLimit)
                {
                    return _identefier.GetAndUpdateNetworkSpeed(0);
                }

                speedList.Sort(new SpeedComparer());

                if (speedList.Count > SpeedSamplePopulationLimit)
                {
                    // The window is nMedium ± limit / 2. For example, 150 samples and a limit of
                    // 100 give nMedium 75 and indexes 25 to 125, so 101 samples are kept; the
                    // bounds are clamped to the list.
                    int nMedium = speedList.Count / 2;

                    int nFirstIndex = nMedium - SpeedSamplePopulationLimit / 2;
                    nFirstIndex = nFirstIndex < 0 ? 0 : nFirstIndex;
                    int nLastIndex = nMedium + SpeedSamplePopulationLimit / 2;
                    nLastIndex = nLastIndex > speedList.Count - 1 ? speedList.Count - 1 : nLastIndex;

                    List<double> sublist = new List<double>();

                    for (int i = nFirstIndex; i <= nLastIndex; i++)
                    {
                        sublist.Add(speedList[i]);
                    }

                    speedList.Clear();
                    speedList.AddRange(sublist);

                    speedList.Sort(new SpeedComparer());
                }

                double nRemoveFromFirst = 20d;
                int i1 = SpeedSamplePopulationLimit - (int)nRemoveFromFirst;

                int j = 0;
                // With a limit of 100 this visits indexes 20 to 79, 60 positions. j counts every
                // position visited, even one whose sample is skipped because throttling is off and
                // the value is not positive.
                for (double i = nRemoveFromFirst; i < i1; i++)
                {
                    j++;
                    try
                    {
                        if (!oSettings.ThrottlingEnabled)
                        {
                            if (speedList[((int)i)] > 0)
                                dAvgUploadTime += speedList[((int)i)];
                        }
                        else
                        {
                            dAvgUploadTime += speedList[((int)i)];
                        }
                    }
                    catch (Exception) { }
                }

                // The average is truncated to a whole number by the ulong cast; if j is 0, nSpeed
                // stays 0.
                if (j > 0)
                    nSpeed = (ulong)(dAvgUploadTime / j);

                nSpeed = (ulong)_identefier.GetAndUpdateNetworkSpeed((long)nSpeed);

                return nSpeed;
            }

        }

        /// <summary>
        /// Under a lock on qDownloadTimes, sums the queued samples and divides by the full queue
        /// count. When throttling is off, non-positive samples add nothing but still count, so 100,
        /// 0 and 200 give 300 / 3 = 100. An empty queue makes the double division return NaN.
        /// Afterwards the oldest entries are dequeued until fewer than 10 remain, leaving at most 9
        /// for the next call.
        /// </summary>
        private double dCalculateDownloadSpeed()
        {
            lock (qDownloadTimes)
            {
                double dAvgDownloadTime = 0.0;

                foreach (double downloadTime in qDownloadTimes.ToArray())
                {
                    if (!oSettings.ThrottlingEnabled)
                    {
                        if (downloadTime > 0)
                            dAvgDownloadTime += downloadTime;
                    }
                    else
                        dAvgDownloadTime += downloadTime;
                }

                dAvgDownloadTime /= qDownloadTimes.Count;

                while (qDownloadTimes.Count >= 10)
                {
                    qDownloadTimes.Dequeue();
                }

                return dAvgDownloadTime;
            }

        }

        /// <summary>
        /// Sends the StartupInfo template filled with sGUID, nID and this process's id, so the
        /// agent learns which process is running. Any failure is only logged.
        /// </summary>
        public void vSendStartUpInfo()
        {
            try
            {
                ologger.LogToFile("BEGIN GET ProcessID", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Process);

                int nProcessId = Process.GetCurrentProcess().Id;

                ologger.LogToFile("END GET ProcessID", JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Process);

                ologger.LogToFile("Sending StartupInfo to the Service :: Process ID ::  " + nProcessId, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Process);

                vSendPipeMessage(String.Format(XmlTemplates.StartupInfo,
                                                sGUID, nID, nProcessId), true);
            }
            catch (Exception exp)
            {
                ologger.LogToFile("Exception while trying to send StartupInfo to the Service "
                                    + ":: EX Message :: " + exp.Message, JalteTra.LogActionStatus.Start, JalteTra.LogActionType.Process);
            }
        }

        #endregion

        private Boolean ThumbnailCallback()
        {
            return false;
        }

        /// <summary>
        /// The thumbnail's path is the local path plus the remote file's extension; for example,
        /// local "thumbs/abc" and remote "x/photo.jpg" give "thumbs/abc.jpg". It returns null if
        /// that file already exists or if generation throws. Otherwise the new file is hashed and
        /// passed to oGenerateThumbnailGSXML, whose OnlineFile is returned. The remote path is used
        /// as that upload's destination.
        /// </summary>
        private OnlineFile oGenerateImageThumbnail(String sLocalImagePath, String sRemoteImagePath,
                                                int nHight, int nWidth, String sOrigianlFileModifcationDate,
                                                Object oExifOrientationType)
        {
            ologger.LogToFile("BEGIN oGenerateImageThumbnail FUNCITON for the file :::" + sRemoteImagePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);

            if (File.Exists(sLocalImagePath + Path.GetExtension(sRemoteImagePath)))
            {
                ologger.LogToFile("return from oGenerateImageThumbnail FUNCITON for the file :::" + sRemoteImagePath +
                    "since it is exists", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                return null;
            }

            String sDestPath = sLocalImagePath + Path.GetExtension(sRemoteImagePath);

            try
            {
                ThumbnailsGenerator oTumbNailGenerator = new ThumbnailsGenerator();

                // This is an exact, case-sensitive compare, so only ".Sgsthumb" gets 40 as the
                // fifth argument; every other extension gets 60.
                if (Path.GetExtension(sRemoteImagePath) == ".Sgsthumb")
                {
                    oTumbNailGenerator.vGenerateThumbnail(sLocalImagePath, sDestPath, nHight, nWidth, 40, oExifOrientationType);
                }
                else
                {
                    oTumbNailGenerator.vGenerateThumbnail(sLocalImagePath, sDestPath, nHight, nWidth, 60, oExifOrientationType);
                }
            }
            catch (Exception exp)
            {
                ologger.LogToFile("Error on oGenerateImageThumbnail  ex message  " + exp.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                return null;
            }

            ologger.LogToFile(" END oGenerateImageThumbnail FUNCITON for the file :::" + sRemoteImagePath, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);

            String sHash = sGenerateHash(sDestPath);

            return oGenerateThumbnailGSXML(sDestPath, sRemoteImagePath, sHash, sOrigianlFileModifcationDate);
        }

        /// <summary>
        /// Returns the SHA-256 of the file as lowercase hex, 64 characters. Each byte is formatted
        /// with "X" and padded with a leading zero when it is one digit, so 0x0A becomes "0a". On
        /// any exception it logs and returns an empty string, and the stream is closed in finally
        /// either way.
        /// </summary>
        private String sGenerateHash(String sFilePath)
        {
            String sFileHash = string.Empty;
            String sTempHash = string.Empty;

            FileStream fsSourceFile = null;

            try
            {
                byte[] byLocalArray = File.ReadAllBytes(sFilePath);
                fsSourceFile = new FileStream(sFilePath, FileMode.Open, FileAccess.Read);
                foreach (byte bytB in SHA256.Create().ComputeHash(fsSourceFile))
                {
                    sTempHash = bytB.ToString("X").ToLower();
                    sFileHash += (sTempHash.Length == 1 ? "0" : "") + sTempHash;
                }
            }
            catch (Exception exp)
            {
                ologger.LogToFile("Exception while generating Hash for the file " + sFilePath + "  ex message  " + exp.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
            }
            finally
            {
                if (fsSourceFile != null) fsSourceFile.Close();
            }


            return sFileHash;
        }

        /// <summary>
        /// Fills an OnlineFile for uploading the thumbnail and writes part of the same data as XML
        /// to sSource + ".gsxml". The two do not match in every field: FileName and FileSource are
        /// lowercased while SourcePath keeps the original case. IsDalvoniaDataArchive and
        /// MachineKey appear only on the object. The XML CallbackPath is sSource + "_CallbackPath"
        /// while the object's CallBackPath is empty. Any exception, for example a missing source
        /// file in FileInfo, returns null.
        /// </summary>
        private OnlineFile oGenerateThumbnailGSXML(String sSource, String sDestination, String sFileHash,
                                                    String sOriginalFileModifcationDate)
        {
            ologger.LogToFile("BEGIN oGenerateThumbnailGSXML FUNCITON", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);

            OnlineFile oThumbnail = new OnlineFile();

            try
            {
                oThumbnail.FileName = sSource.ToLower();

                //--- Build the xml file that will be uploaded as a GSXML
                XmlDocument aFile = new XmlDocument();

                //--- Create the XML Declaration, and append it to XML document
                XmlNode docNode = aFile.CreateXmlDeclaration("1.0", "utf-8", null);
                aFile.AppendChild(docNode);

                //--- Create the root element
                XmlElement rootNode = aFile.CreateElement("OnlineApi");
                aFile.AppendChild(rootNode);

                XmlElement gsxmlNode = aFile.CreateElement("GSXml");
                rootNode.AppendChild(gsxmlNode);

                XmlElement rootElement = null;

                // --- intro data
                // --- source path
                rootElement = aFile.CreateElement("SourcePath");
                rootElement.InnerText = sSource;
                gsxmlNode.AppendChild(rootElement);
                oThumbnail.FileSource = oThumbnail.FileName;
                // --- destination path
                XmlElement destinationNode = aFile.CreateElement("DestinationPath");
                destinationNode.InnerText = sDestination;
                gsxmlNode.AppendChild(destinationNode);
                oThumbnail.FileDestination = sDestination;
                // --- system file
                XmlElement systemNode = aFile.CreateElement("IsSystemFile");
                systemNode.InnerText = Boolean.FalseString;
                gsxmlNode.AppendChild(systemNode);
                oThumbnail.IsSystemFile = false;
                // --- is DalvoniaDataArchive
                oThumbnail.IsDalvoniaDataArchive = false;
                // --- MachineKey
                oThumbnail.MachineKey = String.Empty;
                // --- isThumbnail
                XmlElement thumbnailNode = aFile.CreateElement("IsThumbnail");
                thumbnailNode.InnerText = Boolean.TrueString;
                gsxmlNode.AppendChild(thumbnailNode);
                oThumbnail.IsThumbnailFile = true;

                // --- file size
                oThumbnail.FileCompressedSize = new FileInfo(sSource).Length;
                XmlElement UploadSizeNode = aFile.CreateElement("UploadSize");
                UploadSizeNode.InnerText = oThumbnail.FileCompressedSize.ToString();
                gsxmlNode.AppendChild(UploadSizeNode);
                oThumbnail.FileCost = oThumbnail.FileCompressedSize;
                XmlElement FileCostNode = aFile.CreateElement("FileCost");
                FileCostNode.InnerText = oThumbnail.FileCost.ToString();
                gsxmlNode.AppendChild(FileCostNode);
                // --- file hash
                oThumbnail.FileHash = sFileHash;
                XmlElement hashNode = aFile.CreateElement("FileHash");
                hashNode.InnerText = sFileHash;
                gsxmlNode.AppendChild(hashNode);
                // --- original file modification date
                oThumbnail.ModificationDate = sOriginalFileModifcationDate;
                XmlElement ModificationDateNode = aFile.CreateElement("ModificationDate");
                ModificationDateNode.InnerText = sOriginalFileModifcationDate;
                gsxmlNode.AppendChild(ModificationDateNode);

                XmlElement oCallbackNode = aFile.CreateElement("CallbackPath");
                oCallbackNode.InnerText = sSource + "_CallbackPath";
                gsxmlNode.AppendChild(oCallbackNode);
                oThumbnail.CallBackPath = String.Empty;

                // If saving throws, the method returns null even though the thumbnail image
                // already exists.
                Settings.SaveXml(aFile, sSource + ".gsxml");

                ologger.LogToFile("END oGenerateThumbnailGSXML FUNCITON", JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);

                // The returned entry is ready to upload from offset 0: Pending status with the
                // Upload action.
                oThumbnail.FileOffset = 0;
                oThumbnail.FileStatus = OnlineFileStatus.Pending;
                oThumbnail.OnlineAction = OnlineAction.Upload;

                return oThumbnail;
            }
            catch (Exception exp)
            {
                ologger.LogToFile("EXCEPTION ON oGenerateThumbnailGSXML FUNCITON ex message ::: " + exp.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.File);
                return null;
            }
        }

        /// <summary>
        /// Builds the common response skeleton: an XML declaration, then an OnlineApi root holding
        /// a GUID element and a Response element with "type" then "id" attributes. Callers look up
        /// "OnlineApi/Response" and append their own children. The parameters hide the fields of
        /// the same names, and callers pass those fields.
        /// </summary>
        private XmlDocument xmlDocBuildResponse(String sResoponseName, String sGUID, int nID)
        {

            XmlDocument xmlDocResponse = new XmlDocument();

            XmlNode docNode = xmlDocResponse.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            xmlDocResponse.AppendChild(docNode);

            XmlElement rootNode = xmlDocResponse.CreateElement("OnlineApi");
            xmlDocResponse.AppendChild(rootNode);

            XmlElement guid = xmlDocResponse.CreateElement("GUID");
            guid.InnerText = sGUID;
            rootNode.AppendChild(guid);

            XmlElement response = xmlDocResponse.CreateElement("Response");


            XmlAttribute responseType = xmlDocResponse.CreateAttribute("type");
            responseType.Value = sResoponseName;
            response.Attributes.Append(responseType);

            XmlAttribute id = xmlDocResponse.CreateAttribute("id");
            id.Value = nID.ToString();
            response.Attributes.InsertAfter(id, responseType);

            rootNode.AppendChild(response);

            return xmlDocResponse;
        }

        /// <summary>
        /// Completion callback for one download, whose fileName may hold several paths joined by
        /// '|'. For example "a|b|" loses its trailing '|' and gives "a" and "b". Each path gets a
        /// File entry with Path, Success and ErrorCode. A path found in lstActionFiles is removed
        /// from the action and link lists, subtracted from TotalDownloadedSize and given a FileID.
        /// The finally block then releases the semaphore, may signal completion, sends the message
        /// and unregisters the current thread.
        /// </summary>
        private void onlineObject_DownloadComplete(String fileName, Boolean Succeded,
                                                DalvoniaErrorCodes errorCode, long lFileSizeFromServer)
        {

            XmlDocument xmlDocDocCompleted = null;
            String sDownloadCompleteMessage = string.Empty;

            try
            {
                if (sDownloadProgressedFilePath == fileName)
                {
                    sDownloadProgressedFilePath = string.Empty;
                }

                lock (_DownloadProgressTable)
                {
                    _DownloadProgressTable.Remove(fileName);
                }

                xmlDocDocCompleted = xmlDocBuildResponse("DownloadComplete", sGUID, nID);

                XmlElement element = (XmlElement)xmlDocDocCompleted.SelectSingleNode("OnlineApi/Response");

                String[] sFiles = fileName.TrimEnd('|').Split('|');

                foreach (String sName in sFiles)
                {
                    XmlElement file = xmlDocDocCompleted.CreateElement("File");
                    element.AppendChild(file);

                    XmlElement fileTag = xmlDocDocCompleted.CreateElement("Path");
                    fileTag.InnerText = sName;
                    file.AppendChild(fileTag);

                    XmlElement fileStatus = xmlDocDocCompleted.CreateElement("Success");
                    fileStatus.InnerText = Succeded.ToString();
                    file.AppendChild(fileStatus);

                    XmlElement errorCodeTag = xmlDocDocCompleted.CreateElement("ErrorCode");
                    errorCodeTag.InnerText = Convert.ToInt32(errorCode).ToString();
                    file.AppendChild(errorCodeTag);

                    //checking to see that the file is commpletely downloaded only in case of downloadfromlink
                    OnlineFile oFile;
                    bool bFoundAction;
                    lock (lstActionFiles)
                    {
                        // Looking up and removing under one lock means only one callback claims a
                        // given path; bFoundAction is true only when both steps succeed.
                        bFoundAction = lstActionFiles.TryGetValue(sName, out oFile) && lstActionFiles.Remove(sName);
                    }
                    if (bFoundAction)
                    {
                        lock (oLockObject)
                        {
                            if (lstFilesToBeDownloiadedFromLink.IndexOf(oFile) != -1)
                            {
                                lock (lstFilesToBeDownloiadedFromLink)
                                    lstFilesToBeDownloiadedFromLink.Remove(oFile);
                            }

                        }

                        // Adding the negative file size lowers the running total without a lock.
                        Interlocked.Add(ref TotalDownloadedSize, -oFile.FileSize);
                    }

                    if (oFile != null)
                    {
                        // AppendChild returns the new FileID element, so the FileID is set as its
                        // text. A path without an action entry keeps its Path, Success and
                        // ErrorCode elements but gets no FileID.
                        file.AppendChild(xmlDocDocCompleted.CreateElement("FileID")).InnerText = oFile.FiledID.ToString();
                        if (File.Exists(sName))
                        {
                            FileInfo oInfo = new FileInfo(sName);

                            if (oFile.FileSize != -99 && oInfo.Length != lFileSizeFromServer)
                            {
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                sDownloadCompleteMessage = xmlDocDocCompleted.OuterXml;
            }
            catch (Exception exp)
            {
                if (ologger != null)
                {

                    ologger.LogToFile("Error creating the upload complete message! Continuing to next file.... EX ::::"
                                        + exp.Message, JalteTra.LogActionStatus.Error, JalteTra.LogActionType.FileIO);
                }
            }
            finally
            {
                try
                {
                    // The semaphore is released once per callback, whatever the number of paths in
                    // fileName.
                    oDownLoadSemaphore.Release();
                }
                catch (SemaphoreFullException)
                {
                    //should not happen but just to avoid exception let catch this one. 
                    //if it happens means the the is a major issue in threading logic and needs to be fixed
                }

                //check if its a full download then add extra signal count and exit function
                //else if its a download from link check if it reached the end of downloadfromlink queue then exit or else there still files to donwload
                if (lstFilesToBeDownloiadedFromLink.Count == 0 || bDownloadAppended)
                {
                    // The completion signal is set when no download-from-link files remain, or
                    // whenever bDownloadAppended is set.
                    this.DownloadOperationCompletedSignal.Set();
                }

                // This is sent even if building failed; sDownloadCompleteMessage is then still an
                // empty string.
                vSendPipeMessage(sDownloadCompleteMessage, true);
                lock (oCurrentlyRunnigActionThreads)
                {
                    oCurrentlyRunnigActionThreads.Remove(Thread.CurrentThread);
                }
            }

        }

        /// <summary>
        /// Progress callback. Transferred bytes are added to actualDownloaded and to _byteCount,
        /// which ThMonitor reads for throttling. When the downloaded count falls on a chunk
        /// boundary for the file's uncompressed size, the file's status and offset are recorded in
        /// both lists. A DownloadProgress message is sent at most once per oSettings.MinUpdateRate
        /// milliseconds.
        /// </summary>
        private void onlineObject_DownloadProgress(string fileName, long downloaded,
                            long totalSize, int downloadCount, long TransferredBuffer, bool isVerify)
        {

            Interlocked.Add(ref actualDownloaded, TransferredBuffer);
            Interlocked.Add(ref _byteCount, TransferredBuffer);

            lock (oDownloadProgressLock)
            {
                OnlineFile oFile;
                // We need to update Processing status and completed size in case of offset containing 0 bytes
                // In normal downloading the lstActionFiles updated at the beginning of the process but in case offset containing 0 byte 
                // We don't get the callback
                if (this.lstActionFiles.TryGetValue(fileName, out oFile))
                {
                    int chunkSize = ChunkSizeCalculator.ChunkSizeCalculator.Instance().GetChunkSize((ulong)oFile.FileUnCompressedSize);

                    // Only exact chunk multiples record an offset. For example, with a chunk of
                    // 1,048,576, downloaded 3,145,728 is recorded and 3,000,000 is not; 0 always
                    // qualifies, which covers the zero-byte offset case.
                    if (downloaded % chunkSize == 0)
                    {
                        lock (this.lstActionFiles)
                        {
                            oFile.FileStatus = OnlineFileStatus.Processing;
                            oFile.FileOffset = Convert.ToInt64(downloaded);
                        }

                        lock (this.lstFilesToBeDownloiadedFromLink)
                        {
                            int nLinkIndex = lstFilesToBeDownloiadedFromLink.IndexOf(oFile);
                            if (nLinkIndex != -1)
                            {
                                this.lstFilesToBeDownloiadedFromLink[nLinkIndex].FileStatus = OnlineFileStatus.Processing;
                                this.lstFilesToBeDownloiadedFromLink[nLinkIndex].FileOffset = Convert.ToInt64(downloaded);
                            }
                        }
                    }


                }

                //Check if there is a progress chanes since the last progress call
                if ((DateTime.UtcNow - _lastUpdate).Duration() < new TimeSpan(0, 0, 0, 0, oSettings.MinUpdateRate).Duration())
                    return;
                else
                    _lastUpdate = DateTime.UtcNow;

                // This is reached only when at least MinUpdateRate milliseconds have passed since
                // the last message; calls in between only update counters and offsets.
                fileName = fileName.Trim();

                double dTransferSpeed = 0;
                long nCompletedFileSize = 0;
                long nTotalSize = 0;
                long nCount = 0;
                string sFileName = string.Empty;

                nCompletedFileSize = downloaded;

                sFileName = fileName;
                nCount = downloadCount;

                nTotalSize = totalSize;

                #region Create Message

                XmlDocument aProgress = xmlDocBuildResponse("DownloadProgress", sGUID, nID);

                XmlElement element = (XmlElement)aProgress.SelectSingleNode("OnlineApi/Response");

                XmlAttribute xmlSpeed = aProgress.CreateAttribute("Speed");
                // The Speed attribute carries dTransferSpeed, which stays at its initial 0.
                xmlSpeed.Value = dTransferSpeed.ToString();
                element.Attributes.Append(xmlSpeed);

                XmlAttribute xmlDownloadCount = aProgress.CreateAttribute("Count");
                xmlDownloadCount.Value = nCount.ToString();
                element.Attributes.InsertAfter(xmlDownloadCount, xmlSpeed);

                XmlElement file = aProgress.CreateElement("File");
                element.AppendChild(file);

                XmlElement filePath = aProgress.CreateElement("Path");
                filePath.InnerText = sFileName;
                file.AppendChild(filePath);

                XmlElement fileCompDownload = aProgress.CreateElement("CompletedSize");
                fileCompDownload.InnerText = nCompletedFileSize.ToString();
                file.AppendChild(fileCompDownload);

                XmlElement fileDownloadSize = aProgress.CreateElement("TotalSize");
                fileDownloadSize.InnerText = (oSettings.MaxTransfer > 1 ? nTotalSize : totalSize).ToString();
                file.AppendChild(fileDownloadSize);

                vSendPipeMessage(aProgress.OuterXml, true);

                #endregion
            }
        }

        /// <summary>
        /// Deletes two resume-state files for sFilePath from OnlineTempPath, both named by
        /// Platform.ComputeHashEx of the path: "&lt;hash&gt;_Remaing.dat" and
        /// "&lt;hash&gt;_CompressedFileInfo.xml". File.Delete does nothing for a missing file, and
        /// other errors are swallowed. Both deletes share one try, so if the first throws the
        /// second is skipped.
        /// </summary>
        public static void vDeleteStateFilesOnComplete(String sFilePath)
        {
            String sStatePath = Path.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.OnlineTempPath, Platform.ComputeHashEx(sFilePath) + "_Remaing.dat");
            String sCompresssedFilePath = Settings.GetInstance()._DalvoniaPaths.OnlineTempPath + Path.DirectorySeparatorChar + Platform.ComputeHashEx(sFilePath) + "_CompressedFileInfo.xml";

            ologger.LogToFile("Remaining File Path: " + sStatePath);
            ologger.LogToFile("State Path: " + sCompresssedFilePath);

            try
            {
                File.Delete(sStatePath);
                File.Delete(sCompresssedFilePath);
            }
            catch (Exception)
            {
            }
        }
    }
}
