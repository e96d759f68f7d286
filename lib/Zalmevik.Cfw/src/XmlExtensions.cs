using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Reads typed values from the nodes an XPath selects.
    /// </summary>
    public static class XmlExtensions
    {
        /// <summary>
        /// The text of the first node the path selects, or defaultValue when there is none.
        /// </summary>
        public static string SelectString(this XmlNode node, string xpath, string defaultValue = null)
        {
            var selected = node.SelectSingleNode(xpath);
            return selected == null ? defaultValue : selected.InnerText;
        }

        public static IEnumerable<string> SelectStrings(this XmlNode node, string xpath)
        {
            var values = new List<string>();
            foreach (XmlNode selected in node.SelectNodes(xpath))
                values.Add(selected.InnerText);
            return values;
        }

        /// <summary>
        /// True when the node is there and holds "true" or "1".
        /// </summary>
        public static bool SelectBool(this XmlNode node, string xpath)
        {
            var value = node.SelectString(xpath);
            return value != null && XmlConvert.ToBoolean(value.Trim());
        }

        /// <summary>
        /// The time the node holds (XML dateTime), in UTC; null when there is no node.
        /// </summary>
        public static DateTime? SelectDateTime(this XmlNode node, string xpath)
        {
            var value = node.SelectString(xpath);
            if (string.IsNullOrEmpty(value)) return null;
            return XmlConvert.ToDateTime(value.Trim(), XmlDateTimeSerializationMode.Utc);
        }
    }
}
