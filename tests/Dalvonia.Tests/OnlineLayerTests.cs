using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using BririRo;
using LanreNor;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Actions sent through DalvoniaOnlineManager.vPrepareActions go through the XSPManager plugin to the server URL
    /// of the settings (a listener of the test on 127.0.0.1) and come back as the events the callers wait for.
    /// </summary>
    public class OnlineLayerTests
    {
        private class Answer
        {
            public string Action, Body;
        }

        /// <summary>Answers every request with the given errorCode and body, and records what it got.</summary>
        private static HttpListener Listen(string sErrorCode, string sBody, List<Answer> requests, out string sUrl)
        {
            int nPort = new Random().Next(20000, 40000);
            sUrl = "http://127.0.0.1:" + nPort + "/xsp/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(sUrl);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        lock (requests) requests.Add(new Answer { Action = context.Request.Headers["Action"], Body = reader.ReadToEnd() });
                    context.Response.Headers["errorCode"] = sErrorCode;
                    context.Response.Headers["errorMessage"] = "refused";
                    byte[] bytes = Encoding.UTF8.GetBytes(sBody);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static XmlDocument Action(string sXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<OnlineApi><GUID></GUID>" + sXml + "</OnlineApi>");
            return doc;
        }

        private static XmlDocument SettingsAction(string sUrl, string sTempDir)
        {
            return Action("<Action type='Settings' id='1'><Global><MaxTransfer>1</MaxTransfer><TempDir>" + sTempDir + "</TempDir>"
                + "<ChunkSize>1048576</ChunkSize><MaxDownloadFileSize>1048576</MaxDownloadFileSize><MaxDownloadedFilesPerGroup>10</MaxDownloadedFilesPerGroup>"
                + "<MaxUploadFileSize>1048576</MaxUploadFileSize><MaxUploadedFilesPerGroup>10</MaxUploadedFilesPerGroup><MinUpdateRate>0</MinUpdateRate>"
                + "<MaxNameLength>0</MaxNameLength><LongPathFolder>long</LongPathFolder><MergeFolder>merge</MergeFolder><Throttle>False</Throttle></Global>"
                + "<Client Name='XSPManager'><ServerPageName>" + sUrl + "</ServerPageName><Username>a@b.c</Username><Password>secret</Password>"
                + "<GUID>machine-1</GUID><MachineName>pc</MachineName></Client></Action>");
        }

        private static string TempDir()
        {
            string sDir = Path.Combine(Path.GetTempPath(), "dalv-online-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        [Fact]
        public void MetaFunctionAnswerComesBackAsMetaFunctionComplete()
        {
            List<Answer> requests = new List<Answer>();
            string sUrl;
            using (Listen("0", "<?xml version='1.0'?><root><User><UserID>7</UserID></User></root>", requests, out sUrl))
            {
                DalvoniaOnlineManager manager = new DalvoniaOnlineManager();
                string sResult = null;
                manager.MetaFunctionCompleteEvent += s => sResult = s;
                manager.vPrepareActions(new[] { SettingsAction(sUrl, TempDir()),
                    Action("<Action type='MetaFunction' id='1'><ClientXml><Root><Settings><Action>GetUserInfo</Action><AccountEmail>a@b.c</AccountEmail></Settings></Root></ClientXml></Action>") });

                Assert.Equal("GetUserInfo", requests[0].Action);
                Assert.Contains("<AccountEmail>a@b.c</AccountEmail>", requests[0].Body);
                XmlDocument result = new XmlDocument();
                result.LoadXml(sResult);
                Assert.Equal("0", result.SelectSingleNode("OnlineApi/Response/ErrorCode").InnerText);
                Assert.Equal("7", result.SelectSingleNode("OnlineApi/Response/Message/root/User/UserID").InnerText);
            }
        }

        [Fact]
        public void UploadRefusedByTheServerRaisesErrorOccurred()
        {
            List<Answer> requests = new List<Answer>();
            string sUrl;
            using (Listen(((int)DalvoniaErrorCodes.AuthenticationError).ToString(), "", requests, out sUrl))
            {
                string sDir = TempDir();
                foreach (string sName in new[] { "a.txt", "b.txt" })
                {
                    string sPath = Path.Combine(sDir, sName);
                    File.WriteAllText(sPath, "content of " + sName);
                    File.WriteAllText(sPath + ".gsxml", "<OnlineApi><GSXml><SourcePath>" + sName + "</SourcePath><DestinationPath>C:\\docs\\" + sName
                        + "</DestinationPath><FileHash>hash-" + sName + "</FileHash><CallbackPath>" + sPath + "</CallbackPath></GSXml></OnlineApi>");
                }
                DalvoniaOnlineManager manager = new DalvoniaOnlineManager();
                ManualResetEvent errorSignal = new ManualResetEvent(false);
                DalvoniaErrorCodes errorCode = DalvoniaErrorCodes.Success;
                manager.ErrorOccurred += (c, m) => { errorCode = c; errorSignal.Set(); };
                new Thread(() => manager.vPrepareActions(new[] { SettingsAction(sUrl, sDir),
                    Action("<Action type='Upload' id='1'><UploadDirectory>" + sDir + "</UploadDirectory></Action>") }, false)) { IsBackground = true }.Start();

                Assert.True(errorSignal.WaitOne(30000));
                Assert.Equal(DalvoniaErrorCodes.AuthenticationError, errorCode);
                Assert.Equal("PutFullFiles", requests[0].Action);
                Assert.Contains("content of a.txt", requests[0].Body);
                Assert.Contains("content of b.txt", requests[0].Body);
            }
        }

        [Fact]
        public void DeleteAnswerComesBackAsDeleteFilesComplete()
        {
            List<Answer> requests = new List<Answer>();
            string sUrl;
            using (Listen("0", "", requests, out sUrl))
            {
                DalvoniaOnlineManager manager = new DalvoniaOnlineManager();
                Dictionary<string, bool> states = null;
                manager.DeleteFilesComplete += d => states = d;
                manager.vPrepareActions(new[] { SettingsAction(sUrl, TempDir()),
                    Action("<Action type='delete' id='4'><Path FileHash='h'>C:\\docs\\a.txt</Path></Action>") });

                Assert.Equal("Delete", requests[0].Action);
                Assert.Contains("<File>C:\\docs\\a.txt</File>", requests[0].Body);
                Assert.True(states["C:\\docs\\a.txt"]);
            }
        }
    }
}
