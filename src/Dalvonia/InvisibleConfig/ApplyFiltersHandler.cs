/*
 * Decides whether an incoming filter policy, given as XML, differs from the one last applied, and
 * stores it if it does. ApplyFilters drives the flow. LoadFilters parses the new XML into
 * _newFilters and reloads the previously stored raw XML into _oldFilters, and CompareFilters
 * checks the two sets. Only on a change does SaveFilters write a rewritten Filters document, while
 * the raw input is kept for the next comparison. ParseFiltersXML keys each filter by a hash of its
 * path and merges filters that share a key through CondenseFilter. Both dictionaries live on the
 * instance, so _oldFilters keeps its earlier contents when no saved file exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Dalvonia;
using LanreNor;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleFilters
    {
        /// <summary>
        /// One filter rule as parsed from the request. SizeFilter holds UInt64.MaxValue,
        /// DateFilterAsFileTime holds 0 and MaskType holds -1 when the matching attribute was
        /// absent.
        /// </summary>
        public class Filter : IEquatable<Filter>
        {
            public string Path { get; set; }
            public string Mask { get; set; }
            public bool IsRegEx { get; set; }
            public UInt64 SizeFilter { get; set; }
            public UInt64 DateFilterAsFileTime { get; set; }
            public int MaskType { get; set; }

            /// <summary>
            /// Path compares case-insensitively under the invariant culture, while Mask and the
            /// other fields must match exactly; CompareFilters relies on this through Except.
            /// </summary>
            public bool Equals(Filter other)
            {
                if (other == null) return false;
                return 
                    string.Compare(this.Path, other.Path, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                    this.Mask == other.Mask &&
                    this.IsRegEx == other.IsRegEx &&
                    this.SizeFilter == other.SizeFilter &&
                    this.DateFilterAsFileTime == other.DateFilterAsFileTime &&
                    this.MaskType == other.MaskType;
            }

            /// <summary>
            /// Only Path feeds the hash, so filters with identical Path text but different mask,
            /// size or date share a hash and Equals tells them apart.
            /// </summary>
            public override int GetHashCode()
            {
                //Get hash code for the Path property.
                int hashProductCode = Path == null ? 0 : Path.GetHashCode();

                return hashProductCode;
            }
        }

        /// <summary>
        /// Filters from the current request, keyed by the hash of each path; SortedDictionary keeps
        /// them in key order, which is the order SaveFilters writes them in.
        /// </summary>
        private SortedDictionary<UInt64, Filter> _newFilters;
        /// <summary>
        /// Filters parsed from the raw XML stored by the last request that changed the policy.
        /// </summary>
        private SortedDictionary<UInt64, Filter> _oldFilters;

        public InvisibleFilters()
        {
            _newFilters = new SortedDictionary<UInt64, Filter>();
            _oldFilters = new SortedDictionary<UInt64, Filter>();
        }

        /// <summary>
        /// Returns true on every path that does not throw, so the outcome is carried by the two
        /// flags. With unchanged filters both flags stay false; with changed filters needRestart is
        /// true and shouldRunNow follows forcerunbackup.
        /// </summary>
        public bool ApplyFilters(string newFiltersXml, out bool needRestart, out bool shouldRunNow)
        {
            needRestart = false;
            shouldRunNow = false;

            // Empty input, malformed XML or a filter without a path throws here, before anything
            // is written.
            LoadFilters(newFiltersXml);
            
            var result = CompareFilters();
            if (result == PolicyErrors.None) return true;

            needRestart = true;

            // The converted document goes to FiltersPath before the raw XML is stored below.
            SaveFilters();

            
			XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(newFiltersXml);

            var xSaver = Settings.GetInstance();
			// The raw request is stored unchanged because LoadSavedSelections parses this file
			// with the request format; the file written by SaveFilters uses different element and
			// attribute names.
			Settings.SaveXml(xDoc, xSaver._DalvoniaPaths.InvisibleClientFiltersPath);

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(newFiltersXml);
                XmlNode filters = doc.SelectSingleNode("root/filters/forcerunbackup");
                // A missing forcerunbackup element counts as a request to run now.
                if (filters == null)
                {
                    shouldRunNow = true;
                }
                else
                {
                    // Only the exact text "true" gives true, so "True" or "1" give false.
                    shouldRunNow = (filters.InnerText.CompareTo("true") == 0);
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Writes one Filter element per dictionary entry, so filters merged by ParseFiltersXML
        /// appear once, in key order.
        /// </summary>
        void SaveFilters()
        {
            XmlDocument xDoc = new XmlDocument();
			XmlElement newRoot = xDoc.CreateElement(string.Empty, "Filters", string.Empty);
            xDoc.AppendChild(newRoot);

            foreach (var filterKvp in _newFilters)
            {
                XmlElement newNode = xDoc.CreateElement("Filter");

                XmlAttribute newAtt = xDoc.CreateAttribute("Path");
                newAtt.Value = filterKvp.Value.Path;
                newNode.Attributes.Append(newAtt);

                newAtt = xDoc.CreateAttribute("Mask");
                newAtt.Value = filterKvp.Value.Mask;
                newNode.Attributes.Append(newAtt);

                newAtt = xDoc.CreateAttribute("MaskType");
                // Any positive MaskType becomes "2", while both 0 and the absent value -1 become
                // "0".
                newAtt.Value = filterKvp.Value.MaskType > 0 ? "2" : "0";
                newNode.Attributes.Append(newAtt);

                newAtt = xDoc.CreateAttribute("isRegEx");
                newAtt.Value = filterKvp.Value.IsRegEx ? "1" : "0";
                newNode.Attributes.Append(newAtt);

                // Size is left out when it holds the MaxValue sentinel for a missing size
                // attribute.
                if (filterKvp.Value.SizeFilter < UInt64.MaxValue)
                {
                    newAtt = xDoc.CreateAttribute("Size");
                    newAtt.Value = filterKvp.Value.SizeFilter.ToString();
                    newNode.Attributes.Append(newAtt);
                }

                // Date is left out when it is 0, the value for a missing date attribute.
                if (filterKvp.Value.DateFilterAsFileTime > 0)
                {
                    newAtt = xDoc.CreateAttribute("Date");
                    newAtt.Value = filterKvp.Value.DateFilterAsFileTime.ToString();
                    newNode.Attributes.Append(newAtt);
                }

                newAtt = xDoc.CreateAttribute("ID");
                // A new 32-digit hex GUID is made on every save, so a filter's ID differs from one
                // save to the next.
                newAtt.Value = Guid.NewGuid().ToString("N");
                newNode.Attributes.Append(newAtt);

                newRoot.AppendChild(newNode);
            }
            
            xDoc.AppendChild(newRoot);

            Settings.SaveXml(xDoc, Settings.GetInstance()._DalvoniaPaths.FiltersPath);
        }

        /// <summary>
        /// The new set is parsed before the saved file is read, so a bad request throws without
        /// touching _oldFilters.
        /// </summary>
        private void LoadFilters(string filtersXml)
        {
            if(String.IsNullOrEmpty(filtersXml))
                throw new Exception("Malformed request");

            _newFilters = this.ParseFiltersXML(filtersXml);

            LoadSavedSelections();
        }

        /// <summary>
        /// Reports a change when the counts differ or any new filter has no equal in the old set.
        /// Example: old {A, B} and new {A} differ in count; old {A, B} and new {A, C} have equal
        /// counts, but Except yields C. The count check is needed because Except alone misses
        /// removed filters.
        /// </summary>
        private PolicyErrors CompareFilters()
        {
            var result = _newFilters.Values.Except(_oldFilters.Values);

            if (_newFilters.Count() != _oldFilters.Count() || result.Any())
            {
                return PolicyErrors.PolicyChanged;
            }

            return PolicyErrors.None;
        }

        private void LoadSavedSelections()
        {
            // Without a saved file, _oldFilters stays as it was, which is empty on a new instance,
            // so any non-empty new set counts as a change.
            if (!System.IO.File.Exists(Settings.GetInstance()._DalvoniaPaths.InvisibleClientFiltersPath))
                return;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(Settings.GetInstance()._DalvoniaPaths.InvisibleClientFiltersPath);
            if (String.IsNullOrEmpty(doc.OuterXml))
                return;

            _oldFilters = ParseFiltersXML(doc.OuterXml);
        }

        /// <summary>
        /// Merges a second filter for the same path key into the first, changing savedFilter in
        /// place. When only one of them is a regex, the new filter is dropped. Regex masks join
        /// with "|", and other masks join with ";" after trailing separators are trimmed; for
        /// example, "*.doc;" and "*.txt, " give "*.doc;*.txt".
        /// </summary>
        private Filter CondenseFilter(Filter savedFilter, Filter newFilter)
        {
            if (savedFilter.IsRegEx != newFilter.IsRegEx)
                return savedFilter;

            savedFilter.Mask = savedFilter.IsRegEx ?
                String.Format("{0}|{1}", savedFilter.Mask, newFilter.Mask) :
                String.Format("{0};{1}", savedFilter.Mask.TrimEnd(';', ',', ' '), newFilter.Mask.TrimEnd(';', ',', ' '));// Condense the two

            // Keeps the earlier nonzero date: saved 500 with new 300 gives 300, but a saved 0 is
            // never replaced, so saved 0 with new 300 stays 0.
            if (savedFilter.DateFilterAsFileTime > newFilter.DateFilterAsFileTime && newFilter.DateFilterAsFileTime != 0)
            {
                savedFilter.DateFilterAsFileTime = newFilter.DateFilterAsFileTime;
            }

            // Keeps the larger size. A new MaxValue, meaning no size attribute, is ignored, and a
            // saved MaxValue is never lowered.
            if (savedFilter.SizeFilter < newFilter.SizeFilter && newFilter.SizeFilter != UInt64.MaxValue)
            {
                savedFilter.SizeFilter = newFilter.SizeFilter;
            }

            return savedFilter;
        }

        /// <summary>
        /// Reads filter elements under /root/filters with lowercase attribute names, which is the
        /// request format and not the one SaveFilters writes.
        /// </summary>
        private SortedDictionary<UInt64, Filter> ParseFiltersXML(string filtersXml)
        {
            var filters = new SortedDictionary<UInt64, Filter>();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(filtersXml);
            var anyNode = doc.SelectNodes("/root/filters/filter");
            if (anyNode == null)
                throw new Exception("Malformed request");

            foreach (XmlNode node in anyNode)
            {
                // Filter elements without any attributes are skipped rather than rejected.
                if (node.Attributes == null || node.Attributes.Count == 0)
                    continue;

                var currentFilter = new Filter();

                XmlAttribute path = node.Attributes["path"];
                currentFilter.Path = (path == null) ? "" : path.Value;
                // A present but empty path throws just like a missing one, and this fails the
                // whole parse.
                if (String.IsNullOrEmpty(currentFilter.Path))
                    throw new Exception("No path specified for filter");

                XmlAttribute mask = node.Attributes["mask"];
                currentFilter.Mask = (mask == null) ? "" : mask.Value;

                var maskType = node.Attributes["masktype"];
                // masktype must be integer text or Convert throws; when it is absent the value is
                // -1.
                currentFilter.MaskType = maskType == null ? -1 : Convert.ToInt32(maskType.Value);

                XmlAttribute regex = node.Attributes["regex"];
                currentFilter.IsRegEx = (regex != null) && (regex.Value == "1");

                XmlAttribute size = node.Attributes["size"];
                // A missing size becomes MaxValue so that CondenseFilter and SaveFilters can tell
                // it apart from a real limit.
                currentFilter.SizeFilter = size == null ? UInt64.MaxValue : Convert.ToUInt64(size.Value);

                XmlAttribute date = node.Attributes["date"];
                currentFilter.DateFilterAsFileTime = date == null ? 0 : Convert.ToUInt64(date.Value);

                // Filters whose paths give the same key are merged, so the dictionary holds at
                // most one filter per key.
                UInt64 pathId = Platform.ComputeHash(currentFilter.Path);
                if (filters.ContainsKey(pathId))
                {
                    var savedFilter = filters[pathId];
                    currentFilter = CondenseFilter(savedFilter, currentFilter);
                }
                filters[pathId] = currentFilter;
            }
            return filters;
        }
    }
}
