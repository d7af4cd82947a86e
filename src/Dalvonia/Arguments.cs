using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Dalvonia
{
    [Serializable]
    public class Arguments
    {
        /// <summary>
        ///     Variable to hold the collection of arguments, k=>v
        /// </summary>
        public StringDictionary Parameters;

        /// <summary>
        ///     Variable to hold the original argument keys
        /// </summary>
        public List<string> OriginalKeys;

        /// <summary>
        ///     Gets the number of arguments.
        /// </summary>
        /// <value>An integer value representing the number of keys in the case - insensitive dictionary.</value>
        public int GetCount()
        {
            // Parameters is a public field and may be set to null from outside, in which case the
            // count is zero.
            return Parameters != null ? Parameters.Count : 0;
        }

        /// <summary>
        ///     Retrieves a parameter, or an empty string if the KVP doesn't exist.
        ///     Note: Lookup is Case In-Sensitive.
        /// </summary>
        /// <param name="sArg">
        ///     The key we wish to retrieve:
        ///     -param or /param will find the value "param" - (the value is insensitive)
        /// </param>
        /// <returns>Value or empty string</returns>
        public string GetValue(string sArg)
        {
            // A missing key yields an empty string here, unlike the indexer.
            if (Parameters == null) return string.Empty;
            if (Parameters.ContainsKey(sArg))
                return Parameters[sArg];

            return string.Empty;
        }

        /// <summary>
        ///     This parses the Arguments arguments provided to this application.
        /// </summary>
        public Arguments(string[] Args)
        {
            // StringDictionary stores keys lowercased, so lookups ignore case. OriginalKeys keeps
            // each key as typed, in first-seen order.
            Parameters = new StringDictionary();
            OriginalKeys = new List<string>();

            // Only one leading '-' or '/' is split off, so "-name" gives ["", "name"] and "value"
            // gives ["value"]. Any token starting with either character is read as a switch, never
            // as a value.
            var Spliter = new Regex("^-|^/",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Holds a switch still waiting for its value, and is null when none is pending.
            string Parameter = null;
            string[] Parts;


            foreach (var Txt in Args)
            {
                Parts = Spliter.Split(Txt, 3);
                if (Parts.Length > 2)
                {
                    var list = new List<string>(Parts);
                    for (var i = list.Count - 1; i >= 0; i--)
                        if (string.IsNullOrEmpty(list[i]))
                            list.RemoveAt(i);
                    Parts = list.ToArray();
                }

                switch (Parts.Length)
                {
                    // A bare token is the value of the pending switch. With no switch pending, it
                    // is dropped.
                    case 1:
                        if (null == Parameter)
                            continue;

                        // On duplicate keys the first value wins, and the pending switch is
                        // cleared either way.
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            // Strips one optional quote from each end, so "'abc'" becomes "abc".
                            Parts[0] = Remover.Replace(Parts[0], "$1");
                            Parameters.Add(Parameter, Parts[0]);
                            OriginalKeys.Add(Parameter);
                        }
                        Parameter = null;
                        break;

                    // A new switch has started, so a pending one that got no value is stored as
                    // the flag "true".
                    case 2:
                        if (null != Parameter && !Parameters.ContainsKey(Parameter))
                        {
                            Parameters.Add(Parameter, "true");
                            OriginalKeys.Add(Parameter);
                        }

                        Parameter = Parts[1];
                        break;
                    case 3:
                        if (null != Parameter && !Parameters.ContainsKey(Parameter))
                        {
                            Parameters.Add(Parameter, "true");
                            OriginalKeys.Add(Parameter);
                        }

                        Parameter = Parts[1];

                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                            OriginalKeys.Add(Parameter);
                        }

                        Parameter = null;
                        break;

                    default:
                        continue;
                }
            }
            // A switch at the end of the list also becomes "true". An empty name, from a lone "-",
            // is skipped here.
            if (!string.IsNullOrEmpty(Parameter) && !Parameters.ContainsKey(Parameter))
            {
                Parameters.Add(Parameter, "true");
                OriginalKeys.Add(Parameter);
            }
        }

        /// <summary>
        ///     Retrieve a parameter from the command line
        ///     Note: Parameter lookup is case Insensitive
        /// </summary>
        /// <param name="Param">the parameter to retrieve from the commandline</param>
        public string this[string Param]
        {
            // Unlike GetValue, a missing key gives null here.
            get { return Parameters[Param]; }
        }
    }
}
