namespace Dalvonia
{
    /// <summary>
    /// A process to start in a user's session: its path and arguments, the session and the account it runs as.
    /// </summary>
    public class DalvoniaProcessInfo
    {
        public string processPath;
        public string processArgs;
        public int SessionID;
        public string sessionUsername;
        public string sessionDomain;
        public string sessionPassword;
        public string sessionSID;
    }
}
