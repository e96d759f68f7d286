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
        private string[] m_ignoredTrusts = new string[0];
        private string m_username;
        private string m_password;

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
            return CreateInstance((string)null);
        }

        public static ADForest CreateInstance(string domainName)
        {
            return new ADForest(domainName ?? SystemInfo.GetDomainName());
        }

        /// <summary>
        /// The forest of a domain or server; the domains named in ignoredTrusts are left out of its
        /// searches.
        /// </summary>
        public static ADForest CreateInstance(string domainName, string[] ignoredTrusts)
        {
            ADForest forest = CreateInstance(domainName);
            forest.m_ignoredTrusts = ignoredTrusts ?? new string[0];
            return forest;
        }

        public static ADForest CreateInstance(string[] ignoredTrusts)
        {
            return CreateInstance((string)null, ignoredTrusts);
        }

        public static ADForest CreateInstance(Configuration configuration, string[] ignoredTrusts)
        {
            return CreateInstance(configuration.DomainName, ignoredTrusts);
        }

        /// <summary>
        /// Connects with the credentials given; they are used for every later bind.
        /// </summary>
        public void Connect(string username, string password)
        {
            m_username = username;
            m_password = password;
            Connect();
        }

        /// <summary>
        /// The account with the SID, bound through the domain of the forest; null when none has it.
        /// </summary>
        public DirectoryObject GetDirectoryObject(System.Security.Principal.SecurityIdentifier sid)
        {
            return Bind("LDAP://" + m_domainName + "/<SID=" + sid.Value + ">");
        }

        /// <summary>
        /// The object with the DN, bound on its domain; null when it does not exist.
        /// </summary>
        public DirectoryObject GetDirectoryObject(DistinguishedName dn)
        {
            string domain = dn.Domain;
            return Bind("LDAP://" + (domain.Length > 0 ? domain : m_domainName) + "/" + dn);
        }

        private DirectoryObject Bind(string path)
        {
            DirectoryEntry entry = new DirectoryEntry(path, m_username, m_password);
            try
            {
                entry.RefreshCache(new[] { "distinguishedName", "objectClass", "objectSid" });
                return new DirectoryObject(entry, this);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                entry.Dispose();
                if (e.ErrorCode == ServerNotOperationalException.ErrorCode)
                    throw new ServerNotOperationalException(e.Message, e);
                return null;
            }
        }

        public void Connect()
        {
            if (string.IsNullOrEmpty(m_domainName))
            {
                throw new ZalmevikException("This machine is not joined to a domain");
            }
            List<string> roots = new List<string>();
            using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://" + m_domainName + "/RootDSE", m_username, m_password))
            {
                string configuration = (string)rootDse.Properties["configurationNamingContext"].Value;
                using (DirectoryEntry partitions = new DirectoryEntry("LDAP://" + m_domainName + "/CN=Partitions," + configuration, m_username, m_password))
                using (DirectorySearcher searcher = new DirectorySearcher(partitions, "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))", new[] { "nCName", "dnsRoot" }, System.DirectoryServices.SearchScope.OneLevel))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        if (IgnoredDomains != null && IgnoredDomains.Contains((string)result.Properties["dnsRoot"][0], StringComparer.OrdinalIgnoreCase))
                            continue;
                        if (Array.Exists(m_ignoredTrusts, d => string.Equals(d, (string)result.Properties["dnsRoot"][0], StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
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
