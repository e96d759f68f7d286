/*
 * Holds Active Directory credentials, a cache of forests, domains and domain controllers, and a
 * map from domain SIDs to domain names, for the sessions created from it. The Create factories
 * resolve a target name through the cache or an anonymous RootDSE read, bind with the given
 * account to test it, then store it as a forest- or domain-scoped credential. Sessions call back
 * into BuildLocalForestMap, which fills the SID map and queues forest-transitive trusts, and
 * BuildTrustedForestMap, which works through that queue. Most members take m_lock, which the same
 * thread may re-enter, so nested calls such as MatchDomainDc inside GetCredential do not block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;

    /// <summary>
    /// Instances come only from the static factories, since the constructor is private; an
    /// environment from CreateNoCredentials has no credential, so every member that calls
    /// AssertHasCredential throws on it.
    /// </summary>
    public class Environment
    {
        /// <summary>
        /// Assigned once by a factory; when the caller passes a cache it may be shared with other
        /// environments, and GetCreateDomainController adds discovered objects to it without
        /// removing any.
        /// </summary>
        private TopologyCache m_topology;

        // Maps all SID to domain name.
        private readonly Dictionary<SecurityIdentifier, string> m_sid2Domain;
        /// <summary>
        /// Wraps m_sid2Domain without copying, so readers of Sid2Domain see entries added later,
        /// while any write through it throws.
        /// </summary>
        private readonly ReadOnlyDictionary<SecurityIdentifier, string> m_readonlySid2Domain;

        /// <summary>
        /// Names of forest-transitive trusts found by BuildLocalForestMap and not yet searched;
        /// BuildTrustedForestMap removes a name only after its forest search completes. Comparison
        /// ignores case, so a trust seen twice is queued once.
        /// </summary>
        private readonly HashSet<string> m_pendingForestTrusts;

        /// <summary>
        /// Set only when the forest-wide search in BuildLocalForestMap returns without an
        /// exception; after the domain-only fallback it stays false, so the next call searches
        /// again.
        /// </summary>
        private bool m_isLocalForestSidFullyLoaded;

        /// <summary>
        /// Credentials scoped to a forest or a domain, scanned in insertion order by GetCredential;
        /// CacheCredential updates a matching entry in place instead of adding a second one.
        /// </summary>
        private readonly List<Credential> m_credentials;

        /// <summary>
        /// Set by Create together with m_defaultDc; both stay null in an environment from
        /// CreateNoCredentials.
        /// </summary>
        private Credential m_defaultCredential;
        private DomainController m_defaultDc;

        private readonly object m_lock = new object();

        private Environment()
        {
            m_credentials = new List<Credential>();
            
            m_sid2Domain = new Dictionary<SecurityIdentifier, string>();
            m_readonlySid2Domain = new ReadOnlyDictionary<SecurityIdentifier, string>(m_sid2Domain);
            m_pendingForestTrusts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        //
        // A public factory used to create a temporary environment
        //
        public static Environment Create(TopologyCache topology, string domainDcIpNetbios, string username,
            string password)
        {
            var environment = new Environment();

            if (topology == null)
            {
                // If caller doesn't provide topology,
                // we create a temporary one only used by this environment.
                environment.m_topology = new TopologyCache();
            }
            else
            {
                // Use the given one.
                environment.m_topology = topology;
            }

            Domain connectedDomain;
            DomainController connectedDc;
            // Passing true makes MatchDomainDc read RootDSE even when the name matches only a
            // cached domain, so a concrete controller is found to become the default.
            environment.MatchDomainDc(domainDcIpNetbios, out connectedDomain, out connectedDc, true);

            // Save it as default DC
            environment.m_defaultDc = connectedDc;

            // Gives a bare account name the connected domain's suffix and turns an empty one into
            // null, before both the test and the cached credential use it.
            username = NormalizeUserName(connectedDomain, username);
            // Will throw an exception when anything goes wrong
            environment.TestCredential(connectedDomain, username, password);

            // Reached only after TestCredential returned, so a failed bind leaves no credential
            // behind; CacheCredential may return an existing credential for the domain after
            // updating it.
            environment.m_defaultCredential = environment.CacheCredential(connectedDomain, username, password);

            return environment;
        }

        public static Environment Create(string domainDcIpNetbios, string username, string password)
        {
            return Create(null, domainDcIpNetbios, username, password);
        }

        //
        // A public factory used to create a non-credential environment
        //
        public static Environment CreateNoCredentials(TopologyCache topology)
        {
            // Sets only the topology; the credential list stays empty, so CreateSession,
            // GetCredential and the map builders throw InvalidOperationException on this
            // environment.
            return new Environment { m_topology = topology ?? new TopologyCache() };
        }

        public static Environment CreateNoCredentials()
        {
            return CreateNoCredentials(null);
        }

        public Credential DefaultCredential
        {
            get
            {
                lock (m_lock)
                {
                    return m_defaultCredential;
                }
            }
        }

        public DomainController DefaultDomainController
        {
            get
            {
                lock (m_lock)
                {
                    return m_defaultDc;
                }
            }
        }

        public TopologyCache TopologyCache
        {
            get
            {
                lock (m_lock)
                {
                    return m_topology;
                }
            }
        }

        //
        // A public function used to create a temporary session
        //
        public Session CreateSession()
        {
            AssertHasCredential();
            // Passes null as the target name and uses the default controller and credential saved
            // by Create.
            return Session.Create(this, null, m_defaultDc, m_defaultCredential);
        }

        // Created a session in this environment with given dc name and credential.
        public Session CreateSession(string domainDcIpNetbios, string username, string password)
        {
            AssertHasCredential();

            Domain connectedDomain;
            DomainController connectedDc;
            // Without mustMatchDc, a name matching a cached domain gives a null controller and no
            // network read; that null decides which Session.Create overload runs below.
            MatchDomainDc(domainDcIpNetbios, out connectedDomain, out connectedDc);

            username = NormalizeUserName(connectedDomain, username);
            Credential connectedCred;
            // Testing and caching happen under one lock hold, so another thread cannot change
            // m_credentials or m_sid2Domain between the successful bind and the store.
            lock (m_lock)
            {
                TestCredential(connectedDomain, username, password);
                connectedCred = CacheCredential(connectedDomain, username, password);
            }

            if (connectedDc != null)
            {
                // Explicitly specified dc
                return Session.Create(this, domainDcIpNetbios, connectedDc, connectedCred);
            }
            // Only specified a domain
            return Session.Create(this, domainDcIpNetbios, connectedCred);
        }

        #region private helper functions

        /// <summary>
        /// Checks only that the list is non-empty, not that any credential covers a particular
        /// domain.
        /// </summary>
        private void AssertHasCredential()
        {
            if (m_credentials.Count <= 0)
            {
                throw new InvalidOperationException("No credential is added yet");
            }
        }

        private static string NormalizeUserName(Domain connectedDomain, string rawUserName)
        {
            if (string.IsNullOrEmpty(rawUserName))
            {
                //
                //  No user name, use current user account
                //
                return null;
            }

            string username = rawUserName;

            // raw user name has user prefix?
            var indexAt = rawUserName.IndexOf('@');
            var indexUserDomain = rawUserName.IndexOf('\\');
            if (indexUserDomain < 0 && indexAt < 0)
            {
                // No domain prefix, use username@UserDomain
                username = string.Format("{0}@{1}", rawUserName, connectedDomain.Name);
            }
            else if (indexUserDomain >= 0 && indexAt >= 0)
            {
                // Invalid forms
                // We don't support these format:
                //      DOMAIN\USER@DOMAIN
                //      USER@DOMAIN\
                string error = string.Format("Invalid user name: {0}", rawUserName);
                throw new ArgumentException(error);
            }

            return username;
        }

        private static DirectoryEntry GetRootDseAnonymous(string domainDcIpNetbios)
        {
            var dirEntry = new DirectoryEntry("LDAP:");

            var ldapPath = string.IsNullOrEmpty(domainDcIpNetbios)
                    ? "LDAP://RootDSE"
                    : string.Format("LDAP://{0}/RootDSE", domainDcIpNetbios);

            var rootDse = (DirectoryEntry)DirectoryEntryEx.Invoke(dirEntry,
                                                                "OpenDSObject",
                                                                new object[]
                                                                {
                                                                    ldapPath,
                                                                    null,
                                                                    null,
                                                                    AuthenticationTypes.Anonymous
                                                                });

            // Always update the cache
            DirectoryEntryEx.RefreshCache(rootDse);

            return rootDse;
        }

        /// <summary>
        /// Looks up or builds the forest, then the domain under it, then the controller under that
        /// domain, each from names read from the same RootDSE; the order matters because
        /// Domain.Create takes the forest and DomainController.Create takes the domain. New objects
        /// are cached under their own Name, so a later MatchDomainDc with that name hits the cache.
        /// </summary>
        private DomainController GetCreateDomainController(DirectoryEntry rootDseEntry)
        {
            var forestName = Forest.GetName(rootDseEntry);
            Forest forest;
            if (!m_topology.Forests.TryGetValue(forestName, out forest))
            {
                forest = Forest.Create(this, rootDseEntry);
                m_topology.Forests.Add(forest.Name, forest);
            }

            var domainName = Domain.GetName(rootDseEntry);
            Domain domain;
            if (!m_topology.Domains.TryGetValue(domainName, out domain))
            {
                domain = Domain.Create(this, forest, rootDseEntry);
                m_topology.Domains.Add(domain.Name, domain);
            }

            var dcName = DomainController.GetName(rootDseEntry);
            DomainController domainController;
            if (!m_topology.DomainControllers.TryGetValue(dcName, out domainController))
            {
                domainController = DomainController.Create(this, domain, rootDseEntry);
                m_topology.DomainControllers.Add(domainController.Name, domainController);
            }

            return domainController;
        }

        /// <summary>
        /// Resolves the name to a domain, reading RootDSE if it is not cached, and returns the best
        /// scoped credential for it, or null when none covers it.
        /// </summary>
        internal Credential GetCredential(string domainDcIpNetbios)
        {
            lock (m_lock)
            {
                AssertHasCredential();

                Domain matchedDomain;
                DomainController matchedDc;
                MatchDomainDc(domainDcIpNetbios, out matchedDomain, out matchedDc);

                var matchedCredential = GetCredential(matchedDomain);

                return matchedCredential;
            }
        }

        /// <summary>
        /// Passing false to TestCredential turns the invalid-credentials error into a false result;
        /// any other bind error still throws. A credential is cached only after a successful test.
        /// </summary>
        internal bool TryAddCredential(string domainDcIpNetbios, string username, string password)
        {
            lock (m_lock)
            {
                AssertHasCredential();

                Domain connectDomain;
                DomainController connectDc;
                MatchDomainDc(domainDcIpNetbios, out connectDomain, out connectDc);

                username = NormalizeUserName(connectDomain, username);

                var validCredential = TestCredential(connectDomain, username, password, false);
                if (validCredential)
                {
                    CacheCredential(connectDomain, username, password);
                }

                return validCredential;
            }
        }

        /// <summary>
        /// Returns a copy so callers can enumerate after the lock is released while other threads
        /// add credentials.
        /// </summary>
        internal IEnumerable<Credential> GetCredentials()
        {
            lock (m_lock)
            {
                return new List<Credential>(m_credentials);
            }
        }
        #endregion

        #region methods accessed by Session object

        internal bool IsLocalForestSidFullyLoaded
        {
            get
            {
                lock (m_lock)
                {
                    return this.m_isLocalForestSidFullyLoaded;
                }
            }
        }

        /// <summary>
        /// The returned view throws on any write; its SIDs come from TestCredential and the two map
        /// builders.
        /// </summary>
        internal IDictionary<SecurityIdentifier, string> Sid2Domain
        {
            get
            {
                lock (m_lock)
                {
                    return this.m_readonlySid2Domain;
                }
            }
        }

        /// <summary>
        /// Fills the SID map with the domains of the session's forest and the domains they trust,
        /// and stops repeating once a forest-wide search has succeeded. On NoGcException or
        /// ApplicationException it falls back to the session's own domain, and any error from that
        /// fallback propagates. Forest-transitive trusts found here are queued in
        /// m_pendingForestTrusts for BuildTrustedForestMap.
        /// </summary>
        internal void BuildLocalForestMap(Session session)
        {
            lock (m_lock)
            {
                AssertHasCredential();

                // Returns early only after a successful forest-wide search; an earlier fallback
                // search does not stop this one.
                if (IsLocalForestSidFullyLoaded)
                {
                    return;
                }

                Trace.Information("Build SID map from local forest '{0}'...", session.DefaultDomainController.Forest.Name);

                var searcher = new DirectorySearcherEx(session,
                                                        session.DefaultDomainController.Forest);
                // Matches domain objects, which carry objectSid, and trustedDomain objects, which
                // carry securityIdentifier and trustAttributes; the loop below tells them apart by
                // which SID attribute is present.
                searcher.SearchFilter = SearchFilter.Or(
                    SearchFilter.EqualityMatch("objectCategory", "domainDNS"),
                    SearchFilter.EqualityMatch("objectCategory", "trustedDomain"));
                // Load minimum propertiesToLoad, improving ActiveDirectory performance
                searcher.PropertiesToLoad.AddRange(new[] { "name", "objectSid", "securityIdentifier", "trustAttributes" });

                // Stays null when the forest search throws, which selects the fallback below.
                SearchResultCollection searchResults = null;
                try
                {
                    searchResults = searcher.FindAll();
                    // Runs only if FindAll returned without throwing, so a caught failure leaves
                    // the flag false.
                    this.m_isLocalForestSidFullyLoaded = true;
                }
                catch (NoGcException)
                {
                    Trace.Information("GC is unavailable for forest {0}", session.DefaultDomainController.Forest.Name);
                }
                catch (ApplicationException e)
                {
                    Trace.Warning("GC search failed for forest {0}: {1}", session.DefaultDomainController.Forest.Name, e.Message);
                }

                // If GC search fails, fall back to non-GC search
                if (searchResults == null)
                {
                    // Searches only the session controller's domain, so trusts recorded elsewhere
                    // in the forest are missed until a later call succeeds against the forest.
                    var noGcSearcher = new DirectorySearcherEx(session,
                                                                session.DefaultDomainController.Domain);
                    noGcSearcher.SearchFilter = SearchFilter.Or(
                        SearchFilter.EqualityMatch("objectCategory", "domainDNS"),
                        SearchFilter.EqualityMatch("objectCategory", "trustedDomain")
                    );
                    noGcSearcher.PropertiesToLoad.AddRange(new[] { "name", "objectSid", "securityIdentifier", "trustAttributes" });
                    searchResults = noGcSearcher.FindAll();
                }

                // Disposes whichever result collection was produced.
                using (searchResults)
                {
                    var ignoredTrusts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // May be null, in which case no trust is ignored.
                    var ignoredForeignTrusts = Registry.IgnoredForeignTrusts;
                    if (ignoredForeignTrusts != null)
                    {
                        foreach (var trust in ignoredForeignTrusts)
                        {
                            ignoredTrusts.Add(trust);
                        }
                    }

                    foreach (SearchResult searchResult in searchResults)
                    {
                        string netbios = null;
                        SecurityIdentifier sid = null;

                        var objectSid = DirectoryEntryEx.GetProperties(searchResult, "objectSid");
                        var securityIdentifier = DirectoryEntryEx.GetProperties(searchResult, "securityIdentifier");

                        // An entry with an objectSid is a domain object and is never subject to
                        // the ignore list; its name comes from its path.
                        if (objectSid != null && objectSid.Count > 0) // Domain object
                        {
                            // Domain objects' SID locates in objectSid
                            netbios = DirectoryServices.GetDomainNameFromDN(searchResult.Path);
                            sid = new SecurityIdentifier((byte[])objectSid[0], 0);
                        }
                        else if (securityIdentifier != null && securityIdentifier.Count > 0) // trustedDomain
                        {
                            // SIDs of trusted domains lie in securityIdentifier
                            var name = DirectoryEntryEx.GetProperties(searchResult, "name");
                            if (name == null || name.Count <= 0)
                            {
                                // A trust object without a name is skipped, since there is nothing
                                // to map its SID to.
                                continue;
                            }
                            netbios = name[0].ToString();
                            sid = new SecurityIdentifier((byte[])securityIdentifier[0], 0);

                            // A forest transitive trust is remembered so that its forest can be added to this dictionary later
                            var trustAttrObj = DirectoryEntryEx.GetProperties(searchResult, "trustAttributes");
                            if (trustAttrObj != null && trustAttrObj.Count > 0)
                            {
                                // Example: a value of 0x48 has bit 0x8 set, so the trust is queued
                                // unless ignored; 0x20 does not, so the trust is only mapped.
                                var trustAttributes = (int)trustAttrObj[0];
                                // A trust named in the ignore list is not queued for the
                                // foreign-forest search, and its own SID is dropped below.
                                var filterSids = (trustAttributes & 0x00000008/*TRUST_ATTRIBUTE_FOREST_TRANSITIVE*/) != 0;
                                if (filterSids && !ignoredTrusts.Contains(netbios))
                                {
                                    m_pendingForestTrusts.Add(netbios);
                                }
                            }

                            if (ignoredTrusts.Contains(netbios) == true)
                            {
                                netbios = null;
                                sid = null;
                            }
                        }

                        if (netbios != null && sid != null)
                        {
                            // Remember relationship between domain names and SIDs
                            m_sid2Domain[sid] = netbios;
                            Trace.Information("Domain: {0}, SID: {1}", netbios, sid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches each queued foreign forest for its domain objects and adds their SIDs to the
        /// map, so it finds work only after BuildLocalForestMap has queued trusts. A forest leaves
        /// the queue only when its search completes; NoGcException and COMException are logged and
        /// that forest stays queued for the next call, while any other exception stops the loop and
        /// propagates, leaving later forests queued.
        /// </summary>
        internal void BuildTrustedForestMap(Session session)
        {
            lock (m_lock)
            {
                AssertHasCredential();

                // We can't change what's in m_pendingForestTrusts at search enumeration
                var newPendingForestTrusts = new List<string>(m_pendingForestTrusts);

                foreach (var forestName in newPendingForestTrusts)
                {
                    Trace.Information("Build SID map for foreign forest '{0}'...", forestName);

                    try
                    {
                        // May throw before any search starts, which leaves the name queued.
                        var forest = session.GetForest(forestName);

                        var searcher = new DirectorySearcherEx(session, forest);
                        searcher.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "domainDNS");
                        // Load minimum propertiesToLoad, improving ActiveDirectory performance
                        searcher.PropertiesToLoad.AddRange(new[] { "objectSid"});

                        using (var searchResults = searcher.FindAll())
                        {
                            foreach (SearchResult searchResult in searchResults)
                            {
                                var objectSid = DirectoryEntryEx.GetProperties(searchResult, "objectSid");
                                if (objectSid != null && objectSid.Count > 0)
                                {
                                    var netbios = DirectoryServices.GetDomainNameFromDN(searchResult.Path);
                                    var sid = new SecurityIdentifier((byte[])objectSid[0], 0);
                                    Trace.Information("Domain: {0}, SID: {1}", netbios, sid);

                                    // Overwrites any name already stored for the SID, including
                                    // one from BuildLocalForestMap.
                                    m_sid2Domain[sid] = netbios;
                                }
                            }
                        }

                        // Now that we're done with the foreign forest
                        m_pendingForestTrusts.Remove(forestName);
                    }
                    catch (NoGcException e)
                    {
                        string error = string.Format("Failed to get domains from forest {0}", forestName);
                        Trace.Warning(error, e);
                    }
                    // ERROR_NO_SUCH_DOMAIN, ERROR_INVALID_DOMAINNAME
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        string error = string.Format("Failed to get domains from forest {0}", forestName);
                        Trace.Warning(error, e);
                    }
                }
            }
        }

        #endregion

        #region private helper functions

        /// <summary>
        /// Entry point for other classes; it never forces a controller read when a cached domain
        /// matches.
        /// </summary>
        internal void MatchDomainDc(string domainDcIpNetbios, out Domain domain, out DomainController dc)
        {
            lock (m_lock)
            {
                MatchDomainDc(domainDcIpNetbios, out domain, out dc, false);
            }
        }

        /// <summary>
        /// Resolves a domain, controller, IP or NetBIOS string against the topology cache, trying
        /// controller names before domain names. A trailing dot is stripped for the lookup only
        /// when it is the string's sole dot: corp. becomes corp, while corp.local. is looked up as
        /// given. When nothing matches, or mustMatchDc is set and only a domain matched, it reads
        /// RootDSE anonymously with the unstripped string and caches the forest, domain and
        /// controller it describes, and the out values come from that read.
        /// </summary>
        private void MatchDomainDc(string domainDcIpNetbios, out Domain matchedDomain, out DomainController matchedDc, bool mustMatchDc)
        {
            lock (m_lock)
            {
                string match;
                if (string.IsNullOrEmpty(domainDcIpNetbios))
                {
                    match = string.Empty;
                }
                else if (domainDcIpNetbios.IndexOf('.') == (domainDcIpNetbios.Length - 1))
                {
                    // Name with an ending dot only, remove dot (e.g. "domain.")
                    match = domainDcIpNetbios.Substring(0, domainDcIpNetbios.Length - 1);
                }
                else
                {
                    match = domainDcIpNetbios;
                }

                var found = false;
                var foundDc = false;

                // Domain controller matched
                if (m_topology.DomainControllers.TryGetValue(match, out matchedDc))
                {
                    matchedDomain = matchedDc.Domain;
                    found = foundDc = true;
                }
                // Domain matched
                else if (m_topology.Domains.TryGetValue(match, out matchedDomain))
                {
                    matchedDc = null;
                    found = true;
                }

                if (!found || (!foundDc && mustMatchDc))
                {
                    // Not found, fetch RootDSE from dc
                    var rootDseEntry = GetRootDseAnonymous(domainDcIpNetbios);
                    using (rootDseEntry)
                    {
                        matchedDc = GetCreateDomainController(rootDseEntry);
                        matchedDomain = matchedDc.Domain;
                    }
                }
            }
        }

        private Domain GetUserDomain(string username)
        {
            Domain domain = null;

            // Get domain from user name
            string strDomain = null;

            if (string.IsNullOrEmpty(username))
            {
                // Using current user account
                string accountName = null;
                Zalmevik.SolraFen.Util.Credential.GetCurrentUserInfo(ref accountName, ref strDomain);

                if (string.IsNullOrEmpty(strDomain))
                {
                    //
                    // Can't get domain of current user, we need to return null if this happens,
                    // since we can't construct a UPN of user without domain name.
                    // 
                    Util.Trace.Warning("Environment.GetUserDomain: Failed to get domain for current user. GetCurrentUserInfo failed.");
                }
            }
            else
            {
                int indexAt = username.IndexOf('@');
                int indexUserDomain = username.IndexOf('\\');

                // The at sign is checked first; NormalizeUserName already rejects names holding
                // both separators.
                if (indexAt >= 0)
                {
                    // user@domain
                    if (username.Length > indexAt + 1)
                    {
                        strDomain = username.Substring(indexAt + 1);

                        // A domain name without any dot gets an ending '.'
                        if (!string.IsNullOrEmpty(strDomain) && strDomain.IndexOf('.') == -1)
                        {
                            strDomain = strDomain + ".";
                        }
                    }
                }
                else if (indexUserDomain >= 0)
                {
                    // CORP\user, netbios
                    strDomain = username.Substring(0, indexUserDomain).Trim(); // Trim for remove spaces
                }

                if (string.IsNullOrEmpty(strDomain))
                {
                    //
                    // Can't get domain of given user name, we need to return null if this happens,
                    // since we can't construct a UPN of user without domain name.
                    // 
                    Util.Trace.Warning("Environment.GetUserDomain: Failed to get domain from user name '{0}'", username);
                }
            }

            if (!string.IsNullOrEmpty(strDomain))
            {
                // Match and load domain
                DomainController dc1;
                MatchDomainDc(strDomain, out domain, out dc1);
            }

            return domain;
        }

        /// <summary>
        /// Picks the credential covering the domain: a domain-scoped one named for the domain
        /// returns at once, otherwise the last forest-scoped one named for its forest, otherwise
        /// null. Example: with a forest credential for corp.local listed before a domain credential
        /// for child.corp.local, a lookup for child.corp.local continues past the forest match and
        /// returns the domain credential.
        /// </summary>
        private Credential GetCredential(Domain domain)
        {
            Credential credential = null;
            foreach (var cred in m_credentials)
            {
                if (cred.Scope == CredentialScope.Forest)
                {
                    if (string.Equals(cred.ScopeName, domain.Forest.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        credential = cred;
                    }
                }

                if (cred.Scope == CredentialScope.Domain)
                {
                    if (string.Equals(cred.ScopeName, domain.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Domain scope is more concrete, so we can return it immediately.
                        credential = cred;
                        break;
                    }
                }
            }

            return credential;
        }

        // Test the credential against given domain.
        // Here we don't care it is whether a forest scope or a domain scope credential, we just test it against the given domain.
        private bool TestCredential(Domain connectDomain, string username, string password, bool throwInvalidCredentialException = true)
        {
            bool validCredential = true;

            // Test credential
            try
            {
                var domainName = connectDomain.Name;
                if (!string.IsNullOrEmpty(domainName) && domainName.IndexOf('.') == -1)
                {
                    domainName = domainName + ".";
                }

                var anyDc = new DirectoryServices.DsNameTranslate(connectDomain.Dn).GetLdapPath(domainName);
                using (var entry = new DirectoryEntryEx(anyDc, username, password, AuthenticationTypes.Secure))
                {
                    // Refresh cache
                    DirectoryEntryEx.RefreshCache(entry, new[] { "objectSid" });

                    // A value that is not a byte array leaves the map unchanged without failing
                    // the test.
                    var objectSid = DirectoryEntryEx.GetProperties(entry, "objectSid").Value as byte[];
                    if (null != objectSid)
                    {
                        var userSid = new SecurityIdentifier(objectSid, 0/*offset*/);
                        m_sid2Domain[userSid] = connectDomain.Name;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                if (throwInvalidCredentialException || e.ErrorCode != -2147023570)
                {
                    // 0x8007052e Invalid credentials
                    throw;
                }

                validCredential = false;
            }

            return validCredential;
        }

        /// <summary>
        /// Stores the account for the domain and returns the stored credential. If GetCredential
        /// already finds one covering the domain, its user name and password go to Update and no
        /// scope decision is made. Otherwise the credential gets forest scope when the account's
        /// domain is in the connected forest or the connected domain reports a forest trust to it,
        /// and domain scope when the account's domain cannot be found.
        /// </summary>
        private Credential CacheCredential(Domain connectDomain, string username, string password)
        {
            var credential = GetCredential(connectDomain);

            if (credential == null)
            {
                // We check whether the given username has the same forest as the connectedDomain
                var userInConnectedForest = false;
                Domain userDomain = null;

                try
                {
                    // A COMException from resolving the account's domain is logged and treated
                    // like an unknown domain, giving domain scope.
                    userDomain = GetUserDomain(username);
                }
                // ERROR_INVALID_PARAMETER
                catch (System.Runtime.InteropServices.COMException e)
                {
                    string error = string.Format("Environment.CacheCredential: Failed to get user domain for {0}", username);
                    Util.Trace.Warning(error, e);
                }

                if (userDomain != null)
                {
                    // Check whether connected forest and account's domain are from the same forest
                    if (string.Equals(connectDomain.Forest.Name, userDomain.Forest.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Same forest name, user name has got a prefix of the same forest
                        userInConnectedForest = true;
                    }
                    else
                    {
                        try
                        {
                            // Test whether connectedDomain trusts user's domain
                            var context = new DirectoryContext(DirectoryContextType.Domain, connectDomain.Name, username, password);
                            var cdomain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context);
                            var trust = cdomain.GetTrustRelationship(userDomain.Name);
                            if (trust.TrustType == TrustType.Forest)
                            {
                                userInConnectedForest = true;
                            }
                        }
                        catch (ActiveDirectoryObjectNotFoundException)
                        {
                            userInConnectedForest = true;
                        }
                        catch (ActiveDirectoryOperationException)
                        {
                        }
                        catch (ActiveDirectoryServerDownException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }

                if (userInConnectedForest)
                {
                    // Example: a user in child.corp.local connecting to corp.local shares forest
                    // corp.local, so the credential is scoped to forest corp.local and later
                    // serves every domain whose Forest.Name matches.
                    credential = Credential.Create(CredentialScope.Forest, connectDomain.Forest.Name, username, password);
                }
                else
                {
                    credential = Credential.Create(CredentialScope.Domain, connectDomain.Name, username, password);
                }

                // Save it for later use.
                m_credentials.Add(credential);
            }
            else
            {
                // update the old credential
                // mainly for updating password.
                credential.Update(username, password);
            }

            return credential;
        }

        #endregion

        /// <summary>
        /// Read-only view over another dictionary: lookups, counts and enumeration pass through to
        /// it, and every mutating member, including the explicit ICollection ones, throws
        /// InvalidOperationException. IsReadOnly always reports true.
        /// </summary>
        private class ReadOnlyDictionary<TKey, TValue> : IDictionary<TKey, TValue>
        {
            private readonly IDictionary<TKey, TValue> m_dict;

            public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            {
                m_dict = dictionary;
            }

            public ICollection<TKey> Keys
            {
                get { return m_dict.Keys; }
            }

            public ICollection<TValue> Values
            {
                get { return m_dict.Values; }
            }

            public TValue this[TKey key]
            {
                get { return m_dict[key]; }
                // The setter exists for IDictionary but rejects every write.
                set { throw new InvalidOperationException("This dictionary is read-only"); }
            }

            public bool ContainsKey(TKey key)
            {
                return m_dict.ContainsKey(key);
            }

            public bool TryGetValue(TKey key, out TValue value)
            {
                return m_dict.TryGetValue(key, out value);
            }

            public void Add(TKey key, TValue value)
            {
                throw new InvalidOperationException("This dictionary is read-only");
            }

            public bool Remove(TKey key)
            {
                throw new InvalidOperationException("This dictionary is read-only");
            }

            public int Count
            {
                get { return m_dict.Count; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public bool Contains(KeyValuePair<TKey, TValue> item)
            {
                return m_dict.Contains(item);
            }

            public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
            {
                m_dict.CopyTo(array, arrayIndex);
            }

            void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
            {
                throw new InvalidOperationException("This dictionary is read-only");
            }

            bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
            {
                throw new InvalidOperationException("This dictionary is read-only");
            }

            void ICollection<KeyValuePair<TKey, TValue>>.Clear()
            {
                throw new InvalidOperationException("This dictionary is read-only");
            }

            public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
            {
                return m_dict.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
