/*
 * Relays a request to any subscribed handlers: InvokeRequest raises InvokeActionEvent and
 * GetRequest raises GetActionEvent. With no subscriber nothing runs and the args stay unchanged.
 */
namespace ClientCommunicator
{
    public class EventDispatcher
    {
        public delegate void DispatchRequestDelegate(WCFEventArgs e);

        public event DispatchRequestDelegate InvokeActionEvent;
        public event DispatchRequestDelegate GetActionEvent;

        public void InvokeRequest(WCFEventArgs e)
        {
            if (this.InvokeActionEvent != null)
            {
                this.InvokeActionEvent(e);
            }
        }

        public void GetRequest(WCFEventArgs e)
        {
            if (this.GetActionEvent != null)
            {
                this.GetActionEvent(e);
            }
        }
    }
}
