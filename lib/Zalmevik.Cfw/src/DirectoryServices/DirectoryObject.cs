using System;
using System.Collections;
using System.DirectoryServices;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// One directory object found by a search, with the attributes the search loaded.
    /// </summary>
    public class DirectoryObject
    {
        private readonly IDictionary m_values;

        public DirectoryObject(string path, IDictionary values)
        {
            Path = path;
            m_values = values;
        }

        internal DirectoryObject(SearchResult result) : this(result.Path, result.Properties)
        {
        }

        /// <summary>
        /// The LDAP path the object was read from.
        /// </summary>
        public string Path { get; private set; }

        public string DN
        {
            get
            {
                string dn = Properties[AttributeType.DistinguishedName] as string;
                return dn ?? Path.Substring(Path.IndexOf('/', "LDAP://".Length) + 1);
            }
        }

        /// <summary>
        /// "example.com/Computers/host" for "CN=host,CN=Computers,DC=example,DC=com".
        /// </summary>
        public string CanonicalName
        {
            get
            {
                string[] parts = DN.Split(',');
                string domain = string.Empty;
                string path = string.Empty;
                foreach (string part in parts)
                {
                    string value = part.Substring(part.IndexOf('=') + 1);
                    if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    {
                        domain += (domain.Length == 0 ? string.Empty : ".") + value;
                    }
                    else
                    {
                        path = "/" + value + path;
                    }
                }
                return domain + path;
            }
        }

        /// <summary>
        /// The object's container, read with no attributes loaded but its name.
        /// </summary>
        public DirectoryObject Parent
        {
            get
            {
                string dn = DN;
                string parentDn = dn.Substring(dn.IndexOf(',') + 1);
                string server = Path.Substring("LDAP://".Length, Path.IndexOf('/', "LDAP://".Length) - "LDAP://".Length);
                Hashtable values = new Hashtable(StringComparer.OrdinalIgnoreCase);
                values[AttributeType.DistinguishedName.AttributeName] = new object[] { parentDn };
                return new DirectoryObject("LDAP://" + server + "/" + parentDn, values);
            }
        }

        public PropertyValues Properties
        {
            get { return new PropertyValues(m_values); }
        }

        /// <summary>
        /// An attribute's value: null when absent, an array for a multi-valued attribute (string[]
        /// for text), else the single value.
        /// </summary>
        public class PropertyValues
        {
            private readonly IDictionary m_values;

            internal PropertyValues(IDictionary values)
            {
                m_values = values;
            }

            public object this[AttributeType attribute]
            {
                get
                {
                    ICollection values = m_values[attribute.AttributeName.ToLowerInvariant()] as ICollection ?? m_values[attribute.AttributeName] as ICollection;
                    if (values == null || values.Count == 0)
                    {
                        return attribute.IsMultiValued ? new string[0] : null;
                    }
                    object[] items = new object[values.Count];
                    values.CopyTo(items, 0);
                    if (!attribute.IsMultiValued)
                    {
                        return items[0];
                    }
                    if (Array.TrueForAll(items, item => item is string))
                    {
                        return Array.ConvertAll(items, item => (string)item);
                    }
                    return items;
                }
            }
        }
    }
}
