using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using ClientCommunicator;
using Microsoft.Win32;
using Xunit;

namespace Dalvonia.Tests
{
    public class LocalApiTests
    {
        // The backup client registers a new port after PritaFen started: the request must still reach it and its
        // answer come back (CommClient re-reads BackupPort before forwarding).
        [Fact]
        public void ApiRequestReachesTheBackupClientOnItsCurrentPortAndTheAnswerComesBack()
        {
            int apiPort = FreePort(), backupPort = FreePort();
            var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Zenmevio\Dalvonia");
            key.SetValue("APIPORT", apiPort.ToString());
            key.SetValue("BACKUPPORT", FreePort().ToString());
            key.Flush();

            var dispatcher = new EventDispatcher();
            dispatcher.GetActionEvent += e => e.Response = "<Backup>" + e.Action + "</Backup>";
            var address = new Uri("http://127.0.0.1:" + backupPort + "/CloudBackupService");
            var backupClient = new WebServiceHost(new ClientCommunicator.ClientCommunicator(dispatcher), address);
            backupClient.AddServiceEndpoint(typeof(IClientCommunicator), new WebHttpBinding(), address);
            backupClient.Open();

            var pritaFen = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PritaFen.exe")) { UseShellExecute = false });
            try
            {
                for (var i = 0; i < 100 && !IsListening(apiPort); i++)
                    Thread.Sleep(200);
                key.SetValue("BACKUPPORT", backupPort.ToString());
                key.Flush();

                var answer = new WebClient().DownloadString("http://127.0.0.1:" + apiPort + "/CloudBackupService/CloudClientFetch?action=GetUISettings&format=XML");

                Assert.Equal("<Backup>GetUISettings</Backup>", answer);
            }
            finally
            {
                if (!pritaFen.HasExited)
                    pritaFen.Kill();
                backupClient.Close();
                key.DeleteValue("APIPORT");
                key.DeleteValue("BACKUPPORT");
                key.Close();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool IsListening(int port)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }
}
