// Replacement of IconOverlayComm (the COM wrapper of the Windows shell icon-overlay extension, not in the repo):
// keeps each file's overlay status and saves it to the state file, as the extension would read it.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace IconOverlayComm
{
    public class CComWrapper
    {
        private string m_sStateFilePath;
        private Dictionary<string, int> m_dicStatus = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        public CComWrapper(string sStateFilePath)
        {
            m_sStateFilePath = sStateFilePath;
            if (File.Exists(sStateFilePath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sStateFilePath);
                foreach (XmlElement item in doc.GetElementsByTagName("Item"))
                    m_dicStatus[item.GetAttribute("path")] = int.Parse(item.GetAttribute("status"));
            }
        }

        public void UpdateFileStatus(string sFilePath, int nStatus)
        {
            lock (m_dicStatus) m_dicStatus[sFilePath] = nStatus;
        }

        public void RemoveFileInfo(string sFilePath)
        {
            lock (m_dicStatus) m_dicStatus.Remove(sFilePath);
        }

        public void Reset()
        {
            lock (m_dicStatus) m_dicStatus.Clear();
        }

        public int GetFileStatus(string sFilePath)
        {
            int nStatus;
            lock (m_dicStatus) return m_dicStatus.TryGetValue(sFilePath, out nStatus) ? nStatus : 0;
        }

        public void SaveOverlayToDisk()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Overlays");
            doc.AppendChild(root);
            lock (m_dicStatus)
            {
                foreach (KeyValuePair<string, int> kv in m_dicStatus)
                {
                    XmlElement item = doc.CreateElement("Item");
                    item.SetAttribute("path", kv.Key);
                    item.SetAttribute("status", kv.Value.ToString());
                    root.AppendChild(item);
                }
            }
            doc.Save(m_sStateFilePath);
        }

        public void Stop()
        {
            SaveOverlayToDisk();
        }
    }
}
