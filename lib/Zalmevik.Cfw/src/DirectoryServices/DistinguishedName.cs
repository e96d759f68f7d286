using System;
using System.Collections.Generic;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// DOC
    /// </summary>
    [Serializable]
    public class DistinguishedName
    {
        private readonly string m_dn;

        private DistinguishedName(string dn)
        {
            m_dn = dn;
        }

        public static DistinguishedName Get(string dn)
        {
            if (dn == null) throw new ArgumentNullException("dn");
            return new DistinguishedName(dn);
        }

        /// <summary>
        /// The DNS name of the domain the object lies in, from the DC components.
        /// </summary>
        public string DomainName
        {
            get
            {
                List<string> labels = new List<string>();
                foreach (string part in m_dn.Split(','))
                {
                    string component = part.Trim();
                    if (component.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        labels.Add(component.Substring(3));
                }
                return string.Join(".", labels);
            }
        }

        public override string ToString()
        {
            return m_dn;
        }
    }
}
