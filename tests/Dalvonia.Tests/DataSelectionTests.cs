using System;
using System.IO;
using LanreNor;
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
    }
}
