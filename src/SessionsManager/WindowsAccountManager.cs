using System.Security.Principal;

namespace Dalvonia
{
    /// <summary>
    /// Windows accounts: the SID of an account name (user, user@domain or domain\user).
    /// </summary>
    public static class WindowsAccountManager
    {
        public static string GetAccountSid(string accountName)
        {
            NTAccount account = new NTAccount(accountName);
            return ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
        }
    }
}
