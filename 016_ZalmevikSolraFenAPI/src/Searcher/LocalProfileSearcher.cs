using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevik.SolraFen.API.DALRIVIK50;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.ActiveDirectory;

namespace Zalmevik.SolraFen.API.Searcher
{
    /// <summary>
    /// Parent class for local UNIX profile searcher
    /// </summary>
    public abstract class LocalProfileSearcher
    {
        Guid m_idGuid = Guid.Empty;
        string m_idDomain = null;

        /// <summary>
        /// Identifying filter for search, for internal use
        /// </summary>
        /// <param name="key">The identification of a local UNIX profile</param>
        /// <returns>The id filter</returns>
        public LocalProfileSearcher KeyEquals(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Local UNIX profile ID cannot be null or empty");
            // Splits at the first '@' only, so the domain part may itself contain '@'. Example:
            // "<guid>@corp.example" gives the GUID text and the domain.
            string[] ids = key.Split(new char[] { '@' }, 2);
            if (ids.Length != 2)
                throw new ArgumentException("Invalid local UNIX profile ID");
            // Guid parsing errors are turned into ArgumentException so callers see one exception
            // type for any malformed ID.
            try
            {
                m_idGuid = new Guid(ids[0]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid local UNIX profile ID");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid local UNIX profile ID");
            }
            m_idDomain = ids[1];
            return this;
        }

        protected IZone m_zone = null;
        protected HierarchicalZoneComputer m_hComputer = null;
        protected string m_zoneDomain = null;
        protected string m_zoneForest = null;
        protected Session m_session = null;
        protected DirectoryEntry m_container = null;
        protected string m_name = null;
        protected long? m_uid = null;
        protected long? m_gid = null;


        /// <summary>
        /// Find a local profile result in assigned zone domain
        /// </summary>
        /// <param name="zoneDomain">The zone domain</param>
        /// <returns>The LocalProfileSearcher</returns>
        public LocalProfileSearcher ZoneDomainEquals(string zoneDomain)
        {
            m_zoneDomain = zoneDomain;
            return this;
        }

        /// <summary>
        /// Find a local profile result in assigned zone forest
        /// </summary>
        /// <param name="zoneForest">The zone forest</param>
        /// <returns>The LocalProfileSearcher</returns>
        public LocalProfileSearcher ZoneForestEquals(string zoneForest)
        {
            m_zoneForest = zoneForest;
            return this;
        }
        
        /// <summary>
        /// Lists every domain in the forest of the default domain controller, querying the global
        /// catalog first and only the domain controller when no GC answers.
        /// </summary>
        List<Domain> GetDomainList()
        {
            List<Domain> domainList = new List<Domain>();
            SearchResultCollection findResults = null;
            using (var searcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest))
            {
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                searcher.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "domain");
                try
                {
                    findResults = searcher.FindAll();
                }
                catch (NoGcException)
                {
                    Trace.Warning("No available GC server, search DC only.");
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    findResults = searcher.FindAll();
                }
            }
            if (findResults != null)
            {
                foreach (SearchResult findResult in findResults)
                {
                    domainList.Add(m_session.GetDomain(DirectoryServices.GetDomainNameFromLdapPath(findResult.Path)));
                }
                // The result collection is disposed only after its paths have been read; it
                // outlives the searcher's using block.
                findResults.Dispose();
            }
            return domainList;
        }
        
        protected abstract List<ISearchFilter> GetFilter();

        public abstract string[] GetPropertiesToLoad();

        /// <summary>
        /// Searches one domain's whole subtree on a domain controller with the subclass's filter
        /// and attributes. The results are copied into a list so the collection can be disposed
        /// before the caller iterates.
        /// </summary>
        List<SearchResult> DcSearchProfileResults(string domainName)
        {
            List<SearchResult> results = new List<SearchResult>();
            Domain domainZone = m_session.GetDomain(domainName);
            var searcher = new DirectorySearcherEx(m_session, domainZone);
            searcher.SearchScope = SearchScope.Subtree;
            searcher.Target = DirectorySearcherEx.TargetType.DC;
            searcher.PropertiesToLoad.AddRange(GetPropertiesToLoad());
            searcher.SearchFilter = SearchFilter.And(GetFilter().ToArray());

            using (var findResult = searcher.FindAll())
            {
                foreach (SearchResult result in findResult)
                {
                    results.Add(result);
                }
            }
            return results;
        }

        /// <summary>
        /// Find all search results
        /// </summary>
        /// <returns>The enumerator of search results. If no profile is found, empty will be returned.</returns>
        public IEnumerable<SearchResult> FindAllSearchResult()
        {
            // filter by id
            if (m_idGuid != Guid.Empty && !string.IsNullOrEmpty(m_idDomain))
            {
                Domain idDomainZone = m_session.GetDomain(m_idDomain);
                using (DirectorySearcherEx idSearcher = new DirectorySearcherEx(m_session, idDomainZone))
                {
                    idSearcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                    idSearcher.PropertiesToLoad.AddRange(GetPropertiesToLoad());
                    // Guid.ToByteArray gives the little-endian field layout that objectGUID
                    // stores, so the bytes match the binary attribute rather than the text form of
                    // the GUID.
                    idSearcher.SearchFilter = SearchFilter.EqualityMatch("objectGUID", m_idGuid.ToByteArray());
                    SearchResult searchResult = idSearcher.FindOne();
                    if (searchResult != null)
                        yield return searchResult;
                }
            }
            else if (m_container != null)
            {
                // Base scope matches only the container object itself; the two schemas below keep
                // each profile as a child of the container, so they search one level down instead.
                SearchScope s = SearchScope.Base;

                // When m_container is set, InZone or InComputer assigned it together with m_zone
                // or m_hComputer, so one of the two is non-null here.
                ZoneSchema schema = m_zone != null ? m_zone.Schema : m_hComputer.Schema;
                if (schema == ZoneSchema.DALRIVIK_RFC_2307_3 || schema == ZoneSchema.Dynamic_Schema_5_0)
                {
                    s = SearchScope.OneLevel;
                }
                using (var searcher = new DirectorySearcherEx(m_session, m_container))
                {
                    searcher.SearchScope = s;
                    searcher.PropertiesToLoad.AddRange(GetPropertiesToLoad());
                    searcher.SearchFilter = SearchFilter.And(GetFilter().ToArray());
                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            yield return result;
                        }
                    }
                }

            }
            else
            {
                // check computer zone container
                if (m_hComputer != null && m_container == null)
                    yield break;
                // first search assiged zone or domain zone
                if (!String.IsNullOrEmpty(m_zoneDomain))
                {
                    List<SearchResult> searchResults = DcSearchProfileResults(m_zoneDomain);
                    foreach (var result in searchResults)
                        yield return result;
                }
                else if (!String.IsNullOrEmpty(m_zoneForest))
                {
                    var credential = m_session.GetCredential(m_zoneForest);
                    // Falls back to the session's default credential when none is registered for
                    // the forest.
                    if(credential == null) credential = m_session.DefaultCredential;
                    var connection = credential.ToConnection(m_zoneForest);

                    string[] domains = DirectoryServices.GetDomains(m_zoneForest, connection.UserName, connection.Password);
                    foreach (string domainName in domains)
                    {
                        List<SearchResult> searchResults = null;
                        try
                        {
                            searchResults = DcSearchProfileResults(domainName);
                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            Trace.Error(String.Format("Domain {0} is not available.", domainName), ex);
                            continue;
                        }
                        foreach (var result in searchResults)
                            yield return result;
                    }
                }
                else
                {
                    List<Domain> domainList = GetDomainList();
                    foreach (Domain domain in domainList)
                    {
                        List<SearchResult> searchResults = null;
                        try
                        {
                            searchResults = DcSearchProfileResults(domain.Name);
                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            Trace.Error(String.Format("Domain {0} is not available.", domain.Name), ex);
                            continue;
                        }
                        foreach (var result in searchResults)
                            yield return result;
                    }
                }
            }
        }

        /// <summary>
        /// Find the first search result
        /// </summary>
        /// <returns>The first search result, or null if not found.</returns>
        public SearchResult FindOneSearchResult()
        {
            // The enumeration is lazy, so only as much searching runs as is needed to get the
            // first result.
            return this.FindAllSearchResult().FirstOrDefault();
        }
    }

    /// <summary>
    /// Class to specify the search condition and find local user profiles in given presence
    /// </summary>
    public class LocalUserProfileSearcher : LocalProfileSearcher
    {
        private LocalUserProfileSearcher()
        {
        }

        /// <summary>
        /// Create LocalUserProfileSearcher for further search
        /// </summary>
        /// <param name="session">The active directory session</param>
        /// <returns>The LocalUserProfileSearcher</returns>
        public static LocalUserProfileSearcher Create(Session session)
        {
            var searcher = new LocalUserProfileSearcher();
            searcher.m_session = session;
            return searcher;
        }

        /// <summary>
        /// Specify the zone which contains the local user profiles
        /// </summary>
        /// <param name="zone">The zone which contains the local user profiles</param>
        /// <returns>The LocalUserProfileSearcher</returns>
        public LocalUserProfileSearcher InZone(IZone zone)
        {
            if (zone == null)
                throw new ArgumentException("Zone cannot be null");
            m_zone = zone;
            m_container = zone.GetLocalUsersContainer();
            return this;
        }

        /// <summary>
        /// Specify the computer zone  which contains the local user profiles
        /// </summary>
        /// <param name="hComputer">The computer zone which contains the local user profiles</param>
        /// <returns>The LocalUserProfileSearcher</returns>
        public LocalUserProfileSearcher InComputer(HierarchicalZoneComputer hComputer)
        {
            if (hComputer == null)
                throw new ArgumentException("Computer zone cannot be null");
            m_hComputer = hComputer;
            m_container = hComputer.GetLocalUsersContainer();
            return this;
        }


        protected override List<ISearchFilter> GetFilter()
        {
            List<ISearchFilter> filters = new List<ISearchFilter>();
            ZoneSchema? schemaNullable = null;
            if(m_zone!=null)
                schemaNullable = m_zone.Schema;
            else if(m_hComputer != null)
                schemaNullable = m_hComputer.Schema;

            // The schema object filter is only added when the schema is known; with no zone or
            // computer the search relies on the name and uid filters alone.
            if (schemaNullable == ZoneSchema.DALRIVIK_RFC_2307_3 || schemaNullable == ZoneSchema.Dynamic_Schema_5_0)
            {
                filters.Add(LocalUserUnixProfile.GetSearchFilter((ZoneSchema)schemaNullable));
            }
            if (!string.IsNullOrEmpty(m_name))
            {
                string nameKeyWords = string.Format("{0}:{1}", "login", m_name);
                // A known schema selects one attribute: the uid attribute for RFC 2307, a
                // "login:name" keyword for the dynamic schema. With an unknown schema both forms
                // are OR-ed so either layout matches, e.g. name "bob" gives
                // (|(uid=bob)(keywords=login:bob)).
                filters.Add(
                    schemaNullable == ZoneSchema.DALRIVIK_RFC_2307_3
                        ? SearchFilter.EqualityMatch("uid", m_name)
                        : schemaNullable == ZoneSchema.Dynamic_Schema_5_0
                            ? SearchFilter.EqualityMatch("keywords", nameKeyWords)
                            : SearchFilter.Or(SearchFilter.EqualityMatch("uid", m_name),
                                SearchFilter.EqualityMatch("keywords", nameKeyWords)));
            }
            if (m_uid.HasValue)
            {
                // m_uid is a nullable long and formats as its plain decimal value, e.g. 1001 gives
                // "uid:1001".
                string uidKeyWords = string.Format("{0}:{1}", "uid", m_uid.ToString());
                filters.Add(
                    schemaNullable == ZoneSchema.DALRIVIK_RFC_2307_3
                        ? SearchFilter.EqualityMatch("uidNumber", m_uid.ToString())
                        : schemaNullable == ZoneSchema.Dynamic_Schema_5_0
                            ? SearchFilter.EqualityMatch("keywords", uidKeyWords)
                            : SearchFilter.Or(SearchFilter.EqualityMatch("uidNumber", m_uid.ToString()),
                                SearchFilter.EqualityMatch("keywords", uidKeyWords)));
            }
            return filters;
        }

        /// <summary>
        /// Required attribute list for profile creation
        /// </summary>
        public override string[] GetPropertiesToLoad()
        {
            return LocalUserUnixProfile.REQUIRED_ATTRIBUTES;
        }

        /// <summary>
        /// Specified user name as filter
        /// </summary>
        /// <param name="name">The name as filter</param>
        /// <returns>The LocalUserProfileSearcher</returns>
        public LocalUserProfileSearcher NameEquals(string name)
        {
            m_name = name;
            return this;
        }

        /// <summary>
        /// Specified uid as filter
        /// </summary>
        /// <param name="uid">The uid as filter</param>
        /// <returns>The LocalUserProfileSearcher</returns>
        public LocalUserProfileSearcher UidEquals(long uid)
        {
            m_uid = uid;
            return this;
        }

        /// <summary>
        /// Find the local user profiles based on the search criteria.
        /// </summary>
        /// <returns>The local user profiles that match the search criteria. If not found, empty will be returned.</returns>
        public IEnumerable<LocalUserUnixProfile> FindAll()
        {
            Cims cims = new Cims(m_session);
            foreach (var result in FindAllSearchResult())
            {
                string displayName = null;
                var value = DirectoryEntryEx.GetProperties(result, "displayName");
                if (value != null && value.Count > 0)
                    displayName = value[0] as string;
                // Only entries whose displayName carries one of these two markers are turned into
                // user profiles; all other search results are skipped.
                if (string.Equals(displayName, "$CimsLocalUserVersion2") ||
                    string.Equals(displayName, "$CimsLocalUserVersion1")
                )
                {
                    // The zone is cast to the concrete Zone type before IHierarchicalZone; a zone
                    // of another IZone implementation makes this cast throw.
                    if (m_zone != null)
                        yield return new LocalUserUnixProfile(cims, (IHierarchicalZone)(Zone)m_zone, result);
                    else if (m_hComputer !=null)
                        yield return new LocalUserUnixProfile(cims, (IHierarchicalZoneComputer)m_hComputer, result);
                    // assigned zone is null but its domain or forest got
                    else if (!string.IsNullOrEmpty(m_zoneDomain) || !string.IsNullOrEmpty(m_zoneForest) || !string.IsNullOrEmpty(m_name))
                        yield return new LocalUserUnixProfile(cims, (IHierarchicalZone)null, result);
                }
            }
        }

        /// <summary>
        /// Find one local user profile based on the search criteria.
        /// </summary>
        /// <returns>The local user profile that matches the search criteria. If not found, null will be returned.</returns>
        public LocalUserUnixProfile FindOne()
        {
            // Stops the lazy search after the first profile that passes the displayName check.
            return this.FindAll().FirstOrDefault();
        }
    }

    /// <summary>
    /// Class to specify the search condition and find local group profiles in given presence
    /// </summary>
    public class LocalGroupProfileSearcher : LocalProfileSearcher
    {
        private LocalGroupProfileSearcher()
        {
        }

        /// <summary>
        /// Create LocalGroupProfileSearcher for further search
        /// </summary>
        /// <param name="session">The active directory session</param>
        /// <returns>The LocalGroupProfileSearcher</returns>
        public static LocalGroupProfileSearcher Create(Session session)
        {
            var searcher = new LocalGroupProfileSearcher();
            searcher.m_session = session;
            return searcher;
        }

        /// <summary>
        /// Specify the zone which contains the local group profiles
        /// </summary>
        /// <param name="zone">The zone which contains the local group profiles</param>
        /// <returns>The LocalGroupProfileSearcher</returns>
        public LocalGroupProfileSearcher InZone(IZone zone)
        {
            if (zone == null)
                throw new ArgumentException("Zone cannot be null");
            m_zone = zone;
            m_container = zone.GetLocalGroupsContainer();
            return this;
        }

        /// <summary>
        /// Specify the computer zone  which contains the local group profiles
        /// </summary>
        /// <param name="hComputer">The computer zone which contains the local group profiles</param>
        /// <returns>The LocalGroupProfileSearcher</returns>
        public LocalGroupProfileSearcher InComputer(HierarchicalZoneComputer hComputer)
        {
            if (hComputer == null)
                throw new ArgumentException("Computer zone cannot be null");
            m_hComputer = hComputer;
            m_container = hComputer.GetLocalGroupsContainer();
            return this;
        }
        
        protected override List<ISearchFilter> GetFilter()
        {
            List<ISearchFilter> filters = new List<ISearchFilter>();
            ZoneSchema? schemaNullable = null;
            if (m_zone != null)
                schemaNullable = m_zone.Schema;
            else if (m_hComputer != null)
                schemaNullable = m_hComputer.Schema;

            if (schemaNullable == ZoneSchema.DALRIVIK_RFC_2307_3 || schemaNullable == ZoneSchema.Dynamic_Schema_5_0)
            {
                filters.Add(LocalGroupUnixProfile.GetSearchFilter((ZoneSchema)schemaNullable));
            }
            if (!string.IsNullOrEmpty(m_name))
            {
                string nameKeyWords = string.Format("{0}:{1}", "login", m_name);
                // Group names are matched only through the "login:name" keyword, whatever the
                // schema.
                filters.Add(SearchFilter.EqualityMatch("keywords", nameKeyWords));
            }
            if (m_gid.HasValue)
            {
                // m_gid formats as its plain decimal value, e.g. 2000 gives "gid:2000"; an unknown
                // schema OR-s the gidNumber attribute and the keyword form.
                string gidKeyWords = string.Format("{0}:{1}", "gid", m_gid.ToString());
                filters.Add(
                    schemaNullable == ZoneSchema.DALRIVIK_RFC_2307_3
                        ? SearchFilter.EqualityMatch("gidNumber", m_gid.ToString())
                        : schemaNullable == ZoneSchema.Dynamic_Schema_5_0
                            ? SearchFilter.EqualityMatch("keywords", gidKeyWords)
                            : SearchFilter.Or(SearchFilter.EqualityMatch("gidNumber", m_gid.ToString()),
                                SearchFilter.EqualityMatch("keywords", gidKeyWords)));
            }
            return filters;
        }


        /// <summary>
        /// Required attribute list for profile creation 
        /// </summary>
        public override string[] GetPropertiesToLoad()
        {
            return LocalGroupUnixProfile.REQUIRED_ATTRIBUTES;
        }

        /// <summary>
        /// Specified group name as filter
        /// </summary>
        /// <param name="name">The name as filter</param>
        /// <returns>The LocalGroupProfileSearcher</returns>
        public LocalGroupProfileSearcher NameEquals(string name)
        {
            m_name = name;
            return this;
        }

        /// <summary>
        /// Specified gid as filter
        /// </summary>
        /// <param name="gid">The gid as filter</param>
        /// <returns>The LocalGroupProfileSearcher</returns>
        public LocalGroupProfileSearcher GidEquals(long gid)
        {
            m_gid = gid;
            return this;
        }

        /// <summary>
        /// Find the local group profiles based on the search criteria.
        /// </summary>
        /// <returns>The local group profiles that match the search criteria. If not found, empty will be returned.</returns>
        public IEnumerable<LocalGroupUnixProfile> FindAll()
        {
            Cims cims = new Cims(m_session);
            foreach (var result in FindAllSearchResult())
            {
                string displayName = null;
                var value = DirectoryEntryEx.GetProperties(result, "displayName");
                if (value != null && value.Count > 0)
                    displayName = value[0] as string;
                // Only entries whose displayName carries one of these two group markers are turned
                // into group profiles.
                if (string.Equals(displayName, "$CimsLocalGroupVersion2") ||
                    string.Equals(displayName, "$CimsLocalGroupVersion1")
                )
                {
                    if (m_zone != null)
                        yield return new LocalGroupUnixProfile(cims, (IHierarchicalZone)(Zone)m_zone, result);
                    else if (m_hComputer != null)
                        yield return new LocalGroupUnixProfile(cims, (IHierarchicalZoneComputer)m_hComputer, result);
                    // assigned zone is null but its domain or forest got
                    else if (!string.IsNullOrEmpty(m_zoneDomain) || !string.IsNullOrEmpty(m_zoneForest) || !string.IsNullOrEmpty(m_name))
                        yield return new LocalGroupUnixProfile(cims, (IHierarchicalZone)null, result);
                }
            }
        }

        /// <summary>
        /// Find one local group profile based on the search criteria.
        /// </summary>
        /// <returns>The local group profile that matches the search criteria. If not found, null will be returned.</returns>
        public LocalGroupUnixProfile FindOne()
        {
            return this.FindAll().FirstOrDefault();
        }
    }
}
