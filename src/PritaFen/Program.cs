// PritaFen.exe's start (missing from the first commit): hosts the local API through CommClient and starts the
// backup client (QuavaNix.exe beside it) when a request must be forwarded and its port does not answer.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using CSWindowsServiceRecoveryProperty;
using JalteTra;
using PritaFen.CommClient;

[assembly: InternalsVisibleTo("Dalvonia.Tests")]

namespace PritaFen
{
    internal static class Program
    {
        private static CommClient.CommClient _client;

        private static int Main()
        {
            var logPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), "PritaFen.txt");
            _client = new CommClient.CommClient();
            _client.SetLogger(new Logger("PritaFen", new LogSettings(true, LogActionType.Info, logPath, false)));
            _client.CheckRunClientEvent += CheckRunClient;
            if (!_client.RunService())
                return 1;

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void CheckRunClient(ClientEventArgs e)
        {
            if (!_client.IsBackupClientListening())
            {
                _client.LogToFile("Backup client not answering, starting QuavaNix.exe");
                var quavaNix = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuavaNix.exe");
                // as the service it is, in the active user's session; where no session is found (as under Mono), directly
                var sessions = SessionInfo.SessionInfo.GetSessions().FindAll(s => s.state == CommonWin32.WTS_CONNECTSTATE_CLASS.WTSActive);
                if (sessions.Count == 0 || !SessionInfo.SessionInfo.RunProcessInSession(quavaNix, string.Empty, sessions[0].sessionID))
                    Process.Start(new ProcessStartInfo(quavaNix) { UseShellExecute = false });
                for (var i = 0; i < 60 && !_client.IsBackupClientListening(); i++)
                    Thread.Sleep(1000);
            }

            e.Success = _client.IsBackupClientListening();
        }
    }
}
