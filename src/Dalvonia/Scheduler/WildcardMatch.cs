using System.Text.RegularExpressions;

namespace Dalvonia.Scheduler
{
    public static class WildcardMatch
    {
        /// <summary>
        /// True when the text matches the pattern: * any characters, ? one character, case ignored.
        /// </summary>
        public static bool IsLike(string pattern, string text)
        {
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
