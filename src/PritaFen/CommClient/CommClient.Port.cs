// Piece of CommClient (missing from the first commit): tells PritaFen's start whether the backup client answers
// on its port before a request is forwarded to it.
namespace PritaFen.CommClient
{
    internal partial class CommClient
    {
        public bool IsBackupClientListening()
        {
            return IsListening(_backupPort);
        }
    }
}
