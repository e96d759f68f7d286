using System;
using System.Collections;
using System.DirectoryServices;
using System.Security.Principal;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.API.DALRIVIK50;
using static Zalmevik.SolraFen.API.Azman.Store;

using SchemaGuids = Zalmevik.SolraFen.Util.AD.DirectoryServices.SchemaGuids;
namespace Zalmevik.SolraFen.API
{
	/// <summary>
	/// The CIMS library.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("F42A3AA2-21B2-447F-8423-AFF5718670F6")]
	[ProgId("Zalmevik.SolraFen.Cims2")]
	public class Cims : ICims
	{
		#region Private member variables

		private const string ZONE_CONTAINER_IDENTIFIER_NAME = "CN=$ZalmevikZoneContainer";
		private const string ZONE_CONTAINER_IDENTIFIER_CLASS = "classStore";
		private const string ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE = "displayName";
		private const string ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE_VALUE = "$CimsZoneContainerVersion2";
        
        private const string OBJECT_CATEGORY = "objectCategory";
        private const string OBJECT_CLASS = "objectClass";
        private const string OBJECT_GUID = "objectGuid";
        private const string OPERATING_SYSTEM_SERVICE_PACK = "operatingSystemServicePack";

        private const int START_TRIAL_NUMBER = 2;
        private const int MAX_TRIAL_NUMBER = 9;
        
        private List<string> m_offlineDomains = new List<string>();

        private bool? m_isSfuZoneCompatibleToRfc2307;

        private class LazyBindSession
        {
            private bool m_isBound = false;

            private Zalmevik.SolraFen.Util.ActiveDirectory.Session m_session;

            private string m_server;
            private string m_username;
            private string m_password;
            private bool m_isEnableOfflineDomainCache;
            private Zalmevik.SolraFen.Util.ActiveDirectory.Session m_sourceSession;

            private LazyBindSession() { }

            public static LazyBindSession Create(Zalmevik.SolraFen.Util.ActiveDirectory.Session session)
            {
                LazyBindSession lazy = new LazyBindSession();
                lazy.m_session = session;
                lazy.m_isBound = true;
                return lazy;
            }

            public static LazyBindSession Create(string server, string username, string password, Zalmevik.SolraFen.Util.ActiveDirectory.Session sourceSession, bool enableOfflineDomainCache)
            {
                LazyBindSession lazy = new LazyBindSession();
                lazy.m_server = server;
                lazy.m_username = username;
                lazy.m_password = password;
                lazy.m_sourceSession = sourceSession;
                lazy.m_isEnableOfflineDomainCache = enableOfflineDomainCache;
                lazy.m_isBound = false;

                return lazy;
            }

            public bool IsBound
            {
                get { return m_isBound; }
            }

            public bool EnableOfflineDomainCache
            {
                // Before binding, these properties return the values passed to Create. Afterwards
                // they come from the session.
                get { return m_isBound ? m_session.IsEnableOfflineCache : m_isEnableOfflineDomainCache; }
            }

            public string Server
            {
                get { return m_isBound ? m_session.DefaultDomainController.Name : m_server; }
            }

            public string UserName
            {
                get { return m_isBound ? m_session.DefaultCredential.UserName : m_username; }
            }

            public string Password
            {
                get { return m_isBound ? m_session.DefaultCredential.ToConnection(m_session.DefaultDomainController.Name).Password : m_password; }
            }

            /// <summary>
            /// Builds the session on first use. The stored server, user name and password are
            /// cleared afterwards, so from then on the properties read from the session.
            /// </summary>
            private void Bind()
            {
                if (m_sourceSession == null)
                {
                    Zalmevik.SolraFen.Util.ActiveDirectory.Environment environment = Zalmevik.SolraFen.Util.ActiveDirectory.Environment.Create(m_server, m_username, m_password);
                    m_session = environment.CreateSession();
                    m_session.IsEnableOfflineCache = m_isEnableOfflineDomainCache;
                }
                else
                {
                    Zalmevik.SolraFen.Util.ActiveDirectory.Environment environment = m_sourceSession.Environment;
                    m_session = environment.CreateSession(m_server, m_username, m_password);
                    m_session.IsEnableOfflineCache = m_isEnableOfflineDomainCache;
                    // The session copies the source session's cache, so state already gathered by
                    // the other instance is reused.
                    m_session.CopyCacheFrom(m_sourceSession);
                }
                m_server = null;
                m_username = null;
                m_password = null;
                m_sourceSession = null;

                m_isBound = true;
            }

            public Zalmevik.SolraFen.Util.ActiveDirectory.Session GetSession()
            {
                if (!m_isBound)
                {
                    Bind();
                }
                return m_session;
            }

            public Zalmevik.SolraFen.Util.AD.Connection GetConnection()
            {
                // Does not force a bind. Before binding, the connection is built from the stored
                // credentials.
                if (!m_isBound)
                {
                    return new Zalmevik.SolraFen.Util.AD.Connection(m_server, m_username, m_password);
                }
                return m_session.DefaultCredential.ToConnection(m_session.DefaultDomainController.Name);
            }
        }

        /// <summary>
        /// Per-domain batch of profiles keyed by SID. It holds at most THRESHOLD distinct SIDs
        /// before the caller flushes it, which keeps the OR filter bounded. Several profiles may
        /// share one SID.
        /// </summary>
        private class DomainCache<TUnixProfile> where TUnixProfile : class
        {
            private const int THRESHOLD = 500;

            private Cims m_cims;
            private Zalmevik.SolraFen.Util.AD.DirectoryServices.TrustedDomain m_trustedDomain = null;

            /// <summary>
            /// Lookup sid in domain
            /// Key: sid
            /// Value: UnixProfiles in this domain with the sid
            /// </summary>
            Dictionary<string, List<TUnixProfile>> m_sid2profiles =
                new Dictionary<string, List<TUnixProfile>>(THRESHOLD, StringComparer.InvariantCultureIgnoreCase);

            Zalmevik.SolraFen.Util.AD.DirectorySearcherEx m_searcher;

            List<string> m_propertiesToLoad = new List<string>();

            public DomainCache(Cims cims, Zalmevik.SolraFen.Util.AD.DirectoryServices.TrustedDomain trustedDomain)
            {
                m_cims = cims;
                m_trustedDomain = trustedDomain;
            }

            public DomainCache(Cims cims, Zalmevik.SolraFen.Util.AD.DirectoryServices.TrustedDomain trustedDomain, string[] propertiesToLoad)
                : this(cims, trustedDomain)
            {
                m_propertiesToLoad.AddRange(propertiesToLoad);
            }

            public Zalmevik.SolraFen.Util.AD.DirectoryServices.TrustedDomain Domain
            {
                get { return m_trustedDomain; }
            }

            public bool IsEmpty
            {
                get { return m_sid2profiles.Count == 0; }
            }

            public bool ReachThreshold
            {
                // Counts distinct SIDs, not profiles.
                get { return m_sid2profiles.Count >= THRESHOLD; }
            }

            public IEnumerable<TUnixProfile> Profiles
            {
                get
                {
                    foreach (List<TUnixProfile> profileList in m_sid2profiles.Values)
                    {
                        foreach (TUnixProfile profile in profileList)
                        {
                            yield return profile;
                        }
                    }
                }
            }

            public void ClearProfiles()
            {
                m_sid2profiles.Clear();
            }

            public void AddProfile(string sid, TUnixProfile profile)
            {
                List<TUnixProfile> ocp = null;
                if (!m_sid2profiles.TryGetValue(sid, out ocp))
                {
                    ocp = new List<TUnixProfile>();
                    m_sid2profiles.Add(sid, ocp);
                }
                ocp.Add(profile);
            }

            /// <summary>
            /// Iterator. It runs one OR search over every cached SID against a DC of the cached
            /// domain. Each profile whose SID matches is yielded with its result, and the rest are
            /// yielded with null. The cache is empty when enumeration completes.
            /// </summary>
            public IEnumerable<KeyValuePair<TUnixProfile, SearchResult>> SearchADObject()
            {
                if (m_sid2profiles.Count > 0)
                {
                    string dc = m_cims.GetDcOnDomain(m_trustedDomain.DnsDomainName);

                    // The searcher is kept between batches and rebuilt only when the chosen DC
                    // changes.
                    if (m_searcher != null && !m_searcher.Server.Equals(dc, StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_searcher.Dispose();
                        m_searcher = null;
                    }

                    if (m_searcher == null)
                    {
                        m_searcher = new Zalmevik.SolraFen.Util.AD.DirectorySearcherEx(dc, m_cims.UserName, m_cims.Password);
                        m_searcher.SearchScope = SearchScope.Subtree;
                        m_searcher.PropertiesToLoad.Add("objectSid");
                        if (m_propertiesToLoad.Count > 0)
                        {
                            m_searcher.PropertiesToLoad.AddRange(m_propertiesToLoad.ToArray());
                        }
                    }

                    List<ISearchFilter> searchArray = new List<ISearchFilter>(m_sid2profiles.Count);
                    foreach (string sid in m_sid2profiles.Keys)
                    {
                        // SIDs are matched in binary form, and the string forms in the dictionary
                        // ignore case.
                        searchArray.Add(SearchFilter.EqualityMatch("objectSid", DirectoryServices.GetBinarySid(sid)));
                    }
                    ISearchFilter filters = SearchFilter.Or(searchArray.ToArray());
                    m_searcher.SearchFilter = filters;

                    using (SearchResultCollection results = m_searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            ResultPropertyValueCollection properties = DirectoryEntryEx.GetProperties(result, "objectSid");
                            if (properties != null && properties.Count > 0)
                            {
                                string sid = DirectoryServices.GetStringSid((byte[])properties[0]);
                                List<TUnixProfile> ocp = null;
                                if (sid != null && m_sid2profiles.TryGetValue(sid, out ocp))
                                {
                                    foreach (TUnixProfile o in ocp)
                                    {
                                        yield return new KeyValuePair<TUnixProfile, SearchResult>(o, result);
                                    }
                                    // Removing the SID marks its profiles as done. Whatever is
                                    // left after the loop had no match in AD.
                                    m_sid2profiles.Remove(sid);
                                }
                            }
                        }

                        foreach (List<TUnixProfile> ocp in m_sid2profiles.Values)
                        {
                            foreach (TUnixProfile o in ocp)
                            {
                                yield return new KeyValuePair<TUnixProfile, SearchResult>(o, null);
                            }
                        }
                        m_sid2profiles.Clear();
                    }
                }
            }
        }
        #endregion Private member variables

        #region Default Constructor

		/// <summary>
		/// Initializes a new instance of the Cims class.
		/// </summary>
		public Cims()
			: this(null, null, null)
		{
		}

        #endregion Default Constructor

        #region Public properties
        private LazyBindSession m_LazySession;
        private Gc m_gc = null;

        /// <summary>
        /// Gets the unified access management session.
        /// </summary>
        public Zalmevik.SolraFen.Util.ActiveDirectory.Session Session
        {
            get { return m_LazySession.GetSession(); }
        }

        /// <summary>
        /// Gets the cached GC of this instance.
        /// </summary>
        [CLSCompliant(false)]
        public Gc Gc
        {
            get { return m_gc; }
        }
		#endregion Public properties

        #region Default constructor
		/// <summary>
		/// Initializes a new instance of the Cims class.
		/// </summary>
		/// <param name="server">The name of the server to be connected to.</param>
		/// <param name="username">The logon name for the server.</param>
		/// <param name="password">The password for the server.</param>
		public Cims(string server, string username, string password)
			: this(new Zalmevik.SolraFen.Util.AD.Connection(server, username, password))
		{
		}

        /// <summary>
        /// Initializes a new instance of the Cims class.
        /// </summary>
        /// <param name="server">The name of the server to be connected to.</param>
        /// <param name="username">The logon name for the server.</param>
        /// <param name="password">The password for the server.</param>
        /// <param name="cachedCims">The cached cims instance.</param>
        public Cims(string server, string username, string password, Cims cachedCims)
			: this(new Zalmevik.SolraFen.Util.AD.Connection(server, username, password), cachedCims)
		{
		}

        /// <summary>
        /// Initializes a new instance of the Cims class.
        /// </summary>
        /// <param name="connection">The connection to be used.</param>
        [CLSCompliant(false)]
        public Cims(Zalmevik.SolraFen.Util.AD.Connection connection)
            : this(connection, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Cims class.
        /// </summary>
        /// <param name="connection">The connection to be used.</param>
        /// <param name="cachedCims">The cims instance to be imported.</param>
        [CLSCompliant(false)]
        public Cims(Zalmevik.SolraFen.Util.AD.Connection connection, Cims cachedCims)
            : this(connection, cachedCims, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Cims class.
        /// </summary>
        /// <param name="connection">The connection to be used.</param>
        /// <param name="cachedCims">The cims instance to be imported.</param>
        /// <param name="enableOfflineDomainCache">enable offline domain cache</param>
        [CLSCompliant(false)]
        public Cims(Zalmevik.SolraFen.Util.AD.Connection connection, Cims cachedCims, bool enableOfflineDomainCache)
            : this(connection, cachedCims, enableOfflineDomainCache, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Cims class.
        /// </summary>
        /// <param name="connection">The connection to be used.</param>
        /// <param name="cachedCims">The cims instance to be imported.</param>
        /// <param name="enableOfflineDomainCache">enable offline domain cache</param>
        [CLSCompliant(false)]
        public Cims(Zalmevik.SolraFen.Util.AD.Connection connection, Cims cachedCims, bool enableOfflineDomainCache, bool cacheGc)
        {
            if (cacheGc)
            {
                // The GC is built only on request. Searches that set Gc pass null otherwise.
                m_gc = new Gc(connection.Server, connection.UserName, connection.Password);
            }
            // Only the session of cachedCims is taken, and it is read here, which binds that
            // instance if it was not bound yet.
            m_LazySession = LazyBindSession.Create(connection.Server, connection.UserName, connection.Password, cachedCims != null ? cachedCims.Session : null, enableOfflineDomainCache);
        }

        /// <summary>
        /// Initializes a new instance of the Cims class.
        /// </summary>
        /// <param name="session">The unified access management session to be imported.</param>
        public Cims(Zalmevik.SolraFen.Util.ActiveDirectory.Session session)
        {
            m_LazySession = LazyBindSession.Create(session);
        }

        #endregion Default constructor

        /// <summary>
        /// Creates a new instance whose session uses a new default server.
        /// </summary>
        /// <param name="domainDcIpNetbios"></param>
        public Cims CloneWithNewDefaultServer(string domainDcIpNetbios)
        {
            return new Cims(Session.CloneNewDefault(domainDcIpNetbios));
        }

        /// <summary>
        /// Get a DC of a domain
        /// </summary>
        /// <param name="domainDns">dns name of the domain</param>
        /// <returns>DNS name of a DC</returns>
        public string GetDcOnDomain(string domainDns)
        {
            try
            {
                // Falls back to the domain name itself as the server when no DC can be resolved.
                return m_LazySession.GetSession().GetDomainController(domainDns).Name;
            }
            catch (COMException)
            {
                return domainDns;
            }
            catch (ApplicationException)
            {
                return domainDns;
            }
        }

        /// <summary>
        /// Get a DC of a domain
        /// </summary>
        /// <param name="domainDns">dns name of the domain</param>
        /// <returns>DNS name of a DC</returns>
        public string GetDcOnDomainEx(string domainDns)
        {
            try
            {
                // Unlike GetDcOnDomain, returns null so callers can skip the domain.
                return m_LazySession.GetSession().GetDomainController(domainDns).Name;
            }
            catch (COMException)
            {
                return null;
            }
            catch (ApplicationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Clear cached DC servers
        /// </summary>
        public void ClearDcCache()
        {
            m_LazySession.GetSession().ClearDcCache();
        }

        public string GcToLdap(string gcPath)
        {
            if (string.IsNullOrEmpty(gcPath))
            {
                throw new ArgumentNullException("Directory object path cannot be null");
            }

            string ldapPath;
            // Paths already using the LDAP provider are returned untouched, with the prefix
            // compared case-insensitively. Other paths are translated to an LDAP path on a DC of
            // their domain.
            if (gcPath.ToUpper().StartsWith("LDAP://"))
            {
                ldapPath = gcPath;
            }
            else
            {
                string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromLdapPath(gcPath);
                string dc = GetDcOnDomain(domain);

                DirectoryServices.DsNameTranslate dsNameTranslate = new DirectoryServices.DsNameTranslate(Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDNFromLdapPath(gcPath));
                ldapPath = dsNameTranslate.GetLdapPath(dc);
            }
            Zalmevik.SolraFen.Util.Trace.Information("Translate GC to LDAP path: {0} -> {1}", gcPath, ldapPath);
            return ldapPath;
        }

        public string GcToLdapEx(string gcPath)
        {
            if (string.IsNullOrEmpty(gcPath))
            {
                throw new ArgumentNullException("Directory object path cannot be null");
            }

            string ldapPath = null;
            if (gcPath.ToUpper().StartsWith("LDAP://"))
            {
                ldapPath = gcPath;
            }
            else
            {
                string domain = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromLdapPath(gcPath);
                string dc = GetDcOnDomainEx(domain);
                // When no DC is found the result stays null, and callers must check for it.
                if (!string.IsNullOrEmpty(dc))
                {
                    DirectoryServices.DsNameTranslate dsNameTranslate = new DirectoryServices.DsNameTranslate(Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDNFromLdapPath(gcPath));
                    ldapPath = dsNameTranslate.GetLdapPath(dc);
                }
            }
            Zalmevik.SolraFen.Util.Trace.Information("Translate GC to LDAP path: {0} -> {1}", gcPath, ldapPath);
            return ldapPath;
        }

        public DirectoryEntry GcToLdap(DirectoryEntry gcEntry)
        {
            if (gcEntry == null)
            {
                throw new ArgumentNullException("Directory object cannot be null");
            }

            DirectoryEntry de;
            // An LDAP entry is returned as the same instance. Otherwise a new entry is bound with
            // credentials resolved for the path's server.
            if (gcEntry.Path.ToUpper().StartsWith("LDAP://"))
            {
                de = gcEntry;
            }
            else
            {
                string server = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetServer(gcEntry.Path);
                Connection c = GetConnection(server);
                de = new DirectoryEntryEx(GcToLdap(gcEntry.Path), c.UserName, c.Password);
            }
            return de;
        }

        public enum CheckLicensesResult
        {
            NoLicense=0,   // no license was found
            Evaluation=1,  // evaluation exists
            [Obsolete]
            MachineOnly=2, // infrastructure is used, but no workstation licenses
            NearLimit = 3,
            LimitExceeded=4,
            OverlyExceeded=5,
            Expired = 6,
            LimitedEvaluation = 7,
            Production = 8,
        };
        /// <summary>
        /// Depending on license exists, returns license check result.
        /// </summary>
        /// <returns>License check result.</returns>
        public CheckLicensesResult CheckLicenses()
        {
            CheckLicensesResult result = Cims.CheckLicensesResult.NoLicense;

            ILicensesCollection licensesCollection = LoadLicenses();

            bool hasEval = licensesCollection.HasEvaluation;
            bool hasDuration = ((LicensesCollection)licensesCollection).HasDurationLicense;
            bool hasMachine = licensesCollection.HasMachineLicense;
            Zalmevik.SolraFen.Util.Trace.Information("License loaded. [Eval={0} : Duration={1} : Machine={2}]",
                hasEval, hasDuration, hasMachine);

            // The order sets priority: an evaluation license wins over a machine license, which
            // wins over a duration license. Expired is reported only when none of the three
            // exists.
            if (hasEval)
            {
                result = Cims.CheckLicensesResult.Evaluation;
            }
            else if (hasMachine)
            {
                result = Cims.CheckLicensesResult.Production;
            }
            else if (hasDuration)
            {
                result = Cims.CheckLicensesResult.LimitedEvaluation;
            }
            else if (HasExpiredLicense(licensesCollection))
            {
                result = Cims.CheckLicensesResult.Expired;
            }

            return result;
        }

        /// <summary>
        /// Check it the license exists, returns license check result.
        /// </summary>
        /// <param name="licenses">Licenses instance to be checked.</param>
        /// <returns>License check result.</returns>
        public CheckLicensesResult CheckLicenses(ILicenses licenses)
        {
            CheckLicensesResult result = Cims.CheckLicensesResult.NoLicense;

            bool hasEval = licenses.HasEvaluation;
            bool hasDuration = ((Licenses)licenses).HasDurationLicense;
            bool hasMachine = licenses.HasMachineLicense;
            Zalmevik.SolraFen.Util.Trace.Information("License loaded. [Eval={0} : Duration={1} : Machine={2}]",
                hasEval, hasDuration, hasMachine);

            // Same priority order as the collection overload, applied to a single Licenses
            // instance.
            if (hasEval)
            {
                result = Cims.CheckLicensesResult.Evaluation;
            }
            else if (hasMachine)
            {
                result = Cims.CheckLicensesResult.Production;
            }
            else if (hasDuration)
            {
                result = Cims.CheckLicensesResult.LimitedEvaluation;
            }
            else if (HasExpiredLicense(licenses))
            {
                result = Cims.CheckLicensesResult.Expired;
            }

            return result;
        }

        private bool HasExpiredLicense(ILicensesCollection licensesCollection)
        {
            foreach (Licenses licenses in licensesCollection)
            {
                if (HasExpiredLicense(licenses))
                {
                    return true;
                }
            }
            return false;
        }

        private bool HasExpiredLicense(ILicenses licenses)
        {
            // Counts as expired only when an evaluation license holds an invalid key.
            foreach (License license in licenses)
            {
                if (license.IsEval)
                {
                    foreach (Key key in license.Keys.InvalidKeys)
                    {
                        if (!key.IsValid)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Determines the license usage state when there is no evaluation license but
        /// a duration or machine license exists.
        /// </summary>
        /// <returns>
        /// The license usage state, or null if there is an evaluation license or
        /// no duration or machine license.
        /// </returns>
        public CheckLicensesResult? IsLicenseLimitExceeded()
        {
            // Default value to return
            CheckLicensesResult? checkResult = null;

            ILicensesCollection licensesCollection = LoadLicenses();

            // No evaluation key is available and found one of the license is duration one then check the limit of license.
            if (false == licensesCollection.HasEvaluation && 
                (true == ((LicensesCollection)licensesCollection).HasDurationLicense ||
                true == licensesCollection.HasMachineLicense))
            {
                Dictionary<LicenseType, int> usedCount;
                ((LicensesCollection)licensesCollection).GetUsedCount(out usedCount);

                int totalLimit = licensesCollection.GetLicensedCount(LicenseType.Server) +
                                 licensesCollection.GetLicensedCount(LicenseType.Workstation);

                // The dictionary indexer throws when a type is missing, so GetUsedCount must fill
                // the Workstation, WindowsServer and WindowsWorkstation entries.
                int workstationCount = usedCount[LicenseType.Workstation];

                int totalWSLimit = licensesCollection.GetLicensedCount(LicenseType.WindowsServer);

                int wsCount = usedCount[LicenseType.WindowsServer];

                int numWSLimit = licensesCollection.GetLicensedCount(LicenseType.WindowsWorkstation);

                int numWorkstationCount = usedCount[LicenseType.WindowsWorkstation];

                int limitedEvalServerCount = licensesCollection.GetLicensedCount(LicenseType.LimitedInstallEval) +
                                             licensesCollection.GetLicensedCount(LicenseType.LimitedSpecificEval);

                double workstationTotal = workstationCount + wsCount + numWorkstationCount;
                double totalUsage = totalLimit + totalWSLimit + numWSLimit + limitedEvalServerCount;
                
                // Thresholds are relative to the total licensed count. With 100 licensed: 120 or
                // more used is OverlyExceeded, 101–119 is LimitExceeded, 90–100 is NearLimit, and
                // under 90 is Production or LimitedEvaluation. When both totals are 0, 0 <= 0
                // holds here, so the result is OverlyExceeded.
                if ((totalUsage * 1.2) <= workstationTotal)
                {
                    checkResult = CheckLicensesResult.OverlyExceeded;
                }
                else if (totalUsage < workstationTotal)
                {
                    checkResult = CheckLicensesResult.LimitExceeded;
                }
                else if ((totalUsage * 0.9) <= workstationTotal)
                {
                    checkResult = CheckLicensesResult.NearLimit;
                }
                else
                {
                    // LimitedEvaluation is chosen only when every licensed count comes from the
                    // two limited-evaluation types.
                    checkResult = (totalUsage == limitedEvalServerCount)
                        ? CheckLicensesResult.LimitedEvaluation
                        : CheckLicensesResult.Production;
                }
            }

            return checkResult;
        }

        /// <summary>
        /// Get the license count of the evaluation license if it is.
        /// </summary>
        public int GetEvalLicenseCount()
        {
            int ret = 0;

            ILicensesCollection licensesCollection = LoadLicenses();

            // No evaluation key is available and found one of the license is duration one then check the limit of license.
            if (false == licensesCollection.HasEvaluation &&
                true == ((LicensesCollection)licensesCollection).HasDurationLicense)
            {
                int limitedEvalServerCount = licensesCollection.GetLicensedCount(LicenseType.LimitedInstallEval) +
                                             licensesCollection.GetLicensedCount(LicenseType.LimitedSpecificEval);

                ret = limitedEvalServerCount;
            }
            return ret;
        }

        /// <summary>
        /// Details of mixed key issues, if any, that can be hit in a datastore
        /// </summary>
        [FlagsAttribute()]
        public enum MixedKeysIssues
        {
            /// <summary>
            /// No issue was found
            /// </summary>
            None = 0x00,
            /// <summary>
            /// Mixed FIPS-enabled and non-FIPS keys found in a datastore that can
            /// lead to SolraFen agents failures on some or all computers
            /// </summary>
            MixedKeys = 0x01,
            /// <summary>
            /// Non Fips-enabled and unknown keys found in a datastore on a FIPS enabled
            /// operating system.
            /// </summary>
            UnknownKeyOnFipsEnabled = 0x02
        }

        /// <summary>
        /// Check if the keys inside a datastore are the same (consistent). If they are
        /// not, agents failures can occur on some computers.
        /// </summary>
        /// <returns>an instance of MixedKeysIssues</returns>
        public MixedKeysIssues CheckMixedKeys()
        {
            MixedKeysIssues results = MixedKeysIssues.None;
            bool? isFips = null;

            ILicensesCollection licensesCollection = LoadLicenses();

            bool callerIsFipsEnabled = Key.IsFIPSEnabled();
            foreach (ILicenses licenses in licensesCollection)
            {
                foreach (License license in (Licenses)licenses)
                {
                    // A FIPS-enabled caller checks only for invalid keys of undefined type.
                    // Otherwise computer-category keys, apart from suite 2013 keys, are compared
                    // for a mix of FIPS and non-FIPS.
                    if (callerIsFipsEnabled)
                    {
                        if ((results & MixedKeysIssues.UnknownKeyOnFipsEnabled) != MixedKeysIssues.UnknownKeyOnFipsEnabled)
                        {
                            // Make sure there are no unsupported mode key, this can only occur if FIPS is enabled (see #16257)
                            foreach (Key key in license.Keys.InvalidKeys)
                            {
                                if (key.Type == LicenseType.NotDefined)
                                {
                                    results |= MixedKeysIssues.UnknownKeyOnFipsEnabled;
                                }
                            }
                        }
                    }
                    else if ((results & MixedKeysIssues.MixedKeys) != MixedKeysIssues.MixedKeys)
                    {
                        // we need to detect these cases (suite 2013 excepted):
                        // - more than one license 1 one FIPS and 1 Non FIPS
                        // - more than one key, 1 FIPS and 1 Non FIPS
                        // - more than one key, 1 unknown and 1 FIPS
                        // - more than one key, 1 unknown and 1 Non FIPS
                        foreach (Key key in license.Keys)
                        {
                            if (!key.IsSuite2013Key &&
                                License.GetLicenseCategory(key.Type) == LicenseCategory.Computer)
                            {
                                // The first time isFips will be null, initialize it to the value of
                                // the first key. Then avoid mixing fips and non-fips keys.
                                if (!isFips.HasValue)
                                {
                                    isFips = key.IsFIPSKey;
                                }
                                else if (isFips != key.IsFIPSKey)
                                {
                                    results |= MixedKeysIssues.MixedKeys;
                                }
                            }
                        }
                    }
                    // Return if we have all values
                    if ((results == (MixedKeysIssues.MixedKeys | MixedKeysIssues.UnknownKeyOnFipsEnabled))
                        || ((results & MixedKeysIssues.MixedKeys) == MixedKeysIssues.MixedKeys))
                    {
                        break;
                    }
                }
                // Return if we have all values
                if (results == (MixedKeysIssues.MixedKeys | MixedKeysIssues.UnknownKeyOnFipsEnabled))
                {
                    break;
                }
                if ((results & MixedKeysIssues.MixedKeys) == MixedKeysIssues.MixedKeys)
                {
                    break;
                }
            }
            return results;
        }

        /// <summary>
        /// Remove any keys inside a datastore that are not FIPS-enabled if the machine
        /// using this API is FIPS-enabled or any keys that are not valid.
        /// </summary>
        public void RemoveNonFipsOrInvalidKeys()
        {
            // Licenses are loaded with travelToRemoteDC set, so containers found only in the GC
            // are rebound through LDAP before being edited.
            ILicensesCollection licensesCollection = LoadLicenses(true);

            bool callerIsFipsEnabled = Key.IsFIPSEnabled();

            // Algorithm is first pass keep list of keys to delete for each collection key,
            // the second pass do delete them.
            foreach (ILicenses licenses in licensesCollection)
            {
                // Keys are gathered first and removed afterwards, so the collections being
                // enumerated are not changed mid-loop.
                List<Key> keysToDelete = new List<Key>();
                foreach (License license in (Licenses)licenses)
                {
                    if (callerIsFipsEnabled)
                    {
                        // Make sure there are no unsupported mode key, this can only occur if FIPS is enabled (see #16257)
                        foreach (Key key in license.Keys.InvalidKeys)
                        {
                            if (key.Type == LicenseType.NotDefined)
                            {
                                keysToDelete.Add(key);
                            }
                        }
                    }
                    else
                    {
                        foreach (Key key in license.Keys)
                        {
                            if (!key.IsSuite2013Key &&
                                License.GetLicenseCategory(key.Type) == LicenseCategory.Computer &&
                                key.IsFIPSKey == false)
                            {
                                keysToDelete.Add(key);
                            }
                        }
                    }
                }

                // Second pass, delete keys
                keysToDelete.ForEach(delegate(Key key) { licenses.RemoveLicenseKey(key.ToString()); });
                // Commit runs only for a license set that actually lost a key.
                if (keysToDelete.Count > 0)
                {
                    licenses.Commit();
                }
            }
        }

        #region Connect methods

        /// <summary>
        /// Reinitializes the current instance. The server, username and password
        /// of the new instance are set by the parameters. The getServer() 
        /// and getUser() methods are updated as well after re-created. 
        /// If any other instances refer to this one, 
        /// any calls through the references will not work properly.
        /// </summary>
        /// <param name="server">The name of the server to be connected</param>
        /// <param name="username">The login name</param>
        /// <param name="password">The password</param>
        public void Connect(string server, string username, string password)
        {
            // A bound session is handed over so the new session can copy its cache. The
            // offline-cache flag carries over, and the offline domain list starts empty.
            m_LazySession = LazyBindSession.Create(server, username, password, m_LazySession.IsBound ? m_LazySession.GetSession() : null, m_LazySession.EnableOfflineDomainCache);
            m_offlineDomains.Clear();
        }

        #endregion Connect methods

        /// <summary>
        /// Get the name of the current server.
        /// </summary>
        /// <returns>
        /// A string value of which server is currently connected.
        /// </returns>
        public string Server
        {
            get { return m_LazySession.Server; }
        }

        /// <summary>
        /// Get the user name of the server
        /// </summary>
        /// <returns>
        /// A string value of user name that is currently logged on the server.
        /// </returns>
        public string UserName
        {
            get { return m_LazySession.UserName; }
        }
        
        /// <summary>
        /// Get the password of the current user
        /// </summary>
        /// <returns>
        /// A string value of password that is currently logged on the server.
        /// </returns>
        public string Password
        {
            get { return m_LazySession.Password; }
        }
        
		/// <summary>
		/// Checks if forest is configured.
		/// </summary>
		/// <returns>true if forest is configured; otherwise false.</returns>
		public bool IsForestConfigured()
		{
			// Configured means at least one license container is readable by this caller.
			DirectoryEntry[] licenseContainers = GetLicenseContainer(false);
			if (licenseContainers.Length == 0)
			{
				return false;
			}

            LicensesCollection licensesCollection = new LicensesCollection(licenseContainers, this);
            bool ret = false;

            foreach(ILicenses licenses in licensesCollection)
            {
                if (licenses.IsReadable == true)
                {
                    ret = true;
                    break;
                }
            }

			return ret;
		}

		/// <summary>
		/// Configures the forest.
		/// </summary>
		/// <param name="licenseContainerPath">Path to the license container.</param>
		public void ConfigureForest(string licenseContainerPath)
		{
			if ((licenseContainerPath == null) || (licenseContainerPath.Length <= 0))
			{
				throw new ArgumentException("Path to the license container cannot be empty.", "licenseContainerPath");
			}

			DirectoryEntry licenseContainer = DirectoryServices.GetDirectoryEntry(licenseContainerPath, UserName, Password);
			if (licenseContainer == null)
			{
				throw new ArgumentException("Failed to find the license container object.");
			}

			ConfigureForest(licenseContainer);
		}

		/// <summary>
		/// Creates the zone.
		/// </summary>
		/// <param name="container">Container object (either RootDSE, OU or container).</param>
		/// <param name="name">Name of the zone.</param>
		/// <returns>Zone object.</returns>
		public IZone CreateZone(IADs container, string name)
		{
			return CreateZoneWithSchema(container, name, (int)ZoneSchema.DALRIVIK_RFC_2307, (int)ZoneObjectType.Container);
		}

		/// <summary>
		/// Creates the zone.
		/// </summary>
		/// <param name="container">Container object (either RootDSE, OU or container).</param>
		/// <param name="name">Name of the zone.</param>
		/// <param name="schema">Schema for the zone.</param>
		/// <param name="objectType">Type of the zone object.</param>
		/// <returns>Zone object.</returns>
		public IZone CreateZoneWithSchema(IADs container, string name, int schema, int objectType)
		{
			if (container == null)
			{
				throw new ArgumentNullException("container", "Container object cannot be null");
			}

            return CreateZone(container.ADsPath, name, (ZoneSchema)schema, (ZoneObjectType)objectType);
		}

		/// <summary>
		/// Gets an existing zone.
		/// </summary>
		/// <param name="zoneName">Name of the zone.</param>
		/// <returns>Zone object.</returns>
		public IZone GetZone(string zoneName)
		{
			// A null zoneName throws NullReferenceException here rather than
			// ArgumentNullException.
			if (zoneName.Length <= 0)
			{
				throw new ArgumentNullException("zoneName", "Value cannot be empty");
			}

			DirectoryEntry zone = DirectoryServices.GetDirectoryEntryFromCanonicalName(GetConnection(), zoneName);
			if (zone == null)
			{
				throw new ApplicationException(string.Format("Failed to retrieve the zone object from name: {0}", zoneName));
			}
			DirectoryEntryEx.RefreshCache(zone, Zone.REQUIRED_ATTRIBUTES);
			return new Zone(zone, this);
		}

		/// <summary>
		/// Gets an existing zone by the zone path.
		/// </summary>
		/// <param name="path">The path to the zone.</param>
		/// <returns>Zone object.</returns>
		public IZone GetZoneByPath(string path)
		{
			string dn = DirectoryServices.GetDNFromLdapPath(path);
			// The path is rebuilt against a DC of the DN's domain, so GC or server-specific paths
			// are read from that domain.
			path = DirectoryServices.GetLdapPathFromDN(GetDcOnDomain(DirectoryServices.GetDomainNameFromDN(dn)), dn);
			DirectoryEntry zone = DirectoryServices.GetDirectoryEntry(path, UserName, Password);
			if (zone == null)
			{
				throw new ApplicationException(string.Format("Failed to retrieve the zone object at: {0}, because cannot locate the directory object for this zone in the server.", DirectoryServices.GetCanonicalNameFromDN(path)));
			}
			string displayNameAttr = DirectoryEntryEx.GetProperties(zone, ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE).Value as string;
			// Only objects whose displayName starts with the zone version prefix are accepted as
			// zones.
			if (String.IsNullOrEmpty(displayNameAttr) || !displayNameAttr.StartsWith("$CimsZoneVersion"))
			{
				throw new ApplicationException(string.Format("Invalid Argument. The path '{0}' is not pointing to a zone object", path));
			}
			return GetZone(zone);
		}

		/// <summary>
		/// Gets an zone by GUID
		/// </summary>
		/// <param name="guid">Guid of the zone</param>
		/// <param name="domain">domain that the zone exists</param>
		/// <returns></returns>
		public IHierarchicalZone GetZoneByGuid(Guid guid, string domain)
		{
			IHierarchicalZone ret = null;
			Connection connection = GetConnection(domain);
			string dc = GetDcOnDomainEx(domain);

			if (dc != null)
			{
				using (DirectorySearcherEx searcher = new DirectorySearcherEx(dc, connection.UserName, connection.Password))
				{
					searcher.SearchFilter = SearchFilter.EqualityMatch(OBJECT_GUID, guid.ToByteArray());
					searcher.SearchScope = SearchScope.Subtree;
					SearchResult sr = searcher.FindOne();

					// Looked up by binary objectGUID on a DC of the given domain. A missing DC or
					// no match ends in the same ApplicationException.
					if (sr != null)
					{
						DirectoryEntry entry = sr.GetDirectoryEntry();
						ret = GetZone(entry);
					}
				}
			}

			if (ret == null)
			{
				throw new ApplicationException(string.Format(Properties.Resources.FindZoneObjectFailed));
			}

			return ret;
		}

		/// <summary>
		/// Finds an available unix username based on the existing users (by checking attribute uid).
		/// </summary>
		/// <param name="zone">The zone object.</param>
		/// <param name="userEntry">Directory entry object of the existing user.</param>
		/// <returns>The unix username if found; otherwise, an empty string.</returns>
		public string GetAvailableUnixUserName(IZone zone, DirectoryEntry userEntry)
		{
			string unixName = Validation.GetUnixUserName(DirectoryEntryEx.GetProperties(userEntry, "sAMAccountName").Value as string, zone.IsTruncateName, true);
			int trialNumber = START_TRIAL_NUMBER;

			// Tries the bare name first, then appends 2 through 9, replacing the previous digit
			// each time. For example, jsmith becomes jsmith2, then jsmith3. A name longer than 7
			// characters is cut to 7 before the digit, so administrator becomes adminis2, then
			// adminis3. When every name up to 9 is taken the result is an empty string, and an
			// empty base name skips the loop.
			while ((!string.IsNullOrEmpty(unixName)) && (zone.GetUserUnixProfileByName(unixName) != null))
			{
                // lastNumber is the digit appended on the previous pass. It is stripped only when
                // the name still ends with it and was not just truncated.
                int lastNumber = trialNumber - 1;
				string s = lastNumber.ToString(CultureInfo.InvariantCulture);
				if (trialNumber > MAX_TRIAL_NUMBER)
				{
					unixName = string.Empty;
					break;
				}
				if (unixName.Length > 7)
				{
					unixName = unixName.Substring(0, 7);
				}
				else if (unixName.EndsWith(s))
				{
					unixName = unixName.Substring(0, unixName.Length - s.Length);
				}
				unixName += trialNumber.ToString();
				trialNumber++;
			}
			return unixName;
		}

		/// <summary>
		/// Finds an available unix group name based on the existing groups.
		/// </summary>
		/// <param name="zone">The zone object.</param>
		/// <param name="groupEntry">Directory entry object of the existing group.</param>
		/// <returns>The unix group name if found; otherwise, an empty string.</returns>
		public string GetAvailableUnixGroupName(IZone zone, DirectoryEntry groupEntry)
		{
			string unixName = Validation.GetUnixUserName(DirectoryEntryEx.GetProperties(groupEntry, "sAMAccountName").Value as string, zone.IsTruncateName, true);
			// For SFU zones the name attribute replaces sAMAccountName, and the last argument
			// turns off the check that the other call enables.
			if (zone.IsSFU)
			{
				// SFU does not check whether the Samaccountname is less than 20 characters
				unixName = Validation.GetUnixUserName(DirectoryEntryEx.GetProperties(groupEntry, "name").Value as string, zone.IsTruncateName, false);
			}
			int trialNumber = START_TRIAL_NUMBER;

			// Same trial scheme as user names: suffixes 2 to 9, a 7-character cap before the
			// suffix, and an empty string once 9 is exceeded.
			while ((unixName!=null) && (unixName.Length > 0) && (zone.GetGroupUnixProfileByName(unixName) != null))
			{
                int lastNumber = trialNumber - 1;
                string s = lastNumber.ToString(CultureInfo.InvariantCulture);
				if (trialNumber > MAX_TRIAL_NUMBER)
				{
					unixName = string.Empty;
					break;
				}
				if (unixName.Length > 7)
				{
					unixName = unixName.Substring(0, 7);
				}
				else if (unixName.EndsWith(s))
				{
					unixName = unixName.Substring(0, unixName.Length - s.Length);
				}
				unixName += trialNumber.ToString();
				trialNumber++;
			}
			return unixName;
		}

        #region observer method

        /// <summary>
        /// Retrieves a computer object from a supplied directory entry object.
        /// </summary>
        /// <param name="computer">The directory object that represents a computer object.</param>
        /// <returns>A computer object.</returns>
        public IComputer GetComputer(IADs computer)
        {
            return Computer.GetComputer(this, computer.ADsPath);
        }

        /// <summary>
        /// Retrieves a computer object from the specified LDAP provider path.
        /// </summary>
        /// <param name="path">The LDAP path to the profile object of the computer.</param>
        /// <returns>A computer object.</returns>
        public IComputer GetComputerByPath(string path)
        {
            return Computer.GetComputer(this, path);
        }

		/// <summary>
		/// Retrieves a group object from a supplied group directory entry object.
		/// </summary>
		/// <param name="group">The directory object that represents a group object.</param>
		/// <returns>A group object.</returns>
		public IGroup GetGroup(IADs group)
		{
			return new Group(this, group.ADsPath);
		}

		/// <summary>
		/// Retrieves a group object from the specified LDAP provider path.
		/// </summary>
		/// <param name="path">The LDAP path to the profile object of the group.</param>
		/// <returns>A group object.</returns>
		public IGroup GetGroupByPath(string path)
		{
			return new Group(this, path);
		}

		/// <summary>
		/// Retrieves a user object from a supplied user directory entry object.
		/// </summary>
		/// <param name="user">The directory object that represents a user object.</param>
		/// <returns>A user object.</returns>
		public IUser GetUser(IADs user)
		{
            return new User(this, user.ADsPath);
		}

		/// <summary>
		/// Retrieves a user object from the specified LDAP provider path.
		/// </summary>
		/// <param name="path">The LDAP path to the profile object of the user.</param>
		/// <returns>A user object.</returns>
		public IUser GetUserByPath(string path)
		{
			return new User(this, path);
		}

		/// <summary>
		/// Retrieves a UserUnixProfile object from a supplied user directory entry object.
		/// </summary>
		/// <param name="user">The user object associated to the attribute object.</param>
		/// <returns>A UserUnixProfile object corresponding to the aria user.</returns>
		public IUserUnixProfile GetDefaultSfuProfileValue(IUser user)
		{
			return new UserSfuProfile(this, user.GetDirectoryEntry());
		}

		/// <summary>
		/// Loads license from the current forest instance.
		/// </summary>
		/// <returns>The license instance.</returns>
		public ILicensesCollection LoadLicenses()
		{
			return LoadLicenses(false);
		}

        /// <summary>
        /// Loads license from the current forest instance.
        /// </summary>
        /// <param name="travelToRemoteDC">
        /// if localhost is not a domain controller or does not have default license, 
        /// search for one on the remote DC and travel to it.
        /// </param>
        /// <returns>The license instance.</returns>
		public ILicensesCollection LoadLicenses(bool travelToRemoteDC)
		{
			try
			{
				DirectoryEntry[] licenseContainers = GetLicenseContainer(travelToRemoteDC);
				// No container at all is reported as an ApplicationException. COM errors are
				// wrapped the same way.
				if (licenseContainers.Length == 0)
				{
					throw new ApplicationException("No license container found in the AD forest.");
				}

				return new LicensesCollection(licenseContainers, this);
			}
			catch (COMException comEx)
			{
				Zalmevik.SolraFen.Util.Trace.Error("LDAP error when loading license", comEx);
				throw new ApplicationException("An LDAP error occurred : " + comEx.Message, comEx);
			}
		}

        public IHierarchicalZoneComputer GetComputerByComputerZone(string zonePath)
        {
            //Convert the GC path to a standard LDAP path and create a directory entry object
            string dn = DirectoryServices.GetDNFromLdapPath(zonePath);
            string domainName = DirectoryServices.GetDomainNameFromLdapPath(zonePath);
            DirectoryEntry de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(GetDcOnDomain(domainName), dn), UserName, Password);

            if (de == null)
            {
                throw new ApplicationException(string.Format("The computer under the path {0} may have been deleted.", zonePath));
            }

            PropertyValueCollection classType = DirectoryEntryEx.GetProperties(de, ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE);
            // Only objects marked as version 1 computer zones are accepted.
            if (classType == null || classType.Value == null || !classType.Value.ToString().Equals("$CimsComputerZoneVersion1"))
            {
                throw new ApplicationException(string.Format("The computer zone path '{0}' is incorrect.", zonePath));
            }

			// Perf: We need to make sure that the computer zone from we've obtained is up to date
			DirectoryEntryEx.RefreshCache(de, Zone.REQUIRED_ATTRIBUTES);

            // With a matching service connection point the computer is built from it. Otherwise it
            // is built from the computer zone alone.
            SearchResult scp = HierarchicalZoneComputer.GetScpByComputerZonePath(this, de.Path);
            if (scp == null)
            {
                return HierarchicalZoneComputer.CreateInstanceWithZone(de, this);
            }
            return new HierarchicalZoneComputer(scp, this);
        }

		/// <summary>
		/// Adds a computer to a zone object.
		/// </summary>
		/// <param name="computer">The computer object to be configured to be a member of the zone.</param>
		/// <param name="zone">The zone that the user would like to join.</param>
        /// <param name="isSupportRodc">if true, the computer will have RODC keyword</param>
		/// <returns>profile object</returns>
		public IComputer AddComputer(IADs computer, IZone zone, bool isSupportRodc = true)
		{
			if (zone == null)
			{
				throw new ArgumentNullException("zone");
			}
			if (computer == null)
			{
				throw new ArgumentNullException("computer");
			}

			return AddComputer(DirectoryServices.GetDirectoryEntryNoBind(computer), zone, isSupportRodc);
		}

        /// <summary>
        /// Adds a computer to a zone object.
        /// </summary>
        /// <param name="computer">The computer DN to be configured to be a member of the zone.</param>
        /// <param name="zone">The zone that the user would like to join.</param>
        /// <param name="isSupportRodc">if true, the computer will have RODC keyword</param>
        /// <returns>profile object</returns>
        public IComputer AddComputer(string computer, IZone zone, bool isSupportRodc = true)
        {
            if (zone == null)
            {
                throw new ArgumentNullException("zone");
            }
            if (string.IsNullOrEmpty(computer))
            {
                throw new ArgumentNullException("computer");
            }

            // The DN is resolved to an LDAP path through the current connection before binding.
            DirectoryEntry de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(GetConnection(), computer), UserName, Password);
            return AddComputer(de, zone, isSupportRodc);
        }

        /// <summary>
        /// Adds a computer zone to a hierarchical zone.
        /// </summary>
        /// <param name="dnsName">The DNS name of the computer.</param>
        /// <param name="zone">The zone that the computer would like to join.</param>
		public IHierarchicalZoneComputer AddComputerZone(string dnsName, IZone zone)
		{
			return AddComputerZoneEx(dnsName, zone, false);
		}

		/// <summary>
		/// Adds a computer zone to a hierarchical zone.
		/// </summary>
		/// <param name="dnsName">The DNS name of the computer.</param>
		/// <param name="zone">The zone that the computer would like to join.</param>
		public IHierarchicalZoneComputer AddComputerZoneEx(string dnsName, IZone zone, bool force)
		{
			if (zone == null)
			{
				throw new ArgumentNullException("zone");
			}
			if (string.IsNullOrEmpty(dnsName))
			{
				throw new ArgumentNullException("dnsName");
			}
			if (!Validation.IsValidDnsName(dnsName))
			{
				throw new ArgumentException("dnsName is not valid");
			}
			Zone z = zone as Zone;
			if (zone as Zone == null)
			{
				throw new ArgumentException(string.Format("Zone {0} cannot be recognized", zone.FullName));
			}

			z.AssertNGZone("Add Computer Zone"); // only 5.0 or higher zone is supported

            // DALRIVIK_RFC_2307_3 is preferred when creatable, falling back to DALRIVIK_RFC_2307.
            ZoneSchema schema = IsCreatableZoneSchema(ZoneSchema.DALRIVIK_RFC_2307_3) ? ZoneSchema.DALRIVIK_RFC_2307_3 : ZoneSchema.DALRIVIK_RFC_2307;

			DirectoryEntry de = HierarchicalZoneComputer.InternalCreateComputerZone(z.GetDzStore(true), zone.GetComputersContainer(), dnsName, null, schema, force);
            if (de != null)
            {
                return HierarchicalZoneComputer.CreateInstanceWithZone(de, this);
            }

            return null;
        }

        /// <summary>
        /// Adds a computer zone to a hierarchical zone.
        /// </summary>
        /// <param name="computerEntry">The DirectoryEntry of the computer.</param>
        /// <param name="zone">The zone that the computer would like to join.</param>
		public IHierarchicalZoneComputer AddComputerZone(DirectoryEntry computerEntry, IZone zone)
        {
            if (zone == null)
            {
                throw new ArgumentNullException("zone");
            }
            if (computerEntry == null)
            {
                throw new ArgumentNullException("computerEntry");
            }
            string dnsName = DirectoryEntryEx.GetProperties(computerEntry, "dNSHostName").Value as string;
            if (string.IsNullOrEmpty(dnsName))
            {
                throw new ArgumentException("Failed to get the DNS host name from the given computer");
            }
            if (!Validation.IsValidDnsName(dnsName))
            {
                throw new ArgumentException("Invalid DNS host name from the given computer");
            }
            Zone z = zone as Zone;
            if (zone as Zone == null)
            {
                throw new ArgumentException(string.Format("Zone {0} cannot be recognized", zone.FullName));
            }

            // The SID of the AD computer is passed as the parent link. The DNS-name overload
            // passes null.
            string parentSid = DirectoryServices.GetStringSid(computerEntry);

			z.AssertNGZone("Add Computer Zone"); // only 5.0 or higher zone is supported

			ZoneSchema schema = IsCreatableZoneSchema(ZoneSchema.DALRIVIK_RFC_2307_3) ? ZoneSchema.DALRIVIK_RFC_2307_3 : ZoneSchema.DALRIVIK_RFC_2307;

            DirectoryEntry de = HierarchicalZoneComputer.InternalCreateComputerZone(z.GetDzStore(true), zone.GetComputersContainer(), dnsName, parentSid, schema, false);
            if (de != null)
            {
                return HierarchicalZoneComputer.CreateInstanceWithZone(de, computerEntry, this);
            }

            return null;
        }
		#endregion observer method

		/// <summary>
		/// Is CIMS supporting RFC2307 SFU zone.
		/// </summary>
		public bool IsSfuZoneCompatibleToRfc2307
		{
			get
			{
				if (!m_isSfuZoneCompatibleToRfc2307.HasValue)
				{
					// The schema lookup runs once per instance, and the result is cached even when
					// false.
					using (DirectoryEntry schema = DirectoryServices.GetSchemaObject("PosixAccount", GetConnection()))
					{
						m_isSfuZoneCompatibleToRfc2307 = new bool?(schema != null);
					}
				}
				return m_isSfuZoneCompatibleToRfc2307.Value;
			}
		}

		/// <summary>
		/// Gets whether given zone schema is creatable for current CIMS.
		/// </summary>
		/// <param name="schema">The given schema to probe.</param>
		/// <returns>true, if the schema is supplied to current CIMS for zone.</returns>
		public bool IsCreatableZoneSchema(ZoneSchema schema)
		{
            bool rfc2307Creatable = false;
			if (schema == ZoneSchema.DALRIVIK_RFC_2307 || schema == ZoneSchema.DALRIVIK_RFC_2307_2 || schema == ZoneSchema.DALRIVIK_RFC_2307_3)
			{
				// RFC2307 schemas need posixAccount in the schema and either a forest behavior
				// version of at least 2 or the static schema extension.
				rfc2307Creatable = true;

				// RFC2307 Schema Compatible Requirement
				//  1. Check Schema for attribute rfc2307 schema - CN=Posix-Account
				using (DirectoryEntry schemaRoot = GetConnection().GetSchemaContainer())
				using (DirectorySearcherEx searcher = new DirectorySearcherEx(schemaRoot))
				{
					searcher.SearchFilter = SearchFilter.EqualityMatch("Name", "posixAccount");
					searcher.PropertyNamesOnly = true;
					if (searcher.FindOne() == null)
					{
						rfc2307Creatable = false;
					}
				}

				if (rfc2307Creatable)
				{
					// RFC2307 Schema Compatible Requirement
					//  2. Check Forest Level - minimum 2003
					using (DirectoryEntry schemaRoot = GetConnection().GetConfigurationContainer())
					using (DirectorySearcherEx searcher = new DirectorySearcherEx(schemaRoot))
					{
						searcher.SearchFilter = SearchFilter.EqualityMatch(OBJECT_CATEGORY, "crossRefContainer");
						searcher.PropertiesToLoad.Clear();
						searcher.PropertiesToLoad.Add("msDS-Behavior-Version");

						SearchResult result = searcher.FindOne();
						rfc2307Creatable = (result != null)
							&& (DirectoryEntryEx.GetProperties(result, "msDS-Behavior-Version") != null)
							&& (DirectoryEntryEx.GetProperties(result, "msDS-Behavior-Version").Count > 0)
							&& ((int)DirectoryEntryEx.GetProperties(result, "msDS-Behavior-Version")[0] >= 2);
					}

					if (!rfc2307Creatable)
					{
						// RFC2307 Schema Compatible Requirement
						//  3. Dynamic or static configuration
						//  So we check, if the attribute 'msDS-Behaviour-Version' exists, it's dynamic;
						//   otherwise, it's static.
						rfc2307Creatable = IsSupportStaticRFC2307Zone();
					}
				}
				return rfc2307Creatable;
			}

			if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0)
			{
				rfc2307Creatable = true;
			}
			else if (schema == ZoneSchema.Dynamic_Schema_5_0)
			{
				// Forest level min. 2003
				if (DirectoryServices.GetDomainFunctionality(GetConnection()) >= DomainFunctionality.Windows2003)
				{
					rfc2307Creatable = true;
				}
			}
			else if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
			{
				using (DirectoryEntry schemaRoot = GetConnection().GetSchemaContainer())
				using (DirectorySearcherEx searcher = new DirectorySearcherEx(schemaRoot))
				{
					ISearchFilter schemaFilter = SearchFilter.Or(
						SearchFilter.EqualityMatch("Name", "UidNumber"),
						SearchFilter.EqualityMatch("Name", "msSFU-30-Uid-Number"));
					searcher.SearchFilter = schemaFilter;
					searcher.PropertyNamesOnly = true;
					rfc2307Creatable = searcher.FindOne() != null;
				}
				// SFU_3_0_V5 also requires the domain functional level to be at least Windows
				// 2003.
				if ((schema == ZoneSchema.SFU_3_0_V5) &&
					(rfc2307Creatable == true) &&
					(DirectoryServices.GetDomainFunctionality(GetConnection()) < DomainFunctionality.Windows2003))
				{
					rfc2307Creatable = false;
				}
			}
			else if (schema == ZoneSchema.Unknown)
			{
				rfc2307Creatable = false;
			}
			return rfc2307Creatable;
		}

        internal bool IsSupportStaticRFC2307Zone()
        {
            bool ret = false;
            // As zone attribute "Service-Connection-Point" and auxiliary classes ("posixAccount" and "posixGroup")
            // are added to schema in same time, implies if all exist, static RFC2307 zone is possibly othewise not.
            using (DirectoryEntry schemaRoot = GetConnection().GetSchemaContainer())
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(schemaRoot))
            {
                // All three conditions must match on one schema object.
                searcher.SearchFilter = SearchFilter.And(
                    SearchFilter.EqualityMatch("Name", "Service-Connection-Point"),
                    SearchFilter.EqualityMatch("auxiliaryClass", "posixAccount"),
                    SearchFilter.EqualityMatch("auxiliaryClass", "posixGroup")
                );
                searcher.PropertyNamesOnly = true;

                ret = searcher.FindOne() != null;
            }

            return ret;
        }

        /// <summary>
        /// Returns default zone container defined in ad connection
        /// </summary>
        /// <returns></returns>
		private DirectoryEntry GetDefaultZoneContainerIdentifier(string domainController)
		{
			// Scoped to the given DC only, with no GC fallback, so an identifier elsewhere in the
			// forest is not found.
			DirectorySearcherEx searcher = new DirectorySearcherEx(domainController, UserName, Password);
			searcher.Target = DirectorySearcherEx.TargetType.DC;
            searcher.SearchFilter = SearchFilter.And(
                SearchFilter.EqualityMatch(OBJECT_CATEGORY, ZONE_CONTAINER_IDENTIFIER_CLASS),
                SearchFilter.EqualityMatch(OBJECT_CLASS, ZONE_CONTAINER_IDENTIFIER_CLASS),
                SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE_VALUE)
            );
            SearchResult identifier = searcher.FindOne();
			if (identifier != null)
			{
				return identifier.GetDirectoryEntry();
			}

			return null;
		}

		/// <summary>
		/// Gets the default zone container.
		/// </summary>
		/// <returns>The default zone container object.</returns>
		public DirectoryEntry GetDefaultZoneContainer(string domainController)
		{
			DirectoryEntry identifier = GetDefaultZoneContainerIdentifier(domainController);
			if (identifier != null)
			{
				// The identifier marks its parent as the default zone container.
				return identifier.Parent;
			}

			return null;
		}

		/// <summary>
		/// Searches the local DC first, then the GC. Containers are deduplicated by GUID, so a
		/// container seen by both is kept once, in its DC form.
		/// </summary>
		private DirectoryEntry[] GetLicenseContainerIdentifier(bool travelToRemoteDC)
		{
			Hashtable containers = new Hashtable();			

			// Search in the local domain controller first.
			DirectorySearcherEx searcher = new DirectorySearcherEx(Server, UserName, Password);
			searcher.Target = DirectorySearcherEx.TargetType.DC;
			searcher.PropertiesToLoad.Add("description"); // #23484 : add description to allow client to filter the desired license
            searcher.SearchFilter = SearchFilter.And(
                      SearchFilter.EqualityMatch(OBJECT_CATEGORY, ZONE_CONTAINER_IDENTIFIER_CLASS),
                      SearchFilter.EqualityMatch(OBJECT_CLASS, ZONE_CONTAINER_IDENTIFIER_CLASS),
                      SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsLicenseContainerVersion2")
            );

			using (SearchResultCollection results = searcher.FindAll())
			{
				foreach (SearchResult result in results)
				{
					DirectoryEntry de = result.GetDirectoryEntry();
					containers.Add(de.Guid, de);
				}
			}

			// Travel to GC if needed
			searcher.Target = DirectorySearcherEx.TargetType.GC;
			searcher.Gc = m_gc;

			SearchResultCollection guidResults = null;
			// A GC failure is logged and ignored, leaving only the local DC's containers.
			try
			{
				guidResults = searcher.FindAll();
			}
			catch (NoGcException gex)
			{
				// If we can't find the GC server, just don't travel off-site.
				if (gex.IsFirstException)
				{
					Zalmevik.SolraFen.Util.Trace.Information("Fail to search for licenses: {0}", gex.Message);
				}
			}
			catch (ApplicationException ex)
			{
				Zalmevik.SolraFen.Util.Trace.Warning("GC is not available when searching for licenses", ex);
			}
			catch (COMException ex)
			{
				Zalmevik.SolraFen.Util.Trace.Warning("GC is not available when searching for licenses", ex);
			}

            using (SearchResultCollection r = guidResults)
            {
                if (guidResults != null)
                {
                    foreach (SearchResult result in guidResults)
                    {
                        DirectoryEntry de;
                        // With travelToRemoteDC the GC hit is rebound through an LDAP path on a DC
                        // of its domain. If it cannot be bound there, it is logged and dropped.
                        if (travelToRemoteDC)
                        {
                            string ldapPath = GcToLdap(result.Path);
                            de = DirectoryServices.GetDirectoryEntry(ldapPath, UserName, Password);
                            if (de == null)
                            {
                                Zalmevik.SolraFen.Util.Trace.Warning(
                                    string.Format(
                                        "License container is found in Global Catalog {0} but cannot be located in the domain controller {1}",
                                        Zalmevik.SolraFen.Util.AD.DirectoryServices.GetServer(result.Path),
                                        Zalmevik.SolraFen.Util.AD.DirectoryServices.GetServer(ldapPath)));
                            }
                        }
                        else
                        {
                            de = result.GetDirectoryEntry();
                        }
                        if (de != null)
                        {
                            Guid guid = de.Guid;
                            if (!containers.Contains(guid))
                            {
                                containers.Add(guid, de);
                            }
                        }
                    }
                }
            }

			DirectoryEntry[] retAry = new DirectoryEntry[containers.Count];
			containers.Values.CopyTo(retAry, 0);

			// Setting Encryption
			if (ZalmevikSettings.EncryptData)
			{
				// The flags are added to the identifier entries only. GetLicenseContainer uses
				// their Parent.
				foreach (DirectoryEntry de in retAry)
				{
					de.AuthenticationType |= AuthenticationTypes.Secure | AuthenticationTypes.Sealing;
				}
			}

			return retAry;
		}

		internal DirectoryEntry[] GetLicenseContainer(bool travelToRemoteDC)
		{
            DirectoryEntry[] containerIdentifier = GetLicenseContainerIdentifier(travelToRemoteDC);
			List<DirectoryEntry> containers = new List<DirectoryEntry>();
            for (int i = 0; i < containerIdentifier.Length; i++)
            {
                DirectoryEntry identifier = containerIdentifier[i];
				try {
					// The identifier sits inside the license container, so the parent is the
					// container itself. A container that fails to load is logged and skipped
					// rather than failing the whole load.
					DirectoryEntry container = identifier.Parent;
					DirectoryEntryEx.RefreshCache(container);
					containers.Add(container);
				}
				catch (COMException comException)
				{
					Zalmevik.SolraFen.Util.Trace.Warning(string.Format("Failed to load license container by identifier: '{0}'", identifier.Path), comException);
				}
            }

            return containers.ToArray();

		}

        public static ADForest GetADForest()
        {
            return ADForest.CreateInstance(Zalmevik.SolraFen.Util.Registry.IgnoredForeignTrusts);
        }

        public static ADForest GetADForest(string serverName)
        {
            return ADForest.CreateInstance(serverName, Zalmevik.SolraFen.Util.Registry.IgnoredForeignTrusts);
        }

        public static ADForest GetADForest(Zalmevik.Cfw.DirectoryServices.Configuration configuration)
        {
            return ADForest.CreateInstance(configuration, Zalmevik.SolraFen.Util.Registry.IgnoredForeignTrusts);
        }

        /// <summary>
        /// Reinitializes the current instance with the given server, credentials and cached instance.
        /// </summary>
        /// <param name="server">The name of the server to be connected to.</param>
        /// <param name="username">The logon name for the server.</param>
        /// <param name="password">The password for the server.</param>
        /// <param name="cachedCims">The cached cims instance.</param>
        public void Connect(string server, string username, string password, Cims cachedCims)
        {
            // Unlike the three-argument Connect, this overload copies its cache from cachedCims
            // rather than from this instance.
            m_LazySession = LazyBindSession.Create(server, username, password, cachedCims != null ? cachedCims.Session : null, m_LazySession.EnableOfflineDomainCache);
			m_offlineDomains.Clear();
        }

        #region ICims Members
        [CLSCompliant(false)]
        [Obsolete("Use the Cims.Session instead.")]
        public void SetConnection(string forestName, Zalmevik.SolraFen.Util.AD.Connection connection)
        {
            try
            {
                // COM errors from adding the credential are ignored.
                m_LazySession.GetSession().TryAddCredential(forestName, connection.UserName, connection.Password);
            }
            catch (COMException)
            {
        	}
        }

        [CLSCompliant(false)]
        public Zalmevik.SolraFen.Util.AD.Connection GetConnection()
        {
            return m_LazySession.GetConnection();
        }

        [CLSCompliant(false)]
        [Obsolete("Use the Cims.Session instead.")]
        public Zalmevik.SolraFen.Util.AD.Connection GetConnection(string forestName)
        {
            Zalmevik.SolraFen.Util.AD.Connection ret = m_LazySession.GetConnection();
            try
            {
                Zalmevik.SolraFen.Util.ActiveDirectory.Session session = m_LazySession.GetSession();
                Zalmevik.SolraFen.Util.ActiveDirectory.DomainController domainController = session.GetDomainController(forestName);
                Zalmevik.SolraFen.Util.ActiveDirectory.Credential credential = session.GetCredential(domainController.Name);
                // Uses the session credential for the forest's DC when one exists. Otherwise, and
                // on lookup errors, the default user name and password are used against the forest
                // name.
                ret = credential != null
                    ? credential.ToConnection(domainController.Name)
                    : new Connection(forestName, ret.UserName, ret.Password);
            }
            catch (COMException)
            {
                ret = new Connection(forestName, ret.UserName, ret.Password);
            }
            catch (ApplicationException)
            {
                ret = new Connection(forestName, ret.UserName, ret.Password);
            }
            return ret;
        }

        public SearchResult SearchBySid(string sid)
        {
            return SearchBySid(sid, null);
        }

        public SearchResult SearchBySid(string sid, params string[] propertiesToLoad)
        {
            // An empty SID returns null without searching, while a malformed one throws from
            // SecurityIdentifier.
            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            return m_LazySession.GetSession().SearchBySid(identifier, propertiesToLoad);
        }

		/// <summary>
		/// Lookup account by a sid on local computer. 
		/// Local accounts and well known sids are not supported in ICims.
		/// </summary>
		/// <param name="sid">sid of the account that will be looked for</param>
		/// <returns>TrustedDomain instance if sid found; otherwise null.</returns>
		public DirectoryServices.TrustedDomain LookupSid(string sid)
		{
			SecurityIdentifier sidIdentifier = new SecurityIdentifier(sid);
			Zalmevik.SolraFen.Util.ActiveDirectory.Domain domain = m_LazySession.GetSession().GetDomain(sidIdentifier);
			if (domain == null)
			{
				// A SID whose domain cannot be resolved throws, and batch loading treats that as
				// an unloaded profile.
				throw new ApplicationException(string.Format("Cannot resolve the object identifier {0}, remote server is unavailable.", sid));
			}
			return new DirectoryServices.TrustedDomain(domain.Name, sidIdentifier.AccountDomainSid.ToString());
		}

		/// <summary>
		/// Batch process in loading associated AD user for profile
		/// </summary>
		/// <param name="profiles">A collection of users to load</param>
		/// <returns>A collection of users</returns>
		public IEnumerable<IUserUnixProfile> LoadAdUsers(IUserUnixProfiles profiles)
		{
			Dictionary<string, DomainCache<IUserUnixProfile>> domainCaches =
				new Dictionary<string, DomainCache<IUserUnixProfile>>();

			foreach (IUserUnixProfile profile in profiles)
			{
				string sid = null;

				if (!CanBatchSearchAdUser(profile, out sid))
				{
					yield return profile;
					continue;
				}
				Zalmevik.SolraFen.Util.AD.DirectoryServices.TrustedDomain d = null;

				try
				{
					d = LookupSid(sid);
					// Domains are stored in lower case. Once a domain is recorded as offline, its
					// profiles are returned unloaded without another lookup.
					if (m_LazySession.EnableOfflineDomainCache && m_offlineDomains.Contains(d.DnsDomainName.ToLower()))
					{
						Trace.Warning("Cims.LoadAdUsers: Ignore offline domain object: {0} : {1}", d.DnsDomainName, sid);
						d = null;
					}
				}
				catch (COMException ex)
				{
					// Can't resolve when the SID is belong to account from well known SID, 
					// or user deleted or no corresponding domain available,    
					// or the SID is for a local account
					if (ex.ErrorCode == unchecked((int)0x80070539) ||
						ex.ErrorCode == unchecked((int)0x8007203A) ||
						ex.ErrorCode == unchecked((int)0x8007200F) ||
						ex.ErrorCode == unchecked((int)0x8007054B))
					{
						Trace.Warning("Cims.LoadAdGroups: Fail to resolve domain for sid: " + sid, ex);
					}
					else
					{
						throw;
					}
				}
				catch (ApplicationException ex)
				{
					Trace.Warning("Cims.LoadAdUsers: Fail to resolve domain for sid: " + sid, ex);
				}

				// Well known sids and local accounts: no batch search
				if (d == null)
				{
					yield return profile;
					continue;
				}
				DomainCache<IUserUnixProfile> dc;
				if (!domainCaches.TryGetValue(d.Sid, out dc))
				{
					dc = new DomainCache<IUserUnixProfile>(this, d, UserSfuProfile.REQUIRED_ATTRIBUTES);
					domainCaches.Add(d.Sid, dc);
				}

				dc.AddProfile(sid, profile);

				// Flushing at the threshold yields loaded profiles in batches as the input is
				// consumed, rather than holding every SID until the end.
				if (dc.ReachThreshold)
				{
					List<IUserUnixProfile> profs = LoadAdUsersForCache(dc);

					foreach (IUserUnixProfile u in profs)
					{
						yield return u;
					}
				}
			}


			// Flushes the batches that never reached the threshold. Output order therefore differs
			// from input order.
			foreach (DomainCache<IUserUnixProfile> dc in domainCaches.Values)
			{
				if (!dc.IsEmpty)
				{
					List<IUserUnixProfile> profs = LoadAdUsersForCache(dc);
					foreach (IUserUnixProfile user in profs)
					{
						yield return user;
					}
				}
			}

		}

		/// <summary>
		/// Batch process in loading associated AD group for profile
		/// </summary>
		/// <param name="profiles">A collection of GroupUnixProfile</param>
		/// <returns>A collection of GroupUnixProfile</returns>
		public IEnumerable<IGroupUnixProfile> LoadAdGroups(IGroupUnixProfiles profiles)
		{
			Dictionary<string, DomainCache<IGroupUnixProfile>> domainCaches =
				new Dictionary<string, DomainCache<IGroupUnixProfile>>();

			foreach (IGroupUnixProfile profile in profiles)
			{
				string sid = null;
				if (!CanBatchSearchAdGroup(profile, out sid))
				{
					yield return profile;
					continue;
				}

				Zalmevik.SolraFen.Util.AD.DirectoryServices.TrustedDomain d = null;

				try
				{
					d = LookupSid(sid);
					if (m_LazySession.EnableOfflineDomainCache && m_offlineDomains.Contains(d.DnsDomainName.ToLower()))
					{
						Trace.Warning("Cims.LoadAdGroups: Ignore offline domain object: {0} : {1}", d.DnsDomainName, sid);
						d = null;
					}
				}
				catch (COMException ex)
				{
					// Can't resolve when the SID is belong to account from well known SID, 
					// or user deleted or no corresponding domain available,    
					// or the SID is for a local account
					if (ex.ErrorCode == unchecked((int)0x80070539) ||
						ex.ErrorCode == unchecked((int)0x8007203A) ||
						ex.ErrorCode == unchecked((int)0x8007200F) ||
						ex.ErrorCode == unchecked((int)0x8007054B))
					{
						Trace.Warning("Cims.LoadAdGroups: Fail to resolve domain for sid: " + sid, ex);
					}
					else
					{
						throw;
					}
				}
				catch (ApplicationException ex)
				{
					Trace.Warning("Cims.LoadAdGroups: Fail to resolve domain for sid: " + sid, ex);
				}

				// Well known sids and local accounts: no batch search
				if (d == null)
				{
					yield return profile;
					continue;
				}

				DomainCache<IGroupUnixProfile> dc;
				if (!domainCaches.TryGetValue(d.Sid, out dc))
				{
					dc = new DomainCache<IGroupUnixProfile>(this, d, GroupSfuProfile.REQUIRED_ATTRIBUTES);
					domainCaches.Add(d.Sid, dc);
				}

				dc.AddProfile(sid, profile);

				if (dc.ReachThreshold)
				{
					List<IGroupUnixProfile> profs = LoadAdGroupsForCache(dc);

					foreach (IGroupUnixProfile u in profs)
					{
						yield return u;
					}
				}
			}

			foreach (DomainCache<IGroupUnixProfile> dc in domainCaches.Values)
			{
				if (!dc.IsEmpty)
				{
					List<IGroupUnixProfile> profs = LoadAdGroupsForCache(dc);
					foreach (IGroupUnixProfile group in profs)
					{
						yield return group;
					}
				}
			}

		}

		/// <summary>
		/// Check if the Ad user for this profile can be search in batch
		/// </summary>
		/// <param name="profile">The user profile</param>
		/// <param name="sid">the sid of the user</param>
		/// <returns></returns>
		private bool CanBatchSearchAdUser(IUserUnixProfile profile, out string sid)
		{
			bool ret = false;
			sid = null;

			// Only these three profile types, with a non-empty SID and no AD user loaded yet, go
			// into a batch. Everything else is returned to the caller as it is.
			if (profile is Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile)
			{
				Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile u = profile as Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile;
				if (!u.IsAdUserLoaded())
				{
					sid = u.GetUserSid();
					if (!string.IsNullOrEmpty(sid))
					{
						ret = true;
					}
				}
			}
			else if (profile is Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile)
			{
				Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile u = profile as Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile;
				if (!u.IsAdUserLoaded())
				{
					sid = u.GetUserSid();
					if (!string.IsNullOrEmpty(sid))
					{
						ret = true;
					}
				}
			}
			else if (profile is Zalmevik.SolraFen.API.DALRIVIK50.UserUnixProfile)
			{
				Zalmevik.SolraFen.API.DALRIVIK50.UserUnixProfile u = profile as Zalmevik.SolraFen.API.DALRIVIK50.UserUnixProfile;
				if (!u.IsAdUserLoaded())
				{
					sid = u.GetUserSid();
					if (!string.IsNullOrEmpty(sid))
					{
						ret = true;
					}
				}
			}

			return ret;

		}

		/// <summary>
		/// Check if the Ad group for this profile can be search in batch
		/// </summary>
		/// <param name="profile">The group profile</param>
		/// <param name="sid">the sid of the group if exist</param>
		/// <returns></returns>
		private bool CanBatchSearchAdGroup(IGroupUnixProfile profile, out string sid)
		{
			bool ret = false;
			sid = null;

			if (profile is Zalmevik.SolraFen.API.DALRIVIK20.GroupUnixProfile)
			{
				Zalmevik.SolraFen.API.DALRIVIK20.GroupUnixProfile g = profile as Zalmevik.SolraFen.API.DALRIVIK20.GroupUnixProfile;
				if (!g.IsAdGroupLoaded())
				{
					sid = g.GetGroupSid();
					if (!string.IsNullOrEmpty(sid))
					{
						ret = true;
					}
				}
			}
			else if (profile is Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile)
			{
				Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile g = profile as Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile;
				if (!g.IsAdGroupLoaded())
				{
					sid = g.GetGroupSid();
					if (!string.IsNullOrEmpty(sid))
					{
						ret = true;
					}
				}
			}
			else if (profile is Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile)
			{
				Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile g = profile as Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile;
				if (!g.IsAdGroupLoaded())
				{
					sid = g.GetGroupSid();
					if (!string.IsNullOrEmpty(sid))
					{
						ret = true;
					}
				}
			}

			return ret;
		}

		private List<IUserUnixProfile> LoadAdUsersForCache(DomainCache<IUserUnixProfile> domainCache)
		{
			List<IUserUnixProfile> users = new List<IUserUnixProfile>();
			try
			{
				// Profiles are assigned their user while enumerating. Whether the search fails or
				// succeeds, each profile is added to the result once.
				foreach (KeyValuePair<IUserUnixProfile, SearchResult> v in domainCache.SearchADObject())
				{
					if (v.Value != null)
					{
						User u = new User(this, v.Value);
						if (v.Key is Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile)
						{
							(v.Key as Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile).AssignUser(u);
						}
						else if (v.Key is Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile)
						{
							(v.Key as Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile).AssignUser(u);
						}
						else if (v.Key is Zalmevik.SolraFen.API.DALRIVIK50.UserUnixProfile)
						{
							(v.Key as Zalmevik.SolraFen.API.DALRIVIK50.UserUnixProfile).AssignUser(u);
						}
					}
					users.Add(v.Key);
				}
			}
			catch (COMException ex)
			{
				// Only with the offline cache enabled, and only for these codes, is the domain
				// recorded so later batches skip it. Every failure is logged and swallowed.
				if (m_LazySession.EnableOfflineDomainCache)
				{
					if (ex.ErrorCode == unchecked((int)0x8007203A) ||
						ex.ErrorCode == unchecked((int)0x8007200F) ||
						ex.ErrorCode == unchecked((int)0x8007054B))
					{
						Trace.Warning(string.Format("Cims.LoadAdUsersForCache: Offline domain recorded: {0}", domainCache.Domain.DnsDomainName), ex);
						m_offlineDomains.Add(domainCache.Domain.DnsDomainName.ToLower());
					}
					else
					{
						Trace.Warning(string.Format("Cims.LoadAdUsersForCache: domainCache.SearchADObject failed: {0}", domainCache.Domain.DnsDomainName), ex);
					}
				}
				else
				{
					Trace.Warning(string.Format("Cims.LoadAdUsersForCache: domainCache.SearchADObject failed: {0}", domainCache.Domain.DnsDomainName), ex);
				}
			}
			catch (ApplicationException ex)
			{
				Trace.Warning(string.Format("Cims.LoadAdUsersForCache: domainCache.SearchADObject failed: {0}", domainCache.Domain.DnsDomainName), ex);
			}
			finally
			{
				// Runs after success too. At that point the cache is empty, so only profiles left
				// behind by a failed search are added here, unloaded.
				foreach (IUserUnixProfile oc in domainCache.Profiles)
				{
					users.Add(oc);
				}
				domainCache.ClearProfiles();
			}
			return users;
		}

		private List<IGroupUnixProfile> LoadAdGroupsForCache(DomainCache<IGroupUnixProfile> domainCache)
		{
			List<IGroupUnixProfile> group = new List<IGroupUnixProfile>();
			try
			{
				foreach (KeyValuePair<IGroupUnixProfile, SearchResult> v in domainCache.SearchADObject())
				{
					if (v.Value != null)
					{
						Group g = new Group(this, v.Value);
						// The DALRIVIK20, DALRIVIK30 and DALRIVIK50 group profiles receive the loaded
						// group. Other profile types are added back unchanged.
						if (v.Key is Zalmevik.SolraFen.API.DALRIVIK20.GroupUnixProfile)
						{
							(v.Key as Zalmevik.SolraFen.API.DALRIVIK20.GroupUnixProfile).AssignGroup(g);
						}
						else if (v.Key is Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile)
						{
							(v.Key as Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile).AssignGroup(g);
						}
						else if (v.Key is Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile)
						{
							(v.Key as Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile).AssignGroup(g);
						}
					}
					group.Add(v.Key);
				}
			}
			catch (COMException ex)
			{
				if (m_LazySession.EnableOfflineDomainCache)
				{
					if (ex.ErrorCode == unchecked((int)0x8007203A) ||
						ex.ErrorCode == unchecked((int)0x8007200F) ||
						ex.ErrorCode == unchecked((int)0x8007054B))
					{
						Trace.Warning(string.Format("Cims.LoadAdUsers: Offline domain recorded: {0}", domainCache.Domain.DnsDomainName), ex);
						m_offlineDomains.Add(domainCache.Domain.DnsDomainName.ToLower());
					}
					else
					{
						Trace.Warning(string.Format("Cims.LoadAdUsers: domainCache.SearchADObject failed: {0}", domainCache.Domain.DnsDomainName), ex);
					}
				}
				else
				{
					Trace.Warning(string.Format("Cims.LoadAdUsers: domainCache.SearchADObject failed: {0}", domainCache.Domain.DnsDomainName), ex);
				}
			}
			catch (ApplicationException ex)
			{
				Trace.Warning(string.Format("Cims.LoadAdUsers: domainCache.SearchADObject failed: {0}", domainCache.Domain.DnsDomainName), ex);
			}
			finally
			{
				// Same rule as for users: profiles still cached after a failure are returned
				// without their AD group.
				foreach (IGroupUnixProfile oc in domainCache.Profiles)
				{
					group.Add(oc);
				}
				domainCache.ClearProfiles();
			}
			return group;
		}

		public void BindUser(IUserUnixProfile profile, string[] propertiesToLoad)
		{
			if (profile is UserSfuProfile)
			{
				(profile as UserSfuProfile).BindUser(propertiesToLoad);
			}

			if (profile is Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile)
			{
				// Call bind user will refresh the AD cache for the attribute list, force AD Object creation
				(profile as Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile).BindUser(propertiesToLoad);
			}
			else if (profile is Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile)
			{
				// Call bind user will refresh the AD cache for the attribute list, force AD Object creation
				(profile as Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile).BindUser(propertiesToLoad);
			}
		}

		public void BindGroup(IGroupUnixProfile profile, string[] propertiesToLoad)
		{
			if (profile is GroupSfuProfile)
			{
				(profile as GroupSfuProfile).BindGroup(propertiesToLoad);
			}

			if (profile is Zalmevik.SolraFen.API.DALRIVIK20.GroupUnixProfile)
			{
				// Call bind user will refresh the AD cache for the attribute list, force AD Object creation
				(profile as Zalmevik.SolraFen.API.DALRIVIK20.GroupUnixProfile).BindGroup(propertiesToLoad);
			}
			else if (profile is Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile)
			{
				// Call bind user will refresh the AD cache for the attribute list, force AD Object creation
				(profile as Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile).BindGroup(propertiesToLoad);
			}
		}
        #endregion

		/// <summary>
		/// Configures the container that holds the zone identifier.
		/// </summary>
		/// <param name="domainController">server AD is binding on.</param>
		/// <param name="defaultZoneContainer">The default zone container object.</param>
		public void ConfigureDefaultZoneContainer(string domainController, DirectoryEntry defaultZoneContainer)
		{
			if (defaultZoneContainer == null)
			{
				throw new ArgumentNullException("defaultZoneContainer", "Default zone container object cannot be null");
			}

			// Any existing identifier on this DC is removed first, so there is never more than one
			// default zone container.
			DirectoryEntry oldIdentifier = GetDefaultZoneContainerIdentifier(domainController);
			if (oldIdentifier != null)
			{
				DirectoryEntryEx.Remove(oldIdentifier);
			}

			DirectoryEntry zoneIdentifier = defaultZoneContainer.Children.Add(ZONE_CONTAINER_IDENTIFIER_NAME, ZONE_CONTAINER_IDENTIFIER_CLASS);
			DirectoryEntryEx.GetProperties(zoneIdentifier, ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE).Value = ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE_VALUE;
			DirectoryEntryEx.CommitChanges(zoneIdentifier);
		}

		/// <summary>
		/// Adds a new license container to the specified container.
		/// </summary>
		/// <param name="licenseContainer">License container object to be configured.</param>
		public void ConfigureForest(DirectoryEntry licenseContainer)
		{
			if (licenseContainer == null)
			{
				throw new ArgumentNullException("licenseContainer", "License container object cannot be null");
			}

            string licenseContainerPath = DirectoryServices.GetCanonicalNameFromLdapPath(licenseContainer.Path);
                
            try
			{
                // The identifier is committed before the permission is set. If setting the
                // permission fails, the identifier stays and the failure is still audited and
                // rethrown.
                DirectoryEntry licenseIdentifier = licenseContainer.Children.Add("CN=$ZalmevikLicenseContainerVersion2", ZONE_CONTAINER_IDENTIFIER_CLASS);
				DirectoryEntryEx.GetProperties(licenseIdentifier, ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE).Value = "$CimsLicenseContainerVersion2";
				DirectoryEntryEx.CommitChanges(licenseIdentifier);
                new DcAuditTrail.LicenseContainerOperation().Success(DcAuditTrail.OpType.Create, licenseContainerPath);

				try
				{
					AclUIAdapter.SetPermission(GetConnection(), licenseContainer.Path, "S-1-5-11", AccessMask.Generic_Read, AccessMode.Allow, (InheritFlags.ContainerInherit | InheritFlags.InheritOnly));
				}
                catch (ApplicationException ex)
                {
                    Trace.Error("Failed to set permission on license");
					Trace.UnexpectedError(ex);
                    throw new ApplicationException("Failed to set permission on license", ex);
                }
            }
            catch (Exception ex)
            {
                new DcAuditTrail.LicenseContainerOperation().Failure(DcAuditTrail.OpType.Create, licenseContainerPath, ex.Message);
                throw;
            }
		}

		#region FilterMethods

        /// <summary>
        /// Get zone search filter 
        /// </summary>
        /// <returns></returns>
        [CLSCompliant(false)]
		public ISearchFilter GetZoneSearchFilter()
		{
            // Matches any of the listed zone version markers. Order has no effect on an OR filter.
            return SearchFilter.Or(
                  SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion2"),
                  SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion3"),
                  SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion4"),
                  SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion5"),
                  SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion6"),
                  SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion9"),
                  SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion7")
            );
		}

		/// <summary>
		/// Get the search filter for getting one of hierarchical zone (RFC2307 or Dynamic 5.0 or SFU 5.0)
		/// </summary>
		[CLSCompliant(false)]
		public ISearchFilter GetHZoneSearchFilter()
		{
            // Hierarchial categories
            // 1. NG dzstore (DALRIVIK_RFC_2307_3) - $CimsZoneVersion9
            // 2. RFC2307   (DALRIVIK_RFC_2307  ) - $CimsZoneVersion6
            // 3. Dynamic 5.0  (Dynamic_Schema_5_0) - $CimsZoneVersion7

            return SearchFilter.Or(
                SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion6"),
				SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion9"),
				SearchFilter.EqualityMatch(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsZoneVersion7")
              );
        }

		/// <summary>
		/// Get the search filter for getting one of SFU zone (SFU or SFU 5.0)
		/// </summary>
		[CLSCompliant(false)]
		public ISearchFilter GetSfuZoneSearchFilter()
		{
			string description = string.Format("{0}:{1}", "schema", ZoneSchema.SFU_3_0.ToString());
			ISearchFilter schemaFilter = SearchFilter.EqualityMatch("description", description);
			// SFU zones are the zones whose description holds schema:SFU_3_0.
			schemaFilter = SearchFilter.And(GetZoneSearchFilter(), schemaFilter);
			return schemaFilter;
		}

        [CLSCompliant(false)]
        public ISearchFilter GetZoneSearchFilter(string zoneName, bool mustExactMatch)
        {
            ISearchFilter zoneSearchFilter;
            if (string.IsNullOrEmpty(zoneName))
            {
                // An empty name with an exact match gives a filter that requires no name
                // attribute.
                zoneSearchFilter = mustExactMatch ?
                    SearchFilter.Not(SearchFilter.Present("name"))
                    : GetZoneSearchFilter();
            }
            else
            {
                if (mustExactMatch)
                {
                    zoneSearchFilter = SearchFilter.And(
                        GetZoneSearchFilter(),
                        SearchFilter.EqualityMatch("name", zoneName)
                    );
                }
                else
                {
                    zoneSearchFilter = SearchFilter.And(
                        GetZoneSearchFilter(),
                        SearchFilter.Contains("name", zoneName)
                    );
                }
            }

            return zoneSearchFilter;
        }

        /// <summary>
        /// Gets the search filter to search a hierarchical zone.
        /// </summary>
        /// <param name="zoneName">Name of the zone to search.</param>
        /// <param name="mustExactMatch">'true' if zone must be an exact match.</param>
        /// <returns>Search filter.</returns>
        [CLSCompliant(false)]
		public ISearchFilter GetHZoneSearchFilter(string zoneName, bool mustExactMatch)
        {
            ISearchFilter zoneSearchFilter;
            if (string.IsNullOrEmpty(zoneName))
            {
                zoneSearchFilter = mustExactMatch ?
                    SearchFilter.Not(SearchFilter.Present("name"))
                    : GetHZoneSearchFilter();
            }
            else
            {
                if (mustExactMatch)
                {
                    zoneSearchFilter = SearchFilter.And(
                        GetHZoneSearchFilter(),
                        SearchFilter.EqualityMatch("name", zoneName)
                    );
                }
                else
                {
                    zoneSearchFilter = SearchFilter.And(
                        GetHZoneSearchFilter(),
                        SearchFilter.Contains("name", zoneName)
                    );
                }
            }

            return zoneSearchFilter;
        }

		#endregion FilterMethods

		/// <summary>
		/// Creates a zone.
		/// </summary>
		/// <param name="path">Path to the container.</param>
		/// <param name="name">Name of the zone.</param>
		/// <param name="schema">Schema for the zone.</param>
		/// <param name="objectType">Type of the zone object.</param>
		/// <returns>Zone object.</returns>
		public Zone CreateZone(string path, string name, ZoneSchema schema, ZoneObjectType objectType)
		{
			if ((path == null) || (path.Length <= 0))
			{
				throw new ArgumentException("Container path cannot be empty", "path");
			}

			DirectoryEntry container = DirectoryServices.GetDirectoryEntry(path, UserName, Password);
			if (container == null)
			{
				throw new ArgumentException(string.Format("Cannot retrieve the container object: '{0}'", path), "path");
			}

			return CreateZone(container, name, schema, objectType);
		}

		/// <summary>
		/// Creates a zone on a container.
		/// </summary>
		/// <param name="container">Representation of a directory container object.</param>
		/// <param name="name">Name of the zone.</param>
		/// <returns>Zone object.</returns>
		public Zone CreateZone(DirectoryEntry container, string name)
		{
			return CreateZone(container, name, ZoneSchema.Dynamic_Schema_5_0, ZoneObjectType.Container);
		}

		/// <summary>
		/// Creates a SFU zone.
		/// </summary>
		/// <param name="container">Representation of a directory container object.</param>
		/// <param name="name">Name of the zone.</param>
		/// <param name="nisDomain">NIS domain name.</param>
		/// <param name="sfuDomain">SFU domain name.</param>
		/// <param name="objectType">Type of the zone object.</param>
		/// <returns>Zone object.</returns>
		public Zone CreateSfuZone(DirectoryEntry container, string name, string nisDomain, string sfuDomain, ZoneObjectType objectType)
		{
			// Fails early when another zone already uses this NIS and SFU domain pair.
			CheckDuplicatedSfuZone(sfuDomain, nisDomain);
			Zone zone = CreateZone(container, name, ZoneSchema.SFU_3_0, objectType);
			zone.NISDomain = nisDomain;
			zone.SFUDomain = sfuDomain;
			zone.Commit();
			return zone;
		}

		/// <summary>
		/// Create hierarchical SFU zone.
		/// </summary>
		/// <param name="container">Representation of a directory container object.</param>
		/// <param name="name">Name of the zone.</param>
		/// <param name="nisDomain">NIS domain name.</param>
		/// <param name="sfuDomain">SFU domain name.</param>
		/// <param name="objectType">Type of the zone object.</param>
		/// <returns>Zone object.</returns>
		public Zone CreateHierarchicalSfuZone(DirectoryEntry container, string name, string nisDomain, string sfuDomain, ZoneObjectType objectType)
		{
			CheckDuplicatedSfuZone(sfuDomain, nisDomain);
			Zone zone = CreateZone(container, name, ZoneSchema.SFU_3_0_V5, objectType);
			zone.NISDomain = nisDomain;
			zone.SFUDomain = sfuDomain;
			zone.Commit();
			return zone;
		}

		private void CheckDuplicatedSfuZone(string sfuDomain, string nisDomain)
		{
			SearchResult sr = SearchSfuZone(sfuDomain, nisDomain);
			if (sr != null)
			{
				Zone duplicatedZone = new Zone(sr, this);
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat(Properties.Resources.SfuZoneDuplicatedNisDomain, nisDomain, duplicatedZone.FullName);
				// A GC hit may be a zone not yet replicated to the current server, so the message
				// adds a note naming that server.
				if (sr.Path.StartsWith("GC://", StringComparison.CurrentCultureIgnoreCase))
				{
					sb.AppendFormat(Properties.Resources.ReplicationDelay, Server);
				}
				string message = sb.ToString();
				Trace.Error(message);
				throw new DuplicatedSfuZoneException(DirectoryServices.DecodeFromDN(duplicatedZone.ADsPath), nisDomain, message);
			}
		}

		/// <summary>
		/// Creates a zone on a container.
		/// </summary>
		/// <param name="container">Representation of a directory container object.</param>
		/// <param name="name">Name of the zone.</param>
		/// <param name="schema">Schema for the zone.</param>
		/// <param name="objectType">Type of the zone object.</param>
		/// <returns>Zone object.</returns>
		public Zone CreateZone(DirectoryEntry container, string name, ZoneSchema schema, ZoneObjectType objectType)
		{
			if (container == null)
			{
				throw new ArgumentNullException("container", "Container cannot be null");
			}

			if (!Validation.IsValidZoneName(name))
			{
				throw new ArgumentException("Invalid zone name");
			}

			if (!IsCreatableZoneSchema(schema))
			{
				throw new ApplicationException(@"Unavailable zone schema : " + schema);
			}
			string uiName;
			if (objectType == ZoneObjectType.Container)
			{
				uiName = DirectoryServices.GetCNFromName(name);
			}
			else if (objectType == ZoneObjectType.OrganizationalUnit)
			{
				uiName = DirectoryServices.GetOUFromName(name);
			}
			else
			{
				throw new ArgumentException(@"Unknown zone object type : " + objectType);
			}

			// An existing child of the same name stops creation before anything is written.
			DirectoryEntry zone = DirectoryServices.GetDirectoryEntry(container, uiName);
			if (zone != null)
			{
				throw new ApplicationException("The zone already existed");
			}

			zone = container.Children.Add(uiName, objectType.ToString());
			Zone newZone = new Zone(zone, this, schema);
			newZone.Name = name;
			// The zone is committed before the permission is set. If setting the permission fails,
			// the committed zone stays in place and the error is rethrown.
			newZone.Commit();

			try
			{
				AclUIAdapter.SetPermission(GetConnection(), zone.Path,
					"S-1-5-11", AccessMask.Property_Read, AccessMode.Allow,
                    SchemaGuids.USN_CHANGE, InheritFlags.ContainerInherit | InheritFlags.InheritOnly, Guid.Empty);
			}
			catch (ApplicationException ex)
			{
				Trace.Error("Failed to set permission on zone");
				Trace.UnexpectedError(ex);
				throw new ApplicationException("Failed to set permission on this zone", ex);
			}
			return newZone;
		}

        /// <summary>
        /// Gets the zone.
        /// </summary>
        /// <param name="de">Representation of a directory object.</param>
        /// <returns>Zone object.</returns>
        public Zone GetZone(DirectoryEntry de)
        {
            try
            {
                //Convert the GC path to a standard LDAP path.
                DirectoryEntry ldapEntry = GcToLdap(de);

				DirectoryEntryEx.RefreshCache(ldapEntry, Zone.REQUIRED_ATTRIBUTES);
                return new Zone(ldapEntry, this);

            }
            catch (COMException comEx)
            {
                Trace.Error("Get zone by entry error", comEx);
                throw new ApplicationException("An LDAP error occurred : " + comEx.Message, comEx);
            }
        }

        /// <summary>
        /// Gets the SFU zone by SFU domain and NIS domain inside the description attribute.
        /// </summary>
        /// <param name="sfuDomain">Name of the SFU domain (to match within the description attribute).</param>
        /// <param name="nisDomain">Name of the NIS domain (to match within the description attribute).</param>
        /// <returns>Zone object.</returns>
        public Zone GetSfuZone(string sfuDomain, string nisDomain)
        {
            if ((string.IsNullOrEmpty(nisDomain)) || (string.IsNullOrEmpty(sfuDomain)))
            {
                return null;
            }

            Zone zoneFound = null;
            SearchResult result = SearchSfuZone(sfuDomain, nisDomain);
            if (result != null)
            {
                zoneFound = new Zone(result, this);
            }

            return zoneFound;
        }


        /// <summary>
        /// Search SFU zone
        /// </summary>
        /// <param name="sfuDomain"></param>
        /// <param name="nisDomain"></param>
        /// <returns></returns>
        internal SearchResult SearchSfuZone(string sfuDomain, string nisDomain)
        {
            if (string.IsNullOrEmpty(nisDomain))
            {
                return null;
            }

            // Searches the current DC first and goes to the GC only when nothing is found. GC
            // failures are logged and leave the result null.
            DirectorySearcherEx searcher = null;
            SearchResult result;
            try
            {
                searcher = new DirectorySearcherEx(Server, UserName, Password);
                searcher.PropertiesToLoad.AddRange(Zone.REQUIRED_ATTRIBUTES);
                searcher.SearchFilter = SearchFilter.And(
                   GetZoneSearchFilter(),
                   SearchFilter.EqualityMatch(
                       "description",
                       string.Format("{0}:{1}", "nisdomain", nisDomain)),
                       SearchFilter.EqualityMatch(
                       "description",
                       string.Format("{0}:{1}", "sfudomain", sfuDomain))
                  );

                searcher.Target = DirectorySearcherEx.TargetType.DC;
                result = searcher.FindOne();
                if (result == null)
                {
                    try
                    {
                        searcher.Target = DirectorySearcherEx.TargetType.GC;
                        searcher.Gc = m_gc;
                        result = searcher.FindOne();
                    }
                    catch (NoGcException gex)
                    {
                        if (gex.IsFirstException)
                        {
                            Trace.Information("Cannot perform GC search to get sfu zone object: {0}", gex.Message);
                        }
                    }
                    catch (COMException ex)
                    {
                        Trace.Warning("Cannot perform GC search to get sfu zone object.", ex);
                    }
                    catch (ApplicationException ex)
                    {
                        Trace.Warning("Cannot perform GC search to get sfu zone object.", ex);
                    }
                }
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }
            }
            return result;
        }

		/// <summary>
        /// Gets the zone on from the master domain controller
        /// </summary>
        /// <param name="zone">The zone of which to retrieve from master domain controller</param>
        /// <returns>The zone on master domain controller</returns>
        public IZone GetZoneFromMasterDomainController(IZone zone)
        {
            if (string.IsNullOrEmpty(zone.MasterDomainController))
            {
                return null;
            }

            string dn = DirectoryServices.GetDNFromLdapPath(zone.ADsPath);
            // Bound with this instance's credentials, and the master Cims below reuses them too.
            DirectoryEntry masterZone = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(zone.MasterDomainController, dn), UserName, Password);
            if (masterZone == null)
            {
                throw new ApplicationException(string.Format("Failed to get zone {0} from master domain controller {1}.", zone.FullName, zone.MasterDomainController));
            }
            Cims masterCims = new Cims(zone.MasterDomainController, UserName, Password);
            return masterCims.GetZone(masterZone);
        }

		/// <summary>
		/// Do update primitive for special attribute in Zone Container Instance
		/// 
		/// That is, we have a container holding keywords as "key1:val1;key2:val2;". If we want to
		/// update the value val2 indicated by key2, call 
		/// 
		/// Cims.UpdateCramAttribute(entry, ADAttributes.CONTAINER_INSTANCES, "key2", "valueFromKey2");
		/// 
		/// We can then continue update the entry and commit the changes using:
		/// DirectoryEntryEx.Update(entry);
		/// </summary>
		public static void UpdateCramAttribute(DirectoryEntry entry, string attr, string cramKey, string cramVal)
		{
			// Keywords are stored as key:value entries. An empty value removes the key, and any
			// other value adds or replaces it. The caller must still commit the entry.
			CimsData newData = new CimsData(DirectoryEntryEx.GetProperties(entry, attr));
			if (string.IsNullOrEmpty(cramVal))
			{
				if (newData.Contains(cramKey))
				{
					newData.Remove(cramKey);
				}
			}
			else
			{
				newData[cramKey].Value = cramVal;
			}

			// Update 
			DirectoryEntryEx.GetProperties(entry, attr).Value = newData.GetData();
		}

        #region Computers

        public IComputer AddComputer(DirectoryEntry computerEntry, IZone zone, bool isSupportRodc = true)
        {
            return AddComputerEx(computerEntry, zone, false, isSupportRodc);
        }

		/// <summary>
		/// Adds a computer to a zone object.
		/// </summary>
		/// <param name="computerEntry">The directory entity object represented by the computer object to be configured.</param>
		/// <param name="zone">The zone that the user would like to join.</param>
		/// <param name="force">If true, the system will ignore the error that the computer has been added to a zone.</param>
        /// <param name="supportRodc">if true, the computer will have RODC keyword</param>
        public IComputer AddComputerEx(DirectoryEntry computerEntry, IZone zone, bool force, bool supportRodc = true)
        {
            // Hierarchical zones get a computer zone profile. Other zones get a legacy service
            // connection point.
            if (zone.IsHierarchical)
            {
                return AddComputerZone(computerEntry, (IHierarchicalZone)zone, force, supportRodc);
            }

            return AddComputerScp(computerEntry, zone, force, supportRodc);
        }

        /// <summary>
        /// Add a computer to a legacy zone
        /// </summary>
        private IComputer AddComputerScp(DirectoryEntry computerEntry, IZone zone, bool force, bool supportRodc = true)
        {
            // Check if computer already in zone. If so, we'll delete the old SCP if we're
            // supposed to force the operation, otherwise we'll throw an exception
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetComputersContainer()))
            {
                searcher.SearchFilter = Zalmevik.SolraFen.API.Computers.GetSearchFilterByComputer(computerEntry);
                searcher.SearchScope = SearchScope.OneLevel;
                SearchResult identifier = searcher.FindOne();
                if (identifier != null)
                {
                    if (force)
                    {
                        DirectoryServices.RemoveDirectoryEntry(
                            DirectoryServices.GetDirectoryEntry(identifier.Path, UserName, Password));
                    }
                    else
                    {
                        string zoneName =
                            DirectoryServices.GetCanonicalNameFromLdapPath(identifier.Path);
                        throw new MutliZonedComputerException(computerEntry.Path,
                            string.Format("Computer {0} joined to multiple zones", zoneName));
                    }
                }
            }

            try
            {
                // The scp as the cmobject identifier is created here.
                const string DN_ATTRIBUTE = "distinguishedName";
                const string DNS_HOST_NAME = "dnsHostName";
                const string MANAGED_BY = "managedBy";
                const string ZONE_CONTAINER_ATTRIBUTE = ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE;
                const string KEYWORDS_ATTRIBUTE = "keywords";

                DirectoryEntryEx.RefreshCache(computerEntry, new [] { DN_ATTRIBUTE });
                string computerName = DirectoryEntryEx.GetProperties(computerEntry, DN_ATTRIBUTE).Value.ToString();
                string cn = DirectoryServices.GetFirstDNAttribute(computerName);

                DirectoryEntry container = zone.GetComputersContainer();

                string dnsHostName = DirectoryEntryEx.GetProperties(computerEntry, DNS_HOST_NAME).Value as string;

                if (string.IsNullOrEmpty(dnsHostName))
                {
                    string domain = DirectoryServices.GetDomainNameFromDN(computerName);
                    string hostName = DirectoryServices.GetValueFromDNComponent(cn);
                    dnsHostName = string.Format("{0}.{1}", hostName, domain);

                    Trace.Information("dNSHostName is null when creating computer profile, try to resolve it from its dn, dnsHostName='{0}'", dnsHostName);
                }
                
                dnsHostName = DirectoryServices.GetCNFromName(dnsHostName);

                DirectoryEntry cmobject = container.Children.Add(dnsHostName, "serviceConnectionPoint");
                try
                {
                    DirectoryEntryEx.CommitChanges(cmobject);
                }
                catch (COMException ex)
                {
                    // Only with force, and only for this one error code, the object already at
                    // that path is removed and the same new object is committed again. Every other
                    // failure is rethrown and ends up wrapped in the outer catch.
                    if (force && ex.ErrorCode == unchecked((int)0x80071392))
                    {
                        DirectoryServices.RemoveDirectoryEntry(
                             DirectoryServices.GetDirectoryEntry(cmobject.Path, UserName, Password));

                        DirectoryEntryEx.CommitChanges(cmobject);
                    }
                    else
                    {
                        throw;
                    }
                }

                // In the purpose of fast searching, define a unique ID for the profile object.
                DirectoryEntryEx.GetProperties(cmobject, ZONE_CONTAINER_ATTRIBUTE).Value =
                    "$CimsComputerVersion2";
                // parentLink ties the profile back to the AD computer. unix_enabled is added only
                // when supportRodc is true.
                string parentLinkValue =
                    string.Format("{0}:{1}", "parentLink",
                        CimsDataObject.GetDirectoryObjectIdentifier(computerEntry));
                DirectoryEntryEx.GetProperties(cmobject, KEYWORDS_ATTRIBUTE).Value = 
                    (supportRodc) ? 
                        new string[] {parentLinkValue, string.Format("{0}:{1}", "unix_enabled", true)}: 
                        new string[] {parentLinkValue};

                // A second commit is needed because the object must exist before its identifier
                // and keywords can be written.
                DirectoryEntryEx.CommitChanges(cmobject);

                // managedBy is written only for these three schemas. A failure with the one error
                // code below is logged and tolerated, so the profile can be left without
                // managedBy.
                if (zone.Schema == ZoneSchema.Dynamic_Schema_2_0 ||
                    zone.Schema == ZoneSchema.DALRIVIK_RFC_2307 ||
                    zone.Schema == ZoneSchema.SFU_3_0)
                {
                    // Only the Dynamic zone needs to set managedBy for the Domain Join to be able to find it.
                    try
                    {
                        DirectoryEntryEx.GetProperties(cmobject, MANAGED_BY).Value = computerName;
                        DirectoryEntryEx.CommitChanges(cmobject);
                    }
                    catch (COMException comException)
                    {
                        if (comException.ErrorCode == unchecked((int)0x8007202F))
                        {
                            // This might occur in the conditions of 
                            // case 1> Computer objects in AD are created by admin, computers on-board later
                            //         in the presence of AD-LDS.
                            // case 2> Computer objects are in containers which are not <Computers>. By default
                            //         computer's managedBy is not editable in this situation
                            Trace.Error("Failed to set managedBy when pre-create a computer {0}:{1}",
                                computerEntry.Path, comException);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                // Reached only when everything above succeeded. On an exception the entry is left
                // to the wrapped error.
                cmobject.Dispose();
                cmobject = null;
            }
            catch (COMException comEx)
            {
                Trace.Error("Failed to create Computer profile", comEx);
                throw new ApplicationException("Failed to create computer profile", comEx);
            }
            catch (ApplicationException appEx)
            {
                Trace.Error("Failed to create Computer profile", appEx);
                throw;
            }

            return new Computer(computerEntry, this);
        }

		/// <summary>
		/// Add a computer to a hierarchical zone
		/// </summary>
		/// <param name="computerEntry">The computer object to be configured to be a member of the zone.</param>
		/// <param name="zone">The oneCims zone that this computer would like to join.</param>
        /// <param name="force">force the scp to be removed if it already exist in AD.</param>
        /// <param name="supportRodc">if true, the computer will have RODC keyword</param>
        private IComputer AddComputerZone(DirectoryEntry computerEntry, IHierarchicalZone zone, bool force, bool supportRodc = true)
        {
            // Check if computer already in zone. If so, we'll delete the old zone if we're
            // supposed to force the operation, otherwise we'll throw an exception
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetComputersContainer()))
            {
                searcher.SearchFilter = HierarchicalComputers.GetSearchFilterByComputer(computerEntry);
                searcher.SearchScope = SearchScope.OneLevel;
                SearchResult identifier = searcher.FindOne();
                if (identifier != null)
                {
                    if (force)
                    {
                        DirectoryServices.RemoveDirectoryEntry(
                            DirectoryServices.GetDirectoryEntry(identifier.Path, UserName, Password));
                    }
                    else
                    {
                        string zoneName =
                            DirectoryServices.GetCanonicalNameFromLdapPath(identifier.Path);
                        throw new MutliZonedComputerException(computerEntry.Path,
                            string.Format("Computer {0} joined to multiple zones", zoneName));
                    }
                }
            }

            DirectoryEntry container = null;
            string computerZonePath;
            try
            {
                // The scp as the cmobject identifier is created here.
                const string DN_ATTRIBUTE = "distinguishedName";
                const string DNS_HOST_NAME = "dnsHostName";
                const string ZONE_CONTAINER_ATTRIBUTE = ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE;
                const string KEYWORDS_ATTRIBUTE = "keywords";

                // Avoid out-dated AD entry
                DirectoryEntryEx.RefreshCache(computerEntry, new [] { DN_ATTRIBUTE });
				string computerName = DirectoryEntryEx.GetProperties(computerEntry, DN_ATTRIBUTE).Value.ToString();
                string cn = DirectoryServices.GetFirstDNAttribute(computerName);

                container = zone.GetComputersContainer();

                string dnsHostName = DirectoryEntryEx.GetProperties(computerEntry, DNS_HOST_NAME).Value as string;
                string cmobjectName = dnsHostName + ":zone";

                if (string.IsNullOrEmpty(dnsHostName))
                {
                    string domain = DirectoryServices.GetDomainNameFromDN(computerName);
                    string hostName = DirectoryServices.GetValueFromDNComponent(cn);
                    dnsHostName = string.Format("{0}.{1}", hostName, domain);
                    cmobjectName = dnsHostName + ":zone";

                    Trace.Information("dNSHostName is null when creating computer profile, try to resolve it from its dn, dnsHostName='{0}'", dnsHostName);
                }

                dnsHostName = DirectoryServices.GetCNFromName(dnsHostName);
                cmobjectName = DirectoryServices.GetCNFromName(cmobjectName);

                // The object is named after the DNS host name. The identifier and keywords are
                // written in a second commit once the object exists.
                using (DirectoryEntry cmobject = container.Children.Add(dnsHostName, "serviceConnectionPoint"))
                {
                    try
                    {
                        DirectoryEntryEx.CommitChanges(cmobject);
                    }
                    catch (COMException comEx)
                    {
                        if (force && comEx.ErrorCode == unchecked((int)0x80071392))
                        {
                            DirectoryServices.RemoveDirectoryEntry(
                                DirectoryServices.GetDirectoryEntry(cmobject.Path, UserName, Password));

                            DirectoryEntryEx.CommitChanges(cmobject);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    // The path is captured before the using block disposes the entry, because the
                    // returned computer is built from it.
                    computerZonePath = cmobject.Path;
                    // In the purpose of fast searching, define a unique ID for the profile object.
                    DirectoryEntryEx.GetProperties(cmobject, ZONE_CONTAINER_ATTRIBUTE).Value =
                        "$CimsComputerVersion3";
                    string parentLinkValue =
                        string.Format("{0}:{1}", "parentLink",
                            CimsDataObject.GetDirectoryObjectIdentifier(computerEntry));
                    DirectoryEntryEx.GetProperties(cmobject, KEYWORDS_ATTRIBUTE).Value
                        = (supportRodc) ?
                            new[] { parentLinkValue, string.Format("{0}:{1}", "unix_enabled", true) }:
                            new[] { parentLinkValue };

                    DirectoryEntryEx.CommitChanges(cmobject);
                }
            }
            catch (COMException appEx)
            {
                Trace.Error("Failed to create Computer profile", appEx);
                throw new ApplicationException("Failed to create computer profile", appEx);
            }
            catch (ApplicationException appEx)
            {
                Trace.Error("Failed to create Computer profile", appEx);
                throw;
            }

            return new HierarchicalZoneComputer(this, computerZonePath);
        }

        public bool IsComputerZoned(DirectoryEntry computerEntry)
        {
            bool ret = false;
            if (computerEntry == null)
            {
                Trace.Error("Computer Entry is null");
                throw new ArgumentNullException("computerEntry", "Computer Entry is null");
            }

            try
            {
                const string dnAttribute = "distinguishedName";
                const string containerInstance = ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE;
                const string cimsDataType = "$CimsComputerVersion2";

                // Avoid out-dated AD entry
                DirectoryEntryEx.RefreshCache(computerEntry, new[] { dnAttribute });
                string computerName = DirectoryEntryEx.GetProperties(computerEntry, dnAttribute).Value.ToString();

                // cmobj in the same domain as the computer
                Trace.Information("Seaching DC \"{0}\" for computer profile", Server);

                // Checks the current DC by managedBy, then the GC by parentLink. When no GC is
                // found the check answers false instead of failing.
                DirectorySearcherEx searcher = new DirectorySearcherEx(Server, UserName, Password);
                searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                searcher.SearchFilter = SearchFilter.And(
                    SearchFilter.EqualityMatch(containerInstance, cimsDataType),
                    SearchFilter.EqualityMatch("managedBy", computerName)
                    );
                using (SearchResultCollection resultCollection = searcher.FindAll())
                {
                    if (resultCollection.Count > 0)
                    {
                        ret = true;
                    }
                    else
                    {
                        Trace.Information("Seaching GC for computer profile");
                        // Travel to GC if needed
                        searcher.SearchFilter = SearchFilter.And(
                            SearchFilter.EqualityMatch(containerInstance, cimsDataType),
                            SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "parentLink", CimsDataObject.GetDirectoryObjectIdentifier(computerEntry)))
                            );
                        searcher.Target = DirectorySearcherEx.TargetType.GC;
                        searcher.Gc = m_gc;
                        using (SearchResultCollection gcResultCollection = searcher.FindAll())
                        {
                            ret = gcResultCollection.Count > 0;
                        }
                    }
                }
            }
            catch (NoGcException gex)
            {
                // If we can't find the GC server, just don't travel off-site.
                Trace.Information("Failed to check if computer is in zone: {0}", gex.Message);
            }
            catch (COMException comEx)
            {
                Trace.Error("Failed to check if computer is in zone", comEx);
                throw new ApplicationException("Failed to check if computer is in any zones.", comEx);
            }
            catch (ApplicationException appEx)
            {
                Trace.Error("Failed to check if computer is in zone", appEx);
                throw;
            }

            return ret;
        }

        public IComputer GetComputerByAdComputer(DirectoryEntry de)
        {
            // Create the computer object
            return Computer.GetComputer(this, de.Path);
        }

        public IComputer GetComputerByProfilePath(string profilePath)
        {
            IComputer computer = null;

            string dn = DirectoryServices.GetDNFromLdapPath(profilePath);
            string domainName = DirectoryServices.GetDomainNameFromLdapPath(profilePath);
            DirectoryEntry identifier = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(GetDcOnDomain(domainName), dn), UserName, Password);
            if (identifier != null)
            {
                string classType = DirectoryEntryEx.GetProperties(identifier, ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE).Value.ToString();
                // Unknown identifier values give null. A missing attribute throws from ToString.
                if (classType == "$CimsComputerVersion2")
                {
                    computer = new Computer(this, profilePath);
                }
                else if (classType == "$CimsComputerVersion3")
                {
                    computer = new HierarchicalZoneComputer(this, profilePath);
                }
                else if (classType.Equals("$CimsWindowsComputerVersion1", StringComparison.InvariantCultureIgnoreCase))
                {
                    computer = new WindowsComputer(this, profilePath);
                }
            }

            return computer;
        }

        public IComputers GetComputers(ComputerZoneMode zoneMode)
        {
            return new Computers(this, zoneMode);
        }

        private class Computers : IComputers
        {
            ComputerZoneMode m_zoneMode;
            Cims m_cims;

            internal Computers(Cims cims, ComputerZoneMode zoneMode)
            {
                m_zoneMode = zoneMode;
                m_cims = cims;
            }

            #region IComputers Members

            public System.Collections.IEnumerator GetEnumerator()
            {
                return new ComputersEnumerator(GetSearcherFilter(), m_cims, m_zoneMode);
            }

            #endregion IComputers Members

            internal static SearchResultCollection GetDomains(Cims cims)
            {
                SearchResultCollection domainsResult = null;
                DirectorySearcherEx domainsSearcher = new DirectorySearcherEx(cims.Server, cims.UserName, cims.Password);
                domainsSearcher.Target = DirectorySearcherEx.TargetType.GC;
				domainsSearcher.SearchFilter = SearchFilter.EqualityMatch(OBJECT_CATEGORY, "domain");
                domainsSearcher.Gc = cims.Gc;
                try
                {
                    domainsResult = domainsSearcher.FindAll();
                }
                catch (NoGcException)
                {
                    Trace.Warning("No available GC server for '{0}', search DC only.", cims.Server);
                    domainsSearcher.Target = DirectorySearcherEx.TargetType.DC;
                    domainsResult = domainsSearcher.FindAll();
                }
                return domainsResult;
            }

            internal static DirectorySearcherEx GetSearcher(DirectoryEntry domainEntry, ISearchFilter filter, Cims cims)
            {
                DirectorySearcherEx searcher = new DirectorySearcherEx(cims.Session, domainEntry);
                searcher.PropertiesToLoad.AddRange(new String[] { OPERATING_SYSTEM_SERVICE_PACK });
                searcher.SearchFilter = filter;
                searcher.PropertyNamesOnly = false;
                searcher.CacheResults = false;
                return searcher;
            }

            internal ISearchFilter GetSearcherFilter()
            {
				return SearchFilter.And(
					SearchFilter.EqualityMatch(OBJECT_CATEGORY, "computer")
				);
            }

            #region IComputers Members

            public bool IsEmpty
            {
                // Builds a new enumerator, which searches every domain, and does not dispose it.
                get { return !GetEnumerator().MoveNext(); }
            }

            #endregion

            public class ComputersEnumerator : System.Collections.IEnumerator, IDisposable
            {
                SearchResultCollection m_domainsResults;
                SearchResultCollection m_computersResults;
                System.Collections.IEnumerator m_domainsEnumerator;
                System.Collections.IEnumerator m_computersEnumerator;

                ISearchFilter m_filter;
                Cims m_cims;
                ComputerZoneMode m_zoneMode;
                bool m_disposed;

                internal ComputersEnumerator(ISearchFilter filter, Cims cims, ComputerZoneMode zoneMode)
                {
                    m_filter = filter;
                    m_cims = cims;
                    m_zoneMode = zoneMode;
                    // The domain list is fetched when the enumerator is built, from the GC or from
                    // the current DC when no GC exists.
                    m_domainsResults = Computers.GetDomains(cims);
                    m_domainsEnumerator = m_domainsResults.GetEnumerator();
                }

                #region IEnumerator Members

                public void Reset()
                {
                    m_domainsEnumerator.Reset();
                    if (m_computersResults != null)
                    {
                        m_computersResults.Dispose();
                    }
                    m_computersResults = null;
                    m_computersEnumerator = null;
                }

                public object Current
                {
                    get
                    {
                        return new Computer(((SearchResult)m_computersEnumerator.Current).Path, m_cims);
                    }
                }

                public bool MoveNext()
                {
                    bool moved = false;
                    // Drains the current domain first. When it runs out, results are disposed and
                    // the next domain that has a match is opened.
                    if (m_computersEnumerator != null)
                    {
                        moved = GetComputer();

                        if (!moved)
                        {
                            m_computersResults.Dispose();
                            m_computersResults = null;
                            m_computersEnumerator = null;
                        }
                    }

                    if (!moved)
                    {
                        while (m_domainsEnumerator.MoveNext())
                        {
                            SearchResult domain = (SearchResult)m_domainsEnumerator.Current;
                            string ldapPath = m_cims.GcToLdapEx(domain.Path);
                            // Domains without a reachable DC are logged and skipped.
                            if (!String.IsNullOrEmpty(ldapPath))
                            {
                                DirectoryEntry domainEntry = DirectoryServices.GetDirectoryEntry(ldapPath, m_cims.UserName, m_cims.Password);
                                if (domainEntry != null)
                                {
                                    using (DirectorySearcherEx searcher = Computers.GetSearcher(domainEntry, m_filter, m_cims))
                                    {
                                        m_computersResults = searcher.FindAll();
                                        m_computersEnumerator = m_computersResults.GetEnumerator();
                                        moved = GetComputer();
                                        if (moved)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Trace.Warning("Failed to get workstation mode computers in domain {0}. Cannot connect to domain", DirectoryServices.GetDomainNameFromLdapPath(domain.Path));
                            }
                        }
                    }

                    return moved;
                }

                private bool GetComputer()
                {
                    bool moved = m_computersEnumerator.MoveNext();
                    while (moved)
                    {
                        SearchResult computer = (SearchResult)m_computersEnumerator.Current;
                        if (computer.Properties[OPERATING_SYSTEM_SERVICE_PACK] != null
                            && computer.Properties[OPERATING_SYSTEM_SERVICE_PACK].Count > 0)
                        {
                            string val = computer.Properties[OPERATING_SYSTEM_SERVICE_PACK][0] as string;

                            // Mode flags combine. A computer is kept when any requested mode's
                            // marker appears in its service pack value.
                            if ((((m_zoneMode & ComputerZoneMode.Workstation) == ComputerZoneMode.Workstation)
                                && Regex.IsMatch(val, @"^*:W:*"))
                                || (((m_zoneMode & ComputerZoneMode.Express) == ComputerZoneMode.Express)
                                && Regex.IsMatch(val, @"^*:E:*"))
                                || (((m_zoneMode & ComputerZoneMode.NullZone) == ComputerZoneMode.NullZone)
                                && Regex.IsMatch(val, @"^*:N:*"))
                                || (((m_zoneMode & ComputerZoneMode.Zoned) == ComputerZoneMode.Zoned)
                                && Regex.IsMatch(val, @"^*:Z:*")))
                                break;
                        }
                        moved = m_computersEnumerator.MoveNext();
                    }

                    return moved;
                }

                #endregion IEnumerator Members

                #region IDisposable Members

                void Dispose(bool disposing)
                {
                    if (!this.m_disposed)
                    {
                        if (disposing)
                        {
                            if (m_domainsResults != null)
                            {
                                m_domainsResults.Dispose();
                            }
                            if (m_computersResults != null)
                            {
                                m_computersResults.Dispose();
                            }
                        }
                    }
                    this.m_disposed = true;
                }

                ~ComputersEnumerator()
                {
                    Dispose(false);
                }

                public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }

                #endregion
            }
       }

        /// <summary>
        /// Returns the number of different standard computer objects
        /// within the forest identified by ldap://rootDSE.  This counts
        /// all computers that are in the behavior mode identified by
        /// zoneMode of which the service pack is set.
        /// </summary>
        /// <param name="zoneMode"></param>
        /// <returns></returns>
        public int GetComputersCount(ComputerZoneMode zoneMode)
        {
            int computerCount = 0;
            using (SearchResultCollection domainsResult = Computers.GetDomains(this))
            {
                foreach (SearchResult domain in domainsResult)
                {
                    // GcToLdapEx may return null when the domain has no reachable DC.
                    DirectoryEntry domainEntry = DirectoryServices.GetDirectoryEntry(GcToLdapEx(domain.Path), UserName, Password);
                    if (domainEntry != null)
                    {
                        DirectorySearcherEx searcher = null;
                        SearchResultCollection computersResult = null;
                        try
                        {
                            searcher = Computers.GetSearcher(domainEntry,
                                SearchFilter.EqualityMatch(OBJECT_CATEGORY, "computer"),
                                this);
                            computersResult = searcher.FindAll();

                            foreach (SearchResult computer in computersResult)
                            {
                                ResultPropertyValueCollection props = DirectoryEntryEx.GetProperties(computer, OPERATING_SYSTEM_SERVICE_PACK);
                                if (props != null && props.Count > 0)
                                {
                                    string val = props[0] as string;
                                    if (!String.IsNullOrEmpty(val))
                                    {
                                        if ((((zoneMode & ComputerZoneMode.Workstation) == ComputerZoneMode.Workstation)
                                            && Regex.IsMatch(val, @"^*:W:*"))
                                            || (((zoneMode & ComputerZoneMode.Express) == ComputerZoneMode.Express)
                                            && Regex.IsMatch(val, @"^*:E:*"))
                                            || (((zoneMode & ComputerZoneMode.NullZone) == ComputerZoneMode.NullZone)
                                            && Regex.IsMatch(val, @"^*:N:*"))
                                            || (((zoneMode & ComputerZoneMode.Zoned) == ComputerZoneMode.Zoned)
                                            && Regex.IsMatch(val, @"^*:Z:*")))
                                            computerCount++;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (searcher != null)
                            {
                                searcher.Dispose();
                            }
                            if (computersResult != null)
                            {
                                computersResult.Dispose();
                            }
                        }
                    }
                }
            }

            return computerCount;
        }

        public IEnumerable<SearchResult> GetHZoneComputers(DirectoryEntry searchRoot, string name, bool isExactMatch)
        {
            Trace.Verbose("Get all computers (scp and computer zone) joined to hierarchical zone...");

            // Service connection points are read first and their names recorded with their parent
            // DN. A computer zone is then skipped only when a point of the same name sits under
            // the same parent.
            Dictionary<string, string> computers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            Trace.Verbose("Get computer scp...");

            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;
            try
            {
                searcher = new DirectorySearcherEx(searchRoot);
                searcher.SearchScope = SearchScope.Subtree;
                List<ISearchFilter> searchFilters = new List<ISearchFilter>();
                searchFilters.Add(HierarchicalComputers.GetScpSearchFilter());
                if (!string.IsNullOrEmpty(name))
                {
                    searchFilters.Add(isExactMatch ?
                        SearchFilter.EqualityMatch("name", name)
                        : SearchFilter.StartsWith("name", name)
                    );
                }
                searcher.SearchFilter = SearchFilter.And(searchFilters.ToArray());
                searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                searcher.PropertiesToLoad.Add(OBJECT_CLASS);

                // Iterator. The finally blocks run when enumeration finishes or the enumerator is
                // disposed, not when the method is called.
                results = searcher.FindAll();

                foreach (SearchResult result in results)
                {
                    string cn = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                    if (!computers.ContainsKey(cn))
                    {
                        Trace.Verbose("Computer scp found: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                        computers.Add(cn, DirectoryServices.GetParentDN(result.Path));
                        yield return result;
                    }
                }
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }

                if (results != null)
                {
                    results.Dispose();
                }
            }

            Trace.Verbose("Get computer zones...");

            try
            {
                searcher = new DirectorySearcherEx(searchRoot);
                searcher.SearchScope = SearchScope.Subtree;
                List<ISearchFilter> searchFilters = new List<ISearchFilter>();
                searchFilters.Add(HierarchicalComputers.GetComputerZoneSearchFilter());
                if (!string.IsNullOrEmpty(name))
                {
                    if (isExactMatch)
                    {
                        string cn = string.Format("{0}{1}", name, ":zone");
                        searchFilters.Add(SearchFilter.EqualityMatch("name", cn));
                    }
                    else
                    {
                        searchFilters.Add(SearchFilter.StartsWith("name", name));
                        searchFilters.Add(SearchFilter.EndsWith("name", ":zone"));
                    }
                }
                searcher.SearchFilter = SearchFilter.And(searchFilters.ToArray());

                searcher.PropertiesToLoad.AddRange(HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);
                searcher.PropertiesToLoad.Add(OBJECT_CLASS);

                results = searcher.FindAll();

                foreach (SearchResult result in results)
                {
                    string cn = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                    // Computer zone names must end in :zone, and the DNS name is the part before
                    // it.
                    if (!cn.EndsWith(":zone", StringComparison.OrdinalIgnoreCase))
                    {
                        Trace.Warning("Computer zone found with invalid name: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                        continue;
                    }

                    string dnsName = cn.Substring(0, cn.Length - ":zone".Length);
                    if (!computers.ContainsKey(dnsName))
                    {
                        Trace.Verbose("Computer zone found: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                        yield return result;
                    }
                    else if (!computers[dnsName].Equals(DirectoryServices.GetParentDN(result.Path), StringComparison.OrdinalIgnoreCase))
                    {
                        Trace.Verbose("Computer zone found: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                        yield return result;
                    }
                }
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }

                if (results != null)
                {
                    results.Dispose();
                }
            }
        }

        public IEnumerable<SearchResult> GetWindowsComputers(DirectoryEntry searchRoot, string name, bool isExactMatch)
        {
            Trace.Verbose("Get all computers (scp and computer zone) joined to hierarchical zone...");

            Dictionary<string, string> computers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            Trace.Verbose("Get computer scp...");

            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;
            try
            {
                searcher = new DirectorySearcherEx(searchRoot);
                searcher.SearchScope = SearchScope.Subtree;
                List<ISearchFilter> searchFilters = new List<ISearchFilter>();
                searchFilters.Add(WindowsComputers.GetScpSearchFilter());
                if (!string.IsNullOrEmpty(name))
                {
                    searchFilters.Add(isExactMatch ?
                        SearchFilter.EqualityMatch("name", name)
                        : SearchFilter.StartsWith("name", name)
                    );
                }
                searcher.SearchFilter = SearchFilter.And(searchFilters.ToArray());
                searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                searcher.PropertiesToLoad.Add(OBJECT_CLASS);

                results = searcher.FindAll();

                foreach (SearchResult result in results)
                {
                    string cn = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                    if (!computers.ContainsKey(cn))
                    {
                        Trace.Verbose("Computer scp found: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                        computers.Add(cn, DirectoryServices.GetParentDN(result.Path));
                        yield return result;
                    }
                }
            }
            finally
            {
                if (searcher != null)
                {
                    searcher.Dispose();
                }

                if (results != null)
                {
                    results.Dispose();
                }
            }
        }

        public IComputer GetComputer(DirectoryEntry de)
        {
        	IComputer computer = null;
            PropertyValueCollection props = DirectoryEntryEx.GetProperties(de, OBJECT_CLASS);
            if (props != null)
            {
                if (props.Contains("computer"))
                {
                    computer = Computer.GetComputer(this, de.Path);
                }
                else if (props.Contains("serviceConnectionPoint"))
                {
                    computer = GetComputerByProfilePath(de.Path);
                }
                else if (props.Contains("container"))
                {
                    computer = HierarchicalZoneComputer.GetComputerByComputerZone(this, de);
                }
            }
            return computer;
        }

		public IEnumerable<IComputer> GetZonedComputers()
		{
			Trace.Verbose("Get all zoned computers (scp and computer zone)...");

			Dictionary<string, string> computers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			Trace.Verbose("Get computer scp...");

			DirectorySearcherEx searcher = null;
			SearchResultCollection results = null;
			try
			{
				searcher = new DirectorySearcherEx(Server, UserName, Password);
				searcher.Target = DirectorySearcherEx.TargetType.GC;
				searcher.SearchScope = SearchScope.Subtree;
				searcher.SearchFilter = SearchFilter.Or(
                    HierarchicalComputers.GetScpSearchFilter(),
                    WindowsComputers.GetScpSearchFilter(),
                    Zalmevik.SolraFen.API.Computers.GetSearchFilter());
				searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);

				try
				{
					// With no GC, the search falls back to the current DC only.
					results = searcher.FindAll();
				}
				catch (NoGcException)
				{
					Trace.Verbose("No GC, get computer scp from DC...");
					searcher.Target = DirectorySearcherEx.TargetType.DC;
					results = searcher.FindAll();
				}

				foreach (SearchResult result in results)
				{
					Trace.Verbose("Computer scp found: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
					IComputer comp = null;

					// Load computer for hierarchical zone computes first
					bool isHierarchical = false;
					ResultPropertyValueCollection containerIdentifierProperties = DirectoryEntryEx.GetProperties(result, ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE);
					if (containerIdentifierProperties != null && containerIdentifierProperties.Count > 0)
					{
						string containerIdentifier = (string)containerIdentifierProperties[0];
						isHierarchical = "$CimsComputerVersion3".Equals(containerIdentifier, StringComparison.OrdinalIgnoreCase);
					}
					
					// The zone behind a hierarchical point may already be deleted, so a failed
					// load is logged and the entry skipped.
					if (isHierarchical)
					{
						// Hierarchical zone could be deleted in AD before removing scp.
						// So can't create for computer so it may be null.
						string cn = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
						if (!computers.ContainsKey(cn))
						{
							try
							{
								comp = GetComputerByProfilePath(result.Path);
							}
							catch (ApplicationException ex)
							{
								Trace.Warning(string.Format("Failed to create IComputer from scp: {0}", DirectoryServices.GetDNFromLdapPath(result.Path)), ex);
							}
							catch (COMException ex)
							{
								Trace.Warning(string.Format("Failed to create IComputer from scp: {0}", DirectoryServices.GetDNFromLdapPath(result.Path)), ex);
							}

							if (comp != null)
							{
								computers.Add(cn, DirectoryServices.GetParentDN(result.Path));
								yield return comp;
							}
						}
					}
					else
					{
						try
						{
							comp = GetComputerByProfilePath(result.Path);
						}
						catch (ApplicationException ex)
						{
							Trace.Warning(string.Format("Failed to create IComputer from scp: {0}", DirectoryServices.GetDNFromLdapPath(result.Path)), ex);
						}
						catch (COMException ex)
						{
							Trace.Warning(string.Format("Failed to create IComputer from scp: {0}", DirectoryServices.GetDNFromLdapPath(result.Path)), ex);
						}
						if (comp != null)
						{
							yield return comp;
						}
					}

					comp = null;
				}
			}
			finally
			{
				if (searcher != null)
				{
					searcher.Dispose();
				}

				if (results != null)
				{
					results.Dispose();
				}
			}

			Trace.Verbose("Get computer zones...");

			try
			{
				searcher = new DirectorySearcherEx(Server, UserName, Password);
				searcher.Target = DirectorySearcherEx.TargetType.GC;
				searcher.SearchScope = SearchScope.Subtree;
				searcher.SearchFilter = HierarchicalComputers.GetComputerZoneSearchFilter();
				searcher.PropertiesToLoad.AddRange(HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);

				try
				{
					results = searcher.FindAll();
				}
				catch (NoGcException)
				{
					Trace.Verbose("No GC, get computer zones from DC...");
					searcher.Target = DirectorySearcherEx.TargetType.DC;
					results = searcher.FindAll();
				}

				foreach (SearchResult result in results)
				{
					string cn = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
					if (!cn.EndsWith(":zone", StringComparison.OrdinalIgnoreCase))
					{
						Trace.Warning("Computer zone found with invalid name: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
						continue;
					}

					string dnsName = cn.Substring(0, cn.Length - ":zone".Length);
					if (!computers.ContainsKey(dnsName))
					{
						Trace.Verbose("Computer zone found: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
						yield return HierarchicalZoneComputer.CreateInstanceWithZone(result, this);
					}
					else if (!computers[dnsName].Equals(DirectoryServices.GetParentDN(result.Path), StringComparison.OrdinalIgnoreCase))
					{
						Trace.Verbose("Computer zone found: {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
						yield return HierarchicalZoneComputer.CreateInstanceWithZone(result, this);
					}
				}
			}
			finally
			{
				if (searcher != null)
				{
					searcher.Dispose();
				}

				if (results != null)
				{
					results.Dispose();
				}
			}
		}
        #endregion Computers
        #region Group Methods

        /// <summary>
        /// Gets the group.
        /// </summary>
        /// <param name="de">Representation of a AD group object.</param>
        /// <returns>Group object.</returns>
        public Group GetGroup(DirectoryEntry de)
        {
            // Perf: We need to make sure that we get the latest content of the group entry
            DirectoryEntry entry = GcToLdap(de);
            DirectoryEntryEx.RefreshCache(entry, CimsDataObject.REQUIRED_ATTRIBUTES);
            return new Group(this, entry);
        }

        /// <summary>
        /// Determines whether UNIX group is in use.
        /// </summary>
        /// <param name="unixGroup">
        /// The UNIX group.
        /// </param>
        /// <returns>
        /// true if UNIX group is in use; otherwise false.
        /// </returns>
        public bool IsUnixGroupInUse(IGroupUnixProfile unixGroup)
        {
            long gid = -1;
            try
            {
                IHierarchicalGroup hz = unixGroup as IHierarchicalGroup;
                // Only a hierarchical group may have no GID, and it then counts as not in use. A
                // failure reading the GID also counts as not in use.
                if (hz == null)
                {
                    gid = unixGroup.GroupId;
                }
                else if (hz.IsGidDefined)
                {
                    gid = hz.GroupId;
                }
                else
                {
                    return false;
                }
            }
            catch (ApplicationException)
            {
                return false;
            }

            return IsUnixGroupInUse(unixGroup.Zone, gid);
        }

        /// <summary>
        /// Determines whether UNIX group is in use.
        /// </summary>
        /// <param name="zone">
        /// The zone.
        /// </param>
        /// <param name="gid">
        /// The UNIX group ID.
        /// </param>
        /// <returns>
        /// true if UNIX group is in use; otherwise false.
        /// </returns>
        public bool IsUnixGroupInUse(IZone zone, long gid)
        {
            SearchResult result = null;
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                // Older dynamic schemas match only the DALRIVIK20 form of the GID. Other schemas match
                // any of the three profile forms.
                searcher.SearchFilter = (zone.Schema == ZoneSchema.Dynamic_Schema_1_0 || zone.Schema == ZoneSchema.Dynamic_Schema_2_0 || zone.Schema == ZoneSchema.Dynamic_Schema_3_0)
                    ? Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile.GetSearchFilterByGid(gid)
                    : SearchFilter.Or(
                        Zalmevik.SolraFen.API.DALRIVIK20.UserUnixProfile.GetSearchFilterByGid(gid),
                        Zalmevik.SolraFen.API.DALRIVIK30.UserUnixProfile.GetSearchFilterByGid(gid),
                        Zalmevik.SolraFen.API.DALRIVIK50.UserUnixProfile.GetSearchFilterByGid(gid, zone.Schema)
                    );
                result = searcher.FindOne();
            }
            return result != null;
        }

        /// <summary>
        /// Obtain the SFU zone the given group is assigned.
        /// </summary>
        /// <param name="group">
        /// The group to check.
        /// </param>
        /// <returns>
        /// Null if the group is not assigned in any SFU zone. Otherwise, a SFU zone's name. 
        /// </returns>
        public string GroupInSFUZone(IGroup group)
        {
            string retZone = null;
            // Only groups with an NIS domain are checked. The zone is looked up by the group's DNS
            // domain and that NIS domain.
            string nis = DirectoryEntryEx.GetProperties(group.GetDirectoryEntry(), "msSFU30NisDomain").Value as string;
            if (!string.IsNullOrEmpty(nis))
            {
                string domain = DirectoryServices.GetDomainNameFromDN(group.ADsPath);
                Zone zone = GetSfuZone(domain, nis);
                if (zone != null && zone.GroupUnixProfileExists(group))
                {
                    retZone = zone.Name;
                }
            }
            return retZone;
        }

        #endregion Group Methods

        #region User Methods
        /// <summary>
        /// Retrieves the object with the specified distinguished
        /// name type.
        /// </summary>
        /// <param name="de">The DirectoryEntry holding the user object.</param>
        /// <returns>The User object.</returns>
        public User GetUser(DirectoryEntry de)
        {
            // serverName is read but not used below. The entry is converted from a GC path before
            // refreshing.
            string serverName = DirectoryServices.GetServer(de);

            DirectoryEntry entry = GcToLdap(de);

            // Perf: Refresh the cache before the AD query to make sure we always use the latest AD info
            DirectoryEntryEx.RefreshCache(entry, CimsDataObject.REQUIRED_ATTRIBUTES);

            return new User(this, entry);
        }

        public bool IsDuplicatedUid(IUserUnixProfile profile)
        {
            bool ret = false;

            try
            {
                IHierarchicalUser hz = profile as IHierarchicalUser;

                // We only handle uid-defined hierarchical users
                if (hz != null && hz.IsUidDefined)
                {
                    IHierarchicalZoneComputer c = hz.GetComputer();
                    if (c != null)
                    {
                        // Always check with local uid in hierarchical computers.
                        IUserUnixProfile up = c.GetUserUnixProfileByUid(hz.UserId);
                        if (up != null && up.ID != profile.ID)
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        // For non-NG computer, BaseZone ensure only uid in unscoped zone checked
                        IUserUnixProfile up = profile.Zone.GetUserUnixProfileByUid(hz.UserId);
                        if (up != null && up.ID != profile.ID)
                        {
                            ret = true;
                        }
                    }
                }
                // @Context We don't judge if normal users duplicated.
                else if (hz == null)
                {
                    IUserUnixProfile userWithSameUid = profile.Zone.GetUserUnixProfileByUid(profile.UserId);
                    if (userWithSameUid != null && userWithSameUid.ID != profile.ID)
                    {
                        ret = true;
                    }
                }
            }
            catch (ApplicationException ex)
            {
                // A lookup failure is treated as a duplicate.
                Trace.Warning("Duplicated users found by id {0}\n{1}", profile.UserId, ex);
                ret = true;
            }
            return ret;
        }

        public bool IsDuplicatedGid(IGroupUnixProfile profile)
        {
            bool ret = false;

            try
            {
                IHierarchicalGroup hz = profile as IHierarchicalGroup;

                // We do detect two defined hierarchical groups
                if (hz != null && hz.IsGidDefined)
                {
                    IHierarchicalZoneComputer c = hz.GetComputer();
                    if (c != null)
                    {
                        IGroupUnixProfile up = c.GetGroupUnixProfileByGid(hz.GroupId);
                        if (up != null && up.ID != profile.ID)
                        {
                            ret = true;
                        }
                    }
                    else
                    {
                        // Within the zone the check uses profile.GroupId, while the computer case
                        // uses hz.GroupId.
                        IGroupUnixProfile up = profile.Zone.GetGroupUnixProfileByGid(profile.GroupId);
                        if (up != null && up.ID != profile.ID)
                        {
                            ret = true;
                        }
                    }
                }
                // @Context We don't judge if normal groups duplicated.
                else if (hz == null)
                {
                    IGroupUnixProfile groupWithSameGid = profile.Zone.GetGroupUnixProfileByGid(profile.GroupId);
                    if (groupWithSameGid != null && groupWithSameGid.ID != profile.ID)
                    {
                        ret = true;
                    }
                }
            }
            catch (ApplicationException ex)
            {
                // A lookup failure is treated as a duplicate.
                Trace.Warning("Duplicated groups found by id {0}\n{1}", profile.GroupId, ex);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Obtain the SFU zone the given user is assigned.
        /// </summary>
        /// <param name="user">
        /// The user to check.
        /// </param>
        /// <returns>
        /// Null if the user is not assigned in any SFU zone. Otherwise, a SFU zone's name. 
        /// </returns>
        public string UserInSFUZone(IUser user)
        {
            string retZone = null;
            string nis = DirectoryEntryEx.GetProperties(
                user.GetDirectoryEntry(), "msSFU30NisDomain").Value as string;

            if (!string.IsNullOrEmpty(nis))
            {
                string domain = DirectoryServices.GetDomainNameFromDN(user.ADsPath);
                Zone zone = GetSfuZone(domain, nis);
                if (zone != null && zone.UserUnixProfileExists(user))
                {
                    retZone = zone.Name;
                }
            }
            return retZone;
        }
        #endregion User Methods

		/// <summary>
		/// Finds an available unix CN for user based on the existing unix user.
		/// </summary>
		/// <param name="zone">The zone object.</param>
		/// <param name="userEntry">Directory entry object of the existing user.</param>
        /// <param name="freeIndex">Output the index of available unix cn which is able to be added to.</param>
		/// <returns>The unix CN for user if found; otherwise, null.</returns>
        public string GetAvailableUnixUserCn(IZone zone, DirectoryEntry userEntry, out int freeIndex)
        {
            freeIndex = 0;
			string unixName = null;

			if (zone.IsHierarchical)
			{
				List<int> existingIndex = new List<int>();

                string samAccoutName = (string)DirectoryEntryEx.GetProperties(userEntry, "sAMAccountName").Value;
                string qualifiedSamAccountName = samAccoutName + "@"
                    + DirectoryServices.GetDomainNameFromLdapPath(userEntry.Path);
				string objectGuid = GetGuid(userEntry);

				using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()))
				{
					searcher.SearchScope = SearchScope.OneLevel;
                    searcher.SearchFilter = SearchFilter.Or(
						SearchFilter.StartsWith("cn", qualifiedSamAccountName),
						SearchFilter.StartsWith("cn", objectGuid));

					searcher.PropertiesToLoad.Add("cn");

					using (SearchResultCollection results = searcher.FindAll())
					{
						foreach (SearchResult result in results)
						{
							string cnValue = (string)DirectoryEntryEx.GetProperties(result, "cn")[0];
							// Splits only at the first colon, so the domain part can never be read
							// as an index.
							string[] qualifiedCn = cnValue.Split(new char[] { ':' }, 2);
							if (qualifiedCn.Length == 1)
							{
								existingIndex.Add(0);
							}
							int current;
							if (qualifiedCn.Length > 1 && int.TryParse(qualifiedCn[1], out current))
							{
								existingIndex.Add(current);
							}
						}
					}
				}

				// Algorithm: start from 0, if exist, increase count, until found non-existed
				while (existingIndex.Contains(freeIndex))
				{
					freeIndex++;
				}

				// Return when success
				unixName = (freeIndex <= 0) ? qualifiedSamAccountName : string.Format("{0}:{1:d}", qualifiedSamAccountName, freeIndex);
				// A qualified name over 64 characters is replaced by the 32-hex-digit form of
				// objectGUID, keeping the same index suffix.
				if (unixName.Length > 64)
				{
					unixName = (freeIndex == 0) ? objectGuid : string.Format("{0}:{1:d}", objectGuid, freeIndex);
				}
			}
			else
			{
				unixName = GetAvailableUnixUserName(zone, userEntry);
			}

            return unixName;
        }

        /// <summary>
        /// Finds the first alternative index that is not used by the unix profiles
        /// linked to the given AD object in the zone.
        /// </summary>
        /// <param name="zone">The zone object.</param>
        /// <param name="name">Name of the AD object.</param>
        /// <param name="sid">Sid of the AD object.</param>
        /// <returns>The available alternative index.</returns>
        public int GetAvailableAltIndex(IZone zone, string name, string sid)
        {
            List<int> existingIndex = new List<int>();
            int current = 0;

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetUsersContainer()))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = SearchFilter.EqualityMatch("keywords", string.Format("parentLink:{0}", sid));
                searcher.PropertiesToLoad.Add("keywords");

                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        CimsData keywords = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
                        string altIndex = (string)keywords["altIndex"].Value;
                        // A profile without altIndex occupies index 0, and a non-numeric altIndex
                        // is ignored.
                        if (!string.IsNullOrEmpty(altIndex) && int.TryParse(altIndex, out current))
                        {
                            existingIndex.Add(current);
                        }
                        else if (string.IsNullOrEmpty(altIndex))
                        {
                            existingIndex.Add(0);
                        }
                    }
                }
            }

            // Algorithm: start from 0, if exist, increase count, until found non-existed
            int freeIndex = 0;
            while (existingIndex.Contains(freeIndex))
            {
                freeIndex++;
            }
            return freeIndex;
        }

        /// <summary>
        /// Obtains an AD object's objectguid property in string
        /// </summary>
        /// <param name="entry">The entry of a ad object</param>
        /// <returns>The tring of the objectguid</returns>
        private string GetGuid(DirectoryEntry entry)
        {
            PropertyValueCollection objectGuidProperties = DirectoryEntryEx.GetProperties(entry, "objectGUID");
            if (objectGuidProperties.Count == 0)
            {
                throw new ApplicationException("Failed to get the property of objectGUID.");
            }
            Guid adGuid = new Guid((byte[])objectGuidProperties[0]);
            // The N format is 32 hex digits with no dashes. GUID-based CNs are searched for in
            // this form.
            return adGuid.ToString("N");
        }

		/// <summary>
		/// Finds an available unix CN for group based on the existing unix group.
		/// </summary>
		/// <param name="zone">The zone object.</param>
		/// <param name="groupEntry">Directory entry object of the existing group.</param>
		/// <returns>The unix CN for group if found; otherwise, null.</returns>
        public string GetAvailableUnixGroupCn(IZone zone, DirectoryEntry groupEntry)
        {
            string unixName = null;
            if (zone.IsHierarchical)
            {
                Dictionary<int, object> existingIndex = new Dictionary<int, object>();

                string samAccoutName = (string) DirectoryEntryEx.GetProperties(groupEntry, "sAMAccountName").Value;
                string qualifiedSamAccountName = samAccoutName + "@"
                    + DirectoryServices.GetDomainNameFromLdapPath(groupEntry.Path);
                string objectGuid = GetGuid(groupEntry);

                using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetGroupsContainer()))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.SearchFilter = SearchFilter.Or(
                        SearchFilter.StartsWith("cn", qualifiedSamAccountName), 
                        SearchFilter.StartsWith("cn", objectGuid));

                    searcher.PropertiesToLoad.Add("cn");

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            string cnValue = (string)DirectoryEntryEx.GetProperties(result, "cn")[0];
                            string[] qualifiedCn = cnValue.Split(new char[] {':'}, 2);
                            if (qualifiedCn.Length == 1)
                            {
                                existingIndex[0] = null;
                            }
                            int current;
                            if (qualifiedCn.Length > 1 && int.TryParse(qualifiedCn[1], out current))
                            {
                                existingIndex[current] = null;
                            }
                        }
                    }
                }

                // Algorithm: start from 0, if exist, increase count, until found non-existed
                int counter = 0;
                // The dictionary is used as a set of taken indexes, and duplicates collapse. The
                // result is the lowest free index from 0 up.
                while (existingIndex.ContainsKey(counter))
                {
                    counter++;
                }

                // Return when success
                unixName = (counter == 0) ? qualifiedSamAccountName : string.Format("{0}:{1:d}", qualifiedSamAccountName, counter);
                if (unixName.Length > 64)
                {
                    unixName = (counter == 0) ? objectGuid : string.Format("{0}:{1:d}", objectGuid, counter);
                }
            }
            else
            {
                unixName = GetAvailableUnixGroupName(zone, groupEntry);
            }
            return unixName;
        }

        /// <summary>
        /// Finds an available unix CN for user based on the existing unix user for nested hierarchical zone computer
        /// </summary>
        /// <param name="computer">The hierarchical zone computer.</param>
        /// <param name="userEntry">Directory entry object of the existing user.</param>
        /// <param name="freeIndex">Output the index of available unix cn which is able to be added to.</param>
        /// <returns>The unix CN for user.</returns>
        public string GetAvailableUnixUserCn(Zalmevik.SolraFen.API.DALRIVIK50.HierarchicalZoneComputer computer, DirectoryEntry userEntry, out int freeIndex)
        {
            string unixName;
            List<int> existingIndex = new List<int>();

            string samAccoutName = (string)DirectoryEntryEx.GetProperties(userEntry, "sAMAccountName").Value;
            string qualifiedSamAccountName = samAccoutName + "@"
                + DirectoryServices.GetDomainNameFromLdapPath(userEntry.Path);
            string objectGuid = GetGuid(userEntry);

            // Searches the computer's own users container, not the zone's, so indexes are unique
            // per computer.
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(((Zalmevik.SolraFen.API.DALRIVIK50.HierarchicalZoneComputer)computer).InternalUsersContainer))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = SearchFilter.Or(
                    SearchFilter.StartsWith("cn", qualifiedSamAccountName),
                    SearchFilter.StartsWith("cn", objectGuid));

                searcher.PropertiesToLoad.Add("cn");

                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        string cnValue = (string)DirectoryEntryEx.GetProperties(result, "cn")[0];
                        string[] qualifiedCn = cnValue.Split(new char[] { ':' }, 2);
                        if (qualifiedCn.Length == 1)
                        {
                            existingIndex.Add(0);
                        }
                        int current;
                        if (qualifiedCn.Length > 1 && int.TryParse(qualifiedCn[1], out current))
                        {
                            existingIndex.Add(current);
                        }
                    }
                }
            }
            // Algorithm: start from 0, if exist, increase count, until found non-existed
            freeIndex = 0;
            while (existingIndex.Contains(freeIndex))
            {
                freeIndex++;
            }

            // Return when success
            unixName = (freeIndex == 0) ? qualifiedSamAccountName : string.Format("{0}:{1:d}", qualifiedSamAccountName, freeIndex);
            if (unixName.Length > 64)
            {
                unixName = (freeIndex == 0) ? objectGuid : string.Format("{0}:{1:d}", objectGuid, freeIndex);
            }
            return unixName;
        }

        /// <summary>
        /// Finds an available unix CN for group based on the existing unix group for nested hierarchical zone computer
        /// </summary>
        /// <param name="computer">The hierarchical zone computer.</param>
        /// <param name="groupEntry">Directory entry object of the existing group.</param>
        /// <returns>The unix CN for group if found; otherwise, null.</returns>
        public string GetAvailableUnixGroupCn(Zalmevik.SolraFen.API.DALRIVIK50.HierarchicalZoneComputer computer, DirectoryEntry groupEntry)
        {
            string unixName = null;
            Dictionary<int, object> existingIndex = new Dictionary<int, object>();

            string samAccoutName = (string)DirectoryEntryEx.GetProperties(groupEntry, "sAMAccountName").Value;
            string qualifiedSamAccountName = samAccoutName + "@"
                + DirectoryServices.GetDomainNameFromLdapPath(groupEntry.Path);
            string objectGuid = GetGuid(groupEntry);

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(computer.GetGroupsContainer()))
            {
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = SearchFilter.Or(
                    SearchFilter.StartsWith("cn", qualifiedSamAccountName),
                    SearchFilter.StartsWith("cn", objectGuid));

                searcher.PropertiesToLoad.Add("cn");

                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        string cnValue = (string)DirectoryEntryEx.GetProperties(result, "cn")[0];
                        string[] qualifiedCn = cnValue.Split(new char[] { ':' }, 2);
                        if (qualifiedCn.Length == 1)
                        {
                            existingIndex[0] = null;
                        }
                        int current;
                        if (qualifiedCn.Length > 1 && int.TryParse(qualifiedCn[1], out current))
                        {
                            existingIndex[current] = null;
                        }
                    }
                }
            }

            // Algorithm: start from 0, if exist, increase count, until found non-existed
            int counter = 0;
            while (existingIndex.ContainsKey(counter))
            {
                counter++;
            }

            // Return when success
            unixName = (counter == 0) ? qualifiedSamAccountName : string.Format("{0}:{1:d}", qualifiedSamAccountName, counter);
            if (unixName.Length > 64)
            {
                unixName = (counter == 0) ? objectGuid : string.Format("{0}:{1:d}", objectGuid, counter);
            }
            return unixName;
        }

		/// <summary>
		/// Get the search filter for getting a computer role
		/// </summary>
		/// <param name="name">The name criteria for the search</param>
		/// <param name="isExactMatch">True: exact match, false: start-with</param>
		/// <returns>The search filter object</returns>
		[CLSCompliant(false)]
		public ISearchFilter GetComputerRoleSearchFilter(string name, bool isExactMatch)
		{
			List<ISearchFilter> searchFilters = new List<ISearchFilter>();
			searchFilters.Add(SearchFilter.EqualityMatch(OBJECT_CATEGORY, "msDS-AzScope"));
			searchFilters.Add(SearchFilter.StartsWith(ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE, "$CimsAccessZone"));
			if (!string.IsNullOrEmpty(name))
			{
				searchFilters.Add(isExactMatch ?
					SearchFilter.EqualityMatch("msDS-AzScopeName", name)
					: SearchFilter.StartsWith("msDS-AzScopeName", name));
			}
			return SearchFilter.And(searchFilters.ToArray());
		}

		/// <summary>
		/// Get a computer role instance from Active Directory
		/// </summary>
		/// <param name="entry">The representative of the entry of computer role</param>
		public ComputerRole GetComputerRole(DirectoryEntry entry)
		{
			return ComputerRole.CreateInstance(this, entry);
		}
		
		/// <summary>
		/// Get the computer roles
		/// </summary>
		/// <returns>All CompRoles that the caller can see in the forest</returns>
		public ComputerRoles GetComputerRoles()
		{
			return new ComputerRoles(new ScopeFilter(this).DisplayNameStartsWith(new string[] { "$CimsAccessZone" }));
		}

        /// <summary>
        /// Retrieves the  user object with the specified distinguished
        /// name type.
        /// </summary>
        /// <param name="user">The directory object of a user.</param>
        /// <returns>The WindowsUser object.</returns>
        public IWindowsUser GetWindowsUser(IADs user)
        {
            return new Dz.WindowsUser(this, user.ADsPath);
        }

        /// <summary>
        /// Retrieves the  user object with the specified distinguished
        /// name type.
        /// </summary>
        /// <param name="path">The ldap path to the user object.</param>
        /// <returns>The IWindowsUser object.</returns>
        public IWindowsUser GetWindowsUserByPath(string path)
        {
            return new Dz.WindowsUser(this, path);
        }

        public IComputer AddWindowsComputer(DirectoryEntry computerEntry, IHierarchicalZone zone)
        {
            IHierarchicalZone hZone = zone as IHierarchicalZone;

            // Check if computer already in zone. If so, we'll throw an exception

            using (DirectorySearcherEx searcher = new DirectorySearcherEx(zone.GetComputersContainer()))
            {
                searcher.SearchFilter = WindowsComputers.GetSearchFilterByComputer(computerEntry);
                searcher.SearchScope = SearchScope.OneLevel;
                SearchResult identifier = searcher.FindOne();
                if (identifier != null)
                {
                    string zoneName = DirectoryServices.GetCanonicalNameFromLdapPath(identifier.Path);
                    throw new MutliZonedComputerException(computerEntry.Path, string.Format("Computer {0} joined to multiple zones", zoneName));
                }
            }

            // The scp as the cmobject identifier is created here.
            string computerZonePath;
            try
            {
                const string DN_ATTRIBUTE = "distinguishedName";
                const string DNS_HOST_NAME = "dnsHostName";
                const string ZONE_CONTAINER_ATTRIBUTE = ZONE_CONTAINER_IDENTIFIER_ATTRIBUTE;
                const string KEYWORDS_ATTRIBUTE = "keywords";

                // Avoid out-dated CanonicalName
                DirectoryEntryEx.RefreshCache(computerEntry, new[] { DN_ATTRIBUTE });
                string computerName = DirectoryEntryEx.GetProperties(computerEntry, DN_ATTRIBUTE).Value.ToString();
                string cn = DirectoryServices.GetFirstDNAttribute(computerName);

                DirectoryEntry container = zone.GetComputersContainer();

                string dnsHostName = DirectoryEntryEx.GetProperties(computerEntry, DNS_HOST_NAME).Value as string;

                if (string.IsNullOrEmpty(dnsHostName))
                {
                    string domain = DirectoryServices.GetDomainNameFromDN(computerName);
                    string hostName = DirectoryServices.GetValueFromDNComponent(cn);
                    dnsHostName = string.Format("{0}.{1}", hostName, domain);

                    Trace.Information("dNSHostName is null when creating computer profile, try to resolve it from its dn, dnsHostName='{0}'", dnsHostName);
                }

                string scpName = DirectoryServices.GetCNFromName(dnsHostName);

                // A profile with the same name already in the container stops creation.
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(Session, container))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.SearchFilter = SearchFilter.EqualityMatch("name", dnsHostName);
                    if (searcher.FindOne() != null)
                    {
                        throw new ApplicationException(string.Format(Properties.Resources.ErrorCreateWindowsComputerProfileWithReason, Properties.Resources.ErrorSameNameComputerProfileOrOrphanProfileExist));
                    }
                    using (DirectoryEntry cmobject = container.Children.Add(scpName, "serviceConnectionPoint"))
                    {
                        // Creation is audited right after the first commit. The identifier and
                        // keywords are written in the second commit.
                        DirectoryEntryEx.CommitChanges(cmobject);
                        new DcAuditTrail.ComputerOperation().Success(DcAuditTrail.OpType.Create,
                            DirectoryServices.GetCanonicalNameFromLdapPath(hZone.ADsPath), DirectoryServices.GetNameFromCN(computerEntry.Name));
                        computerZonePath = cmobject.Path;

                        // In the purpose of fast searching, define a unique ID for the profile object.
                        DirectoryEntryEx.GetProperties(cmobject, ZONE_CONTAINER_ATTRIBUTE).Value = "$CimsWindowsComputerVersion1";
                        string parentLinkValue = string.Format("{0}:{1}", "parentLink",
                            CimsDataObject.GetDirectoryObjectIdentifier(computerEntry));

                        // Set os in scp as keyword
                        string osAttr = DirectoryEntryEx.GetProperties(computerEntry, "operatingSystem").Value as string;
                        // The operating system is stored as a keyword. A missing attribute leaves
                        // the value empty after the colon.
                        string operatingSystem = string.Format("{0}:{1}", "operatingSystem", osAttr);

                        DirectoryEntryEx.GetProperties(cmobject, KEYWORDS_ATTRIBUTE).Value =
                            new[] { parentLinkValue, operatingSystem };

                        DirectoryEntryEx.CommitChanges(cmobject);
                    }
                }
            }
            catch (COMException comEx)
            {
                Trace.Error(Properties.Resources.ErrorCreateWindowsComputerProfile, comEx);
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Create,
                    DirectoryServices.GetCanonicalNameFromLdapPath(hZone.ADsPath), DirectoryServices.GetNameFromCN(computerEntry.Name), comEx.Message);
                throw new ApplicationException(Properties.Resources.ErrorCreateWindowsComputerProfile, comEx);
            }
            catch (ApplicationException appEx)
            {
                Trace.Error(Properties.Resources.ErrorCreateWindowsComputerProfile, appEx);
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Create,
                    DirectoryServices.GetCanonicalNameFromLdapPath(hZone.ADsPath), DirectoryServices.GetNameFromCN(computerEntry.Name), appEx.Message);
                throw;
            }
            catch (Exception ex)
            {
                new DcAuditTrail.ComputerOperation().Failure(DcAuditTrail.OpType.Create,
                    DirectoryServices.GetCanonicalNameFromLdapPath(hZone.ADsPath), DirectoryServices.GetNameFromCN(computerEntry.Name), ex.Message);
                throw;
            }
            return new WindowsComputer(this,computerZonePath );
        }

		/// <summary>
		/// Adds a Windows computer to a zone object.
		/// </summary>
		/// <param name="computer">The computer object to be configured to be a member of the zone.</param>
		/// <param name="zone">The zone that the user would like to join.</param>
		/// <returns>profile object</returns>
		public IComputer AddWindowsComputer(IADs computer, IHierarchicalZone zone)
		{
			if (zone == null)
			{
				throw new ArgumentNullException("zone");
			}
			if (computer == null)
			{
				throw new ArgumentNullException("computer");
			}

			return AddWindowsComputer(DirectoryServices.GetDirectoryEntryNoBind(computer), zone);
		}

		public IComputer AddWindowsComputer(string computerDn, IHierarchicalZone zone)
        {
            if (zone == null)
            {
                throw new ArgumentNullException("zone");
            }
            if (string.IsNullOrEmpty(computerDn))
            {
                throw new ArgumentNullException("computerDn");
            }

            // The DN is resolved to an LDAP path through the current connection before binding.
            DirectoryEntry de = DirectoryServices.GetDirectoryEntry(DirectoryServices.GetLdapPathFromDN(GetConnection(), computerDn), UserName, Password);
            return AddWindowsComputer(de, zone);
        }
    }
}
