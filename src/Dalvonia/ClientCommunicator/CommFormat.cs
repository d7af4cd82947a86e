/*
 * Message formats a request can name; XML is the default.
 */
namespace ClientCommunicator
{
    public enum CommFormat
    {
        XML,
        JSON
    }
}
