/*
 * Decides whether a file path falls under the hybrid filters read from an XML file. Init loads
 * each HybridFilters/Filter node into a HybridFilter and stores it in a dictionary keyed by the
 * lower-cased path, which PathComparer orders from the deepest path to the shallowest.
 * IsFileIncludedInHybrid walks that order, so the most specific filters are tested first and the
 * first one that decides wins; a path that no filter decides is included. Init must succeed before
 * any lookup, because while the feature is enabled an uninitialized manager rejects every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dalvonia
{
    /// <summary>
    /// Type says whether Path names a single file matched exactly or a folder matched as a prefix;
    /// once LoadHybridFilters has run, a non-empty Mask is regex text and RegularExpression is its
    /// compiled form.
    /// </summary>
    public struct HybridFilter
    {
        public string Path { get; set; }
        public HybridFilterType Type { get; set; }
        public HybridFilterMaskType MaskType { get; set; }
        public string Mask { get; set; }
        public Regex RegularExpression { get; set; }
        public bool IsRegEx { get; set; }

        public bool IsAllFiles
        {
            get
            {
                // The $$ALL$$ marker stands for every path: a folder filter carrying it matches
                // any path whatever its prefix, and it never gets a trailing separator added.
                return (string.CompareOrdinal(Path, "$$ALL$$") == 0);
            }
        }
    }

    /// <summary>
    /// Orders keys by separator depth, deeper first, so filters on nested folders are checked
    /// before their ancestors; keys of equal depth fall back to case-insensitive ordinal order,
    /// which also makes keys that differ only in case count as one key.
    /// </summary>
    internal class PathComparer : IComparer<string>
    {
        public int Compare(string X, string Y)
        {
            var xLevel = SlashCounter(X);
            var yLevel = SlashCounter(Y);

            if (xLevel > yLevel) return -1;
            if (xLevel == yLevel) return string.Compare(X, Y, StringComparison.OrdinalIgnoreCase);

            return 1;
        }

        /// <summary>
        /// Stops before the last character, so a trailing separator adds no depth: both C:\a\b and
        /// C:\a\b\ give 2, and an empty string gives 0.
        /// </summary>
        public static int SlashCounter(string stPath)
        {
            int retVal = 0;
            for (int i = 0; i < stPath.Length - 1; i++)
            {
                if (stPath[i] == '/' || stPath[i] == '\\')
                {
                    retVal++;
                }
            }

            return retVal;
        }
    }

    public class HybridFiltersManager
    {
        readonly Settings _settings = Settings.GetInstance();
        /// <summary>
        /// Set to null when loading fails; IsInitialized then stays false, so lookups return before
        /// they read it.
        /// </summary>
        SortedDictionary<string, HybridFilter> _filtersList = new SortedDictionary<string, HybridFilter>(new PathComparer());

        public bool IsInitialized { get; set; }

        public void Init()
        {
            // Reset first so that a failed load leaves the manager reporting not initialized.
            IsInitialized = false;

            // filters are useless if hybrid is not enabled
            if (_settings._Configurations.EnableHybridFilters)
            {
                IsInitialized = LoadHybridFilters();
            }
        }
        private bool LoadHybridFilters()
        {
            string path = _settings._DalvoniaPaths.HybridFiltersPath;
            try
            {
                if (!File.Exists(path))
                {
                    // Thrown only to reach the shared catch, which logs, drops the list and
                    // returns false.
                    throw new Exception(string.Format("File does not exist: {0}", path));
                }

                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.Load(path);
                XmlNodeList nodes = xmlDoc.SelectNodes("HybridFilters/Filter");

                if (nodes == null)
                {
                    throw new Exception("Could not load Hybrid filters");
                }

                foreach (XmlNode node in nodes)
                {
                    if (string.IsNullOrEmpty(node.InnerText)) continue;

                    HybridFilter filter = new HybridFilter();
                    filter.Path = node.InnerText;

                    if (node.Attributes != null)
                    {
                        if (node.Attributes["Type"] != null)
                        {
                            // Type "0" means File and any other value means Folder; a missing
                            // attribute also means File.
                            filter.Type = (node.Attributes["Type"].InnerText == "0") ? HybridFilterType.File : HybridFilterType.Folder;
                        }
                        else
                        {
                            filter.Type = HybridFilterType.File;
                        }

                        if (filter.Type == HybridFilterType.Folder && !filter.IsAllFiles)
                        {
                            // adding ending '\' only to Folder type and only if not full profile path (i.e. ALL_FILES structure)
                            filter.Path = LanreNor.PathHelper.AddBS(filter.Path);
                        }

                        if (node.Attributes["Mask"] != null)
                        {
                            filter.Mask = node.Attributes["Mask"].InnerText;
                        }

                        if (node.Attributes["MaskType"] != null)
                        {
                            // MaskType "0" means Include and any other value Exclude; without the
                            // attribute the enum's default value is kept.
                            filter.MaskType = (node.Attributes["MaskType"].InnerText == "0") ? HybridFilterMaskType.Include : HybridFilterMaskType.Exclude;
                        }

                        if (node.Attributes["IsRegEx"] != null)
                        {
                            filter.IsRegEx = (node.Attributes["IsRegEx"].InnerText == "1") ? true : false;
                        }

                        // A plain wildcard mask is rewritten as regex text and then flagged, so
                        // from here on Mask is always a pattern.
                        if (!string.IsNullOrEmpty(filter.Mask) && !filter.IsRegEx)
                        {
                            // convert mask to RegEx syntax
                            filter.Mask = RegexMaker.ConvertWildCardsToRegEx(filter.Mask);
                            filter.IsRegEx = true;
                        }

                        if (!string.IsNullOrEmpty(filter.Mask))
                        {
                            // Compiled with default options, so matching is case-sensitive; an
                            // invalid pattern throws and fails the whole load.
                            filter.RegularExpression = new Regex(filter.Mask);
                        }
                    }

                    // Keys are lower-cased and the first filter for a path wins; later duplicates
                    // are ignored.
                    if (!_filtersList.ContainsKey(filter.Path.ToLower()))
                    {
                        _filtersList[filter.Path.ToLower()] = filter;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                CommonTypes.CoreStaticMembers.ologger.LogException("Failed reading Hybrid+ filters", e);
                _filtersList = null;
            }

            return false;
        }

        public bool IsFileIncludedInHybrid(string path)
        {
            // filters are useless if hybrid is not enabled
            if (!_settings._Configurations.EnableHybridFilters)
            {
                return true;
            }

            if (!IsInitialized)
            {
                CommonTypes.CoreStaticMembers.ologger.LogError("Hybrid filters are not initialized");
                return false;
            }

            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Filters come in PathComparer order, deepest first, so $$ALL$$, which has no
            // separators, is tried after every filter whose path has one.
            foreach (HybridFilter filter in _filtersList.Values)
            {
                if (filter.Type == HybridFilterType.File) // exact match
                {
                    if (string.Compare(filter.Path, path, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }
                }
                else
                {
                    // A folder filter matches when filter.Path is a case-insensitive prefix of
                    // path, or when it is the $$ALL$$ marker; a folder filter without a mask never
                    // decides, and the loop moves on.
                    if ((string.Compare(filter.Path, 0, path, 0, filter.Path.Length, true) == 0) || (filter.IsAllFiles )) // match folder and every folder under it //Adding check for all file
                    {
                        if (!string.IsNullOrEmpty(filter.Mask))
                        {
                            switch (filter.MaskType)
                            {
                                case HybridFilterMaskType.Include:
                                    // An Include mask ends the search, deciding by whether the
                                    // regex matches the full path: folder C:\Data\ with pattern
                                    // \.docx$ gives true for C:\Data\a.docx and false for
                                    // C:\Data\a.pdf.
                                    return filter.RegularExpression.IsMatch(path);

                                case HybridFilterMaskType.Exclude:
                                    // An Exclude mask decides only on a match; otherwise shallower
                                    // filters still get a turn.
                                    if (filter.RegularExpression.IsMatch(path))
                                    {
                                        CommonTypes.CoreStaticMembers.ologger.LogError(string.Format("File: \"{0}\" is excluded from hybrid", path));
                                        return false;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }

            // No filter decided, so the file is included.
            return true;
        }
    }
}
