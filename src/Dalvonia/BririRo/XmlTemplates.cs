using System;

namespace BririRo
{
    /// <summary>
    /// Composite format strings for string.Format. Arguments are inserted without escaping, so any
    /// value placed in a CDATA slot must not contain "]]&gt;".
    /// </summary>
    class XmlTemplates
    {
        /// <summary>
        /// Slots {1} to {4} sit inside single-quoted attributes rather than CDATA, so those values
        /// must not contain a quote, '&lt;' or '&amp;'.
        /// </summary>
        public static string UploadProgress = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='UploadProgress' id='{1}' Speed='{2}' Count='{3}' isVerify='{4}'>" +

                                    "<File><Path><![CDATA[{5}]]></Path><CompletedSize><![CDATA[{6}]]></CompletedSize><TotalSize><![CDATA[{7}]]></TotalSize><SystemFile><![CDATA[{8}]]></SystemFile>"+
                                    
                                    "</File></Response></OnlineApi>";

        public static string StartupInfo = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='StartupInfo' id='{1}'><ProcessId><![CDATA[{2}]]></ProcessId></Response></OnlineApi>";

        /// <summary>
        /// {2} is raw XML: one or more formatted UploadFileComplete or UploadMSSQLFileComplete
        /// fragments, joined together.
        /// </summary>
        public static string CompleteHeader = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='UploadComplete' id='{1}'>{2}</Response></OnlineApi>";

        /// <summary>
        /// {2} is also inserted as raw XML, outside any CDATA.
        /// </summary>
        public static string UploadFileComplete = "<File><Path><![CDATA[{0}]]></Path><FileGUID><![CDATA[{1}]]></FileGUID>{2}<Success><![CDATA[{3}]]></Success><ErrorCode><![CDATA[{4}]]></ErrorCode><Flags><![CDATA[{5}]]></Flags><SystemFile><![CDATA[{6}]]></SystemFile><FileSize><![CDATA[{7}]]></FileSize><MDate><![CDATA[{8}]]></MDate><CachePath><![CDATA[{9}]]></CachePath></File>";

        /// <summary>
        /// Same slots as UploadFileComplete, plus {10} for Destination, so it needs eleven
        /// arguments.
        /// </summary>
        public static string UploadMSSQLFileComplete = "<File><Path><![CDATA[{0}]]></Path><FileGUID><![CDATA[{1}]]></FileGUID>{2}<Success><![CDATA[{3}]]></Success><ErrorCode><![CDATA[{4}]]></ErrorCode><Flags><![CDATA[{5}]]></Flags><SystemFile><![CDATA[{6}]]></SystemFile><FileSize><![CDATA[{7}]]></FileSize><MDate><![CDATA[{8}]]></MDate><CachePath><![CDATA[{9}]]></CachePath><Destination><![CDATA[{10}]]></Destination></File>";

        public static string SpeedInfo = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='SpeedInfo' id='{1}'><DownloadSpeed><![CDATA[{2}]]></DownloadSpeed><UploadSpeed><![CDATA[{3}]]></UploadSpeed></Response></OnlineApi>";

        public static string QueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='QueueComplete' id='{1}'></Response></OnlineApi>";

        public static string CheckDeDuplicationFailed = "<File><Path><![CDATA[{0}]]></Path><FileGUID><![CDATA[{1}]]></FileGUID> <SourceFolder><![CDATA[{2}]]></SourceFolder> <ErrorCode><![CDATA[{3}]]></ErrorCode><FileID><![CDATA[{4}]]></FileID></File>";

        /// <summary>
        /// {2} takes the formatted CheckDeDuplicationFailed fragments as raw XML.
        /// </summary>
        public static string CheckDeDuplicationFailedHeader = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='CheckDeDuplicationFailed' id='{1}'>{2}</Response></OnlineApi>";

        public static string CheckDeDupQueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='DedupQueueComplete' id='{1}'></Response></OnlineApi>";

        public static string NewFolderQueueComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='NewFolderQueueComplete' id='{1}'></Response></OnlineApi>";

        public static string RemoteSyncComplete = "<OnlineApi><GUID><![CDATA[{0}]]></GUID><Response type='RemoteSyncComplete' id='{1}'><Success><![CDATA[{2}]]></Success><FromStart><![CDATA[{3}]]></FromStart><UpdateRun><![CDATA[{4}]]></UpdateRun></Response></OnlineApi>";


    }
}
