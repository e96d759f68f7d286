using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// A distinguished name ("CN=x,OU=y,DC=example,DC=com"), compared without regard to case.
    /// </summary>
    [Serializable]
    public class DistinguishedName : IEquatable<DistinguishedName>
    {
        private readonly string m_dn;

        private DistinguishedName(string dn)
        {
            m_dn = dn;
        }

        public static DistinguishedName Get(string dn)
        {
            if (string.IsNullOrEmpty(dn)) throw new ArgumentException("A distinguished name may not be empty", "dn");
            return new DistinguishedName(dn.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? dn.Substring(dn.IndexOf('/', 7) + 1) : dn);
        }

        /// <summary>
        /// The name without its first RDN.
        /// </summary>
        public DistinguishedName ParentDN
        {
            get
            {
                var parts = SplitRdns();
                // A name with a single RDN has no parent and gives null.
                return parts.Count < 2 ? null : new DistinguishedName(string.Join(",", parts.Skip(1)));
            }
        }

        /// <summary>
        /// The DNS name of the domain, from the DC= parts ("example.com").
        /// </summary>
        public string Domain
        {
            get
            {
                // A name without DC= parts gives an empty string.
                return string.Join(".", SplitRdns().Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));
            }
        }

        /// <summary>
        /// The canonical name: domain, then the RDN values from the top down ("example.com/Zones/z1").
        /// </summary>
        public string CanonicalName
        {
            get
            {
                // RDNs run from the leaf up, so they are reversed:
                // "CN=z1,OU=Zones,DC=example,DC=com" gives "example.com/Zones/z1".
                var path = SplitRdns().Where(p => !p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(p.IndexOf('=') + 1)).Reverse();
                return string.Join("/", new[] { Domain }.Concat(path));
            }
        }

        private List<string> SplitRdns()
        {
            var parts = new List<string>();
            var start = 0;
            for (var index = 0; index < m_dn.Length; index++)
            {
                // A backslash escapes the next character, so "CN=Smith\, J,DC=a" splits into
                // "CN=Smith\, J" and "DC=a". The escapes stay in the parts.
                if (m_dn[index] == '\\') index++;
                else if (m_dn[index] == ',')
                {
                    parts.Add(m_dn.Substring(start, index - start).Trim());
                    start = index + 1;
                }
            }
            // The last part is always added, so the list is never empty.
            parts.Add(m_dn.Substring(start).Trim());
            return parts;
        }

        public static implicit operator DistinguishedName(string dn)
        {
            // Null converts to null, while an empty string throws in Get.
            return dn == null ? null : Get(dn);
        }

        public static implicit operator string(DistinguishedName dn)
        {
            return dn == null ? null : dn.m_dn;
        }

        public bool Equals(DistinguishedName other)
        {
            // The stored text is compared as it is, so "CN=x, DC=a" and "CN=x,DC=a" are not equal.
            return other != null && string.Equals(m_dn, other.m_dn, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DistinguishedName);
        }

        public override int GetHashCode()
        {
            // Hashing the upper-cased text keeps names that are equal without regard to case in
            // the same hash bucket.
            return m_dn.ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return m_dn;
        }
    }
}
