/*
 * Hosts a local WCF web-HTTP service on a port read from the registry and passes the requests it
 * handles on to a second local process over HTTP. The constructor hooks GetRequest and PostRequest
 * to the dispatcher's events and builds the registry path from branding settings. RunService calls
 * ReadPorts, which moves the API port up past any port that already answers and writes the new
 * value back, and then opens one host on IPv4, IPv6 and localhost addresses. Forwarding rereads
 * the backup port, raises CheckRunClientEvent and sends a GET or POST, retrying failed attempts
 * after 5-second pauses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using JalteTra;
using Microsoft.Win32;
using Dalvonia;

namespace PritaFen.CommClient
{
    internal partial class CommClient
    {
        /// <summary>
        /// Shared with the ClientCommunicator built in RunService; the events it raises reach
        /// GetRequest and PostRequest, which the constructor subscribes.
        /// </summary>
        private readonly ClientCommunicator.EventDispatcher _dispatcher = new ClientCommunicator.EventDispatcher();
        /// <summary>
        /// Optional: LogToFile and LogException do nothing until SetLogger supplies a logger.
        /// </summary>
        private Logger _logger;
        private string _PortRegistryPath;
        /// <summary>
        /// Sent as the User-Agent header on every forwarded request; the constructor replaces this
        /// empty default.
        /// </summary>
        private string _userAgent = "";

        /// <summary>
        /// Stays -1 until ReadPorts finds a non-empty ApiPort value; RunService builds all three
        /// service addresses from it.
        /// </summary>
        private int _listeningPort = -1;
        private int _backupPort = -1;
        private int _restorePort = -1;

        #region EventRegions

        /// <summary>
        /// Handlers receive the arguments object and report back through its Success property,
        /// which CheckRunBackup returns.
        /// </summary>
        public delegate void CheckRunClient(ClientEventArgs e);

        public event CheckRunClient CheckRunClientEvent;

        #endregion

        public enum RequestType : int
        {
            None,
            Backup,
            Restore
        }

        public void SetLogger(Logger logger)
        {
            _logger = logger;
        }


        public void LogToFile(string message)
        {
            if (_logger != null)
                _logger.LogToFile(message);
        }


        public void LogException(string message, Exception ex)
        {
            if (_logger != null)
                _logger.LogException(message, ex);
        }


        public CommClient()
        {
            // set handlers for incoming WCF events
            _dispatcher.InvokeActionEvent += PostRequest;
            _dispatcher.GetActionEvent += GetRequest;

            try
            {
                // The product name comes from the version resource of the file at the base
                // directory joined with the domain's friendly name; any failure falls back to the
                // fixed agent string.
                var domain = AppDomain.CurrentDomain;
                var info = FileVersionInfo.GetVersionInfo(Path.Combine(domain.BaseDirectory, domain.FriendlyName));
                _userAgent = $@"{info.ProductName} Client Communicator";
            }
            catch (Exception)
            {
                _userAgent = "Service Client Communicator";
            }

            // Branding settings override the Defs names; when unbranded, the path is SOFTWARE\
            // followed by Defs.COMPANY_NAME and Defs.PRODUCT_NAME.
            var companyName = Settings.GetInstance()._brandingVars.IsBranded
                ? Settings.GetInstance()._brandingVars.CompanyName
                : Defs.COMPANY_NAME;
            var productName = Settings.GetInstance()._brandingVars.IsBranded
                ? Settings.GetInstance()._brandingVars.ProductName
                : Defs.PRODUCT_NAME;
            _PortRegistryPath = $@"SOFTWARE\{companyName}\{productName}";
        }

        /// <summary>
        /// Returns the value's text, or null when the subkey is missing or the read fails; a
        /// missing value also gives null, because ToString on it throws and the catch handles that.
        /// In system-backup mode rk is ignored and LocalMachine is read. The value name is
        /// upper-cased first.
        /// </summary>
        public static string ReadRegistery(RegistryKey rk, string Application, string KeyName)
        {
            if (Settings.GetInstance().IsSystemBackup())
                rk = Registry.LocalMachine;
            var skey = rk.OpenSubKey(Application);
            if (skey == null)
                return null;

            try
            {
                var value = skey.GetValue(KeyName.ToUpper()).ToString();
                skey.Close();
                return value;
            }
            catch (Exception)
            {
                skey.Close();
                return null;
            }
        }

        /// <summary>
        /// Returns false when the subkey can't be opened for writing or SetValue throws, and true
        /// otherwise; like ReadRegistery, it switches to LocalMachine in system-backup mode.
        /// </summary>
        public static bool WriteToRegistry(RegistryKey rk, string Path, string KeyName, string value)
        {
            if (Settings.GetInstance().IsSystemBackup())
                rk = Registry.LocalMachine;
            var writeKey = rk.OpenSubKey(Path, true);
            if (writeKey == null)
                return false;
            try
            {
                writeKey.SetValue(KeyName, value);
            }
            catch (Exception)
            {
                writeKey.Close();
                return false;
            }
            writeKey.Close();

            return true;
        }

        /// <summary>
        /// Picks LocalMachine when it holds a non-empty ApiPort; otherwise it returns CurrentUser
        /// whether or not that hive has the value, so later reads there can also come back null.
        /// </summary>
        private RegistryKey GetAPIPortRegistryKey()
        {
            if (string.IsNullOrEmpty(ReadRegistery(Registry.LocalMachine, _PortRegistryPath, "ApiPort")))
            {
                var portFromCU = ReadRegistery(Registry.CurrentUser, _PortRegistryPath, "ApiPort");
                return Registry.CurrentUser;
            }

            return Registry.LocalMachine;
        }

        /// <summary>
        /// Throws when a port value isn't numeric or the registry update fails; RunService catches
        /// this. Example: ApiPort 8080, with 8080 and 8081 answering and 8082 refusing, gives 8082,
        /// which is written back and used as the listening port.
        /// </summary>
        private void ReadPorts()
        {
            LogToFile("Reading service ports from registry");

            var apiPort = ReadRegistery(GetAPIPortRegistryKey(), _PortRegistryPath, "ApiPort");
            if (!string.IsNullOrEmpty(apiPort)) _listeningPort = Convert.ToInt32(apiPort);

            // in case some process is running on our port, take the next free port
            var port = _listeningPort;
            while (IsListening(port))
                port++;

            if (port != _listeningPort)
            {
                //update API port in registry
                if (!UpdateAPIPortInRegistry(port))
                    throw new Exception("Failed to update backup port in registry");

                _listeningPort = port;
            }

            // BackupPort is read from whichever hive currently holds ApiPort, not looked up
            // separately.
            apiPort = ReadRegistery(GetAPIPortRegistryKey(), _PortRegistryPath, "BackupPort");
            if (!string.IsNullOrEmpty(apiPort)) _backupPort = Convert.ToInt32(apiPort);

            LogToFile("Listening Port: " + _listeningPort);
            LogToFile("Backup Port: " + _backupPort);
        }

        private bool UpdateAPIPortInRegistry(int port)
        {
            return WriteToRegistry(GetAPIPortRegistryKey(), _PortRegistryPath, "ApiPort", port.ToString());
        }

        /// <summary>
        /// A completed connection to the IPv4 loopback means some process accepts on the port; a
        /// SocketException, such as a refused connection, counts as free.
        /// </summary>
        private bool IsListening(int port)
        {
            using (var socket = new TcpClient())
            {
                try
                {
                    socket.Connect(IPAddress.Loopback.ToString(), port);
                }
                catch (SocketException)
                {
                    return false;
                }

                socket.Close();
                return true;
            }
        }

        /// <summary>
        /// Returns true once the host is open, and false after logging any failure, including
        /// errors thrown by ReadPorts.
        /// </summary>
        public bool RunService()
        {
            LogToFile("Starting WCF service");
            WebServiceHost socialWcfHost = null;

            try
            {
                ReadPorts();

                // Passing an instance rather than a type makes the host serve every request with
                // this one object.
                var comm = new ClientCommunicator.ClientCommunicator(_dispatcher);
                LogToFile("ClientComm object created: " + (comm != null));

                // hook WCF service
                var localhostIP4TrayAddress = new Uri(string.Format("http://{0}:{1}/CloudBackupService", IPAddress.Loopback, _listeningPort));
                var localhostIP6TrayAddress = new Uri(string.Format("http://[{0}]:{1}/CloudBackupService", IPAddress.IPv6Loopback, _listeningPort));
                var localHostTrayAddress = new Uri(string.Format("http://localhost:{0}/CloudBackupService", _listeningPort));

                LogToFile("Initializing service host");
                socialWcfHost = new WebServiceHost(comm, localhostIP4TrayAddress);
                LogToFile("Service host initialized successfully: " + (socialWcfHost != null));

                var webHttpBinding = new WebHttpBinding();
                webHttpBinding.HostNameComparisonMode = HostNameComparisonMode.Exact;
                webHttpBinding.BypassProxyOnLocal = true;

                socialWcfHost.AddServiceEndpoint(typeof (ClientCommunicator.IClientCommunicator), webHttpBinding,
                    localhostIP4TrayAddress).Behaviors.Add(new WebHttpBehavior());
                socialWcfHost.AddServiceEndpoint(typeof (ClientCommunicator.IClientCommunicator), webHttpBinding,
                    localhostIP6TrayAddress).Behaviors.Add(new WebHttpBehavior());
                socialWcfHost.AddServiceEndpoint(typeof (ClientCommunicator.IClientCommunicator), webHttpBinding,
                    localHostTrayAddress).Behaviors.Add(new WebHttpBehavior());

                LogToFile("WebHTTPBehavior added successfully: True");

                var smb = new ServiceMetadataBehavior {HttpGetEnabled = true};
                socialWcfHost.Description.Behaviors.Add(smb);
                LogToFile("HttpGetEnabled: True");

                LogToFile("Hosting service");
                // Open binds the port; if another process took it after the ReadPorts probe, the
                // exception lands in the catch below.
                socialWcfHost.Open();
                LogToFile("Service hosted successfully");

                return true;
            }
            catch (Exception ex)
            {
                LogException("Failed hosting WCF service", ex);
                socialWcfHost = null;
            }

            return false;
        }

        /// <summary>
        /// Raises CheckRunClientEvent synchronously for the Backup client type and returns the
        /// Success value the handler set; with no subscriber it throws, which
        /// SendCommToBackupClient turns into a failed attempt.
        /// </summary>
        private bool CheckRunBackup()
        {
            if (CheckRunClientEvent == null)
                throw new Exception("Run Client event must be registered.");
            // auxiliary event arguments verify and store success of invoked task
            var e = new ClientEventArgs {Client = ClientEventArgs.ClientType.Backup};
            CheckRunClientEvent(e);

            return e.Success;
        }

        /// <summary>
        /// Never throws: any failure is logged, sets e.CommException to true and returns a message
        /// starting with "Failed processing request" in place of the reply body. The port is reread
        /// on every call, so the target follows the registry.
        /// </summary>
        private string SendCommToBackupClient(ref ClientCommunicator.WCFEventArgs e)
        {
            try
            {
                LogToFile("Forwarding request to backup client");
                var apiPort = ReadRegistery(GetAPIPortRegistryKey(), _PortRegistryPath, "BackupPort");
                if (string.IsNullOrEmpty(apiPort))
                    throw new Exception("Failed reading restore port from registry");
                _backupPort = Convert.ToInt32(apiPort);

                e.CommException = false;

                if (!CheckRunBackup())
                    throw new Exception("Failed running backup client. Check Windows Event Viewer for more information");

                HttpWebRequest httpreq = null;
                // The two fetch actions go out as GET to CloudClientFetch; every other action is a
                // POST to CloudClientInvoke, and both carry the action and format in the query
                // string.
                if (e.Action == ClientCommunicator.CommActions.GetUISettings ||
                    e.Action == ClientCommunicator.CommActions.GetBackupPlanVersion)
                {
                    httpreq =
                        (HttpWebRequest)
                            WebRequest.Create(
                                $@"http://127.0.0.1:{_backupPort}/CloudBackupService/CloudClientFetch?action={e.Action.ToString()}&format={
                                        e.MessageFormat.ToString()
                                    }");
                    httpreq.Method = "Get";
                    httpreq.UserAgent = _userAgent;
                }
                else
                {
                    httpreq =
                        (HttpWebRequest)
                            WebRequest.Create(
                                $@"http://127.0.0.1:{_backupPort}/CloudBackupService/CloudClientInvoke?action={e.Action.ToString()}&format={
                                        e.MessageFormat.ToString()
                                    }");
                    httpreq.Method = "POST";
                    // Zero is kept when there is no request text, so the POST still declares an
                    // empty body; otherwise it becomes the UTF-8 byte count, for example 3 for
                    // "abc".
                    httpreq.ContentLength = 0;
                    httpreq.UserAgent = _userAgent;
                    httpreq.ContentType = "application/x-www-form-urlencoded";
                    if (!string.IsNullOrEmpty(e.Request))
                    {
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(e.Request);
                        httpreq.ContentLength = bytes.Length;

                        // fill in data
                        var newStream = httpreq.GetRequestStream();
                        newStream.Write(bytes, 0, bytes.Length);
                        newStream.Close();
                    }
                }
                // 3,600,000 ms is one hour, allowed for the backup client to answer.
                httpreq.Timeout = 3600000;
                using (var webResponse = httpreq.GetResponse())
                {
                    using (var responseStream = webResponse.GetResponseStream())
                    {
                        using (var responseReader = new StreamReader(responseStream))
                        {
                            LogToFile("Request forwarded successfully");
                            return responseReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("Failed to forward message to backup client.", ex);
                e.CommException = true;
                return "Failed processing request: " + ex.Message;
            }
        }

        /// <summary>
        ///     Sends a request to Restore/Backup client
        /// </summary>
        private string SendCommToBackupClientWithRetries(ClientCommunicator.WCFEventArgs e, int Retries = 5)
        {
            // Counts retries, not attempts: with the default of 5, the condition is checked at 0
            // through 5, giving up to six calls, while 0 gives a single call. Every failed call,
            // the last included, is followed by a 5-second sleep, so six failures spend about 30
            // seconds sleeping.
            var retries = 0;
            var response = "";
            do
            {
                // Passing e by ref lets the loop condition see the CommException flag that the
                // call sets.
                response = SendCommToBackupClient(ref e);
                if (e.CommException)
                    System.Threading.Thread.Sleep(5000);
            } while (retries++ < Retries && e.CommException);

            return response;
        }

        // redirect request from Service Comm to Backup Comm
        private void GetRequest(ClientCommunicator.WCFEventArgs e)
        {
            // Only the two fetch actions are forwarded here; for any other action e.Response is
            // left as it was.
            switch (e.Action)
            {
                case ClientCommunicator.CommActions.GetUISettings:
                case ClientCommunicator.CommActions.GetBackupPlanVersion:
                    e.Response = SendCommToBackupClientWithRetries(e);
                    break;

                default:
                    break;
            }
        }

        // redirect request from Service Comm to Backup Comm
        private void PostRequest(ClientCommunicator.WCFEventArgs e)
        {
            // The two fetch actions aren't forwarded from this handler; every other action is, and
            // PING gets one attempt with no retries.
            switch (e.Action)
            {
                case ClientCommunicator.CommActions.GetUISettings:
                case ClientCommunicator.CommActions.GetBackupPlanVersion:
                    break;

                default:
                    e.Response = SendCommToBackupClientWithRetries(e, e.Action == ClientCommunicator.CommActions.PING ? 0 : 5);
                    break;
            }
        }
    }
}
