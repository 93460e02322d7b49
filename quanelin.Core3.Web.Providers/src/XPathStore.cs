using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace quanelin.Core3.Web.Providers
{
    /// <summary>
    /// An XML file edited through XPath expressions: nodes are selected, created along the path when
    /// missing, or deleted, and the file is written back by SaveSettings.
    /// </summary>
    public class XPathStore
    {
        private readonly string _path;
        private readonly XmlDocument _doc = new XmlDocument();

        public XPathStore(string path)
        {
            _path = path;
            // A new, empty file starts as an empty document.
            if (File.Exists(path) && new FileInfo(path).Length > 0)
                _doc.Load(path);
        }

        public XmlNodeList QuerySelectNode(string xpath)
        {
            return _doc.SelectNodes(xpath);
        }

        /// <summary>
        /// Returns the node the path selects; when there is none, the missing elements are created
        /// step by step, with the attributes their [@a='value'] predicates name, and a final @attr
        /// step creates the attribute.
        /// </summary>
        public XmlNode QueryCreatNode(string xpath)
        {
            XmlNode node = _doc.SelectSingleNode(xpath);
            if (node != null)
                return node;

            node = _doc;
            foreach (string step in splitOutside(xpath, '/'))
            {
                if (step.Length == 0)
                    continue;
                XmlNode next = node.SelectSingleNode(step);
                if (next == null)
                {
                    if (step.StartsWith("@"))
                    {
                        next = ((XmlElement)node).SetAttributeNode(step.Substring(1), string.Empty);
                    }
                    else
                    {
                        int bracket = step.IndexOf('[');
                        XmlElement el = _doc.CreateElement(bracket < 0 ? step : step.Substring(0, bracket));
                        if (bracket >= 0)
                        {
                            foreach (string predicate in splitOutside(step.Substring(bracket), '['))
                            {
                                string p = predicate.Trim().TrimEnd(']');
                                int eq = p.IndexOf('=');
                                if (p.StartsWith("@") && eq > 0)
                                    el.SetAttribute(p.Substring(1, eq - 1).Trim(), literalValue(p.Substring(eq + 1)));
                            }
                        }
                        next = node.AppendChild(el);
                    }
                }
                node = next;
            }
            return node;
        }

        public void QueryDeleteNode(string xpath)
        {
            List<XmlNode> nodes = new List<XmlNode>();
            foreach (XmlNode n in _doc.SelectNodes(xpath))
                nodes.Add(n);
            foreach (XmlNode n in nodes)
            {
                if (n is XmlAttribute)
                    ((XmlAttribute)n).OwnerElement.RemoveAttributeNode((XmlAttribute)n);
                else
                    n.ParentNode.RemoveChild(n);
            }
        }

        public void SaveSettings()
        {
            _doc.Save(_path);
        }

        // Splits at the separator where it stands outside quotes and brackets.
        private static List<string> splitOutside(string text, char separator)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            char quote = '\0';
            int depth = 0;
            foreach (char c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == separator && depth == 0)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                    if (separator == '[') depth++;
                    continue;
                }
                else if (c == '[' || c == '(') depth++;
                else if (c == ']' || c == ')') depth--;
                part.Append(c);
            }
            parts.Add(part.ToString());
            return parts;
        }

        // The value of an XPath string literal: "v", 'v' or concat("a", '"', "b").
        private static string literalValue(string literal)
        {
            literal = literal.Trim();
            if (literal.StartsWith("concat("))
            {
                StringBuilder value = new StringBuilder();
                foreach (string arg in splitOutside(literal.Substring(7, literal.Length - 8), ','))
                    value.Append(literalValue(arg));
                return value.ToString();
            }
            return literal.Substring(1, literal.Length - 2);
        }
    }
}
