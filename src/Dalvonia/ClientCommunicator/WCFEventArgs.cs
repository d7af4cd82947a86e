/*
 * Carries one request between the communicator and its handlers: action, format, headers and body
 * go in, and Response and a CommException flag come out. It also converts bodies with
 * Newtonsoft.Json. TranslateJSON turns JSON into XML under a <root> element. TranslateXML turns
 * XML into indented JSON with numeric and boolean strings retyped.
 */
namespace ClientCommunicator
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Xml;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class WCFEventArgs : EventArgs
    {
        #region "Members"

        public string Request
        {
            get;
            set;
        }

        public string Response
        {
            get;
            set;
        }

        public bool CommException
        {
            get;
            set;
        }

        public CommActions Action
        {
            get;
            set;
        }

        public WebHeaderCollection RequestHeaders
        {
            get;
            set;
        }

        public CommFormat MessageFormat
        {
            get;
            set;
        }

        #endregion

        #region "Subroutines"

        /// <summary>
        /// Defaults: Undefined action, empty headers, XML format and no exception flag.
        /// </summary>
        public WCFEventArgs()
        {
            this.Action = CommActions.Undefined;
            this.RequestHeaders = new WebHeaderCollection();
            this.MessageFormat = CommFormat.XML;
            this.CommException = false;
        }
        #endregion

        #region "Functions"

        /// <summary>
        /// Returns "" for empty input or any conversion failure instead of throwing. Example:
        /// {"a":1} becomes &lt;a&gt;1&lt;/a&gt;, which is then wrapped as
        /// &lt;root&gt;&lt;a&gt;1&lt;/a&gt;&lt;/root&gt;; XML whose first node is already root is
        /// kept as is.
        /// </summary>
        public string TranslateJSON(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return "";
            }

            try
            {
                var doc = JsonConvert.DeserializeXmlNode(json);
                if (string.Compare(doc.FirstChild.Name, "root", StringComparison.Ordinal) != 0)
                {
                    var root = new XmlDocument();
                    root.LoadXml("<root />");
                    if (root.DocumentElement != null)
                    {
                        var messageNode = root.ImportNode(doc.DocumentElement, true);
                        root.DocumentElement.AppendChild(messageNode);
                    }
                    else
                    {
                        throw new Exception("Invalid JSON");
                    }

                    doc = root;
                }

                return doc.OuterXml;
            }
            catch (Exception)
            {
            }

            return "";
        }

        public string TranslateXML(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return "";
            }

            var doc = new XmlDocument();

            try
            {
                doc.LoadXml(xml);
            }
            catch (Exception)
            {
                // Unparseable input is returned unchanged, so the result may not be JSON.
                return xml;
            }

            // Remove xml declarations
            foreach (XmlNode node in doc)
            {
                // Dropped so the declaration does not turn into a ?xml property in the JSON.
                if (node.NodeType == XmlNodeType.XmlDeclaration)
                {
                    doc.RemoveChild(node);
                }
            }

            // Passing true omits the root element's name, so <root><a>1</a></root> gives an object
            // with "a" at the top level.
            var json = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.Indented, true);
            var formatedJSON = prettifyJSON(json);

            // Strips an @ that directly follows a double quote, which is how the converter marks
            // attribute names, unless the lookahead pattern matches later on the line.
            return Regex.Replace(formatedJSON, "(?<=\")(@)(?!.*\":\\s )", string.Empty, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Retypes every string value, trying long, then double, then decimal, then bool, using the
        /// current culture. For example, "42" becomes 42, "3.5" becomes 3.5 and "true" becomes
        /// true, while "abc" stays a string.
        /// </summary>
        private static string prettifyJSON(string json)
        {
            var parsedJson = JObject.Parse(json);

            var values = parsedJson.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String);
            foreach (var value in values)
            {
                long lng;
                if (long.TryParse((string)value, out lng))
                {
                    value.Value = lng;
                    continue;
                }

                double dbl;
                if (double.TryParse((string)value, out dbl))
                {
                    value.Value = dbl;
                    continue;
                }

                decimal dec;
                if (decimal.TryParse((string)value, out dec))
                {
                    value.Value = dec;
                    continue;
                }

                bool bl;
                if (bool.TryParse((string)value, out bl))
                {
                    value.Value = bl;
                }
            }

            return parsedJson.ToString();
        }

        #endregion
    }
}
