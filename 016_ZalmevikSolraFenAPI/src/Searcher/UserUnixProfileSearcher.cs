/*
 * Builds directory searches for users' UNIX profiles and turns the hits into profile objects.
 * Fluent setters store criteria in fields and return the same instance for chaining: a composite
 * ID, a zone or hierarchical computer with its users container, an AD user, a name, a UID, profile
 * types, and a zone domain or forest. When enumerated, FindAllSearchResult reads those fields and
 * takes one of four paths in priority order: lookup by ID, a search inside the chosen container, a
 * domain-wide search by AD user, or failure. FindAll wraps each raw result in a profile class,
 * chosen by the SFU NIS domain attribute or by the displayName schema tag. Both finders are lazy
 * iterators, so no directory traffic and no exception happens until the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;


namespace Zalmevik.SolraFen.API.Searcher
{
    /// <summary>
    /// Mutable criteria holder. Each setter overwrites one field, so calling the same setter twice
    /// keeps only the last value, and nothing here synchronizes access to the fields.
    /// </summary>
    public class UserUnixProfileSearcher
    {
        /// <summary>
        /// Private so that instances come only from Create, which attaches m_session.
        /// </summary>
        private UserUnixProfileSearcher()
        {

        }

        /// <summary>
        /// The session is stored without a check. Every search path dereferences it, so a null
        /// session fails only once a finder is enumerated. InZone fails earlier for SFU zones,
        /// because it calls m_session.GetDomain right away.
        /// </summary>
        public static UserUnixProfileSearcher Create(Session session)
        {
            return new UserUnixProfileSearcher()
            {
                m_session = session
            };
        }

        /// <summary>
        /// Expects a composite ID made of GUID text, an '@', then the domain holding the object.
        /// The split keeps at most two parts, so "g@a@b" gives GUID text "g" and domain "a@b". A
        /// key without '@' gives one part and throws. Parse failures from Guid are rethrown as
        /// ArgumentException, so callers see one exception type.
        /// </summary>
        public UserUnixProfileSearcher KeyEquals(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("User UNIX profile ID cannot be null or empty");
            }

            // GetSearcher by GUID
            var segs = key.Split(new[] { '@' }, 2);
            if (segs.Length != 2)
            {
                throw new ArgumentException("Invalid user UNIX profile ID");
            }
            // GUID part
            try
            {
                // Guid accepts its standard string formats. Other text raises FormatException,
                // which is handled below.
                m_idGuid = new Guid(segs[0]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid user UNIX profile ID");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid user UNIX profile ID");
            }

            // Domain part
            m_idDomain = segs[1];

            return this;
        }

        /// <summary>
        /// Stores the user for later. In FindAllSearchResult it selects the SFU shortcut, narrows a
        /// container search through GetAdUserFilter, or, with no ID and no container, drives a
        /// search across domains.
        /// </summary>
        public UserUnixProfileSearcher AdUserEquals(IUser user)
        {
            if (null == user)
            {
                throw new ArgumentException("AD user cannot be null or empty");
            }

            m_adUser = user;

            return this;
        }

        /// <summary>
        /// Each schema matches the name against a different attribute: cn, a "login:" keywords
        /// entry, uid, or uid/msSfu30Name.
        /// </summary>
        public UserUnixProfileSearcher NameEquals(string userUnixName)
        {
            if (string.IsNullOrEmpty(userUnixName))
            {
                throw new ArgumentException("User UNIX profile name cannot be null or empty");
            }

            m_name = userUnixName;

            return this;
        }

        /// <summary>
        /// Stored as a nullable so that "not set" (null) differs from any real value, including 0.
        /// A set UID becomes an extra equality filter.
        /// </summary>
        public UserUnixProfileSearcher UidEquals(long uid)
        {
            m_uid = uid;

            return this;
        }

        /// <summary>
        /// Tested bitwise against Primary and Secondary. The field initializer defaults it to All.
        /// </summary>
        public UserUnixProfileSearcher ProfileTypeEquals(UserProfileTypes profileTypes)
        {
            m_profileTypes = profileTypes;

            return this;
        }

        /// <summary>
        /// Narrows the SFU zone lookup in GetResultBySfuUser. In the AD-user-only path it limits
        /// the search to this one domain and takes precedence over ZoneForestEquals.
        /// </summary>
        public UserUnixProfileSearcher ZoneDomainEquals(string zoneDomain)
        {
            m_zoneDomain = zoneDomain;

            return this;
        }

        /// <summary>
        /// Read only in the AD-user-only path when no zone domain is set. Each domain of this
        /// forest is then searched in turn.
        /// </summary>
        public UserUnixProfileSearcher ZoneForestEquals(string zoneForest)
        {
            m_zoneForest = zoneForest;

            return this;
        }

        /// <summary>
        /// Also picks the container for the container search. For an SFU zone that is the root
        /// entry of the zone's SFU domain, because SFU profiles are user objects found anywhere
        /// below it. For other zones it is the zone's own users container. This overwrites any
        /// container set by InComputer.
        /// </summary>
        public UserUnixProfileSearcher InZone(IZone zone)
        {
            if (null == zone)
            {
                throw new ArgumentException("Zone cannot be null or empty");
            }

            m_zone = zone;

            if (zone.IsSFU)
            {
                // Resolved at once, so directory errors for the SFU domain surface here rather
                // than at enumeration.
                Domain domain = m_session.GetDomain(zone.SFUDomain);
                m_container = m_session.GetDirectoryEntry(domain.Dn);
            }
            else
            {
                m_container = zone.GetUsersContainer();
            }

            return this;
        }

        /// <summary>
        /// Replaces m_container with the computer's users container, which may be null. The last
        /// else branch of FindAllSearchResult turns that case into an empty result.
        /// </summary>
        public UserUnixProfileSearcher InComputer(DALRIVIK50.HierarchicalZoneComputer hComputer)
        {
            if (null == hComputer)
            {
                throw new ArgumentException("Computer zone cannot be null or empty");
            }

            m_hComputer = hComputer;

            m_container = hComputer.GetUsersContainer();

            return this;
        }

        /// <summary>
        /// Returns the user's own entry as a search result when it is an SFU UNIX user meeting the
        /// criteria, else null. It reads msSFU30NisDomain from the user and finds the zone with
        /// that NIS domain. That zone must be the one set by InZone, when one is set. It then
        /// checks name and UID and re-reads the entry with User.RequiredAttributes.
        /// </summary>
        private SearchResult GetResultBySfuUser(IUser adUser)
        {
            SearchResult result = null;

            DirectoryEntry entry = adUser.GetDirectoryEntry();
            string domain = entry.GetProperties("msSFU30NisDomain").Value as string;
            if(!string.IsNullOrEmpty(domain))
            {
                // With ZoneDomainEquals set, the zone lookup is confined to that domain. Otherwise
                // it uses ZoneSearcher's default scope.
                Zone zone = !string.IsNullOrEmpty(m_zoneDomain) ? ZoneSearcher.Create(m_session).NisDomainEquals(domain).InDomain(m_zoneDomain).FindOne()
                                                         : ZoneSearcher.Create(m_session).NisDomainEquals(domain).FindOne();
                if (null != zone)
                {
                    // Zone IDs are compared case-insensitively. With no zone set, any zone
                    // carrying this NIS domain is accepted.
                    if (null == m_zone || string.Equals(m_zone.ID, zone.ID, StringComparison.OrdinalIgnoreCase))
                    {
                        // Match
                        string uid = entry.GetProperties("uid").Value as string;
                        // uid is preferred, and msSfu30Name is read only when uid is absent. The
                        // number below uses the same fallback.
                        if (null == uid)
                        {
                            uid = entry.GetProperties("msSfu30Name").Value as string;
                        }
                        // With m_uid = 1000, a user lacking uidNumber but carrying
                        // msSfu30UidNumber 1000 still matches. If both attributes are absent,
                        // uidNumber stays null and only an unset m_uid matches.
                        long? uidNumber = entry.GetUIntFromProperty("uidNumber");
                        if (null == uidNumber)
                        {
                            uidNumber = entry.GetUIntFromProperty("msSfu30UidNumber");
                        }
                        // An unset name or UID accepts anything. A set name is compared
                        // case-insensitively with the resolved uid. A set UID must equal the
                        // resolved number, and a null number never equals a set UID under lifted
                        // comparison.
                        if (((!string.IsNullOrEmpty(m_name) && string.Equals(m_name, uid, StringComparison.OrdinalIgnoreCase)) || string.IsNullOrEmpty(m_name))
                            && (m_uid == null || (m_uid == uidNumber)))
                        {
                            // Base scope returns only the entry itself, so this re-reads the user
                            // with the needed attributes instead of searching beneath it.
                            using (var searcher = new DirectorySearcherEx(m_session, entry))
                            {
                                searcher.SearchScope = SearchScope.Base;
                                searcher.PropertiesToLoad.AddRange(User.RequiredAttributes);
                                result = searcher.FindOne();
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds an OR matching profile objects tied to m_adUser. The object's managedBy equals
        /// the user's DN, or a keywords value reads "parentLink:&lt;sid&gt;" for the current SID or
        /// any SID in the user's history. A user with two history SIDs yields four alternatives.
        /// Requires m_adUser to be non-null.
        /// </summary>
        private ISearchFilter GetAdUserFilter()
        {
            var filters = new List<ISearchFilter>();
            string userDn = DirectoryServices.GetDNFromLdapPath(m_adUser.ADsPath);
            string parentLinkFilter = string.Format("{0}:{1}", "parentLink", DirectoryServices.GetStringSid(m_adUser.GetDirectoryEntry()));

            filters.Add(SearchFilter.EqualityMatch("managedBy", userDn));
            filters.Add(SearchFilter.EqualityMatch("keywords", parentLinkFilter));
            foreach (string sidString in DirectoryServices.GetListHistorySid(m_adUser.GetDirectoryEntry()))
            {
                filters.Add(SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "parentLink", sidString)));
            }

            return SearchFilter.Or(filters.ToArray());
        }

        /// <summary>
        /// Lists the domains of the default domain controller's forest by querying the global
        /// catalog for objects of category domain. When no GC is available it falls back to a plain
        /// DC search. Each hit's LDAP path becomes a domain name, resolved through the session.
        /// </summary>
        private List<Domain> GetDomainList()
        {
            var domains = new List<Domain>();

            SearchResultCollection results = null;
            using (var collector = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest))
            {
                collector.Target = DirectorySearcherEx.TargetType.GC;
                collector.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "domain");
                try
                {
                    results = collector.FindAll();
                }
                catch (NoGcException)
                {
                    // The fallback reuses the same filter, so it covers only what the DC itself
                    // can see.
                    Trace.Warning("No available GC server, search DC only.");
                    collector.Target = DirectorySearcherEx.TargetType.DC;
                    results = collector.FindAll();
                }
            }

            if (null != results)
            {
                foreach (SearchResult result in results)
                {          
                    domains.Add(m_session.GetDomain(DirectoryServices.GetDomainNameFromLdapPath(result.Path)));
                }
                // Every result has already been turned into a Domain, so the returned list does
                // not depend on the disposed collection.
                results.Dispose();
            }

            return domains;
        }

        /// <summary>
        /// Searches one domain's subtree on a DC with all filters ANDed. It loads the union of
        /// every profile kind's attribute set, so any hit can be wrapped later. The HashSet drops
        /// names that appear in more than one set, ignoring case. Results are copied into a list so
        /// that the whole search, including a COMException from an unreachable domain, finishes
        /// before the caller yields. C# does not allow yield return inside a try that has a catch,
        /// so callers wrap only this call.
        /// </summary>
        private List<SearchResult> DcSearchProfileResults(List<ISearchFilter> filters, string domainName)
        {
            List<SearchResult> searchResults = new List<SearchResult>();
            var propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Domain domain = m_session.GetDomain(domainName);
            var searcher = new DirectorySearcherEx(m_session, domain);
            searcher.SearchScope = SearchScope.Subtree;
            searcher.Target = DirectorySearcherEx.TargetType.DC;
            foreach (string propertyName in CimsDataObject.REQUIRED_ATTRIBUTES)
            {
                propertyNames.Add(propertyName);
            }
            foreach (string propertyName in DALRIVIK30.UserUnixProfile.REQUIRED_ATTRIBUTES)
            {
                propertyNames.Add(propertyName);
            }
            foreach (string propertyName in DALRIVIK50.UserUnixProfile.REQUIRED_ATTRIBUTES)
            {
                propertyNames.Add(propertyName);
            }
            foreach (string propertyName in User.RequiredAttributes)
            {
                propertyNames.Add(propertyName);
            }
            searcher.PropertiesToLoad.AddRange(propertyNames.ToArray());
            // Every criterion must hold: the optional name and UID alternatives plus the AD user
            // link.
            searcher.SearchFilter = SearchFilter.And(filters.ToArray());
            using (var results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    searchResults.Add(result);
                }
            }

            return searchResults;
        }

        /// <summary>
        /// Lazy iterator. Only the first branch whose precondition holds runs, so an ID set by
        /// KeyEquals wins over zone, computer and user criteria. Nothing runs and nothing throws
        /// until enumeration begins.
        /// </summary>
        public IEnumerable<SearchResult> FindAllSearchResult()
        {
            var propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Both halves of the composite ID must be present. KeyEquals sets them together.
            if (m_idGuid != Guid.Empty && !string.IsNullOrEmpty(m_idDomain))
            {
                Domain domain = m_session.GetDomain(m_idDomain);
                // Searches the whole domain by objectGUID and loads every attribute set, because
                // the object's kind is not known in advance.
                using (var idSearcher = new DirectorySearcherEx(m_session, domain))
                {
                    idSearcher.SearchScope = SearchScope.Subtree;
                    foreach (string propertyName in CimsDataObject.REQUIRED_ATTRIBUTES)
                    {
                        propertyNames.Add(propertyName);
                    }
                    foreach(string propertyName in DALRIVIK30.UserUnixProfile.REQUIRED_ATTRIBUTES)
                    {
                        propertyNames.Add(propertyName);
                    }
                    foreach (string propertyName in DALRIVIK50.UserUnixProfile.REQUIRED_ATTRIBUTES)
                    {
                        propertyNames.Add(propertyName);
                    }
                    foreach(string propertyName in User.RequiredAttributes)
                    {
                        propertyNames.Add(propertyName);
                    }
                    idSearcher.PropertiesToLoad.AddRange(propertyNames.ToArray());
                    // objectGUID is matched against the binary form of the GUID.
                    idSearcher.SearchFilter = SearchFilter.EqualityMatch("objectGUID", m_idGuid.ToByteArray());
                    var result = idSearcher.FindOne();
                    if (null != result)
                    {
                        yield return result;
                    }
                }
            }
            else if (null != m_container)
            {
                var filters = new List<ISearchFilter>();
                // Defaults that each schema branch below replaces.
                SearchScope scope = SearchScope.Base;
                string[] properties = null;

                // m_container is set only by InZone or InComputer, so one of these is non-null. A
                // zone set by InZone is preferred when both were set.
                ZoneSchema schema = (m_zone != null) ? m_zone.Schema : m_hComputer.Schema;
                if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
                {
                    // For an SFU zone with a known user, the user's own entry is the profile.
                    // GetResultBySfuUser's checks replace the container search, and at most one
                    // result comes back.
                    if (m_adUser != null)
                    {
                        var result = GetResultBySfuUser(m_adUser);
                        if (null == result)
                        {
                            yield break;
                        }
                        
                        yield return result;

                        yield break;
                    }
                }

                // Each non-SFU schema keeps profiles as serviceConnectionPoint objects directly
                // under the container. They are told apart by a version tag in displayName, and
                // each schema loads its own attribute set.
                if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0)
                {
                    scope = SearchScope.OneLevel;
                    properties = CimsDataObject.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(new ISearchFilter[]{
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsUserVersion2")
                    }));
                }
                else if (schema == ZoneSchema.DALRIVIK_RFC_2307 || schema == ZoneSchema.DALRIVIK_RFC_2307_2)
                {
                    scope = SearchScope.OneLevel;
                    properties = DALRIVIK30.UserUnixProfile.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(new ISearchFilter[]{
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsUserVersion3"),
                    }));
                }
                else if(schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    scope = SearchScope.OneLevel;
                    properties = DALRIVIK50.UserUnixProfile.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(new ISearchFilter[]{
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsUserVersion4"),
                    }));
                }
                else if (schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                {
                    scope = SearchScope.OneLevel;
                    properties = DALRIVIK50.UserUnixProfile.REQUIRED_ATTRIBUTES;
                    filters.Add(SearchFilter.And(new ISearchFilter[]{
                        SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"),
                        SearchFilter.EqualityMatch("displayName", "$CimsUserVersion5"),
                    }));
                }
                else if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
                {
                    // Without an AD user, SFU profiles are ordinary user objects anywhere below
                    // the SFU domain root that carry the zone's NIS domain.
                    scope = SearchScope.Subtree;
                    properties = User.RequiredAttributes;
                    // A computer-only search takes the NIS domain from the computer's zone.
                    string nisDomain = (m_zone != null) ? m_zone.NISDomain : m_hComputer.Zone.NISDomain;
                    filters.Add(SearchFilter.And(new ISearchFilter[]{
                        SearchFilter.EqualityMatch("objectCategory", "user"),
                        SearchFilter.EqualityMatch("objectClass", "user"),
                        SearchFilter.EqualityMatch("msSFU30NisDomain", nisDomain),
                    }));
                }
                // Each schema keeps the UNIX name in a different place. For example, the name
                // "tester" on Dynamic_Schema_5_0 becomes a filter for keywords equal to
                // "login:tester".
                if (!string.IsNullOrEmpty(m_name))
                {
                    if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0)
                    {
                        filters.Add(SearchFilter.EqualityMatch("cn", m_name));
                    }
                    if (schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        filters.Add(SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "login", m_name)));
                    }
                    if (schema == ZoneSchema.DALRIVIK_RFC_2307 || schema == ZoneSchema.DALRIVIK_RFC_2307_2 || schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        filters.Add(SearchFilter.EqualityMatch("uid", m_name));
                    }
                    if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
                    {
                        filters.Add(SearchFilter.Or(new ISearchFilter[]
                        {
                            SearchFilter.EqualityMatch("uid", m_name),
                            SearchFilter.EqualityMatch("msSfu30Name", m_name)
                        }));
                    }
                }
                // The UID works the same way: a "uid:<n>" keywords entry for the dynamic schemas,
                // uidNumber for the RFC schemas, and uidNumber or msSfu30UidNumber for SFU. For
                // example, UID 1000 on Dynamic_Schema_3_0 becomes keywords "uid:1000".
                if (null != m_uid)
                {
                    if (schema == ZoneSchema.Dynamic_Schema_2_0 || schema == ZoneSchema.Dynamic_Schema_3_0 || schema == ZoneSchema.Dynamic_Schema_5_0)
                    {
                        filters.Add(SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "uid", m_uid)));
                    }
                    if (schema == ZoneSchema.DALRIVIK_RFC_2307 || schema == ZoneSchema.DALRIVIK_RFC_2307_2 || schema == ZoneSchema.DALRIVIK_RFC_2307_3)
                    {
                        filters.Add(SearchFilter.EqualityMatch("uidNumber", m_uid.ToString()));
                    }
                    if (schema == ZoneSchema.SFU_3_0 || schema == ZoneSchema.SFU_3_0_V5)
                    {
                        filters.Add(SearchFilter.Or(new ISearchFilter[]
                        {
                            SearchFilter.EqualityMatch("uidNumber", m_uid.ToString()),
                            SearchFilter.EqualityMatch("msSfu30UidNumber", m_uid.ToString()),
                        }));
                    }
                }
                
                // For SFU schemas this is reached only without an AD user, since that case
                // returned above. So here it ties non-SFU profiles to the user.
                if (null != m_adUser)
                {
                    filters.Add(GetAdUserFilter());
                }

                using (var searcher = new DirectorySearcherEx(m_session, m_container))
                {
                    searcher.SearchScope = scope;
                    searcher.PropertiesToLoad.AddRange(properties);
                    searcher.SearchFilter = SearchFilter.And(filters.ToArray());
                    using (var results = searcher.FindAll())
                    {
                        // A classic zone is one that is not hierarchical. Computer-only searches
                        // have no m_zone and take the hierarchical branch.
                        var isClassic = null != m_zone && !m_zone.IsHierarchical;
                        foreach (SearchResult result in results)
                        {
                            // keywords is parsed once per result to read altIndex.
                            CimsData data = new CimsData(result.Properties["keywords"]);
                            // In a classic zone altIndex is ignored. Every hit counts as primary
                            // and is returned only when Primary is requested.
                            if (isClassic)
                            {
                                if ((m_profileTypes & UserProfileTypes.Primary) != 0)
                                {
                                    yield return result;
                                }
                            }
                            else
                            {
                                // A result without altIndex is primary. A result with altIndex is
                                // secondary only when the value parses to 1 or more: "2" is
                                // returned, "0" is dropped silently, and "x" is dropped with an
                                // error logged. No result can pass both checks, so each is yielded
                                // at most once.
                                if ((m_profileTypes & UserProfileTypes.Primary) != 0 && data[ALTINDEX_KEY].Count == 0)
                                {
                                    yield return result;
                                }
                                if ((m_profileTypes & UserProfileTypes.Secondary) != 0 && data[ALTINDEX_KEY].Count != 0)
                                {
                                    int index = 0;
                                    if (Int32.TryParse((string)data[ALTINDEX_KEY].Value, out index))
                                    {
                                        if (index >= 1)
                                        {
                                            yield return result;
                                        }
                                    }
                                    else
                                    {
                                        Trace.Error("Failed to parse value of altIndex to a number.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if(null != m_adUser)
            {
                // Find UNIX user by ADUser only
                // Check SFU 3.0
                var filters = new List<ISearchFilter>();

                // With an AD user and no container, the SFU check runs first. Its match, if any,
                // is yielded before the domain-wide results.
                SearchResult sfuResult = GetResultBySfuUser(m_adUser);
                if (null != sfuResult)
                {
                    yield return sfuResult;
                }

                // With no schema to go by, the name is matched against every place a schema may
                // keep it.
                if (!string.IsNullOrEmpty(m_name))
                {
                    filters.Add(SearchFilter.Or(new ISearchFilter[]
                    {
                        SearchFilter.EqualityMatch("cn", m_name),
                        SearchFilter.EqualityMatch("uid", m_name),
                        SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "login", m_name))
                    }));
                }
                if (null != m_uid)
                {
                    filters.Add(SearchFilter.Or(new ISearchFilter[]
                    {
                        SearchFilter.EqualityMatch("keywords", string.Format("{0}:{1}", "uid", m_uid)),
                        SearchFilter.EqualityMatch("uidNumber", m_uid.ToString())
                    }));
                }
                // The user link is always required, so only profiles belonging to m_adUser are
                // found.
                filters.Add(GetAdUserFilter());
                // Scope order: the single zone domain if set, else every domain of the named
                // forest, else every domain GetDomainList finds.
                if (!string.IsNullOrEmpty(m_zoneDomain))
                {
                    foreach (SearchResult searchResult in DcSearchProfileResults(filters, m_zoneDomain))
                    {
                        yield return searchResult;
                    }
                }
                else if (!string.IsNullOrEmpty(m_zoneForest))
                {
                    // Credentials for the forest fall back to the session default. They are used
                    // to list the forest's domains.
                    var credential = m_session.GetCredential(m_zoneForest);
                    if (null == credential)
                    {
                        credential = m_session.DefaultCredential;
                    }
                    var conn = credential.ToConnection(m_zoneForest);
                    string[] domainNames = DirectoryServices.GetDomains(m_zoneForest, conn.UserName, conn.Password);
                    foreach (string domainName in domainNames)
                    {
                        List<SearchResult> results = null;
                        // An unreachable domain is logged and skipped so the remaining domains are
                        // still searched. Results already yielded from earlier domains stay with
                        // the caller.
                        try
                        {
                            results = DcSearchProfileResults(filters, domainName);
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            Trace.Error(string.Format("Domain {0} is not available.", domainName), e);
                            continue;
                        }
                        foreach (SearchResult searchResult in results)
                        {
                            yield return searchResult;
                        }
                    }
                }
                else
                {
                    // Each domain GetDomainList returns gets the same skip on COMException.
                    foreach (Domain domain in GetDomainList())
                    {
                        List<SearchResult> results = null;
                        try
                        {
                            results = DcSearchProfileResults(filters, domain.Name);
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            Trace.Error(string.Format("Domain {0} is not available.", domain.Name), e);
                            continue;
                        }
                        foreach (SearchResult searchResult in results)
                        {
                            yield return searchResult;
                        }
                    }
                }
            }
            else
            {
                // InComputer on a computer with no users container leaves m_container null, which
                // gives an empty sequence instead of the exception below. A searcher with only
                // name, UID or type criteria throws here, at enumeration time.
                if (null != m_hComputer && (null == m_hComputer.GetUsersContainer()))
                {
                    yield break;
                }
                throw new InvalidOperationException("We assume either <InZone>, <InComp> or <ADUser> must exist");
            }
        }

        /// <summary>
        /// FirstOrDefault stops the iterator after the first hit, so later domains and results are
        /// never queried. Returns null when nothing matches.
        /// </summary>
        public SearchResult FindOneSearchResult()
        {
            return FindAllSearchResult().FirstOrDefault();
        }

        /// <summary>
        /// Converts each raw result into a profile object. Results fitting no case below are
        /// skipped silently. Exceptions from FindAllSearchResult also surface only during
        /// enumeration.
        /// </summary>
        public IEnumerable<IUserUnixProfile> FindAll()
        {
            // One Cims instance over the session is shared by every profile built in this
            // enumeration.
            Cims cims = new Cims(m_session);
            foreach (SearchResult result in FindAllSearchResult())
            {
                // A non-empty msSFU30NisDomain marks an SFU user object. Every other result is
                // treated as a serviceConnectionPoint profile.
                if (!(null == result.GetProperties("msSFU30NisDomain")
                    || result.GetProperties("msSFU30NisDomain").Count <= 0)) // MicrosoftService for UNIX
                {
                    // SFU profiles count only as primary, so they are dropped when only Secondary
                    // is requested.
                    if ((m_profileTypes & UserProfileTypes.Primary) != 0)
                    {
                        cims.GetUserByPath(result.Path);
                        // Only a zone with schema SFU_3_0 or SFU_3_0_V5 yields an SFU profile
                        // here. When m_zone is set with any other schema, the result is dropped.
                        if (null != m_zone && m_zone.Schema == ZoneSchema.SFU_3_0)
                        {
                            UserSfuProfile profile = new UserSfuProfile(cims, result);

                            yield return profile;
                        }
                        else if (null != m_zone && m_zone.Schema == ZoneSchema.SFU_3_0_V5)
                        {
                            DALRIVIK50.SfuUserUnixProfile profile = new DALRIVIK50.SfuUserUnixProfile(cims, result);

                            yield return profile;
                        }
                        else if (null == m_zone)
                        {
                            // Without a zone, the zone is found by the user's NIS domain. SFU_3_0
                            // maps to UserSfuProfile and every other schema to the DALRIVIK50 SFU
                            // class. With no matching zone, no profile is built.
                            string domain = result.GetDirectoryEntry().GetProperties("msSFU30NisDomain").Value as string;
                            if (!string.IsNullOrEmpty(domain))
                            {
                                Zone zone = ZoneSearcher.Create(m_session).NisDomainEquals(domain).FindOne();
                                if (null != zone)
                                {
                                    if (zone.Schema == ZoneSchema.SFU_3_0)
                                    {
                                        UserSfuProfile profile = new UserSfuProfile(cims, result);

                                        yield return profile;
                                    }
                                    else
                                    {
                                        DALRIVIK50.SfuUserUnixProfile profile = new DALRIVIK50.SfuUserUnixProfile(cims, result);

                                        yield return profile;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The first displayName value is the version tag that FindAllSearchResult
                    // filtered on. string.Equals compares it case-sensitively.
                    string schemaVersion = null;
                    ResultPropertyValueCollection property = result.GetProperties("displayName");
                    CimsData data = new CimsData(result.Properties["keywords"]);
                    if (null != property && property.Count > 0)
                    {
                        schemaVersion = property[0] as string;
                    }
                    // Context is checked in the order zone, computer, AD user. A search by ID
                    // alone reaches none of these and yields no non-SFU profile.
                    if (null != m_zone)
                    {
                        if (string.Equals(schemaVersion, "$CimsUserVersion2"))
                        {
                            if ((m_profileTypes & UserProfileTypes.Primary) != 0)
                            {
                                if (m_adUser != null)
                                {
                                    yield return new DALRIVIK20.UserUnixProfile(cims, m_zone, m_adUser, result);
                                }
                                else
                                {
                                    yield return new DALRIVIK20.UserUnixProfile(cims, m_zone, null, result);
                                }
                            }
                        }
                        else if (string.Equals(schemaVersion, "$CimsUserVersion3"))
                        {
                            if ((m_profileTypes & UserProfileTypes.Primary) != 0)
                            {
                                if (m_adUser != null)
                                {
                                    yield return new DALRIVIK30.UserUnixProfile(cims, m_zone, m_adUser, result);
                                }
                                else
                                {
                                    yield return new DALRIVIK30.UserUnixProfile(cims, m_zone, null, result);
                                }
                            }
                        }
                        else if (string.Equals(schemaVersion, "$CimsUserVersion5") || string.Equals(schemaVersion, "$CimsUserVersion4"))
                        {
                            // Same altIndex rule as in FindAllSearchResult: no altIndex means
                            // primary, a value of 1 or more means secondary, and an unparsable
                            // value is logged and dropped.
                            if ((m_profileTypes & UserProfileTypes.Primary) != 0 && data[ALTINDEX_KEY].Count == 0)
                            {
                                if (m_adUser != null)
                                {
                                    // The cast to Zone throws InvalidCastException if m_zone is an
                                    // IZone of another type.
                                    yield return new DALRIVIK50.UserUnixProfile(cims, (Zone)m_zone, m_adUser, result);
                                }
                                else
                                {
                                    yield return new DALRIVIK50.UserUnixProfile(cims, (Zone)m_zone, null, result);
                                }
                            }
                            if ((m_profileTypes & UserProfileTypes.Secondary) != 0 && data[ALTINDEX_KEY].Count != 0)
                            {
                                int index = 0;
                                if (Int32.TryParse((string)data[ALTINDEX_KEY].Value, out index))
                                {
                                    if (index >= 1)
                                    {
                                        if (m_adUser != null)
                                        {
                                            yield return new DALRIVIK50.UserUnixProfile(cims, (Zone)m_zone, m_adUser, result);
                                        }
                                        else
                                        {
                                            yield return new DALRIVIK50.UserUnixProfile(cims, (Zone)m_zone, null, result);
                                        }
                                    }
                                }
                                else
                                {
                                    Trace.Error("Failed to parse value of altIndex to a number.");
                                }
                            }
                        }
                    }
                    else if (null != m_hComputer)
                    {
                        // A hierarchical computer always yields a DALRIVIK50 profile, whatever the
                        // displayName tag says.
                        if ((m_profileTypes & UserProfileTypes.Primary) != 0 && data[ALTINDEX_KEY].Count == 0)
                        {
                            if (null != m_adUser)
                            {
                                yield return new DALRIVIK50.UserUnixProfile(cims, m_hComputer, m_adUser, result);
                            }
                            else
                            {
                                yield return new DALRIVIK50.UserUnixProfile(cims, m_hComputer, null, result);
                            }
                        }
                        if ((m_profileTypes & UserProfileTypes.Secondary) != 0 && data[ALTINDEX_KEY].Count != 0)
                        {
                            int index = 0;
                            if (Int32.TryParse((string)data[ALTINDEX_KEY].Value, out index))
                            {
                                if (index >= 1)
                                {
                                    if (null != m_adUser)
                                    {
                                        yield return new DALRIVIK50.UserUnixProfile(cims, m_hComputer, m_adUser, result);
                                    }
                                    else
                                    {
                                        yield return new DALRIVIK50.UserUnixProfile(cims, m_hComputer, null, result);
                                    }
                                }
                            }
                            else
                            {
                                Trace.Error("Failed to parse value of altIndex to a number.");
                            }
                        }
                    }
                    else if (null != m_adUser)
                    {
                        if (string.Equals(schemaVersion, "$CimsUserVersion2"))
                        {
                            if ((m_profileTypes & UserProfileTypes.Primary) != 0)
                            {
                                yield return new DALRIVIK20.UserUnixProfile(cims, null, m_adUser, result);
                            }
                        }
                        else if (string.Equals(schemaVersion, "$CimsUserVersion3"))
                        {
                            if ((m_profileTypes & UserProfileTypes.Primary) != 0)
                            {
                                yield return new DALRIVIK30.UserUnixProfile(cims, null, m_adUser, result);
                            }
                        }
                        else if (string.Equals(schemaVersion, "$CimsUserVersion5") || string.Equals(schemaVersion, "$CimsUserVersion4"))
                        {
                            // A null typed as Zone selects the zone overload of the constructor. A
                            // bare null could not choose between it and the computer overload.
                            Zone zone = null;
                            if ((m_profileTypes & UserProfileTypes.Primary) != 0 && data[ALTINDEX_KEY].Count == 0)
                            {
                                yield return new DALRIVIK50.UserUnixProfile(cims, zone, m_adUser, result);
                            }
                            if ((m_profileTypes & UserProfileTypes.Secondary) != 0 && data[ALTINDEX_KEY].Count != 0)
                            {
                                int index = 0;
                                if (Int32.TryParse((string)data[ALTINDEX_KEY].Value, out index))
                                {
                                    if (index >= 1)
                                    {
                                        yield return new DALRIVIK50.UserUnixProfile(cims, zone, m_adUser, result);
                                    }
                                }
                                else
                                {
                                    Trace.Error("Failed to parse value of altIndex to a number.");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first converted profile or null, stopping enumeration early. Raw hits that
        /// FindAll skips do not count, so a later convertible hit is still returned.
        /// </summary>
        public IUserUnixProfile FindOne()
        {
            return FindAll().FirstOrDefault();
        }

        /// <summary>
        /// Key in the parsed keywords that marks a secondary profile and holds its index.
        /// </summary>
        private const string ALTINDEX_KEY = "altIndex";

        /// <summary>
        /// Set once by Create. Every directory call goes through it.
        /// </summary>
        private Session m_session;

        // Composite ID
        private string m_idDomain;
        /// <summary>
        /// Stays Guid.Empty until KeyEquals parses an ID. Together with m_idDomain it selects the
        /// ID path.
        /// </summary>
        private Guid m_idGuid = Guid.Empty;

        // Common Search Filter
        private string m_name;
        /// <summary>
        /// Null means no UID criterion.
        /// </summary>
        private long? m_uid;

        private IUser m_adUser;
        /// <summary>
        /// FindAll tests it bitwise in every branch, so a value with neither the Primary nor the
        /// Secondary bit yields nothing.
        /// </summary>
        private UserProfileTypes m_profileTypes = UserProfileTypes.All;

        // Computer
        private IZone m_zone;
        /// <summary>
        /// Set by InComputer. When m_zone is null it supplies the schema, the NIS domain and the
        /// profile context.
        /// </summary>
        private DALRIVIK50.HierarchicalZoneComputer m_hComputer;
        // Zone/Computer
        private DirectoryEntry m_container;

        /// <summary>
        /// Set by ZoneDomainEquals. Read by GetResultBySfuUser and by the AD-user-only path.
        /// </summary>
        private string m_zoneDomain;
        /// <summary>
        /// Set by ZoneForestEquals. Read only when m_zoneDomain is empty.
        /// </summary>
        private string m_zoneForest;
    }
}
