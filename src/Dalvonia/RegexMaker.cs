/*
 * Turns semicolon-separated wildcard patterns into one case-insensitive regular expression of
 * alternatives. MakeRegEx converts the input through ConvertWildCardsToRegEx, then checks the
 * result with IsValidRegEx. It returns false with an empty result for empty input or a pattern
 * that fails to parse.
 */
using System;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    public class RegexMaker
    {
        public static bool IsValidRegEx(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return false;

            try
            {
                // Matching against empty input forces the pattern to be parsed, and a parse
                // failure throws and is reported as false.
                Regex.IsMatch(string.Empty, pattern);
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }

        public static bool MakeRegEx(string inputPattern, out string RegexResult)
        {
            if (string.IsNullOrEmpty(inputPattern))
            {
                RegexResult = string.Empty;
                return false;
            }

            string r = ConvertWildCardsToRegEx(inputPattern);
            if (IsValidRegEx(r))
            {
                RegexResult = r;
                return true;
            }
            else
            {
                RegexResult = string.Empty;
                return false;
            }
        }

        public static string ConvertWildCardsToRegEx(string wildcards)
        {
            string regex = string.Empty;
            // Trailing semicolons and spaces are removed first so Split yields no empty final
            // pattern.
            wildcards = TrimTrailingSemiColon(wildcards);

            foreach (string wildPat in wildcards.ToLower().Split(';'))
            {
                string pattern = wildPat;

                if (pattern == "*.*")
                    pattern = "*";

                // Example: "*.txt" escapes to "\*\.txt" and becomes ".*\.txt$". Each pattern is
                // anchored only at the end, and a missing leading ".*" is added so it can match
                // anywhere.
                string pat = Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (!pat.StartsWith(".*", StringComparison.Ordinal))
                    pat = ".*" + pat;

                if (regex.Length > 0)
                    regex += "|";
                regex = regex + "(?i:" + pat + ")";
            }
            return regex;
        }

        private static string TrimTrailingSemiColon(string value)
        {
            int trailingLen = 0;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                char ch = value[i];
                if (ch != ';' && ch != ' ') break;
                trailingLen++;
            }

            if (trailingLen > 0)
                return value.Substring(0, value.Length - trailingLen);
            else
                return value;
        }
    }
}
