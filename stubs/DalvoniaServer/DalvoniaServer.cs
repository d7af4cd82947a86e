// DalvoniaServer: a small working replacement of the Dalvonia cloud server, which can't be had here (see README.md,
// "stubs/"). It answers what the client code sends, from the data it holds; it is not the real service.
//
// Start: mono bin/DalvoniaServer.exe <port> <datafolder>   (listens on http://127.0.0.1:<port>/, every path)
//
// Data folder:
//   accounts.xml  <Accounts><Account Email="a@b.c" Password="secret" /></Accounts>, written by hand (SignupAndActivate
//                 adds one). Further attributes of an Account (e.g. PlanType, Flags) are handed on as they stand in
//                 ListMachines' Machines/Account and GetUserFlags' Flags; its child elements (e.g. <Plan>, <Policy>) in
//                 the answers of Activate/GetUserInfo (root/...) and GetMachinePolicy. Nothing else about plans is told.
//   index.xml     machines (made by Activate, keeping its ComputerName, SystemAccount, Flags and first date, which
//                 ListMachines answers), their files, folders and versions; written by the server. A machine
//                 whose files' hashes end with "_<hash of its encryption password>" is listed encrypted (IsEx, EncPass).
//   blobs/        the uploaded content of each version (blobs/<id>); GET /download/<id> returns it (File@URL).
//   Cold-storage restore jobs are kept in index.xml under their machine: <ColdJob ID Started Aborted><File ID .../>.
//
// Every request (POST, or GET for GetChunkOfFile) names its operation in the "Action" header.
// Metafunctions (the handlers' ClientXml, sent by the plugin's GeneralSOAPFunction): the body is
//   <Root><Settings><Action>Name</Action>...</Settings></Root> (or an OnlineApi document holding it); the function is
//   Root/Settings/Action, else the Action header. Sign-in: AccountEmail|Email|Username and AccountPassWord|Password, plain.
//   Answer: headers errorCode/errorMessage; the body is the XML the handlers read under OnlineApi/Response/Message
//   (one element, or several side by side: DownloadMultipleCold answers JobID and Files). The metafunction ListFiles lists
//   the files backed up with the ColdStorage flag (262144) under "Cold Storage/" only; ListAllFiles with IsColdStorage "True" them.
//   ListFiles and ListFileVersions give a file's own Size (the uncompressed size its upload sent), not the stored zip's.
//   ResetLogsFlags / CMF clear the account's send-logs (16, 32, 64) / missing-files (512) Flags; SetADP keeps the account's
//   DeploymentPassword (as sent) and clears its SendADP flag (4096). ListAllFiles (page Index of
//   Limit), LMF and GetDeletedFiles answer <Files IsThereMore=""><File Path Size O_Size M_date/></Files>: the files held, those
//   whose content is lost, those deleted. FilesReport(Failed), StatusReport, SendMachineStatistics and UpdateBackupDate are
//   kept on the machine in index.xml as <Report Action="" Date="">(the request's fields)</Report>.
// Storage (XSPManager): headers Email|userName, Password|passWord (plain, or as the plugin's SH1: hex SHA-1 of
//   lower-case Email + hex SHA-1 of the password + TimeStamp), TimeStamp|timeStamp, MachineGUID|GUID (made by Activate).
//   PutFullFiles/UploadThumbs: body = files XML (FilesXMLLength bytes) + the contents one after the other; answer
//   <Files><File>code</File>...</Files>. PutChunkedFile/PutCSEFile/PutData/SendLogs/UploadSQLBackupFiles: body = chunk,
//   headers fileName (base64 UTF-8 path), chunkOffset, isLast. CheckDeDuplication/AddPendingFiles: files XML, answer
//   <Files><File>2020 (held) | 2021 (not held)</File>...</Files>. NewFolder: answer <Folders><Folder>0</Folder>...</Folders>.
//   Delete (marks deleted) / Remove: <Files><File>path (or its hash)</File></Files>. Rename: <Files><File Path="" NewPath="" /></Files>.
//   DownloadMultipleFile: <Files><File><Source/><Destination/></File></Files>; answer = descriptor XML
//   <Files><File><fileDestination/><fileSize/><offset/><errorCode/></File></Files>, "\n\n", then the contents.
//   GetChunkOfFile: headers fileName (base64), chunkOffset, chunkSize; answer header fileSize, body = the chunk.
//   ListFiles: headers Directory (base64), Recursive; answer <Files><File><FileName/><FileSize/></File></Files>.
//   In the files XML (<Files><File>, <Folders><Folder>) each entry gives its fields as attributes or child elements
//   (Path (plain or base64), Size, FileHash, MDate, Flags, Attributes, CompressedSize, UnCompressedSize; or GSFile's
//   and the headers' names: fileDestination, fileSize, ModificationDate, FileFlags, ...).
// Errors (LanreNor.DalvoniaErrorCodes): unknown account 2006, wrong password 2007, no machine GUID 2013, machine not
// activated 2015, internal 2017, not found 2027, unknown action 2029, e-mail in use 2035.
// Paths sent as hashes (Files IsHash="1", FILE_HASH) are matched by FNV-1a 64 of the lower-case UTF-8 path with '\'
// turned to '/' and ':' removed (a Unix path's leading '/' kept).
namespace Dalvonia.Server
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Net;
    using System.Security;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml;

    public class DalvoniaServer
    {
        private const int InvalidUsername = 2006, InvalidPassword = 2007, MachineGUIDNotSent = 2013, DeletedMachine = 2015,
            InternalException = 2017, DedupExist = 2020, DedupNotExist = 2021, NotFound = 2027, InvalidActionHeader = 2029, UsedEmail = 2035;
        private const ulong FolderFlag = 1, ColdStorageFlag = 262144; // FileFlags: a folder; a file backed up to cold storage
        private const string ColdStorageRoot = "Cold Storage";

        private class ServerError : Exception
        {
            public int Code;
            public ServerError(int code, string message) : base(message) { Code = code; }
        }

        private readonly string _dataFolder;
        private readonly string _url;
        private readonly XmlDocument _index = new XmlDocument();
        private readonly object _lock = new object();

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: DalvoniaServer <port> <datafolder>");
                Environment.Exit(2);
            }
            new DalvoniaServer(int.Parse(args[0]), args[1]).Run();
        }

        public DalvoniaServer(int port, string dataFolder)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            _url = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(Path.Combine(_dataFolder, "blobs"));
            string indexPath = Path.Combine(_dataFolder, "index.xml");
            if (File.Exists(indexPath))
                _index.Load(indexPath);
            else
                _index.LoadXml("<Index/>");
        }

        public void Run()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(_url);
            listener.Start();
            Console.WriteLine("DalvoniaServer listening on " + _url + ", data in " + _dataFolder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            int code = 0;
            string message = "";
            byte[] body;
            try
            {
                MemoryStream input = new MemoryStream();
                request.InputStream.CopyTo(input);
                lock (_lock)
                {
                    body = request.Url.AbsolutePath.StartsWith("/download/") ? Blob(request.Url.AbsolutePath) : Dispatch(request, input.ToArray(), response);
                }
            }
            catch (ServerError ex)
            {
                code = ex.Code;
                message = ex.Message;
                body = new byte[0];
            }
            catch (Exception ex)
            {
                code = InternalException;
                message = ex.Message.Replace('\r', ' ').Replace('\n', ' ');
                body = new byte[0];
            }
            Console.WriteLine(request.HttpMethod + " " + (request.Headers["Action"] ?? request.Url.AbsolutePath) + " -> " + code + " " + message);
            try
            {
                response.Headers["errorCode"] = code.ToString();
                response.Headers["errorMessage"] = message;
                response.ContentType = "text/xml; charset=utf-8";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                // the client went away (or the listener answered the request itself)
                Console.WriteLine("answer not sent: " + ex.Message);
            }
        }

        private byte[] Blob(string urlPath)
        {
            Guid id;
            if (!Guid.TryParseExact(urlPath.Substring(10), "N", out id))
                throw new ServerError(NotFound, "No such download");
            return File.ReadAllBytes(BlobPath(id.ToString("N")));
        }

        private byte[] Dispatch(HttpListenerRequest request, byte[] data, HttpListenerResponse response)
        {
            string action = request.Headers["Action"] ?? "";
            XmlElement settings = MetaSettings(data);
            if (settings != null)
                return Encoding.UTF8.GetBytes(Meta(Field(settings, "Action") ?? action, settings));

            XmlElement account = SignIn(request.Headers["Email"] ?? request.Headers["userName"], request.Headers["Password"], request.Headers["TimeStamp"]);
            XmlElement machine = Machine(account, request.Headers["MachineGUID"] ?? request.Headers["GUID"]);
            switch (action)
            {
                case "PutFullFiles":
                case "UploadThumbs":
                    return PutFullFiles(machine, data, int.Parse(request.Headers["FilesXMLLength"]), action == "UploadThumbs");
                case "PutChunkedFile":
                case "PutCSEFile":
                case "PutData":
                case "SendLogs":
                case "UploadSQLBackupFiles":
                    PutChunk(machine, request.Headers, data);
                    return new byte[0];
                case "CheckDeDuplication":
                case "AddPendingFiles":
                    return Answer("Files", "File", CheckDeDuplication(machine, Xml(data)));
                case "NewFolder":
                    return Answer("Folders", "Folder", NewFolder(machine, Xml(data)));
                case "Delete":
                case "Remove":
                case "Rename":
                    Apply(action, machine, Xml(data).DocumentElement);
                    return new byte[0];
                case "ListFiles":
                    return StoredFiles(machine, Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["Directory"] ?? "")), request.Headers["Recursive"] == "True");
                case "DownloadMultipleFile":
                    return DownloadMultipleFile(machine, Xml(data));
                case "GetChunkOfFile":
                    return GetChunkOfFile(machine, request.Headers, response);
            }
            throw new ServerError(InvalidActionHeader, "Unknown action: " + action);
        }

        #region Metafunctions

        private string Meta(string function, XmlElement s)
        {
            string email = Field(s, "AccountEmail", "Email", "Username");
            string password = Field(s, "AccountPassWord", "Password");
            switch (function)
            {
                case "GetUserServerURL":
                case "GetServerURLByAccountToken":
                    if (FindAccount(Accounts(), email) == null)
                        throw new ServerError(InvalidUsername, "No such account");
                    return Region();
                case "GetServerURLByIPAddress":
                    return Region();
                case "SignupAndActivate":
                case "SignupAndActivateByToken":
                    Signup(email, password);
                    break;
            }
            XmlElement account = SignIn(email, password, null);
            string guid = Field(s, "GUID");
            switch (function)
            {
                case "ListMachines":
                    return ListMachines(account);
                case "Activate":
                case "ActivateSQLMachine":
                case "SignupAndActivate":
                case "SignupAndActivateByToken":
                    return Activate(account, guid, Field(s, "ComputerName"), Field(s, "SystemAccount"), Field(s, "Flags"));
                case "GetUserInfo":
                case "GetUserMachinesInfo":
                    return "<root>" + User(account) + Children(account) + "</root>";
                case "GetMachinePolicy":
                    return Policy(account);
                case "GetUserFlags":
                    return "<Flags>" + (account.HasAttribute("Flags") ? Escape(account.GetAttribute("Flags")) : "0") + "</Flags>";
                case "ArchiveMachine":
                    Machine(account, guid).SetAttribute("Status", "2");
                    Save();
                    return "";
                case "MigrateMachine":
                    Machine(account, guid).SetAttribute("GUID", Field(s, "NewGUID"));
                    Save();
                    return "";
                case "ChangeEmail":
                    ChangeEmail(email, Field(s, "NewEmail"));
                    return "";
                case "ListFiles":
                    return ListFiles(Machine(account, guid), Field(s, "Path") ?? "", Number(s, "Index"), Number(s, "Limit"));
                case "ListFileVersions":
                    return ListFileVersions(Machine(account, guid), s);
                case "Download":
                case "DownloadRange":
                    return Download(Machine(account, guid), s, function == "DownloadRange");
                case "Delete":
                case "Remove":
                case "Rename":
                    Apply(function, Machine(account, guid), s.SelectSingleNode("Files"));
                    return "";
                case "DownloadMultipleCold":
                    return DownloadMultipleCold(Machine(account, guid), s);
                case "StartRestoreCold":
                case "ListCompletedCold":
                case "AbortJob":
                case "AbortFiles":
                    return ColdJobAction(function, ColdJob(Machine(account, guid), Field(s, "JobID"), false), s);
                case "SetADP":
                    account.SetAttribute("DeploymentPassword", Field(s, "DeploymentPassword")); // as sent: RSA-encrypted, base64
                    account.SetAttribute("Flags", (Number(account, "Flags") & ~4096L).ToString());
                    account.OwnerDocument.Save(Path.Combine(_dataFolder, "accounts.xml"));
                    return "";
                case "ResetLogsFlags":
                case "CMF":
                    // the logs came / the missing files were listed: the send-logs flags (16, 32, 64) or the missing-files flag (512) go
                    account.SetAttribute("Flags", (Number(account, "Flags") & (function == "CMF" ? ~512L : ~112L)).ToString());
                    account.OwnerDocument.Save(Path.Combine(_dataFolder, "accounts.xml"));
                    return "";
                case "ListAllFiles":
                case "LMF":
                case "GetDeletedFiles":
                    return MachineFiles(Machine(account, guid), function, s);
                case "FilesReport":
                case "FilesReportFailed":
                case "StatusReport":
                case "SendMachineStatistics":
                case "UpdateBackupDate":
                    Report(Machine(account, guid), function, s);
                    return "";
            }
            // Reports and other calls whose answer the handlers don't read: nothing in the data to answer with.
            return "";
        }

        private string Region()
        {
            return "<Region><ServerURL>" + _url + "</ServerURL><SourcID>0</SourcID></Region>";
        }

        private void Signup(string email, string password)
        {
            XmlDocument accounts = Accounts();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                throw new ServerError(InvalidUsername, "E-mail and password are needed");
            if (FindAccount(accounts, email) != null)
                throw new ServerError(UsedEmail, "E-mail already signed up");
            XmlElement account = accounts.CreateElement("Account");
            account.SetAttribute("Email", email);
            account.SetAttribute("Password", password);
            accounts.DocumentElement.AppendChild(account);
            accounts.Save(Path.Combine(_dataFolder, "accounts.xml"));
        }

        private void ChangeEmail(string email, string newEmail)
        {
            XmlDocument accounts = Accounts();
            if (string.IsNullOrEmpty(newEmail) || FindAccount(accounts, newEmail) != null)
                throw new ServerError(UsedEmail, "E-mail already signed up");
            FindAccount(accounts, email).SetAttribute("Email", newEmail);
            accounts.Save(Path.Combine(_dataFolder, "accounts.xml"));
            foreach (XmlElement machine in _index.DocumentElement.SelectNodes("Machine"))
                if (string.Equals(machine.GetAttribute("Email"), email, StringComparison.OrdinalIgnoreCase))
                    machine.SetAttribute("Email", newEmail);
            Save();
        }

        private string ListMachines(XmlElement account)
        {
            int used = 0;
            foreach (XmlElement machine in Machines(account))
                used += machine.GetAttribute("Status") == "0" ? 1 : 0;
            StringBuilder sb = new StringBuilder("<Machines><Account" + Attr("UsedComputers", used.ToString()));
            foreach (XmlAttribute attribute in account.Attributes)
                if (attribute.Name != "Email" && attribute.Name != "Password")
                    sb.Append(Attr(attribute.Name, attribute.Value));
            sb.Append(" />");
            foreach (XmlElement machine in Machines(account))
                sb.Append("<Machine" + Attr("GUID", machine.GetAttribute("GUID")) + Attr("Status", machine.GetAttribute("Status"))
                    + Attr("ComputerName", machine.GetAttribute("ComputerName")) + Attr("SystemAccount", machine.GetAttribute("SystemAccount"))
                    + Attr("Flags", machine.GetAttribute("Flags")) + Attr("Date", machine.GetAttribute("Date")) + Attr("UsedSpace", UsedSpace(machine).ToString())
                    + Attr("ColdUsedSpace", "0") + Attr("LastActivityDate", machine.GetAttribute("LastActivityDate")) + Attr("DataURL", _url) + EncryptedAttrs(machine) + " />");
            return sb.Append("</Machines>").ToString();
        }

        // An encrypted file's hash ends with "_" and the hash of the machine's encryption password: the machine is encrypted
        // (IsEx) and the window checks a password against that hash (EncPass).
        private static string EncryptedAttrs(XmlElement machine)
        {
            foreach (XmlElement version in machine.SelectNodes("File/Version"))
            {
                string hash = version.GetAttribute("Hash");
                if (hash.IndexOf('_') >= 0 && hash.Substring(hash.IndexOf('_') + 1).Length > 0)
                    return Attr("IsEx", "1") + Attr("EncPass", hash.Substring(hash.IndexOf('_') + 1));
            }
            return "";
        }

        private string Activate(XmlElement account, string guid, string computerName, string systemAccount, string flags)
        {
            if (string.IsNullOrEmpty(guid))
                throw new ServerError(MachineGUIDNotSent, "No machine GUID");
            XmlElement machine = FindMachine(account, guid);
            if (machine == null)
            {
                machine = _index.CreateElement("Machine");
                machine.SetAttribute("Email", account.GetAttribute("Email"));
                machine.SetAttribute("GUID", guid);
                _index.DocumentElement.AppendChild(machine);
            }
            machine.SetAttribute("ComputerName", computerName ?? "");
            machine.SetAttribute("SystemAccount", systemAccount ?? "");
            machine.SetAttribute("Flags", flags ?? "0");
            machine.SetAttribute("Status", "0");
            machine.SetAttribute("LastActivityDate", DateTime.UtcNow.ToFileTimeUtc().ToString());
            if (!machine.HasAttribute("Date"))
                machine.SetAttribute("Date", machine.GetAttribute("LastActivityDate"));
            Save();
            XmlNode policy = account.SelectSingleNode("Policy");
            return "<root>" + User(account) + "<Machines><Machine><GUID>" + Escape(guid) + "</GUID><UsedSpace>" + UsedSpace(machine)
                + "</UsedSpace><ColdUsedSpace>0</ColdUsedSpace>" + (policy == null ? "" : policy.OuterXml) + "</Machine></Machines>"
                + Children(account) + "</root>";
        }

        private string User(XmlElement account)
        {
            long used = 0;
            foreach (XmlElement machine in Machines(account))
                used += UsedSpace(machine);
            return "<User><Email>" + Escape(account.GetAttribute("Email")) + "</Email><UsedSpace>" + used + "</UsedSpace><ColdUsedSpace>0</ColdUsedSpace></User>";
        }

        private static string Policy(XmlElement account)
        {
            XmlNode policy = account.SelectSingleNode("Policy");
            return policy == null ? "<Policy />" : policy.OuterXml;
        }

        private static string Children(XmlElement account)
        {
            StringBuilder sb = new StringBuilder();
            foreach (XmlNode child in account.ChildNodes)
                if (child is XmlElement && child.Name != "Policy")
                    sb.Append(child.OuterXml);
            return sb.ToString();
        }

        // The files backed up to cold storage (Flag ColdStorageFlag) are listed under "Cold Storage/" (an entry of the top
        // folder while there are any), the others as they are.
        private string ListFiles(XmlElement machine, string browsePath, long index, long limit)
        {
            string key = Key(browsePath);
            bool cold = key == ColdStorageRoot || key.StartsWith(ColdStorageRoot + "/");
            if (cold)
                key = key.Substring(ColdStorageRoot.Length).Trim('/');
            int depth = key.Length == 0 ? 0 : key.Split('/').Length;
            SortedDictionary<string, XmlElement> entries = new SortedDictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
            bool anyCold = false;
            foreach (XmlElement file in machine.SelectNodes("File"))
            {
                string[] parts = file.GetAttribute("Path").Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                anyCold |= IsCold(file);
                if (parts.Length <= depth || !Under(key, Key(file.GetAttribute("Path"))) || IsCold(file) != cold)
                    continue;
                if (parts.Length == depth + 1)
                    entries[parts[depth]] = file;
                else if (!entries.ContainsKey(parts[depth]))
                    entries[parts[depth]] = null;
            }
            List<string> items = new List<string>();
            foreach (KeyValuePair<string, XmlElement> entry in entries)
            {
                XmlElement last = entry.Value == null ? null : Latest(entry.Value);
                items.Add("<File" + Attr("Path", entry.Key) + Attr("Size", last == null ? "0" : last.GetAttribute("O_Size"))
                    + Attr("M_Date", last == null ? "0" : last.GetAttribute("M_Date"))
                    + Attr("Flag", entry.Value == null ? (FolderFlag | (cold ? ColdStorageFlag : 0)).ToString() : entry.Value.GetAttribute("Flag")) + " />");
            }
            if (!cold && key.Length == 0 && anyCold)
                items.Add("<File" + Attr("Path", ColdStorageRoot) + Attr("Size", "0") + Attr("M_Date", "0") + Attr("Flag", (FolderFlag | ColdStorageFlag).ToString()) + " />");
            return Page(items, index, limit);
        }

        private static bool IsCold(XmlElement file)
        {
            return (ulong.Parse(file.GetAttribute("Flag")) & ColdStorageFlag) != 0;
        }

        private string ListFileVersions(XmlElement machine, XmlElement s)
        {
            string path = Field(s, "Path", "FilePath");
            string hash = Field(s, "FILE_HASH");
            StringBuilder sb = new StringBuilder("<Versions>");
            foreach (XmlElement file in machine.SelectNodes("File"))
            {
                string key = Key(file.GetAttribute("Path"));
                if (path != null ? string.Equals(key, Key(path), StringComparison.OrdinalIgnoreCase) : PathHash(file.GetAttribute("Path")) == hash)
                {
                    foreach (XmlElement version in file.SelectNodes("Version"))
                        sb.Append("<Version" + Attr("V_Number", version.GetAttribute("V_Number")) + Attr("Size", version.GetAttribute("O_Size"))
                            + Attr("M_Date", version.GetAttribute("M_Date")) + Attr("B_Date", version.GetAttribute("B_Date")) + " />");
                    return sb.Append("</Versions>").ToString();
                }
            }
            throw new ServerError(NotFound, "No such file");
        }

        private string Download(XmlElement machine, XmlElement s, bool range)
        {
            XmlElement filesNode = (XmlElement)s.SelectSingleNode("Files");
            bool isHash = filesNode != null && filesNode.GetAttribute("IsHash") == "1";
            List<string> wanted = new List<string>();
            if (filesNode != null)
                foreach (XmlNode node in filesNode.SelectNodes("File"))
                    wanted.Add(node.InnerText.Trim());
            string versionNumber = Field(s, "V_Number");
            string dateField = Field(s, "DATE_OPTION") == "1" ? "M_Date" : "B_Date";
            long from = Number(s, "DATE_FROM"), to = Number(s, "DATE_TO");
            List<string> items = new List<string>();
            foreach (XmlElement file in machine.SelectNodes("File"))
            {
                if (!Wanted(file.GetAttribute("Path"), wanted, isHash))
                    continue;
                XmlElement chosen = null;
                foreach (XmlElement version in file.SelectNodes("Version"))
                {
                    long date = long.Parse(version.GetAttribute(dateField));
                    if (versionNumber != null ? version.GetAttribute("V_Number") == versionNumber
                        : !range || ((from == 0 || date >= from) && (to == 0 || date <= to)))
                        chosen = version;
                }
                if (chosen != null)
                    items.Add("<File" + Attr("Path", file.GetAttribute("Path")) + Attr("URL", _url + "download/" + chosen.GetAttribute("Blob"))
                        + Attr("M_date", chosen.GetAttribute("M_Date")) + Attr("B_date", chosen.GetAttribute("B_Date")) + Attr("Flag", file.GetAttribute("Flag"))
                        + Attr("Att", file.GetAttribute("Att")) + Attr("C_Size", chosen.GetAttribute("C_Size")) + Attr("O_Size", chosen.GetAttribute("O_Size"))
                        + Attr("V_Number", chosen.GetAttribute("V_Number")) + " />");
            }
            return Page(items, Number(s, "Index"), Number(s, "Limit"));
        }

        // A cold-storage restore: the files Download would list become a cold job of the machine (JobID -1 makes a new
        // one); the answer gives the job's ID beside the files, each with its ID in the job and no URL yet.
        private string DownloadMultipleCold(XmlElement machine, XmlElement s)
        {
            XmlElement job = ColdJob(machine, Field(s, "JobID"), true);
            XmlDocument listed = new XmlDocument();
            listed.LoadXml(Download(machine, s, false));
            foreach (XmlElement file in new List<XmlNode>(listed.DocumentElement.SelectNodes("File").Cast<XmlNode>()))
            {
                if (!IsCold(file))
                {
                    listed.DocumentElement.RemoveChild(file); // only the files held in cold storage
                    continue;
                }
                job.SetAttribute("LastFileID", (int.Parse(job.GetAttribute("LastFileID")) + 1).ToString());
                file.SetAttribute("ID", job.GetAttribute("LastFileID"));
                job.AppendChild(_index.ImportNode(file, false));
                file.RemoveAttribute("URL");
            }
            Save();
            return "<JobID>" + job.GetAttribute("ID") + "</JobID>" + listed.DocumentElement.OuterXml;
        }

        private XmlElement ColdJob(XmlElement machine, string id, bool create)
        {
            foreach (XmlElement job in machine.SelectNodes("ColdJob"))
                if (job.GetAttribute("ID") == id && !job.HasAttribute("Aborted"))
                    return job;
            if (!create || (id ?? "-1") != "-1")
                throw new ServerError(NotFound, "No such cold storage job");
            XmlElement created = (XmlElement)machine.AppendChild(_index.CreateElement("ColdJob"));
            created.SetAttribute("ID", _index.SelectNodes("//ColdJob").Count.ToString());
            created.SetAttribute("LastFileID", "0");
            return created;
        }

        // StartRestoreCold drops the Skip files and starts the job (its files are then out of cold storage);
        // ListCompletedCold drops the files the client confirms (FileIDs) and lists the rest of a started job;
        // AbortFiles drops the Files, AbortJob the whole job. IDs are separated by '|'.
        private string ColdJobAction(string function, XmlElement job, XmlElement s)
        {
            List<string> ids = new List<string>((Field(s, function == "StartRestoreCold" ? "Skip" : function == "AbortFiles" ? "Files" : "FileIDs") ?? "").Split('|'));
            foreach (XmlElement file in new List<XmlNode>(job.SelectNodes("File").Cast<XmlNode>()))
                if (function == "AbortJob" || ids.Contains(file.GetAttribute("ID")))
                    job.RemoveChild(file);
            if (function == "AbortJob")
                job.SetAttribute("Aborted", "1");
            if (function == "StartRestoreCold")
                job.SetAttribute("Started", "1");
            Save();
            if (function != "ListCompletedCold")
                return "";
            bool started = job.HasAttribute("Started");
            StringBuilder sb = new StringBuilder("<Files" + Attr("IsThereMore", started ? "false" : "true") + ">");
            foreach (XmlElement file in job.SelectNodes("File"))
            {
                string url = file.GetAttribute("URL");
                if (started)
                    sb.Append("<File" + Attr("ID", file.GetAttribute("ID")) + Attr("Path", file.GetAttribute("Path")) + Attr("URL", url) + Attr("Flag", file.GetAttribute("Flag"))
                        + Attr("Status", File.Exists(BlobPath(url.Substring(url.LastIndexOf('/') + 1))) ? "1" : "2") + Attr("Start", "0")
                        + Attr("End", Math.Max(0, long.Parse(file.GetAttribute("C_Size")) - 1).ToString()) + " />");
            }
            return sb.Append("</Files>").ToString();
        }

        // ListAllFiles: the files held, in cold storage (IsColdStorage "True") or not, a page of Limit for each
        // Index; LMF: the files whose content the server lost; GetDeletedFiles: the files deleted (Flag 8).
        private string MachineFiles(XmlElement machine, string function, XmlElement s)
        {
            List<string> items = new List<string>();
            foreach (XmlElement file in machine.SelectNodes("File[Version]"))
            {
                XmlElement last = Latest(file);
                bool deleted = (ulong.Parse(file.GetAttribute("Flag")) & 8) != 0;
                if (function == "GetDeletedFiles" ? deleted : function == "LMF" ? !File.Exists(BlobPath(last.GetAttribute("Blob")))
                    : !deleted && IsCold(file) == (Field(s, "IsColdStorage") == "True"))
                    items.Add("<File" + Attr("Path", file.GetAttribute("Path")) + Attr("Size", last.GetAttribute("Size")) + Attr("O_Size", last.GetAttribute("O_Size"))
                        + Attr("M_date", last.GetAttribute("M_Date")) + " />");
            }
            long limit = Number(s, "Limit");
            return Page(items, Number(s, "Index") * limit, limit);
        }

        // A report or statistics of the machine: the last of each kind is kept (what it tells, without the sign-in fields).
        private void Report(XmlElement machine, string function, XmlElement s)
        {
            XmlElement report = (XmlElement)machine.SelectSingleNode("Report[@Action='" + function + "']") ?? (XmlElement)machine.AppendChild(_index.CreateElement("Report"));
            report.SetAttribute("Action", function);
            report.SetAttribute("Date", DateTime.UtcNow.ToFileTimeUtc().ToString());
            report.InnerXml = "";
            foreach (XmlNode field in s.ChildNodes)
                if (!Array.Exists(new string[] { "Action", "AccountEmail", "AccountPassWord", "Username", "Password", "GUID" }, name => name == field.Name))
                    report.AppendChild(_index.ImportNode(field, true));
            Save();
        }

        private static bool Wanted(string path, List<string> wanted, bool isHash)
        {
            string key = Key(path);
            foreach (string item in wanted)
            {
                if (isHash && item == "0")
                    return true;
                if (!isHash)
                {
                    if (Under(Key(item), key) || string.Equals(Key(item), key, StringComparison.OrdinalIgnoreCase))
                        return true;
                    continue;
                }
                // the file itself or one of its folders
                for (string part = HashKey(path); part.Length > 0; part = part.Contains("/") ? part.Substring(0, part.LastIndexOf('/')) : "")
                    if (PathHash(part) == item)
                        return true;
            }
            return false;
        }

        private static string Page(List<string> items, long index, long limit)
        {
            if (limit <= 0)
                limit = items.Count;
            StringBuilder sb = new StringBuilder("<Files" + Attr("IsThereMore", (items.Count > index + limit).ToString().ToLowerInvariant()) + ">");
            for (long i = index; i < items.Count && i < index + limit; i++)
                sb.Append(items[(int)i]);
            return sb.Append("</Files>").ToString();
        }

        #endregion

        #region Storage actions

        private byte[] PutFullFiles(XmlElement machine, byte[] data, int xmlLength, bool thumbs)
        {
            XmlDocument doc = Xml(data, xmlLength);
            List<string> codes = new List<string>();
            int offset = xmlLength;
            foreach (XmlElement node in FileNodes(doc))
            {
                int size = int.Parse(Field(node, "fileSize", "Size") ?? "0");
                string id = Guid.NewGuid().ToString("N");
                using (FileStream stream = new FileStream(BlobPath(id), FileMode.Create))
                    stream.Write(data, offset, size);
                offset += size;
                string path = FilePath(node);
                if (thumbs)
                {
                    XmlElement file = FileEntry(machine, path, true);
                    XmlElement thumb = (XmlElement)file.SelectSingleNode("Thumb") ?? (XmlElement)file.AppendChild(_index.CreateElement("Thumb"));
                    thumb.SetAttribute("Blob", id);
                }
                else
                    AddVersion(machine, path, id, delegate (string[] names) { return Field(node, names); });
                codes.Add("0");
            }
            Save();
            return Answer("Files", "File", codes);
        }

        private void PutChunk(XmlElement machine, System.Collections.Specialized.NameValueCollection headers, byte[] data)
        {
            string path = Encoding.UTF8.GetString(Convert.FromBase64String(headers["fileName"]));
            long offset = long.Parse(headers["chunkOffset"] ?? "0");
            string part = BlobPath(Sha1(machine.GetAttribute("GUID") + "|" + path) + ".part");
            using (FileStream stream = new FileStream(part, FileMode.OpenOrCreate))
            {
                if (offset == 0)
                    stream.SetLength(0);
                stream.Position = offset;
                stream.Write(data, 0, data.Length);
            }
            if (!string.Equals(headers["isLast"] ?? "True", "True", StringComparison.OrdinalIgnoreCase))
                return;
            string id = Guid.NewGuid().ToString("N");
            File.Move(part, BlobPath(id));
            AddVersion(machine, path, id, delegate (string[] names)
            {
                foreach (string name in names)
                    if (headers[name] != null)
                        return headers[name];
                return null;
            });
            Save();
        }

        private List<string> CheckDeDuplication(XmlElement machine, XmlDocument doc)
        {
            List<string> codes = new List<string>();
            foreach (XmlElement node in FileNodes(doc))
            {
                XmlElement file = FileEntry(machine, FilePath(node), false);
                XmlElement last = file == null ? null : Latest(file);
                string hash = Field(node, "fileHash", "FileHash");
                codes.Add(last != null && !string.IsNullOrEmpty(hash) && last.GetAttribute("Hash") == hash ? DedupExist.ToString() : DedupNotExist.ToString());
            }
            return codes;
        }

        private List<string> NewFolder(XmlElement machine, XmlDocument doc)
        {
            List<string> codes = new List<string>();
            foreach (XmlElement node in FileNodes(doc))
            {
                XmlElement folder = FileEntry(machine, FilePath(node), true);
                folder.SetAttribute("Flag", (ulong.Parse(folder.GetAttribute("Flag")) | 1).ToString());
                codes.Add("0");
            }
            Save();
            return codes;
        }

        private void Apply(string action, XmlElement machine, XmlNode files)
        {
            if (files == null)
                return;
            foreach (XmlElement node in files.SelectNodes("File"))
            {
                string from = Key(node.HasAttribute("Path") ? node.GetAttribute("Path") : node.InnerText.Trim());
                foreach (XmlElement file in new List<XmlNode>(machine.SelectNodes("File").Cast<XmlNode>()))
                {
                    string path = file.GetAttribute("Path");
                    if (!Under(from, Key(path)) && !string.Equals(from, Key(path), StringComparison.OrdinalIgnoreCase) && from != PathHash(path))
                        continue; // a file is named by its path, or (a purge's Delete) by its path's hash
                    if (action == "Delete")
                        file.SetAttribute("Flag", (ulong.Parse(file.GetAttribute("Flag")) | 8).ToString());
                    else if (action == "Rename")
                    {
                        int cut = node.GetAttribute("Path").Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
                        string[] parts = path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                        string rest = string.Join("\\", parts, cut, parts.Length - cut);
                        file.SetAttribute("Path", node.GetAttribute("NewPath").TrimEnd('\\', '/') + (rest.Length > 0 ? "\\" + rest : ""));
                    }
                    else
                    {
                        foreach (XmlElement blob in file.SelectNodes("Version|Thumb"))
                            File.Delete(BlobPath(blob.GetAttribute("Blob")));
                        machine.RemoveChild(file);
                    }
                }
            }
            Save();
        }

        private static byte[] StoredFiles(XmlElement machine, string directory, bool recursive)
        {
            StringBuilder sb = new StringBuilder("<Files>");
            string key = Key(directory);
            foreach (XmlElement file in machine.SelectNodes("File"))
            {
                string path = Key(file.GetAttribute("Path"));
                XmlElement last = Latest(file);
                if (last != null && Under(key, path) && (recursive || path.LastIndexOf('/') <= key.Length))
                    sb.Append("<File><FileName>" + Escape(file.GetAttribute("Path")) + "</FileName><FileSize>" + last.GetAttribute("Size") + "</FileSize></File>");
            }
            return Encoding.UTF8.GetBytes(sb.Append("</Files>").ToString());
        }

        private byte[] DownloadMultipleFile(XmlElement machine, XmlDocument doc)
        {
            StringBuilder descriptor = new StringBuilder("<Files>");
            MemoryStream contents = new MemoryStream();
            foreach (XmlElement node in doc.DocumentElement.SelectNodes("File"))
            {
                string source = XmlConvert.DecodeName(Field(node, "Source") ?? "");
                XmlElement file = FileEntry(machine, source, false);
                XmlElement version = file == null ? null : Version(file, Field(node, "FileHash"));
                byte[] content = version == null ? new byte[0] : File.ReadAllBytes(BlobPath(version.GetAttribute("Blob")));
                descriptor.Append("<File><fileDestination>" + Escape(XmlConvert.DecodeName(Field(node, "Destination") ?? "")) + "</fileDestination><fileSize>"
                    + content.Length + "</fileSize><offset>" + contents.Length + "</offset><errorCode>" + (version == null ? NotFound : 0) + "</errorCode></File>");
                contents.Write(content, 0, content.Length);
            }
            byte[] head = Encoding.UTF8.GetBytes(descriptor.Append("</Files>\n\n").ToString());
            MemoryStream answer = new MemoryStream();
            answer.Write(head, 0, head.Length);
            contents.WriteTo(answer);
            return answer.ToArray();
        }

        private byte[] GetChunkOfFile(XmlElement machine, System.Collections.Specialized.NameValueCollection headers, HttpListenerResponse response)
        {
            XmlElement file = FileEntry(machine, Encoding.UTF8.GetString(Convert.FromBase64String(headers["fileName"])), false);
            XmlElement version = file == null ? null : Version(file, headers["FileHash"]);
            if (version == null)
                throw new ServerError(NotFound, "No such file");
            byte[] content = File.ReadAllBytes(BlobPath(version.GetAttribute("Blob")));
            long offset = Math.Min(long.Parse(headers["chunkOffset"] ?? "0"), content.Length);
            long size = Math.Min(long.Parse(headers["chunkSize"] ?? content.Length.ToString()), content.Length - offset);
            response.Headers["fileSize"] = content.Length.ToString();
            byte[] chunk = new byte[size];
            Array.Copy(content, offset, chunk, 0, size);
            return chunk;
        }

        #endregion

        #region Data

        private XmlDocument Accounts()
        {
            XmlDocument accounts = new XmlDocument();
            string path = Path.Combine(_dataFolder, "accounts.xml");
            if (File.Exists(path))
                accounts.Load(path);
            else
                accounts.LoadXml("<Accounts/>");
            return accounts;
        }

        private static XmlElement FindAccount(XmlDocument accounts, string email)
        {
            foreach (XmlElement account in accounts.DocumentElement.SelectNodes("Account"))
                if (string.Equals(account.GetAttribute("Email"), email, StringComparison.OrdinalIgnoreCase))
                    return account;
            return null;
        }

        private XmlElement SignIn(string email, string password, string timeStamp)
        {
            XmlElement account = FindAccount(Accounts(), email);
            if (account == null)
                throw new ServerError(InvalidUsername, "No such account");
            string right = account.GetAttribute("Password");
            if (password == right)
                return account;
            if (timeStamp != null && string.Equals(password, Sha1(email.ToLowerInvariant() + Sha1(right) + timeStamp), StringComparison.OrdinalIgnoreCase))
                return account;
            throw new ServerError(InvalidPassword, "Wrong password");
        }

        private IEnumerable<XmlElement> Machines(XmlElement account)
        {
            foreach (XmlElement machine in _index.DocumentElement.SelectNodes("Machine"))
                if (string.Equals(machine.GetAttribute("Email"), account.GetAttribute("Email"), StringComparison.OrdinalIgnoreCase))
                    yield return machine;
        }

        private XmlElement FindMachine(XmlElement account, string guid)
        {
            foreach (XmlElement machine in Machines(account))
                if (string.Equals(machine.GetAttribute("GUID"), guid, StringComparison.OrdinalIgnoreCase))
                    return machine;
            return null;
        }

        private XmlElement Machine(XmlElement account, string guid)
        {
            if (string.IsNullOrEmpty(guid))
                throw new ServerError(MachineGUIDNotSent, "No machine GUID");
            XmlElement machine = FindMachine(account, guid);
            if (machine == null)
                throw new ServerError(DeletedMachine, "Machine not activated");
            return machine;
        }

        private static long UsedSpace(XmlElement machine)
        {
            long used = 0;
            foreach (XmlElement version in machine.SelectNodes("File/Version"))
                used += long.Parse(version.GetAttribute("Size"));
            return used;
        }

        private XmlElement FileEntry(XmlElement machine, string path, bool create)
        {
            foreach (XmlElement file in machine.SelectNodes("File"))
                if (string.Equals(Key(file.GetAttribute("Path")), Key(path), StringComparison.OrdinalIgnoreCase))
                    return file;
            if (!create)
                return null;
            XmlElement entry = _index.CreateElement("File");
            entry.SetAttribute("Path", path);
            entry.SetAttribute("Flag", "0");
            entry.SetAttribute("Att", "0");
            return (XmlElement)machine.AppendChild(entry);
        }

        private void AddVersion(XmlElement machine, string path, string blobId, Func<string[], string> field)
        {
            XmlElement file = FileEntry(machine, path, true);
            string size = new FileInfo(BlobPath(blobId)).Length.ToString();
            file.SetAttribute("Flag", field(new string[] { "FileFlags", "nFileFlags", "Flags" }) ?? file.GetAttribute("Flag"));
            file.SetAttribute("Att", field(new string[] { "FileAttributes", "nFilesAttributes", "Attributes" }) ?? file.GetAttribute("Att"));
            XmlElement version = _index.CreateElement("Version");
            version.SetAttribute("V_Number", (file.SelectNodes("Version").Count + 1).ToString());
            version.SetAttribute("Size", size);
            version.SetAttribute("C_Size", field(new string[] { "fileCompressedSize", "CompressedSize" }) ?? size);
            version.SetAttribute("O_Size", field(new string[] { "fileUnCompressedSize", "UnCompressedSize" }) ?? size);
            version.SetAttribute("M_Date", field(new string[] { "ModificationDate", "lModificationDate", "MDate" }) ?? "0");
            version.SetAttribute("B_Date", DateTime.UtcNow.ToFileTimeUtc().ToString());
            version.SetAttribute("Hash", field(new string[] { "FileHash", "fileHash" }) ?? "");
            version.SetAttribute("Blob", blobId);
            file.AppendChild(version);
            machine.SetAttribute("LastActivityDate", version.GetAttribute("B_Date"));
        }

        private static XmlElement Latest(XmlElement file)
        {
            XmlNodeList versions = file.SelectNodes("Version");
            return versions.Count == 0 ? null : (XmlElement)versions[versions.Count - 1];
        }

        private static XmlElement Version(XmlElement file, string hash)
        {
            foreach (XmlElement version in file.SelectNodes("Version"))
                if (!string.IsNullOrEmpty(hash) && version.GetAttribute("Hash") == hash)
                    return version;
            return Latest(file);
        }

        private string BlobPath(string id)
        {
            return Path.Combine(Path.Combine(_dataFolder, "blobs"), id);
        }

        private void Save()
        {
            _index.Save(Path.Combine(_dataFolder, "index.xml"));
        }

        #endregion

        #region XML and paths

        private static XmlElement MetaSettings(byte[] data)
        {
            try
            {
                return (XmlElement)Xml(data).SelectSingleNode("//Root/Settings");
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static XmlDocument Xml(byte[] data, int length = -1)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Encoding.UTF8.GetString(data, 0, length < 0 ? data.Length : length).Trim('\uFEFF', ' ', '\r', '\n', '\0'));
            return doc;
        }

        private static XmlNodeList FileNodes(XmlDocument doc)
        {
            return doc.SelectNodes("//*[local-name()='File' or local-name()='GSFile' or local-name()='Folder']");
        }

        // The path of a files-XML entry, plain or (as the fileName header) base64 of UTF-8.
        private static string FilePath(XmlElement node)
        {
            string path = Field(node, "fileDestination", "Destination", "Path", "FileName") ?? node.InnerText.Trim();
            try
            {
                return path.IndexOfAny(new char[] { ':', '\\' }) < 0 ? new UTF8Encoding(false, true).GetString(Convert.FromBase64String(path)) : path;
            }
            catch (Exception)
            {
                return path;
            }
        }

        // A field given as attribute or child element, names compared without case.
        private static string Field(XmlNode node, params string[] names)
        {
            foreach (string name in names)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                    if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                        return attribute.Value;
                foreach (XmlNode child in node.ChildNodes)
                    if (child is XmlElement && string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase))
                        return child.InnerText.Trim();
            }
            return null;
        }

        private static long Number(XmlElement s, string name)
        {
            long value;
            return long.TryParse(Field(s, name), out value) ? value : 0;
        }

        private static string Key(string path)
        {
            return path.Replace('\\', '/').Replace(":", "").Trim('/');
        }

        private static bool Under(string folderKey, string key)
        {
            return folderKey.Length == 0 || key.StartsWith(folderKey + "/", StringComparison.OrdinalIgnoreCase);
        }

        // a path as the client hashes it: '\' turned to '/', ':' removed (a leading '/' of a Unix path kept)
        private static string HashKey(string path)
        {
            return path.Replace('\\', '/').Replace(":", "").TrimEnd('/');
        }

        private static string PathHash(string path)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(HashKey(path).ToLowerInvariant()))
                hash = (hash ^ b) * 1099511628211UL;
            return hash.ToString();
        }

        private static byte[] Answer(string root, string element, List<string> codes)
        {
            StringBuilder sb = new StringBuilder("<" + root + ">");
            foreach (string code in codes)
                sb.Append("<" + element + ">" + code + "</" + element + ">");
            return Encoding.UTF8.GetBytes(sb.Append("</" + root + ">").ToString());
        }

        private static string Attr(string name, string value)
        {
            return " " + name + "=\"" + Escape(value) + "\"";
        }

        private static string Escape(string value)
        {
            return SecurityElement.Escape(value ?? "");
        }

        private static string Sha1(string text)
        {
            return BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        #endregion
    }
}
