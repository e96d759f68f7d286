using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// An object of the directory with the attribute values that were loaded for it. Changed
    /// values are written back by Commit.
    /// </summary>
    public class DirectoryObject : IDisposable
    {
        private readonly IDictionary m_values;
        /// <summary>
        /// This caches one value collection per attribute once it has been read, with keys that
        /// ignore case. Commit writes back only the cached collections that have changed.
        /// </summary>
        private readonly Dictionary<string, ADValueCollection> m_loaded = new Dictionary<string, ADValueCollection>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The page size of the searches Find runs.
        /// </summary>
        public static int LdapPageSize { get; set; } = 500;

        /// <summary>
        /// Whether using a disposed object throws ObjectDisposedException.
        /// </summary>
        public static bool ThrowIfDirectoryObjectDisposed { get; set; }

        private bool m_disposed;

        public DirectoryObject(string path, IDictionary values)
        {
            Path = path;
            m_values = values;
        }

        internal DirectoryObject(SearchResult result) : this(result.Path, result.Properties)
        {
        }

        internal DirectoryObject(DirectoryEntry entry) : this(entry.Path, ToDictionary(entry))
        {
        }

        public string Path { get; private set; }
        /// <summary>
        /// An object read through a bound entry of a forest.
        /// </summary>
        internal DirectoryObject(DirectoryEntry entry, object directoryService) : this(entry)
        {
            DirectoryService = directoryService;
        }

        /// <summary>
        /// The forest the object was read from.
        /// </summary>
        public object DirectoryService { get; private set; }

        public bool IsExists
        {
            // An empty value set means the bind or search found nothing.
            get { return m_values.Count > 0; }
        }

        public DistinguishedName DN
        {
            get
            {
                string dn = (string)Properties[AttributeType.DistinguishedName];
                return DistinguishedName.Get(dn ?? Path.Substring(Path.IndexOf('/', "LDAP://".Length) + 1));
            }
        }

        public string CanonicalName
        {
            get { return DN.CanonicalName; }
        }

        public DirectoryObject Parent
        {
            get
            {
                string parentDn = DN.ParentDN;
                string server = Path.Substring("LDAP://".Length, Path.IndexOf('/', "LDAP://".Length) - "LDAP://".Length);
                Hashtable values = new Hashtable(StringComparer.OrdinalIgnoreCase);
                // The parent has only its DN loaded. Values are stored as object arrays, the same
                // as ToDictionary stores them.
                values[AttributeType.DistinguishedName.AttributeName] = new object[] { parentDn };
                return new DirectoryObject("LDAP://" + server + "/" + parentDn, values);
            }
        }

        public Guid ObjectGuid
        {
            get
            {
                var value = Properties[AttributeType.ObjectGuid];
                // objectGUID is normally 16 bytes. Text values are parsed instead. When no value
                // is loaded, the result is Guid.Empty.
                return value.Count == 0 ? Guid.Empty : value[0] is byte[] ? new Guid((byte[])value[0]) : new Guid(value[0].ToString());
            }
        }

        /// <summary>
        /// The most specific object class (the last value of objectClass).
        /// </summary>
        public ClassType ClassType
        {
            get
            {
                var classes = Properties[AttributeType.ObjectClass];
                return classes.Count == 0 ? null : new ClassType(classes[classes.Count - 1].ToString());
            }
        }

        /// <summary>
        /// Whether the current user may write the attribute (allowedAttributesEffective).
        /// </summary>
        /// <summary>
        /// The domain the object lives in.
        /// </summary>
        public ActiveDirectory.ADDomain NamingContext
        {
            get { return new ActiveDirectory.ADDomain(DN.Domain); }
        }

        /// <summary>
        /// A new binding of the object (the caller disposes it).
        /// </summary>
        public DirectoryEntry DirectoryEntry
        {
            // Each read creates a new binding. The caller must dispose it.
            get { return new DirectoryEntry(Path); }
        }

        public bool CanWrite(AttributeType attribute)
        {
            using (var entry = new DirectoryEntry(Path))
            {
                // allowedAttributesEffective is computed per user and has to be asked for by name
                // through RefreshCache.
                entry.RefreshCache(new[] { "allowedAttributesEffective" });
                return entry.Properties["allowedAttributesEffective"].Contains(attribute.AttributeName);
            }
        }

        public PropertyValues Properties
        {
            get
            {
                if (m_disposed && ThrowIfDirectoryObjectDisposed)
                    throw new ObjectDisposedException(Path);
                // A new wrapper is made on each call, but it shares m_loaded, so values changed
                // through one wrapper are seen through the next one and by Commit.
                return new PropertyValues(m_values, m_loaded);
            }
        }

        /// <summary>
        /// Searches below this object.
        /// </summary>
        public IDirectoryObjectCollection Find(SearchScope scope, SearchFilter filter, bool loadAll, params AttributeType[] attributes)
        {
            var found = new List<DirectoryObject>();
            using (var entry = new DirectoryEntry(Path))
            using (var searcher = new DirectorySearcher(entry, filter.ToString()) { PageSize = LdapPageSize, SearchScope = (System.DirectoryServices.SearchScope)scope })
            {
                // These two attributes are always loaded so that DN and ClassType work on every
                // result.
                searcher.PropertiesToLoad.Add(AttributeType.DistinguishedName.AttributeName);
                searcher.PropertiesToLoad.Add(AttributeType.ObjectClass.AttributeName);
                foreach (var attribute in attributes)
                    searcher.PropertiesToLoad.Add(attribute.AttributeName);
                using (var results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                        found.Add(new DirectoryObject(result));
                }
            }
            return new DirectoryObjectCollection(found);
        }

        /// <summary>
        /// Writes the values changed through Properties[...].Set to the directory.
        /// </summary>
        public void Commit()
        {
            using (var entry = new DirectoryEntry(Path))
            {
                foreach (var changed in m_loaded)
                {
                    if (!changed.Value.IsChanged) continue;
                    // Clear and then Add replaces every value of a changed attribute. Attributes
                    // that were never read or not changed are left as they are.
                    entry.Properties[changed.Key].Clear();
                    foreach (var value in changed.Value)
                        entry.Properties[changed.Key].Add(value);
                }
                // CommitChanges runs even when no attribute has changed.
                entry.CommitChanges();
            }
        }

        public void Dispose()
        {
            // The object holds no resources. Dispose only sets the flag that Properties checks.
            m_disposed = true;
        }

        private static IDictionary ToDictionary(DirectoryEntry entry)
        {
            // Keys ignore case, and every value is stored as an object array.
            var values = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyValueCollection property in entry.Properties)
            {
                var items = new object[property.Count];
                property.CopyTo(items, 0);
                values[property.PropertyName] = items;
            }
            return values;
        }

        public class PropertyValues
        {
            private readonly IDictionary m_values;
            private readonly Dictionary<string, ADValueCollection> m_loaded;

            internal PropertyValues(IDictionary values, Dictionary<string, ADValueCollection> loaded)
            {
                m_values = values;
                m_loaded = loaded;
            }

            public bool ContainsKey(AttributeType attribute)
            {
                // Search results key properties by lowercase name, so both spellings are tried.
                return m_values.Contains(attribute.AttributeName) || m_values.Contains(attribute.AttributeName.ToLowerInvariant());
            }

            public ADValueCollection this[AttributeType attribute]
            {
                get
                {
                    ADValueCollection loaded;
                    // The first read is cached, so later reads return the same collection and a
                    // Set stays visible until Commit.
                    if (m_loaded.TryGetValue(attribute.AttributeName, out loaded))
                        return loaded;
                    // The lowercase key matches search results, and the exact key matches the
                    // other dictionaries. A missing attribute yields an empty collection, which is
                    // cached as well.
                    ICollection values = m_values[attribute.AttributeName.ToLowerInvariant()] as ICollection ?? m_values[attribute.AttributeName] as ICollection;
                    object[] items = new object[values == null ? 0 : values.Count];
                    if (values != null)
                        values.CopyTo(items, 0);
                    return m_loaded[attribute.AttributeName] = new ADValueCollection(items);
                }
            }
        }
    }
}
