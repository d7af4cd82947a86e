using System.Collections.Generic;
using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The audit call's end as SQLBackupManager listens to it: the server's answer or its error.
    /// </summary>
    public partial class Audit
    {
        public event SharedEvents.ActionCompeleteDelegate ActionCompelete;
        public event SharedEvents.ActionCompeleteDelegate ActionError;

        public Audit()
        {
            OnlineHandlerActionCompleteEvent += (sXMLResponse) => ActionCompelete?.Invoke(DalvoniaErrorCodes.NoERROR, new Dictionary<string, string>() { { "Response", sXMLResponse } });
            OnlineHandlerErrorEvent += (errorCode, sXMLResponse) => ActionError?.Invoke(errorCode, new Dictionary<string, string>() { { "Response", sXMLResponse } });
        }
    }
}
