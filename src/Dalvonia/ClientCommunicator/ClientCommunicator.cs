/*
 * Serves two WCF web endpoints, a GET fetch and a POST invoke. Each turns a query-string action
 * and format into a WCFEventArgs and hands it to an EventDispatcher, whose handlers fill in
 * Response. The service keeps one shared instance, so the version and server name read once in the
 * constructor go out as headers on every reply. Requests are logged with credentials and auth
 * headers masked. A failure becomes a reply whose body is the exception message.
 */
namespace ClientCommunicator
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.Text;

    /// <summary>
    /// With one instance and single concurrency, calls run one at a time, so a slow handler delays
    /// every later request.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    [DataContract(Namespace = "")]
    public class ClientCommunicator : IClientCommunicator
    {
        #region "Member Variables"

        private string _version;
        private string _serverName;

        /// <summary>
        /// Null when the parameterless constructor is used; both endpoints then skip dispatching.
        /// </summary>
        private readonly EventDispatcher _dispatcher;

        #endregion

        #region "Constructors"

        public ClientCommunicator(EventDispatcher w)
        {
            ClientCommLog.GetInstance().LogInfo("Client Comm Ctor begin");
            this._dispatcher = w;
            try
            {
                var appDomain = AppDomain.CurrentDomain;
                var exeFullName = Path.Combine(appDomain.BaseDirectory, appDomain.FriendlyName);
                var vInfo = FileVersionInfo.GetVersionInfo(exeFullName);
                this._serverName = string.Format("{0} Client Communicator", vInfo.ProductName);
                this._version = "v" + vInfo.FileVersion;
                ClientCommLog.GetInstance().LogInfo(string.Format("Server Name: {0} -- Version: {1}", this._serverName, this._version));
            }
            catch (System.Exception ex)
            {
                // Missing or unreadable version info leaves both values empty instead of failing
                // construction.
                ClientCommLog.GetInstance().LogException("Failed executing clientcomm ctor", ex);
                this._serverName = "";
                this._version = "";
            }

            ClientCommLog.GetInstance().LogInfo("Client Comm Ctor end");
        }

        /// <summary>
        /// Leaves the version, server name and dispatcher null.
        /// </summary>
        public ClientCommunicator()
        {
        }

        #endregion

        #region "IClientCommunicatior Implementation"

        public Stream CloudClientFetch(string action, string format)
        {
            ClientCommLog.GetInstance().LogInfo("GET request received -- Action: " + action);
            var response = "";
            try
            {
                // Check if context is null
                var context = WebOperationContext.Current;
                // Outside a web HTTP call there is no context, and throwing here routes the
                // message text into the reply body through the catch below.
                if (context == null)
                {
                    throw new System.Exception("No valid operation context found");
                }

                context.OutgoingResponse.Headers.Add("ApiVersion", this._version);
                context.OutgoingResponse.Headers.Add("Server", this._serverName);
                // An unknown action or format makes Enum.Parse throw before dispatch, so the
                // caller gets the parse error message as the body.
                var e = new WCFEventArgs { Action = CommActionsTranslator.TranslateAction(action), MessageFormat = CommFormatTranslator.TranslateFormat(format), RequestHeaders = context.IncomingRequest.Headers };

                ClientCommLog.GetInstance().LogInfo("Dispatching GET request to client. Action: " + action);

                // Creating header string
                var headers = new StringBuilder();
                // Headers are walked by index because one key can hold several values. Each value
                // gets its own line, and Authorization, Proxy-Authorization and Cookie values are
                // logged as <hidden>.
                for (int i = 0; i < e.RequestHeaders.Count; ++i)
                {
                    var header = e.RequestHeaders.GetKey(i);
                    foreach (var value in e.RequestHeaders.GetValues(i))
                    {
                        headers.AppendLine(string.Format("\t{0}: {1}", header, IsSensitiveHeader(header) ? "<hidden>" : value));
                    }
                }

                ClientCommLog.GetInstance().LogInfo("GET request headers:\n" + headers.ToString());
                if (this._dispatcher != null)
                {
                    this._dispatcher.GetRequest(e);
                }

                ClientCommLog.GetInstance().LogInfo("Get Request dispatched. Action: " + action);
                response = e.Response;
            }
            catch (System.Exception ex)
            {
                // Errors are reported in the body with no status code set here, not as a WCF
                // fault.
                response = ex.Message;
                ClientCommLog.GetInstance().LogException("Failed processing GET request. Action: " + action, ex);
            }

            ClientCommLog.GetInstance().LogInfo(string.Format("GET response received.\n{{\nAction: {0},\nBody: {1}\n}}", action, response));
            return new MemoryStream(Encoding.UTF8.GetBytes(response));
        }

        /// <summary>
        /// Same flow as the GET path, but the raw body is passed as e.Request and dispatched
        /// through InvokeActionEvent.
        /// </summary>
        public Stream CloudClientInvoke(string action, string format, Stream pStream)
        {
            ClientCommLog.GetInstance().LogInfo("POST request received. Action: " + action);
            var response = "";
            try
            {
                // Check if context is null
                var context = WebOperationContext.Current;
                if (context == null)
                {
                    throw new System.Exception("No valid operation context found");
                }

                // Adding response headers
                context.OutgoingResponse.Headers.Add("ApiVersion", this._version);
                context.OutgoingResponse.Headers.Add("Server", this._serverName);

                // Reading request body if present
                var requestBody = "";
                // The stream is read only when the message has content, so an empty POST passes an
                // empty Request string.
                if (!OperationContext.Current.RequestContext.RequestMessage.IsEmpty)
                {
                    requestBody = new StreamReader(pStream, Encoding.UTF8).ReadToEnd();
                }

                // SetNetworkCredentials bodies carry credentials, so the log shows <hidden> while
                // the handler still receives the real body.
                var loggedBody = IsCredentialsAction(action) ? "<hidden>" : requestBody;
                ClientCommLog.GetInstance().LogInfo(string.Format("Finished reading body for POST request.\n{{\nAction: {0},\nBody: {1}\n}}", action, loggedBody));
                var e = new WCFEventArgs { Action = CommActionsTranslator.TranslateAction(action), MessageFormat = CommFormatTranslator.TranslateFormat(format), Request = requestBody, RequestHeaders = context.IncomingRequest.Headers };

                ClientCommLog.GetInstance().LogInfo("Dispatching POST request to client. Action: " + action);
                if (this._dispatcher != null)
                {
                    this._dispatcher.InvokeRequest(e);
                }

                ClientCommLog.GetInstance().LogInfo("Post request dispatched. Action: " + action);
                response = e.Response;
                ClientCommLog.GetInstance().LogInfo(string.Format("POST response received.\n{{\nAction: {0},\nBody: {1}\n}}", action, response));
            }
            catch (System.Exception ex)
            {
                ClientCommLog.GetInstance().LogException("Failed processing POST request. Action: " + action, ex);
                response = ex.Message;
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(response));
        }

        #endregion

        private static bool IsCredentialsAction(string action)
        {
            // Trims and ignores case, so " setnetworkcredentials " matches; null never does.
            return action != null && string.Equals(action.Trim(), CommActions.SetNetworkCredentials.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSensitiveHeader(string header)
        {
            // Matches whole names only, case-insensitively; a header such as X-Authorization is
            // not masked.
            return header != null && (string.Equals(header, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "Cookie", StringComparison.OrdinalIgnoreCase));
        }
    }
}
