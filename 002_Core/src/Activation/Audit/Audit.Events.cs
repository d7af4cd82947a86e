using LanreNor;

namespace Dalvonia
{
    public partial class Audit
    {
        /// <summary>The audit entry was stored (the server's answer, as OnlineHandlerActionCompleteEvent has it).</summary>
        public event SharedEvents.ActionCompeleteDelegate ActionCompelete;

        /// <summary>The audit entry was refused or not sent (the error code, as OnlineHandlerErrorEvent has it).</summary>
        public event SharedEvents.ActionErrorDelegate ActionError;

        public Audit()
        {
            OnlineHandlerActionCompleteEvent += sXMLResponse => { if (ActionCompelete != null) ActionCompelete(DalvoniaErrorCodes.Success, null); };
            OnlineHandlerErrorEvent += (enumErrorCode, sXMLResponse) => { if (ActionError != null) ActionError(enumErrorCode, null); };
        }
    }
}
