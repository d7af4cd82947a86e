using System;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;
using LanreNor;
using Dalvonia.OnlineHandler;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// The account jobs through the engine's handlers against bin/DalvoniaServer.exe, started for each test on a free
    /// 127.0.0.1 port with a data folder of its own holding one account; the client reaches it through its settings.
    /// </summary>
    [Collection(TestServer.Collection)]
    public class AccountJobsTests
    {
        private const string Email = "owner@example.com", Password = "secret";

        /// <summary>Sends the handler's request and returns its answer (complete event) or its error code (error event).</summary>
        private static XmlDocument Run(OnlineHandlerBase handler, MachineInfo machine, out DalvoniaErrorCodes error)
        {
            XmlDocument answer = null;
            DalvoniaErrorCodes code = DalvoniaErrorCodes.Success;
            handler.OnlineHandlerActionCompleteEvent += x => { answer = new XmlDocument(); answer.LoadXml(x); };
            handler.OnlineHandlerErrorEvent += (c, m) => code = c;
            handler.OnlineHandlerActionProgressEvent += p => { };
            handler.vSendOnlineHandlerRequest(machine);
            error = code;
            return answer;
        }

        private static XmlDocument Run(OnlineHandlerBase handler, MachineInfo machine)
        {
            DalvoniaErrorCodes error;
            XmlDocument answer = Run(handler, machine, out error);
            Assert.Equal(DalvoniaErrorCodes.Success, error);
            Assert.Equal("0", answer.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
            return answer;
        }

        private static MachineInfo Machine(string email, string password, string guid)
        {
            return new MachineInfo { AccountEmail = email, AccountPassWord = password, MachineGUID = guid };
        }

        [Fact]
        public void FirstRunActivatesThisMachineThenGetsPolicyAndUserInfo()
        {
            using (TestServer server = new TestServer(Email, Password))
            {
                string onlineSetup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlinesetup.xml");
                string settingsFile = Path.Combine(server.DataFolder, "OnlineSettings.xml");
                string root = CoreStaticMembers.oSettings.AppDataRootPath;
                string[] written = { "creation_lock", "GroupPolicy_lock", "GetUserInfo_lock", "UserInfo.xml" };
                foreach (string name in written)
                    File.Delete(Path.Combine(root, name));
                File.Delete(CoreStaticMembers.oSettings.PolicyXMLFilePath);
                File.WriteAllText(onlineSetup, "<OnlineSetup><Email>" + Email + "</Email><Password>" + Password + "</Password></OnlineSetup>");
                File.WriteAllText(settingsFile, "<OnlineApi><Action type=\"Settings\"><Client Name=\"XSPManager\"><Username /><Password /><GUID /><MachineName /><SystemAccount /></Client></Action></OnlineApi>");
                CoreStaticMembers.oSettings.SettingsFilePath = settingsFile;
                try
                {
                    FirstRunHandler.FirstRunHandler firstRun = new FirstRunHandler.FirstRunHandler(onlineSetup);
                    firstRun.ologger = CoreStaticMembers.ologger;
                    string messages = "";
                    firstRun.SendMessageEvent += m => messages += m + "|";

                    Assert.True(firstRun.bActivateUserMachine(), messages);
                    Assert.True(firstRun.bGetGroupPolicy());
                    Assert.True(firstRun.bGetUserInfo());

                    Assert.Equal("Activation Succeded ... |GetGroupPolicy Succeeded ...|Getuserinfo Succeded ... |", messages);
                    MachineInfo saved = new MachineInfo();
                    Assert.True(saved.bloadMachineInfoFromDisk());
                    XmlElement listed = (XmlElement)server.Index().SelectSingleNode("Index/Machine");
                    Assert.Equal(Email, listed.GetAttribute("Email"));
                    Assert.Equal(saved.MachineGUID, listed.GetAttribute("GUID"));
                    XmlDocument policy = new XmlDocument();
                    policy.Load(CoreStaticMembers.oSettings.PolicyXMLFilePath);
                    Assert.Equal("1", policy.SelectSingleNode("Policy/Settings/EnableLog").InnerText);
                    XmlDocument userInfo = new XmlDocument();
                    userInfo.Load(Path.Combine(root, "UserInfo.xml"));
                    Assert.Equal(Email, userInfo.SelectSingleNode("root/User/Email").InnerText);
                    XmlDocument onlineSettings = new XmlDocument();
                    onlineSettings.Load(settingsFile);
                    Assert.Equal(Email, onlineSettings.SelectSingleNode("OnlineApi/Action/Client/Username").InnerText);
                    Assert.Equal(saved.MachineGUID, onlineSettings.SelectSingleNode("OnlineApi/Action/Client/GUID").InnerText);
                }
                finally
                {
                    File.Delete(onlineSetup);
                    foreach (string name in written)
                        File.Delete(Path.Combine(root, name));
                }
            }
        }

        // A policy with no <Settings> (as an account's policy may come): its settings are taken from the local ones and its
        // filters are still applied.
        [Fact]
        public void APolicyWithoutSettingsIsStillApplied()
        {
            if (CoreStaticMembers.ologger == null)
                CoreStaticMembers.ologger = new JalteTra.Logger("AccountJobs", new JalteTra.LogSettings());
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            XmlDocument policy = new XmlDocument();
            policy.LoadXml("<Policy><Filters><Filter Path=\"" + dir + "\" Type=\"1\" MaskType=\"2\" Mask=\"*.tmp\" /></Filters></Policy>");

            Assert.True(new Policy().ApplyPolicy(policy));

            XmlDocument filters = new XmlDocument();
            filters.Load(Settings.GetInstance()._DalvoniaPaths.FiltersPath);
            Assert.NotNull(filters.SelectSingleNode("Filters/Filter[starts-with(@Path, '" + dir + "')]"));
        }

        [Fact]
        public void SignupThenAccountAndMachineCalls()
        {
            using (TestServer server = new TestServer(Email, Password))
            {
                MachineInfo machine = Machine("new@example.com", "pw1", "A2MACHINE1");
                Run(new Signup(), machine);
                Assert.NotNull(server.Index().SelectSingleNode("Index/Machine[@GUID='A2MACHINE1' and @Email='new@example.com' and @Status='0']"));

                Settings settings = Settings.GetInstance();
                GetServerURL url = new GetServerURL();
                url.SetSettings(settings);
                Assert.Equal(server.Url, Run(url, machine).SelectSingleNode("OnlineApi/Response/Message/Region/ServerURL").InnerText);
                GetServerURLFromIP urlFromIP = new GetServerURLFromIP();
                urlFromIP.SetSettings(settings);
                Assert.Equal(server.Url, Run(urlFromIP, machine).SelectSingleNode("OnlineApi/Response/Message/Region/ServerURL").InnerText);

                ChangeEmail change = new ChangeEmail();
                change.SetSettings(settings);
                change.SetNewEmail("renamed@example.com");
                Run(change, machine);
                machine.AccountEmail = "renamed@example.com";
                ResendAuthenticationEmail resend = new ResendAuthenticationEmail();
                resend.SetSettings(settings);
                Run(resend, machine);

                ListMachines list = new ListMachines();
                list.SetSettings(settings);
                Assert.Equal("A2MACHINE1", ((XmlElement)Run(list, machine).SelectSingleNode("OnlineApi/Response/Message/Machines/Machine")).GetAttribute("GUID"));
                Assert.Equal("0", Run(new GetUserFlags(), machine).SelectSingleNode("OnlineApi/Response/Message/Flags").InnerText);
                GetUserMachinesInfo info = new GetUserMachinesInfo();
                info.SetSettings(settings);
                Assert.Equal("renamed@example.com", Run(info, machine).SelectSingleNode("OnlineApi/Response/Message/root/User/Email").InnerText);
                Run(new IsMachineAlive(), machine);
                Audit audit = new Audit { ActionType = AuditActionTypes.ActionType.ActivateUser };
                audit.SetSettings(settings);
                Run(audit, machine);

                Run(new ArchiveMachine(), machine);
                Assert.NotNull(server.Index().SelectSingleNode("Index/Machine[@GUID='A2MACHINE1' and @Status='2']"));
                Run(new MigrateMachine { OldMachineGUID = "A2MACHINE1" }, Machine("renamed@example.com", "pw1", "A2MACHINE2"));
                Assert.NotNull(server.Index().SelectSingleNode("Index/Machine[@GUID='A2MACHINE2' and @Email='renamed@example.com']"));
            }
        }

        [Fact]
        public void WrongPasswordIsRefusedThroughTheHandlersErrorPath()
        {
            using (TestServer server = new TestServer(Email, Password))
            {
                ActivationManager activation = new ActivationManager();
                DalvoniaErrorCodes? refused = null;
                activation._actionComplete += (c, p) => Assert.True(false, "signed in with a wrong password");
                activation._actionError += (c, p) => refused = c;
                activation.ListMachines(Email, "wrong");
                Assert.Equal(DalvoniaErrorCodes.ACCOUNT_INCORRECT, refused);
                Assert.False(File.Exists(Path.Combine(server.DataFolder, "index.xml")));
            }
        }
    }
}
