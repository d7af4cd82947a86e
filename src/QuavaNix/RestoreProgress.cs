/*
 * Turns a restore job's progress into an XML status string. RestoreProgress holds the job's state
 * as public fields that a caller fills in. BuildRestoreStatus reads each field once, writes it
 * into its own element under root/response and returns the serialized text.
 */
using System.Xml;

namespace QuavaNix
{
    public class RestoreProgress
    {
        /// <summary>
        /// Serialized as the enum's integer value, not its name.
        /// </summary>
        public RestoreProgressState progressState = RestoreProgressState.Idle;
        public string CurrentFile = "";
        public int ProgressPercentage = 0;
        public ulong FinishedCount = 0;
        public ulong TotalCount = 0;
        public ulong FailedCount = 0;
        public ulong FinishedSize = 0;
        public ulong TotalSize = 0;
        /// <summary>
        /// Written out under the element name download_speed.
        /// </summary>
        public ulong Speed = 0;
        public string LogPath = "";

        public RestoreProgress()
        {
        }
     
        /// <summary>
        /// A null progress throws a NullReferenceException on the first field read. Text fields are
        /// escaped on output because they are set through InnerText.
        /// </summary>
        public static string BuildRestoreStatus(RestoreProgress progress)
        {
            XmlDocument ret = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = ret.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The document is still empty here, so root is null. InsertBefore with a null
            // reference node appends the declaration as the first child, ahead of the root element
            // added next.
            XmlElement root = ret.DocumentElement;
            ret.InsertBefore(xmldecl, root);

            XmlElement docElement = ret.CreateElement(string.Empty, "root", string.Empty);
            ret.AppendChild(docElement);
            // Every status field goes under this one response element, in a fixed order.
            XmlElement nroot = ret.CreateElement("response");
            docElement.AppendChild(nroot);
                
            XmlElement backup_state = ret.CreateElement("progress_state");
            backup_state.InnerText = ((int)progress.progressState).ToString();
            nroot.AppendChild(backup_state);
            XmlElement current_file = ret.CreateElement("current_file");
            current_file.InnerText = progress.CurrentFile;
            nroot.AppendChild(current_file);
            XmlElement prog_percent = ret.CreateElement("progress_percentage");
            prog_percent.InnerText = progress.ProgressPercentage.ToString();
            nroot.AppendChild(prog_percent);
            XmlElement completed_count= ret.CreateElement("completed_count");
            completed_count.InnerText = progress.FinishedCount.ToString();
            nroot.AppendChild(completed_count);
            XmlElement total_count = ret.CreateElement("total_count");
            total_count.InnerText = progress.TotalCount.ToString();
            nroot.AppendChild(total_count);
            XmlElement failed_count = ret.CreateElement("failed_count");
            failed_count.InnerText = progress.FailedCount.ToString();
            nroot.AppendChild(failed_count);
            XmlElement ComSize = ret.CreateElement("completed_size");
            ComSize.InnerText = progress.FinishedSize.ToString();
            nroot.AppendChild(ComSize);
            XmlElement TotalSize = ret.CreateElement("total_size");
            TotalSize.InnerText = progress.TotalSize.ToString();
            nroot.AppendChild(TotalSize);
            XmlElement back_sp = ret.CreateElement("download_speed");
            back_sp.InnerText = progress.Speed.ToString();
            nroot.AppendChild(back_sp);
            XmlElement log = ret.CreateElement("log_path");
            log.InnerText = progress.LogPath;
            nroot.AppendChild(log);
            // docElement is already the document element, so appending it again moves it in place
            // and the document still has one root.
            ret.AppendChild(docElement);
            // InnerXml gives the declaration followed by the unindented element tree.
            return ret.InnerXml;
        }
    }
}
