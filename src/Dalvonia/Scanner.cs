/*
 * Walks directory trees, or checks single file paths, to decide which files a scan selects, and
 * adds up their sizes and counts while reporting progress through events. ScanOptions holds one
 * set of selection rules: per-path rule entries merged from GlobalRuleObj objects, per-path size
 * and modified-date limits, extension and file-name masks, hidden, system and local-drive
 * switches, and OCR extensions. SearchDirectory recurses into subfolders first and then filters
 * the current folder's files, testing GlobalOptions before the per-call options;
 * CheckFileInclusion applies similar tests to one path. A static table of path hashes, reset by
 * InitFilesList, lets files met earlier be counted as conflicts or OCR pages instead of being
 * added again. Cached versioning records let unchanged files add only to the real size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using LanreNor;
using LanreNor.OCR;


namespace Dalvonia
{
    public class Scanner
    {
        #region Enums
        /// <summary>
        /// Bit flags for what a rule covers: File is 1 and Folder is 2, so FileFolder is 3. A test
        /// such as (type &amp; Folder) == Folder therefore sees the folder bit in both Folder and
        /// FileFolder.
        /// </summary>
        public enum ExcludeRule
        {
            File = 1,
            Folder = 2,
            FileFolder = File|Folder,
            
            /// <summary>
            /// Marks a rule that was never given a type. AddGlobalRule ignores rules of this type,
            /// and IsPathExcluded skips stored entries that hold it. Because every low bit is set,
            /// ANDing any value with it keeps all of that value's bits.
            /// </summary>
            Invalid = 255,

            // callers' names: a file rule (type 0 of the rules XML) and a folder rule (type 1, filters, excluded folders)
            EXCLUDE_FILE = File,
            EXCLUDE_FOLDER = Folder,
            ByPath = File,
            ByExt = Folder,
            INCLUDE = File,
            EXCLUDE = Folder,
            Exclude = Folder
        }
        /// <summary>
        /// Says what a mask hit means for a rule. With MaskInclude, files the masks accept are kept
        /// and the rule's other files are dropped; with MaskExclude, matching files are dropped.
        /// MaskInclude is 0 and MaskExclude is 1.
        /// </summary>
        public enum MaskType
        {
            MaskInclude,
            MaskExclude,

            // callers' names: only the masked files are kept (filters' MaskType "0"), or the masked files are left out
            Include = MaskInclude,
            RestrictedBackup = MaskInclude,
            FilesExts = MaskInclude,
            Exclude = MaskExclude,
            ExludeMask = MaskExclude,
            RegExp = MaskExclude
        }
        #endregion Enums
        /// <summary>
        /// One rule for a path: type bits, a regular expression built from alternatives, a list of
        /// extensions, subfolder reach, and optional modified-date and size limits.
        /// ScanOptions.AddGlobalRule copies or merges these into its own dictionary, and
        /// IsPathExcluded reads them back for each tested path.
        /// </summary>
        public class GlobalRuleObj
        {
            /// <summary>
            /// AddGlobalRule reads this to validate the rule and to build the key. The copies it
            /// stores leave it empty unless the rule is the global one.
            /// </summary>
            public string Path;
            public ExcludeRule RuleType;
            public List<string> ExtMasks;
            /// <summary>
            /// Regex text grown as alternatives joined by '|'. RuleMatch is rebuilt from it every
            /// time it changes.
            /// </summary>
            string RegexMask = string.Empty;
            /// <summary>
            /// Compiled form of RegexMask. It is null when no pattern was given, or when the last
            /// rebuild inside UpdateMask failed to compile.
            /// </summary>
            Regex RuleMatch = null;
            public MaskType maskType;
            /// <summary>
            /// When false, a mask hit in IsPathExcluded only counts when the key is the file path
            /// itself (regex case) or the file's own parent folder (extension case), not anywhere
            /// in the subtree.
            /// </summary>
            public bool IncludeSubDir = true;
            /// <summary>
            /// DateTime.MinValue means no date rule. Any other value excludes files last written
            /// before it.
            /// </summary>
            public DateTime TimeRule = DateTime.MinValue;
            /// <summary>
            /// Zero means no size rule. Any other value excludes files longer than this many bytes.
            /// </summary>
            public long SizeRule = 0;
            
            /// <summary>
            /// Starts with an empty path and the Invalid type, so AddGlobalRule rejects the object
            /// until both are set. The mask type defaults to MaskExclude.
            /// </summary>
            public GlobalRuleObj()
            {
                Path = string.Empty;
                RuleType = ExcludeRule.Invalid;
                maskType = MaskType.MaskExclude;
                ExtMasks = new List<string>();
            }

            /// <summary>
            /// Returns false when no expression is compiled, so a rule without a usable regex never
            /// counts as a match here.
            /// </summary>
            public bool IsRegexRuleMatch(string sQuery)
            {
                if (RuleMatch == null)
                    return false;
                return RuleMatch.IsMatch(sQuery);
            }

            public Regex GetRegexRuleMatcher()
            {
                return RuleMatch;
            }

            /// <summary>
            /// Returns an empty string rather than null, so callers may read Length without a null
            /// check.
            /// </summary>
            public string GetRegexMask()
            {
                if (!string.IsNullOrEmpty(RegexMask))
                    return RegexMask;
                return string.Empty;
            }

            /// <summary>
            /// Sets this rule's pattern from one mask. A wildcard mask is converted by
            /// RegexMaker.MakeRegEx, while isRegEx takes the text as it is. Unlike MergeMasks, it
            /// replaces any earlier pattern instead of appending, and it also sets the mask type.
            /// </summary>
            private bool AddMask(string Mask, MaskType type, bool isRegEx = false)
            {
                // An empty mask returns false before anything changes.
                if (string.IsNullOrEmpty(Mask)) return false;
                bool bret = false;
                string reGEx = "";
                if (!isRegEx)
                {
                    bret = RegexMaker.MakeRegEx(Mask, out reGEx);
                }
                else
                {
                    bret = true;
                    reGEx = Mask;
                }
                // A failed or empty conversion also returns false, with the rule left as it was. A
                // pattern the Regex constructor rejects throws out of this method.
                if (!bret || string.IsNullOrEmpty(reGEx)) return false;
                RegexMask = reGEx;
                RuleMatch = null;
                RuleMatch = new Regex(RegexMask);
                this.maskType = type;
                return true;
            }

            /// <summary>
            /// Appends a pattern as one more alternative and recompiles; for example 'x' followed
            /// by 'y' gives 'x|y'. An empty argument changes nothing.
            /// </summary>
            public void MergeMasks(string stMaskParam)
            {
                if (!string.IsNullOrEmpty(stMaskParam))
                {
                    // There is no catch here. An invalid combined pattern throws to the caller
                    // after RuleMatch has been cleared, while RegexMask already holds the new
                    // text.
                    if(RegexMask.Length > 0)
                        RegexMask += "|" + stMaskParam;
                    else
                        RegexMask = stMaskParam;
                    RuleMatch = null;
                    RuleMatch = new Regex(RegexMask);
                }
            }

            /// <summary>
            /// Appends the extensions as given, without lowercasing or removing duplicates.
            /// IsPathExcluded compares them with lowercased dotted extensions such as '.txt'.
            /// </summary>
            public void UpdateMask(List<string> sExtensions)
            {
                ExtMasks.AddRange(sExtensions);
            }

            /// <summary>
            /// With isRegEx, the text is appended to the regex as another alternative. Otherwise it
            /// is read as a semicolon list of wildcard extensions and added to ExtMasks. A null or
            /// empty argument changes nothing.
            /// </summary>
            public void UpdateMask(string stMaskParam = null, bool isRegEx = false)
            {
                if (!string.IsNullOrEmpty(stMaskParam))
                {
                    
                    if (isRegEx)
                    {
                        string result = stMaskParam;
                        if (!string.IsNullOrEmpty(result))
                        {
                            if (!string.IsNullOrEmpty(RegexMask))
                            {
                                RegexMask += "|";
                                RegexMask += result;
                            }
                            else
                            {
                                RegexMask = result;
                            }
                            // A pattern that does not compile is swallowed. RuleMatch stays null
                            // while RegexMask keeps the appended text, so every regex check that
                            // needs a compiled matcher is skipped from then on.
                            try
                            {
                                RuleMatch = null;
                                RuleMatch = new Regex(RegexMask);
                            }
                            catch (Exception excep)
                            {
                            }
                        }
                    }
                    else
                    {
                        // For example '*.DOC; *.txt;' adds '.doc' and '.txt' to the list.
                        ExtMasks.AddRange(ScanOptions.GenerateExtensionsList(stMaskParam));
                    }
                }
            }

            /// <summary>
            /// Resets both forms of the mask. The mask type, type bits, subfolder reach and the
            /// size and date limits are kept.
            /// </summary>
            public void ClearMasks()
            {
                RegexMask = string.Empty;
                RuleMatch = null;
                ExtMasks.Clear();
            }
        }

        /// <summary>
        /// Holds one set of scan rules and answers whether a path, file or drive passes them. Rule
        /// dictionaries are keyed by lowercased paths, with folder keys ending in the directory
        /// separator, or by the reserved global key.
        /// </summary>
        public class ScanOptions
        {
            /// <summary>
            /// To filter items by exclude or include masks
            /// </summary>
            public string _sIncludeRegexMask;
            /// <summary>
            /// A regex mask only takes part in filtering when both its text and its compiled Regex
            /// are set; the scan methods test for both before using it.
            /// </summary>
            public string _sExcludeRegexMask;
            public Regex regexIncludeMatcher;
            public Regex regexExcludeMatcher;

            /// <summary>
            /// To include items with attribute Hidden
            /// </summary>
            public bool m_bSkipHidden;

            /// <summary>
            /// To include items with attribute system
            /// </summary>
            public bool m_bSkipSystem;

            /// <summary>
            /// To Scan subdirectories
            /// </summary>
            public bool m_bIncludeSub;
            /// <summary>
            /// To allow Non-local drives
            /// </summary>
            public bool m_bAllowNonLocalDrives;

            // For sync invariant DataSelectionType should be false 
            public bool m_Invariant;

            /// <summary>
            /// When true, SearchDirectory resolves reparse-point folders to their targets before
            /// deciding whether to scan them.
            /// </summary>
            public bool m_followJunctions;

            /// <summary>
            /// Entries are lowercase extensions with a leading dot, as produced by
            /// GenerateExtensionsList. In the include list, the entry '.*' accepts any extension.
            /// </summary>
            public List<string> m_aIncludeExtMasks;
            public List<string> m_aExcludeExtMasks;
            /// <summary>
            /// Exact lowercase file names, such as those split off the exclude masks by
            /// GenerateExcludedFileNamesList. They are compared with the file's lowercased Name.
            /// </summary>
            public List<string> m_aExcludeFileMask;
            /// <summary>
            /// Lowercase dotted extensions. The field stays null until AddOCRRules runs, and until
            /// then IsFileOCR returns false for every path.
            /// </summary>
            List<string> _OCRExtensions;
            /// <summary>
            /// Rule entries keyed by lowercased path and ordered by DepthComparer. IsPathExcluded
            /// walks them in that order, and the first entry that returns a result decides.
            /// </summary>
            SortedDictionary<string, GlobalRuleObj> _dExcludedPaths;


            /// <summary>
            /// Dictionary List for size filtering
            /// </summary>
            SortedDictionary<string, long> _dSizeLimit;

            /// <summary>
            /// Dictionary list for modified date filtering
            /// </summary>
            SortedDictionary<string, DateTime> _dModDateLimit;
            #region Public Methods

            /// <summary>
            /// Constructor
            /// </summary>
            public ScanOptions()
            {
                // The defaults keep hidden and system items, scan subfolders and allow every drive
                // type.
                m_bSkipHidden = false;
                m_bSkipSystem = false;
                m_bIncludeSub = true;
                m_bAllowNonLocalDrives = true;

                _sIncludeRegexMask = string.Empty;
                _sExcludeRegexMask = string.Empty;

                m_aExcludeFileMask = new List<string>();
                m_aExcludeExtMasks = new List<string>();
                m_aIncludeExtMasks = new List<string>();
                regexIncludeMatcher = null;
                regexExcludeMatcher = null;
                // The field is still null at this point, so this call creates the dictionary. The
                // assignment below then replaces it with another empty dictionary ordered by
                // DepthComparer.
                CreateExcludedPathsList();
                // The size and date dictionaries start with the default string ordering. The
                // Create methods only use DepthComparer when the field is null, and nothing in
                // ScanOptions sets these fields back to null.
                _dSizeLimit = new SortedDictionary<string, long>();
                _dModDateLimit = new SortedDictionary<string, DateTime>();
                _dExcludedPaths = new SortedDictionary<string, GlobalRuleObj>(new DepthComparer());

            }
            /// <summary>
            /// Initializes Modified date filtering if wasn't initialized
            /// </summary>
            public void CreateModDateLimitRules()
            {
                // The constructor already created this dictionary, so on a constructed object this
                // call empties the rules and keeps the existing ordering.
                if (_dModDateLimit == null)
                {
                    _dModDateLimit = new SortedDictionary<string, DateTime>(new DepthComparer());
                    return;
                }
                ClearModDateLimitRules();
            }

            /// <summary>
            /// Initializes Size filtering if wasn't initialized
            /// </summary>
            public void CreateSizeLimitRules()
            {
                // As with the date rules, on a constructed object this call clears the existing
                // limits and keeps the ordering they were created with.
                if (_dSizeLimit == null)
                {
                    _dSizeLimit = new SortedDictionary<string, long>(new DepthComparer());
                    return;
                }
                ClearSizeLimitRules();
            }

            /// <summary>
            /// Initializes Excluded pats list if wasn't initialized
            /// </summary>
            public void CreateExcludedPathsList()
            {
                // On a constructed object this clears every stored rule, including the global one.
                if (_dExcludedPaths == null)
                {
                    _dExcludedPaths = new SortedDictionary<string, GlobalRuleObj>(new DepthComparer());
                    return;
                }
                ClearExcludedPathsList();
            }

            /// <summary>
            /// Clears Size Limit dictionary
            /// </summary>
            public void ClearSizeLimitRules()
            {
                _dSizeLimit.Clear();
            }

            /// <summary>
            /// Clears Modified date filtering dictionary
            /// </summary>
            public void ClearModDateLimitRules()
            {
                _dModDateLimit.Clear();
            }

            /// <summary>
            /// Clears ExcludedPathsList dctionary
            /// </summary>
            public void ClearExcludedPathsList()
            {
                _dExcludedPaths.Clear();
            }

            /// <summary>
            /// Determines whether ExcludedPathsList dictionary was initialized
            /// </summary>
            /// <returns>bool value</returns>
            public bool IsExcludedPathsListInitialized()
            {
                // Nothing in ScanOptions resets the rule dictionaries to null, so on a constructed
                // object this check and the two below return true.
                return _dExcludedPaths != null;
            }

            /// <summary>
            /// Determines whether size limit filtering dictionary was initialized
            /// </summary>
            public bool IsSizeLimitRulesCreated()
            {
                return (_dSizeLimit != null);
            }
            /// <summary>
            /// Determines whether modified data filtering was initialized
            /// </summary>
            public bool IsModDateLimitRulesCreated()
            {
                return _dModDateLimit != null;
            }

            /// <summary>
            /// Adds a rule under its lowercased path key, or merges it into the rule already stored
            /// there. Rules with no path or with the Invalid type are ignored. Any exception during
            /// the merge is swallowed, which can leave an entry partly merged, for example with its
            /// type bits ORed but its regex not compiled.
            /// </summary>
            public void AddGlobalRule(GlobalRuleObj Rule)
            {
                if (!IsExcludedPathsListInitialized())
                    return;
                if (string.IsNullOrEmpty(Rule.Path) || Rule.RuleType == ExcludeRule.Invalid)
                    return;
                string stPathLower = Rule.Path.ToLower();
                try
                {
                    bool bIsGlobalRule = false;
                    // '$ALL$' in any case is stored under the reserved global key and gets no
                    // trailing separator.
                    if (string.Compare(stPathLower, "$ALL$", true) == 0)
                    {
                        bIsGlobalRule = true;
                        stPathLower = Scanner._GlobalGUID;
                    }
                    else if ((Rule.RuleType & ExcludeRule.Folder) == ExcludeRule.Folder && !stPathLower.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        // Rules with the Folder bit are keyed with a trailing separator, so the
                        // key compares as a prefix of every path beneath the folder.
                        stPathLower = AppendBS(stPathLower);
                    }
                    // Key equality here follows the dictionary's comparer.
                    if (_dExcludedPaths.ContainsKey(stPathLower))
                    {
                        GlobalRuleObj prevRule = new GlobalRuleObj();
                        if (_dExcludedPaths.TryGetValue(stPathLower, out prevRule))
                        {
                            // An incoming include rule over a stored exclude rule is handled in
                            // three ways. With no extensions on either side, only the mask type
                            // flips. When the new rule has extensions, they replace the stored
                            // list and are appended again by the general merge below. When only
                            // the stored rule has extensions, the entry stays an exclude rule and
                            // only gains a missing size or date limit.
                            if (prevRule.maskType == MaskType.MaskExclude && Rule.maskType == MaskType.MaskInclude)
                            {
                                if (Rule.ExtMasks.Count == 0 && prevRule.ExtMasks.Count == 0)
                                {
                                    prevRule.maskType = Rule.maskType;
                                }
                                else if (Rule.ExtMasks.Count > 0 && prevRule.ExtMasks.Count >= 0)
                                {
                                    prevRule.maskType = Rule.maskType;
                                    prevRule.ExtMasks.Clear();
                                    prevRule.ExtMasks.AddRange(Rule.ExtMasks);
                                }
                                else if (Rule.ExtMasks.Count == 0 && prevRule.ExtMasks.Count > 0)
                                {
                                    // Limits are only filled in while still unset; an existing
                                    // nonzero size or non-minimum date is kept.
                                    if (prevRule.SizeRule == 0 && Rule.SizeRule > 0)
                                        prevRule.SizeRule = Rule.SizeRule;
                                    if (prevRule.TimeRule == DateTime.MinValue && Rule.TimeRule != DateTime.MinValue)
                                        prevRule.TimeRule = Rule.TimeRule;
                                    _dExcludedPaths[stPathLower] = prevRule;
                                    return;
                                }
                            }
                            else if (prevRule.maskType == MaskType.MaskInclude && Rule.maskType == MaskType.MaskExclude)
                            {
                                return;
                            }
                            // In the general merge, type bits are ORed (File then Folder gives
                            // FileFolder), regex text is joined with '|', and extensions are
                            // appended.
                            prevRule.RuleType |= Rule.RuleType;
                            prevRule.MergeMasks(Rule.GetRegexMask());
                            prevRule.UpdateMask(Rule.ExtMasks);
                            // The newer rule's subfolder reach overwrites the stored one. Size and
                            // date only fill unset values, so the first nonzero limit sticks; for
                            // example, a stored SizeRule of 1000 stays 1000 when a rule with 500
                            // arrives.
                            prevRule.IncludeSubDir = Rule.IncludeSubDir;
                            if (prevRule.SizeRule == 0 && Rule.SizeRule > 0)
                                prevRule.SizeRule = Rule.SizeRule;
                            if (prevRule.TimeRule == DateTime.MinValue && Rule.TimeRule != DateTime.MinValue)
                                prevRule.TimeRule = Rule.TimeRule;
                            _dExcludedPaths[stPathLower] = prevRule;
                        }
                        return;
                    }
                    else
                    {
                        // A fresh object is stored instead of the caller's, so later changes to
                        // the argument do not reach the dictionary. MergeMasks with an empty mask
                        // leaves the copy without a regex.
                        GlobalRuleObj newRule = new GlobalRuleObj();
                        newRule.RuleType = Rule.RuleType;
                        newRule.MergeMasks(Rule.GetRegexMask());
                        newRule.UpdateMask(Rule.ExtMasks);
                        newRule.IncludeSubDir = Rule.IncludeSubDir;
                        newRule.maskType = Rule.maskType;
                        newRule.TimeRule = Rule.TimeRule;
                        newRule.SizeRule = Rule.SizeRule;
                        // Only the global copy keeps a Path; other stored copies leave it empty,
                        // because the dictionary key carries the path.
                        if (bIsGlobalRule)
                            newRule.Path = Scanner._GlobalGUID;
                        _dExcludedPaths[stPathLower] = newRule;
                    }
                }
                catch
                {

                }
            }

            /// <summary>
            /// Copies the list, so later edits to the argument do not change the OCR set. A null
            /// argument throws.
            /// </summary>
            public void AddOCRRules(List<string> OCRExtensions)
            {
                _OCRExtensions = new List<string>(OCRExtensions);
            }

            /// <summary>
            /// Applies AddGlobalRule to each rule in list order, so merge outcomes depend on that
            /// order. For example, when two rules for one path both set a size limit, the earlier
            /// one keeps its value.
            /// </summary>
            public void AddGlobalRules(List<GlobalRuleObj> ExcludeRules)
            {
                if (ExcludeRules == null)
                    return;
                if (!IsExcludedPathsListInitialized()) return; // Exclusion rules are not initialized
                foreach (GlobalRuleObj Rule in ExcludeRules)
                {
                    AddGlobalRule(Rule);
                }
            }

            /// <summary>
            /// Removes an addition exclusion rule
            /// </summary>
            /// <param name="stPath"></param>
            /// <param name="Rule"></param>
            public void RemoveExcludedPath(string stPath, ExcludeRule Rule)
            {
                if (!IsExcludedPathsListInitialized())
                    return; // ExcludedPaths list is not initialized
                if (string.IsNullOrEmpty(stPath)) // No path has specified
                    return;
                // The key is built the same way AddGlobalRule builds it: lowercased, and with a
                // trailing separator when the Folder bit is set. A rule added as FileFolder or
                // Folder can therefore only be found by passing a value that includes the Folder
                // bit.
                string stPathLower = stPath.ToLower();

                try
                {
                    if ((Rule & ExcludeRule.Folder) == ExcludeRule.Folder && (!stPathLower.EndsWith(Path.AltDirectorySeparatorChar.ToString()))) // Append BackSlash for Folders
                        stPathLower = AppendBS(stPathLower);

                    if (_dExcludedPaths.ContainsKey(stPathLower))
                    {
                        GlobalRuleObj prevVal = new GlobalRuleObj();
                        if (_dExcludedPaths.TryGetValue(stPathLower, out prevVal))
                        {
                            if ((prevVal.RuleType & Rule) == 0) // Rule is not set on this path
                                return;
                            GlobalRuleObj newVal = prevVal;
                            // newVal is the stored object itself, so the bits are cleared in
                            // place. For example, a FileFolder entry (3) that loses Folder keeps
                            // File (1); losing File as well leaves 0, and the entry is dropped.
                            newVal.RuleType &= ~Rule;
                            if (prevVal.RuleType == 0) // No need to keep it in the list
                            {
                                _dExcludedPaths.Remove(stPathLower);
                            }
                        }
                    }
                }
                catch
                {

                }
                return;
            }

            /// <summary>
            /// To apply scanning from only Size
            /// </summary>
            /// <param name="stPath"> Path to process * If its global, ignore this value *</param>
            /// <param name="nSizeinBytes">Size in bytes</param>
            /// <param name="bGlobal">Global Exclution</param>
            public void AddSizeRule(string stPath, long nSizeinBytes, bool bGlobal = false)
            {
                if (!IsSizeLimitRulesCreated())
                    return;// Rule was not configured
                // Sizes of zero or less are ignored, and so is a missing path for a non-global
                // rule.
                if ((string.IsNullOrEmpty(stPath) && !bGlobal) || nSizeinBytes <= 0)
                    return;//Invalid arguments
                string stPathLower = (bGlobal == true) ? Scanner._GlobalGUID : stPath.ToLower();
                try
                {
                    // Every path key gets a trailing separator, so 'C:\Data' and 'c:\data\' share
                    // one key on Windows.
                    if (!bGlobal)
                        stPathLower = AppendBS(stPathLower); // InOrder to make consistency in List for such path
                    if (_dSizeLimit.ContainsKey(stPathLower))
                    {
                        // A second rule for the same key replaces the limit rather than keeping
                        // the smaller value.
                        _dSizeLimit[stPathLower] = nSizeinBytes; // Update
                        return;
                    }
                    else
                    {
                        _dSizeLimit.Add(stPathLower, nSizeinBytes); // Add
                    }
                }
                catch
                {

                }
            }

            /// <summary>
            /// Removes an specific size rule.
            /// </summary>
            /// <param name="stPath">Path to process *If its global, ignore this value*</param>
            /// <param name="bGlobal">Named is Global</param>
            public void RemoveSizeRule(string stPath, bool bGlobal = false)
            {
                if (!IsSizeLimitRulesCreated())
                    return;// Rule was not configured
                if (string.IsNullOrEmpty(stPath) && !bGlobal)
                    return;//Invalid arguments
                string stPathLower = (bGlobal == true) ? Scanner._GlobalGUID : stPath.ToLower();
                try
                {
                    if (!bGlobal)
                        stPathLower = AppendBS(stPathLower);// Added to minimize any confusion in rule names.
                    // Removing a key that is not present does nothing.
                    _dSizeLimit.Remove(stPathLower);
                }
                catch
                {

                }
            }

            /// <summary>
            /// To apply scanning from Modified date.
            /// </summary>
            /// <param name="stPath">PAth to process *If its global, ignore this value*</param>
            /// <param name="nModDate">Modified date condition start from</param>
            /// <param name="bGlobal">Rule is making global</param>
            public void AddModDateRule(string stPath, DateTime nModDate, bool bGlobal = false)
            {
                if (!IsModDateLimitRulesCreated())
                    return;// Rule was not configured
                // DateTime.MinValue and earlier are rejected, because MinValue means 'no rule'
                // throughout this class.
                if ((string.IsNullOrEmpty(stPath) && !bGlobal) || nModDate <= DateTime.MinValue)
                    return;//Invalid arguments
                string stPathLower = (bGlobal == true) ? Scanner._GlobalGUID : stPath.ToLower();
                try
                {
                    if (!bGlobal)
                        stPathLower = AppendBS(stPathLower); // InOrder to make consistency in List for such path
                    if (_dModDateLimit.ContainsKey(stPathLower))
                    {
                        // A second rule for the same key replaces the date rather than keeping the
                        // later one.
                        _dModDateLimit[stPathLower] = nModDate; // Update
                        return;
                    }
                    else
                    {
                        _dModDateLimit.Add(stPathLower, nModDate); // Add
                    }
                }
                catch
                {

                }
            }

            /// <summary>
            /// Removes a modified date rule
            /// </summary>
            /// <param name="stPath">Path to process * if its gobal, ignore this value*</param>
            /// <param name="bGlobal">Its Global</param>
            public void RemoveModDateRule(string stPath, bool bGlobal = false)
            {
                if (!IsModDateLimitRulesCreated())
                    return;// Rule was not configured
                if (string.IsNullOrEmpty(stPath) && !bGlobal)
                    return;//Invalid arguments
                string stPathLower = (bGlobal == true) ? Scanner._GlobalGUID : stPath.ToLower();
                try
                {
                    if (!bGlobal)
                        stPathLower = AppendBS(stPathLower);// Added to minimize any confusion in rule names.
                    // Removing a key that is not present does nothing.
                    _dModDateLimit.Remove(stPathLower);
                }
                catch
                {

                }
            }

            /// <summary>
            /// Builds the include and exclude extension lists from semicolon masks such as
            /// '*.doc;*.txt'. Returns false only when both arguments are empty. An empty side
            /// leaves its existing list as it was.
            /// </summary>
            public bool CreateFileFilters(string stIncludeMasks = null, string stExcludeMasks = null)
            {
                if (string.IsNullOrEmpty(stIncludeMasks) && string.IsNullOrEmpty(stExcludeMasks))
                    return false;
                if (!string.IsNullOrEmpty(stIncludeMasks))
                {
                     FilterExcludedExtensions(stIncludeMasks, stExcludeMasks);
                     m_aIncludeExtMasks = GenerateExtensionsList(stIncludeMasks);
                }
                if (!string.IsNullOrEmpty(stExcludeMasks))
                {
                     m_aExcludeExtMasks = GenerateExtensionsList(stExcludeMasks);
                     // Entries of the new exclude list that do not start with a dot are moved into
                     // the file-name list.
                     GenerateExcludedFileNamesList();
                }
                return true;
            }

            /// <summary>
            /// Moves every exclude entry that does not start with '.' into m_aExcludeFileMask. For
            /// example, '.tmp' and 'thumbs.db' leave '.tmp' as an extension and make 'thumbs.db' a
            /// file name. The name list is only added to, so repeated calls keep adding names.
            /// </summary>
            private void GenerateExcludedFileNamesList()
            {
                for (int nExtId = 0; nExtId < m_aExcludeExtMasks.Count; nExtId++)
                {
                    if (!string.IsNullOrEmpty(m_aExcludeExtMasks[nExtId]) && m_aExcludeExtMasks[nExtId].IndexOf('.') != 0)
                    {
                        m_aExcludeFileMask.Add(m_aExcludeExtMasks[nExtId]);
                        m_aExcludeExtMasks.RemoveAt(nExtId);
                        // The index steps back after each removal, because RemoveAt shifts the
                        // next entry into the current slot.
                        nExtId--;
                    }
                }
            }

            /// <summary>
            /// To check whether the file has one of the OCR extensions
            /// </summary>
            /// <param name="path">File path to check</param>
            /// <returns>determines whether the file is an OCR candidate or not</returns>
            public bool IsFileOCR(string path)
            {
                // Any failure, including a path FileInfo rejects or a null OCR list, ends in
                // false.
                try
                {
                    FileInfo info = new FileInfo(path);
                    // The extension is lowercased and trimmed, so OCR entries must be lowercase
                    // and dotted, for example '.pdf'.
                    if (_OCRExtensions.Contains(info.Extension.ToLower().Trim()))
                        return true;
                }catch(Exception ex){}
                return false;
                
            }

            /// <summary>
            /// Returns true when the path must be skipped. A path on a drive type that is not
            /// allowed is always excluded. Otherwise each entry is visited in dictionary order, and
            /// the first entry whose limits or masks settle the case returns the answer. Mask
            /// entries that settle nothing fall through to the next entry, and when no entry
            /// settles the case the path is kept.
            /// </summary>
            public bool IsPathExcluded(string stPath, ExcludeRule Rule, bool bInclusionRulePassed = true) // To check whether is path is excluded
            {
                try
                {
                    if (!IsDriveTypeIncluded(stPath))// Skipped drive type
                        return true;

                    if (!IsExcludedPathsListInitialized())
                        return false;
                    bool bIsDirestory = false;
                    // Folder paths get a trailing separator, so a key 'c:\a\' covers 'c:\a' itself
                    // and its contents but not 'c:\ab'.
                    string stPathLower = stPath.ToLower();
                    if ((Rule & ExcludeRule.Folder) == ExcludeRule.Folder)// Append BackSlash for Folders
                    {
                        bIsDirestory = true;
                        stPathLower = AppendBS(stPathLower);
                    }
                    
                    foreach (KeyValuePair<string, GlobalRuleObj> DicValue in _dExcludedPaths)
                    {
                        // OR with Folder equals Folder only for type Folder or 0. File and
                        // FileFolder entries therefore apply only when the key is exactly the
                        // path, and the global entry applies only with type Folder or 0.
                        if ((string.Compare(DicValue.Key, 0, stPathLower, 0, DicValue.Key.Length, true) == 0 && ((DicValue.Value.RuleType | ExcludeRule.Folder) == ExcludeRule.Folder || (DicValue.Key.Length == stPathLower.Length))) || ((IsGlobalRule(DicValue.Key) && (DicValue.Value.RuleType | ExcludeRule.Folder) == ExcludeRule.Folder))) 
                        {
                            // An entry whose type is Invalid can reach this point through an exact
                            // key match; it is then passed over.
                            if (DicValue.Value.RuleType != ExcludeRule.Invalid)
                            {
                                string stExtension = System.IO.Path.GetExtension(stPathLower);
                                bool szRuleExists = false;
                                bool modRuleExists = false;
                                // MinValue and zero mean the entry carries no date limit and no
                                // size limit.
                                if (DicValue.Value.TimeRule > DateTime.MinValue)
                                    modRuleExists = true;
                                if (DicValue.Value.SizeRule > 0)
                                    szRuleExists = true;
                                // The size, date and include-mask tests need file data, so they
                                // run only for files whose lowered path has at most 250
                                // characters. Folders and longer paths go straight to the mask
                                // tests below.
                                if (!bIsDirestory && stPathLower.Length <= 250)
                                {
                                    FileInfo finfo = new FileInfo(stPathLower);
                                    // A file last written even one tick before TimeRule is
                                    // excluded. With SizeRule 1000, a 1001-byte file is excluded
                                    // and a 1000-byte one is kept.
                                    if (modRuleExists && finfo.LastWriteTime < DicValue.Value.TimeRule)
                                        return true;
                                    if (szRuleExists && finfo.Length > DicValue.Value.SizeRule)
                                        return true;
                                    // An include entry drops any file its masks do not accept.
                                    // When a compiled regex exists, it is tested on the lowercased
                                    // path and the extension list is not consulted.
                                    if (DicValue.Value.maskType == MaskType.MaskInclude)
                                    {
                                        if (DicValue.Value.GetRegexMask() != null && DicValue.Value.GetRegexMask().Length > 0 && DicValue.Value.GetRegexRuleMatcher() != null
                                            && !DicValue.Value.IsRegexRuleMatch(stPathLower))
                                            return true;
                                        else if (DicValue.Value.ExtMasks != null && DicValue.Value.ExtMasks.Count > 0 && !DicValue.Value.ExtMasks.Contains(stExtension))
                                            return true;
                                    }
                                }
                                // From here on, the masks decide for files. A hit returns the
                                // entry's meaning, true for MaskExclude and false for MaskInclude,
                                // provided the entry covers the file as checked below. Folders get
                                // no decision here and move to the next entry.
                                if ((DicValue.Value.GetRegexMask().Length > 0 && DicValue.Value.GetRegexRuleMatcher() != null)|| (DicValue.Value.ExtMasks.Count > 0))
                                {
                                    if (!bIsDirestory)
                                    {
                                        // This regex test uses the path as passed in, not the
                                        // lowercased one, so a case-sensitive pattern can answer
                                        // differently here than in the include test above.
                                        if (DicValue.Value.GetRegexMask().Length > 0 && DicValue.Value.GetRegexRuleMatcher() != null && DicValue.Value.IsRegexRuleMatch(stPath))
                                        {
                                            if (DicValue.Value.IncludeSubDir)
                                            {
                                                // The entry's type is not Invalid at this point, so
                                                // the AND of the two types can never equal Invalid,
                                                // and only the prefix test decides.
                                                if (string.Compare(DicValue.Key, 0, stPathLower, 0, DicValue.Key.Length, true) == 0 && ((Rule & DicValue.Value.RuleType) != ExcludeRule.Invalid))
                                                {
                                                    if (DicValue.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                                else if (IsGlobalRule(DicValue.Key))
                                                {
                                                    // The global entry covers every path, so a hit here
                                                    // always returns the entry's meaning.
                                                    if (DicValue.Value.maskType == MaskType.MaskExclude)
                                                        return true;
                                                    else
                                                        return false;
                                                }
                                            }
                                            else if (string.Compare(DicValue.Key, stPathLower, true) == 0)
                                            {
                                                // Without subfolder reach, a regex hit only counts
                                                // when the key equals the file path.
                                                if (DicValue.Value.maskType == MaskType.MaskExclude)
                                                    return true;
                                                else
                                                    return false;
                                            }
                                        }
                                        else if (DicValue.Value.ExtMasks.Count > 0 && (DicValue.Value.ExtMasks.Contains(stExtension) || DicValue.Value.ExtMasks.Contains(".*")))
                                        {
                                                // An extension hit, or a '.*' entry, is treated like
                                                // a regex hit. Without subfolder reach, the file's
                                                // parent folder plus separator must equal the key.
                                                // For example, key 'c:\docs\' covers 'c:\docs\a.txt'
                                                // but not 'c:\docs\old\a.txt'.
                                                if (DicValue.Value.IncludeSubDir)
                                                {
                                                    if (string.Compare(DicValue.Key, 0, stPathLower, 0, DicValue.Key.Length, true) == 0 && ((Rule & DicValue.Value.RuleType) != ExcludeRule.Invalid))
                                                    {
                                                        if (DicValue.Value.maskType == MaskType.MaskExclude)
                                                            return true;
                                                        else
                                                            return false;
                                                    }
                                                    else if (IsGlobalRule(DicValue.Key))
                                                    {
                                                        if (DicValue.Value.maskType == MaskType.MaskExclude)
                                                            return true;
                                                        else
                                                            return false;
                                                    }
                                                }
                                                else
                                                {
                                                    string SearchPath = System.IO.Path.GetDirectoryName(stPathLower);
                                                    SearchPath = AppendBS(SearchPath);
                                                    if (string.Compare(DicValue.Key, SearchPath, true) == 0)
                                                    {
                                                        if (DicValue.Value.maskType == MaskType.MaskExclude)
                                                            return true;
                                                        else
                                                            return false;
                                                    }
                                                }
                                        }
                                    }
                                    // An entry whose masks decided nothing lets later entries have
                                    // a say.
                                    continue;
                                }
                                else if (!szRuleExists && !modRuleExists)
                                {
                                    // An entry without masks or limits excludes the exact path in
                                    // two cases: a File rule tested with a file, or a folder rule
                                    // without subfolder reach tested with a folder.
                                    if (((((!bIsDirestory && (DicValue.Value.RuleType & ExcludeRule.File) == ExcludeRule.File) || !DicValue.Value.IncludeSubDir && bIsDirestory)) && (string.Compare(DicValue.Key, stPathLower, true) == 0)))
                                        return true;
                                    // With bInclusionRulePassed false, any exclude entry whose key
                                    // is a prefix of the path excludes it. With the default true,
                                    // the key must also start with the whole path; together with
                                    // the entry test above, this means key and path are equal for
                                    // a non-global entry.
                                    if (!bInclusionRulePassed)
                                    {
                                        if ((string.Compare(DicValue.Key, 0, stPathLower, 0, DicValue.Key.Length, true) == 0) && ((Rule & DicValue.Value.RuleType) != ExcludeRule.Invalid)
                                        && (DicValue.Value.maskType == MaskType.MaskExclude))
                                            return true;
                                    }
                                    else
                                    {
                                        if ((string.Compare(DicValue.Key, 0, stPathLower, 0, stPathLower.Length, true) == 0) && ((Rule & DicValue.Value.RuleType) != ExcludeRule.Invalid)
                                        && (DicValue.Value.maskType == MaskType.MaskExclude))
                                            return true;
                                    }
                                }
                            }
                        }
                    }
                    // No entry decided, so the path is kept.
                    return false;
                }
                catch (Exception excep)
                {
                    // On any exception, a path of up to 250 characters is treated as excluded and
                    // a longer one as kept. For example, a size rule on a file that no longer
                    // exists makes FileInfo.Length throw, so that file is excluded.
                    return stPath.Length <= 250;
                }
            }

            /// <summary>
            /// To Get the size Rule from a directory
            /// </summary>
            /// <param name="stDirPath"> Dir path</param>
            /// <returns></returns>
            public long GetSizeRule(string stDirPath)
            {
                if (!IsSizeLimitRulesCreated())
                    return 0; // Rule is not setup
                string stPath = stDirPath.ToLower();
                // Starts at long.MaxValue and keeps the smallest limit seen. The loop stops at the
                // first key that is a prefix of the path, so only global entries visited before it
                // count. For example, with 'c:\data\' at 1000 and a global 500, a path under
                // c:\data gets 500 if the global key comes first in the dictionary order and 1000
                // otherwise.
                long nValue = long.MaxValue;
                foreach (KeyValuePair<string, long> DicValue in _dSizeLimit)
                {
                    if (string.Compare(DicValue.Key, 0, stPath, 0, DicValue.Key.Length, true) == 0)
                    {
                        nValue = Math.Min(nValue, DicValue.Value);
                        break;
                    }
                    if (IsGlobalRule(DicValue.Key))
                        nValue = Math.Min(nValue, DicValue.Value);
                }
                // No matching entry gives 0, which callers treat as 'no size limit'.
                if (nValue == long.MaxValue)
                    nValue = 0;
                return nValue;
            }
            /// <summary>
            /// To Get the modified date Rule from a directory
            /// </summary>
            /// <param name="stDirPath"> Dir path</param>
            /// <returns></returns>
            public DateTime GetModDateRule(string stDirPath)
            {
                if (!IsModDateLimitRulesCreated())
                    return DateTime.MinValue; // Rule is not setup
                string stPath = stDirPath.ToLower();
                // Keeps the latest date among every matching prefix key and the global key, so the
                // newest cutoff wins. For example, a global date and a later date on the folder
                // give the folder's date. MinValue means there is no date rule.
                DateTime nValue = DateTime.MinValue;
                foreach (KeyValuePair<string, DateTime> DicValue in _dModDateLimit)
                {
                    if (string.Compare(DicValue.Key, 0, stPath, 0, DicValue.Key.Length, true) == 0 || IsGlobalRule(DicValue.Key))
                    {
                        nValue = (nValue.CompareTo(DicValue.Value) > 0 ? nValue : DicValue.Value);
                    }
                }
                return nValue;
            }

            /// <summary>
            /// To Check if we needH"S to skip Hidden Items 
            /// </summary>
            /// <returns>To Determines whether to Skip Hidden attribute Files/Directory</returns>
            public bool IsSkipHiddenItems()
            {
                return m_bSkipHidden;
            }
            
            /// <summary>
            /// To check if we are looking for all drive types or local ones only.
            /// </summary>
            /// <returns>TRUE: If allowing Non-local drive types, FALSE Means we will allow Local Items ONLY</returns>
            public bool IsDriveTypeIncluded(string path)
            {
                // When non-local drives are not allowed, a path passes only if its root is one of
                // the detected local drives.
                if (m_bAllowNonLocalDrives)// We have allowed Non-Local Drive types
                    return true;
                return IsDriveLocal(path); // Allow Local Drive types only
            }

            /// <summary>
            /// Cache for IsDriveLocal, filled on first use.
            /// </summary>
            bool _bIsLocalDrivesLoaded = false;
            object lockO = new object();
            List<DriveInfo> localDrives = new List<DriveInfo>();

            public bool IsDriveLocal(string path)
            {
                // An empty list counts as not loaded, so when no local drives are detected,
                // LocalDrivesDetection is queried again on every call.
                if (!_bIsLocalDrivesLoaded || localDrives.Count == 0)
                {
                    localDrives =  LocalDrivesDetection.GetLocalDrives();
                    _bIsLocalDrivesLoaded = true;
                }
                string driveRoot;
                try
                {
                    // A root such as 'C:\' is compared case-insensitively with each
                    // DriveInfo.Name. A path that GetPathRoot rejects counts as not local.
                    driveRoot = Path.GetPathRoot(path);
                }
                catch (Exception exp)
                {
                    return false;
                }
                foreach (DriveInfo drive in localDrives)
                {
                    if (string.Compare(driveRoot, drive.Name, true) == 0)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// To Check if we needH"S to skip System Objects 
            /// </summary>
            /// <returns>To Determines whether to Skip System attribute Files/Directory</returns>
            public bool IsSkipSystemItems()
            {
                return m_bSkipSystem;
            }

            /// <summary>
            /// To Check if we needH"S to include Sub Directories also.
            /// </summary>
            /// <returns>To Determines whether to Include SubDirectories of Items in case of Directories</returns>
            public bool IsIncludeSubDir()
            {
                return m_bIncludeSub;
            }
            #endregion Public Methods

            #region Private Methods

            /// <summary>
            /// Adds a Back Slash('\') if the string does not contains it.
            /// </summary>
            /// <param name="stPath"> Path To append to</param>
            /// <returns>stPath appended with '\'</returns>
            private string AppendBS(string stPath)
            {
                // Null and empty strings are returned unchanged, so an empty key stays empty
                // instead of becoming a lone separator.
                if (string.IsNullOrEmpty(stPath))
                    return stPath;
                if (!stPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    stPath += Path.DirectorySeparatorChar;
                return stPath;
            }

            /// <summary>
            /// Turns a semicolon mask list into lowercase dotted extensions. For example, '*.DOC;
            /// *.Txt;;' loses its spaces, has '*.' turned into '.', drops its trailing semicolons
            /// and splits into '.doc' and '.txt'. Null or empty input returns null; input made only
            /// of separators returns an empty list.
            /// </summary>
            public static List<string> GenerateExtensionsList(string stPattern)
            {
                if (string.IsNullOrEmpty(stPattern))
                    return null;
                stPattern = stPattern.Replace(" ", "");
                stPattern = stPattern.Replace("*.", ".");
                stPattern = TrimTrailingSemiColon(stPattern);

                string[] aExtensions = stPattern.ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<string> lExtensions = new List<string>(aExtensions.Length);
                lExtensions.AddRange(aExtensions);
                return lExtensions;
            }

            /// <summary>
            /// Counts trailing ';' and ' ' characters from the end and cuts them off; for example,
            /// 'a;b; ;' becomes 'a;b'.
            /// </summary>
            private static string TrimTrailingSemiColon(string value)
            {
                int count = 0;
                for (int index = value.Length - 1; index >= 0; index--)
                {
                    char c = value[index];
                    if ((c != ';') && (c != ' '))
                    {
                        break;
                    }
                    count++;
                }
                if (count > 0)
                {
                    return value.Substring(0, value.Length - count);
                }
                return value;
            }

            /// <summary>
            /// Removes each exclude entry, with a ';' appended, from the include pattern. For
            /// example, include '*.doc;*.txt;' with exclude '*.txt' gives '*.doc;'. Only the
            /// exclude text is lowercased, so the include text must match its case, and an include
            /// entry with no ';' after it is left in place.
            /// </summary>
            private string FilterExcludedExtensions(string stPattern, string stExcludePatten)
            {
                if ((string.IsNullOrEmpty(stExcludePatten) || (string.IsNullOrEmpty(stPattern))))
                    return stPattern;
                string stReturn = stPattern;
                stReturn.TrimEnd(';');
                string[] aExcludedExtensions = stExcludePatten.ToLower().Split(';');
                List<string> lExcludedExtensions = new List<string>(aExcludedExtensions.Length);
                lExcludedExtensions.AddRange(aExcludedExtensions);
                foreach (string stExcludeExt in lExcludedExtensions)
                {
                    if (!string.IsNullOrEmpty(stExcludeExt))
                    {
                        string santizedExt = stExcludeExt + ";";
                        stReturn = stReturn.Replace(santizedExt, "");
                    }
                }
                return stReturn;
            }

            #endregion Private Methods
        }
        #region Static Methods
        private static object _lockObj = new object();

        /// <summary>
        /// Determines whether the rule path is the special global rule key
        /// </summary>
        private static bool IsGlobalRule(string sRulePath)
        {
            // The compare ignores case, so the reserved key matches however its letters are cased.
            if (string.Compare(sRulePath, _GlobalGUID, true) == 0)
                return true;
            return false;
        }
        
        #endregion Static Methods

        #region Public Static Methods
        /// <summary>
        /// Reserved dictionary key under which rules that apply to every path are stored.
        /// IsGlobalRule tests for it by equality, not as a path prefix.
        /// </summary>
        static string _GlobalGUID = "962FB869-8795-4E99-AEC2-E0951F09B582"; // A special value for que to Global rule
        private static object _DataLock = new object(); // The sync access lock for files list
        /// <summary>
        /// Maps a 64-bit hash of each file path met so far to whether it was recorded as cold
        /// storage. Until InitFilesList runs, the field is null and IsFileScanned records nothing.
        /// </summary>
        private static Dictionary<ulong, bool> _FilesList = null; // Files and scans in all scans.
        
        /// <summary>
        /// When IsSSColdStorage is set, the first sighting of an item of these types is recorded as
        /// cold storage.
        /// </summary>
        private static readonly List<DataSelectionType> SSTypes = new List<DataSelectionType>
			                                         {DataSelectionType.Bookmarks, DataSelectionType.Books, 
			                                         DataSelectionType.Desktop, DataSelectionType.Documents, 
			                                         DataSelectionType.Financial, DataSelectionType.Mail, 
                                                    DataSelectionType.Music, DataSelectionType.Office,
                                                    DataSelectionType.Photos, DataSelectionType.Videos};
        public static bool IsSSColdStorage = false;

        /// <summary>
        /// Creates the files list if needed and clears it.
        /// </summary>
        public static void InitFilesList()
        {
            // Clearing under the lock that IsFileScanned takes means a reset never interleaves
            // with a lookup and add.
            lock (_DataLock)
            {
                if (_FilesList == null)
                {
                    _FilesList = new Dictionary<ulong, bool>();
                }
                _FilesList.Clear();
            }
        }

        /// <summary>
        /// Determines whether items of the given type are always treated as cold storage
        /// </summary>
        private static bool IsForceItemColdStorage(DataSelectionType type)
        {
            return IsSSColdStorage && SSTypes.Contains(type);
        }

        /// <summary>
        /// Checks whether the file was already met in the current scans and records it if not
        /// </summary>
        /// <param name="stFilePath">a unique string to be hashed</param>
        /// <param name="type">Requested data scan</param>
        /// <returns></returns>
        public static bool IsFileScanned(string stFilePath, DataSelectionType type, bool bIsColdStorage, ref bool IsColdStorage, bool invarient) // Always generate Hash : Make call if FilesList it not empty) 
        {
            try
            {
                // Without InitFilesList the table is null, so every call returns false and nothing
                // is recorded; no file is then ever treated as already seen.
                if (_FilesList != null)
                {
                    lock (_DataLock)
                    {
                        ulong nKey = 0;
                        // The scan methods pass ScanOptions.m_Invariant here, and that choice
                        // decides which hash becomes the key.
                        if (!invarient)
                        {
                            nKey = HashGenerator.sComputeHashForString(stFilePath);
                        }
                        else
                        {
                            nKey = HashGenerator.sComputeHashForStringInvariant(stFilePath);
                        }
                        bool bIsColdStorageFlag = false;

                        // A path seen before returns true and reports the cold-storage flag stored
                        // at its first sighting; the flag passed now is ignored.
                        if (_FilesList.TryGetValue(nKey, out bIsColdStorageFlag)) // If found
                        {
                            IsColdStorage = bIsColdStorageFlag; // Output Value 
                            return true;
                        }
                        // Forcing only changes the value that gets stored. On a first sighting,
                        // the caller's ref flag is left untouched.
                        if (IsForceItemColdStorage(type))
                        {
                            bIsColdStorage = true;
                        }

                        // Distinct paths whose hashes collide share one entry, so the second of
                        // them is reported as already scanned.
                        _FilesList.Add(nKey, bIsColdStorage); // Add in the files list
                        
                        return false;
                    }
                }
            }
            catch (Exception excep)
            {
                // Any exception is absorbed, and the path is reported as not yet scanned.
                string stRet = excep.Message;
            }
            return false;
        }
        #endregion Public Static Methods
        #region Member Variables
        /// <summary>
        /// A ScanOptions with constructor defaults, used when the caller passes no options.
        /// </summary>
        private ScanOptions DefaultOption = new ScanOptions();
        /// <summary>
        /// Tested before the per-call options for every folder and file, so its rules apply to
        /// every scan this Scanner runs.
        /// </summary>
        public ScanOptions GlobalOptions = new ScanOptions();
        /// <summary>
        /// Extensions, compared without lowercasing, for which a changed cached file larger than
        /// MinBlSize adds only its size difference to size. If the list is null when needed, the
        /// exception is caught and the file is counted in full.
        /// </summary>
        public List<string> BLExts;
        /// <summary>
        /// Throttle for mid-scan progress events, shared by all SearchDirectory calls including the
        /// recursive ones. Such events go out at most once per 200 ms.
        /// </summary>
        private DateTime _lastUpdate = DateTime.Now;
        const long MinBlSize = 5242880; // 5 MB Min Threshold
        /// <summary>
        /// Versioning records keyed by path hash. A file whose record has the same UTC modified
        /// time is treated as unchanged.
        /// </summary>
        public Dictionary<ulong, VersioningInfo> m_dicCachedDBRecords;
        #endregion
        public event SharedEvents.ActionCompeleteDelegate _actionComplete;
        public event SharedEvents.ActionErrorDelegate _actionError;//Error notification
        public event SharedEvents.ActionProgressDelegate _actionProgress;

        #region Public Methods
        /// <summary>
        /// Scans each of the given directories.
        /// </summary>
        public void SearchDirectory(DataSelectionType DataSelectionType, List<DirectoryInfo> Directories, ref long size, ref long realSize, ref int NumberofFiles, ref int ConflictedCSCount, ScanOptions Opt = null, DataSelectionType coldSSType = DataSelectionType.INVALID) // can provide rules
        {
            // Each directory starts its own item count at zero, and the returned counts are
            // discarded. Only the ref totals add up across directories, and while the files list
            // is active, a file reached through two directories is added once.
            foreach (DirectoryInfo di in Directories)
            {
                SearchDirectory(DataSelectionType, di, ref size, ref realSize, ref NumberofFiles, ref ConflictedCSCount, Opt, 0, false, coldSSType);
            }
        }

        /// <summary>
        /// To Start the searching process in a directory.
        /// </summary>
        /// <param name="DataType">The Type of Data to make an action on.</param>
        /// <param name="dir_info">A directroy to be scanned</param>
        /// <param name="size">returns the size of selected Directory</param>
        /// <param name="realSize">returns the Actual size of selected Directory</param>
        /// <param name="NumberofFiles">returns the number of files in selected Directory</param>
        /// <returns>Number of items in selected directory</returns>
        public ulong SearchDirectory(DataSelectionType DataType, DirectoryInfo dir_info, ref long size, ref long realSize, ref int NumberofFiles, ref int ConflictedCSCount, ScanOptions Opt = null, ulong nCount = 0, bool bIsSub = false, DataSelectionType coldSSType = DataSelectionType.INVALID)
        {
            // Null options fall back to DefaultOption.
            if (Opt == null)
            {
                Opt = DefaultOption;
            }

                // MaxValue and MinValue stand for no size limit and no date limit until the rules
                // say otherwise.
                long nSizRule = long.MaxValue;
                DateTime nModDate = DateTime.MinValue;

                if (Opt.IsSizeLimitRulesCreated())
                {
                    // The limits are looked up once for this folder and then applied to all of its
                    // files.
                    nSizRule = Opt.GetSizeRule(dir_info.FullName); // Get the lowest of all size rule(s)
                    // GetSizeRule already maps 'no match' to 0, and 0 turns off the size check
                    // below.
                    if (nSizRule == long.MaxValue)
                        nSizRule = 0; // We assume, there is no rule whatsoever
                }
                if (Opt.IsModDateLimitRulesCreated())
                {
                    nModDate = Opt.GetModDateRule(dir_info.FullName); // Get the latest of all modified date rule(s)
                }
                // Subfolders are scanned before this folder's own files, depth first. nCount is
                // passed through each recursive call, so it totals enumerated files across the
                // whole tree.
                if (Opt.IsIncludeSubDir())
                {
                    try
                    {
                        // If listing the subfolders fails, the subfolder pass is skipped but this
                        // folder's files are still scanned.
                        DirectoryInfo[] subdirs = dir_info.GetDirectories();

                        foreach (DirectoryInfo subdir in subdirs)  // For each files
                        {
                            try
                            {
                                DirectoryInfo subdirtoScan = subdir;
                                // Only reparse points are resolved. An inaccessible one is
                                // skipped, and a failure while resolving falls back to scanning
                                // the link folder itself.
                                if (Opt.m_followJunctions && (subdir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                                {
                                    try
                                    {
                                        if (JunctionPoint.IsReparsePointAccessible(subdir.FullName))
                                        {
                                            string linkTarget = JunctionPoint.GetTarget(subdir.FullName, false);
                                            if (!string.IsNullOrEmpty(linkTarget))
                                            {
                                                // The link is skipped when its target's full name is
                                                // a case-insensitive character prefix of the folder
                                                // being scanned, that is, the target is this folder
                                                // or an ancestor, for example target 'C:\a' while
                                                // scanning 'C:\a\b'. The test is on characters, so
                                                // 'C:\a' also matches 'C:\ab'.
                                                DirectoryInfo target = new DirectoryInfo(linkTarget);

                                                // Check if target path is subpath of the current iteration , if yes then skip as it'll be anyways traversed.
                                                if (string.Compare(target.FullName, 0, dir_info.FullName, 0, target.FullName.Length, true) == 0)
                                                    continue; // skip

                                                // Its outside the current directory , so scan it with new directory.
                                                subdirtoScan = new DirectoryInfo(linkTarget);
                                            }
                                        }
                                        else // Its Reparse point and is inaccessible, Skip it.
                                        {
                                            continue;
                                        }
                                    }
                                    catch
                                    {

                                    }
                                }
                                // Global options are tested first, then the per-call options. The
                                // same sequence is repeated for files below.
                                if (GlobalOptions.IsPathExcluded(subdirtoScan.FullName, ExcludeRule.Folder))//Excluded Due to Global Rule
                                    continue;
                                if (GlobalOptions.IsSkipHiddenItems() && ((subdirtoScan.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                                    continue; // skip hidden
                                if (GlobalOptions.IsSkipSystemItems() && ((subdirtoScan.Attributes & FileAttributes.System) == FileAttributes.System))
                                    continue; // skip system

                                if (Opt.IsPathExcluded(subdirtoScan.FullName, ExcludeRule.Folder))//Excluded Due to Non-Global Rule
                                    continue;
                                if (Opt.IsSkipHiddenItems() && ((subdirtoScan.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                                    continue; // skip hidden
                                if (Opt.IsSkipSystemItems() && ((subdirtoScan.Attributes & FileAttributes.System) == FileAttributes.System))
                                    continue; // skip system

                                // The recursive call marks the scan as nested and returns the
                                // running count, which then replaces nCount here.
                                nCount = SearchDirectory(DataType, subdirtoScan, ref size, ref realSize, ref NumberofFiles, ref ConflictedCSCount, Opt, nCount, true, coldSSType); // Continue  for all Sub directories
                            }
                            catch
                            {

                            }
                        }
                    }
                    catch (Exception excep) // skip the directory because of MSFS
                    {
                    }
                }
                #region Main Scanning
            try
            {
                int l_NumberofFiles = 0;
                // If listing the files fails, the catch at the end of this method takes over and
                // no end-of-folder progress event is sent.
                FileInfo[] files = dir_info.GetFiles();   
                foreach (FileInfo file in files)  // For each files 
                {
                    // Each enumerated file raises nCount before any filter runs, so the returned
                    // count includes files that are later skipped.
                    nCount++;
                    try
                    {
                    if (GlobalOptions.IsPathExcluded(file.FullName, ExcludeRule.File)) //Excluded Due to Global Rule
                        continue;
                    if (GlobalOptions.IsSkipHiddenItems() && ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                        continue; // skip hidden
                    if (GlobalOptions.IsSkipSystemItems() && ((file.Attributes & FileAttributes.System) == FileAttributes.System))
                        continue; // skip system

                    if (Opt.IsPathExcluded(file.FullName, ExcludeRule.File)) //Excluded Due to Non-Global Rule
                        continue;
                    if (Opt.IsSkipHiddenItems() && ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                        continue; // skip hidden
                    if (Opt.IsSkipSystemItems() && ((file.Attributes & FileAttributes.System) == FileAttributes.System))
                        continue; // skip system

                    // When no extension list and no usable regex is set, every file passes.
                    // Otherwise a file must pass all four tests, with unset parts passing: an
                    // include extension or '.*', not an excluded extension, a match for the
                    // include regex, and no match for the exclude regex. Regexes see the full
                    // path, and the extension is lowercased, so 'Report.DOC' gives '.doc'.
                    if (!((Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0) || (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0) || ((Opt._sIncludeRegexMask != null && Opt._sIncludeRegexMask.Length > 0 && Opt.regexIncludeMatcher != null) || (Opt._sExcludeRegexMask != null && Opt._sExcludeRegexMask.Length > 0 && Opt.regexExcludeMatcher != null)))
                        ||
                        (
                           (Opt.m_aIncludeExtMasks == null || Opt.m_aIncludeExtMasks.Count <= 0
                           || Opt.m_aIncludeExtMasks.Contains(".*") || Opt.m_aIncludeExtMasks.Contains(file.Extension.ToLower()))
                           && (Opt.m_aExcludeExtMasks == null || Opt.m_aExcludeExtMasks.Count <= 0
                           || !Opt.m_aExcludeExtMasks.Contains(file.Extension.ToLower()))
                           &&
                           (Opt._sIncludeRegexMask == null || Opt._sIncludeRegexMask.Length <= 0 || Opt.regexIncludeMatcher == null
                           || Opt.regexIncludeMatcher.IsMatch(file.FullName)
                           )
                           &&
                           (Opt._sExcludeRegexMask == null || Opt._sExcludeRegexMask.Length <= 0 || Opt.regexExcludeMatcher == null
                           || !Opt.regexExcludeMatcher.IsMatch(file.FullName)
                           )
                        ))
                    {
                            // Names are compared lowercased with m_aExcludeFileMask, so entries
                            // there must be lowercase.
                            if (!Opt.m_aExcludeFileMask.Contains(file.Name.ToLower())) //To exclude file names like Thubms.db desktop.ini etc.
                            {
                                // For example, with a 1048576-byte limit, a file of exactly that
                                // size is kept and a file one byte larger is skipped.
                                if (!Opt.IsSizeLimitRulesCreated() || nSizRule <= 0 || file.Length <= nSizRule) // First validate against out size limit if its applicable
                                {
                                    // A file last written exactly at the cutoff is kept.
                                    if (!Opt.IsModDateLimitRulesCreated() || nModDate <= DateTime.MinValue || nModDate <= file.LastWriteTime) // Then validate against the modified date limit if its applicable
                                    {
                                        bool IsFileColdStorage = false;
                                        // Opt was replaced with DefaultOption above if null, so
                                        // this only reads the sync flag.
                                        bool Invariant = (Opt != null) && Opt.m_Invariant;
                                        // True means the path was already met in the files list.
                                        // Such repeats never add to size, realSize or
                                        // NumberofFiles.
                                        if (IsFileScanned(file.FullName, DataType, (DataType == DataSelectionType.ColdStorage), ref IsFileColdStorage, Invariant))
                                        {

                                            #region Cold Storage Conflicts

                                            // In cold-storage scans, a repeat counts as a conflict
                                            // only when its first sighting was not recorded as
                                            // cold storage.
                                            if (DataType == DataSelectionType.ColdStorage) // Here we only need to create conflicts
                                            {
                                                if (!IsFileColdStorage)
                                                    ConflictedCSCount++;

                                                // A progress event goes out only when at least 200
                                                // ms have passed since the last one; the conflict
                                                // count itself is always updated.
                                                TimeSpan dtDiff = new TimeSpan(0, 0, 0, 0, 200);
                                                DateTime dtNow = DateTime.Now;
                                                if (_lastUpdate + dtDiff <= dtNow)
                                                {
                                                    Dictionary<string, string> parm = new Dictionary<string, string>(); // Create a message
                                                    parm.Add("Size", size.ToString()); // That part is ignored afterwards
                                                    parm.Add("Type", DataType.ToString());
                                                    parm.Add("RealSize", realSize.ToString());
                                                    if (DataType == DataSelectionType.ColdStorage)
                                                    {
                                                        parm.Add("CountPlusOne", NumberofFiles.ToString());
                                                        parm.Add("ConflictCount", ConflictedCSCount.ToString());
                                                        if (coldSSType != DataSelectionType.INVALID)
                                                            parm.Add("CSSType", ((int)coldSSType).ToString());
                                                    }
                                                    _actionProgress(DalvoniaErrorCodes.Success, parm);
                                                    parm.Clear();
                                                    _lastUpdate = DateTime.Now;
                                                }
                                            }
                                            #endregion
                                            else if (DataType == DataSelectionType.OCR)
                                            {
                                                //first we check if the file is under OCR extensions
                                                if (Opt.IsFileOCR(file.FullName))
                                                {
                                                    // An OCR repeat still adds its page count.
                                                    // ConflictedCSCount carries the OCR page total and
                                                    // is sent as OCRCount, without throttling.
                                                    ConflictedCSCount += PageCounter.GetInstance().GetPageCount(file.FullName);
                                                    Dictionary<string, string> parm2 = new Dictionary<string, string>(); // Create a message
                                                    parm2.Add("OCRCount", ConflictedCSCount.ToString());
                                                    parm2.Add("Type", DataType.ToString());
                                                    // send another progress notification for OCR
                                                    _actionProgress(DalvoniaErrorCodes.Success, parm2);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            #region Cold Storage Free Space Increment. We are only interested in Conflicts from notificaitons 
                                            // A first-seen OCR file adds its pages before the
                                            // cache check below, so even an unchanged cached file
                                            // has its pages counted.
                                            if (DataType == DataSelectionType.OCR)
                                            {
                                                //first we check if the file is under OCR extensions
                                                if (Opt.IsFileOCR(file.FullName))
                                                {
                                                    // This event shares the 200 ms throttle with the
                                                    // other mid-scan events.
                                                    ConflictedCSCount += PageCounter.GetInstance().GetPageCount(file.FullName);
                                                    TimeSpan dtOCRDiff = new TimeSpan(0, 0, 0, 0, 200);
                                                    DateTime dtOCRNow = DateTime.Now;
                                                    if (_lastUpdate + dtOCRDiff <= dtOCRNow)
                                                    {
                                                        Dictionary<string, string> parm3 = new Dictionary<string, string>(); // Create a message
                                                        parm3.Add("OCRSize", size.ToString());
                                                        parm3.Add("Type", DataType.ToString());
                                                        parm3.Add("RealSize", realSize.ToString());
                                                        parm3.Add("OCRCount", ConflictedCSCount.ToString());
                                                        parm3.Add("CountPlusOneOCR", NumberofFiles.ToString());
                                                        // send another progress notification for OCR
                                                        _actionProgress(DalvoniaErrorCodes.Success, parm3);
                                                        parm3.Clear();
                                                        _lastUpdate = DateTime.Now;
                                                    }
                                                }
                                            }

                                            #endregion

                                            ulong nVersionkey = 0;
                                            bool bIsDataChunksyncCandidate = false;
                                            // Cached records are only consulted when there are
                                            // any. The hash follows m_Invariant, matching the
                                            // choice IsFileScanned made for this file.
                                            if (m_dicCachedDBRecords != null && m_dicCachedDBRecords != null && m_dicCachedDBRecords.Count > 0)
                                            {
                                                ulong Hash;
                                                if (Opt != null && !Opt.m_Invariant){
                                                    Hash = HashGenerator.sComputeHashForString(file.FullName);
                                                }
                                                else
                                                {
                                                    Hash = HashGenerator.sComputeHashForStringInvariant(file.FullName);
                                                }
                                                try
                                                {
                                                    if (m_dicCachedDBRecords.ContainsKey(Convert.ToUInt64(Hash)))
                                                    {
                                                        VersioningInfo vInfo = new VersioningInfo();
                                                        m_dicCachedDBRecords.TryGetValue(Hash, out vInfo);
                                                        // An unchanged file, with the same UTC modified time
                                                        // as its record, adds only to realSize and is
                                                        // skipped. It is not counted in NumberofFiles and
                                                        // raises no progress event.
                                                        if (vInfo.m_ModDate == file.LastWriteTimeUtc) // Means we can skip it.
                                                        {
                                                            realSize += file.Length;
                                                            continue;
                                                        }
                                                        else if (BLExts.Contains(file.Extension) && file.Length > MinBlSize)
                                                        {
                                                            // A changed file with an extension in BLExts and a
                                                            // size over 5 MB adds only the absolute size
                                                            // difference to size. For example, a record of
                                                            // 10485760 bytes and a file of 12582912 bytes add
                                                            // 2097152 to size and 12582912 to realSize.
                                                            ulong delta = 0;
                                                            if (file.Length > vInfo.m_llSize)
                                                                delta = (ulong)(file.Length - vInfo.m_llSize);
                                                            else
                                                                delta = (ulong)(vInfo.m_llSize - file.Length);
                                                            nVersionkey = delta;
                                                            bIsDataChunksyncCandidate = true;
                                                        }
                                                    }
                                                }
                                                catch (Exception excep)
                                                {
                                                    //to solve a bug when the file has a hash in the DB with NULL modification date in the notification
                                                    //this part will fail, so we need to resolve this issue
                                                    //we will make the file part of the notifications, just as the files that aren't in the DB
                                                }
                                            }
                                            // Both kinds of file add their full length to
                                            // realSize; only size differs.
                                            if (bIsDataChunksyncCandidate)
                                            {
                                                size += (long)nVersionkey;
                                                realSize += file.Length;
                                            }
                                            else // OK 
                                            {
                                            size += file.Length;
                                            realSize += file.Length;
                                            }
                                            // Only files that reach this point count toward
                                            // NumberofFiles. l_NumberofFiles counts the same files
                                            // for this folder alone.
                                            l_NumberofFiles++;
                                            NumberofFiles += 1;

                                            #region Progress Notifier
                                            // The totals are already updated, so an event held
                                            // back by the throttle loses nothing; the next event
                                            // or the end-of-folder event carries the same numbers.
                                            TimeSpan dtDiff = new TimeSpan(0, 0, 0, 0, 200);
                                            DateTime dtNow = DateTime.Now;
                                            if (_lastUpdate + dtDiff <= dtNow)
                                            {
                                                Dictionary<string, string> parm = new Dictionary<string, string>();
                                                // Non-OCR events carry Size, while OCR events send
                                                // the same value as OCRSize together with the page
                                                // total. The count key differs by scan type:
                                                // CountPlusOne, CountPlusOneOCR or
                                                // CountPlusOneInstant.
                                                if (DataType != DataSelectionType.OCR)
                                                    parm.Add("Size", size.ToString());
                                                parm.Add("Type", DataType.ToString());
                                                parm.Add("RealSize", realSize.ToString());
                                                if (DataType == DataSelectionType.ColdStorage)
                                                {
                                                    parm.Add("CountPlusOne", NumberofFiles.ToString());
                                                    parm.Add("ConflictCount", ConflictedCSCount.ToString());
                                                }
                                                else if (DataType == DataSelectionType.OCR)
                                                {
                                                    parm.Add("OCRSize", size.ToString());
                                                    parm.Add("OCRCount", ConflictedCSCount.ToString());
                                                    parm.Add("CountPlusOneOCR", NumberofFiles.ToString());
                                                }
                                                else
                                                {
                                                    parm.Add("CountPlusOneInstant", NumberofFiles.ToString());
                                                }
                                                // The cold-storage subtype is added for any scan
                                                // type when one was given.
                                                if (coldSSType != DataSelectionType.INVALID)
                                                    parm.Add("CSSType", ((int)coldSSType).ToString());
                                                _actionProgress(DalvoniaErrorCodes.Success, parm);
                                                parm.Clear();
                                                _lastUpdate = DateTime.Now;
                                            }
                                            #endregion Progress Notifier
                                        }
                                    }
                                }
                            }
                    }
                    }
                    catch
                    {
                    }
                }
                #region Progress Notifier
                // Each folder ends with an unthrottled event carrying the running totals, so
                // listeners see the totals after every folder even when the throttle held back the
                // last mid-scan event.
                Dictionary<string, string> parm1 = new Dictionary<string, string>();
                if (DataType != DataSelectionType.OCR)
                    parm1.Add("Size", size.ToString());
                parm1.Add("Type", DataType.ToString());
                parm1.Add("RealSize", realSize.ToString());
                if (DataType == DataSelectionType.ColdStorage)
                {
                    parm1.Add("CountPlusOne", NumberofFiles.ToString());
                    parm1.Add("ConflictCount", ConflictedCSCount.ToString());
                    // Here, unlike in the mid-scan event, the cold-storage subtype is only added
                    // for cold-storage scans.
                    if (coldSSType != DataSelectionType.INVALID)
                        parm1.Add("CSSType", ((int)coldSSType).ToString());
                }
                else if (DataType == DataSelectionType.OCR)
                {
                        parm1.Add("OCRSize", size.ToString());
                        parm1.Add("OCRCount", ConflictedCSCount.ToString());
                        parm1.Add("CountPlusOneOCR", NumberofFiles.ToString());
                }
                else
                {
                    parm1.Add("CountPlusOneInstant", NumberofFiles.ToString());
                }
                _actionProgress(DalvoniaErrorCodes.Success, parm1);
                parm1.Clear();
                #endregion Progress Notifier
            }
            catch (Exception excep)
            {
                // A failure while listing or processing this folder's files ends its pass. The
                // totals and nCount keep whatever was added before the failure.
                string stRet = excep.StackTrace.Substring(excep.StackTrace.Length - 7, 7);
            }
            #endregion Main Scanning

            // The count includes subfolder files gathered by the recursive calls above.
            return nCount; ;
        }

        /// <summary>
        /// Applies the scan filters to one file path and, when the file passes, adds it to the same
        /// totals and raises the same kinds of progress events as SearchDirectory, but without
        /// throttling. A few details differ: file-name masks are checked before path rules, a '.*'
        /// exclude mask rejects every file, and a file last written exactly at the date cutoff is
        /// dropped.
        /// </summary>
        public void CheckFileInclusion(DataSelectionType DataType, string filePath, ref long size, ref long realSize, ref int NumberOfFiles, ref int ConflictedCSCount, ScanOptions Opt, DataSelectionType coldStorageSSType = DataSelectionType.INVALID)
        {
            if (Opt == null)
            {
                Opt = DefaultOption;
            }
            
            FileInfo file = null;
            try
            {
                 // FileInfo can be built for a file that does not exist. A path it rejects ends
                 // the call without changing any total.
                 file = new FileInfo(filePath);
            }
            catch
            {
                return;
            }
            if (file == null)
                return;
            long nSizRule = long.MaxValue;
            DateTime nModDate = DateTime.MinValue;

            if (Opt.IsSizeLimitRulesCreated())
            {
                // The limits are looked up using the file path itself as the prefix target.
                nSizRule = Opt.GetSizeRule(filePath); // Get the lowest of all size rule(s)
                if (nSizRule == long.MaxValue)
                    nSizRule = 0; // We assume, there is no rule whatsoever
            }
            if (Opt.IsModDateLimitRulesCreated())
            {
                nModDate = Opt.GetModDateRule(filePath); // Get the latest of all modified date rule(s)
            }
            #region Main Scanning


            // Global options apply first here too, starting with their file-name list.
            if (GlobalOptions.m_aExcludeFileMask.Contains(file.Name.ToLower()))
                return;

            if (GlobalOptions.IsPathExcluded(file.FullName, ExcludeRule.File)) //Excluded Due to Global Rule
                return;
            if (GlobalOptions.IsSkipHiddenItems() && ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                return; // skip hidden
            if (GlobalOptions.IsSkipSystemItems() && ((file.Attributes & FileAttributes.System) == FileAttributes.System))
                return; // skip system

            if (Opt.m_aExcludeFileMask.Contains(file.Name.ToLower()))
                return;
            // bInclusionRulePassed is true, so exclude entries without masks only match a key
            // equal to this path.
            if (Opt.IsPathExcluded(file.FullName, ExcludeRule.File, true)) //Excluded Due to Non-Global Rule
                return;
            if (Opt.IsSkipHiddenItems() && ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                return; // skip hidden
            if (Opt.IsSkipSystemItems() && ((file.Attributes & FileAttributes.System) == FileAttributes.System))
                return; // skip system

            // As in SearchDirectory, masks are only tested when at least one extension list or
            // usable regex is set. Each test below can end the call on its own.
            if ((!String.IsNullOrEmpty(Opt._sIncludeRegexMask) && Opt.regexIncludeMatcher != null) || (!String.IsNullOrEmpty(Opt._sExcludeRegexMask) && Opt.regexExcludeMatcher != null) || ((Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0) || (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0)))
            {
                if (Opt._sIncludeRegexMask != null && Opt._sIncludeRegexMask.Length > 0 && Opt.regexIncludeMatcher != null)
                {
                    if (!Opt.regexIncludeMatcher.IsMatch(file.FullName))
                        return;
                }
                if (Opt._sExcludeRegexMask != null && Opt._sExcludeRegexMask.Length > 0 && Opt.regexExcludeMatcher != null)
                {
                    if (Opt.regexExcludeMatcher.IsMatch(file.FullName))
                        return;
                }
                if (Opt.m_aIncludeExtMasks != null && Opt.m_aIncludeExtMasks.Count > 0)
                {
                    // '.*' in the include list accepts any extension; otherwise the lowercased
                    // extension must be listed.
                    if (!Opt.m_aIncludeExtMasks.Contains(".*") && !Opt.m_aIncludeExtMasks.Contains(file.Extension.ToLower()))
                        return;
                }

                if (Opt.m_aExcludeExtMasks != null && Opt.m_aExcludeExtMasks.Count > 0)
                {
                    // '.*' among the exclude extensions rejects every file.
                    if (Opt.m_aExcludeExtMasks.Contains(".*"))
                        return;
                    else if (Opt.m_aExcludeExtMasks.Contains(file.Extension.ToLower()))
                        return;
                }

           }
                
                // For example, with a 1048576-byte limit, a file of 1048577 bytes is dropped.
                if (Opt.IsSizeLimitRulesCreated() && nSizRule > 0 && file.Length > nSizRule)
                    return;
                // A file last written at or before the cutoff is dropped, so only strictly newer
                // files are counted.
                if (Opt.IsModDateLimitRulesCreated() && nModDate > DateTime.MinValue && nModDate.CompareTo(file.LastWriteTime) >= 0 ) // Then validate against the modified date limit if its applicable
                    return;
                    bool IsFileColdStorage = false;
                    bool Invariant = (Opt != null) && Opt.m_Invariant;
                    // Repeats are never added to the totals. A cold-storage scan may count a
                    // conflict, an OCR scan adds pages, and other types just return.
                    if (IsFileScanned(file.FullName, DataType, (DataType == DataSelectionType.ColdStorage), ref IsFileColdStorage, Invariant))
                    {

                        #region Cold Storage Conflicts

                        if (DataType == DataSelectionType.ColdStorage) // Here we only need to create conflicts
                        {
                            if (!IsFileColdStorage)
                                ConflictedCSCount++;

                            // Unlike the matching event in SearchDirectory, this one is not
                            // throttled.
                            Dictionary<string, string> parm = new Dictionary<string, string>(); // Create a message
                            parm.Add("Size", size.ToString());
                            parm.Add("Type", DataType.ToString());
                            parm.Add("RealSize", realSize.ToString());
                            if (DataType == DataSelectionType.ColdStorage)
                            {
                                parm.Add("CountPlusOne", NumberOfFiles.ToString());
                                parm.Add("ConflictCount", ConflictedCSCount.ToString());
                                if (coldStorageSSType != DataSelectionType.INVALID)
                                    parm.Add("CSSType", ((int)coldStorageSSType).ToString());
                            }
                            _actionProgress(DalvoniaErrorCodes.Success, parm);
                            return;
                        }
                        else if (DataType == DataSelectionType.OCR)
                        {
                            //first we check if the file is under OCR extensions
                            if (Opt.IsFileOCR(file.FullName))
                            {
                                ConflictedCSCount += PageCounter.GetInstance().GetPageCount(file.FullName);
                                Dictionary<string, string> parm = new Dictionary<string, string>(); // Create a message
                                parm.Add("OCRSize", size.ToString());
                                parm.Add("OCRCount", ConflictedCSCount.ToString());
                                parm.Add("Type", DataType.ToString());
                                // send another progress notification for OCR
                                _actionProgress(DalvoniaErrorCodes.Success, parm);
                            }
                        }
                        return;

                        #endregion
                    }

                    if (m_dicCachedDBRecords != null && m_dicCachedDBRecords != null && m_dicCachedDBRecords.Count > 0)
                    {
                        // The cache is always looked up with the invariant hash here, whatever
                        // m_Invariant says.
                        ulong Hash = HashGenerator.sComputeHashForStringInvariant(file.FullName);

                        try
                        {
                            if (m_dicCachedDBRecords.ContainsKey(Convert.ToUInt64(Hash)))
                            {
                                VersioningInfo vInfo = new VersioningInfo();
                                m_dicCachedDBRecords.TryGetValue(Hash, out vInfo);

                                // An unchanged cached file adds only to realSize and reports
                                // progress without counting toward NumberOfFiles. On this path, an
                                // OCR scan adds the file's pages only when the file has an OCR
                                // extension.
                                if (vInfo.m_ModDate == file.LastWriteTimeUtc) // Means we can skip it.
                                {
                                    realSize += file.Length;
                                    Dictionary<string, string> parm = new Dictionary<string, string>();
                                    if (DataType != DataSelectionType.OCR)
                                        parm.Add("Size", size.ToString());
                                    parm.Add("Type", DataType.ToString());
                                    parm.Add("RealSize", realSize.ToString());
                                    if (DataType == DataSelectionType.ColdStorage)
                                    {
                                      
                                        if (coldStorageSSType != DataSelectionType.INVALID)
                                            parm.Add("CSSType", ((int)coldStorageSSType).ToString());
                                    }
                                    else if (DataType == DataSelectionType.OCR)
                                    {
                                        if (Opt.IsFileOCR(file.FullName))
                                        {
                                            ConflictedCSCount += PageCounter.GetInstance().GetPageCount(file.FullName);
                                            parm.Add("OCRCount", ConflictedCSCount.ToString());
                                            parm.Add("OCRSize", size.ToString());
                                        }
                                    }
                                    _actionProgress(DalvoniaErrorCodes.Success, parm);
                                    parm.Clear();
                                    return;
                                }
                            }
                        }
                        catch (Exception excep)
                        {
                            //to solve a bug when the file has a hash in the DB with NULL modification date in the notification
                            //this part will fail, so we need to resolve this issue
                            //we will make the file part of the notifications, just as the files that aren't in the DB
                        }
                    }
                   
                    // There is no size-difference rule here: a changed cached file is counted in
                    // full, whatever BLExts holds.
                    try
                    {
                        size += file.Length;
                        realSize += file.Length;
                    }
                    catch
                    {
                        
                    }

            // Counted before the event is built, so listeners see the new total.
            NumberOfFiles += 1;

            #region Progress Notifier
            Dictionary<string, string> parm1 = new Dictionary<string, string>();
            if (DataType != DataSelectionType.OCR)
                parm1.Add("Size", size.ToString());
            parm1.Add("Type", DataType.ToString());
            parm1.Add("RealSize", realSize.ToString());
            if (DataType == DataSelectionType.ColdStorage)
            {
                parm1.Add("CountPlusOne", NumberOfFiles.ToString());
                parm1.Add("ConflictCount", ConflictedCSCount.ToString());
                if (coldStorageSSType != DataSelectionType.INVALID)
                    parm1.Add("CSSType", ((int)coldStorageSSType).ToString());
            }
            else if (DataType == DataSelectionType.OCR)
            {
                // For OCR scans, pages of a first-seen file are added here, and the OCR keys are
                // only sent when the file has an OCR extension.
                if(Opt.IsFileOCR(file.FullName))
                {
                    ConflictedCSCount += PageCounter.GetInstance().GetPageCount(file.FullName);
                    parm1.Add("OCRCount", ConflictedCSCount.ToString());
                    parm1.Add("OCRSize", size.ToString());
                    parm1.Add("CountPlusOneOCR", NumberOfFiles.ToString());
                }
            }
            else
            {
                parm1.Add("CountPlusOneInstant", NumberOfFiles.ToString());
            }
            _actionProgress(DalvoniaErrorCodes.Success, parm1);
            parm1.Clear();
            #endregion Progress Notifier

            #endregion
        }

        /// <summary>
        /// Formats a byte count with 1024-based units and up to two decimals. For example, 512
        /// gives '512 B', 1536 gives '1.5 KB' and 5242880 gives '5 MB'. The thresholds pick the
        /// largest unit not above the value, and the decimal separator follows the current culture.
        /// </summary>
        public static string ConvertSizeToString(ulong nSize)
        {
            // Size's In TBs
            string retSize;
            float nSizInBytes = 0;
            ulong nDivisor = 1024;
            // Math.Pow works in double, and powers of 1024 up to the fourth are exact there, so
            // the casts give exact divisors.
            ulong nMBDivisor = (ulong)Math.Pow(nDivisor, 2);
            ulong nGBDivisor = (ulong)Math.Pow(nDivisor, 3);
            ulong nTBDivisor = (ulong)Math.Pow(nDivisor, 4);
            if (nSize >= nTBDivisor)
            {
                nSizInBytes = (float)(nSize) / (nTBDivisor);
                // The '0.##' format drops trailing zeros, so 1099511627776 bytes gives '1 TB'
                // rather than '1.00 TB'.
                retSize = String.Format("{0:0.##} TB", (float)nSizInBytes);
            }
                // Size's In GBs
            else if (nSize >= nGBDivisor)
            {
                nSizInBytes = (float)(nSize) / (nGBDivisor);
                retSize = String.Format("{0:0.##} GB", (float)nSizInBytes);
            }
            else if (nSize >= nMBDivisor)
            {
                nSizInBytes = (float)(nSize) / (nMBDivisor);
                retSize = String.Format("{0:0.##} MB", nSizInBytes);
            }
            else if (nSize >= nDivisor)
            {
                nSizInBytes = (float)(nSize) / (nDivisor);
                retSize = String.Format("{0:0.##} KB", nSizInBytes);
            }
            else
            {
                nSizInBytes = (float)(nSize);
                // Below 1024 the value is shown as a whole number of bytes with no decimals.
                retSize = String.Format("{0} B", (long)nSizInBytes);
            }
            return retSize;
        }
        #endregion Public Methods
    }
}
