using System;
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
                using (DirectorySearcher searcher = new DirectorySearcher(partitions, "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))", new[] { "nCName", "dnsRoot" }, SearchScope.OneLevel))
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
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

        public void Dispose()
        {
            m_searchRoots = null;
        }
    }
}
