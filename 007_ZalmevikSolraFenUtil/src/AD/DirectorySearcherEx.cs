/*
 * Searcher that binds its search root at search time from one of three targets: a root entry given
 * by the caller, a domain controller, or a global catalog. Each target can be reached either from
 * plain server and credential strings or from a Session with a forest, domain or domain
 * controller. The constructor records which, and FindOne and FindAll resolve the root again on
 * every call. With a session, each search first asks it about the root server's offline state, and
 * any COMException is reported to the session before being rethrown. FindOne, FindAll, Filter and
 * SearchRoot hide the base members with new, so calls through a DirectorySearcher reference skip
 * this logic.
 */
using System.DirectoryServices;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.Util.AD
{
    public class DirectorySearcherEx : DirectorySearcher
    {
        #region Members
        /// <summary>
        /// Set by the string-based and root-entry constructors. When m_server is non-null, it takes
        /// priority over the session objects in both root resolvers.
        /// </summary>
        private string m_server;
        private string m_username;
        private string m_password;

        /// <summary>
        /// The session-based fields are set only by the session constructors and never change
        /// afterwards.
        /// </summary>
        private readonly Session m_session;
        private readonly Forest m_forest;
        private readonly DomainController m_dc;
        
        public enum TargetType
        {
            GC,
            DC,
            SearchRoot
        }
        /// <summary>
        /// Defaults to SearchRoot; each public constructor sets it explicitly.
        /// </summary>
        private TargetType m_target = TargetType.SearchRoot;
        private ISearchFilter m_filter;
        /// <summary>
        /// Optional cached global catalog, consulted only on the string-based GC path.
        /// </summary>
        private Gc m_gc;
        #endregion

        #region Constructors
        /// <summary>
        /// When encryption is on and the bind is not anonymous, Secure and Sealing are added to the
        /// caller's own entry. The entry's server is also recorded, so if Target is later switched
        /// to DC or GC, the root is built from that server with a null user name and password.
        /// </summary>
        public DirectorySearcherEx(DirectoryEntry searchRoot)
            : this()
        {
            if (ZalmevikSettings.EncryptData && ((searchRoot.AuthenticationType & AuthenticationTypes.Anonymous) == 0))
            {
                searchRoot.AuthenticationType = searchRoot.AuthenticationType |
                                                AuthenticationTypes.Secure |
                                                AuthenticationTypes.Sealing;
            }
            
            m_server = DirectoryServices.GetServer(searchRoot);
            m_username = null;
            m_password = null;
            base.SearchRoot = searchRoot;
            Target = TargetType.SearchRoot;
        }

        /// <summary>
        /// Targets the named domain controller; the credentials are handed to the root resolvers
        /// unchanged.
        /// </summary>
        public DirectorySearcherEx(string server, string username, string password)
            : this()
        {
            m_server = server;
            m_username = username;
            m_password = password;
            Target = TargetType.DC;
        }        

        /// <summary>
        /// Resolves a domain controller from the domain named in the root's path, although the
        /// target stays SearchRoot, so m_dc is used only if Target is changed later. Result caching
        /// is turned off, as in every session constructor.
        /// </summary>
        public DirectorySearcherEx(Session session, DirectoryEntry searchRoot)
            : this()
        {
            m_session = session;
            string domainDn = DirectoryServices.GetDomainNameFromDN(searchRoot.Path);
            m_dc = m_session.GetDomainController(domainDn);
            base.SearchRoot = searchRoot;
            Target = TargetType.SearchRoot;
            CacheResults = false;                        
        }

        /// <summary>
        /// Targets the forest's global catalog. A DC search on this searcher goes through the
        /// session's controller for the forest name.
        /// </summary>
        public DirectorySearcherEx(Session session, Forest forest)
            : this()
        {
            m_session = session;
            m_forest = forest;
            Target = TargetType.GC;
            CacheResults = false;
        }

        /// <summary>
        /// Picks the domain's controller through the session now, at construction, rather than at
        /// search time.
        /// </summary>
        public DirectorySearcherEx(Session session, Domain domain)
            : this()
        {
            m_session = session;
            m_dc = m_session.GetDomainController(domain.Name);
            Target = TargetType.DC;
            CacheResults = false;
        }

        public DirectorySearcherEx(Session session, DomainController dc)
            : this()
        {
            m_session = session;
            m_dc = dc;
            Target = TargetType.DC;
            CacheResults = false;
        }

        //Adding AutoGenerateProperties by passing true causes exceptions when the searchroot object has a large number of
        //attributes.  Leave the property setting set to false by default and the searches work fine.  
        private DirectorySearcherEx()
        {
            // Every instance starts with paged results of 500 entries and a subtree scope, because
            // all public constructors chain here.
            PageSize = 500;
            SearchScope = SearchScope.Subtree;
        }
        #endregion

        #region Properties
        public string Server
        {
            get { return m_server; }
        }

        public string UserName
        {
            get { return m_username; }
            set { m_username = value; }
        }

        /// <summary>
        /// Write-only. The value is only passed to the root resolvers and compared against a cached
        /// global catalog.
        /// </summary>
        public string Password
        {
            set { m_password = value; }
        }

        /// <summary>
        /// The root is resolved from this value at each search, so a change takes effect on the
        /// next FindOne or FindAll.
        /// </summary>
        public TargetType Target
        {
            get { return m_target; }
            set { m_target = value; }
        }

        /// <summary>
        /// Hides the base setter, so through this type the root changes only in the constructors or
        /// the resolvers.
        /// </summary>
        public new DirectoryEntry SearchRoot
        {
            get { return base.SearchRoot; }
        }

        public new string Filter
        {
            get { return base.Filter; }
        }

        /// <summary>
        /// The filter text is computed once at assignment, and null clears the base filter. Through
        /// this type, this property is the only way to set the filter.
        /// </summary>
        public ISearchFilter SearchFilter
        {
            get { return m_filter; }
            set 
            {
                m_filter = value;
                base.Filter = m_filter != null ? m_filter.GetFilter() : null;
            }
        }

        /// <summary>
        /// Reused by GetGcSearchRoot only when its connection matches this searcher's server and
        /// credentials.
        /// </summary>
        public Gc Gc
        {
            get { return m_gc; }
            set { m_gc = value; }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Runs base.FindAll limited to one result with paging off and keeps the first entry, or
        /// returns null when nothing matches. Both limits are restored in the outer finally, even
        /// when the search throws.
        /// </summary>
        public new SearchResult FindOne()
        {
            SearchResult resultFound = null;
            int originalSizeLimit = SizeLimit;
            int originalPageSize = PageSize;
            string trace;

            try
            {
                SizeLimit = 1;
                PageSize = 0;

                switch (m_target)
                {
                    case TargetType.DC:
                        // Each call rebinds the root, replacing the one set by any previous
                        // search.
                        base.SearchRoot = GetDcSearchRoot();
                        trace = string.Format("FindOne() in DC root [SearchRoot: '{0}' Filter: '{1}']",
                                                         SearchRoot.Path,
                                                         Filter);
                        break;

                    case TargetType.GC:
                        base.SearchRoot = GetGcSearchRoot();
                        trace = string.Format("FindOne() in GC root [SearchRoot: '{0}' Filter: '{1}']",
                                                         SearchRoot.Path,
                                                         Filter);
                        break;

                    default:
                        // Uses the root given at construction unchanged.
                        trace = string.Format("FindOne() in custom SearchRoot [SearchRoot: '{0}' Filter: '{1}']",
                                                         SearchRoot.Path,
                                                         Filter);
                        break;
                }

                //Check whether the connection has already been offline
                if (m_session != null)
                {
                    // The session is consulted only when the root path names a server; a path
                    // without a server skips the check.
                    string server = DirectoryServices.GetServer(SearchRoot.Path);
                    if (!string.IsNullOrEmpty(server))
                    { 
                        m_session.CheckOfflineCom(server); 
                    }
                }

                try
                {
                    Trace.Information("{0}...", trace);

                    // The collection is disposed as soon as the first result has been taken.
                    SearchResultCollection resultCollection = base.FindAll();
                    try
                    {
                        foreach (SearchResult result in resultCollection)
                        {
                            resultFound = result;
                            break;
                        }
                    }
                    finally
                    {
                        if (resultCollection != null)
                        {
                            resultCollection.Dispose();
                        }
                    }

                    Trace.Information("{0} done: {1}", trace, resultFound==null ? "<null>" : resultFound.Path);
                }
                catch (COMException e)
                {
                    //Check whether the connection is offline
                    if (m_session != null)
                    {
                        string server = DirectoryServices.GetServer(SearchRoot.Path);
                        // The session records the failure for the root's server, and the exception
                        // is always rethrown afterwards.
                        m_session.CheckAddOfflineTargetCom(server, e);
                    }

                    throw;
                }
            }
            finally
            {
                SizeLimit = originalSizeLimit;
                PageSize = originalPageSize;
            }

            return resultFound;
        }

        /// <summary>
        /// Unlike FindOne, the size limit and page size stay as configured, so results are paged at
        /// 500 by default. The caller owns the returned collection and must dispose it.
        /// </summary>
        public new SearchResultCollection FindAll()
        {
            SearchResultCollection resultCollection;
            string trace;

            switch (m_target)
            {
                case TargetType.DC:
                    base.SearchRoot = GetDcSearchRoot();
                    trace = string.Format("FindAll() in DC root [SearchRoot = '{0}' Filter = '{1}']",
                                    SearchRoot.Path,
                                    Filter);                   
                    break;

                case TargetType.GC:
                    base.SearchRoot = GetGcSearchRoot();
                    trace = string.Format("FindAll() in GC root [SearchRoot = '{0}' Filter = '{1}']",
                                    SearchRoot.Path,
                                    Filter);
                    break;

                default:
                    trace = string.Format("FindAll() in custom SearchRoot [SearchRoot = '{0}' Filter = '{1}']",
                                    SearchRoot.Path,
                                    Filter);
                    break;
            }

            //Check whether the connection has already been offline
            if (m_session != null)
            {
                string server = DirectoryServices.GetServer(SearchRoot.Path);
                if (!string.IsNullOrEmpty(server))
                { 
                    m_session.CheckOfflineCom(server); 
                }
            }

            try
            {
                Trace.Information("{0}...", trace);
                resultCollection = base.FindAll();
                Trace.Information("{0} done", trace);
            }
            catch (COMException e)
            {
                //Check whether the connection is offline
                if (m_session != null)
                {
                    string server = DirectoryServices.GetServer(SearchRoot.Path);
                    m_session.CheckAddOfflineTargetCom(server, e);
                }

                throw;
            }

            return resultCollection;
            
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Priority order is an explicit server with its credentials, then the session's
        /// controller, then the controller the session finds for the forest name; the DN bound is
        /// that controller's domain. Example: a searcher built with a Session and Forest and then
        /// switched to DC binds to that controller's domain DN.
        /// </summary>
        private DirectoryEntry GetDcSearchRoot()
        {
            DirectoryEntry searchRoot;
            if (m_server != null)
            {
                searchRoot = DirectoryServices.GetDCDirectoryEntry(m_server, m_username, m_password);
            }
            else if (m_dc != null || m_forest != null)
            {
                string searchRootServer;
                string searchRootDn;
                if (m_dc != null)
                {
                    searchRootServer = m_dc.Name;
                    searchRootDn = m_dc.Domain.Dn;
                }
                else
                {
                    DomainController dc = m_session.GetDomainController(m_forest.Name);
                    searchRootServer = dc.Name;
                    searchRootDn = dc.Domain.Dn;
                }
                searchRoot = m_session.GetDirectoryEntry(searchRootServer, searchRootDn, null);
            }
            else
            {
                // Reached when neither a server string nor any session object is set, for instance
                // after a string constructor given a null server.
                throw new System.InvalidOperationException("No server, forest, domain or dc is specified");
            }
            return searchRoot;
        }

        private DirectoryEntry GetGcSearchRoot()
        {
            DirectoryEntry searchRoot;
            if (m_server != null)
            {
                // The cached global catalog is reused only when its server and credentials match
                // this searcher's. Server and user name are compared case-insensitively, the
                // password exactly.
                if (m_gc != null &&
                    string.Equals(m_gc.Connection.Server, m_server, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(m_gc.Connection.UserName, m_username, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(m_gc.Connection.Password, m_password, System.StringComparison.Ordinal))
                {
                    searchRoot = DirectoryServices.GetGCDirectoryEntry(m_gc);
                }
                else
                {
                    // No matching cached catalog, so a new global catalog entry is built from the
                    // strings.
                    searchRoot = DirectoryServices.GetGCDirectoryEntry(m_server, m_username, m_password);
                }
            }
            else if (m_dc != null || m_forest != null)
            {
                ActiveDirectory.Credential searchRootCred = null;
                DomainController searchRootGc = null;
                if (m_dc != null)
                {
                    // The catalog is looked up by the controller's name or the forest's name, and
                    // the credential cached under that same name falls back to the session
                    // default.
                    searchRootGc = m_session.GetGlobalCatalog(m_dc.Name);
                    searchRootCred = m_session.GetCredential(m_dc.Name) ?? m_session.DefaultCredential;
                }
                else
                {
                    searchRootGc = m_session.GetGlobalCatalog(m_forest.Name);
                    searchRootCred = m_session.GetCredential(m_forest.Name) ?? m_session.DefaultCredential;
                }

                if (searchRootCred == null)
                {
                    throw new System.InvalidOperationException("No credential is cached yet");
                }

                // Binds to the catalog server's root with Secure and ServerBind; the internal
                // DirectoryEntryEx constructor also adds Sealing when EncryptData is on.
                searchRoot = new DirectoryEntryEx("GC://" + searchRootGc.Name, searchRootCred.UserName, searchRootCred.Password, AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);
            }
            else
            {
                throw new System.InvalidOperationException("No server, forest, domain or dc is specified");
            }
            return searchRoot;
        }
        #endregion
    }
}
