/*
 * Finds group UNIX profile objects in the directory and wraps each hit in the IGroupUnixProfile
 * class that fits its schema. A caller gets an instance from Create(session), sets criteria with
 * fluent methods that only store fields and return this, and then enumerates FindAll, FindOne or
 * their SearchResult versions. FindAllSearchResult takes the first path whose criteria are set: a
 * GUID key lookup, then a search under the container set by InZone or InComputer with filters
 * chosen by zone schema, then a search driven by the AD group across one domain, a forest or every
 * domain found. FindAll then picks a profile class from the NIS domain attribute or the
 * displayName marker, plus the zone, computer or AD group supplied. Both enumerations are lazy
 * iterators, so no directory call runs and no exception surfaces until the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Zalmevik.SolraFen.API.DALRIVIK20;
using Zalmevik.SolraFen.API.DALRIVIK30;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API.Searcher
{
    /// <summary>
    /// The fields act as the query; nothing is sent to the directory until enumeration, and each
    /// enumeration starts the search again from these fields.
    /// </summary>
    public class GroupUnixProfileSearcher
    {
        /// <summary>
        /// Set only by Create and used for every domain, entry, credential and searcher lookup, so
        /// an instance built any other way would fail on first use.
        /// </summary>
        private Session m_session;
        /// <summary>
        /// Set together with m_idGuid by KeyEquals; the key path runs only when both are set, with
        /// Guid.Empty meaning "no key".
        /// </summary>
        private string m_idDomain;
        private Guid m_idGuid = Guid.Empty;
        private string m_name;
        /// <summary>
        /// Nullable so that "no GID filter" is distinct from a real GID of 0.
        /// </summary>
        private long? m_gid;
        private IGroup m_adGroup;
        private IZone m_zone;
        private HierarchicalZoneComputer m_hComputer;
        /// <summary>
        /// Search base for the container path; InZone and InComputer both write it, so the later
        /// call wins.
        /// </summary>
        private DirectoryEntry m_container;
        /// <summary>
        /// Read only when no container is set (the AD group path) and to narrow the zone lookup in
        /// GetResultBySfuGroup.
        /// </summary>
        private string m_zoneDomain;
        private string m_zoneForest;

        /// <summary>
        /// Private so the only way in is Create, which guarantees m_session is set.
        /// </summary>
        private GroupUnixProfileSearcher()
        {
        }

        public static GroupUnixProfileSearcher Create(Session session)
        {
            GroupUnixProfileSearcher c = new GroupUnixProfileSearcher();
            c.m_session = session;
            return c;
        }

        /// <summary>
        /// Expects "&lt;guid&gt;@&lt;domain&gt;". The split stops at the first '@', so "G@a@b"
        /// gives the GUID text "G" and the domain "a@b". A key with no '@' gives one part and is
        /// rejected. "G@" passes with an empty domain, and FindAllSearchResult then skips the key
        /// path.
        /// </summary>
        public GroupUnixProfileSearcher KeyEquals(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Group UNIX profile ID cannot be null or empty");
            }

            string[] idarr = key.Split(new[] { '@' }, 2);
            if (idarr.Length != 2)
            {
                throw new ArgumentException("Invalid group UNIX profile ID");
            }

            // Guid's string constructor can fail with FormatException or OverflowException; both
            // are turned into ArgumentException so callers handle one exception type. m_idGuid is
            // assigned before m_idDomain, so a failure here leaves the domain unchanged.
            try
            {
                m_idGuid = new Guid(idarr[0]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid group UNIX profile ID");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid group UNIX profile ID");
            }
            m_idDomain = idarr[1];
            return this;
        }

        public GroupUnixProfileSearcher AdGroupEquals(IGroup group)
        {
            if (group == null)
            {
                throw new ArgumentException("AD group cannot be null or empty");
            }
            m_adGroup = group;
            return this;
        }

        public GroupUnixProfileSearcher NameEquals(string groupUnixName)
        {
            if (string.IsNullOrEmpty(groupUnixName))
            {
                throw new ArgumentException("Group UNIX profile name cannot be null or empty");
            }
            m_name = groupUnixName;
            return this;
        }

        /// <summary>
        /// No range check; any long, including 0 or a negative value, becomes a filter.
        /// </summary>
        public GroupUnixProfileSearcher GidEquals(long gid)
        {
            m_gid = gid;
            return this;
        }

        /// <summary>
        /// Not validated; null or empty leaves the field inert because every reader tests
        /// IsNullOrEmpty.
        /// </summary>
        public GroupUnixProfileSearcher ZoneDomainEquals(string zoneDomain)
        {
            m_zoneDomain = zoneDomain;
            return this;
        }

        public GroupUnixProfileSearcher ZoneForestEquals(string zoneForest)
        {
            m_zoneForest = zoneForest;
            return this;
        }

        /// <summary>
        /// For an SFU zone, the search base is the root entry of the zone's SFU domain, because SFU
        /// groups are ordinary group objects found by subtree search. Other zones use their own
        /// groups container.
        /// </summary>
        public GroupUnixProfileSearcher InZone(IZone zone)
        {
            if (zone == null)
            {
                throw new ArgumentException("Zone cannot be null or empty");
            }
            m_zone = zone;
            if (zone.IsSFU)
            {
                Domain a = m_session.GetDomain(zone.SFUDomain);
                m_container = m_session.GetDirectoryEntry(a.Dn, null);
            }
            else
            {
                m_container = zone.GetGroupsContainer();
            }
            return this;
        }

        /// <summary>
        /// The container may come back null, for example when the computer has no groups container;
        /// the container path is then skipped and the final checks in FindAllSearchResult apply.
        /// </summary>
        public GroupUnixProfileSearcher InComputer(HierarchicalZoneComputer hComputer)
        {

            if (hComputer == null)
            {
                throw new ArgumentException("Computer zone cannot be null or empty");
            }
            m_hComputer = hComputer;
            m_container = hComputer.GetGroupsContainer();
            return this;
        }

        /// <summary>
        /// Returns a base-scope SearchResult for the AD group itself, or null. It requires four
        /// checks in order: the group carries an msSFU30NisDomain value, a zone with that NIS
        /// domain exists (searched only in m_zoneDomain when set), that zone's ID matches m_zone
        /// case-insensitively if a zone was given, and the name and GID filters match.
        /// </summary>
        private SearchResult GetResultBySfuGroup(IGroup adGroup)
        {
            SearchResult groupSr = null;
            DirectoryEntry de = adGroup.GetDirectoryEntry();
            string nisDomain = DirectoryEntryEx.GetProperties(de,
                "msSFU30NisDomain").Value as string;
            if (!string.IsNullOrEmpty(nisDomain))
            {
                // Without a zone domain the zone search is not domain-restricted, and FindOne
                // takes the first zone found.
                Zone z = !string.IsNullOrEmpty(m_zoneDomain)
                    ? Zalmevik.SolraFen.API.ZoneSearcher.Create(m_session).NisDomainEquals(nisDomain).InDomain(m_zoneDomain)
                              .FindOne()
                    : Zalmevik.SolraFen.API.ZoneSearcher.Create(m_session).NisDomainEquals(nisDomain)
                              .FindOne();
                if (z != null)
                {
                    if (m_zone == null || String.Equals(m_zone.ID, z.ID, StringComparison.OrdinalIgnoreCase))
                    {
                        // Compare name
                        string cn = DirectoryEntryEx.GetProperties(de, "cn").Value as string;
                        // The name is cn, or msSFU30Name only when cn is absent, and is compared
                        // to m_name case-insensitively.
                        cn = cn ?? DirectoryEntryEx.GetProperties(de, "msSFU30Name").Value as string;
                        // Compare unix id
                        var gid = DirectoryServices.GetUIntFromProperty(de, "gidNumber");
                        // Same fallback for the GID: with m_gid 5000, gidNumber absent and
                        // msSFU30GidNumber 5000, gid becomes 5000 and matches.
                        gid = gid ?? DirectoryServices.GetUIntFromProperty(de, "msSFU30GidNumber");

                        bool nameMatched = string.IsNullOrEmpty(m_name) || string.Equals(m_name, cn, StringComparison.OrdinalIgnoreCase);
                        // If a GID filter is set but the group has neither attribute, the lifted
                        // comparison with null is false, so the group is rejected.
                        bool unixIdMatched = !m_gid.HasValue || m_gid == gid;

                        if (nameMatched && unixIdMatched)
                        {
                            // Searching the group's own entry at base scope turns the
                            // DirectoryEntry into a SearchResult carrying
                            // Group.RequiredAttributes, the same shape as results from the other
                            // paths.
                            using (DirectorySearcherEx searcher =
                                new DirectorySearcherEx(m_session, de)
                                {
                                    SearchScope = SearchScope.Base,
                                })
                            {
                                searcher.PropertiesToLoad.AddRange(Group.RequiredAttributes);
                                groupSr = searcher.FindOne();
                            }
                        }
                    }
                }
            }
            return groupSr;
        }

        /// <summary>
        /// Builds an OR filter that matches profiles tied to m_adGroup either by managedBy equal to
        /// the group DN or by a keywords value built from "parentLink" and a SID. That value is
        /// built for the group's current SID and again for each SID from GetListHistorySid, so
        /// profiles linked through any of those SIDs still match.
        /// </summary>
        private ISearchFilter GetAdGroupFilter()
        {
            List<ISearchFilter> adFilter = new List<ISearchFilter>();

            string groupDN = DirectoryServices.GetDNFromLdapPath(m_adGroup.ADsPath);
            string groupSid = string.Format(Consts.GC.STR1_COLON_STR2,
                        "parentLink",
                        DirectoryServices.GetStringSid(m_adGroup.GetDirectoryEntry()));

            adFilter.Add(SearchFilter.EqualityMatch(Consts.Attribute.MANAGED_BY_STR, groupDN));
            adFilter.Add(SearchFilter.EqualityMatch(Consts.Attribute.KEYWORDS_STR, groupSid));
            foreach (string p in DirectoryServices.GetListHistorySid(m_adGroup.GetDirectoryEntry()))
            {
                adFilter.Add(SearchFilter.EqualityMatch(Consts.Attribute.KEYWORDS_STR, string.Format(Consts.GC.STR1_COLON_STR2,
                    "parentLink", p)));
            }
            return SearchFilter.Or(adFilter.ToArray());
        }

        /// <summary>
        /// Lists the domains of the default domain controller's forest by searching the global
        /// catalog for objectCategory "domain". Each result path is turned into a domain name and
        /// then into a Domain through the session.
        /// </summary>
        private List<Domain> GetDomainList()
        {
            List<Domain> zoneDomains = new List<Domain>();
            SearchResultCollection results = null;
            using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_session,
                m_session.DefaultDomainController.Forest))
            {
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                searcher.SearchFilter = SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CATEGORY_STR,
                    "domain");
                try
                {
                    results = searcher.FindAll();
                }
                catch (NoGcException)
                {
                    Trace.Warning("No available GC server, search DC only.");
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    results = searcher.FindAll();
                }
            }
            if (results != null)
            {
                foreach (SearchResult r in results)
                {
                    zoneDomains.Add(m_session.GetDomain(DirectoryServices.GetDomainNameFromLdapPath(r.Path)));
                }
                // The collection is disposed only after every Domain is built, since the paths are
                // read from it.
                results.Dispose();
            }
            return zoneDomains;
        }

        /// <summary>
        /// Runs a subtree search of one whole domain on a DC with all the given filters ANDed, and
        /// copies the hits into a list. Errors from FindAll propagate so the caller can skip an
        /// unreachable domain.
        /// </summary>
        private List<SearchResult> DcSearchProfileResults(List<ISearchFilter> filters, string domainName)
        {
            List<SearchResult> results = new List<SearchResult>();
            // The attribute union is case-insensitive, so a name that appears in several lists is
            // requested once. Loading all four lists lets any profile class in FindAll read what
            // it needs.
            HashSet<string> required_attributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Domain d = m_session.GetDomain(domainName);
            DirectorySearcherEx searcher = new DirectorySearcherEx(m_session, d)
            {
                SearchScope = SearchScope.Subtree,
                Target = DirectorySearcherEx.TargetType.DC,
            };

            foreach (String attr in CimsDataObject.REQUIRED_ATTRIBUTES)
            {
                required_attributes.Add(attr);
            }
            foreach (String attr in Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile.REQUIRED_ATTRIBUTES)
            {
                required_attributes.Add(attr);
            }
            foreach (String attr in Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES)
            {
                required_attributes.Add(attr);
            }
            foreach (String attr in Group.RequiredAttributes)
            {
                required_attributes.Add(attr);
            }

            searcher.PropertiesToLoad.AddRange(required_attributes.ToArray());
            searcher.SearchFilter = SearchFilter.And(filters.ToArray());
            // The collection is disposed before returning; the results have already been copied
            // into the list.
            using (SearchResultCollection sr = searcher.FindAll())
            {
                foreach (SearchResult r in sr)
                {
                    results.Add(r);
                }
            }
            return results;
        }

        public IEnumerable<SearchResult> FindAllSearchResult()
        {
            // Same case-insensitive union as in DcSearchProfileResults, used only by the key path.
            HashSet<string> required_attributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The key path takes priority: when it applies, zone, computer, AD group, name and GID
            // settings are all ignored. It yields at most one result, found by objectGuid across
            // the whole key domain.
            if (m_idGuid != Guid.Empty && !string.IsNullOrEmpty(m_idDomain))
            {
                Domain d = m_session.GetDomain(m_idDomain);
                using (DirectorySearcherEx idSearcher = new DirectorySearcherEx(m_session, d)
                {
                    SearchScope = SearchScope.Subtree
                })
                {
                    foreach (String attr in CimsDataObject.REQUIRED_ATTRIBUTES)
                    {
                        required_attributes.Add(attr);
                    }
                    foreach (String attr in Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile.REQUIRED_ATTRIBUTES)
                    {
                        required_attributes.Add(attr);
                    }
                    foreach (String attr in Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES)
                    {
                        required_attributes.Add(attr);
                    }
                    foreach (String attr in Group.RequiredAttributes)
                    {
                        required_attributes.Add(attr);
                    }

                    idSearcher.PropertiesToLoad.AddRange(required_attributes.ToArray());
                    // The GUID is matched as raw bytes. ToByteArray gives the mixed-endian byte
                    // order that the binary objectGuid attribute uses.
                    idSearcher.SearchFilter = SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_GUID_STR,
                        m_idGuid.ToByteArray());

                    SearchResult r = idSearcher.FindOne();
                    if (r != null)
                    {
                        yield return r;
                    }
                }
                // Ends enumeration even when nothing was found, so no other path runs.
                yield break;
            }
            if (m_container != null)
            {
                List<ISearchFilter> filters = new List<ISearchFilter>();
                SearchScope scope = SearchScope.Base;
                string[] properties = null;
                // A set container means InZone or InComputer ran, so one of m_zone or m_hComputer
                // is non-null; the zone wins if both were set.
                ZoneSchema schema = m_zone != null ?
                    m_zone.Schema : m_hComputer.Schema;
                // There are two ways to detect SFU 3.0 groups: either specify the
                // adGroup, or specify both zone and group name filter.
                if ((schema == ZoneSchema.SFU_3_0 ||
                    schema == ZoneSchema.SFU_3_0_V5) && m_adGroup != null)
                {
                    // For SFU schemas with an AD group, only the direct lookup is used; name and
                    // GID are checked inside GetResultBySfuGroup rather than by filters.
                    SearchResult r = GetResultBySfuGroup(m_adGroup);
                    if (r == null)
                    {
                        yield break; // Not found
                    }
                    yield return r;
                    yield break;                    
                }

                // Each schema maps to a one-level search under the container for
                // serviceConnectionPoint objects with a displayName marker, plus the attribute
                // list of the class that reads them. Dynamic 2.0 and 3.0 map to
                // $CimsGroupVersion2, RFC_2307 and _2 to Version3, Dynamic 5.0 to Version4, and
                // RFC_2307_3 to Version5.
                if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0)
                {
                    scope = SearchScope.OneLevel;
                    properties = CimsDataObject.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CATEGORY_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CLASS_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.DISPLAY_NAME_STR,
                            "$CimsGroupVersion2")));
                }
                else if (schema == ZoneSchema.DALRIVIK_RFC_2307 || schema == ZoneSchema.DALRIVIK_RFC_2307_2)
                {
                    scope = SearchScope.OneLevel;
                    properties = Zalmevik.SolraFen.API.DALRIVIK30.GroupUnixProfile.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CATEGORY_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CLASS_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.DISPLAY_NAME_STR,
                            "$CimsGroupVersion3")));
                }
                else if (schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    scope = SearchScope.OneLevel;
                    properties = Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CATEGORY_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CLASS_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.DISPLAY_NAME_STR,
                            "$CimsGroupVersion4")));
                }
                else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    scope = SearchScope.OneLevel;
                    properties = Zalmevik.SolraFen.API.DALRIVIK50.GroupUnixProfile.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CATEGORY_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CLASS_STR,
                            "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch(Consts.Attribute.DISPLAY_NAME_STR,
                            "$CimsGroupVersion5")));
                }
                else if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
                {
                    // SFU without an AD group searches the subtree under the SFU domain root for
                    // group objects whose msSFU30NisDomain equals the zone's NIS domain.
                    scope = SearchScope.Subtree;
                    properties = Group.RequiredAttributes;
                    // When the search came from InComputer, the NIS domain comes from the
                    // computer's zone.
                    string NISDomain = m_zone != null ? m_zone.NISDomain : m_hComputer.Zone.NISDomain;
                    filters.Add(SearchFilter.And(
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CATEGORY_STR,
                            "group"),
                        SearchFilter.EqualityMatch(Consts.Attribute.OBJECT_CLASS_STR,
                            "group"),
                        SearchFilter.EqualityMatch("msSFU30NisDomain",
                        NISDomain)));
                }

                // The attribute holding the name depends on schema: cn for the older profile
                // kinds, a "login" keywords value for Dynamic 5.0 and RFC_2307_3, and either cn or
                // msSfu30Name for SFU groups.
                if (!string.IsNullOrEmpty(m_name))
                {
                    if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0 ||
                        schema == ZoneSchema.DALRIVIK_RFC_2307_2 || schema == ZoneSchema.DALRIVIK_RFC_2307)
                    {
                        filters.Add(SearchFilter.EqualityMatch(Consts.Attribute.CN_STR, m_name));
                    }
                    if (schema == ZoneSchema.Dynamic_Schema_5_0 || schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        filters.Add(SearchFilter.EqualityMatch(Consts.Attribute.KEYWORDS_STR,
                            string.Format(Consts.GC.STR1_COLON_STR2, "login",
                            m_name)));
                    }
                    if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
                    {
                        filters.Add(SearchFilter.Or(SearchFilter.EqualityMatch(Consts.Attribute.CN_STR, m_name),
                            SearchFilter.EqualityMatch("msSfu30Name", m_name)));
                    }
                }
                // The GID filter likewise depends on schema. With m_gid 5000, RFC schemas get
                // gidNumber "5000", dynamic schemas a keywords value built from "gid" and 5000,
                // and SFU either gidNumber or msSfu30GidNumber.
                if (m_gid.HasValue)
                {
                    // These are automatically added, but in case the group
                    // doesn't have AD group defined....
                    if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0 || schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        filters.Add(SearchFilter.EqualityMatch(Consts.Attribute.KEYWORDS_STR,
                            string.Format(Consts.GC.STR1_COLON_STR2, "gid",
                            m_gid)));
                    }
                    if (schema == ZoneSchema.DALRIVIK_RFC_2307 || schema == ZoneSchema.DALRIVIK_RFC_2307_2 || schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        filters.Add(SearchFilter.EqualityMatch("gidNumber",
                            m_gid.ToString()));
                    }
                    if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
                    {
                        filters.Add(SearchFilter.Or(SearchFilter.EqualityMatch("gidNumber",
                            m_gid.ToString()), SearchFilter.EqualityMatch("msSfu30GidNumber",
                            m_gid.ToString())));
                    }
                }

                // Added last so every other filter is ANDed with the AD group link.
                if (m_adGroup != null)
                {
                    filters.Add(GetAdGroupFilter());
                }


                // Everything in filters is ANDed into one query rooted at the container, with the
                // scope and attributes chosen above.
                using (DirectorySearcherEx searcher = new DirectorySearcherEx(m_session,
                        m_container)
                {
                    SearchScope = scope
                })
                {
                    searcher.PropertiesToLoad.AddRange(properties);
                    searcher.SearchFilter = SearchFilter.And(filters.ToArray());

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult item in results)
                        {
                            yield return item;
                        }
                    }
                }
                yield break;
            }
            // The AD group path needs no container and runs without a known schema. It may yield
            // the SFU group first and then any profiles found below, so one enumeration can mix
            // both kinds.
            if (m_adGroup != null)
            {
                List<ISearchFilter> filters = new List<ISearchFilter>();
                SearchResult sfuGroupSr = GetResultBySfuGroup(m_adGroup);
                if (sfuGroupSr != null)
                {
                    yield return sfuGroupSr;
                }

                // With no schema known, name and GID terms each OR the forms used by different
                // schemas, so a profile of any kind can match.
                if (!string.IsNullOrEmpty(m_name))
                {
                    filters.Add(SearchFilter.Or(SearchFilter.EqualityMatch(Consts.Attribute.CN_STR, m_name),
                        SearchFilter.EqualityMatch(Consts.Attribute.KEYWORDS_STR, string.Format(Consts.GC.STR1_COLON_STR2, "login", m_name))));
                }
                if (m_gid != null)
                {
                    filters.Add(SearchFilter.Or(SearchFilter.EqualityMatch(Consts.Attribute.KEYWORDS_STR, string.Format(Consts.GC.STR1_COLON_STR2, "gid", m_gid)), SearchFilter.EqualityMatch("gidNumber", m_gid.ToString())));
                }
                filters.Add(GetAdGroupFilter());
                // Where to search, in order of priority: only m_zoneDomain; else every domain
                // GetDomains returns for m_zoneForest; else every domain in the default
                // controller's forest.
                if (!string.IsNullOrEmpty(m_zoneDomain))
                {
                    foreach (SearchResult r in DcSearchProfileResults(filters, m_zoneDomain))
                    {
                        yield return r;
                    }
                }
                else if (!string.IsNullOrEmpty(m_zoneForest))
                {
                    // A forest with no stored credential falls back to the session default, whose
                    // user name and password are used to list the domains.
                    Util.ActiveDirectory.Credential credential = m_session.GetCredential(m_zoneForest);
                    if (credential == null)
                    {
                        credential = m_session.DefaultCredential;
                    }
                    Connection conn = credential.ToConnection(m_zoneForest);
                    string[] domains = DirectoryServices.GetDomains(m_zoneForest, conn.UserName,
                        conn.Password);
                    foreach (string domainStr in domains)
                    {
                        List<SearchResult> results = null;
                        // The search is collected into a list inside the try because C# does not
                        // allow yield return within a try that has a catch. A COMException on one
                        // domain is logged and that domain is skipped, so the other domains are
                        // still searched.
                        try
                        {
                            results = DcSearchProfileResults(filters, domainStr);
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            Trace.Error(string.Format("Domain {0} is not available.", domainStr), e);
                            continue;
                        }
                        foreach (SearchResult r in results)
                        {
                            yield return r;
                        }
                    }
                }
                else
                {
                    List<Domain> targetDomains = GetDomainList();
                    foreach (Domain targetDomain in targetDomains)
                    {
                        List<SearchResult> results = null;
                        try
                        {
                            results = DcSearchProfileResults(filters, targetDomain.Name);
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            Trace.Error(string.Format("Domain {0} is not available.", targetDomain.Name), e);
                            continue;
                        }
                        foreach (SearchResult r in results)
                        {
                            yield return r;
                        }
                    }
                }
                yield break;
            }

            // A computer with no groups container yields an empty result instead of the exception
            // below.
            if (m_hComputer != null)
            {
                if (m_hComputer.GetGroupsContainer() == null)
                {
                    yield break; // if password based, no groups container
                }
            }
                        
            // Reached at enumeration time, not at construction, when no key, container or AD group
            // was set and no container-less computer was given.
            throw new InvalidOperationException("We assume either <InZone>, <InComp> or <ADGroup> must exist");
        }

        /// <summary>
        /// FirstOrDefault stops the lazy enumeration after the first hit, so later domains in a
        /// multi-domain search are never queried. Returns null when nothing matches.
        /// </summary>
        public SearchResult FindOneSearchResult()
        {
            return FindAllSearchResult().FirstOrDefault();
        }

        /// <summary>
        /// Turns each SearchResult into a profile object. One Cims instance is created per
        /// enumeration and shared by every profile it yields.
        /// </summary>
        public IEnumerable<IGroupUnixProfile> FindAll()
        {
            Cims cims = new Cims(m_session);
            foreach (SearchResult searchResult in FindAllSearchResult())
            {
                // Any result carrying msSFU30NisDomain is treated as an SFU group. The zone schema
                // decides between the two SFU classes, and a zone whose schema is neither SFU
                // value yields nothing for that result.
                if (DirectoryEntryEx.GetProperties(searchResult, "msSFU30NisDomain") != null &&
                    DirectoryEntryEx.GetProperties(searchResult, "msSFU30NisDomain").Count > 0)
                {
                    cims.GetUserByPath(searchResult.Path);
                    if (m_zone != null && m_zone.Schema == ZoneSchema.SFU_3_0)
                    {
                        yield return new GroupSfuProfile(cims, searchResult);
                    }
                    else if (m_zone != null && m_zone.Schema == ZoneSchema.SFU_3_0_V5)
                    {
                        yield return new DALRIVIK50.SfuGroupUnixProfile(cims, searchResult);
                    }
                    else if (m_zone == null)
                    {
                        // With no zone, the zone is looked up by the group's NIS domain. SFU_3_0
                        // selects GroupSfuProfile and any other schema the DALRIVIK50 SFU class;
                        // if no zone is found, nothing is yielded.
                        string nisDomain = DirectoryEntryEx.GetProperties(searchResult.GetDirectoryEntry(),
                            "msSFU30NisDomain").Value as string;
                        if (!string.IsNullOrEmpty(nisDomain))
                        {
                            Zone z = ZoneSearcher.Create(m_session).NisDomainEquals(nisDomain).FindOne();
                            if (z != null)
                            {
                                if (z.Schema == ZoneSchema.SFU_3_0)
                                {
                                    yield return new GroupSfuProfile(cims, searchResult);
                                }
                                else
                                {
                                    yield return new DALRIVIK50.SfuGroupUnixProfile(cims, searchResult);
                                }
                            }
                        }
                    }
                    // SFU results are finished here and skip the displayName marker handling
                    // below.
                    continue;
                }

                // The first displayName value is the schema marker set by the container filters;
                // it stays null if the attribute is absent.
                string schemaVersion = null;
                //check schemaVersion first
                ResultPropertyValueCollection col = DirectoryEntryEx.GetProperties(searchResult,
                    Consts.Attribute.DISPLAY_NAME_STR);
                if (col != null && col.Count > 0)
                {
                    schemaVersion = col[0] as string;
                }
                // With a zone, the marker picks the class, and an unknown or missing marker yields
                // nothing. The Version4 and Version5 branch casts m_zone to Zone, so that zone
                // must be a Zone instance.
                if (m_zone != null)
                {
                    if (String.Equals(schemaVersion, "$CimsGroupVersion2"))
                    {
                        if (m_adGroup != null)
                        {
                            yield return new DALRIVIK20.GroupUnixProfile(cims, m_zone, m_adGroup, searchResult);
                        }
                        // when there is no adGroup
                        else
                        {
                            yield return new DALRIVIK20.GroupUnixProfile(cims, m_zone, null, searchResult);                       
                        }
                    }
                    else if (String.Equals(schemaVersion, "$CimsGroupVersion3"))
                    {
                        if (m_adGroup != null)
                        {
                            yield return new DALRIVIK30.GroupUnixProfile(cims, m_zone, m_adGroup, searchResult);
                        }
                        // when there is no adGroup
                        else
                        {
                            yield return new DALRIVIK30.GroupUnixProfile(cims, m_zone, null, searchResult);
                        }
                    }
                    else if (String.Equals(schemaVersion, "$CimsGroupVersion5") ||
                        String.Equals(schemaVersion, "$CimsGroupVersion4"))
                    {
                        if (m_adGroup != null)
                        {
                            yield return new DALRIVIK50.GroupUnixProfile(cims, (Zone)m_zone, m_adGroup, searchResult);
                        }
                        // when there is no adGroup
                        else
                        {
                            yield return new DALRIVIK50.GroupUnixProfile(cims, (Zone)m_zone, null, searchResult);
                        }
                    }
                }
                else if (m_hComputer != null)
                {
                    if (m_adGroup != null)
                    {
                        yield return new DALRIVIK50.GroupUnixProfile(cims, m_hComputer, m_adGroup, searchResult);
                    }
                    // when there is no adGroup
                    else
                    {
                        yield return new DALRIVIK50.GroupUnixProfile(cims, m_hComputer, null, searchResult);
                    }
                }
                else
                {
                    if (m_adGroup != null)
                    {
                        if (String.Equals(schemaVersion, "$CimsGroupVersion2"))
                        {
                            yield return new DALRIVIK20.GroupUnixProfile(cims, null, m_adGroup, searchResult);
                        }
                        else if (String.Equals(schemaVersion, "$CimsGroupVersion3"))
                        {
                            yield return new DALRIVIK30.GroupUnixProfile(cims, null, m_adGroup, searchResult);
                        }
                        else if (String.Equals(schemaVersion, "$CimsGroupVersion5") ||
                            String.Equals(schemaVersion, "$CimsGroupVersion4"))
                        {
                            // The typed null selects the DALRIVIK50 constructor overload that takes a
                            // Zone.
                            Zone z = null;
                            yield return new DALRIVIK50.GroupUnixProfile(cims, z, m_adGroup, searchResult);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first wrapped profile or null. Because FindAll skips results it cannot
        /// classify, this can be null even when FindOneSearchResult finds something.
        /// </summary>
        public IGroupUnixProfile FindOne()
        {
            return FindAll().FirstOrDefault();
        }
    }
}
