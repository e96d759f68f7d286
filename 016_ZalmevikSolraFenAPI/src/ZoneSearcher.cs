/*
 * Builds and runs directory searches for zone objects through a chained API: Create binds a
 * Session, each criterion method stores one value and returns the same instance, and the Find
 * methods run the query. When KeyEquals has set an id, the search fetches that single object by
 * objectGUID in the id's domain and ignores every other criterion. Otherwise GetFilter ANDs the
 * schema, name, NIS domain and parent zone conditions, and the search starts from the container,
 * domain, forest or default forest, in that order of preference. Results are produced lazily, and
 * FindAll and FindOne turn them into Zone objects that share one Cims built on the session.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    public class ZoneSearcher
    {
        private Session m_session;
        private string m_idDomain;
        /// <summary>
        /// Guid.Empty means no key was given; FindAllSearchResult takes the key path only when this
        /// and m_idDomain are both set.
        /// </summary>
        private Guid m_idGuid = Guid.Empty;
        private string m_name;
        /// <summary>
        /// Null means any zone version matches; otherwise each listed schema adds one alternative
        /// to the filter.
        /// </summary>
        private ZoneSchema[] m_schema;
        private string m_nisDomainName;
        private DirectoryEntry m_container;
        private DirectoryEntry m_parentZone;
        private string m_domain;
        private string m_forest;

        /// <summary>
        /// Private so that instances come only from Create, which supplies the session.
        /// </summary>
        private ZoneSearcher()
        {
        }

        public static ZoneSearcher Create(Session session)
        {
            return new ZoneSearcher { m_session = session };
        }

        /// <summary>
        /// Expects guid@domain. Split with a count of 2 keeps everything after the first @ as the
        /// domain, so GUID@a@b gives domain a@b. Text without @ yields one part and is rejected. A
        /// first part that is not a valid Guid turns FormatException or OverflowException into
        /// ArgumentException, so callers see a single exception type.
        /// </summary>
        public ZoneSearcher KeyEquals(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Zone ID cannot be null or empty");
            }
            string[] ids = key.Split(new char[] { '@' }, 2);
            if (ids.Length != 2)
            {
                throw new ArgumentException("Invalid zone ID");
            }
            try
            {
                m_idGuid = new Guid(ids[0]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid zone ID");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid zone ID");
            }
            m_idDomain = ids[1];
            return this;
        }

        /// <summary>
        /// Calling a criterion method again replaces the earlier value, because each one only
        /// overwrites its own field.
        /// </summary>
        public ZoneSearcher NameEquals(string zoneName)
        {
            if (string.IsNullOrEmpty(zoneName))
            {
                throw new ArgumentException("Zone name cannot be null or empty");
            }
            m_name = zoneName;
            return this;
        }

        public ZoneSearcher NisDomainEquals(string nisDomainName)
        {
            if (string.IsNullOrEmpty(nisDomainName))
            {
                throw new ArgumentException("NIS domain name cannot be null or empty");
            }
            m_nisDomainName = nisDomainName;
            return this;
        }

        public ZoneSearcher SchemaEquals(ZoneSchema[] schema)
        {
            if (schema == null || schema.Length == 0)
            {
                throw new ArgumentException("Zone schema cannot be null or empty");
            }
            m_schema = schema;
            return this;
        }

        public ZoneSearcher InContainer(DirectoryEntry de)
        {
            if (de == null)
            {
                throw new ArgumentException("Container object cannot be null");
            }
            m_container = de;
            return this;
        }

        /// <summary>
        /// No check here: null or empty leaves the domain unused, because FindAllSearchResult tests
        /// it with IsNullOrEmpty; InForest works the same way.
        /// </summary>
        public ZoneSearcher InDomain(string domain)
        {
            m_domain = domain;
            return this;
        }

        public ZoneSearcher InForest(string forest)
        {
            m_forest = forest;
            return this;
        }

        /// <summary>
        /// Only the parent's directory entry is kept; GetFilter derives the parent's Guid and
        /// domain from it when the query is built.
        /// </summary>
        public ZoneSearcher IsChildZoneOf(IHierarchicalZone hzone)
        {
            if (hzone == null)
            {
                throw new ArgumentException("hzone object cannot be null");
            }
            m_parentZone = hzone.GetDirectoryEntry();
            return this;
        }

        /// <summary>
        /// Every collected condition is ANDed, so each criterion that was set narrows the result.
        /// </summary>
        private ISearchFilter GetFilter()
        {
            List<ISearchFilter> filters = new List<ISearchFilter>();
            // Without a schema, any displayName starting with $CimsZoneVersion counts as a zone,
            // which covers every version marker used below.
            if (m_schema == null)
            {
                filters.Add(SearchFilter.StartsWith("displayName", "$CimsZoneVersion"));
            }
            else
            {
                // The listed schemas are ORed, so a zone matching any one of them passes.
                List<ISearchFilter> zoneFilters = new List<ISearchFilter>();
                foreach (ZoneSchema schema in m_schema)
                {
                    switch (schema)
                    {
                        // Dynamic_Schema_2_0 and SFU_3_0 share the $CimsZoneVersion2 marker and
                        // differ only in description. Formatting the enum gives its name, so the
                        // value is schema:SFU_3_0, which this case excludes and the SFU_3_0 case
                        // requires.
                        case ZoneSchema.Dynamic_Schema_2_0:
                            zoneFilters.Add(SearchFilter.And(
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion2"),
                                SearchFilter.Not(SearchFilter.EqualityMatch("description", String.Format("{0}:{1}", "schema", ZoneSchema.SFU_3_0)))
                                ));
                            break;
                        case ZoneSchema.Dynamic_Schema_3_0:
                            zoneFilters.Add(SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion4"));
                            break;
                        case ZoneSchema.Dynamic_Schema_5_0:
                            zoneFilters.Add(SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion6"));
                            break;
                        case ZoneSchema.DALRIVIK_RFC_2307:
                            zoneFilters.Add(SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion3"));
                            break;
                        case ZoneSchema.DALRIVIK_RFC_2307_2:
                            zoneFilters.Add(SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion5"));
                            break;
                        case ZoneSchema.DALRIVIK_RFC_2307_3:
                            zoneFilters.Add(SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion7"));
                            break;
                        case ZoneSchema.SFU_3_0:
                            zoneFilters.Add(SearchFilter.And(
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion2"),
                                SearchFilter.EqualityMatch("description", String.Format("{0}:{1}", "schema", ZoneSchema.SFU_3_0))
                                ));
                            break;
                        // SFU_3_0_V5 has its own marker but needs the same schema:SFU_3_0
                        // description value.
                        case ZoneSchema.SFU_3_0_V5:
                            zoneFilters.Add(SearchFilter.And(
                                SearchFilter.EqualityMatch("displayName", "$CimsZoneVersion9"),
                                SearchFilter.EqualityMatch("description", String.Format("{0}:{1}", "schema", ZoneSchema.SFU_3_0))
                                ));
                            break;
                    }
                }
                filters.Add(SearchFilter.Or(zoneFilters.ToArray()));
            }
            if (!String.IsNullOrEmpty(m_name))
            {
                filters.Add(SearchFilter.EqualityMatch("name", m_name));
            }
            if (!String.IsNullOrEmpty(m_nisDomainName))
            {
                // The NIS domain is matched as a description value of the form nisdomain:name; for
                // example, lab becomes nisdomain:lab.
                filters.Add(SearchFilter.EqualityMatch("description", String.Format("{0}:{1}", "nisdomain", m_nisDomainName)));
            }
            if (m_parentZone != null)
            {
                // The parent link has the guid@domain shape that KeyEquals parses, with the domain
                // taken from the parent's LDAP path, and is matched as the description value
                // parentLink:guid@domain.
                string parentZoneGuid = m_parentZone.Guid.ToString();
                string parentZoneDomain = DirectoryServices.GetDomainNameFromLdapPath(m_parentZone.Path);
                string parentLink = String.Format("{0}@{1}", parentZoneGuid, parentZoneDomain);
                filters.Add(SearchFilter.EqualityMatch("description", String.Format("{0}:{1}", "parentLink", parentLink)));
            }
            return SearchFilter.And(filters.ToArray());
        }

        /// <summary>
        /// This is an iterator, so nothing is searched until enumeration starts. The using blocks
        /// dispose the searcher and the result collection when enumeration ends or the enumerator
        /// is disposed early.
        /// </summary>
        public IEnumerable<SearchResult> FindAllSearchResult()
        {
            // A key lookup takes precedence over every other criterion and yields at most one
            // result.
            if (m_idGuid != Guid.Empty && !String.IsNullOrEmpty(m_idDomain))
            {
                Domain domain = m_session.GetDomain(m_idDomain);
                using (DirectorySearcherEx idSearcher = new DirectorySearcherEx(m_session, domain))
                {
                    idSearcher.SearchScope = SearchScope.Subtree;
                    // objectGUID is compared against the Guid's byte array, the binary form the
                    // attribute holds.
                    idSearcher.SearchFilter = SearchFilter.EqualityMatch("objectGUID", m_idGuid.ToByteArray());
                    // Both search paths load the same Zone.REQUIRED_ATTRIBUTES, so results from
                    // either path can be turned into Zone objects the same way.
                    idSearcher.PropertiesToLoad.AddRange(Zone.REQUIRED_ATTRIBUTES);
                    SearchResult report = idSearcher.FindOne();
                    if (report != null)
                    {
                        yield return report;
                    }
                }
            }
            else
            {
                DirectorySearcherEx searcher = null;
                // Search root preference: an explicit container, then a named domain, then a named
                // forest, and otherwise the forest of the session's default domain controller.
                if (m_container != null)
                {
                    searcher = new DirectorySearcherEx(m_session, m_container);
                }
                else if (!String.IsNullOrEmpty(m_domain))
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.GetDomain(m_domain));
                }
                else if (!String.IsNullOrEmpty(m_forest))
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.GetForest(m_forest));
                }
                else
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest);
                }

                using (searcher)
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = GetFilter();
                    searcher.PropertiesToLoad.AddRange(Zone.REQUIRED_ATTRIBUTES);
                    using (SearchResultCollection searchResults = searcher.FindAll())
                    {
                        foreach (SearchResult result in searchResults)
                        {
                            yield return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returning from inside the foreach disposes the iterator, which closes the searcher after
        /// the first result instead of enumerating the rest; returns null when nothing matched.
        /// </summary>
        public SearchResult FindOneSearchResult()
        {
            foreach (SearchResult result in FindAllSearchResult())
            {
                return result;
            }
            return null;
        }

        public IEnumerable<Zone> FindAll()
        {
            // One Cims on the session is created for each enumeration and shared by every Zone it
            // yields.
            Cims cims = new Cims(m_session);
            foreach (SearchResult result in FindAllSearchResult())
            {
                yield return new Zone(result, cims);
            }
        }

        /// <summary>
        /// Uses the same early exit as FindOneSearchResult, giving the first Zone or null.
        /// </summary>
        public Zone FindOne()
        {
            foreach (Zone zone in FindAll())
            {
                return zone;
            }
            return null;
        }
    }
}
