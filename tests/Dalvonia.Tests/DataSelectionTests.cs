using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using LanreNor;
using DordeLix.GSFilters;
using Xunit;

namespace Dalvonia.Tests
{
    public class DataSelectionTests
    {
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

        // The data selection as the settings write it (RuleItem.WriteToXML), loaded by the filters manager.
        static GsFiltersManager Load(params SingleRuleItem[] rules)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement items = doc.CreateElement("Data");
            doc.AppendChild(items);
            foreach (SingleRuleItem rule in rules)
                rule.WriteToXML(ref items);
            string xml = Path.Combine(Path.GetTempPath(), "dalv-data-" + Guid.NewGuid().ToString("N") + ".xml");
            doc.Save(xml);
            GsFiltersManager filters = new GsFiltersManager();
            List<string> drives;
            Assert.True(filters.bLoadFilters(xml, out drives));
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
