/*
 * Builds one zone's node in the effective-user tree by reading that zone's user, local user and
 * local group profiles, its managed computers and its authorization-store rights, roles, computer
 * scopes, computer roles and role assignments from the directory. Profile and computer readers are
 * lazy iterators: they build LDAP filters from Zone.Schema, search containers under the zone DN,
 * and yield info objects as results arrive, while registering resolved AD users and computers in
 * the searcher's shared InternalCache. CacheDzObjects fills the node's dictionaries and lists, and
 * the assignment and lookup methods read only those collections. GetActiveAssignments,
 * GetRightFromZonePath and GetRoleFromZonePath walk from this node up through Parent, so inherited
 * data appears only for ancestors that were cached too. Clear removes this zone's entries from the
 * shared cache and empties the node's collections.
 */
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using Trace = Zalmevik.SolraFen.Util.Trace;
using Log = Zalmevik.Cfw.Log;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    internal class ZoneTreeNode : TreeNode
    {
        #region Dz Operation ID
        /// <summary>
        /// Inclusive lower and upper bounds of the two operation-ID ranges that CacheRights accepts
        /// when Searcher.InternalIsWindows is false. Each MIN/MAX pair becomes one
        /// GreaterOrEqual/LessOrEqual clause, and the two clauses are ORed.
        /// </summary>
        private const Int32 MIN_PAM_SSH_OPERATION_ID = 33554432;
        private const Int32 MAX_PAM_SSH_OPERATION_ID = 50331647;
        private const Int32 MIN_CMD_OPERATION_ID = 83886080;
        private const Int32 MAX_CMD_OPERATION_ID = 100663295;
        /// <summary>
        /// Exact operation IDs that CacheRights accepts, as an OR of three equality matches, when
        /// Searcher.InternalIsWindows is true.
        /// </summary>
        private const Int32 NETWORKACCESS_OPERATION_ID = 134217728;        
        private const Int32 WINDOWSAPPLICATION_OPERATION_ID = 117440512;
        private const Int32 WINDOWSDESKTOP_OPERATION_ID = 100663296;
        #endregion

        #region Public constructors

        /// <summary>
        /// <para>Initializes a new instance of the ZoneTreeNode class with the given EffectiveUserSearcher object
        /// and the given ZoneInfo object.</para>
        /// </summary>
        ///
        /// <param name="searcher">
        /// <para>The EffectiveUserSearcher object.</para>
        /// </param>
        /// <param name="zone">
        /// <para>The ZoneInfo object.</para>
        /// </param>
        ///
        internal ZoneTreeNode(EffectiveUserSearcher searcher, ZoneInfo zone) 
            : this(searcher, zone, ZoneTreeNodeType.ZoneOrComputer)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the ZoneTreeNode class with the given EffectiveUserSearcher object
        /// and the given ZoneInfo object and the given ZoneTreeNodeType.</para>
        /// </summary>
        ///
        /// <param name="searcher">
        /// <para>The EffectiveUserSearcher object.</para>
        /// </param>
        /// <param name="zone">
        /// <para>The ZoneInfo object.</para>
        /// </param>
        /// <param name="type">
        /// <para>The ZoneTreeNodeType.</para>
        /// </param>
        ///
        internal ZoneTreeNode(EffectiveUserSearcher searcher, ZoneInfo zone, ZoneTreeNodeType type)
        {
            Searcher = searcher;
            Zone = zone;
            Type = type;
            // ActiveZoneIndex starts at -1, a value no list index can take.
            ActiveZoneIndex = -1;

            // Every collection is created here and never replaced, because each setter is private.
            // Clear empties the collections rather than reallocating them, so any reference a
            // caller holds stays live.
            ChildZones = new List<ZoneTreeNode>();
            ComputerRoles = new List<ComputerRoleInfo>();
            // The scope, right and role dictionaries compare keys ignoring case, so host names or
            // DNs that differ only in letter case reach the same entry. The list-based collections
            // keep duplicates.
            ComputerScopes = new Dictionary<string, ComputerScopeInfo>(StringComparer.OrdinalIgnoreCase);
            Rights = new Dictionary<string, RightInfo>(StringComparer.OrdinalIgnoreCase);
            Roles = new Dictionary<string, RoleInfo>(StringComparer.OrdinalIgnoreCase);
            RoleAssignments = new List<RoleAssignmentInfo>();
        }
        #endregion

        #region Public properties

        /// <summary>
        /// <para>Gets the ZoneInfo object.</para>
        /// </summary>
        ///
        public ZoneInfo Zone { get; private set; }

        /// <summary>
        /// <para>Gets the ZoneTreeNodeType.</para>
        /// </summary>
        ///
        public ZoneTreeNodeType Type { get; internal set; }

        public List<ZoneTreeNode> ChildZones { get; private set; }
        public Int32 ActiveZoneIndex { get; internal set; }
        public List<ComputerRoleInfo> ComputerRoles { get; private set; }
        /// <summary>
        /// Keyed by the scope's Name. GetManagedComputers and GetActiveAssignments look scopes up
        /// by a computer's DnsHostName, so a scope is found only when its name equals that host
        /// name, ignoring case.
        /// </summary>
        public Dictionary<String, ComputerScopeInfo> ComputerScopes { get; private set; }
        /// <summary>
        /// Rights and Roles are keyed by the DN taken from each search result's path, and
        /// GetRightFromZonePath and GetRoleFromZonePath look entries up by that same DN.
        /// </summary>
        public Dictionary<String, RightInfo> Rights { get; private set; }
        public Dictionary<String, RoleInfo> Roles { get; private set; }
        /// <summary>
        /// Holds only the assignments that CacheAssignments routes to the zone itself. Assignments
        /// belonging to computer roles and computer scopes go into those objects' own lists
        /// instead.
        /// </summary>
        public List<RoleAssignmentInfo> RoleAssignments { get; private set; }

        /// <summary>
        /// When set, CacheRoles and CacheRights load only this role or right, matched by object
        /// GUID, and load nothing if it belongs to another zone. A set Right also makes CacheRoles
        /// leave out roles whose Rights list is empty.
        /// </summary>
        public IRole Role { get; set; }
        public IRight Right { get; set; }
        #endregion

        #region Overridden methods

        /// <summary>
        /// This is a lazy iterator, so the cache check, the directory bind and the schema test all
        /// wait until the caller starts enumerating. The InvalidOperationException for an unknown
        /// schema therefore appears at the first MoveNext, not at the call. A null targetUser
        /// returns every profile in the zone; otherwise the filter is narrowed to that user's SID.
        /// </summary>
        protected override IEnumerable<UserProfile> GetUserProfiles(UserInfo targetUser)
        {
            // Read from cache first.
            if (Searcher.InternalCache.IsProfileCached)
            {
                // Once profiles are cached, the directory is never queried. The zone's cached list
                // is returned whole, ignoring targetUser, or nothing is returned if the zone DN
                // has no entry.
                List<UserProfile> profiles;
                if (Searcher.InternalCache.Profiles.TryGetValue(Zone.Dn, out profiles)) {
                    foreach (var profile in profiles)
                        yield return profile;
                }
                yield break;
            }

            // Both objects are declared outside the try so the finally can dispose whichever were
            // created. The finally also runs when a consumer stops early and disposes the
            // enumerator.
            DirectorySearcherEx searcher = null;
            DirectoryEntry container = null;
            try
            {
                var filters = new List<ISearchFilter>();
                SearchScope scope;
                String[] properties;
                if (Zone.Schema == ZoneSchema.SFU_3_0_V5)
                {
                    // The SFU branch searches user objects across the SFU domain's whole subtree,
                    // keeping those whose msSFU30NisDomain equals the zone's NIS domain.
                    var domain = Session.GetDomain(Zone.SfuDomain);
                    // A container that cannot be obtained, or comes back null, ends the sequence
                    // empty instead of throwing.
                    if (!Session.TryGetDirectoryEntry(domain.Dn, null, out container) || container == null)
                        yield break;

                    scope = SearchScope.Subtree;
                    properties = UserProfile.SfuRequiredAttributes;
                    filters.Add(SearchFilter.EqualityMatch("objectCategory", "user"));
                    filters.Add(SearchFilter.EqualityMatch("objectClass", "user"));
                    filters.Add(SearchFilter.EqualityMatch("msSFU30NisDomain", Zone.NisDomain));
                    if (targetUser != null)
                    {
                        // objectSid is matched as raw bytes, so the SID is serialized into a
                        // buffer sized exactly to its BinaryLength.
                        var sidBytes = new Byte[targetUser.Sid.BinaryLength];
                        targetUser.Sid.GetBinaryForm(sidBytes, 0);
                        filters.Add(SearchFilter.EqualityMatch("objectSid", sidBytes));
                    }
                }
                else if (Zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    // This schema keeps one service connection point per user directly under
                    // CN=Users,<zone DN>, hence the OneLevel scope. Entries are told apart by the
                    // displayName value, $CimsUserVersion4 here.
                    var path = String.Format(CultureInfo.CurrentCulture, "{0},{1}", "CN=Users", Zone.Dn);
                    if (!Session.TryGetDirectoryEntry(path, null, out container) || container == null)
                        yield break;

                    scope = SearchScope.OneLevel;
                    properties = UserProfile.StandardRequiredAttributes;
                    filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
                    filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
                    filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsUserVersion4"));
                    if (targetUser != null)
                    {
                        // The user is linked through a keywords value. For example, a user whose
                        // SID prints as S-1-5-21-1-2-3-1105 is matched by the keyword
                        // parentLink:S-1-5-21-1-2-3-1105.
                        var filterValue = String.Format(CultureInfo.CurrentCulture, "parentLink:{0}", targetUser.Sid);
                        filters.Add(SearchFilter.EqualityMatch("keywords", filterValue));
                    }
                }
                else if (Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    // Same layout as the previous branch; only the attribute set and the
                    // $CimsUserVersion5 display name differ.
                    var path = String.Format(CultureInfo.CurrentCulture, "{0},{1}", "CN=Users", Zone.Dn);
                    if (!Session.TryGetDirectoryEntry(path, null, out container) || container == null)
                        yield break;

                    scope = SearchScope.OneLevel;
                    properties = UserProfile.Rfc2307RequiredAttributes;
                    filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
                    filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
                    filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsUserVersion5"));
                    if (targetUser != null)
                    {
                        var filterValue = String.Format(CultureInfo.CurrentCulture, "parentLink:{0}", targetUser.Sid);
                        filters.Add(SearchFilter.EqualityMatch("keywords", filterValue));
                    }
                }
                else 
                {
                    // Any other schema asserts in debug builds and throws in every build.
                    Debug.Assert(false);
                    throw new InvalidOperationException("Invalid zone type");
                }

                searcher = new DirectorySearcherEx(Session, container);
                searcher.SearchScope = scope;
                searcher.PropertiesToLoad.AddRange(properties);
                // All clauses collected for the chosen schema are ANDed into a single filter.
                searcher.SearchFilter = SearchFilter.And(filters.ToArray());
                using (var results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        if (Zone.Schema == ZoneSchema.SFU_3_0_V5)
                        {
                            // Each SFU hit is an AD user object, so the first time its DN is seen
                            // it is added to the shared AdUsers cache. If UserInfo.Create returns
                            // null, nothing is cached, but the profile is still yielded.
                            var dn = DirectoryServices.GetDNFromLdapPath(result.Path);
                            if (!Searcher.InternalCache.AdUsers.Contains(dn))
                            {
                                var user = UserInfo.Create(result);
                                if (user != null)                                    
                                    Searcher.InternalCache.AdUsers.Add(user);                                
                            }
                            yield return UserProfile.CreateSfu(result);
                        }
                        else if (Zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                        {
                            yield return UserProfile.CreateStandard(result);
                        }
                        else if (Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                        {
                            yield return UserProfile.CreateRfc2307(result);
                        }
                    }
                }
            }
            finally
            {
                if (searcher != null)
                    searcher.Dispose();
                if (container != null)
                    container.Dispose();
            }
        }

        /// <summary>
        /// Reads local user profiles from CN=LocalUsers under the zone. Unlike GetUserProfiles, it
        /// has no cache shortcut and no per-user filter, and it rejects SFU zones. The schema check
        /// sits before the try, but because this is an iterator it still only throws once
        /// enumeration begins.
        /// </summary>
        protected override IEnumerable<UserProfile> GetLocalUserProfiles()
        {
            var filters = new List<ISearchFilter>();
            filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
            filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));

            String[] properties;
            if (Zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                properties = UserProfile.StandardLocalUserRequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalUserVersion1"));
            }
            else if (Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                properties = UserProfile.Rfc2307LocalUserRequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalUserVersion2"));
            }
            else
            {
                Debug.Assert(false);
                throw new InvalidOperationException("Invalid zone type");
            }

            DirectoryEntry container = null;
            try
            {
                // A zone without a LocalUsers container yields nothing.
                var path = String.Format(CultureInfo.CurrentCulture, "{0},{1}", "CN=LocalUsers", Zone.Dn);
                if (!Session.TryGetDirectoryEntry(path, null, out container) || container == null)
                    yield break;

                using (var searcher = new DirectorySearcherEx(Session, container))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(properties);
                    searcher.SearchFilter = SearchFilter.And(filters.ToArray());
                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // The schema validated above picks the factory for each result.
                            if (Zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                                yield return UserProfile.CreateStandardLocalUser(result);
                            else if (Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                                yield return UserProfile.CreateRfc2307LocalUser(result);
                        }
                    }
                }
            }
            finally
            {
                if (container != null)
                    container.Dispose();
            }
        }

        /// <summary>
        /// Counterpart of GetLocalUserProfiles for local groups. It reads CN=LocalGroups one level
        /// deep and tells the schemas apart by the $CimsLocalGroupVersion1 and
        /// $CimsLocalGroupVersion2 display names. SFU zones again throw on first enumeration.
        /// </summary>
        protected override IEnumerable<LocalGroupProfile> GetLocalGroupProfiles()
        {
            var filters = new List<ISearchFilter>();
            filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
            filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));

            String[] properties;
            if (Zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
            {
                properties = LocalGroupProfile.StandardRequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalGroupVersion1"));
            }
            else if (Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                properties = LocalGroupProfile.Rfc2307RequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalGroupVersion2"));
            }
            else
            {
                Debug.Assert(false);
                throw new InvalidOperationException("Invalid zone type");
            }

            DirectoryEntry container = null;
            try
            {
                var path = String.Format(CultureInfo.CurrentCulture, "{0},{1}", "CN=LocalGroups", Zone.Dn);
                // A zone without a LocalGroups container yields nothing.
                if (!Session.TryGetDirectoryEntry(path, null, out container) || container == null)
                    yield break;

                using (var searcher = new DirectorySearcherEx(Session, container))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange(properties);
                    searcher.SearchFilter = SearchFilter.And(filters.ToArray());
                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            if (Zone.Schema == ZoneSchema.Dynamic_Schema_5_0)
                                yield return LocalGroupProfile.CreateStandardLocalGroup(result);
                            else if (Zone.Schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                                yield return LocalGroupProfile.CreateRfc2307LocalGroup(result);
                        }
                    }
                }
            }
            finally
            {
                if (container != null)
                    container.Dispose();
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// <para>Gets the ManagedComputerInfos with the specified ManagedComputerType in the Zone.</para>
        /// </summary>
        ///
        /// <param name="type">
        /// <para>The ManagedComputerType.</para>
        /// </param>
        ///
        /// <returns>
        /// <para>An enumerable collection of ManagedComputerInfo objects.</para>
        /// </returns>
        ///
        public IEnumerable<ManagedComputerInfo> GetManagedComputers(ManagedComputerType type, ComputerInfo targetComputer)
        {
            // Narrows the raw sequence from GetManagedComputersWithOrphans to computers whose SID
            // resolves to an AD computer. Computers already cached in AdComputers are yielded at
            // once. Others are held in pendingComps with their SID queued on the resolver, and
            // each is yielded once its lookup succeeds. Output order can therefore differ from
            // directory order.
            var pendingComps = new Dictionary<SecurityIdentifier, ManagedComputerInfo>();
            var sidResolve = new SidsResolve(Session, ComputerInfo.RequiredAttributes);
            foreach (ManagedComputerInfo comp in GetManagedComputersWithOrphans(type, targetComputer))
            {
                // The orphan ManagedComputer should be ignored.
                if (comp.ComputerSid == null) continue;

                // Try to find the corresponding ComputerScopeInfo.
                ComputerScopeInfo scope;
                // The scope lookup uses DnsHostName with the case-insensitive comparer of
                // ComputerScopes. A match links scope and computer both ways.
                if (ComputerScopes.TryGetValue(comp.DnsHostName, out scope))
                {
                    scope.ManagedComputer = comp;
                    comp.Scope = scope;
                }
                
                comp.Zone = Zone;
                ComputerInfo adComp;
                // A cached null entry marks a SID that earlier failed to resolve, so that computer
                // is dropped without another lookup.
                if (Searcher.InternalCache.AdComputers.TryGetValue(comp.ComputerSid, out adComp))
                {
                    if (adComp != null)
                        yield return comp;
                }
                else
                {
                    // pendingComps is keyed by SID. If two computers share a SID before it
                    // resolves, the later one replaces the earlier, and only the later one can be
                    // yielded.
                    pendingComps[comp.ComputerSid] = comp;
                    sidResolve.AddSid(comp.ComputerSid);
                    // Results may be ready while input is still arriving. Draining them here lets
                    // resolved computers stream out before the whole directory search finishes.
                    if (sidResolve.HasResults)
                    {
                        foreach (var result in sidResolve.CollectResults())
                        {
                            if (result.ResultType == ResultType.Success)
                            {
                                adComp = ComputerInfo.Create(result.Result);
                                // A successful lookup that ComputerInfo.Create cannot turn into an
                                // object is cached as empty, just like a failed lookup, so that
                                // computer is never yielded.
                                if (adComp == null)
                                {
                                    Searcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                                }
                                else
                                {
                                    Searcher.InternalCache.AdComputers.Add(adComp);
                                    ManagedComputerInfo comp2;
                                    if (pendingComps.TryGetValue(result.Sid, out comp2))
                                        yield return comp2;
                                }
                            }
                            else
                            {
                                Searcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                            }
                            // Every result removes its SID from pendingComps, whether or not the
                            // computer was yielded.
                            pendingComps.Remove(result.Sid);
                        }
                    }
                }
            }

            // After the input ends, Flush is called on the resolver and any results are drained
            // the same way as inside the loop. This way SIDs queued near the end are still either
            // yielded or cached as empty.
            sidResolve.Flush();
            if (sidResolve.HasResults)
            {
                foreach (var result in sidResolve.CollectResults())
                {
                    if (result.ResultType == ResultType.Success)
                    {
                        var adComp = ComputerInfo.Create(result.Result);
                        if (adComp == null)
                        {
                            Searcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                        }
                        else
                        {
                            Searcher.InternalCache.AdComputers.Add(adComp);
                            ManagedComputerInfo comp2;
                            if (pendingComps.TryGetValue(result.Sid, out comp2))
                                yield return comp2;
                        }
                    }
                    else
                    {
                        Searcher.InternalCache.AdComputers.AddEmpty(result.Sid);
                    }
                    pendingComps.Remove(result.Sid);
                }
            }
        }

        /// <summary>
        /// <para>Gets the ManagedComputerInfos and ManagedComputerWithOrphanContainerInfos with the specified 
        /// ManagedComputerType in the Zone.</para>
        /// </summary>
        ///
        /// <param name="type">
        /// <para>The ManagedComputerType.</para>
        /// </param>
        ///
        /// <returns>
        /// <para>An enumerable collection of ManagedComputerInfo objects.</para>
        /// </returns>
        ///
        private IEnumerable<ManagedComputerInfo> GetManagedComputersWithOrphans(ManagedComputerType type, ComputerInfo targetComputer)
        {     
            // Searches CN=Computers,<zone DN> one level deep. Each Windows computer comes from a
            // single SCP and is yielded as found. A Unix computer can have both an SCP
            // ($CimsComputerVersion3) and a zone container ($CimsComputerZoneVersion1), so results
            // are paired by DNS host name and yielded once both halves are present.
            DirectorySearcherEx searcher = null;
            DirectoryEntry container = null;
            SearchResultCollection results = null;
            try
            {
                var path = String.Format(CultureInfo.CurrentCulture, "{0},{1}", "CN=Computers", Zone.Dn);
                container = Session.GetDirectoryEntry(path);

                String[] properties;
                ISearchFilter filters;
                if (type == ManagedComputerType.Unix)
                {
                    // The Unix search has to return attributes for both object kinds, so the two
                    // attribute lists are merged, with duplicates dropped ignoring case.
                    var props = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in ManagedComputerInfo.UnixScpRequiredAttributes)
                        props.Add(prop);
                    foreach (var prop in ManagedComputerInfo.ContainerRequiredAttributes)
                        props.Add(prop);
                    properties = props.ToArray();

                    var scpFilters = new List<ISearchFilter>
                    {
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsComputerVersion3")
                    };
                    var conditionFilters = new List<ISearchFilter>
                    {
                        SearchFilter.EqualityMatch("objectCategory", "container"),
                        SearchFilter.EqualityMatch("objectClass", "container"),
                        SearchFilter.EqualityMatch("displayName", "$CimsComputerZoneVersion1")
                    };

                    // With a target computer, the SCP must carry the keyword parentLink:<SID>. The
                    // container matches either by that same value in description or by its cn. For
                    // example, host dbhost.example.com matches cn dbhost.example.com:zone.
                    if (targetComputer != null)
                    {
                        var filterValue = String.Format(CultureInfo.CurrentCulture, "parentLink:{0}", targetComputer.Sid);
                        scpFilters.Add(SearchFilter.EqualityMatch("keywords", filterValue));
                        conditionFilters.Add(SearchFilter.Or(
                            SearchFilter.EqualityMatch("description", filterValue),
                            SearchFilter.EqualityMatch("cn", String.Format(CultureInfo.CurrentCulture, "{0}:zone", targetComputer.DnsHostName))));
                    }
                    // The two AND groups are ORed, so one search returns SCPs and containers
                    // together.
                    filters = SearchFilter.Or(
                        SearchFilter.And(scpFilters.ToArray()),
                        SearchFilter.And(conditionFilters.ToArray())
                    );
                }
                else
                {
                    properties = ManagedComputerInfo.WindowsScpRequiredAttributes;

                    var scpFilters = new List<ISearchFilter>
                    {
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsWindowsComputerVersion1")
                    };
                    if (targetComputer != null)
                    {
                        var filterValue = String.Format(CultureInfo.CurrentCulture, "parentLink:{0}", targetComputer.Sid);
                        scpFilters.Add(SearchFilter.EqualityMatch("keywords", filterValue));
                    }
                    filters = SearchFilter.And(scpFilters.ToArray());
                }

                searcher = new DirectorySearcherEx(Session, container);
                searcher.PropertiesToLoad.AddRange(properties);
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = filters;

                // Holds half-built Unix computers, keyed case-insensitively by DNS host name,
                // until their other half arrives. It stays empty for Windows.
                var comps = new Dictionary<String, ManagedComputerInfo>(StringComparer.OrdinalIgnoreCase);
                results = searcher.FindAll();
                foreach (SearchResult result in results)
                {
                    if (type == ManagedComputerType.Windows)
                    {
                        yield return ManagedComputerInfo.CreateFromWindowsScp(result);
                    }
                    else
                    {
                        // Unix results are told apart by the first value of their displayName
                        // attribute.
                        var displayName = (String)(DirectoryEntryEx.GetProperties(result, "displayName")[0]);
                        if (displayName.Equals("$CimsComputerVersion3", StringComparison.OrdinalIgnoreCase))
                        {
                            // The DNS name is the value of the first RDN in the SCP's path, so
                            // CN=host1.example.com,... gives host1.example.com.
                            var dnsName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                            ManagedComputerInfo comp;
                            if (comps.TryGetValue(dnsName, out comp))
                            {
                                // The container for this host arrived first. Attaching the SCP
                                // completes the computer when HasContainer is true, and the entry
                                // is then removed so the final sweep does not yield it again.
                                comp.AttachScp(result);
                                if (comp.HasContainer)
                                {
                                    comps.Remove(dnsName);
                                    yield return comp;
                                }
                            }
                            else
                            {
                                comp = ManagedComputerInfo.CreateFromUnixScp(result);
                                comps.Add(dnsName, comp);
                            }
                        }
                        else if (displayName.Equals("$CimsComputerZoneVersion1", StringComparison.OrdinalIgnoreCase))
                        {
                            var containerName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                            if (containerName.EndsWith(":zone", StringComparison.OrdinalIgnoreCase))
                            {
                                // Strips the five-character :zone suffix so the key matches the
                                // SCP's, turning host1.example.com:zone into host1.example.com.
                                // Containers whose name lacks the suffix are ignored.
                                var dnsName = containerName.Substring(0, containerName.Length - ":zone".Length);
                                ManagedComputerInfo comp;
                                if (comps.TryGetValue(dnsName, out comp))
                                {
                                    comp.AttachContainer(result);
                                    if (comp.HasProfile)
                                    {
                                        comps.Remove(dnsName);
                                        yield return comp;
                                    }
                                }
                                else
                                {
                                    comp = ManagedComputerInfo.CreateFromContainer(result);
                                    comps.Add(dnsName, comp);
                                }
                            }
                        }
                    }
                }

                if (type == ManagedComputerType.Unix)
                {
                    // Leftover entries never received their other half. Only those with HasProfile
                    // set are yielded; container-only entries are dropped here.
                    var pendingComps = comps.Values.Where(comp => comp.HasProfile);
                    foreach (var comp in pendingComps) // Return ManagedComputers with ManagedComputerWithOrphanContainer.
                        yield return comp;
                }
            }
            finally
            {
                if (searcher != null)
                    searcher.Dispose();
                if (container != null)
                    container.Dispose();
                if (results != null)
                    results.Dispose();
            }
        }

        /// <summary>
        /// Sorts one list of assignments into the six output collections by TrusteeType. It appends
        /// without clearing or de-duplicating, so a caller can feed it several lists in turn. The
        /// two flags gate the AD trustee kinds and the local trustee kinds independently, and an
        /// assignment whose type falls in no enabled group is ignored.
        /// </summary>
        void GetActiveAssigments(List<RoleAssignmentInfo> roleAssignments, Boolean includeAdUserAssignment, Boolean includeLocalUserAssignment,
                                 ref List<RoleAssignmentInfo> asgToAll, ref List<RoleAssignmentInfo> asgToGroup,
                                 ref Dictionary<String, List<RoleAssignmentInfo>> asgToUser,
                                 ref List<RoleAssignmentInfo> asgToAllLocal, ref List<RoleAssignmentInfo> asgToLocalGroup,
                                 ref Dictionary<String, List<RoleAssignmentInfo>> asgToLocalUser)
        {
            foreach (var asg in roleAssignments)
            {
                if (includeAdUserAssignment)
                {
                    if (asg.TrusteeType == TrusteeType.AllADUsers)
                    {
                        asgToAll.Add(asg);
                    }
                    else if (asg.TrusteeType == TrusteeType.Group)
                    {
                        asgToGroup.Add(asg);
                    }
                    else if (asg.TrusteeType == TrusteeType.User)
                    {
                        // AD users are keyed by the foreign security principal's SID string when
                        // FspSid is set, and by the raw trustee text otherwise. Each key holds a
                        // list because one user can have several assignments.
                        var key = asg.FspSid != null ? asg.FspSid.ToString() : asg.RawTrustee;
                        List<RoleAssignmentInfo> list;
                        if (!asgToUser.TryGetValue(key, out list))
                        {
                            list = new List<RoleAssignmentInfo>();
                            asgToUser.Add(key, list);
                        }
                        list.Add(asg);
                    }
                }

                if (includeLocalUserAssignment)
                {
                    if (asg.TrusteeType == TrusteeType.AllUnixUser)
                    {
                        asgToAllLocal.Add(asg);
                    }
                    else if (asg.TrusteeType == TrusteeType.LocalGroup)
                    {
                        asgToLocalGroup.Add(asg);
                    }
                    else if (asg.TrusteeType == TrusteeType.LocalUser)
                    {
                        // Local users are always keyed by the raw trustee text, compared ignoring
                        // case.
                        var key = asg.RawTrustee;
                        List<RoleAssignmentInfo> list;
                        if (!asgToLocalUser.TryGetValue(key, out list))
                        {
                            list = new List<RoleAssignmentInfo>();
                            asgToLocalUser.Add(key, list);
                        }
                        list.Add(asg);
                    }
                }
            }
        }

        //
        // Computer role and role assignment should be initialized before
        // they can be used by other methods. 
        //
        // This method are many variants:
        //      1. includeAdUserAssignment=true includeLocalUserAssignment=false  
        //          return only AD user assignments
        //      2. includeAdUserAssignment=false includeLocalUserAssignment=true  
        //          return only local user assignments
        //      3. includeAdUserAssignment=true includeLocalUserAssignment=true   
        //          return both ad and local user assignments
        //

        public void GetActiveAssignments(Boolean includeAdUserAssignment, Boolean includeLocalUserAssignment,
                                                 out List<RoleAssignmentInfo> asgToAll, out List<RoleAssignmentInfo> asgToGroup,
                                                 out Dictionary<String, List<RoleAssignmentInfo>> asgToUser,
                                                 out List<RoleAssignmentInfo> asgToAllLocal, out List<RoleAssignmentInfo> asgToLocalGroup,
                                                 out Dictionary<String, List<RoleAssignmentInfo>> asgToLocalUser)
        {
            // Passing no target computer means only each zone's own assignments are collected, and
            // computer scopes and computer roles are skipped.
            GetActiveAssignments(null, includeAdUserAssignment, includeLocalUserAssignment, 
                out asgToAll, out asgToGroup, out asgToUser,
                out asgToAllLocal, out asgToLocalGroup, out asgToLocalUser);
        }

        public void GetActiveAssignments(ComputerInfo targetComputer, Boolean includeAdUserAssignment, Boolean includeLocalUserAssignment,
                                         out List<RoleAssignmentInfo> asgToAll, out List<RoleAssignmentInfo> asgToGroup,
                                         out Dictionary<String, List<RoleAssignmentInfo>> asgToUser, 
                                         out List<RoleAssignmentInfo> asgToAllLocal, out List<RoleAssignmentInfo> asgToLocalGroup, 
                                         out Dictionary<String, List<RoleAssignmentInfo>> asgToLocalUser)
        {
            // Each call allocates fresh collections, and both user maps compare keys ignoring
            // case.
            asgToAll = new List<RoleAssignmentInfo>();
            asgToGroup = new List<RoleAssignmentInfo>();
            asgToUser = new Dictionary<string, List<RoleAssignmentInfo>>(StringComparer.OrdinalIgnoreCase);
            asgToAllLocal = new List<RoleAssignmentInfo>();
            asgToLocalGroup = new List<RoleAssignmentInfo>();
            asgToLocalUser = new Dictionary<string, List<RoleAssignmentInfo>>(StringComparer.OrdinalIgnoreCase);

            // Walks from this node to the root through Parent, so this zone's assignments come
            // before its ancestors'. Each level adds its zone assignments, then the target
            // computer's scope assignments if such a scope exists, then the assignments of
            // matching computer roles.
            var node = this;
            while (node != null)
            {
                GetActiveAssigments(node.RoleAssignments, includeAdUserAssignment, includeLocalUserAssignment,
                    ref asgToAll, ref asgToGroup, ref asgToUser, ref asgToAllLocal, ref asgToLocalGroup, ref asgToLocalUser);

                if (targetComputer != null)
                {
                    ComputerScopeInfo scope;
                    // A target with a null or empty DnsHostName gets no scope assignments at any
                    // level.
                    if (!String.IsNullOrEmpty(targetComputer.DnsHostName) && node.ComputerScopes.TryGetValue(targetComputer.DnsHostName, out scope))
                        GetActiveAssigments(scope.RoleAssignments, includeAdUserAssignment, includeLocalUserAssignment, 
                            ref asgToAll, ref asgToGroup, ref asgToUser, ref asgToAllLocal, ref asgToLocalGroup, ref asgToLocalUser);

                    foreach (var computerRole in node.ComputerRoles)
                    {
                        // With a target, computer roles without a group are skipped. A role with a
                        // group counts only if the target is a member of it, checked in the domain
                        // derived from the target's DN.
                        if (!String.IsNullOrEmpty(computerRole.Group))
                        {            
                            try
                            {
                                String groupDomain;

                                groupDomain = DirectoryServices.GetDomainNameFromDN(targetComputer.Dn);
                                if (!this.Searcher.InternalCache.GroupComputerMember.IsMemberOfByNameAtDomain(computerRole.Group, targetComputer, groupDomain))
                                    continue;
                            } catch(Exception ex) when (ex is ApplicationException || ex is System.Runtime.InteropServices.COMException) {
                                // An ApplicationException or COMException while checking one role
                                // is logged as a warning, and only that role is skipped. Other
                                // exception types propagate to the caller.
                                Trace.Warning(ex.Message);
                                continue;
                            }

                            GetActiveAssigments(computerRole.RoleAssignments, includeAdUserAssignment, includeLocalUserAssignment,
                            ref asgToAll, ref asgToGroup, ref asgToUser, ref asgToAllLocal, ref asgToLocalGroup, ref asgToLocalUser);
                        }
                    }
                }

                // The walk ends after the root, whose Parent is null.
                node = node.Parent;
            }
        }

        public void GetActiveAssignmentsInComputerRole(Boolean includeAdUserAssignment, Boolean includeLocalUserAssignment,
                                                 out List<RoleAssignmentInfo> asgToAll, out List<RoleAssignmentInfo> asgToGroup,
                                                 out Dictionary<String, List<RoleAssignmentInfo>> asgToUser,
                                                 out List<RoleAssignmentInfo> asgToAllLocal, out List<RoleAssignmentInfo> asgToLocalGroup,
                                                 out Dictionary<String, List<RoleAssignmentInfo>> asgToLocalUser)
        {
            // Collects the assignments of this node's computer roles that name a group. It checks
            // no computer's membership and does not visit ancestors, zone-level assignments or
            // computer scopes.
            ZoneTreeNode node = this;
            asgToAll = new List<RoleAssignmentInfo>();
            asgToGroup = new List<RoleAssignmentInfo>();
            asgToUser = new Dictionary<string, List<RoleAssignmentInfo>>(StringComparer.OrdinalIgnoreCase);
            asgToAllLocal = new List<RoleAssignmentInfo>();
            asgToLocalGroup = new List<RoleAssignmentInfo>();
            asgToLocalUser = new Dictionary<string, List<RoleAssignmentInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (var computerRole in node.ComputerRoles)
            {
                if (!String.IsNullOrEmpty(computerRole.Group))
                {
                    GetActiveAssigments(computerRole.RoleAssignments, includeAdUserAssignment, includeLocalUserAssignment,
                    ref asgToAll, ref asgToGroup, ref asgToUser, ref asgToAllLocal, ref asgToLocalGroup, ref asgToLocalUser);
                }
            }

        }

        public void CacheDzObjects(DzObjectType types)
        {
            // Without a target computer or role name, every computer scope and computer role is
            // read for the requested types.
            CacheDzObjects(types, null, null);
        }

        /// <summary>
        /// <para>Caches the rights, roles, computer scopes, computer roles and role assignments
        /// of the given types in the Zone.</para>
        /// </summary>
        ///
        public void CacheDzObjects(DzObjectType types, ComputerInfo targetComputer, String computerRoleName)
        {
            // Nothing is cached when the zone has no SystemAuthorization application, or when no
            // StoreInfo can be built from it; callers then see empty collections.
            var store = GetStore();
            if (store == null)
                return;
            // Zone.Store is built once and reused. Its AppId names the per-application containers
            // searched below.
            if (Zone.Store == null)
                Zone.Store = StoreInfo.Get(store);
            if (Zone.Store == null)
                return;

            DirectoryEntry scopeRoot = null;
            DirectoryEntry rightRoot = null;
            DirectoryEntry roleRoot = null;
            DirectoryEntry asgRoot = null;
            try
            {
                // Cache all the rights in the store.
                if ((types & DzObjectType.Right) == DzObjectType.Right)
                {
                    // Rights sit in a container named from AzOpObjectContainer- plus the AppId,
                    // directly under the store's DN; AppId abc, for example, gives
                    // CN=AzOpObjectContainer-abc,<store DN>.
                    string rightRootPath = String.Format(CultureInfo.CurrentCulture, "{0},{1}", DirectoryServices.GetCNFromName("AzOpObjectContainer-" + Zone.Store.AppId), DirectoryServices.GetDNFromLdapPath(store.Path));
                    rightRoot = Session.GetDirectoryEntry(rightRootPath);
                    CacheRights(rightRoot);
                }

                // Cache all the roles in the store.
                if ((types & DzObjectType.Role) == DzObjectType.Role)
                {
                    var roleRootPath = String.Format(CultureInfo.CurrentCulture, "{0},{1}", DirectoryServices.GetCNFromName("AzTaskObjectContainer-" + Zone.Store.AppId), DirectoryServices.GetDNFromLdapPath(store.Path));
                    roleRoot = Session.GetDirectoryEntry(roleRootPath);
                    // Roles also load their rights only when rights are cached in the same call.
                    CacheRoles(roleRoot, (types & DzObjectType.Right) == DzObjectType.Right);
                }

                // Cache computer scopes and computer role in the DZ.
                var asgScopes = new Dictionary<String, AssignmentScopeInfo>(StringComparer.OrdinalIgnoreCase);
                if ((types & DzObjectType.Computer) == DzObjectType.Computer
                    || (types & DzObjectType.ComputerRole) == DzObjectType.ComputerRole)
                {
                    // Computer scopes and computer roles are searched one level under the store
                    // entry itself.
                    scopeRoot = store.GetDirectoryEntry();
                    CacheScopes(scopeRoot, types, targetComputer, computerRoleName, asgScopes);
                }

                // Cache role assignments in the store.
                if ((types & DzObjectType.RoleAssignment) == DzObjectType.RoleAssignment)
                {
                    // Assignments whose grandparent DN is the store DN belong to the zone itself.
                    asgScopes.Add(DirectoryServices.GetDNFromLdapPath(store.Path), new AssignmentScopeInfo(Zone));
                    if ((types & DzObjectType.Computer) == DzObjectType.Computer
                        || (types & DzObjectType.ComputerRole) == DzObjectType.ComputerRole)
                    {
                        // When scopes are being cached, the assignment search starts at the store
                        // and runs as a subtree, reaching both the store's own assignments and
                        // those under every scope. Otherwise only the store's
                        // AzRoleObjectContainer- plus AppId container is searched.
                        if (scopeRoot == null)
                            scopeRoot = store.GetDirectoryEntry();
                        CacheAssignments(scopeRoot, asgScopes);
                    }
                    else
                    {
                        String asgRootPath = String.Format(CultureInfo.CurrentCulture, "{0},{1}", DirectoryServices.GetCNFromName("AzRoleObjectContainer-" + Zone.Store.AppId), DirectoryServices.GetDNFromLdapPath(store.Path));
                        asgRoot = Session.GetDirectoryEntry(asgRootPath);
                        CacheAssignments(asgRoot, asgScopes);
                    }
                }
            }
            finally
            {
                // All four entries are disposed here, whichever branches ran.
                if (scopeRoot != null) scopeRoot.Dispose();
                if (rightRoot != null) rightRoot.Dispose();
                if (roleRoot != null) roleRoot.Dispose();
                if (asgRoot != null) asgRoot.Dispose();
            }
        }

        /// <summary>
        /// Builds an OR filter with one clause per requested kind, each matching msDS-AzScope
        /// objects by a displayName prefix. A single one-level search under the store then returns
        /// computer scopes and computer roles together, and each result's displayName prefix
        /// decides which type it becomes.
        /// </summary>
        void CacheScopes(DirectoryEntry searchRoot, DzObjectType types, ComputerInfo targetComputer, String computerRoleName, Dictionary<String, AssignmentScopeInfo> asgContainers)
        {
            var searchFilters = new List<ISearchFilter>();
            var searchProps = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

            if ((types & DzObjectType.Computer) == DzObjectType.Computer)
            {
                var filters = new List<ISearchFilter> {
                        SearchFilter.EqualityMatch("objectCategory", "msDS-AzScope"),
                        SearchFilter.StartsWith("displayName", "$CimsComputerZone"),
                    };

                if (targetComputer != null)
                {
                    // Narrows computer scopes to the one whose scope name equals the target's DNS
                    // host name.
                    filters.Add(SearchFilter.EqualityMatch("msDS-AzScopeName", targetComputer.DnsHostName));
                }
                searchFilters.Add(SearchFilter.And(filters.ToArray()));

                foreach (String prop in ComputerScopeInfo.RequiredAttributes)
                    searchProps.Add(prop);
            }

            if ((types & DzObjectType.ComputerRole) == DzObjectType.ComputerRole)
            {
                // A role name keeps only the computer role whose scope name matches it; without
                // one, every computer role is read.
                if (!String.IsNullOrEmpty(computerRoleName))
                {
                    searchFilters.Add(SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "msDS-AzScope"),
                        SearchFilter.StartsWith("displayName", "$CimsAccessZone"),
                        SearchFilter.EqualityMatch("msDS-AzScopeName", computerRoleName)));
                }
                else
                {
                    searchFilters.Add(SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "msDS-AzScope"),
                        SearchFilter.StartsWith("displayName", "$CimsAccessZone")));
                }

                foreach (String prop in ComputerRoleInfo.RequiredAttributes)
                    searchProps.Add(prop);
            }

            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;
            try
            {
                searcher = new DirectorySearcherEx(Session, searchRoot);
                searcher.PropertiesToLoad.AddRange(searchProps.ToArray());
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = SearchFilter.Or(searchFilters.ToArray());
                results = searcher.FindAll();
                foreach (SearchResult result in results)
                {
                    var displayName = Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "displayName"), null);
                    // Results without a display name are skipped, and the assert flags them in
                    // debug builds.
                    if (String.IsNullOrEmpty(displayName))
                    {
                        Debug.Assert(false);
                        continue;
                    }

                    if (displayName.StartsWith("$CimsComputerZone", StringComparison.OrdinalIgnoreCase))
                    {
                        var cs = ComputerScopeInfo.Get(result);
                        if (cs != null)
                        {
                            // Each valid scope's DN is registered so that CacheAssignments can
                            // route the assignments beneath it.
                            asgContainers.Add(DirectoryServices.GetDNFromLdapPath(result.Path), new AssignmentScopeInfo(cs));

                            // A second scope with an existing name is logged and not added to
                            // ComputerScopes. Its DN, already registered above, still routes its
                            // assignments to that second ComputerScopeInfo.
                            if (!ComputerScopes.ContainsKey(cs.Name))
                                ComputerScopes.Add(cs.Name, cs);
                            else
                                Log.Warning("Conflicted computer scope: {0}, scope path: {1}.", cs.Name, (object)result.Path);
                        }
                    }
                    else if (displayName.StartsWith("$CimsAccessZone", StringComparison.OrdinalIgnoreCase))
                    {
                        // Computer roles are kept in a list, so roles with equal names are not
                        // merged.
                        var accessRole = ComputerRoleInfo.Get(this, result);
                        if (accessRole != null)
                        {
                            asgContainers.Add(DirectoryServices.GetDNFromLdapPath(result.Path), new AssignmentScopeInfo(accessRole));
                            ComputerRoles.Add(accessRole);
                        }
                    }
                }
            }
            finally
            {
                if (searcher != null) searcher.Dispose();
                if (results != null) results.Dispose();
            }
        }

        /// <summary>
        /// Chooses the operation-ID filter by platform: three exact IDs for Windows, or two
        /// inclusive ranges otherwise. With Right set, the search narrows to that one operation;
        /// without it, every matching operation one level under the container is cached.
        /// </summary>
        void CacheRights(DirectoryEntry searchRoot)
        {
            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;
            try
            {
                ISearchFilter filter;
                if (Searcher.InternalIsWindows)
                {
                    filter = SearchFilter.Or(
                        SearchFilter.EqualityMatch("msDS-AzOperationID", WINDOWSAPPLICATION_OPERATION_ID.ToString()),
                        SearchFilter.EqualityMatch("msDS-AzOperationID", WINDOWSDESKTOP_OPERATION_ID.ToString()),                        
                        SearchFilter.EqualityMatch("msDS-AzOperationID", NETWORKACCESS_OPERATION_ID.ToString())                        
                        );
                }
                else
                {
                    filter = SearchFilter.Or(
                        SearchFilter.And(
                            SearchFilter.GreaterOrEqual("msDS-AzOperationID", MIN_PAM_SSH_OPERATION_ID.ToString()),
                            SearchFilter.LessOrEqual("msDS-AzOperationID", MAX_PAM_SSH_OPERATION_ID.ToString())
                            ),
                        SearchFilter.And(
                            SearchFilter.GreaterOrEqual("msDS-AzOperationID", MIN_CMD_OPERATION_ID.ToString()),
                            SearchFilter.LessOrEqual("msDS-AzOperationID", MAX_CMD_OPERATION_ID.ToString())                            
                            )                        
                        );
                }

                searcher = new DirectorySearcherEx(Session, searchRoot);
                searcher.PropertiesToLoad.AddRange(RightInfo.RequiredAttributes);
                searcher.SearchScope = SearchScope.OneLevel;

                // The right's zone DN is compared with Zone.Dn ignoring case. A right from another
                // zone leaves Rights unchanged.
                if (Right != null)
                {
                    // Right must be in this zone.
                    if (!DirectoryServices.GetDNFromLdapPath(Right.Zone.ADsPath).Equals(Zone.Dn, StringComparison.CurrentCultureIgnoreCase))
                        return;

                    // The operation whose GUID is searched comes from the InternalOperation of
                    // whichever of the six listed types Right is.
                    Operation operation = null;
                    if (Right is Dz.Ssh)
                        operation = ((Dz.Ssh)Right).InternalOperation;
                    else if (Right is Dz.Pam)
                        operation = ((Dz.Pam)Right).InternalOperation;
                    else if (Right is Dz.Command)
                        operation = ((Dz.Command)Right).InternalOperation;
                    else if (Right is Dz.WindowsApplication)
                        operation = ((Dz.WindowsApplication)Right).InternalOperation;
                    else if (Right is Dz.WindowsDesktop)
                        operation = ((Dz.WindowsDesktop)Right).InternalOperation;
                    else if (Right is Dz.NetworkAccess)
                        operation = ((Dz.NetworkAccess)Right).InternalOperation;


                    // The ID filter is still ANDed in, so a requested right whose operation ID
                    // falls outside this platform's set is not cached.
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"),
                        SearchFilter.EqualityMatch("objectGUID", operation.Guid.ToByteArray()),
                        filter
                        );
                }
                else
                {
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "msDS-AzOperation"),
                        filter
                        );
                }

                results = searcher.FindAll();
                foreach (SearchResult result in results)
                {
                    // RightInfo.Get may return null, and such results are skipped.
                    RightInfo right = RightInfo.Get(Zone, result);
                    // Rights.Add throws on a DN already present, so rights are cached into a node
                    // once; Clear empties the dictionary before any reload.
                    if (right != null)                                        
                        Rights.Add(DirectoryServices.GetDNFromLdapPath(result.Path), right);
                }
            }
            finally
            {
                if (searcher != null) searcher.Dispose();
                if (results != null) results.Dispose();
            }
        }

        /// <summary>
        /// Loads role definitions, meaning msDS-AzTask objects with msDS-AzTaskIsRoleDefinition set
        /// to TRUE, one level under the task container. Roles.Add throws on a repeated DN, so the
        /// same rule applies as for rights: cache once per node, or Clear first.
        /// </summary>
        void CacheRoles(DirectoryEntry searchRoot, Boolean resolveRights)
        {
            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;
            try
            {
                // With Role set, the search is narrowed to that role's GUID and the method returns
                // early. A Role from another zone caches nothing.
                if (Role != null)
                {
                    // Only return the deserialized Role when its the role of this zone
                    if (!DirectoryServices.GetDNFromLdapPath(Role.Zone.ADsPath).Equals(Zone.Dn, StringComparison.CurrentCultureIgnoreCase))
                        return;

                    // A forest-level value is computed from the zone's domain and passed to
                    // RoleInfo.Get for each role found.
                    var domain = DirectoryServices.GetDomainNameFromDN(Zone.Dn);
                    var maxValRangeMinValue = Session.GetForest(domain).GetMaxValRangeMinValue(Session);

                    searcher = new DirectorySearcherEx(Session, searchRoot);
                    // The role's rights attributes are requested only when resolveRights is true.
                    searcher.PropertiesToLoad.AddRange(resolveRights ? RoleInfo.RequiredAttributesWithRights : RoleInfo.RequiredAttributes);
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "msDS-AzTask"),
                        SearchFilter.EqualityMatch("msDS-AzTaskIsRoleDefinition", "TRUE"),
                        SearchFilter.EqualityMatch("objectGUID", Role.Guid.ToByteArray())
                        );

                    results = searcher.FindAll();
                    foreach (SearchResult result in results)
                    {
                        RoleInfo role = RoleInfo.Get(this, result, maxValRangeMinValue);
                        if (role != null)
                        {
                            // When a Right is set, roles that came back with no rights are left
                            // out.
                            if ((Right != null && role.Rights.Count < 1))
                                continue;

                            Roles.Add(DirectoryServices.GetDNFromLdapPath(result.Path), role);
                        }
                    }

                    return;
                }

                {
                    // Unrestricted path: every role definition in the container is cached.
                    var domain = DirectoryServices.GetDomainNameFromDN(Zone.Dn);
                    var maxValRangeMinValue = Session.GetForest(domain).GetMaxValRangeMinValue(Session);

                    searcher = new DirectorySearcherEx(Session, searchRoot);
                    searcher.PropertiesToLoad.AddRange(resolveRights ? RoleInfo.RequiredAttributesWithRights : RoleInfo.RequiredAttributes);
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.SearchFilter = SearchFilter.And(
                        SearchFilter.EqualityMatch("objectCategory", "msDS-AzTask"),
                        SearchFilter.EqualityMatch("msDS-AzTaskIsRoleDefinition", "TRUE")
                        );

                    results = searcher.FindAll();
                    foreach (SearchResult result in results)
                    {
                        RoleInfo role = RoleInfo.Get(this, result, maxValRangeMinValue);
                        if (role != null)
                        {
                            if ((Right != null && role.Rights.Count < 1))
                                continue;

                            Roles.Add(DirectoryServices.GetDNFromLdapPath(result.Path), role);
                        }
                    }
                }
            }
            finally
            {
                if (searcher != null) searcher.Dispose();
                if (results != null) results.Dispose();
            }
        }

        /// <summary>
        /// Searches the whole subtree for msDS-AzRole objects and assigns each one to a scope by
        /// its grandparent DN. For example, CN=r1,CN=c,&lt;store DN&gt; has grandparent &lt;store
        /// DN&gt; and goes to the zone, while one two levels under a computer role's DN goes to
        /// that role. Assignments whose grandparent is not in asgScopes are ignored.
        /// </summary>
        void CacheAssignments(DirectoryEntry searchRoot, Dictionary<String, AssignmentScopeInfo> asgScopes)
        {
            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;
            try
            {
                searcher = new DirectorySearcherEx(Session, searchRoot);
                searcher.PropertiesToLoad.AddRange(RoleAssignmentInfo.RequiredAttributes);
                searcher.SearchScope = SearchScope.Subtree;
                searcher.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "msDS-AzRole");

                results = searcher.FindAll();
                foreach (SearchResult result in results)
                {
                    String zoneDn = DirectoryServices.GetParentDN(DirectoryServices.GetParentDN(DirectoryServices.GetDNFromLdapPath(result.Path)));
                    AssignmentScopeInfo asgScope;
                    if (asgScopes.TryGetValue(zoneDn, out asgScope))
                    {
                        var asgInfo = RoleAssignmentInfo.Get(this, asgScope, result);
                        // The AssignmentScopeInfo may carry Zone, ComputerRole or ComputerScope.
                        // These are tested in that order, and the first non-null one decides which
                        // list receives the assignment.
                        if (asgInfo != null)
                        {
                            // Add to the actual container, so they can be reverted when there are new child containers.
                            if (asgScope.Zone != null)
                                RoleAssignments.Add(asgInfo);
                            else if (asgScope.ComputerRole != null)
                                asgScope.ComputerRole.RoleAssignments.Add(asgInfo);
                            else if (asgScope.ComputerScope != null)
                                asgScope.ComputerScope.RoleAssignments.Add(asgInfo);
                        }
                    }
                }
            }
            finally
            {
                if (searcher != null) searcher.Dispose();
                if (results != null) results.Dispose();
            }
        }

        /// <summary>
        /// Looks one level under CN=Authorization,&lt;zone DN&gt; for the msDS-AzApplication named
        /// SystemAuthorization and returns that search result to CacheDzObjects. The searcher and
        /// parent entry are disposed before returning, and only the SearchResult leaves the method.
        /// </summary>
        SearchResult GetStore()
        {
            DirectorySearcherEx searcher = null;
            DirectoryEntry parent = null;
            try
            {
                String path = String.Format(CultureInfo.CurrentCulture, "{0},{1}", DirectoryServices.GetCNFromName("Authorization"), Zone.Dn);
                parent = Session.GetDirectoryEntry(path);
                searcher = new DirectorySearcherEx(parent);
                searcher.SearchScope = SearchScope.OneLevel;
                searcher.SearchFilter = SearchFilter.And(
                    SearchFilter.EqualityMatch("objectCategory", "msDS-AzApplication"),
                    SearchFilter.EqualityMatch("msDS-AzApplicationName", "SystemAuthorization"));
                searcher.PropertiesToLoad.AddRange(StoreInfo.RequiredAttributes);
                return searcher.FindOne();
            }
            finally
            {
                if (searcher != null) searcher.Dispose();
                if (parent != null) parent.Dispose();
            }
        }

        /// <summary>
        /// Looks for a right's DN in this node, then in each ancestor, stopping at the first hit.
        /// It returns null when no node on the path to the root has it, and the do-while always
        /// checks this node first.
        /// </summary>
        internal RightInfo GetRightFromZonePath(String dn)
        {
            RightInfo info;
            ZoneTreeNode node = this;
            do
            {
                // TryGetValue sets info to null on a miss, which keeps the loop going.
                node.Rights.TryGetValue(dn, out info);
                node = node.Parent;
            }
            while (info == null && node != null);
            return info;
        }

        /// <summary>
        /// Same walk as GetRightFromZonePath, over the Roles dictionaries.
        /// </summary>
        internal RoleInfo GetRoleFromZonePath(String dn)
        {
            RoleInfo info;
            ZoneTreeNode node = this;
            do
            {
                node.Roles.TryGetValue(dn, out info);
                node = node.Parent;
            }
            while (info == null && node != null);
            return info;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// <para>Clears the state of the node.</para>
        /// </summary>
        ///
        public override void Clear()
        {
            // The shared cache entries are keyed by Zone.Dn, so they have to be removed before
            // Zone is set to null.
            Searcher.InternalCache.Profiles.Remove(Zone.Dn);
            Searcher.InternalCache.ManagedComputers.RemoveZone(Zone.Dn);

            Zone = null;
            ChildZones.Clear();
            ComputerRoles.Clear();
            ComputerScopes.Clear();
            Rights.Clear();
            Roles.Clear();
            RoleAssignments.Clear();

            // The base class clears its own state last.
            base.Clear();
        }
        #endregion
    }
}
