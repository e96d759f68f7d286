/*
 * Resolves and caches Active Directory domain controllers, global catalogs, domains and forests
 * for a target given as a domain, DC or NetBIOS name, and binds DirectoryEntry objects and SID
 * searches through them. Public lookups take m_lock and check m_dcCache first. On a miss they go
 * through Environment.MatchDomainDc, falling back to DsGetDcName for a DC or GC name, and store
 * the result under both the target key and the domain name. When the offline cache is enabled,
 * unreachable targets are remembered in m_offlineTargets, and later calls for them rethrow the
 * saved error at once instead of contacting the network. Clones share the cache, the offline table
 * and the lock with the session they came from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;

    public class Session
    {
        #region Members
        Environment m_env;
        /// <summary>
        /// Default DC chosen at creation; SearchBySid uses its domain for well-known SIDs and its
        /// forest or domain for sIDHistory lookups.
        /// </summary>
        DomainController m_defaultDc;
        Credential m_defaultCredential;
        /// <summary>
        /// Keys compare case-insensitively and a null target is stored under the empty string. A
        /// resolved DC is usually stored twice: once under the requested target and once under its
        /// domain name.
        /// </summary>
        Dictionary<string, DomainController> m_dcCache; // key is the target computer name, it can be the DC's DNS name, netbios name, or full DNS name. DC-1.test.example, DC-1, TEST.EXAMPLE
        /// <summary>
        /// Set after BuildLocalForestMap has run for this session, so GetDomain(SecurityIdentifier)
        /// loads the local forest SID map at most once.
        /// </summary>
        bool m_isLocalForestSidLoaded;
        /// <summary>
        /// Same as m_isLocalForestSidLoaded, for the trusted forest map built by
        /// BuildTrustedForestMap.
        /// </summary>
        bool m_isForeignForestSidLoaded;
        /// <summary>
        /// Starts false; while false, no offline entry is checked or recorded.
        /// </summary>
        bool m_isEnableOfflineCache;
        /// <summary>
        /// Unreachable targets, keyed like m_dcCache with null as the empty string; an entry's COM
        /// fields and AppMessage are filled independently by the COM and DsGetDcName failure paths.
        /// </summary>
        Dictionary<string, OfflineInfo> m_offlineTargets;
        class OfflineInfo
        {
            /// <summary>
            /// HRESULT of the recorded COMException, reused when CheckOfflineCom rethrows it.
            /// </summary>
            public int ComErrorCode;
            public string ComMessage;
            /// <summary>
            /// Message of a failed DC name lookup; CheckOfflineApp rethrows it as an
            /// ApplicationException.
            /// </summary>
            public string AppMessage;
        }
        /// <summary>
        /// Guards the caches and defaults. C# lock is re-entrant, so locked methods can call each
        /// other on the same thread, for example GetDirectoryEntry calling GetDomainController.
        /// </summary>
        object m_lock;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves every field unset; the builders below must assign m_lock, m_dcCache and
        /// m_offlineTargets before any method that locks or reads the caches runs.
        /// </summary>
        internal Session()
        {
        }
        #endregion

        #region Create Session
        // Create a new Session with default credential, use it to find DC by DNS name or NetBIOS name
        internal static Session Create(Environment env, string domainDcIpNetbios /* This value is from command line, it can be null */, Credential credential)
        {
            // Every field, m_lock included, is set before GetDomainController runs, because that
            // call locks and fills m_dcCache. The offline cache is still off, so this first lookup
            // neither uses nor records offline entries.
            Session session = new Session();
            session.m_env = env;
            session.m_defaultCredential = credential;
            session.m_dcCache = new Dictionary<string, DomainController>(StringComparer.OrdinalIgnoreCase);
            session.m_offlineTargets = new Dictionary<string, OfflineInfo>(StringComparer.OrdinalIgnoreCase);
            session.m_lock = new object();

            // Resolving here also caches the DC under the target key (empty string for null) and
            // its domain name, so later lookups of the default target hit the cache.
            DomainController dc = session.GetDomainController(domainDcIpNetbios);
            session.m_defaultDc = dc;

            return session;
        }

        // Create a new Session with default DC and default credential
        internal static Session Create(Environment env, string domainDcIpNetbios  /* This value is from command line, it can be null */, DomainController dc, Credential credential)
        {
            // Takes an already resolved DC and seeds the cache instead of looking anything up; dc
            // must not be null because its Domain is read below.
            Session session = new Session();
            session.m_env = env;
            session.m_defaultDc = dc;
            session.m_defaultCredential = credential;
            session.m_dcCache = new Dictionary<string, DomainController>(StringComparer.OrdinalIgnoreCase);
            session.m_offlineTargets = new Dictionary<string, OfflineInfo>(StringComparer.OrdinalIgnoreCase);
            session.m_lock = new object();

            // The ContainsKey checks avoid a duplicate-key exception when the target equals the
            // domain name, e.g. target test.example with a DC in domain TEST.EXAMPLE, since keys
            // ignore case.
            if (!string.IsNullOrEmpty(domainDcIpNetbios) && !session.m_dcCache.ContainsKey(domainDcIpNetbios))
            {
                session.m_dcCache.Add(domainDcIpNetbios, dc);
            }
            if (!session.m_dcCache.ContainsKey(dc.Domain.Name))
            {
                session.m_dcCache.Add(dc.Domain.Name, dc);
            }

            return session;
        }
        #endregion

        // Find the DC of the domain
        private string GetDcDnsNameCheckOffline(Domain domain)
        {
            // Throws the stored message at once when the offline cache is on and an earlier lookup
            // for this domain name failed with ERROR_NO_SUCH_DOMAIN.
            CheckOfflineApp(domain.Name);

            string dcName;
            IntPtr pDcInfo = IntPtr.Zero;
            try
            {
                DirectoryServices.DOMAIN_CONTROLLER_INFO dcInfo;
                // Asks the locator for a directory-service DC of the domain, returned as a DNS
                // name; on success pDcInfo points to a buffer the API allocated.
                int ret = DirectoryServices.DsGetDcName(
                    null,   //  computer name - local computer
                    domain.Name,  //  domain name
                    IntPtr.Zero,   //  domain guid
                    null,   //  site name
                    (DirectoryServices.DSGETDCNAME_FLAGS.DS_DIRECTORY_SERVICE_REQUIRED |
                     DirectoryServices.DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME),
                    out pDcInfo);

                if (ret == 0/* ERROR_SUCCESS */)
                {
                    dcInfo = (DirectoryServices.DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(
                        pDcInfo, typeof(DirectoryServices.DOMAIN_CONTROLLER_INFO));
                    // The returned name carries leading backslashes, so a name such as
                    // \\DC-1.test.example becomes DC-1.test.example.
                    dcName = dcInfo.DomainControllerName.TrimStart(new char[] { '\\' }); ;
                }
                else
                {
                    string retError;
                    ApplicationException lapiE;
                    // Each failure becomes an ApplicationException with the same message format.
                    // Only ERROR_NO_SUCH_DOMAIN is recorded as offline, keyed by domain name, so
                    // the next call for that domain fails in CheckOfflineApp without calling
                    // DsGetDcName.
                    switch (ret)
                    {
                        case 1212: // ERROR_INVALID_DOMAINNAME
                            retError = "Invalid domain name.";
                            lapiE = new ApplicationException(string.Format(
                                "Failed to get the DC DNS name for domain {0}. {1}",
                                domain.Name,
                                retError));
                            break;
                        case 8: // ERROR_NOT_ENOUGH_MEMORY
                            retError = "Not enough memory.";
                            lapiE = new ApplicationException(string.Format(
                                "Failed to get the DC DNS name for domain {0}. {1}",
                                domain.Name,
                                retError));
                            break;
                        case 1355: // ERROR_NO_SUCH_DOMAIN
                            retError = "Domain either does not exist or could not be contacted.";
                            lapiE = new ApplicationException(string.Format(
                                "Failed to get the DC DNS name for domain {0}. {1}",
                                domain.Name,
                                retError));
                            CheckAddOfflineTargetApp(domain.Name, lapiE);
                            break;
                        default:
                            retError = string.Format("Error {0}", ret);
                            lapiE = new ApplicationException(string.Format(
                                "Failed to get the DC DNS name for domain {0}. {1}",
                                domain.Name,
                                retError));
                            break;
                    }
                    Trace.Warning(string.Format(
                        "Failed to get DC by DsGetDcName, domain: {0}, reason: {1}",
                        domain.Name,
                        retError));

                    throw lapiE;
                }
            }
            finally
            {
                // Frees the locator buffer on success and failure alike; the throw above still
                // passes through here.
                if (pDcInfo != IntPtr.Zero)
                {
                    DirectoryServices.NetApiBufferFree(pDcInfo);
                }
            }

            Trace.Verbose("Resolve DC for domain '{0}' [DC: '{1}']", domain.Name, dcName);

            return dcName;
        }

        // Find the GC of the forest
        private static string GetGcDnsName(Forest forest)
        {
            // Same locator call as GetDcDnsNameCheckOffline, with DS_GC_SERVER_REQUIRED added and
            // the forest name passed as the domain. Being static, it never consults or fills the
            // offline cache.
            string gcName;
            IntPtr pGcInfo = IntPtr.Zero;
            try
            {
                DirectoryServices.DOMAIN_CONTROLLER_INFO gcInfo;

                int ret = DirectoryServices.DsGetDcName(
                    null,   //  computer name - local computer
                    forest.Name,  //  domain name
                    IntPtr.Zero,   //  domain guid
                    null,   //  site name
                    (DirectoryServices.DSGETDCNAME_FLAGS.DS_DIRECTORY_SERVICE_REQUIRED |
                     DirectoryServices.DSGETDCNAME_FLAGS.DS_GC_SERVER_REQUIRED |
                     DirectoryServices.DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME), out pGcInfo);
                if (ret == 0) // ERROR_SUCCESS
                {
                    gcInfo = (DirectoryServices.DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(
                        pGcInfo, typeof(DirectoryServices.DOMAIN_CONTROLLER_INFO));
                    gcName = gcInfo.DomainControllerName.TrimStart(new char[] { '\\' }); ;
                }
                else
                {
                    string retError;
                    switch (ret)
                    {
                        case 1212: // ERROR_INVALID_DOMAINNAME
                            retError = "Invalid domain name.";
                            break;
                        case 8: // ERROR_NOT_ENOUGH_MEMORY
                            retError = "Not enough memory.";
                            break;
                        case 1355: // ERROR_NO_SUCH_DOMAIN
                            retError = "No GC is available or the domain does not exist.";
                            break;
                        default:
                            retError = string.Format("Error {0}", ret);
                            break;
                    }
                    Trace.Warning(string.Format(
                        "Failed to get GC by DsGetDcName, forest: {0}, reason: {1}",
                        forest.Name,
                        retError));

                    // ERROR_NO_SUCH_DOMAIN becomes NoGcException, so SearchBySid can tell a forest
                    // without a GC from other failures and fall back to a domain search; every
                    // other code becomes an ApplicationException.
                    if (ret == 1355)
                    {
                        throw new NoGcException(forest.Name);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format(
                            "Failed to get the GC DNS name for forest {0}. {1}",
                            forest.Name,
                            retError));
                    }
                }
            }
            finally
            {
                if (pGcInfo != IntPtr.Zero)
                {
                    DirectoryServices.NetApiBufferFree(pGcInfo);
                }
            }

            Trace.Verbose("Resolve GC for forest '{0}' [GC: '{1}']", forest.Name, gcName);

            return gcName;
        }

        /// <summary>
        /// Rethrows a recorded network failure for the target as a COMException with the saved
        /// message and HRESULT, so callers see the same exception type as a live failure. An entry
        /// holding only an AppMessage is ignored here.
        /// </summary>
        internal void CheckOfflineCom(string domainDcIpNetbios)
        {
            if (m_isEnableOfflineCache)
            {
                OfflineInfo off;
                if (m_offlineTargets.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out off))
                {
                    if (!string.IsNullOrEmpty(off.ComMessage))
                    {
                        throw new COMException(off.ComMessage, off.ComErrorCode);
                    }
                }
            }
        }
        /// <summary>
        /// DsGetDcName counterpart of CheckOfflineCom; it looks at AppMessage only and throws an
        /// ApplicationException.
        /// </summary>
        private void CheckOfflineApp(string domainDcIpNetbios)
        {
            if (m_isEnableOfflineCache)
            {
                OfflineInfo off;
                if (m_offlineTargets.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out off))
                {
                    if (!string.IsNullOrEmpty(off.AppMessage))
                    {
                        throw new ApplicationException(off.AppMessage);
                    }
                }
            }
        }
        internal void CheckAddOfflineTargetCom(string domainDcIpNetbios, COMException e)
        {
            if (m_isEnableOfflineCache)
            {
                // A target is recorded as offline only for these three HRESULTs; any other COM
                // error leaves the table unchanged and is retried on the next call.
                if (e.ErrorCode == -2147016646 ||   // 0x8007203A (The server is not operational)
                    e.ErrorCode == -2147016689 ||   // 0x8007200F
                    e.ErrorCode == -2147023541)     // 0x8007054B (Domain either does not exist or could not be contacted.)
                {
                    OfflineInfo off;
                    // Reuses an existing entry, so a target can carry both a COM and an
                    // application failure; a later failure overwrites the earlier code and
                    // message.
                    if (!m_offlineTargets.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out off))
                    {
                        off = new OfflineInfo();
                        m_offlineTargets.Add(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, off);
                    }
                    off.ComErrorCode = e.ErrorCode;
                    off.ComMessage = e.Message;
                }
            }
        }
        private void CheckAddOfflineTargetApp(string domainDcIpNetbios, ApplicationException e)
        {
            // Unlike the COM version, this records any ApplicationException it is given; its one
            // caller passes only ERROR_NO_SUCH_DOMAIN failures.
            if (m_isEnableOfflineCache)
            {
                OfflineInfo off;
                if (!m_offlineTargets.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out off))
                {
                    off = new OfflineInfo();
                    m_offlineTargets.Add(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, off);
                }
                off.AppMessage = e.Message;
            }
        }
        private void MatchDomainDcCheckOffline(string domainDcIpNetbios, out Domain domain, out DomainController dc)
        {
            // A target already known to be offline fails here before matching. A COM failure
            // during matching marks the target offline and is then rethrown unchanged.
            CheckOfflineCom(domainDcIpNetbios);
            try
            {
                Environment.MatchDomainDc(domainDcIpNetbios, out domain, out dc);
            }
            catch (COMException e)
            {
                CheckAddOfflineTargetCom(domainDcIpNetbios, e);
                throw;
            }
        }
        private DirectoryEntry GetDirectoryEntryCheckOffline(string domainDcIpNetbios, string dn, params string[] propertiesToLoad)
        {
            CheckOfflineCom(domainDcIpNetbios);
            DirectoryEntry de;
            try
            {
                // Uses the credential registered for this target, falling back to the session
                // default when none is returned.
                Credential cred = GetCredential(domainDcIpNetbios) ?? DefaultCredential;
                string ldapPath = DirectoryServices.GetLdapPathFromDN(domainDcIpNetbios, dn);
                // ServerBind declares that the path names a specific server, which fits the DC
                // names that GetDirectoryEntry(dn, ...) passes in.
                de = new DirectoryEntryEx(ldapPath, cred.UserName, cred.Password,
                    AuthenticationTypes.Secure | AuthenticationTypes.ServerBind);

                // Refreshing the property cache here makes bind failures surface inside this try,
                // where COM errors are recorded as offline; a null list selects the overload
                // without a property list.
                if (propertiesToLoad == null)
                {
                    DirectoryEntryEx.RefreshCache(de);
                }
                else
                {
                    DirectoryEntryEx.RefreshCache(de, propertiesToLoad);
                }
            }
            catch (COMException e)
            {
                CheckAddOfflineTargetCom(domainDcIpNetbios, e);
                throw;
            }

            return de;
        }
        #region Properties
        public Environment Environment
        {
            // Read without the lock; m_env is only assigned while a session is being built.
            get { return m_env; }
        }

        public bool IsEnableOfflineCache
        {
            // Clones start with this flag false even though they share the offline table with this
            // session.
            get { lock (m_lock) { return m_isEnableOfflineCache; } }
            set { lock (m_lock) { m_isEnableOfflineCache = value; } }
        }
        public Credential DefaultCredential
        {
            get { lock (m_lock) { return m_defaultCredential; } }
        }
        public DomainController DefaultDomainController
        {
            get { lock (m_lock) { return m_defaultDc; } }
        }
        #endregion

        #region Public methods
        public Forest GetForest(string domainDcIpNetbios)
        {
            // Returns the forest of a cached DC when present. Otherwise it matches the target and
            // caches the DC only when the match yields one; with no DC, nothing is cached and the
            // next call matches again.
            lock (m_lock)
            {
                Forest forest;
                DomainController dc;
                if (m_dcCache.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out dc))
                {
                    forest = dc.Forest;
                }
                else
                {
                    Domain domain;
                    MatchDomainDcCheckOffline(domainDcIpNetbios, out domain, out dc);
                    forest = domain.Forest;

                    if (dc != null)
                    {
                        // Add cannot collide on the target key: the lookup above missed under the
                        // same lock.
                        m_dcCache.Add(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, dc);
                        if (!m_dcCache.ContainsKey(domain.Name))
                        {
                            m_dcCache.Add(domain.Name, dc);
                        }
                    }
                }

                return forest;
            }
        }
        public Domain GetDomain(string domainDcIpNetbios)
        {
            // Same cache-then-match path as GetForest, returning the domain instead of the forest.
            lock (m_lock)
            {
                Domain domain;
                DomainController dc;
                if (m_dcCache.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out dc))
                {
                    domain = dc.Domain;
                }
                else
                {
                    MatchDomainDcCheckOffline(domainDcIpNetbios, out domain, out dc);

                    if (dc != null)
                    {
                        m_dcCache.Add(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, dc);
                        if (!m_dcCache.ContainsKey(domain.Name))
                        {
                            m_dcCache.Add(domain.Name, dc);
                        }
                    }
                }

                return domain;
            }
        }

        public Domain GetDomain(SecurityIdentifier sid)
        {
            // Maps a SID to its domain through the environment's SID-to-domain map. On a miss it
            // loads the local forest map and then the trusted forest map, each at most once per
            // session. Returns null for SIDs without an account domain, or when no map knows the
            // domain.
            string domainName;
            SecurityIdentifier accountDomainSid = sid.AccountDomainSid;

            if (accountDomainSid == null)
            {
                // Well-known SID -> Local domain
                return null;
            }

            // A miss leaves domainName null, which the checks below treat as not found.
            Environment.Sid2Domain.TryGetValue(accountDomainSid, out domainName);
            if (string.IsNullOrEmpty(domainName) && !m_isLocalForestSidLoaded)
            {
                // Try to search in local forest to find the domain name.
                Environment.BuildLocalForestMap(this);
                // Set after a load that completes, even one that added nothing, so a SID from an
                // unknown domain does not reload the map on every call.
                m_isLocalForestSidLoaded = true;
                Environment.Sid2Domain.TryGetValue(accountDomainSid, out domainName);
            }
            if (string.IsNullOrEmpty(domainName) && !m_isForeignForestSidLoaded)
            {
                // Try to search foreign forest to find the domain name.
                Environment.BuildTrustedForestMap(this);
                m_isForeignForestSidLoaded = true;
                Environment.Sid2Domain.TryGetValue(accountDomainSid, out domainName);
            }

            Domain domain = null;
            if (!string.IsNullOrEmpty(domainName))
            {
                if (!string.IsNullOrEmpty(domainName) && domainName.IndexOf('.') == -1)
                {
                    // This tells the .NET AD API to find a domain equal to the NetBIOS name.
                    domainName += ".";
                }
                // Goes through the string overload, so the domain comes from the DC cache when
                // present and is added to it otherwise.
                domain = GetDomain(domainName);
            }

            return domain;
        }

        /// <summary>
        /// Find an available DC by domain name or netbios domain name
        /// </summary>
        /// <param name="domainDcIpNetbios"></param>
        /// <returns></returns>
        public DomainController GetDomainController(string domainDcIpNetbios)
        {
            // Order: cache by target, else match the target. If the match gives a domain but no
            // DC, the DC cached under that domain name is used; failing that, DsGetDcName supplies
            // one and its name is matched. E.g. target TEST.EXAMPLE, empty cache: the match gives
            // only the domain, DsGetDcName returns DC-1.test.example, and matching that yields the
            // DC, which is cached under TEST.EXAMPLE.
            lock (m_lock)
            {
                Trace.Verbose("Session.GetDomainController, target: '{0}'...", domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios);
                DomainController dc;
                if (!m_dcCache.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out dc))
                {
                    Domain domain;
                    MatchDomainDcCheckOffline(domainDcIpNetbios, out domain, out dc);

                    if (dc == null)
                    {
                        if (!m_dcCache.TryGetValue(domain.Name, out dc))
                        {
                            string dcName = GetDcDnsNameCheckOffline(domain);
                            // domain is overwritten with the domain matched from the DC name, and
                            // the cache keys below use this value.
                            MatchDomainDcCheckOffline(dcName, out domain, out dc);
                        }
                    }

                    // Add cannot collide: the target key was missing at the TryGetValue above and
                    // the lock is still held. When the DC came from the domain-name entry, only
                    // the target key is new.
                    m_dcCache.Add(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, dc);
                    if (!m_dcCache.ContainsKey(domain.Name))
                    {
                        m_dcCache.Add(domain.Name, dc);
                    }
                }
                Trace.Verbose("Session.GetDomainController, target: '{0}', DC: '{1}'", domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, dc.Name);
                return dc;
            }
        }

        /// <summary>
        /// Find a GC in the forest that the domainDc resides.
        /// </summary>
        /// <param name="domainDcIpNetbios"></param>
        /// <returns></returns>
        public DomainController GetGlobalCatalog(string domainDcIpNetbios)
        {
            // A cached DC is reused only if it is a global catalog. A cached non-GC DC forces a
            // fresh match, which is why the inserts below check ContainsKey first.
            lock (m_lock)
            {
                DomainController dc;
                DomainController gcDc;
                if (m_dcCache.TryGetValue(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, out dc)
                    && dc.IsGlobalCatalog)
                {
                    gcDc = dc;
                }
                else
                {
                    Domain domain;
                    MatchDomainDcCheckOffline(domainDcIpNetbios, out domain, out dc);

                    if (dc != null)
                    {
                        if (!m_dcCache.ContainsKey(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios))
                        {
                            m_dcCache.Add(domainDcIpNetbios == null ? string.Empty : domainDcIpNetbios, dc);
                        }
                        if (!m_dcCache.ContainsKey(domain.Name))
                        {
                            m_dcCache.Add(domain.Name, dc);
                        }
                    }

                    // When there is no DC or it is not a GC, DsGetDcName finds a GC in the
                    // domain's forest. That GC is matched but not cached, and a NoGcException from
                    // GetGcDnsName reaches the caller.
                    if (dc != null && dc.IsGlobalCatalog)
                    {
                        gcDc = dc;
                    }
                    else
                    {
                        string gcName = GetGcDnsName(domain.Forest);
                        MatchDomainDcCheckOffline(gcName, out domain, out dc);
                        gcDc = dc;
                    }
                }

                return gcDc;
            }
        }

        /// <summary>
        /// Get DirectoryEntryEx for writing.
        /// It will find a DC for the distinguished name first.
        /// </summary>
        /// <param name="dn"></param>
        /// <param name="propertiesToLoad"></param>
        /// <returns></returns>
        public DirectoryEntry GetDirectoryEntry(string dn, string[] propertiesToLoad)
        {
            // Derives the domain from the DN, resolves and caches a DC for it, then binds to that
            // DC by name through the three-argument overload.
            lock (m_lock)
            {
                string domainDll = DirectoryServices.GetDomainNameFromDN(dn);
                if (!string.IsNullOrEmpty(domainDll) && domainDll.IndexOf('.') == -1)
                {
                    // This tells the .NET AD API to find a domain equal to the NetBIOS name.
                    domainDll += ".";
                }

                DomainController dc = GetDomainController(domainDll);
                DirectoryEntry result = GetDirectoryEntry(dc.Name, dn, propertiesToLoad);
                return result;
            }
        }

        public DirectoryEntry GetDirectoryEntry(string dn)
        {
            // A null property list makes GetDirectoryEntryCheckOffline refresh without a property
            // list.
            return GetDirectoryEntry(dn, (string[])null);
        }

        /// <summary>
        /// Like GetDirectoryEntry; a directory error gives false, and the entry null, instead of
        /// an exception.
        /// </summary>
        public bool TryGetDirectoryEntry(string dn, string[] propertiesToLoad, out DirectoryEntry entry)
        {
            // Only COM, object-not-found, server-down and application exceptions become false; any
            // other exception type still propagates to the caller.
            try
            {
                entry = GetDirectoryEntry(dn, propertiesToLoad);
                return true;
            }
            catch (Exception e) when (e is COMException || e is System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException || e is System.DirectoryServices.ActiveDirectory.ActiveDirectoryServerDownException || e is ApplicationException)
            {
                Trace.Warning("Failed to bind {0}: {1}", dn, e.Message);
                entry = null;
                return false;
            }
        }

        /// <summary>
        /// Get DirectoryEntryEx for writing.
        /// </summary>
        /// <param name="domainDcIpNetbios"></param>
        /// <param name="dn"></param>
        /// <param name="propertiesToLoad"></param>
        /// <returns></returns>
        public DirectoryEntry GetDirectoryEntry(string domainDcIpNetbios, string dn, string[] propertiesToLoad)
        {
            lock (m_lock)
            {
                // Binds straight to the given target without resolving a DC; the offline checks
                // and per-target credential still apply.
                DirectoryEntry de = GetDirectoryEntryCheckOffline(domainDcIpNetbios, dn, propertiesToLoad);
                return de;
            }
        }

        /// <summary>
        /// Find a object by objectSid or sIDHistory in the forest and then return the first one
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="propertiesToLoad"></param>
        /// <returns></returns>
        public SearchResult SearchBySid(SecurityIdentifier sid, params string[] propertiesToLoad)
        {
            lock (m_lock)
            {
                // Search order: objectSid in the SID's own domain (or the default DC's domain for
                // well-known SIDs), then sIDHistory across the default DC's forest, then
                // sIDHistory in the default domain if that forest has no GC. The first non-null
                // result wins; null means nothing matched.
                SearchResult result = null;
                // Both filters compare against the binary form of the SID, which is how objectSid
                // and sIDHistory are stored.
                byte[] byteSid = new byte[sid.BinaryLength];
                sid.GetBinaryForm(byteSid, 0);

                // Local domain
                Domain sidDomain = GetDomain(sid);
                // Try to find an object by objectSid in a specific sid-domain. E.g. Users, Builtin in domain
                if (sidDomain == null && sid.AccountDomainSid == null && DefaultDomainController != null)
                {
                    // The target sid is a well-known sid, it should be stored in each domain, try to use the default domain to search
                    sidDomain = DefaultDomainController.Domain;
                }
                // sidDomain is null when the SID has an account domain that no map knows, or when
                // a well-known SID meets no default DC; the objectSid search is then skipped.
                if (sidDomain != null)
                {
                    using (DirectorySearcherEx sidSearcher = new DirectorySearcherEx(this, sidDomain))
                    {
                        sidSearcher.SearchScope = SearchScope.Subtree;
                        sidSearcher.SearchFilter = SearchFilter.EqualityMatch("objectSid", byteSid);
                        if (propertiesToLoad != null)
                        {
                            sidSearcher.PropertiesToLoad.AddRange(propertiesToLoad);
                        }
                        result = sidSearcher.FindOne();
                    }
                }
                // Try to find an object by sIDHistory in the forest
                if (result == null)
                {
                    try
                    {
                        using (DirectorySearcherEx historySearcher = new DirectorySearcherEx(this, DefaultDomainController.Forest))
                        {
                            historySearcher.SearchScope = SearchScope.Subtree;
                            historySearcher.SearchFilter = SearchFilter.EqualityMatch("sIDHistory", byteSid);
                            if (propertiesToLoad != null)
                            {
                                historySearcher.PropertiesToLoad.AddRange(propertiesToLoad);
                            }
                            result = historySearcher.FindOne();
                        }
                    }
                    catch (NoGcException)
                    {
                        // No GC in our forest. Try resolving in our domain in that case.
                        if (sidDomain == null || !sidDomain.Name.Equals(DefaultDomainController.Domain.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            using (DirectorySearcherEx historySearcher = new DirectorySearcherEx(this, DefaultDomainController.Domain))
                            {
                                historySearcher.SearchScope = SearchScope.Subtree;
                                historySearcher.SearchFilter = SearchFilter.EqualityMatch("sIDHistory", byteSid);
                                if (propertiesToLoad != null)
                                {
                                    historySearcher.PropertiesToLoad.AddRange(propertiesToLoad);
                                }
                                result = historySearcher.FindOne();
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Get the credentials by the filter, the result includes environment, domain, and user credential
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Credential> GetCredentials()
        {
            lock (m_lock)
            {
                // Delegates to the environment under the session lock; any enumeration by the
                // caller happens after the lock is released.
                return m_env.GetCredentials();
            }
        }
        /// <summary>
        /// Get a credential for a target.
        /// </summary>
        /// <param name="domainDcIpNetbios"></param>
        /// <returns></returns>
        public Credential GetCredential(string domainDcIpNetbios)
        {
            lock (m_lock)
            {
                return m_env.GetCredential(domainDcIpNetbios);
            }
        }
        public bool TryAddCredential(string domainDcIpNetbios, string username, string password)
        {
            lock (m_lock)
            {
                // Delegates to the environment under the lock and returns its success flag.
                return m_env.TryAddCredential(domainDcIpNetbios, username, password);
            }
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Clears every cached DC, including the default target's entry. m_defaultDc itself and the
        /// offline entries are kept, and a clone sharing this dictionary loses its entries too.
        /// </summary>
        public void ClearDcCache()
        {
            // Changing session target requires clearing the DC cache
            m_dcCache.Clear();
        }

        /// <summary>
        /// Copies entries with the indexer, so keys already present take the source's value.
        /// OfflineInfo objects are copied by reference and stay shared with the source session.
        /// </summary>
        public void CopyCacheFrom(Session sourceSession)
        {
            foreach (var kv in sourceSession.m_dcCache)
            {
                m_dcCache[kv.Key] = kv.Value;
            }
            foreach (var kv in sourceSession.m_offlineTargets)
            {
                m_offlineTargets[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Find all the current preferred Domain and its DC
        /// </summary>
        /// <returns></returns>
        public IEnumerable<KeyValuePair<Domain, DomainController>> GetPreferredDomainControllers()
        {
            // Keeps only entries whose key equals the DC's domain name ignoring case, dropping
            // alias keys such as a DC name or NetBIOS target. Because keys are unique, each domain
            // appears at most once. The new list is a snapshot of the cache.
            lock (m_lock)
            {
                List<KeyValuePair<Domain, DomainController>> dcs = new List<KeyValuePair<Domain, DomainController>>();
                foreach (KeyValuePair<string, DomainController> kv in m_dcCache)
                {
                    if (kv.Key.Equals(kv.Value.Domain.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        dcs.Add(new KeyValuePair<Domain, DomainController>(kv.Value.Domain, kv.Value));
                    }
                }
                return dcs;
            }
        }

        /// <summary>
        /// Set a new DC for a domain
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="dcName"></param>
        public void SetPreferredDomainController(string domainName, string dcName)
        {
            lock (m_lock)
            {
                Domain domain;
                DomainController dc;
                // Both names are matched so the DC can be checked against the domain; each match
                // goes through the offline checks and may throw for an unreachable target.
                MatchDomainDcCheckOffline(domainName, out domain, out dc);
                Domain domain0 = domain;

                MatchDomainDcCheckOffline(dcName, out domain, out dc);
                if (!domain0.Name.Equals(domain.Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("The domain controller comes from another domain.");
                }

                DomainController dcNew;
                // When dcName matched no DC, GetDomainController picks one for the domain,
                // possibly the DC already cached under the domain name.
                if (dc == null)
                {
                    dcNew = GetDomainController(domain.Name);
                }
                else
                {
                    dcNew = dc;
                }

                // The indexer replaces existing entries, so the domain key now points at the new
                // DC; other keys, such as an earlier target, still point at the old one.
                m_dcCache[domain0.Name] = dcNew;
                m_dcCache[dcName] = dcNew;
            }
        }

        public Session CloneNewDefault(string domainDcIpNetbios)
        {
            // The clone shares m_env, both dictionaries and m_lock with this session, so DCs
            // resolved by either are visible to both and their locked calls exclude each other.
            // Its offline-cache and SID-loaded flags start false.
            Session session = new Session();
            session.m_env = m_env;
            session.m_dcCache = m_dcCache;
            session.m_offlineTargets = m_offlineTargets;
            session.m_lock = m_lock;

            // Use a different domain, it requires searching a new domain
            session.m_defaultDc = session.GetDomainController(domainDcIpNetbios);
            // Uses a credential registered for the new default DC's name; if none is returned, the
            // clone keeps this session's default credential.
            session.m_defaultCredential = GetCredential(session.m_defaultDc.Name) ?? m_defaultCredential;

            return session;
        }
        #endregion

    }
}
