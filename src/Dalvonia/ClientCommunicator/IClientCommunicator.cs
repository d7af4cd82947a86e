/*
 * Declares the WCF web contract: GET CloudClientFetch and POST CloudClientInvoke. Both take action
 * and format from the query string and return a raw stream, and the POST body arrives unwrapped as
 * a stream.
 */
namespace ClientCommunicator
{
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Web;

    [ServiceContract]
    public interface IClientCommunicator
    {
        [OperationContract]
        [WebGet(UriTemplate = "/CloudClientFetch?action={action}&format={format}")]
        Stream CloudClientFetch(string action, string format);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/CloudClientInvoke?action={action}&format={format}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream CloudClientInvoke(string action, string format, Stream pStream);
    }
}
