using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Command line switches: "name", "/name", "-name", with a value after ':' or '='
    /// ("/level:3"). The indexer gives a switch's value ("" when it has none) or null when the
    /// switch is absent; names are matched without regard to case.
    /// </summary>
    public class Arguments
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Arguments(string[] args) : this(args, null)
        {
        }

        /// <param name="knownSwitches">The switches accepted; null accepts any.</param>
        public Arguments(string[] args, ICollection<string> knownSwitches)
        {
            foreach (string arg in args)
            {
                string name = arg.TrimStart('/', '-');
                string value = string.Empty;
                int separator = name.IndexOfAny(new[] { ':', '=' });
                if (separator >= 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }
                if (knownSwitches != null && !knownSwitches.Contains(name))
                {
                    throw new ArgumentException(SafeFormat.Format("Unknown argument '{0}'", arg));
                }
                m_values[name] = value;
            }
        }

        public string this[string name]
        {
            get
            {
                string value;
                return m_values.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
