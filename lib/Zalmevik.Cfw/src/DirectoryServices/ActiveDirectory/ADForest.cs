using System;
using System.Linq;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// The forest of a domain, reached over LDAP. Connect reads the forest's domains from the
    /// partitions of its configuration; searches then run in each of them.
    /// </summary>
    public class ADForest : IDisposable
    {
        private readonly string m_domainName;
        private List<string> m_searchRoots;

        private ADForest(string domainName)
        {
            m_domainName = domainName;
        }

        /// <summary>
        /// The forest of the named domain; null names the domain this machine is joined to.
        /// </summary>
        /// <summary>
        /// DNS names of the domains left out of the forest's search roots.
        /// </summary>
        public static string[] IgnoredDomains { get; set; }

        /// <summary>
        /// The page size of the searches Find runs.
        /// </summary>
        public static int LdapPageSize { get; set; } = 500;

        /// <summary>
        /// True when this computer is joined to a domain.
        /// </summary>
        public static bool IsJoined()
        {
            return !string.IsNullOrEmpty(SystemInfo.GetDomainName());
        }

        public static ADForest CreateInstance()
        {
            return CreateInstance(null);
        }

        public static ADForest CreateInstance(string domainName)
        {
            return new ADForest(domainName ?? SystemInfo.GetDomainName());
        }

        public void Connect()
        {
            if (string.IsNullOrEmpty(m_domainName))
            {
                throw new ZalmevikException("This machine is not joined to a domain");
            }
            List<string> roots = new List<string>();
            using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://" + m_domainName + "/RootDSE"))
            {
                string configuration = (string)rootDse.Properties["configurationNamingContext"].Value;
                using (DirectoryEntry partitions = new DirectoryEntry("LDAP://" + m_domainName + "/CN=Partitions," + configuration))
                using (DirectorySearcher searcher = new DirectorySearcher(partitions, "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))", new[] { "nCName", "dnsRoot" }, System.DirectoryServices.SearchScope.OneLevel))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        if (IgnoredDomains != null && IgnoredDomains.Contains((string)result.Properties["dnsRoot"][0], StringComparer.OrdinalIgnoreCase))
                            continue;
                        roots.Add("LDAP://" + result.Properties["dnsRoot"][0] + "/" + result.Properties["nCName"][0]);
                    }
                }
            }
            m_searchRoots = roots;
        }

        /// <summary>
        /// The LDAP path of each domain of the forest; connects first when needed.
        /// </summary>
        public IList<string> SearchRoots
        {
            get
            {
                if (m_searchRoots == null)
                {
                    Connect();
                }
                return m_searchRoots;
            }
        }

        public string DomainName
        {
            get { return m_domainName; }
        }

        /// <summary>
        /// The global catalog server the forest's searches use, when one was chosen.
        /// </summary>
        public string DefaultGlobalCatalog { get; set; }

        /// <summary>
        /// The domain controller this forest is reached through.
        /// </summary>
        public string ServerHostName
        {
            get
            {
                using (var rootDse = new DirectoryEntry("LDAP://" + m_domainName + "/RootDSE"))
                    return (string)rootDse.Properties["dnsHostName"].Value;
            }
        }

        /// <summary>
        /// The domains of the forest (the ignored ones left out).
        /// </summary>
        public ADDomainCollection Domains
        {
            get
            {
                return new ADDomainCollection(SearchRoots
                    .Select(root => new ADDomain(root.Substring("LDAP://".Length, root.IndexOf('/', "LDAP://".Length) - "LDAP://".Length)))
                    .Where(domain => IgnoredDomains == null || !IgnoredDomains.Contains(domain.Name, StringComparer.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// The forests this forest trusts.
        /// </summary>
        public IEnumerable<ADForestTrustRelation> TrustRelations
        {
            get
            {
                using (var forest = System.DirectoryServices.ActiveDirectory.Forest.GetForest(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Forest, m_domainName)))
                {
                    return forest.GetAllTrustRelationships().Cast<System.DirectoryServices.ActiveDirectory.TrustRelationshipInformation>()
                        .Select(trust => new ADForestTrustRelation { TargetName = trust.TargetName }).ToList();
                }
            }
        }

        /// <summary>
        /// Searches every domain of the forest.
        /// </summary>
        public IDirectoryObjectCollection Find(SearchFilter filter, bool loadAll, params AttributeType[] attributes)
        {
            return DirectoryServiceHelper.Find(this, filter, attributes);
        }

        public IDirectoryObjectCollection Find(SearchFilter filter, params AttributeType[] attributes)
        {
            return DirectoryServiceHelper.Find(this, filter, attributes);
        }

        public override string ToString()
        {
            return m_domainName;
        }

        public void Dispose()
        {
            m_searchRoots = null;
        }
    }
}
