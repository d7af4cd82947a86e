using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Dalvonia.CommonTypes;
using JalteTra;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>The tests that point the one Settings instance at a server of their own run one after the other.</summary>
    [CollectionDefinition(TestServer.Collection)]
    public class TestServerCollection
    {
    }

    /// <summary>
    /// bin/DalvoniaServer.exe started on a free 127.0.0.1 port with a data folder of its own holding one account;
    /// the client's settings point at it.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public const string Collection = "DalvoniaServer";
        public readonly string Url, DataFolder;
        private readonly Process _process;

        public TestServer(string email, string password, string filters = "")
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "dalv-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, "accounts.xml"),
                "<Accounts><Account Email=\"" + email + "\" Password=\"" + password + "\"><Policy><Settings><EnableLog>1</EnableLog></Settings>" + filters + "</Policy></Account></Accounts>");
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoniaServer.exe") + "\" " + port + " \"" + DataFolder + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            _process.StandardOutput.ReadLine(); // "listening on ..."
            Settings settings = Settings.GetInstance();
            settings._Configurations.OnlineServiceURL = Url;
            settings._Configurations.TempServiceURL = string.Empty;
            settings.SaveConfig(); // a policy applied (Policy.ApplyPolicy) reloads the settings from config.xml
            foreach (ServerInfo server in settings.Servers.Values)
                server.ServerURL = Url; // the servers an activation asks for the account's server URL
            if (CoreStaticMembers.oSettings == null)
            {
                CoreStaticMembers.oSettings = new GlobalSettings();
                CoreStaticMembers.oSettings.nLoadGlobalSettings("AccountJobsLog.txt");
                CoreStaticMembers.ologger = new Logger("AccountJobs", CoreStaticMembers.oSettings.logSettings);
            }
        }

        public XmlDocument Index()
        {
            XmlDocument index = new XmlDocument();
            index.Load(Path.Combine(DataFolder, "index.xml"));
            return index;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
