/*
 * Models directory principals, zones and managed computers for effective-user lookups, and caches
 * them in memory. ComputerTreeNode reads user, local-user and local-group profiles from LDAP child
 * containers under a computer's container DN. For each zone schema it picks the attributes to
 * load, a displayName marker and a factory, or it reads profiles already held in the searcher's
 * InternalCache. PrincipalCache, GroupPrincipalCache and ZoneCache index the same object under
 * several keys, with string keys compared case-insensitively, and can store a null placeholder so
 * an unresolvable SID, GUID or DN is not looked up again. ManagedComputerCache groups computers by
 * the DN two GetParentDN steps above each computer's container or SCP DN, so Add, TryGetValue and
 * Remove must derive that key the same way. PrincipalInfo and its UserInfo, ComputerInfo and
 * GroupInfo subclasses build read-only snapshots from a SearchResult or DirectoryEntry, and return
 * null when a required attribute is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    /// <summary>
    /// Tree node for one managed computer. Its three profile getters are lazy iterators, so no
    /// directory query runs and no schema check throws until the caller starts enumerating.
    /// </summary>
    internal class ComputerTreeNode : TreeNode
    {
        /// <summary>
        /// Keeps the searcher whose InternalCache may hold preloaded profiles; the computer can be
        /// detached later by Clear.
        /// </summary>
        internal ComputerTreeNode(EffectiveUserSearcher searcher, ManagedComputerInfo comp)
        {
            this.Searcher = searcher;
            this.ManagedComputer = comp;
        }

        public ManagedComputerInfo ManagedComputer { get; private set; }

        /// <summary>
        /// Returns the computer's user profiles; on the directory path they are restricted to those
        /// linked to targetUser when it is non-null. When InternalCache.IsProfileCached is set, it
        /// instead yields the whole list cached under ContainerDn without filtering by targetUser,
        /// and nothing if that DN has no entry.
        /// </summary>
        protected override IEnumerable<UserProfile> GetUserProfiles(UserInfo targetUser)
        {
            // A computer without a container has nowhere to store profiles, so the sequence is
            // empty.
            if (!this.ManagedComputer.HasContainer)
            {
                yield break;
            }

            if (this.Searcher.InternalCache.IsProfileCached)
            {
                List<UserProfile> list;
                if (this.Searcher.InternalCache.Profiles.TryGetValue(this.ManagedComputer.ContainerDn, out list))
                {
                    foreach (UserProfile profile in list)
                    {
                        yield return profile;
                    }
                }
            }
            else
            {
                // Declared outside try so the finally block can dispose whichever of the two was
                // created. Because yield sits inside try, that finally runs when enumeration ends
                // or the enumerator is disposed, for example by a foreach that stops early.
                DirectorySearcherEx searcher = null;
                DirectoryEntry container = null;
                try
                {
                    List<ISearchFilter> filters = new List<ISearchFilter>();
                    SearchScope scope;
                    string[] properties;
                    // The zone schema decides both the attributes loaded and the displayName
                    // marker that separates user profile objects of that schema from other
                    // serviceConnectionPoint objects in the same container.
                    if (this.ManagedComputer.ContainerSchema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        scope = SearchScope.OneLevel;
                        properties = UserProfile.StandardRequiredAttributes;
                        filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
                        filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
                        filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsUserVersion4"));
                    }
                    else if (this.ManagedComputer.ContainerSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        scope = SearchScope.OneLevel;
                        properties = UserProfile.Rfc2307RequiredAttributes;
                        filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
                        filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
                        filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsUserVersion5"));
                    }
                    else
                    {
                        // Any other schema fails here. Because the method is an iterator, the
                        // exception surfaces on the first MoveNext rather than at the call.
                        throw new InvalidOperationException("Invalid zone type");
                    }

                    if (targetUser != null)
                    {
                        // Profiles record their owner in a keywords value of the form
                        // parentLink:<SID>, such as parentLink:S-1-5-21-1-2-3-1104, so an equality
                        // match keeps only that user's profiles.
                        string parentValue = string.Format("{0}:{1}", "parentLink", targetUser.Sid.Value);
                        filters.Add(SearchFilter.EqualityMatch("keywords", parentValue));
                    }

                    // Profiles live in the CN=Users child of the computer container. If that entry
                    // cannot be bound, the sequence ends empty instead of throwing.
                    string root = string.Format("{0},{1}", "CN=Users", this.ManagedComputer.ContainerDn);
                    if (!this.Session.TryGetDirectoryEntry(root, null, out container) || (container == null))
                    {
                        yield break;
                    }

                    searcher = new DirectorySearcherEx(this.Session, container);
                    searcher.SearchScope = scope;
                    searcher.PropertiesToLoad.AddRange (properties);
                    // All filters are ANDed, so a result must match every one, including the
                    // keywords term when a target user was given.
                    searcher.SearchFilter = SearchFilter.And(filters.ToArray());
                    // The result collection is disposed when enumeration leaves this using block,
                    // whether by completion, early exit or exception.
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            // The schema is tested again for each result to pick the factory that
                            // matches the attributes loaded above; the earlier check guarantees
                            // one branch applies.
                            if (this.ManagedComputer.ContainerSchema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                yield return UserProfile.CreateStandard(result);
                            }
                            else if (this.ManagedComputer.ContainerSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                yield return UserProfile.CreateRfc2307(result);
                            }
                        }
                    }
                }
                finally
                {
                    if (null != searcher) { searcher.Dispose(); }
                    if (container != null) {container.Dispose();}
                }
            }
        }

        /// <summary>
        /// Yields profiles of the computer's local users from its CN=LocalUsers child container,
        /// one level deep. There is no cache path here, so it always queries the directory.
        /// </summary>
        protected override IEnumerable<UserProfile> GetLocalUserProfiles()
        {
            if (!this.ManagedComputer.HasContainer)
            {
                yield break;
            }

            List<ISearchFilter> filters = new List<ISearchFilter>();
            filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
            filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
            string[] properties;
            // The schema is checked before any directory binding, so an unsupported schema throws
            // even when the LocalUsers container is absent.
            if (this.ManagedComputer.ContainerSchema == ZoneSchema.Dynamic_Schema_5_0)
            {
                properties = UserProfile.StandardLocalUserRequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalUserVersion1"));
            }
            else if (this.ManagedComputer.ContainerSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                properties = UserProfile.Rfc2307LocalUserRequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalUserVersion2"));
            }
            else
            {
                throw new InvalidOperationException("Invalid zone type");
            }

            DirectoryEntry container = null;
            try
            {
                string root = string.Format("{0},{1}", "CN=LocalUsers", this.ManagedComputer.ContainerDn);
                // A missing or unbindable LocalUsers container yields an empty sequence; the
                // finally below still disposes any entry that was returned.
                if (!this.Session.TryGetDirectoryEntry(root, null, out container) || (container == null))
                {
                    yield break;
                }

                using (DirectorySearcherEx searcher = new DirectorySearcherEx(this.Session, container))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange (properties);
                    searcher.SearchFilter = SearchFilter.And (filters.ToArray());
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            if (this.ManagedComputer.ContainerSchema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                yield return UserProfile.CreateStandardLocalUser(result);
                            }
                            else if (this.ManagedComputer.ContainerSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                yield return UserProfile.CreateRfc2307LocalUser(result);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (container != null) { container.Dispose(); }
            }            
        }

        /// <summary>
        /// Same query shape as the local-user lookup, but run against the CN=LocalGroups child,
        /// using the schema's group attribute set and marker and producing LocalGroupProfile
        /// objects.
        /// </summary>
        protected override IEnumerable<LocalGroupProfile> GetLocalGroupProfiles()
        {
            if (!this.ManagedComputer.HasContainer)
            {
                yield break;
            }

            List<ISearchFilter> filters = new List<ISearchFilter>();
            filters.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
            filters.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
            string[] properties;
            if (this.ManagedComputer.ContainerSchema == ZoneSchema.Dynamic_Schema_5_0)
            {
                properties = LocalGroupProfile.StandardRequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalGroupVersion1"));
            }
            else if (this.ManagedComputer.ContainerSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
            {
                properties = LocalGroupProfile.Rfc2307RequiredAttributes;
                filters.Add(SearchFilter.EqualityMatch("displayName", "$CimsLocalGroupVersion2"));
            }
            else
            {
                throw new InvalidOperationException("Invalid zone type");
            }

            DirectoryEntry container = null;
            try
            {
                string root = string.Format("{0},{1}", "CN=LocalGroups", this.ManagedComputer.ContainerDn);
                if (!this.Session.TryGetDirectoryEntry(root, null, out container) || (container == null))
                {
                    yield break;
                }

                using (DirectorySearcherEx searcher = new DirectorySearcherEx(this.Session, container))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    searcher.PropertiesToLoad.AddRange (properties);
                    searcher.SearchFilter = SearchFilter.And (filters.ToArray());
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            if (this.ManagedComputer.ContainerSchema == ZoneSchema.Dynamic_Schema_5_0)
                            {
                                yield return LocalGroupProfile.CreateStandardLocalGroup(result);
                            }
                            else if (this.ManagedComputer.ContainerSchema == ZoneSchema.DALRIVIK_RFC_2307_3)
                            {
                                yield return LocalGroupProfile.CreateRfc2307LocalGroup(result);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (container != null) { container.Dispose(); }
            }
        }

        /// <summary>
        /// Drops this computer's cached profiles, then detaches the computer info before the base
        /// class clears the node.
        /// </summary>
        public override void Clear ()
        {
            // The cache entry must be removed while ManagedComputer is still set, because its
            // ContainerDn is the cache key.
            if (this.ManagedComputer.HasContainer)
            {
                this.Searcher.InternalCache.Profiles.Remove (this.ManagedComputer.ContainerDn);
            }
            // Scope and Zone are nulled on the ManagedComputerInfo object itself, so any other
            // holder of the same instance sees them cleared too. After this, the node's profile
            // getters have no computer to query.
            this.ManagedComputer.Scope = null;
            this.ManagedComputer.Zone = null;
            this.ManagedComputer = null;

            base.Clear ();
        }
    }

    /// <summary>
    /// Indexes principals by SID and, case-insensitively, by DN. The two maps are written
    /// independently: AddEmpty marks only a SID, so Contains(sid) and TryGetValue(sid) then report
    /// true with a null item, while the DN lookups still miss.
    /// </summary>
    internal class PrincipalCache<T> where T : PrincipalInfo
    {
        private readonly Dictionary<SecurityIdentifier, T> m_sidMap = new Dictionary<SecurityIdentifier, T>();
        private readonly Dictionary<string, T> m_dnMap = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(SecurityIdentifier sid)
        {
            return this.m_sidMap.ContainsKey(sid);
        }

        public bool Contains(string dn)
        {
            return this.m_dnMap.ContainsKey(dn);
        }

        public bool TryGetValue(SecurityIdentifier sid, out T item)
        {
            return this.m_sidMap.TryGetValue(sid, out item);
        }

        public bool TryGetValue(string dn, out T item)
        {
            return this.m_dnMap.TryGetValue(dn, out item);
        }

        /// <summary>
        /// Callers must treat a true TryGetValue with a null item as a principal that is known but
        /// cannot be resolved.
        /// </summary>
        public void AddEmpty(SecurityIdentifier sid)
        {
            // The item exists in AD but cannot be retrieved (common for objects that are inside a federated trust).
            // Put null into the item cache so we don't retry every time we try to resolve it.
            this.m_sidMap[sid] = null;
        }

        /// <summary>
        /// Indexer assignment means a second Add with the same SID or DN replaces the earlier
        /// entry, including a null placeholder, instead of throwing. The item must be non-null
        /// because its Sid and Dn are read.
        /// </summary>
        public virtual void Add (T item)
        {
            this.m_sidMap[item.Sid] = item;
            this.m_dnMap[item.Dn] = item;
        }

        public virtual void Clear ()
        {
            this.m_sidMap.Clear ();
            this.m_dnMap.Clear ();
        }
    }

    /// <summary>
    /// Adds a third, case-insensitive index keyed by sAMAccountName@domain.
    /// </summary>
    internal class GroupPrincipalCache : PrincipalCache<GroupInfo>
    {
        private readonly Dictionary<string, GroupInfo> m_nameAtDomainMap = new Dictionary<string, GroupInfo> (StringComparer.OrdinalIgnoreCase);

        public bool ContainsNameAtDomain (string nameAtDomain)
        {
            return this.m_nameAtDomainMap.ContainsKey (nameAtDomain);
        }

        public bool TryGetValueByNameAtDomain (string nameAtDomain, out GroupInfo item)
        {
            return this.m_nameAtDomainMap.TryGetValue (nameAtDomain, out item);
        }

        public override void Add (GroupInfo item)
        {
            string compositeName = item.SamAccountName + "@" + DirectoryServices.GetDomainNameFromDN (item.Dn);
            this.m_nameAtDomainMap[compositeName] = item;
            base.Add (item);
        }

        /// <summary>
        /// Clears the name map as well as the base maps, so none of the three indexes keeps stale
        /// groups.
        /// </summary>
        public override void Clear ()
        {
            this.m_nameAtDomainMap.Clear ();
            base.Clear ();
        }
    }

    /// <summary>
    /// Indexes zone tree nodes by zone GUID and case-insensitive DN, and allows null placeholders
    /// in either map. Enumeration and GetRoots read only the GUID map and skip placeholders.
    /// </summary>
    internal class ZoneCache : IEnumerable<ZoneTreeNode>
    {
        private readonly Dictionary<Guid, ZoneTreeNode> m_guidMap = new Dictionary<Guid, ZoneTreeNode> ();
        private readonly Dictionary<string, ZoneTreeNode> m_dnMap = new Dictionary<string, ZoneTreeNode> (StringComparer.OrdinalIgnoreCase);

        public bool Contains(Guid guid)
        {
            return this.m_guidMap.ContainsKey(guid);
        }

        public bool Contains(string dn)
        {
            return this.m_dnMap.ContainsKey(dn);
        }

        public bool TryGetValue(Guid guid, out ZoneTreeNode item)
        {
            return this.m_guidMap.TryGetValue(guid, out item);
        }

        public bool TryGetValue(string dn, out ZoneTreeNode item)
        {
            return this.m_dnMap.TryGetValue(dn, out item);
        }

        /// <summary>
        /// Unlike Add, each AddEmpty overload marks only one map, so a placeholder by GUID does not
        /// affect DN lookups, and the reverse holds too.
        /// </summary>
        public void AddEmpty(Guid guid)
        {
            // The item exists in AD but cannot be retrieved (common for objects that are inside a federated trust).
            // Put null into the item cache so we don't retry every time we try to resolve it.
            this.m_guidMap[guid] = null;
        }

        public void AddEmpty(string dn)
        {
            // The item exists in AD but cannot be retrieved (common for objects that are inside a federated trust).
            // Put null into the item cache so we don't retry every time we try to resolve it.
            this.m_dnMap[dn] = null;
        }

        /// <summary>
        /// Keys come from item.Zone.Id and item.Zone.Dn. A node added again for the same zone
        /// replaces the earlier node, or a placeholder, in both maps.
        /// </summary>
        public void Add (ZoneTreeNode item)
        {
            this.m_guidMap[item.Zone.Id] = item;
            this.m_dnMap[item.Zone.Dn] = item;
        }

        public void Clear()
        {
            this.m_guidMap.Clear();
            this.m_dnMap.Clear();
        }

        /// <summary>
        /// Returns a list copied at call time, so callers may change the cache while walking it. A
        /// root is any non-placeholder node whose Parent is null.
        /// </summary>
        public IEnumerable<ZoneTreeNode> GetRoots()
        {
            return this.m_guidMap.Values.Where(node => ((node != null) && (node.Parent == null))).ToList();
        }

        /// <summary>
        /// Lazy view over the live GUID map: adding or clearing zones while enumerating makes the
        /// Dictionary enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerator<ZoneTreeNode> GetEnumerator()
        {
            return this.m_guidMap.Values.Where(zoneNode => zoneNode != null).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Two-level map: the outer key is the grouping root DN, and the inner key is the computer's
    /// own container or SCP DN; both levels compare keys case-insensitively.
    /// </summary>
    internal class ManagedComputerCache
    {
        private Dictionary<string, Dictionary<string, ManagedComputerInfo>> m_cache = new Dictionary<string, Dictionary<string, ManagedComputerInfo>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each pair exposes the inner map's live value collection, not a copy, so later Add or
        /// Remove calls show through.
        /// </summary>
        public IEnumerable<KeyValuePair<string, ICollection<ManagedComputerInfo>>> GetComputersGroupByZone()
        {
            foreach (var item in this.m_cache)
            {
                yield return new KeyValuePair<string, ICollection<ManagedComputerInfo>>(item.Key, item.Value.Values);
            }
        }

        /// <summary>
        /// zoneDn must be the grouping key, meaning the DN two parent levels above a computer's own
        /// DN; an unknown key yields nothing.
        /// </summary>
        public IEnumerable<ManagedComputerInfo> GetComputersInZone(string zoneDn)
        {
            Dictionary<string, ManagedComputerInfo> compMap;
            if (this.m_cache.TryGetValue(zoneDn, out compMap))
            {
                foreach (ManagedComputerInfo item in compMap.Values)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Drops a whole group by its grouping key; an unknown key is ignored.
        /// </summary>
        public void RemoveZone(string zoneDn)
        {
            m_cache.Remove(zoneDn);
        }

        /// <summary>
        /// Finds a computer by its container or SCP DN by deriving the same grouping key Add uses,
        /// then looking it up inside that group. Returns false with mcomp null when either parent
        /// step yields nothing or either map lacks the key.
        /// </summary>
        public bool TryGetValue(string compZoneDn, out ManagedComputerInfo mcomp)
        {
            bool ret = false;
            mcomp = null;
            // container/zone dn -> container/zone DL -> zone container root container
            string zoneDN = DirectoryServices.GetParentDN(compZoneDn);
            if (string.IsNullOrEmpty(zoneDN))
            {
                return false;
            }
            string rootZoneContainerDN = DirectoryServices.GetParentDN(zoneDN);
            if (string.IsNullOrEmpty(rootZoneContainerDN))
            {
                return false;
            }

            // Retrieve the list of computer under the same zone root container
            Dictionary<string, ManagedComputerInfo> compMap;
            if ( this.m_cache.TryGetValue(rootZoneContainerDN, out compMap))
            {
                // Retreive the target mcomp from the computer list in the same zone root container
                ret = compMap.TryGetValue(compZoneDn, out mcomp);
            }

            return ret;
        }
        /// <summary>
        /// Throws ArgumentException when the computer has neither DN, or when its DN has fewer than
        /// two parent levels. A computer with both a container and an SCP is filed only under its
        /// container DN.
        /// </summary>
        public void Add(ManagedComputerInfo mcomp)
        {
            string rootZoneContainerDn = (mcomp.HasContainer) ? DirectoryServices.GetParentDN(mcomp.ContainerDn) : (mcomp.HasProfile) ? DirectoryServices.GetParentDN(mcomp.ScpDn) : null;
            if (string.IsNullOrEmpty(rootZoneContainerDn))
            {
                throw (new ArgumentException("Invalid computer zone/scp path"));
            }
            string rootContainerDn = DirectoryServices.GetParentDN(rootZoneContainerDn);
            if (string.IsNullOrEmpty(rootContainerDn))
            {
                throw (new ArgumentException("Invalid computer zone/scp path"));
            }

            Dictionary<string, ManagedComputerInfo> compMap;
            // The group map is created on first use and reused for every later computer under the
            // same root.
            if (!this.m_cache.TryGetValue(rootContainerDn, out compMap))
            {
                // Caching all computer under the same zone root container for quick searching
                compMap = new Dictionary<string, ManagedComputerInfo>(StringComparer.OrdinalIgnoreCase);
                this.m_cache.Add(rootContainerDn, compMap);
            }

            // Add cache based on DN, and it will avoid the duplicated
            if (mcomp.HasContainer)
            {
                // Indexer assignment replaces an existing entry with the same DN, so re-adding a
                // computer updates it instead of duplicating it or throwing.
                compMap[mcomp.ContainerDn] = mcomp;
            }
            else
            {
                compMap[mcomp.ScpDn] = mcomp;
            }
        }

        /// <summary>
        /// Mirrors Add's key derivation; DNs that cannot be resolved and unknown keys are ignored
        /// rather than reported.
        /// </summary>
        public void Remove(string compZoneDn)
        {
            string rootZoneContainerDn = DirectoryServices.GetParentDN(compZoneDn);
            if (string.IsNullOrEmpty(rootZoneContainerDn))
            {
                return;
            }
            string rootContainerDn = DirectoryServices.GetParentDN(rootZoneContainerDn);
            if (string.IsNullOrEmpty(rootContainerDn))
            {
                return;
            }

            // Remove the computer (with ScopedID or ScopedScpDN) from the computer cache
            Dictionary<string, ManagedComputerInfo> compMap;
            if (this.m_cache.TryGetValue(rootContainerDn, out compMap))
            {
                compMap.Remove(compZoneDn);
                // An emptied group is removed, so it does not linger in GetComputersGroupByZone.
                if (compMap.Count <= 0)
                {
                    m_cache.Remove(rootContainerDn);
                }
            }
        }
    }

    /// <summary>
    /// Common identity fields of a directory principal, filled once by one of the Initialize
    /// overloads from the object's path, objectSid, objectGUID and sAMAccountName.
    /// </summary>
    internal class PrincipalInfo
    {
        public Guid Guid { get; private set; }
        public string Dn { get; private set; }
        public SecurityIdentifier Sid { get; private set; }
        public string SamAccountName { get; private set; }

        protected void Initialize (DirectoryEntry entry)
        {
            // objectSid and objectGUID are read as raw byte arrays. The SID is parsed from offset
            // 0, and the Guid constructor needs exactly 16 bytes, so a malformed value throws here
            // rather than producing null.
            this.Dn = DirectoryServices.GetDNFromLdapPath(entry.Path);
            this.Sid = new SecurityIdentifier ((byte[]) entry.GetProperties("objectSid").Value,0);
            this.SamAccountName =  entry.GetProperties("sAMAccountName").Value as string;
            this.Guid = new Guid ((byte[])entry.GetProperties("objectGUID").Value);
        }

        /// <summary>
        /// Takes the first value of each attribute, so these attributes must have been loaded by
        /// the search; each RequiredAttributes list below includes all three.
        /// </summary>
        protected void Initialize (SearchResult result)
        {
            this.Dn = DirectoryServices.GetDNFromLdapPath(result.Path);
            this.Sid = new SecurityIdentifier ((byte[])result.GetProperties("objectSid")[0],0);
            this.Guid = new Guid ((byte[])result.GetProperties("objectGUID")[0]);
            this.SamAccountName = result.GetProperties("sAMAccountName")[0] as string;
        }
    }

    /// <summary>
    /// User snapshot with name fields and account-control flags, created only through the Create
    /// factories, which return null when userAccountControl is absent.
    /// </summary>
    internal class UserInfo : PrincipalInfo
    {
        /// <summary>
        /// Bit 2 of userAccountControl is the account-disabled flag.
        /// </summary>
        private const int ADS_UF_ACCOUNTDISABLE = 2;

        private User m_api;

        /// <summary>
        /// A new array is built on each access, so a caller that changes it cannot affect what
        /// other callers get. These are the attributes Create(SearchResult) reads.
        /// </summary>
        internal static string[] RequiredAttributes
        {
            get
            {
                return new string[]
                {
                    "objectGUID",
                    "objectSid",
                    "sAMAccountName",
                    "userPrincipalName",
                    "displayName",
                    "userAccountControl",
                    "sn",
                    "givenName"
                };
            }
        }

        internal static UserInfo Create(SearchResult result)
        {
            UserInfo ret = new UserInfo ();
            ret.Initialize (result);
            
            ResultPropertyValueCollection property = result.GetProperties("userPrincipalName");
            // Optional attributes become null when absent, unlike the base identity fields, which
            // are indexed directly.
            ret.UserPrincipalName = (property != null && property.Count > 0) ? property[0] as string : null;

            property = result.GetProperties("sn");
            ret.Surname = (property != null && property.Count > 0) ? property[0] as string : null;

            property = result.GetProperties("givenName");
            ret.GivenName = (property != null && property.Count > 0) ? property[0] as string : null;

            property = result.GetProperties("displayName");
            ret.DisplayName = (property != null && property.Count > 0) ? property[0] as string : null;

            // userAccountControl is mandatory. Without it the object is logged as invalid and null
            // is returned, even though the identity fields were already read.
            property = result.GetProperties("userAccountControl");
            if (property == null || property.Count <= 0)
            {
                Trace.Warning ("UserInfo.Create(SearchResult): Invalid user {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                return null;
            }
            // The unboxing cast throws InvalidCastException if the stored value is not an int.
            ret.UserAccountControl = (int)property[0];

            return ret;
        }

        /// <summary>
        /// Builds the same result from a bound DirectoryEntry. Optional attributes are read through
        /// Value with an as cast, so a non-string value becomes null.
        /// </summary>
        internal static UserInfo Create(DirectoryEntry entry)
        {
            UserInfo ret = new UserInfo ();
            ret.Initialize (entry);

            ret.UserPrincipalName = entry.GetProperties("userPrincipalName").Value as string;
            ret.Surname = entry.GetProperties("sn").Value as string;
            ret.GivenName = entry.GetProperties("givenName").Value as string;
            ret.DisplayName = entry.GetProperties("displayName").Value as string;

            PropertyValueCollection property = entry.GetProperties("userAccountControl");
            if (property == null || property.Count <= 0)
            {
                Trace.Warning ("UserInfo.Create(DirectoryEntry): Invalid user {0}", DirectoryServices.GetDNFromLdapPath(entry.Path));
                return null;
            }
            ret.UserAccountControl = (int)property[0];

            return ret;
        }

        /// <summary>
        /// Private so instances come only from Create, which guarantees Initialize ran.
        /// </summary>
        private UserInfo ()
        {
        }

        public int UserAccountControl { get; private set; }
        public string UserPrincipalName { get; private set; }
        public string GivenName { get; private set; }
        public string Surname { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>
        /// Example: userAccountControl 514 has bit 2 set and reads as disabled, while 512 reads as
        /// enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                bool ret = true;
                if ((this.UserAccountControl & ADS_UF_ACCOUNTDISABLE) == ADS_UF_ACCOUNTDISABLE)
                {
                    ret = false;
                }
                return ret;
            }
        }

        /// <summary>
        /// Creates the User wrapper on the first call and returns that same object afterwards, even
        /// if a later call passes a different searcher.
        /// </summary>
        internal User GetApiUser(EffectiveUserSearcher searcher)
        {
            if (this.m_api == null)
            {
                this.m_api = new User (searcher.Cims, this);
            }

            return this.m_api;
        }
    }

    /// <summary>
    /// Computer snapshot that mirrors UserInfo, with dNSHostName in place of the person-name fields
    /// and the same disabled-bit test.
    /// </summary>
    internal class ComputerInfo : PrincipalInfo
    {
        private const int ADS_UF_ACCOUNTDISABLE = 2;

        internal static string[] RequiredAttributes
        {
            get
            {
                return new string[]
                {
                    "objectGUID",
                    "objectSid",
                    "sAMAccountName",
                    "userPrincipalName",
                    "userAccountControl",
                    "dNSHostName",
                };
            }
        }

        /// <summary>
        /// dNSHostName and userPrincipalName are optional, but a missing userAccountControl makes
        /// the result null.
        /// </summary>
        internal static ComputerInfo Create(SearchResult result)
        {
            ComputerInfo ret = new ComputerInfo ();
            ret.Initialize (result);

            ResultPropertyValueCollection property = result.GetProperties("dNSHostName");
            ret.DnsHostName = (property != null && property.Count > 0) ? property[0] as string : null;

            property = result.GetProperties("userPrincipalName");
            ret.UserPrincipalName = (property != null && property.Count > 0) ? property[0] as string : null;

            property = result.GetProperties("userAccountControl");
            if (property == null || property.Count <= 0)
            {
                Trace.Warning ("ComputerInfo.Create(SearchResult): Invalid computer {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                return null;
            }
            ret.UserAccountControl = (int)property[0];

            return ret;
        }

        internal static ComputerInfo Create(DirectoryEntry entry)
        {
            ComputerInfo ret = new ComputerInfo ();
            ret.Initialize (entry);

            ret.DnsHostName = entry.GetProperties("dNSHostName").Value as string;
            ret.UserPrincipalName = entry.GetProperties("userPrincipalName").Value as string;

            PropertyValueCollection property = entry.GetProperties("userAccountControl");
            if (property == null || property.Count <= 0)
            {
                Trace.Warning ("ComputerInfo.Create(DirectoryEntry): Invalid computer {0}", DirectoryServices.GetDNFromLdapPath(entry.Path));
                return null;
            }
            ret.UserAccountControl = (int)property[0];

            return ret;
        }

        private ComputerInfo ()
        {
        }

        public string DnsHostName { get; private set; }
        public int UserAccountControl { get; private set; }
        public string UserPrincipalName { get; private set; }
        /// <summary>
        /// Same test as UserInfo.Enabled: bit 2 set means disabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                bool ret = true;
                if ((this.UserAccountControl & ADS_UF_ACCOUNTDISABLE) == ADS_UF_ACCOUNTDISABLE)
                {
                    ret = false;
                }
                return ret;
            }
        }
    }

    /// <summary>
    /// Group snapshot whose only extra field is the raw groupType value. A group without groupType
    /// yields null from Create.
    /// </summary>
    internal class GroupInfo : PrincipalInfo
    {
        internal static string[] RequiredAttributes
        {
            get
            {
                return new string[]
                {
                    "objectGUID",
                    "objectSid",
                    "sAMAccountName",
                    "groupType"
                };
            }
        }

        internal static GroupInfo Create(SearchResult result)
        {
            GroupInfo ret = new GroupInfo ();
            ret.Initialize (result);

            ResultPropertyValueCollection property = result.GetProperties("groupType");
            if (property == null || property.Count <= 0)
            {
                Trace.Warning ("GroupInfo.Create(SearchResult): Invalid group {0}", DirectoryServices.GetDNFromLdapPath(result.Path));
                return null;
            }
            // Stored as the raw integer; no group-type flags are interpreted here.
            ret.Type = (int)property[0];

            return ret;
        }

        internal static GroupInfo Create(DirectoryEntry entry)
        {
            GroupInfo ret = new GroupInfo ();
            ret.Initialize (entry);

            PropertyValueCollection property = entry.GetProperties("groupType");
            if (property == null || property.Count <= 0)
            {
                Trace.Warning ("GroupInfo.Create(DirectoryEntry): Invalid group {0}", DirectoryServices.GetDNFromLdapPath(entry.Path));
                return null;
            }
            ret.Type = (int)property[0];

            return ret;
        }

        public int Type { get; private set; }

        private GroupInfo ()
        {
        }
    }
}
