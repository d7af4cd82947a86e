using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using LanreNor;
using DordeLix.GSFilters;
using Xunit;

namespace Dalvonia.Tests
{
    [Collection(TestServer.Collection)]
    public class DataSelectionTests
    {
        // DalvoniaCore.exe activates with onlinesetup.xml and applies the policy: a folder filter (Type 1) leaving out
        // *.tmp, and an excluded subfolder. Its other files reach the server (unencrypted: the machine has no encryption
        // password), the subfolder's and the *.tmp files don't, at the first scan and when created while it runs.
        [Fact]
        public void TheCoreBacksUpThePolicysFolderWithoutItsExcludedSubfolderAndExtension()
        {
            string home = Path.Combine(Path.GetTempPath(), "dalv-core-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(home, "data"), dataRoot = Path.Combine(home, ".config", "zenmevio", "dalvonia");
            string onlineSetup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlinesetup.xml");
            NewFile(data, "a.txt");
            NewFile(data, "b.tmp");
            NewFile(Path.Combine(data, "skip"), "c.txt");
            Directory.CreateDirectory(dataRoot);
            using (TestServer server = new TestServer("d1@example.com", "secret", "<Filters><Filter Path=\"" + data + "\" Type=\"1\" MaskType=\"2\" Mask=\"*.tmp\" />"
                + "<Filter Path=\"" + data + "/skip\" Type=\"1\" MaskType=\"1\" /></Filters>"))
            {
                File.WriteAllText(onlineSetup, "<OnlineSetup><Email>d1@example.com</Email><Password>secret</Password></OnlineSetup>");
                File.WriteAllText(Path.Combine(home, "OnlineSettings.xml"), "<OnlineApi><Action type=\"Settings\"><Client Name=\"XSPManager\"><Username /><Password /><GUID /><MachineName /><SystemAccount /></Client></Action></OnlineApi>");
                File.WriteAllText(Path.Combine(dataRoot, "config.xml"), "<Settings><BackupInterval>1</BackupInterval><OnlineServiceURL>" + server.Url
                    + "</OnlineServiceURL><ServerPageName>" + server.Url + "</ServerPageName></Settings>");
                TcpListener ui = new TcpListener(IPAddress.Loopback, 0);
                ui.Start();
                Process core = CoreProgramTests.StartCore(home, ((IPEndPoint)ui.LocalEndpoint).Port);
                try
                {
                    using (TcpClient client = ui.AcceptTcpClient())
                    {
                        XmlElement a = CoreProgramTests.WaitForFile(server, data + "/a.txt", "");
                        Assert.Equal(0, int.Parse(a.GetAttribute("Flag")) & 4); // not flagged encrypted
                        NewFile(Path.Combine(data, "skip"), "d.txt");
                        NewFile(data, "e.tmp");
                        Thread.Sleep(2000);
                        NewFile(data, "f.txt");
                        CoreProgramTests.WaitForFile(server, data + "/f.txt", "Version");
                        foreach (string left in new[] { "b.tmp", "skip/c.txt", "skip/d.txt", "e.tmp" })
                            Assert.Null(server.Index().SelectSingleNode("Index/Machine/File[@Path='" + data + "/" + left + "']"));
                    }
                }
                finally
                {
                    File.Delete(onlineSetup);
                    if (!core.HasExited)
                        core.Kill();
                    ui.Stop();
                }
            }
        }

        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dalv-ds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string NewFile(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void BackupScanSkipsAnAutoExcludedFolder()
        {
            Scanner.ScanOptions options = new Scanner.ScanOptions();
            Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
            rule.Path = @"c:\data\cache";
            rule.RuleType = Scanner.ExcludeRule.ByExt;
            options.AddGlobalRule(rule);
            Assert.True(options.IsPathExcluded(@"c:\data\cache", Scanner.ExcludeRule.EXCLUDE_FOLDER, true));
            Assert.False(options.IsPathExcluded(@"c:\data\docs", Scanner.ExcludeRule.EXCLUDE_FOLDER, true));
        }

        [Fact]
        public void SelectionScanLeavesOutTheExcludedFolderAndExtension()
        {
            string root = NewFolder();
            NewFile(root, "a.txt");
            NewFile(root, "b.tmp");
            NewFile(Path.Combine(root, "skip"), "c.txt");
            Scanner.ScanOptions options = new Scanner.ScanOptions();
            options.CreateFileFilters(null, "*.tmp");
            Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
            rule.Path = Path.Combine(root, "skip");
            rule.RuleType = Scanner.ExcludeRule.EXCLUDE;
            options.AddGlobalRule(rule);
            Scanner scanner = new Scanner();
            scanner._actionProgress += (code, param) => { };
            long size = 0, realSize = 0;
            int count = 0, conflicts = 0;
            scanner.SearchDirectory(DataSelectionType.FilesFolders, new DirectoryInfo(root), ref size, ref realSize, ref count, ref conflicts, options);
            Assert.Equal(1, count);
        }

        static SingleRuleItem Rule(string path, bool excluded)
        {
            return new SingleRuleItem(path, excluded, DalvoniaDataManager.DalvoniaData.Data_FilesFolders);
        }

        // The data selection as the settings write it (RuleItem.WriteToXML), in a file.
        static string DataXml(params SingleRuleItem[] rules)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement items = doc.CreateElement("Data");
            doc.AppendChild(items);
            foreach (SingleRuleItem rule in rules)
                rule.WriteToXML(ref items);
            string xml = Path.Combine(Path.GetTempPath(), "dalv-data-" + Guid.NewGuid().ToString("N") + ".xml");
            doc.Save(xml);
            return xml;
        }

        // ... loaded by the filters manager.
        static GsFiltersManager Load(params SingleRuleItem[] rules)
        {
            GsFiltersManager filters = new GsFiltersManager();
            List<string> drives;
            Assert.True(filters.bLoadFilters(DataXml(rules), out drives));
            return filters;
        }

        static InclusionType Check(GsFiltersManager filters, string path)
        {
            List<GsFilter> matched;
            string junction;
            return filters.enumCheckForInclusion(path, out matched, out junction);
        }

        [Fact]
        public void SelectedFolderIsBackedUpButItsExcludedSubfolderIsNot()
        {
            string root = NewFolder();
            string kept = NewFile(root, "a.txt");
            string left = NewFile(Path.Combine(root, "skip"), "b.txt");
            GsFiltersManager filters = Load(Rule(root, false), Rule(Path.Combine(root, "skip"), true));
            Assert.Equal(InclusionType.Included, Check(filters, kept));
            Assert.Equal(InclusionType.ManualyExcluded, Check(filters, left));
        }

        [Fact]
        public void ExcludedExtensionMaskLeavesThoseFilesOut()
        {
            string root = NewFolder();
            SingleRuleItem rule = Rule(root, false);
            rule.AddExcludedExtension("tmp");
            GsFiltersManager filters = Load(rule);
            Assert.Equal(InclusionType.Included, Check(filters, NewFile(root, "report.doc")));
            Assert.Equal(InclusionType.ManualyExcluded, Check(filters, NewFile(root, "cache.tmp")));
            Assert.Equal(InclusionType.Included, Check(filters, NewFile(root, "layout.tmpl"))); // a longer extension is another one
        }

        [Fact]
        public void DeeperRuleWinsOverTheFolderAboveIt()
        {
            string root = NewFolder();
            string inKeep = NewFile(Path.Combine(root, "keep"), "a.txt");
            string outside = NewFile(root, "other.txt");
            GsFiltersManager filters = Load(Rule(root, true), Rule(Path.Combine(root, "keep"), false));
            Assert.Equal(InclusionType.Included, Check(filters, inKeep));
            Assert.Equal(InclusionType.ManualyExcluded, Check(filters, outside));
        }

        // A policy's folder filter as DataXMLGenerator writes it (ending in this machine's separator) takes its files, and a
        // *.doc mask of Filters.xml (MaskType 2, as DataXMLHandler reads it for the scan) leaves out notes.doc of a /... folder.
        [Fact]
        public void AFolderFilterAndItsMaskTakeThisMachinesPaths()
        {
            string root = NewFolder();
            string kept = NewFile(root, "a.txt"), masked = NewFile(root, "notes.doc");
            GsFiltersManager filters = Load(new SingleRuleItem(EmailPathInfo.AddBS(root), false, DalvoniaDataManager.DalvoniaData.Data_None, false, "", RuleItem.RuleType.TypeFolder));
            Assert.Equal(InclusionType.Included, Check(filters, kept));
            Scanner.GlobalRuleObj rule = new Scanner.GlobalRuleObj();
            rule.Path = root;
            rule.RuleType = Scanner.ExcludeRule.ByExt;
            rule.UpdateMask("*.doc", false);
            rule.maskType = Scanner.MaskType.Exclude;
            Scanner.ScanOptions options = new Scanner.ScanOptions();
            options.AddGlobalRule(rule);
            Assert.True(options.IsPathExcluded(masked, Scanner.ExcludeRule.EXCLUDE_FILE, true));
            Assert.False(options.IsPathExcluded(kept, Scanner.ExcludeRule.EXCLUDE_FILE, true));
        }

        // The watcher (DordeLix over the data XML) reports a file created in the selected folder, none in its excluded subfolder.
        [Fact]
        public void TheWatcherReportsNoFileOfAnExcludedFolder()
        {
            string root = NewFolder(), skip = Path.Combine(root, "skip");
            Directory.CreateDirectory(skip);
            DordeLix.DordeLix watcher = new DordeLix.DordeLix();
            List<string> reported = new List<string>();
            ManualResetEvent kept = new ManualResetEvent(false);
            watcher.eventFileChanged += e => { lock (reported) reported.Add(e.OldPath.FullName); if (e.OldPath.Name == "a.txt") kept.Set(); };
            watcher.vStartWatcher(DataXml(Rule(root, false), Rule(skip, true)), null, false);
            NewFile(skip, "b.txt");
            Thread.Sleep(1000);
            NewFile(root, "a.txt");
            Assert.True(kept.WaitOne(10000));
            watcher.vStopWatcher();
            lock (reported)
                Assert.DoesNotContain(reported, p => p.StartsWith(skip));
        }

        [Fact]
        public void DataSelectionScanSizesTheSelectedFolderWithItsSubfolders()
        {
            string root = NewFolder();
            NewFile(root, "a.txt");
            NewFile(Path.Combine(root, "sub"), "b.txt");
            DataSelectionScanerManager scan = new DataSelectionScanerManager(false);
            string size = null;
            ManualResetEvent done = new ManualResetEvent(false);
            scan._actionProgress += (code, param) => { if (param.ContainsKey("Size")) size = param["Size"]; };
            scan._actionComplete += (code, param) => done.Set();
            scan.Start(DataSelectionType.FILES, new List<string> { root });
            Assert.True(done.WaitOne(10000));
            Assert.Equal("2", size);
        }
    }
}
