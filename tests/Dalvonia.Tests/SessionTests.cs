using System;
using System.IO;
using PritaFen;
using PritaFen.SessionInfo;
using Xunit;

namespace Dalvonia.Tests
{
    public class SessionTests
    {
        private static string ProductDataFolder()
        {
            Settings settings = Settings.GetInstance();
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), settings.COMPANY_NAME_GENERIC, settings.PRODUCT_NAME_GENERIC);
        }

        [Fact]
        public void InstallerCredentialsAreSavedAndReadBack()
        {
            string dir = ProductDataFolder();
            bool existed = Directory.Exists(Path.GetDirectoryName(dir));
            try
            {
                UserSession.SaveCredentials("installer", UserSession.StringToSecureString("p4ss"), "WORKGROUP", "S-1-5-21-7", UserSession.CredFileName);
                Assert.True(UserSession.IsCredFileExist());
                string user = "", pass = "", domain = "", sid = "";
                Assert.True(UserSession.QueryCredentials(ref user, ref pass, ref domain, ref sid, UserSession.CredFileName));
                Assert.Equal(new[] { "installer", "p4ss", "WORKGROUP", "S-1-5-21-7" }, new[] { user, pass, domain, sid });
            }
            finally
            {
                File.Delete(Path.Combine(dir, UserSession.CredFileName));
                if (!existed)
                    Directory.Delete(Path.GetDirectoryName(dir), true);
            }
        }

        [Fact]
        public void LogOnFailsWithoutWindowsLogon()
        {
            UserSession session = new UserSession("installer", "p4ss", "WORKGROUP", "");
            Assert.False(session.LogOn());
            Assert.False(session.IsOK());
        }

        [Fact]
        public void SessionsFileIsNotReadWhenTheSessionsManagerDidNotRun()
        {
            string dir = ProductDataFolder();
            bool existed = Directory.Exists(Path.GetDirectoryName(dir));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "_sinf.xml");
            File.WriteAllText(file, "<Sessions><Session><Username>old</Username><Domain>D</Domain><ID>1</ID><State>0</State></Session></Sessions>");
            try
            {
                Assert.Empty(SessionInfo.GetSessions());
            }
            finally
            {
                File.Delete(file);
                if (!existed)
                    Directory.Delete(Path.GetDirectoryName(dir), true);
            }
        }
    }
}
