/*
 * Creates, opens and searches an authorization store kept in Active Directory under a zone: an
 * msDS-AzAdminManager named Authorization that holds one msDS-AzApplication named
 * SystemAuthorization, whose child containers are named after a GUID chosen at creation. Store
 * instances come only from Create or the Open overloads, which fill in the zone, a Cims on a
 * cloned session, that GUID, an objectGUID@domain reference and the version. Most later work
 * starts from GetApplicationEntry, which finds the application by objectGUID and shares results
 * per zone through CacheSession.Cache. The nested filters record criteria through chained calls
 * and query the directory only when FindAll is enumerated.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Zalmevik.SolraFen.Util.AD;
using ADServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;
using Trace = Zalmevik.SolraFen.Util.Trace;

namespace Zalmevik.SolraFen.API.Azman
{
    using Cfw = Zalmevik.Cfw.DirectoryServices;

    /// <summary>
    /// Handle on one zone's authorization store. The constructor is private, so every instance is
    /// filled in by Create or one of the Open overloads, and no member changes the fields
    /// afterwards.
    /// </summary>
    internal class Store
    {
        /// <summary>
        /// Create puts this prefix in front of the decimal version number and writes the result to
        /// the application's msDS-AzApplicationVersion; for version 2 the stored value is
        /// "$CimsDZContainerVersion2".
        /// </summary>
        internal const string DZ_VERSION_STRING_PREFIX = "$CimsDZContainerVersion";
        internal const int DZ_OLD_VERSION = 1;
        internal const int DZ_NGZ_VERSION = 2;
        /// <summary>
        /// Object class and CN name of the store object that Create adds under the zone container.
        /// The application object sits directly beneath it, so a store's DN is the parent of the
        /// application's DN.
        /// </summary>
        internal const string AZSTORE_CLASS = "msDS-AzAdminManager";
        internal const string AZSTORE_NAME = "Authorization";
        /// <summary>
        /// The store object keeps its change times here as name/value pairs in one string, read and
        /// written with Helper.ParseApplicationData and ComposeApplicationData. Assignments carry
        /// the same attribute, and AssignmentFilter.GetFilter looks there for a ptype entry.
        /// </summary>
        private const string AZSTORE_ATTRIBUTE_APPDATA = "msDS-AzApplicationData";
        /// <summary>
        /// Keys inside that application data under which UpdateTimeStamp records the last change
        /// time of assignments, roles and rights.
        /// </summary>
        private const string AZSTORE_ATTRIBUTE_ASG_TIME = "asgtime";
        private const string AZSTORE_ATTRIBUTE_ROLE_TIME = "roletime";
        private const string AZSTORE_ATTRIBUTE_RIGHT_TIME = "righttime";
        internal const string AZAPP_CLASS = "msDS-AzApplication";
        /// <summary>
        /// Create writes this value to msDS-AzApplicationName, and Open uses it as the search
        /// criterion, so an application with a different name is not found by Open's directory
        /// search.
        /// </summary>
        internal const string AZAPP_NAME = "SystemAuthorization";
        internal const string AZAPP_ATTRIBUTE_NAME = "msDS-AzApplicationName";
        internal const string AZAPP_ATTRIBUTE_VERSION = "msDS-AzApplicationVersion";
        internal const string AZAPP_ATTRIBUTE_GUID = "objectGUID";
        internal const string AZAPP_ATTRIBUTE_CN = "cn";
        internal const string AZCONTAINER_CLASS = "container";
        /// <summary>
        /// Prefixes of the four application-level container names. The full CN is the prefix plus
        /// the creation GUID text, e.g. AzTaskObjectContainer- followed by m_appId, which lets
        /// GetContainer rebuild the DN without searching.
        /// </summary>
        internal const string AZGROUP_CONTAINER_NAME_PREFIX = "AzGroupObjectContainer-";
        internal const string AZROLE_CONTAINER_NAME_PREFIX = "AzRoleObjectContainer-";
        internal const string AZTASK_CONTAINER_NAME_PREFIX = "AzTaskObjectContainer-";
        internal const string AZOP_CONTAINER_NAME_PREFIX = "AzOpObjectContainer-";

        /// <summary>
        /// Attributes requested whenever the application object is searched, so each SearchResult
        /// passed to StoreObjectCache.Get or kept in the per-zone cache carries name, version,
        /// objectGUID and cn.
        /// </summary>
        internal static string[] AZAPP_REQUIRED_ATTRIBUTES = new string[] { AZAPP_ATTRIBUTE_NAME, AZAPP_ATTRIBUTE_VERSION, AZAPP_ATTRIBUTE_GUID, AZAPP_ATTRIBUTE_CN };

        /// <summary>
        /// Zone the store belongs to. Its ADsPath gives the DN that keys every per-zone cache
        /// entry, and it also supplies the server for Open(Zone, StoreInfo).
        /// </summary>
        private Zone m_zone;
        /// <summary>
        /// Connection used for all later searches and binds. It is built from a session cloned with
        /// the server of the container or zone path, so follow-up calls go to that same server.
        /// </summary>
        private Cims m_cims;
        /// <summary>
        /// GUID generated by Create and used in the CNs of the application and its child
        /// containers. It is not the directory-assigned objectGUID, so GetContainer needs this
        /// exact value to rebuild container names.
        /// </summary>
        private Guid m_appId;
        /// <summary>
        /// Text of the form objectGUID@domain. GetApplicationEntry parses only the part before '@'
        /// as a GUID to search for the application object.
        /// </summary>
        private string m_appRef;
        private int m_version;

        /// <summary>
        /// Builds the store object, its store-level group container, the application and the
        /// application's four containers under containerEntry. Each object is committed before
        /// children are added, so every parent exists in the directory first. A failing commit
        /// throws and leaves the objects already committed in place, since nothing here removes
        /// them. The returned Store uses the directory-assigned objectGUID in its reference and the
        /// locally generated GUID for container names.
        /// </summary>
        public static Store Create(Zone zone, DirectoryEntry containerEntry, int version)
        {
            Trace.Verbose("Create DZ store for zone: {0}", containerEntry.Path);
            Store store = new Store();
            using (DirectoryEntry storeEntry = containerEntry.Children.Add(ADServices.GetCNFromName(AZSTORE_NAME), AZSTORE_CLASS))
            {
                DirectoryEntryEx.CommitChanges(storeEntry);
                // This GUID becomes the application CN and the suffix of every container name
                // below it. It is chosen locally, unlike the objectGUID the directory assigns on
                // commit.
                Guid appId = Guid.NewGuid();
                // The store-level group container takes its suffix from AZSTORE_NAME rather than
                // the GUID, giving AzGroupObjectContainer-Authorization.
                using (DirectoryEntry groupContainer = storeEntry.Children.Add(ADServices.GetCNFromName(AZGROUP_CONTAINER_NAME_PREFIX + AZSTORE_NAME), AZCONTAINER_CLASS))
                {
                    DirectoryEntryEx.CommitChanges(groupContainer);
                }
                using (DirectoryEntry appEntry = storeEntry.Children.Add(ADServices.GetCNFromName(appId.ToString()), AZAPP_CLASS))
                {
                    DirectoryEntryEx.GetProperties(appEntry, AZAPP_ATTRIBUTE_NAME).Value = AZAPP_NAME;
                    DirectoryEntryEx.GetProperties(appEntry, AZAPP_ATTRIBUTE_VERSION).Value = DZ_VERSION_STRING_PREFIX + version.ToString();
                    DirectoryEntryEx.CommitChanges(appEntry);
                    // The four application containers are named prefix plus GUID. GetContainer
                    // later finds them by rebuilding the same names, so these names must stay in
                    // step with it.
                    using (DirectoryEntry appGroupContainer = appEntry.Children.Add(ADServices.GetCNFromName(AZGROUP_CONTAINER_NAME_PREFIX + appId.ToString()), AZCONTAINER_CLASS))
                    {
                        DirectoryEntryEx.CommitChanges(appGroupContainer);
                    }
                    using (DirectoryEntry roleContainer = appEntry.Children.Add(ADServices.GetCNFromName(AZROLE_CONTAINER_NAME_PREFIX + appId.ToString()), AZCONTAINER_CLASS))
                    {
                        DirectoryEntryEx.CommitChanges(roleContainer);
                    }
                    using (DirectoryEntry taskContainer = appEntry.Children.Add(ADServices.GetCNFromName(AZTASK_CONTAINER_NAME_PREFIX + appId.ToString()), AZCONTAINER_CLASS))
                    {
                        DirectoryEntryEx.CommitChanges(taskContainer);
                    }
                    using (DirectoryEntry opContainer = appEntry.Children.Add(ADServices.GetCNFromName(AZOP_CONTAINER_NAME_PREFIX + appId.ToString()), AZCONTAINER_CLASS))
                    {
                        DirectoryEntryEx.CommitChanges(opContainer);
                    }
                    // The session is cloned for the server named in the container path, so this
                    // store talks to the same server that just received the writes.
                    string server = ADServices.GetServer(containerEntry.Path);
                    var session = zone.Cims.Session.CloneNewDefault(server);
                    store.m_zone = zone;
                    store.m_cims = new Cims(session);
                    store.m_appId = appId;
                    // appEntry.Guid is read after the commit, so it is the objectGUID the
                    // directory assigned. Together with the domain from the path it forms the
                    // reference that GetApplicationEntry later parses.
                    store.m_appRef = appEntry.Guid.ToString() + "@" + ADServices.GetDomainNameFromLdapPath(appEntry.Path);
                    store.m_version = version;
                    // Stamps all three change times on the new store object. The static overload
                    // is used with the entry already in hand, so there is no search for the
                    // application just created.
                    UpdateTimeStamp(storeEntry, TimeStampType.All);
                }
            }
            return store;
        }

        /// <summary>
        /// Finds the zone's store by looking for the SystemAuthorization application under
        /// containerEntry, first in the per-zone cache and then with a directory search. Returns
        /// null when no matching application exists or StoreObjectCache.Get yields nothing. Found
        /// and missing outcomes are both written back to the cache. A zone recorded as having no
        /// store therefore keeps returning null without a new search for as long as that cache
        /// entry lasts.
        /// </summary>
        public static Store Open(Zone zone, DirectoryEntry containerEntry)
        {
            Trace.Verbose("Open DZ store for zone: {0}", containerEntry.Path);
            Store store = null;
            bool isCached = false;
            // The zone's DN is the cache key. It is also the value the application's grandparent
            // DN must equal.
            string zoneDn = ADServices.GetDNFromLdapPath(zone.ADsPath);
            // Without a cache session every call searches the directory and nothing is remembered.
            DALRIVIK50.EffectiveCache cache = CacheSession.Cache;
            if (cache != null)
            {
                DALRIVIK50.EffectiveCache.StoreObjectCache storeCache;
                // A hit may carry a null entry, recording that an earlier search found no store.
                // isCached is then true, so the search below is skipped and null is returned.
                isCached = cache.TryGetDzStore(zoneDn, out storeCache);
                if (isCached && storeCache != null)
                {
                    string server = ADServices.GetServer(containerEntry.Path);
                    var session = zone.Cims.Session.CloneNewDefault(server);
                    store = new Store();
                    store.m_zone = zone;
                    store.m_cims = new Cims(session);
                    store.m_appId = storeCache.AppId;
                    store.m_appRef = storeCache.AppRef;
                    store.m_version = storeCache.Version;
                }
            }
            if (!isCached)
            {
                // The searcher is rooted at containerEntry and matches applications by category
                // and name. Applications with the same name deeper in the tree are dropped by the
                // DN check in the loop.
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(containerEntry))
                {
                    searcher.SearchFilter = SearchFilter.And(new ISearchFilter[] { SearchFilter.EqualityMatch("objectCategory", AZAPP_CLASS), SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_NAME, AZAPP_NAME) });
                    searcher.PropertiesToLoad.AddRange(AZAPP_REQUIRED_ATTRIBUTES);
                    DALRIVIK50.EffectiveCache.StoreObjectCache storeCache = null;
                    SearchResult appResult = null;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // Only an application exactly two levels below the zone counts:
                            // application, then its store object, then the zone. For
                            // CN=A,CN=Authorization,<zoneDn> the parent of the parent is <zoneDn>,
                            // so it matches; an application deeper in the tree does not. The
                            // comparison ignores case.
                            if (string.Equals(ADServices.GetParentDN(ADServices.GetParentDN(ADServices.GetDNFromLdapPath(result.Path))), zoneDn, StringComparison.OrdinalIgnoreCase))
                            {
                                appResult = result;
                                break;
                            }
                        }
                    }
                    if (appResult != null)
                    {
                        // StoreObjectCache.Get turns the search result into the id, reference and
                        // version. When it returns null the store stays null, and that null is
                        // still cached below.
                        storeCache = DALRIVIK50.EffectiveCache.StoreObjectCache.Get(appResult);
                        if (storeCache != null)
                        {
                            string server = ADServices.GetServer(containerEntry.Path);
                            var session = zone.Cims.Session.CloneNewDefault(server);
                            store = new Store();
                            store.m_zone = zone;
                            store.m_cims = new Cims(session);
                            store.m_appId = storeCache.AppId;
                            store.m_appRef = storeCache.AppRef;
                            store.m_version = storeCache.Version;
                        }
                    }
                    else
                    {
                        Trace.Verbose("Cannot found DZ application object");
                    }
                    // The outcome is stored even when storeCache is null. That is what later makes
                    // the cached-miss path at the top return null.
                    if (cache != null)
                    {
                        cache.SetDzStore(zoneDn, storeCache);
                    }
                }
            }
            return store;
        }

        /// <summary>
        /// Builds a Store purely from StoreInfo values without touching the directory. The server
        /// comes from the zone's own path rather than from a store container.
        /// </summary>
        internal static Store Open(Zone zone, EffectiveUsers.StoreInfo storeInfo)
        {
            string server = ADServices.GetServer(zone.ADsPath);
            var session = zone.Cims.Session.CloneNewDefault(server);
            return new Store() { m_zone = zone, m_cims = new Cims(session), m_appId = storeInfo.AppId, m_appRef = storeInfo.AppRef, m_version = storeInfo.Version };
        }

        private Store()
        {
        }

        public Zone Zone
        {
            get { return m_zone; }
        }

        public Cims Cims
        {
            get { return m_cims; }
        }

        public int Version
        {
            get { return m_version; }
        }

        /// <summary>
        /// Returns the store of the parent zone when the zone is hierarchical and has a parent, and
        /// null otherwise. An ApplicationException from the parent zone's GetDzStore is logged and
        /// turned into null, so a caller cannot tell a failed lookup from a root zone.
        /// AssignmentFilter.Cache and OperationFilter.Cache walk this property upward to list every
        /// store in the hierarchy.
        /// </summary>
        public Store Parent
        {
            get
            {
                Store parentStore = null;
                if (m_zone.IsHierarchical)
                {
                    IHierarchicalZone parentZone = ((IHierarchicalZone)m_zone).Parent;
                    if (parentZone != null)
                    {
                        try
                        {
                            parentStore = ((Zone)parentZone).GetDzStore(false);
                        }
                        catch (ApplicationException ex)
                        {
                            Trace.Warning("Failed to get parent store", ex);
                        }
                    }
                }
                return parentStore;
            }
        }

        /// <summary>
        /// The Create* and Get*Filter members are thin factories over Scope, Role, RoleAssignment
        /// and Operation. The Create* methods log their arguments and pass this store along with
        /// them.
        /// </summary>
        public Scope CreateScope(string name, string version)
        {
            Trace.Verbose("Create scope, name: {0}", name);
            return Scope.Create(this, name, version);
        }

        public ScopeFilter GetScopeFilter()
        {
            return new ScopeFilter(this);
        }

        public Role CreateRole(string name)
        {
            Trace.Verbose("Create role, name: {0}", name);
            return Role.Create(this, name);
        }

        public RoleFilter GetRoleFilter()
        {
            return new RoleFilter(this);
        }

        public RoleAssignment CreateAssignment(Scope scope, Role role, string trustee, TrusteeType type)
        {
            // The trace guards against a null scope or role before reading Name. The arguments
            // themselves go on unchanged to RoleAssignment.Create.
            Trace.Verbose("Create role asignment, scope: {0}, role: {1}, trustee: {2}", scope == null ? "null" : scope.Name, role == null ? "null" : role.Name, trustee);
            return RoleAssignment.Create(this, scope, role, trustee, false, false, type);
        }

        public AssignmentFilter GetAssignmentFilter()
        {
            return new AssignmentFilter(this);
        }

        public Operation CreateOperation(string name, int operationId)
        {
            Trace.Verbose("Create operation, name: {0}, operation ID: {1}", name, operationId);
            return Operation.Create(this, name, operationId);
        }

        /// <summary>
        /// Returns the application object's search result, or null when it cannot be found. A
        /// per-zone cache entry, including a cached null, is used without searching. Otherwise the
        /// GUID in m_appRef is looked up on a DC, and the result, found or not, is stored in the
        /// cache. GetDistinguishedName, GetStoreEntry, GetContainer, UpdateTimeStamp and the
        /// filters all start from this call.
        /// </summary>
        internal SearchResult GetApplicationEntry()
        {
            SearchResult appResult = null;
            bool isCached = false;
            DALRIVIK50.EffectiveCache cache = CacheSession.Cache;
            if (cache != null)
            {
                string zoneDn = ADServices.GetDNFromLdapPath(m_zone.ADsPath);
                isCached = cache.TryGetAzApplication(zoneDn, out appResult);
            }
            if (!isCached)
            {
                // Only the objectGUID half of the reference is used; the domain after '@' is
                // ignored and the search goes to m_cims.Server. A reference whose first part is
                // not a GUID makes the Guid constructor throw.
                string[] parts = m_appRef.Split(new char[] { '@' });
                Guid appGuid = new Guid(parts[0]);
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                {
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    // Guid.ToByteArray yields the byte order in which the directory stores
                    // objectGUID, so an equality match on the raw bytes finds the object.
                    searcher.SearchFilter = SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_GUID, appGuid.ToByteArray());
                    searcher.PropertiesToLoad.AddRange(AZAPP_REQUIRED_ATTRIBUTES);
                    appResult = searcher.FindOne();
                    if (cache != null)
                    {
                        string zoneDn = ADServices.GetDNFromLdapPath(m_zone.ADsPath);
                        cache.SetAzApplication(zoneDn, appResult);
                    }
                }
            }
            return appResult;
        }

        /// <summary>
        /// Returns the DN of the application object, not of the msDS-AzAdminManager above it. It
        /// throws ObjectNotFoundException when the application is missing. The filter caches key
        /// their store maps on this DN because the role, task and scope DNs they look up end with
        /// it.
        /// </summary>
        internal string GetDistinguishedName()
        {
            SearchResult appResult = GetApplicationEntry();
            if (appResult == null)
            {
                throw new ObjectNotFoundException<Store>(this);
            }
            return ADServices.GetDNFromLdapPath(appResult.Path);
        }

        /// <summary>
        /// Binds the msDS-AzAdminManager object, the parent of the application, with the store's
        /// credentials. Returns null when the application is missing. The caller owns the entry and
        /// must dispose it.
        /// </summary>
        internal DirectoryEntry GetStoreEntry()
        {
            SearchResult appResult = GetApplicationEntry();
            DirectoryEntry storeEntry = null;
            if (appResult != null)
            {
                storeEntry = ADServices.GetDirectoryEntry(ADServices.GetLdapPathFromDN(this.Cims.Server, ADServices.GetParentDN(appResult.Path)), this.Cims.UserName, this.Cims.Password);
            }
            return storeEntry;
        }

        /// <summary>
        /// Binds the application child container whose CN is prefix plus m_appId, e.g.
        /// AzRoleObjectContainer-&lt;m_appId&gt;, under the application's DN. It throws
        /// ObjectNotFoundException when the application is missing. When the container cannot be
        /// bound it returns null if createNew is false, and otherwise creates and commits the
        /// container. The caller owns the returned entry.
        /// </summary>
        internal DirectoryEntry GetContainer(string prefix, bool createNew)
        {
            SearchResult appResult = GetApplicationEntry();
            if (appResult == null)
            {
                throw new ObjectNotFoundException<Store>(this);
            }
            // The DN is built from the same naming rule Create uses rather than found by a search,
            // so a store whose m_appId differs from the creation GUID will not find its
            // containers.
            string containerDn = ADServices.GetCNFromName(prefix + m_appId.ToString()) + "," + ADServices.GetDNFromLdapPath(appResult.Path);
            // A null entry here is treated as a missing container.
            DirectoryEntry container = ADServices.GetDirectoryEntry(ADServices.GetLdapPathFromDN(m_cims.Server, containerDn), m_cims.UserName, m_cims.Password);
            if (container == null & createNew)
            {
                using (DirectoryEntry appEntry = appResult.GetDirectoryEntry())
                {
                    container = appEntry.Children.Add(ADServices.GetCNFromName(prefix + m_appId.ToString()), AZCONTAINER_CLASS);
                    DirectoryEntryEx.CommitChanges(container);
                }
            }
            return container;
        }

        /// <summary>
        /// Locates the store object as the parent of the application and stamps the flagged change
        /// times on it. Unlike GetStoreEntry, it logs a warning and throws ObjectNotFoundException
        /// when either the application or the store object cannot be bound.
        /// </summary>
        internal void UpdateTimeStamp(TimeStampType type)
        {
            SearchResult appResult = GetApplicationEntry();
            if (appResult == null)
            {
                Trace.Warning("UpdateTimeStamp: Failed to get application object: {0}", ADServices.GetDNFromLdapPath(m_zone.ADsPath));
                throw new ObjectNotFoundException<Store>(this);
            }
            // The store object's path is derived from the parent of the application's path and
            // bound on the Cims server.
            string storePath = ADServices.GetLdapPathFromDN(this.Cims.Server, ADServices.GetParentDN(appResult.Path));
            using (DirectoryEntry storeEntry = ADServices.GetDirectoryEntry(storePath, this.Cims.UserName, this.Cims.Password))
            {
                if (storeEntry == null)
                {
                    Trace.Warning("UpdateTimeStamp: Failed to get msDS-AzAdminManager object: {0}", storePath);
                    throw new ObjectNotFoundException<Store>(this);
                }
                UpdateTimeStamp(storeEntry, type);
            }
        }

        /// <summary>
        /// Read-modify-write of the store's application data. Existing pairs are parsed into a
        /// case-insensitive dictionary, the flagged keys get the current time, every other pair is
        /// written back unchanged, and one commit saves the result.
        /// </summary>
        private static void UpdateTimeStamp(DirectoryEntry storeEntry, TimeStampType type)
        {
            Dictionary<string, string> appData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            PropertyValueCollection appDataValues = DirectoryEntryEx.GetProperties(storeEntry, AZSTORE_ATTRIBUTE_APPDATA);
            Helper.ParseApplicationData(appData, appDataValues.Value as string);
            // ToFileTimeUtc gives a Windows file time, a count of 100-nanosecond ticks in UTC,
            // written here as a decimal string. Every key set in this call gets the same value.
            string now = DateTime.Now.ToFileTimeUtc().ToString();
            // Each flag is tested on its own. Role | Assignment (value 5) sets roletime and
            // asgtime and leaves righttime as it was; All (7) sets all three.
            if ((type & TimeStampType.Role) == TimeStampType.Role)
            {
                appData[AZSTORE_ATTRIBUTE_ROLE_TIME] = now;
            }
            if ((type & TimeStampType.Right) == TimeStampType.Right)
            {
                appData[AZSTORE_ATTRIBUTE_RIGHT_TIME] = now;
            }
            if ((type & TimeStampType.Assignment) == TimeStampType.Assignment)
            {
                appData[AZSTORE_ATTRIBUTE_ASG_TIME] = now;
            }
            string composed = Helper.ComposeApplicationData(appData);
            // An empty composition clears the attribute only if it held a value, so an attribute
            // that was never set is left alone before the commit.
            if (string.IsNullOrEmpty(composed))
            {
                if (appDataValues.Value != null)
                {
                    appDataValues.Clear();
                }
            }
            else
            {
                appDataValues.Value = composed;
            }
            DirectoryEntryEx.CommitChanges(storeEntry);
        }

        /// <summary>
        /// Finds msDS-AzScope objects in one of three modes chosen by GetSearcher. A key searches
        /// across the key's domain; a filter with only a Cims searches the global catalog; a
        /// store-based filter searches one level below the store's application. Setters return the
        /// same instance so they can be chained, and nothing is searched until FindAll is
        /// enumerated.
        /// </summary>
        public class ScopeFilter
        {
            private Cims m_cims;
            private Store m_store;
            private string m_name;
            private string[] m_displayNames;
            private string m_idDomain;
            /// <summary>
            /// Guid.Empty means no key was given; GetSearcher tests this to decide whether to
            /// search by key.
            /// </summary>
            private Guid m_idGuid = Guid.Empty;

            /// <summary>
            /// With only a Cims, results are opened through Scope.Open(Cims, ...) rather than
            /// against a store.
            /// </summary>
            public ScopeFilter(Cims cims)
            {
                m_cims = cims;
            }

            public ScopeFilter(Store store)
            {
                m_store = store;
            }

            /// <summary>
            /// Setting a store also changes the search mode: without a key, the search becomes one
            /// level under that store's application.
            /// </summary>
            public ScopeFilter InStore(Store store)
            {
                m_store = store;
                return this;
            }

            public ScopeFilter NameEquals(string name)
            {
                m_name = name;
                return this;
            }

            /// <summary>
            /// Parses a key of the form &lt;guid&gt;@&lt;domain&gt;, splitting at the first '@'
            /// only so the domain part is kept whole. Empty keys, keys without '@', and a first
            /// part that is not a GUID all raise ArgumentException. FormatException and
            /// OverflowException from the Guid constructor are mapped to it.
            /// </summary>
            public ScopeFilter KeyEquals(string key)
            {
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Scope id cannot be null or empty");
                }
                string[] parts = key.Split(new char[] { '@' }, 2);
                if (parts.Length != 2)
                {
                    throw new ArgumentException("Scope ID");
                }
                try
                {
                    m_idGuid = new Guid(parts[0]);
                }
                catch (FormatException)
                {
                    throw new ArgumentException("Invalid scope ID");
                }
                catch (OverflowException)
                {
                    throw new ArgumentException("Invalid scope ID");
                }
                m_idDomain = parts[1];
                return this;
            }

            /// <summary>
            /// Replaces any earlier list. Null or empty entries are ignored when the filter is
            /// built, and several names are ORed.
            /// </summary>
            public ScopeFilter DisplayNameStartsWith(params string[] displayNames)
            {
                m_displayNames = displayNames;
                return this;
            }

            /// <summary>
            /// Lazy: the searcher is built and the search run on the first MoveNext. The using
            /// blocks release the searcher and results when enumeration ends or the enumerator is
            /// disposed. Each result is opened against the store when there is one, otherwise
            /// against the Cims. Results that cannot be opened are skipped.
            /// </summary>
            public IEnumerable<Scope> FindAll()
            {
                using (DirectorySearcherEx searcher = GetSearcher())
                {
                    SearchResultCollection results = null;
                    try
                    {
                        results = searcher.FindAll();
                    }
                    catch (NoGcException)
                    {
                        // NoGcException from the first attempt switches this searcher to a DC and
                        // repeats the same query once; any failure of the retry propagates.
                        Trace.Information("ScopeFilter.FindAll: no GC, search DC instead");
                        searcher.Target = DirectorySearcherEx.TargetType.DC;
                        results = searcher.FindAll();
                    }
                    using (results)
                    {
                        foreach (SearchResult result in results)
                        {
                            Scope scope = null;
                            if (m_store != null)
                            {
                                scope = Scope.Open(m_store, result);
                            }
                            else if (m_cims != null)
                            {
                                // Results from the global catalog have gc: paths. They are
                                // converted to an LDAP path and re-bound with
                                // Scope.REQUIRED_ATTRIBUTES before opening. A failed bind is
                                // logged and the result skipped.
                                if (result.Path.StartsWith("gc:", StringComparison.OrdinalIgnoreCase))
                                {
                                    string ldapPath = m_cims.GcToLdap(result.Path);
                                    DirectoryEntry scopeEntry = ADServices.GetDirectoryEntry(ldapPath, m_cims.UserName, m_cims.Password, Scope.REQUIRED_ATTRIBUTES);
                                    if (scopeEntry == null)
                                    {
                                        Trace.Warning("Failed to get scope object {0}", ldapPath);
                                    }
                                    else
                                    {
                                        scope = Scope.Open(m_cims, scopeEntry);
                                    }
                                }
                                else
                                {
                                    scope = Scope.Open(m_cims, result);
                                }
                            }
                            if (scope != null)
                            {
                                Trace.Verbose("ScopeFilter.FindAll: created scope for {0}", ADServices.GetDNFromLdapPath(result.Path));
                                yield return scope;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the first scope, or null when there is none. Leaving the foreach early
            /// disposes the iterator, which releases the searcher and results.
            /// </summary>
            public Scope FindOne()
            {
                Scope found = null;
                foreach (Scope scope in FindAll())
                {
                    found = scope;
                    break;
                }
                return found;
            }

            /// <summary>
            /// A key takes precedence over every other criterion. The key search matches objectGUID
            /// only, so names and display names set on the filter are ignored in that case. Without
            /// a key, a filter with no store searches the GC subtree from m_cims.Server. A
            /// store-based filter searches one level under the application and throws
            /// ObjectNotFoundException when that application is missing.
            /// </summary>
            private DirectorySearcherEx GetSearcher()
            {
                DirectorySearcherEx searcher;
                // A key search uses m_cims, or the store's connection when the filter was built
                // from a store.
                if (m_idGuid != Guid.Empty && !string.IsNullOrEmpty(m_idDomain))
                {
                    Cims cims = m_cims != null ? m_cims : m_store.Cims;
                    // The key's domain part is the searcher's target, so the search runs in that
                    // domain with the chosen credentials.
                    searcher = new DirectorySearcherEx(m_idDomain, cims.UserName, cims.Password);
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_GUID, m_idGuid.ToByteArray());
                    searcher.PropertiesToLoad.AddRange(Scope.REQUIRED_ATTRIBUTES);
                }
                else if (m_store == null)
                {
                    searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password);
                    searcher.Target = DirectorySearcherEx.TargetType.GC;
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = GetFilter();
                    searcher.PropertiesToLoad.AddRange(Scope.REQUIRED_ATTRIBUTES);
                }
                else
                {
                    SearchResult appResult = m_store.GetApplicationEntry();
                    if (appResult == null)
                    {
                        throw new ObjectNotFoundException<Store>(m_store);
                    }
                    searcher = new DirectorySearcherEx(appResult.GetDirectoryEntry());
                    // OneLevel returns only msDS-AzScope objects directly under the application
                    // object.
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.SearchFilter = GetFilter();
                    searcher.PropertiesToLoad.AddRange(Scope.REQUIRED_ATTRIBUTES);
                }
                return searcher;
            }

            /// <summary>
            /// The objectCategory term is always present; the exact name and the display-name
            /// prefixes are added when given. For name "web" and display names {"A", "", "B"} the
            /// result is And(category, msDS-AzScopeName=web, Or(displayName starts with A,
            /// displayName starts with B)). A single usable prefix is added without the Or, and no
            /// usable prefix adds nothing.
            /// </summary>
            private ISearchFilter GetFilter()
            {
                List<ISearchFilter> filters = new List<ISearchFilter>();
                filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzScope"));
                if (!string.IsNullOrEmpty(m_name))
                {
                    filters.Add(SearchFilter.EqualityMatch("msDS-AzScopeName", m_name));
                }
                if (m_displayNames != null && m_displayNames.Length != 0)
                {
                    List<ISearchFilter> displayNameFilters = new List<ISearchFilter>();
                    foreach (string displayName in m_displayNames)
                    {
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            displayNameFilters.Add(SearchFilter.StartsWith("displayName", displayName));
                        }
                    }
                    if (displayNameFilters.Count == 1)
                    {
                        filters.Add(displayNameFilters[0]);
                    }
                    else if (displayNameFilters.Count > 1)
                    {
                        filters.Add(SearchFilter.Or(displayNameFilters.ToArray()));
                    }
                }
                return SearchFilter.And(filters.ToArray());
            }
        }

        /// <summary>
        /// Finds roles, which are stored as msDS-AzTask objects with msDS-AzTaskIsRoleDefinition
        /// set to TRUE directly in the store's task container. Criteria are chained, then FindAll
        /// or FindOne runs a one-level search.
        /// </summary>
        public class RoleFilter
        {
            private Store m_store;
            private string m_name;
            /// <summary>
            /// Null means built-in status is not filtered. True selects the fixed list of built-in
            /// role names, and false excludes it.
            /// </summary>
            private bool? m_isBuiltIn;
            private Guid m_id = Guid.Empty;

            public RoleFilter(Store store)
            {
                m_store = store;
            }

            public RoleFilter NameEquals(string name)
            {
                m_name = name;
                return this;
            }

            public RoleFilter IsBuiltIn()
            {
                m_isBuiltIn = true;
                return this;
            }

            public RoleFilter ExcludeBuiltIn()
            {
                m_isBuiltIn = false;
                return this;
            }

            /// <summary>
            /// An id takes precedence over NameEquals; when it is set, GetFilter drops the name
            /// term.
            /// </summary>
            public RoleFilter ExplicitlyToRoleId(Guid id)
            {
                m_id = id;
                return this;
            }

            /// <summary>
            /// Lazy like the other filters: the task container is bound on the first MoveNext, and
            /// ObjectNotFoundException from GetContainer surfaces there when the application is
            /// missing. A missing container ends the sequence with no roles. Results that Role.Open
            /// rejects are skipped.
            /// </summary>
            public IEnumerable<Role> FindAll()
            {
                using (DirectoryEntry taskContainerEntry = m_store.GetContainer(AZTASK_CONTAINER_NAME_PREFIX, false))
                {
                    if (taskContainerEntry == null)
                    {
                        yield break;
                    }
                    using (DirectorySearcherEx searcher = new DirectorySearcherEx(taskContainerEntry))
                    {
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = GetFilter();
                        searcher.PropertiesToLoad.AddRange(Role.REQUIRED_ATTRIBUTES);
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (SearchResult result in results)
                            {
                                Role role = Role.Open(m_store, result);
                                if (role != null)
                                {
                                    yield return role;
                                }
                            }
                        }
                    }
                }
            }

            public Role FindOne()
            {
                Role found = null;
                foreach (Role role in FindAll())
                {
                    found = role;
                    break;
                }
                return found;
            }

            /// <summary>
            /// Builds the category, role-definition and identity terms. The identity is the
            /// objectGUID bytes when an id was given, otherwise an exact cn match on the name,
            /// otherwise nothing.
            /// </summary>
            private ISearchFilter GetFilter()
            {
                List<ISearchFilter> filters = new List<ISearchFilter>();
                filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzTask"));
                filters.Add(SearchFilter.EqualityMatch("msDS-AzTaskIsRoleDefinition", "TRUE"));
                if (m_id != Guid.Empty)
                {
                    filters.Add(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_GUID, m_id.ToByteArray()));
                }
                else if (!string.IsNullOrEmpty(m_name))
                {
                    filters.Add(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, m_name));
                }
                // GetObjectName turns each of the ten fixed labels into the cn it is compared
                // with. This happens only when built-in status is filtered.
                if (m_isBuiltIn.HasValue)
                {
                    string unixLogin = Dz.Role.GetObjectName("UNIX Login");
                    string listed = Dz.Role.GetObjectName("listed");
                    string noAudit = Dz.Role.GetObjectName("no audit");
                    string auditRequired = Dz.Role.GetObjectName("audit required");
                    string rescue = Dz.Role.GetObjectName("Rescue - always permit login");
                    string scp = Dz.Role.GetObjectName("scp");
                    string sftp = Dz.Role.GetObjectName("sftp");
                    string winscp = Dz.Role.GetObjectName("winscp");
                    string windowsLogin = Dz.Role.GetObjectName("Windows Login");
                    string requireMfa = Dz.Role.GetObjectName("require MFA for login");
                    // Selecting built-ins adds one Or of the ten cn equalities. Excluding them
                    // adds ten separate Not terms, which the outer And turns into a match only
                    // when the cn equals none of them.
                    if (m_isBuiltIn.Value)
                    {
                        filters.Add(SearchFilter.Or(new ISearchFilter[]
                        {
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, unixLogin),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, listed),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, noAudit),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, auditRequired),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, rescue),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, scp),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, sftp),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, winscp),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, windowsLogin),
                            SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, requireMfa)
                        }));
                    }
                    else
                    {
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, unixLogin)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, listed)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, noAudit)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, auditRequired)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, rescue)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, scp)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, sftp)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, winscp)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, windowsLogin)));
                        filters.Add(SearchFilter.Not(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_CN, requireMfa)));
                    }
                }
                return SearchFilter.And(filters.ToArray());
            }
        }

        /// <summary>
        /// Finds msDS-AzRole objects, opened as role assignments. The search runs either inside one
        /// store, optionally narrowed to global assignments or to one scope, or across a whole
        /// domain when the filter is built from a Cims alone. FindAll picks a search root, builds
        /// the LDAP filter and opens each result, resolving its role, scope and trustee. It can
        /// also keep only assignments that cover a given user directly or through a group.
        /// </summary>
        public class AssignmentFilter
        {
            /// <summary>
            /// Null for filters made by CreateInstance; FindAll and GetSearchRoot then take the
            /// domain-wide path.
            /// </summary>
            private readonly Store m_store;
            private Cims m_cims;
            private bool m_isGlobalOnly;
            private Role m_role;
            private Scope m_scope;
            private string m_explicitUserDn;
            private string m_explicitGroupDn;
            private string m_explicitDn;
            private string m_targetDn;
            private string m_localAccount;
            /// <summary>
            /// Trustee types ORed together in the filter. The Explicitly* setters replace the list
            /// with their own types, while AssignedToPrincipal and AssignedToPrincipals append.
            /// </summary>
            private List<TrusteeType> m_trusteeTypes = new List<TrusteeType>();
            private Guid m_id = Guid.Empty;

            /// <summary>
            /// A store-based filter searches with the store's own connection.
            /// </summary>
            public AssignmentFilter(Store store)
            {
                m_store = store;
                m_cims = m_store.Cims;
            }

            private AssignmentFilter()
            {
            }

            public static AssignmentFilter CreateInstance(Cims cims)
            {
                return new AssignmentFilter() { m_cims = cims };
            }

            /// <summary>
            /// If the session holds a credential for the domain, a new Cims is built from it.
            /// Otherwise the given Cims is cloned with the domain as its default server. Either
            /// way, the filter then searches that domain's DC root.
            /// </summary>
            public static AssignmentFilter CreateInstance(Cims cims, string domain)
            {
                AssignmentFilter filter = new AssignmentFilter();
                var credential = cims.Session.GetCredential(domain);
                Cims domainCims = credential != null ? new Cims(credential.ToConnection(domain), cims, cims.Session.IsEnableOfflineCache, cims.Gc != null) : cims.CloneWithNewDefaultServer(domain);
                filter.m_cims = domainCims;
                return filter;
            }

            public AssignmentFilter GlobalOnly()
            {
                m_isGlobalOnly = true;
                return this;
            }

            public AssignmentFilter InScope(Scope scope)
            {
                m_scope = scope;
                return this;
            }

            public AssignmentFilter AssignedToRole(Role role)
            {
                m_role = role;
                return this;
            }

            public AssignmentFilter AssignedToPrincipal(TrusteeType trusteeType)
            {
                m_trusteeTypes.Add(trusteeType);
                return this;
            }

            public AssignmentFilter AssignedToPrincipals(params TrusteeType[] trusteeTypes)
            {
                return AssignedToPrincipals((ICollection<TrusteeType>)trusteeTypes);
            }

            public AssignmentFilter AssignedToPrincipals(ICollection<TrusteeType> trusteeTypes)
            {
                m_trusteeTypes.AddRange(trusteeTypes);
                return this;
            }

            /// <summary>
            /// Sets the trustee DN and makes TrusteeType.Unknown the only type. Unknown maps to no
            /// type code, so it contributes no term to the type Or in GetFilter. When several
            /// explicit DNs are set, this one takes precedence over the user and group DNs.
            /// </summary>
            public AssignmentFilter ExplicitlyAssignedToPrincipal(string trusteeDn)
            {
                m_explicitDn = trusteeDn;
                m_trusteeTypes.Clear();
                m_trusteeTypes.Add(TrusteeType.Unknown);
                return this;
            }

            /// <summary>
            /// Explicit user and group DNs are kept in separate fields. GetFilter uses the user DN
            /// before the group DN when no general trustee DN is set.
            /// </summary>
            public AssignmentFilter ExplicitlyAssignedToUser(string userDn)
            {
                m_explicitUserDn = userDn;
                m_trusteeTypes.Clear();
                m_trusteeTypes.Add(TrusteeType.User);
                return this;
            }

            public AssignmentFilter ExplicitlyAssignedToGroup(string groupDn)
            {
                m_explicitGroupDn = groupDn;
                m_trusteeTypes.Clear();
                m_trusteeTypes.Add(TrusteeType.Group);
                return this;
            }

            /// <summary>
            /// Unlike the explicit setters, this adds nothing to the LDAP filter. FindAll checks
            /// each result afterwards and also accepts assignments to groups that contain the user.
            /// It takes effect only for store-based filters.
            /// </summary>
            public AssignmentFilter AssignedToUser(string targetDn)
            {
                m_targetDn = targetDn;
                return this;
            }

            /// <summary>
            /// An assignment id takes precedence over every trustee and local-account criterion in
            /// GetFilter.
            /// </summary>
            public AssignmentFilter ExplicitlyToRoleAssignmentId(Guid id)
            {
                m_id = id;
                return this;
            }

            /// <summary>
            /// Covers the four local user and group types at once, replacing any earlier type list.
            /// </summary>
            public AssignmentFilter ExplicitlyAssignedToLocalAccount(string account)
            {
                return ExplicitlyAssignedToLocalAccount(new TrusteeType[] { TrusteeType.LocalGroup, TrusteeType.LocalUser, TrusteeType.LocalWindowsGroup, TrusteeType.LocalWindowsUser }, account);
            }

            public AssignmentFilter ExplicitlyAssignedToLocalAccount(TrusteeType[] trusteeTypes, string account)
            {
                m_trusteeTypes.Clear();
                m_trusteeTypes.AddRange(trusteeTypes);
                m_localAccount = account;
                return this;
            }

            /// <summary>
            /// Lazy search over the assignments under the root chosen by GetSearchRoot; no root
            /// means an empty sequence. A store-based filter opens results through a
            /// per-enumeration Cache and, when a target user is set, keeps only those IsAssigned
            /// accepts. A Cims-only filter rebuilds store, scope and role for each result from the
            /// directory. The finally block disposes the root entry, searcher, results and target
            /// object, so the root returned by GetSearchRoot is owned here.
            /// </summary>
            public IEnumerable<RoleAssignment> FindAll()
            {
                DirectoryEntry searchRootEntry = GetSearchRoot();
                if (searchRootEntry != null)
                {
                    DirectorySearcherEx searcher = null;
                    SearchResultCollection results = null;
                    Cfw.DirectoryObject targetObj = null;
                    try
                    {
                        searcher = new DirectorySearcherEx(searchRootEntry);
                        // Global-only and scope searches start at a role container and look one
                        // level down. Store and domain roots are searched through the whole
                        // subtree.
                        searcher.SearchScope = m_isGlobalOnly || m_scope != null ? SearchScope.OneLevel : SearchScope.Subtree;
                        searcher.PropertiesToLoad.AddRange(RoleAssignment.REQUIRED_ATTRIBUTES);
                        bool stopSearch;
                        // GetFilter sets stopSearch when an explicit trustee from another forest
                        // has no foreignSecurityPrincipal here, since no assignment can then
                        // reference it. The sequence ends before any search runs.
                        searcher.SearchFilter = GetFilter(out stopSearch);
                        if (stopSearch)
                        {
                            yield break;
                        }
                        results = searcher.FindAll();
                        if (m_store != null)
                        {
                            // One Cache serves every result of this enumeration, so each role DN
                            // and each scope grandparent is opened at most once.
                            Cache cache = new Cache(m_store);
                            if (!string.IsNullOrEmpty(m_targetDn))
                            {
                                // The forest of m_cims.Server is connected with the filter's
                                // credentials to look up the target. A missing target throws
                                // ApplicationException during enumeration.
                                Cfw.ActiveDirectory.ADForest forest = Zalmevik.SolraFen.API.Cims.GetADForest(m_cims.Server);
                                forest.Connect(m_cims.UserName, m_cims.Password);
                                targetObj = forest.GetDirectoryObject(Cfw.DistinguishedName.Get(m_targetDn));
                                if (targetObj == null)
                                {
                                    throw new ApplicationException(string.Format("Cannot find trustee: {0}", m_targetDn));
                                }
                                string fspDn = null;
                                // A target from another forest is referenced in this domain
                                // through a foreignSecurityPrincipal. That principal is found by
                                // the target's SID, and IsAssigned accepts either DN.
                                if (!forest.Equals(targetObj.DirectoryService))
                                {
                                    SecurityIdentifier sid = (SecurityIdentifier)targetObj.Properties[Cfw.AttributeType.ObjectSid];
                                    fspDn = GetForeignSecurityPrincipalDnBySid(sid.ToString());
                                }
                                foreach (SearchResult result in results)
                                {
                                    if (IsAssigned(forest, targetObj, fspDn, result))
                                    {
                                        RoleAssignment assignment = CreateRoleAssignment(cache, result);
                                        if (assignment != null)
                                        {
                                            yield return assignment;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (SearchResult result in results)
                                {
                                    RoleAssignment assignment = CreateRoleAssignment(cache, result);
                                    if (assignment != null)
                                    {
                                        yield return assignment;
                                    }
                                }
                            }
                        }
                        else if (m_cims != null)
                        {
                            // Without a store, results can come from different zones, so store,
                            // scope, role and trustee are all worked out for each result.
                            foreach (SearchResult result in results)
                            {
                                Store store = null;
                                Scope scope = null;
                                Role role = null;
                                string trusteeDn = null;
                                bool isRoleOrphan = false;
                                // Starts as orphaned and is cleared only when the trustee is
                                // resolved. An assignment without objectGUID keeps these defaults
                                // along with a null store, scope and role.
                                bool isTrusteeOrphan = true;
                                GetAzmanDataFromAssignment(m_cims, result, ref store, ref scope, ref role, ref trusteeDn, ref isRoleOrphan, ref isTrusteeOrphan);
                                RoleAssignment assignment = RoleAssignment.Open(store, role, scope, trusteeDn, result, isRoleOrphan, isTrusteeOrphan);
                                if (assignment != null)
                                {
                                    yield return assignment;
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (searchRootEntry != null)
                        {
                            searchRootEntry.Dispose();
                        }
                        if (searcher != null)
                        {
                            searcher.Dispose();
                        }
                        if (results != null)
                        {
                            results.Dispose();
                        }
                        if (targetObj != null)
                        {
                            targetObj.Dispose();
                        }
                    }
                }
            }

            /// <summary>
            /// Rebuilds an assignment's context from the directory when only a Cims is known. The
            /// scope candidate is the assignment's grandparent. Its ancestors are walked up to the
            /// first whose displayName starts with "$CimsZoneVersion", and that zone's store is
            /// opened. The first member becomes the trustee DN, replaced by the resolved object
            /// when it is a foreignSecurityPrincipal. The role is opened from the store chain;
            /// otherwise it is marked orphaned and opened through the Cims. Nothing is set when the
            /// result has no objectGUID.
            /// </summary>
            private static void GetAzmanDataFromAssignment(Cims cims, SearchResult result, ref Store store, ref Scope scope, ref Role role, ref string trusteeDn, ref bool isRoleOrphan, ref bool isTrusteeOrphan)
            {
                if (result.Properties.Contains(AZAPP_ATTRIBUTE_GUID))
                {
                    DirectoryEntry assignmentEntry = null;
                    DirectoryEntry scopeEntry = null;
                    try
                    {
                        assignmentEntry = result.GetDirectoryEntry();
                        DirectoryEntryEx.RefreshCache(assignmentEntry, RoleAssignment.REQUIRED_ATTRIBUTES);
                        string server = ADServices.GetServer(assignmentEntry.Path);
                        // Goes from the assignment to its role container, then to the scope or
                        // application. For CN=X,CN=AzRoleObjectContainer-<id>,<scopeDn> the parent
                        // of the parent is <scopeDn>.
                        string scopeDn = ADServices.GetParentDN(ADServices.GetParentDN(ADServices.GetDNFromLdapPath(result.Path)));
                        scopeEntry = ADServices.GetDirectoryEntry(ADServices.GetLdapPathFromDN(server, scopeDn), cims.UserName, cims.Password);
                        DirectoryEntryEx.RefreshCache(scopeEntry, Scope.REQUIRED_ATTRIBUTES);
                        store = null;
                        // If no ancestor carries the zone marker, store stays null. The Cache
                        // built from it below then finds no store for the role, which makes the
                        // role an orphan.
                        for (DirectoryEntry parent = scopeEntry.Parent; parent != null; parent = parent.Parent)
                        {
                            DirectoryEntryEx.RefreshCache(parent, Zalmevik.SolraFen.API.Zone.REQUIRED_ATTRIBUTES);
                            string displayName = (string)DirectoryEntryEx.GetProperties(parent, "displayName").Value;
                            if (displayName != null && displayName.StartsWith("$CimsZoneVersion"))
                            {
                                Zone zone = cims.GetZone(parent);
                                store = Store.Open(zone, parent);
                                break;
                            }
                        }
                        // The grandparent is opened as a scope only when it is an msDS-AzScope; an
                        // application grandparent leaves scope null.
                        if (DirectoryEntryEx.GetProperties(scopeEntry, "objectClass").Contains("msDS-AzScope"))
                        {
                            scope = Scope.Open(store, scopeEntry);
                        }
                        PropertyValueCollection members = DirectoryEntryEx.GetProperties(assignmentEntry, "msDS-MembersForAzRole");
                        // Only the first member value is used as the trustee.
                        trusteeDn = members.Count > 0 ? (string)members[0] : null;
                        string resolvedDn;
                        // On failure the trustee DN stays as read. isTrusteeOrphan still receives
                        // whatever TryResolveForeignSecurityPrincipal decided.
                        if (!string.IsNullOrEmpty(trusteeDn) && TryResolveForeignSecurityPrincipal(cims, trusteeDn, out resolvedDn, out isTrusteeOrphan))
                        {
                            trusteeDn = resolvedDn;
                        }
                        string roleDn = (string)DirectoryEntryEx.GetProperties(assignmentEntry, "msDS-TasksForAzRole").Value;
                        role = null;
                        if (!string.IsNullOrEmpty(roleDn))
                        {
                            // A new Cache is built for each result, so stores and roles are not
                            // shared between results in this path. A role outside the store chain
                            // is opened through the Cims and flagged as orphaned; if that also
                            // fails, the role stays null.
                            Cache cache = new Cache(store);
                            Store roleStore = cache.GetStore(roleDn);
                            if (roleStore != null && (role = Role.Open(roleStore, roleDn)) != null)
                            {
                                cache.Roles.Add(roleDn, role);
                            }
                            else
                            {
                                isRoleOrphan = true;
                                try
                                {
                                    role = Role.Open(cims, roleDn);
                                }
                                catch (ApplicationException)
                                {
                                    Trace.Warning("Cannot get orphaned role: {0}", roleDn);
                                }
                                Trace.Warning("Orphan role assignment (role not in zone hierarchy): {0}\n\tRole: {1}", result.Path, roleDn);
                            }
                        }
                        else
                        {
                            isRoleOrphan = true;
                            Trace.Warning("Orphan role assignment (missing role): {0}", assignmentEntry.Path);
                        }
                    }
                    finally
                    {
                        if (assignmentEntry != null)
                        {
                            assignmentEntry.Dispose();
                        }
                        if (scopeEntry != null)
                        {
                            scopeEntry.Dispose();
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the first match, or null when there is none. Leaving the loop early disposes
            /// the iterator, whose finally block releases the directory objects.
            /// </summary>
            public RoleAssignment FindOne()
            {
                RoleAssignment found = null;
                foreach (RoleAssignment assignment in FindAll())
                {
                    found = assignment;
                    break;
                }
                return found;
            }

            /// <summary>
            /// Chooses where assignments are searched. A global-only store search starts at the
            /// store's role container, and a store search with a scope starts at that scope's role
            /// container. A store search alone starts at the application object, and a Cims-only
            /// search starts at the domain root of m_cims.Server. Global-only combined with a
            /// scope, or a role container that cannot be bound, yields null, so FindAll returns
            /// nothing. The caller owns the entry.
            /// </summary>
            private DirectoryEntry GetSearchRoot()
            {
                DirectoryEntry searchRoot = null;
                if (!m_isGlobalOnly || m_scope == null)
                {
                    if (m_isGlobalOnly && m_store != null)
                    {
                        searchRoot = m_store.GetContainer(AZROLE_CONTAINER_NAME_PREFIX, false);
                    }
                    else if (m_scope != null && m_store != null)
                    {
                        searchRoot = m_scope.GetContainer(AZROLE_CONTAINER_NAME_PREFIX, false);
                    }
                    else if (m_store != null)
                    {
                        SearchResult appResult = m_store.GetApplicationEntry();
                        if (appResult == null)
                        {
                            throw new ObjectNotFoundException<Store>(m_store);
                        }
                        searchRoot = appResult.GetDirectoryEntry();
                    }
                    else if (m_cims != null)
                    {
                        // Without a store, a scope or global-only request cannot be answered from
                        // the domain root, so it is rejected with InvalidOperationException.
                        if (m_scope != null || m_store != null || m_isGlobalOnly)
                        {
                            Trace.Error("Invalid role assignment search criteria, either search for a scope or the whole domain.");
                            throw new InvalidOperationException(Properties.Resources.InvalidRoleAsgSearchFilter);
                        }
                        searchRoot = ADServices.GetDCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password);
                    }
                    else
                    {
                        // No store and no Cims leaves the root null. The error is only traced, and
                        // FindAll returns an empty sequence.
                        Trace.Error("Undefined search root for azman assignment filter.");
                    }
                }
                return searchRoot;
            }

            /// <summary>
            /// Builds And(category, role, trustee types, identity). The role term matches the
            /// role's DN in msDS-TasksForAzRole and throws ObjectNotFoundException when the role
            /// cannot be found. The identity term, in order of precedence, is the assignment
            /// objectGUID, an explicit trustee DN (or its foreignSecurityPrincipal DN across
            /// forests), or a local account matched against displayName.
            /// </summary>
            private ISearchFilter GetFilter(out bool stopSearch)
            {
                stopSearch = false;
                List<ISearchFilter> filters = new List<ISearchFilter>();
                filters.Add(SearchFilter.EqualityMatch("objectCategory", "msDS-AzRole"));
                if (m_role != null)
                {
                    SearchResult roleResult = m_role.GetRoleEntry();
                    if (roleResult == null)
                    {
                        throw new ObjectNotFoundException<Role>(m_role);
                    }
                    filters.Add(SearchFilter.EqualityMatch("msDS-TasksForAzRole", ADServices.GetDNFromLdapPath(roleResult.Path)));
                }
                // Each trustee type maps to a ptype code kept in the assignment's application
                // data. For User and Group, the Or gets msDS-AzApplicationData contains "ptype=u"
                // and contains "ptype=g". Types without a code add nothing.
                List<ISearchFilter> typeFilters = new List<ISearchFilter>();
                foreach (TrusteeType trusteeType in m_trusteeTypes)
                {
                    string typeCode;
                    switch (trusteeType)
                    {
                        case TrusteeType.User:
                            typeCode = "u";
                            break;
                        case TrusteeType.Group:
                            typeCode = "g";
                            break;
                        case TrusteeType.LocalUser:
                            typeCode = "#";
                            break;
                        case TrusteeType.LocalGroup:
                            typeCode = "%";
                            break;
                        case TrusteeType.AllADUsers:
                            typeCode = "a";
                            break;
                        case TrusteeType.AllUnixUser:
                            typeCode = "x";
                            break;
                        case TrusteeType.LocalWindowsUser:
                            typeCode = "$";
                            break;
                        case TrusteeType.LocalWindowsGroup:
                            typeCode = ":";
                            break;
                        case TrusteeType.AllWindowsUsers:
                            typeCode = "w";
                            break;
                        default:
                            typeCode = string.Empty;
                            break;
                    }
                    if (!string.IsNullOrEmpty(typeCode))
                    {
                        string typeData = string.Format("{0}={1}", "ptype", typeCode);
                        // A substring match, since ptype is one pair among others inside the same
                        // attribute value.
                        typeFilters.Add(SearchFilter.Contains(AZSTORE_ATTRIBUTE_APPDATA, typeData));
                    }
                }
                filters.Add(SearchFilter.Or(typeFilters.ToArray()));
                if (m_id != Guid.Empty)
                {
                    filters.Add(SearchFilter.EqualityMatch(AZAPP_ATTRIBUTE_GUID, m_id.ToByteArray()));
                }
                else if (!string.IsNullOrEmpty(m_explicitUserDn) || !string.IsNullOrEmpty(m_explicitGroupDn) || !string.IsNullOrEmpty(m_explicitDn))
                {
                    // The general trustee DN takes precedence over the user DN, which takes
                    // precedence over the group DN.
                    string trusteeDn = !string.IsNullOrEmpty(m_explicitDn) ? m_explicitDn : !string.IsNullOrEmpty(m_explicitUserDn) ? m_explicitUserDn : m_explicitGroupDn;
                    // A trustee from the same forest is matched by its own DN. For another forest
                    // the member is the local foreignSecurityPrincipal, so that DN is matched
                    // instead.
                    if (IsSameForest(trusteeDn))
                    {
                        filters.Add(SearchFilter.EqualityMatch("msDS-MembersForAzRole", trusteeDn));
                    }
                    else
                    {
                        string fspDn = GetForeignSecurityPrincipalDn(trusteeDn);
                        if (fspDn == null)
                        {
                            // With no foreignSecurityPrincipal, nothing here can reference the
                            // trustee, so the search is skipped.
                            stopSearch = true;
                        }
                        else
                        {
                            filters.Add(SearchFilter.EqualityMatch("msDS-MembersForAzRole", fspDn));
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(m_localAccount))
                {
                    // Local accounts are matched by the assignment's displayName.
                    filters.Add(SearchFilter.EqualityMatch("displayName", m_localAccount));
                }
                return SearchFilter.And(filters.ToArray());
            }

            /// <summary>
            /// Accepts an assignment whose first member is the target DN or, across forests, the
            /// target's foreignSecurityPrincipal DN; both are compared ignoring case. Otherwise,
            /// when the assignment's ptype is "g", the member is bound in the forest and checked
            /// for group membership of the target. A non-operational server during that check is
            /// logged and counts as not assigned.
            /// </summary>
            private bool IsAssigned(Cfw.ActiveDirectory.ADForest forest, Cfw.DirectoryObject targetObj, string targetFspDn, SearchResult result)
            {
                bool isAssigned = false;
                ResultPropertyValueCollection memberValues = DirectoryEntryEx.GetProperties(result, "msDS-MembersForAzRole");
                string memberDn = memberValues != null && memberValues.Count > 0 ? (string)memberValues[0] : null;
                if (m_targetDn.Equals(memberDn, StringComparison.OrdinalIgnoreCase) || targetFspDn != null && targetFspDn.Equals(memberDn, StringComparison.OrdinalIgnoreCase))
                {
                    isAssigned = true;
                }
                else if (memberDn != null)
                {
                    // This dictionary uses default case-sensitive keys, so only a key spelled
                    // exactly "ptype" with the value "g" triggers the membership check.
                    Dictionary<string, string> appData = new Dictionary<string, string>();
                    ResultPropertyValueCollection appDataValues = DirectoryEntryEx.GetProperties(result, AZSTORE_ATTRIBUTE_APPDATA);
                    if (appDataValues != null && appDataValues.Count > 0)
                    {
                        Helper.ParseApplicationData(appData, (string)appDataValues[0]);
                    }
                    if (appData.ContainsKey("ptype") && appData["ptype"] == "g")
                    {
                        try
                        {
                            using (Cfw.DirectoryObject groupObj = forest.GetDirectoryObject(Cfw.DistinguishedName.Get(memberDn)))
                            {
                                if (groupObj != null && groupObj.ClassType == Cfw.ClassType.Group)
                                {
                                    isAssigned = Cfw.Group.HasMember(groupObj, targetObj);
                                }
                            }
                        }
                        catch (Cfw.ServerNotOperationalException ex)
                        {
                            Trace.Warning(string.Format("Failed to check if '{0}' is member of '{1}'.", targetObj.DN.ToString(), memberDn), ex);
                        }
                    }
                }
                return isAssigned;
            }

            /// <summary>
            /// Turns one search result into a RoleAssignment for a store-based search, or returns
            /// null when the result is skipped. The role is the filter's role, else a cached or
            /// newly opened role from the store chain, else an orphan opened through the Cims. The
            /// scope is the filter's scope, or the result's grandparent when that is an
            /// msDS-AzScope, and null for global assignments. A result is skipped when its
            /// grandparent is missing or of another class, or when a non-empty trustee cannot be
            /// resolved.
            /// </summary>
            private RoleAssignment CreateRoleAssignment(Cache cache, SearchResult result)
            {
                RoleAssignment assignment = null;
                bool skip = false;
                Role role = m_role;
                bool isRoleOrphan = false;
                if (role == null)
                {
                    string roleDn = null;
                    ResultPropertyValueCollection roleValues = DirectoryEntryEx.GetProperties(result, "msDS-TasksForAzRole");
                    if (roleValues != null && roleValues.Count > 0)
                    {
                        roleDn = roleValues[0] as string;
                    }
                    if (!string.IsNullOrEmpty(roleDn))
                    {
                        if (cache.Roles.ContainsKey(roleDn))
                        {
                            role = cache.Roles[roleDn];
                        }
                        else
                        {
                            // A role's DN ends with the application DN of the store that owns it.
                            // A DN below no store in this zone's parent chain gives null, and the
                            // role is treated as orphaned.
                            Store roleStore = cache.GetStore(roleDn);
                            if (roleStore != null)
                            {
                                try
                                {
                                    if ((role = Role.Open(roleStore, roleDn)) != null)
                                    {
                                        cache.Roles.Add(roleDn, role);
                                    }
                                }
                                catch (ApplicationException)
                                {
                                    // If Role.Open throws inside the chain, the role is also
                                    // marked orphaned and left null.
                                    isRoleOrphan = true;
                                    Trace.Warning("Orphan role assignment (failed to get role): {0}. Role DN: {1}", result.Path, roleDn);
                                }
                            }
                            else
                            {
                                isRoleOrphan = true;
                                try
                                {
                                    role = Role.Open(m_cims, roleDn);
                                }
                                catch (ApplicationException)
                                {
                                    Trace.Warning("Cannot get orphaned role: {0}", roleDn);
                                }
                                Trace.Warning("Orphan role assignment (role not in zone hierarchy): {0}\n\tRole: {1}", result.Path, roleDn);
                            }
                        }
                    }
                    else
                    {
                        isRoleOrphan = true;
                        Trace.Warning("Orphan role assignment (missing role): {0}", result.Path);
                    }
                }
                Scope scope = null;
                // Global-only searches leave the scope null without looking at the grandparent.
                if (!m_isGlobalOnly)
                {
                    if (m_scope != null)
                    {
                        scope = m_scope;
                    }
                    else
                    {
                        // The assignment's grandparent is the scope or application above its role
                        // container. Cache keys are these DNs, compared ignoring case.
                        string grandParentDn = ADServices.GetParentDN(ADServices.GetParentDN(ADServices.GetDNFromLdapPath(result.Path)));
                        if (cache.Scopes.ContainsKey(grandParentDn))
                        {
                            scope = cache.Scopes[grandParentDn];
                        }
                        else
                        {
                            // objectClass is added to the scope attributes because the class
                            // decides below whether the grandparent is a scope.
                            List<string> attributes = new List<string>(Scope.REQUIRED_ATTRIBUTES.Length + 1);
                            attributes.AddRange(Scope.REQUIRED_ATTRIBUTES);
                            attributes.Add("objectClass");
                            using (DirectoryEntry grandParentEntry = ADServices.GetDirectoryEntry(ADServices.GetLdapPathFromDN(m_cims.Server, grandParentDn), m_cims.UserName, m_cims.Password, attributes.ToArray()))
                            {
                                if (grandParentEntry != null)
                                {
                                    bool isUnknownClass = true;
                                    StringBuilder classNames = new StringBuilder();
                                    // Walks the class values. msDS-AzScope opens and caches the
                                    // scope; the application class means a store-level assignment
                                    // with a null scope; other class names are collected for the
                                    // warning. Only scopes are cached, so a store-level
                                    // grandparent is bound again for each of its assignments.
                                    foreach (string className in DirectoryEntryEx.GetProperties(grandParentEntry, "objectClass"))
                                    {
                                        if ("msDS-AzScope".Equals(className, StringComparison.OrdinalIgnoreCase))
                                        {
                                            isUnknownClass = false;
                                            scope = Scope.Open(m_store, grandParentEntry);
                                            cache.Scopes.Add(grandParentDn, scope);
                                            break;
                                        }
                                        if (AZAPP_CLASS.Equals(className, StringComparison.OrdinalIgnoreCase))
                                        {
                                            isUnknownClass = false;
                                            break;
                                        }
                                        if (classNames.Length > 0)
                                        {
                                            classNames.Append(',');
                                        }
                                        classNames.Append(className);
                                    }
                                    if (isUnknownClass)
                                    {
                                        skip = true;
                                        Trace.Warning("unknown assignment's grand parent class: {0}", classNames.ToString());
                                    }
                                }
                                else
                                {
                                    skip = true;
                                    Trace.Warning("Cannot found assignment's grand parent object: {0}", grandParentDn);
                                }
                            }
                        }
                    }
                }
                string trusteeDn = null;
                ResultPropertyValueCollection members = DirectoryEntryEx.GetProperties(result, "msDS-MembersForAzRole");
                if (members != null && members.Count > 0)
                {
                    trusteeDn = members[0] as string;
                }
                // An empty trustee is kept with the orphan flag set, and the assignment is still
                // returned. A non-empty trustee that cannot be resolved causes the result to be
                // skipped.
                bool isTrusteeOrphan = true;
                if (string.IsNullOrEmpty(trusteeDn))
                {
                    Trace.Warning("Maybe Orphan role assignment (missing trustee): {0}", result.Path);
                }
                else
                {
                    string resolvedDn;
                    if (TryResolveForeignSecurityPrincipal(m_cims, trusteeDn, out resolvedDn, out isTrusteeOrphan))
                    {
                        trusteeDn = resolvedDn;
                    }
                    else
                    {
                        skip = true;
                    }
                }
                if (!skip)
                {
                    assignment = RoleAssignment.Open(m_store, role, scope, trusteeDn, result, isRoleOrphan, isTrusteeOrphan);
                }
                return assignment;
            }

            /// <summary>
            /// Compares the source domain, taken from the zone path or else from the Cims' DC root,
            /// with the domain of the target DN. Domains equal ignoring case count as the same
            /// forest without any lookups. Otherwise each domain's forest root is read from its
            /// RootDSE rootDomainNamingContext over an anonymous bind, reusing and filling the
            /// per-domain cache, and the two roots are compared ignoring case. A COMException
            /// becomes an ApplicationException.
            /// </summary>
            private bool IsSameForest(string targetDn)
            {
                bool isSameForest = true;
                string sourceDomain = null;
                if (m_store != null)
                {
                    sourceDomain = ADServices.GetDomainNameFromDN(m_store.Zone.ADsPath);
                }
                else if (m_cims != null)
                {
                    // Without a store, the source domain comes from the domain root served by the
                    // Cims server.
                    sourceDomain = ADServices.GetDomainNameFromLdapPath(ADServices.GetDCDirectoryEntry(m_cims.Server, m_cims.UserName, m_cims.Password).Path);
                }
                string targetDomain = ADServices.GetDomainNameFromDN(targetDn);
                Trace.Information(string.Format("AssignmentFilter.IsSameForest() compare domain [{0}] vs [{1}]", sourceDomain, targetDomain));
                if (string.Compare(sourceDomain, targetDomain, true) != 0)
                {
                    string sourceForest = null;
                    string targetForest = null;
                    bool hasSourceForest = false;
                    bool hasTargetForest = false;
                    DALRIVIK50.EffectiveCache cache = CacheSession.Cache;
                    if (cache != null)
                    {
                        hasSourceForest = cache.TryGetForestByDomain(sourceDomain, out sourceForest);
                        hasTargetForest = cache.TryGetForestByDomain(targetDomain, out targetForest);
                    }
                    if (!hasSourceForest || !hasTargetForest)
                    {
                        DirectoryEntry ldapRoot = null;
                        DirectoryEntry sourceRootDse = null;
                        DirectoryEntry targetRootDse = null;
                        try
                        {
                            // "LDAP:" is the ADSI namespace object. Its OpenDSObject binds a
                            // domain's RootDSE by name with null credentials and anonymous
                            // authentication.
                            ldapRoot = new DirectoryEntry("LDAP:");
                            if (!hasSourceForest)
                            {
                                sourceRootDse = (DirectoryEntry)ldapRoot.Invoke("OpenDSObject", new object[] { string.Format("LDAP://{0}/RootDSE", sourceDomain), null, null, AuthenticationTypes.Anonymous });
                                // rootDomainNamingContext is the DN of the forest root domain.
                                // Turning it into a domain name gives two domains of one forest
                                // the same value.
                                sourceForest = ADServices.GetDomainNameFromDN((string)sourceRootDse.Properties["rootDomainNamingContext"].Value);
                                if (cache != null)
                                {
                                    cache.SetForestByDomain(sourceDomain, sourceForest);
                                }
                            }
                            if (!hasTargetForest)
                            {
                                targetRootDse = (DirectoryEntry)ldapRoot.Invoke("OpenDSObject", new object[] { string.Format("LDAP://{0}/RootDSE", targetDomain), null, null, AuthenticationTypes.Anonymous });
                                targetForest = ADServices.GetDomainNameFromDN((string)targetRootDse.Properties["rootDomainNamingContext"].Value);
                                if (cache != null)
                                {
                                    cache.SetForestByDomain(targetDomain, targetForest);
                                }
                            }
                        }
                        catch (COMException ex)
                        {
                            Trace.Error(string.Format("AssignmentFilter.IsSameForest(): failed to get root domains, error code: 0x{0:X}\r\n\tdomains: [{1}] vs [{2}]", ex.ErrorCode, sourceDomain, targetDomain), ex);
                            throw new ApplicationException("Failed to check the forest membership", ex);
                        }
                        finally
                        {
                            if (ldapRoot != null)
                            {
                                ldapRoot.Dispose();
                            }
                            if (sourceRootDse != null)
                            {
                                sourceRootDse.Dispose();
                            }
                            if (targetRootDse != null)
                            {
                                targetRootDse.Dispose();
                            }
                        }
                    }
                    isSameForest = string.Compare(sourceForest, targetForest, true) == 0;
                }
                return isSameForest;
            }

            /// <summary>
            /// Reads the target's objectSid from a DC of the target's own domain, using that
            /// domain's connection. It then looks up the matching foreignSecurityPrincipal in this
            /// filter's domain. A target that cannot be bound throws ApplicationException; a target
            /// without a SID gives null.
            /// </summary>
            private string GetForeignSecurityPrincipalDn(string targetDn)
            {
                string fspDn = null;
                string domain = ADServices.GetDomainNameFromDN(targetDn);
                string server = m_cims.GetDcOnDomain(domain);
                Connection connection = m_cims.GetConnection(domain);
                using (DirectoryEntry targetEntry = ADServices.GetDirectoryEntry(ADServices.GetLdapPathFromDN(server, targetDn), connection.UserName, connection.Password, new string[] { "objectSid" }))
                {
                    if (targetEntry == null)
                    {
                        throw new ApplicationException(string.Format("Failed to get object {0}", ADServices.GetCanonicalNameFromDN(targetDn)));
                    }
                    byte[] sid = DirectoryEntryEx.GetProperties(targetEntry, "objectSid").Value as byte[];
                    if (sid != null)
                    {
                        fspDn = GetForeignSecurityPrincipalDnBySid(ADServices.GetStringSid(sid));
                    }
                }
                return fspDn;
            }

            /// <summary>
            /// Searches a DC of m_cims.Server for a foreignSecurityPrincipal with this SID in
            /// binary form and returns its DN, or null if none matches.
            /// </summary>
            private string GetForeignSecurityPrincipalDnBySid(string sid)
            {
                string fspDn = null;
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_cims.Server, m_cims.UserName, m_cims.Password))
                {
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = SearchFilter.And(new ISearchFilter[] { SearchFilter.EqualityMatch("objectSid", ADServices.GetBinarySid(sid)), SearchFilter.EqualityMatch("objectClass", "foreignSecurityPrincipal") });
                    SearchResult result = searcher.FindOne();
                    if (result != null)
                    {
                        fspDn = ADServices.GetDNFromLdapPath(result.Path);
                    }
                }
                return fspDn;
            }

            /// <summary>
            /// Decides whether an assignment's trustee DN is usable and which DN to report. The
            /// answer comes from the cached resolution for this DN if there is one, otherwise from
            /// the trustee cache, otherwise from binding the DN on a DC of its own domain. A plain
            /// object resolves to itself and is not orphaned, while a foreignSecurityPrincipal is
            /// resolved by SID to the real object. Missing objects, classes or SIDs give false with
            /// a null DN. The final answer, failures included, is written to the resolution cache.
            /// </summary>
            private static bool TryResolveForeignSecurityPrincipal(Cims cims, string dn, out string resolvedDn, out bool isTrusteeOrphaned)
            {
                bool resolved = false;
                resolvedDn = dn;
                // Defaults are unresolved, the DN unchanged and orphaned; each branch below
                // changes only what it establishes.
                isTrusteeOrphaned = true;
                bool isCached = false;
                DALRIVIK50.EffectiveCache cache = CacheSession.Cache;
                if (cache != null)
                {
                    bool cachedResolved, cachedOrphaned;
                    string cachedDn;
                    isCached = cache.TryResolveFsp(dn, out cachedDn, out cachedOrphaned, out cachedResolved);
                    if (isCached)
                    {
                        resolved = cachedResolved;
                        resolvedDn = cachedDn;
                        isTrusteeOrphaned = cachedOrphaned;
                    }
                }
                if (!isCached)
                {
                    bool hasTrustee = false;
                    if (cache != null)
                    {
                        DALRIVIK50.EffectiveCache.AdObject trustee;
                        hasTrustee = cache.TryGetTrustee(dn, out trustee);
                        if (hasTrustee)
                        {
                            // A cached null trustee records an earlier failed bind, so the lookup
                            // fails again without going to the directory.
                            if (trustee == null)
                            {
                                resolvedDn = null;
                                Trace.Warning("Failed to get assignment's trustee: {0}", dn);
                            }
                            else
                            {
                                isTrusteeOrphaned = false;
                                resolved = true;
                            }
                        }
                    }
                    if (!hasTrustee)
                    {
                        using (DirectoryEntry trusteeEntry = ADServices.GetDirectoryEntry(ADServices.GetLdapPathFromDN(cims.GetDcOnDomain(ADServices.GetDomainNameFromDN(dn)), dn), cims.UserName, cims.Password, Dz.RoleAssignmentBase.TrusteeRequiredAttributes))
                        {
                            if (trusteeEntry == null)
                            {
                                resolvedDn = null;
                                Trace.Warning("Failed to get assignment's trustee: {0}", dn);
                                if (cache != null)
                                {
                                    // Caching null makes later lookups for this DN take the failed
                                    // path at once.
                                    cache.SetTrustee(dn, (DirectoryEntry)null);
                                }
                            }
                            else
                            {
                                PropertyValueCollection objectClasses = DirectoryEntryEx.GetProperties(trusteeEntry, "objectClass");
                                if (objectClasses == null || objectClasses.Count <= 0)
                                {
                                    resolvedDn = null;
                                    Trace.Warning("Failed to get assignment trustee's object class: {0}", dn);
                                }
                                else if (objectClasses.Contains("foreignSecurityPrincipal"))
                                {
                                    PropertyValueCollection sidValues = DirectoryEntryEx.GetProperties(trusteeEntry, "objectSid");
                                    if (sidValues == null || sidValues.Count <= 0)
                                    {
                                        resolvedDn = null;
                                        Trace.Warning("Failed to get assignment trustee's SID: {0}", dn);
                                    }
                                    else
                                    {
                                        string sid = ADServices.GetStringSid((byte[])sidValues[0]);
                                        if (cache != null)
                                        {
                                            // With a cache present, the SID is resolved only
                                            // through the cache, not through a directory search.
                                            DALRIVIK50.EffectiveCache.AdObject foreignObject = cache.GetObjectBySid(sid);
                                            if (foreignObject == null)
                                            {
                                                resolvedDn = null;
                                                Trace.Warning("Failed to find foreign trustee by SID: {0}", dn);
                                            }
                                            else
                                            {
                                                resolvedDn = foreignObject.Dn;
                                                isTrusteeOrphaned = false;
                                                resolved = true;
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                SearchResult foreignResult = cims.SearchBySid(sid, Dz.RoleAssignmentBase.TrusteeRequiredAttributes);
                                                if (foreignResult == null)
                                                {
                                                    resolvedDn = null;
                                                    Trace.Warning("Failed to find foreign trustee by SID: {0}", dn);
                                                }
                                                else
                                                {
                                                    resolvedDn = ADServices.GetDNFromLdapPath(foreignResult.Path);
                                                    isTrusteeOrphaned = false;
                                                    resolved = true;
                                                }
                                            }
                                            catch (ApplicationException ex)
                                            {
                                                // When the foreign side cannot be reached, the
                                                // original DN is kept and reported as resolved while
                                                // the orphan flag stays true. CreateRoleAssignment
                                                // therefore keeps the assignment instead of skipping
                                                // it.
                                                Trace.Warning("Foreign server is inaccessible to find trustee by SID: {0}\n{1}", dn, ex);
                                                resolvedDn = dn;
                                                resolved = true;
                                            }
                                            catch (COMException ex)
                                            {
                                                Trace.Warning("Foreign server is inaccessible to find trustee by SID: {0}\n{1}", dn, ex);
                                                resolvedDn = dn;
                                                resolved = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A trustee that is not a foreignSecurityPrincipal is usable
                                    // as it is.
                                    isTrusteeOrphaned = false;
                                    resolved = true;
                                    if (cache != null)
                                    {
                                        cache.SetTrustee(dn, trusteeEntry);
                                    }
                                }
                            }
                        }
                    }
                    if (cache != null)
                    {
                        cache.SetResolveFsp(dn, resolvedDn, isTrusteeOrphaned, resolved);
                    }
                }
                return resolved;
            }

            /// <summary>
            /// Per-enumeration memo for one store-based search. It holds role and scope objects
            /// keyed by DN, ignoring case, and a map from application DN to store that covers this
            /// store and its ancestors. GetStore picks the store whose application DN is a suffix
            /// of the given DN. For example, CN=R,CN=AzTaskObjectContainer-&lt;id&gt;,&lt;appDn&gt;
            /// maps to the store with &lt;appDn&gt;.
            /// </summary>
            private class Cache
            {
                private Store m_store;
                private Dictionary<string, Store> m_stores = new Dictionary<string, Store>(StringComparer.OrdinalIgnoreCase);
                public readonly Dictionary<string, Role> Roles = new Dictionary<string, Role>(StringComparer.OrdinalIgnoreCase);
                public readonly Dictionary<string, Scope> Scopes = new Dictionary<string, Scope>(StringComparer.OrdinalIgnoreCase);

                public Cache(Store store)
                {
                    m_store = store;
                }

                public Store GetStore(string dn)
                {
                    Store found = null;
                    // The map is filled on first use. If it stays empty, as with a null store,
                    // each call finds nothing and tries to fill it again.
                    if (m_stores.Count == 0)
                    {
                        PopulateStoreDn();
                    }
                    // The first suffix match in dictionary enumeration order is returned.
                    foreach (KeyValuePair<string, Store> entry in m_stores)
                    {
                        if (dn.EndsWith(entry.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            found = entry.Value;
                            break;
                        }
                    }
                    return found;
                }

                /// <summary>
                /// Adds each store from this one up through Parent under its application DN. It
                /// stops at the top or at a DN already seen, which ends the walk on a cyclic
                /// hierarchy. GetDistinguishedName throws when a store's application is missing.
                /// </summary>
                private void PopulateStoreDn()
                {
                    Store store = m_store;
                    while (store != null)
                    {
                        string storeDn = store.GetDistinguishedName();
                        if (m_stores.ContainsKey(storeDn))
                        {
                            Trace.Warning("cyclic zone hierarchy found, store: {0}", storeDn);
                            store = null;
                        }
                        else
                        {
                            m_stores.Add(storeDn, store);
                            store = store.Parent;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Base for operation searches. Subclasses supply FindAll; Name and Role hold criteria for
        /// them; FindOne returns the first result or null. The protected Cache maps DNs to stores
        /// the same way AssignmentFilter's does.
        /// </summary>
        public abstract class OperationFilter
        {
            protected Store m_store;

            public abstract IEnumerable<Operation> FindAll();

            protected OperationFilter(Store store)
            {
                m_store = store;
            }

            /// <summary>
            /// Criteria here are plain properties, set directly rather than through chained calls.
            /// </summary>
            public string Name { get; set; }

            public Role Role { get; set; }

            public Operation FindOne()
            {
                Operation found = null;
                foreach (Operation operation in FindAll())
                {
                    found = operation;
                    break;
                }
                return found;
            }

            /// <summary>
            /// Same suffix-matching store map as AssignmentFilter.Cache, without the role and scope
            /// maps.
            /// </summary>
            protected class Cache
            {
                private Store m_store;
                private Dictionary<string, Store> m_stores = new Dictionary<string, Store>(StringComparer.OrdinalIgnoreCase);

                public Cache(Store store)
                {
                    m_store = store;
                }

                public Store GetStore(string dn)
                {
                    Store found = null;
                    if (m_stores.Count == 0)
                    {
                        PopulateStoreDn();
                    }
                    foreach (KeyValuePair<string, Store> entry in m_stores)
                    {
                        if (dn.EndsWith(entry.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            found = entry.Value;
                            break;
                        }
                    }
                    return found;
                }

                /// <summary>
                /// Walks the parent chain from m_store, stopping at the top or at a repeated DN.
                /// </summary>
                private void PopulateStoreDn()
                {
                    Store store = m_store;
                    while (store != null)
                    {
                        string storeDn = store.GetDistinguishedName();
                        if (m_stores.ContainsKey(storeDn))
                        {
                            Trace.Warning("cyclic zone hierarchy found, store: {0}", storeDn);
                            store = null;
                        }
                        else
                        {
                            m_stores.Add(storeDn, store);
                            store = store.Parent;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bit flags, combined with |, that select which change times UpdateTimeStamp sets. All
        /// equals 1 | 2 | 4.
        /// </summary>
        [Flags]
        public enum TimeStampType : int
        {
            Role = 1,
            Right = 2,
            Assignment = 4,
            All = 7,
        }
    }
}
