using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw.Vegas.Common
{
    /// <summary>
    /// A name and value stored in one string of a multi-valued directory attribute as
    /// "Name=Value". A value too long for one string continues in the following strings of the
    /// same name, which are joined in order.
    /// </summary>
    public class CrammedAttribute
    {
        public CrammedAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Strings without '=' are skipped.
        /// </summary>
        public static IEnumerable<CrammedAttribute> DecodeAttributes(IEnumerable<string> values)
        {
            List<string> names = new List<string>();
            Dictionary<string, string> joined = new Dictionary<string, string>();
            foreach (string text in values)
            {
                int separator = text.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }
                string name = text.Substring(0, separator);
                string value = text.Substring(separator + 1);
                if (joined.ContainsKey(name))
                {
                    joined[name] += value;
                }
                else
                {
                    names.Add(name);
                    joined[name] = value;
                }
            }
            return names.ConvertAll(name => new CrammedAttribute(name, joined[name]));
        }
    }
}
