extern alias dalvonia;
using System.Runtime.InteropServices.ComTypes;
using JalteTra;

namespace Timeline.Online
{
    /// <summary>
    /// The plugin's entry: the constructor CreateOnlineInstance calls and the XSPManager methods behind
    /// the online manager's calls (see XspHandler).
    /// </summary>
    public partial class XSPManager : XspHandler
    {
        public override event RemoveItemDelegate RemoveItemEvent;

        public XSPManager(LogSettings oLogSettings) : base(oLogSettings)
        {
        }

        protected override void vUploadFile(GSFile file)
        {
            SendChunkes(_ServerPageName, _UserName, _Password, _MachineName, _GUID, _ChunkSize, _BufferSize, file, 0, _GUID, _UserName);
        }

        protected override void vUploadFiles(GSFile[] files)
        {
            UploadMultiFiles(_ServerPageName, _UserName, _Password, _MachineName, _GUID, _MaxFilesToUpload, _BufferSize, files, _GUID, _UserName);
        }

        protected override void vDeleteFiles(string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize)
        {
            DeleteFiles(_UserName, _Password, _ServerPageName, _MachineName, _GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, 0);
        }

        protected override void vRemoveFiles(string[] fileName, string[] fileHash, long[] fileCost, long[] fileCompressedSize, long[] fileUnCompressedSize)
        {
            RemoveFiles(_UserName, _Password, _ServerPageName, _MachineName, _GUID, fileName, fileHash, fileCost, fileCompressedSize, fileUnCompressedSize, 0);
        }

        public override void Rename(System.Collections.Generic.Dictionary<string, string> paths)
        {
            RenameFiles(_UserName, _Password, _ServerPageName, _MachineName, _GUID, paths, 0);
        }

        public override void DeDuplicationCheck(GSFile[] files)
        {
            DeDuplicationCheck(_UserName, _Password, _ServerPageName, _MachineName, _GUID, files, 0);
        }

        public override void newfolder(GSFile[] files)
        {
            newfolder(_UserName, _Password, _ServerPageName, _MachineName, _GUID, files, 0);
        }

        public override void ListFiles(string directory, bool listSubdirectories)
        {
            GetUserListOfFiles(_UserName, _Password, _ServerPageName, _MachineName, _GUID, directory, listSubdirectories);
        }

        protected override void vAbort(bool bPause)
        {
            Abort(bPause);
        }
    }
}

namespace Timeline.Online
{
    /// <summary>
    /// The list of files of a machine folder: a POST with Action ListFiles to the server page.
    /// The answer is { errorCode, errorMessage, files XML (the body), null, TimeDifference, MachineStatus }.
    /// </summary>
    public class GetListFiles
    {
        private readonly string _sServerPageName;

        public GetListFiles(string sServerPageName)
        {
            _sServerPageName = sServerPageName;
        }

        public object[] GetUserListFiles(string userName, string password, string machineName, string GUID, string timeStamp,
            string directory, bool listSubdirectories, int nFields, string sFilter, string sExtra)
        {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_sServerPageName);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("Action", "ListFiles");
            request.Headers.Add("Email", userName);
            request.Headers.Add("Password", password);
            request.Headers.Add("TimeStamp", timeStamp);
            request.Headers.Add("MachineGUID", GUID);
            request.Headers.Add("machineName", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(machineName ?? "")));
            request.Headers.Add("Directory", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(directory ?? "")));
            request.Headers.Add("Recursive", listSubdirectories.ToString());
            request.ContentLength = 0;
            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                string sBody = reader.ReadToEnd();
                return new object[] { response.Headers["errorCode"] ?? ((int)LanreNor.DalvoniaErrorCodes.InternalException).ToString(),
                    response.Headers["errorMessage"] ?? "", sBody, null, response.Headers["TimeDifference"], response.Headers["MachineStatus"] };
            }
        }
    }
}

namespace LanreNor
{
    /// <summary>The plugin's calls of SHCreateStreamOnFile pass the stream by ref: Dalvonia.dll's (out) opens it.</summary>
    internal static class SharedWin32
    {
        public static void SHCreateStreamOnFile(string fileName, uint mode, ref IStream stream)
        {
            dalvonia::LanreNor.SharedWin32.SHCreateStreamOnFile(fileName, mode, out stream);
        }
    }
}
