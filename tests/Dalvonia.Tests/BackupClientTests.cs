// QuavaNix.exe (built before the tests, see Dalvonia.Tests.csproj) hosts its backup end here on a free port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Microsoft.Win32.TaskScheduler;
using QuavaNix;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>Requests to the backup end QuavaNixMain hosts reach the class that does the job and its answer comes back.</summary>
    public class BackupClientTests
    {
        private static readonly int Port = HostOnFreePort();

        private static int HostOnFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // hosted with no backup started: the engine's backup loop, on a pool thread, would hold up the test domain's unload
            var settings = Settings.GetInstance();
            var state = settings._State;
            settings._State = Settings.ActivationState.Free;
            QuavaNixMain.HostBackupClient(port);
            settings._State = state;
            return port;
        }

        // As CommClient forwards a request: a POST with a body and a Content-Type.
        private static XmlDocument Invoke(string action, string body)
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            var answer = client.UploadString("http://127.0.0.1:" + Port + "/CloudBackupService/CloudClientInvoke?action=" + action + "&format=XML", body);
            var doc = new XmlDocument();
            doc.LoadXml(answer);
            return doc;
        }

        // The API's activation sends the account token as the account's e-mail and password.
        private const string Token = "account-token@example.com";

        private static string Code(XmlDocument answer)
        {
            return answer.SelectSingleNode("root/error_code").InnerText;
        }

        private static XmlDocument Activate(TestServer server, string token)
        {
            File.WriteAllText(Path.Combine(server.DataFolder, "accounts.xml"), "<Accounts><Account Email=\"" + Token + "\" Password=\"" + Token + "\" /></Accounts>");
            return Invoke("Activate", "<root><activate><account_token>" + token + "</account_token><device_token>device-1</device_token></activate></root>");
        }

        private static string StartBackupNow()
        {
            string code;
            for (int i = 0; (code = Code(Invoke("StartBackupNow", "<root />"))) == "2026" && i < 100; i++)
                System.Threading.Thread.Sleep(200);
            return code;
        }

        // The backup an activation started is stopped and the client left as hosted, with no backup to start: else a later
        // request that starts a stopped backup (UpdateFilters) starts one that reloads the settings while the next test points
        // them at its server, and that the test domain's unload waits for.
        private static void StopAsHosted()
        {
            Invoke("StopBackup", "<root />");
            Settings.GetInstance()._State = Settings.ActivationState.Free;
        }

        // An account with no policy (its data selection comes later): once activated the backup starts (StartBackupNow no
        // longer answers 2026); an account token the server doesn't know is refused with its code.
        [Fact]
        public void ActivateThroughTheApiActivatesThisMachineAndStartsTheBackup()
        {
            using (TestServer server = new TestServer(Token, Token))
            {
                Assert.Equal("2006", Code(Activate(server, "unknown@example.com")));

                Assert.Equal("0", Code(Activate(server, Token)));

                try
                {
                    Assert.NotNull(server.Index().SelectSingleNode("Index/Machine[@Email='" + Token + "' and @Status='0']"));
                    Assert.Equal("0", StartBackupNow());
                }
                finally
                {
                    StopAsHosted();
                }
            }
        }

        // The stop reset what a run waits for: StartBackupNow after it starts the backup anew (it hung).
        [Fact]
        public void StartBackupNowAfterStopBackupStartsTheBackupAgain()
        {
            using (TestServer server = new TestServer(Token, Token))
            {
                try
                {
                    Assert.Equal("0", Code(Activate(server, Token)));
                    Assert.Equal("0", StartBackupNow());
                    Assert.Equal("0", Code(Invoke("StopBackup", "<root />")));
                    Assert.Equal("Aborted", Invoke("GetStatus", "<root />").SelectSingleNode("root/status").InnerText);

                    Assert.Equal("0", StartBackupNow());

                    Assert.NotEqual("Aborted", Invoke("GetStatus", "<root />").SelectSingleNode("root/status").InnerText);
                }
                finally
                {
                    StopAsHosted();
                }
            }
        }

        [Fact]
        public void GetStatusAnswersTheBackupManagersStatus()
        {
            var status = Invoke("GetStatus", "<root />").SelectSingleNode("root/status").InnerText;

            Assert.True(Enum.IsDefined(typeof(BackupManagerStatus), status));
        }

        [Fact]
        public void UpdateFiltersSavesTheFiltersTheBackupUses()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            var answer = Invoke("UpdateFilters", "<root><filters><filter path=\"" + path + "\" mask=\"*.tmp\" masktype=\"2\" /></filters></root>");

            Assert.Equal("0", answer.SelectSingleNode("root/error_code").InnerText);
            var filters = new XmlDocument();
            filters.Load(Settings.GetInstance()._DalvoniaPaths.FiltersPath);
            Assert.NotNull(filters.SelectSingleNode("Filters/Filter[@Path='" + path + "' and @Mask='*.tmp' and @MaskType='2']"));
        }

        // An instant folder stays instant: in the policy (item, not itemCS) and in the Data.xml generated from it.
        [Fact]
        public void UpdateDataSelectionKeepsAnInstantFolderInstant()
        {
            var settings = Settings.GetInstance();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            if (!File.Exists(settings._DalvoniaPaths.PolicyXMLPath)) // as an activated machine holds it
                File.WriteAllText(settings._DalvoniaPaths.PolicyXMLPath, "<Policy />");

            var answer = Invoke("UpdateDataSelection", "<root><data><paths><item path=\"" + path + "\" folder=\"1\" /></paths></data></root>");

            Assert.Equal("0", answer.SelectSingleNode("root/error_code").InnerText);
            var policy = new XmlDocument();
            policy.Load(settings._DalvoniaPaths.PolicyXMLPath);
            Assert.NotNull(policy.SelectSingleNode("Policy/Data/CustomItems/item[starts-with(., '" + path + "')]"));
            Assert.Null(policy.SelectSingleNode("Policy/Data/CustomItems/itemCS"));
            var data = new XmlDocument();
            data.Load(settings._DalvoniaPaths.DataXMLPath);
            Assert.Null(data.SelectSingleNode("//*[@IsColdStorage='1']"));
        }

        [Fact]
        public void UpdateSettingsWithAScheduleRegistersTheBackupTask()
        {
            var settings = Settings.GetInstance();
            var name = settings.GetValue("AppConfig:WindowsStartBackupSchedulerTaskName", Settings.SettingsType.String).ToString();
            File.Delete(settings._DalvoniaPaths.InvisibleClientSettingsPath); // else the same settings as saved are not applied again
            try
            {
                // every Monday, Wednesday and Friday at 21:00, no end time
                var answer = Invoke("UpdateSettings", "<root><settings><enable_backup_interval>0</enable_backup_interval><schedule_start_time>1260</schedule_start_time><schedule_end_time>-1</schedule_end_time><schedule_days>42</schedule_days></settings></root>");

                Assert.Equal("0", answer.SelectSingleNode("root/error_code").InnerText);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                var task = new TaskService().GetTask(name);
                var trigger = (WeeklyTrigger)Assert.Single(task.Definition.Triggers);
                Assert.Equal(DaysOfTheWeek.Monday | DaysOfTheWeek.Wednesday | DaysOfTheWeek.Friday, trigger.DaysOfWeek);
                Assert.Equal(DateTime.Today.AddHours(21), trigger.StartBoundary);
                Assert.Equal("-Backup", Assert.Single(task.Definition.Actions).Arguments);
                Assert.NotNull(Invoke("GetStatus", "<root />").SelectSingleNode("root/status"));
            }
            finally
            {
                Invoke("UpdateSettings", "<root><settings><enable_backup_interval>1</enable_backup_interval></settings></root>");
            }
        }

        [Fact]
        public void SetNetworkCredentialsKeepsThemEncrypted()
        {
            var answer = Invoke("SetNetworkCredentials", "<root><credentials><drive uri=\"\\\\nas\\backup\" username=\"u\" password=\"p\" domain=\"d\" /></credentials></root>");

            Assert.Equal("0", answer.SelectSingleNode("root/error_code").InnerText);
            var saved = "";
            Assert.True(Settings.LoadSecureFile(Settings.GetInstance()._DalvoniaPaths.NetworkCredsFile, Settings.GetInstance()._MK, ref saved));
            Assert.Contains("uri=\"\\\\nas\\backup\"", saved);
        }
    }
}
