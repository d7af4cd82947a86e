using System;

namespace PritaFen.CommClient
{
    public class ClientEventArgs : EventArgs
    {
        public enum ClientType
        {
            Backup,
            Restore
        }

        public bool Success { get; set; }
        public ClientType Client { get; set; }

    }
}
