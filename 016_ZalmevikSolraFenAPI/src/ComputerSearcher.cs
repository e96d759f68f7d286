/*
 * Builds and runs directory searches for computers, then turns the raw LDAP results into IComputer
 * objects. Create stores the session, and the chainable setters record criteria in private fields.
 * FindAllSearchResult then takes one branch, checked in this order: a parsed ID, an auto-zone
 * mode, an AD computer entry, no zone, or a zone. FindAll reads those raw results; in zone mode it
 * merges service connection points and computer-zone containers with AD accounts that it looks up
 * by SID through SidsResolve. All searches are lazy iterators, so every setter must run before
 * enumeration starts, and no LDAP query is issued until then.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;

using Zalmevik.SolraFen.API.EffectiveUsers;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.ActiveDirectory;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Create is the starting point that sets the session. A plain new ComputerSearcher() leaves
    /// m_session null, and every search branch dereferences it.
    /// </summary>
    public class ComputerSearcher
    {
        public static ComputerSearcher Create(Session session)
        {
            // Unknown keeps the auto-zone branch of FindAllSearchResult, and the auto-zone
            // matching in FindAll, switched off until InAutoZone is called.
            return new ComputerSearcher() { m_session = session, m_computerZoneMode = ComputerZoneMode.Unknown };
        }

        #region Query Methods
        public ComputerSearcher InZone(Zone zone)
        {
            // A null zone raises ArgumentException rather than ArgumentNullException, in line with
            // the other setters.
            if (zone == null)
            {
                throw new ArgumentException("Zone object cannot be null");
            }

            // The container and the zone are set together. A non-null m_zone sends
            // FindAllSearchResult to its one-level zone search and FindAll to the SID pairing
            // logic.
            m_container = zone.GetComputersContainer();
            m_zone = zone;
            return this;
        }

        public ComputerSearcher InAutoZone(ComputerZoneMode cmpZoneMode)
        {
            // Only Workstation, Express or both flags combined are accepted. Unknown or any other
            // flag value throws, so the auto-zone branch never sees an unexpected mode.
            switch (cmpZoneMode)
            {
                case ComputerZoneMode.Workstation:
                case ComputerZoneMode.Express:
                case (ComputerZoneMode.Workstation | ComputerZoneMode.Express):
                    m_computerZoneMode = cmpZoneMode;
                    break;
                default:
                    throw new ArgumentException("Invalid computer zone mode");
            }
            return this;
        }

        public ComputerSearcher KeyEquals(string id)
        {
            // Null and empty IDs are rejected here, so FindAllSearchResult's ID branch can rely on
            // all three parts being present whenever m_idType is set.
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Computer ID cannot be null or empty");
            }

            // The ID has the form type, GUID, domain, split on either ':' or '@' with at most
            // three parts. "scp:<guid>@<domain>" gives "scp", "<guid>", "<domain>". Because of the
            // limit, any further separators stay inside the domain part: "zone:<guid>@a:b" gives
            // domain "a:b".
            var split = id.Split(new[] { ':', '@' }, 3);
            if (split.Length != 3)
            {
                throw new ArgumentException("Invalid computer ID");
            }

            // Both parse failures are mapped to ArgumentException, so callers see one exception
            // type for any malformed ID. An all-zero GUID parses here but later fails the ID
            // branch's non-empty check.
            try
            {
                m_idGuid = new Guid(split[1]);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Invalid computer ID");
            }
            catch (OverflowException)
            {
                throw new ArgumentException("Invalid computer ID");
            }
            // The type is stored as given. FindAllSearchResult compares it case-sensitively, so
            // "SCP" adds no type filter and searches by GUID alone.
            m_idType = split[0];
            m_idDomain = split[2];
            return this;
        }

        public ComputerSearcher NameEquals(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Computer name cannot be null or empty");
            }

            m_name = name;
            return this;
        }

        public ComputerSearcher ZoneDomainEquals(string zoneDomain)
        {
            // Null or empty is allowed and simply leaves this scope unused. A non-empty value
            // takes priority over m_zoneForest in both the auto-zone and no-zone branches.
            m_zoneDomain = zoneDomain;
            return this;
        }

        public ComputerSearcher ZoneForestEquals(string zoneForest)
        {
            // Only consulted when no zone domain is set, so setting both scopes makes this one
            // have no effect.
            m_zoneForest = zoneForest;
            return this;
        }

        public ComputerSearcher AdComputerEquals(DirectoryEntry compEntry)
        {
            if (compEntry == null)
            {
                throw new ArgumentException("Computer object cannot be null");
            }

            // A non-null entry selects the branch that lists every service connection point and
            // computer zone tied to this AD computer, unless an ID or auto-zone mode was also set.
            m_compEntry = compEntry;
            return this;
        }

        public IEnumerable<SearchResult> FindAllSearchResult()
        {
            // The ID branch wins over every other criterion, but only when all three ID parts are
            // set. An empty GUID or missing domain lets the later branches decide.
            if (!string.IsNullOrEmpty(m_idType) && m_idGuid != Guid.Empty && !string.IsNullOrEmpty(m_idDomain))
            {
                // Match with ID parameter
                var domain = m_session.GetDomain(m_idDomain);
                // The search is scoped to the domain named in the ID and returns at most one
                // result through FindOne, so the iterator yields zero or one item.
                using (var idSearcher = new DirectorySearcherEx(m_session, domain))
                {
                    var searchFilterList = new List<ISearchFilter>();

                    idSearcher.SearchScope = SearchScope.Subtree;

                    // objectGUID is matched as the GUID's byte array, because the directory stores
                    // it as binary rather than as text.
                    searchFilterList.Add(SearchFilter.EqualityMatch("objectGUID", m_idGuid.ToByteArray()));

                    // The type picks both the extra object filter and the attributes to load.
                    // "auto" adds no explicit objectClass because AUTOZONE_REQUIRED_ATTRIBUTES
                    // already lists it, and FindAll needs objectClass to classify the result.
                    if (m_idType.Equals("scp"))
                    {
                        searchFilterList.Add(GetScpFilter());
                        idSearcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                        idSearcher.PropertiesToLoad.Add("objectClass");
                    }
                    else if (m_idType.Equals("zone"))
                    {
                        searchFilterList.Add(GetComputerZoneFilter());
                        idSearcher.PropertiesToLoad.AddRange(API.DALRIVIK50.HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);
                        idSearcher.PropertiesToLoad.Add("objectClass");
                    }
                    else if (m_idType.Equals("auto"))
                    {
                        searchFilterList.Add(GetAutoZoneFilter());
                        idSearcher.PropertiesToLoad.AddRange(AUTOZONE_REQUIRED_ATTRIBUTES);
                    }

                    // Combining everything with AND means the GUID must also belong to the
                    // expected kind of object. Any name set through NameEquals is added by the
                    // filter helpers.
                    idSearcher.SearchFilter = SearchFilter.And(searchFilterList.ToArray());

                    SearchResult idResult = idSearcher.FindOne();
                    if (idResult != null)
                    {
                        yield return idResult;
                    }
                }
            }
            else if (m_computerZoneMode == ComputerZoneMode.Workstation
                     || m_computerZoneMode == ComputerZoneMode.Express
                     || m_computerZoneMode == (ComputerZoneMode.Workstation | ComputerZoneMode.Express))
            {
                // A single zone domain is searched without a try block, so a COMException from an
                // unreachable domain propagates to the caller here, unlike in the forest cases
                // below.
                if (!string.IsNullOrEmpty(m_zoneDomain))
                {
                    // Match with zone domain parameter
                    foreach (var result in DcSearchComputerResults(m_zoneDomain))
                    {
                        yield return result;
                    }
                }
                else if (!string.IsNullOrEmpty(m_zoneForest))
                {
                    // When the session holds no credential for the forest, the default credential
                    // is used. Its user name and password are then used to list the forest's
                    // domains.
                    Util.ActiveDirectory.Credential forestCredent = m_session.GetCredential(m_zoneForest);
                    if(forestCredent == null)
                        forestCredent = m_session.DefaultCredential;

                    var conn = forestCredent.ToConnection(m_zoneForest);
                    var domains = DirectoryServices.GetDomains(m_zoneForest, conn.UserName, conn.Password);
                    foreach (var domain in domains)
                    {
                        // Each domain's results are first collected into a list inside the try
                        // block. C# forbids yield return inside a try that has a catch, and the
                        // list lets one unavailable domain be logged and skipped without stopping
                        // the rest.
                        List<SearchResult> dcResults = null;
                        try
                        {
                            dcResults = DcSearchComputerResults(domain);

                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            // The error is traced and the loop moves on, so the caller silently
                            // gets results only from the domains that answered.
                            Trace.Error($"Domain {domain} is not available.", ex);
                            continue;
                        }

                        foreach (var result in dcResults)
                        {
                            yield return result;
                        }
                    }
                }
                else
                {
                    // Enumerate computers under default DC's forest
                    var defaultCredential = m_session.DefaultCredential;
                    // With no domain or forest given, the default domain controller's name serves
                    // both as the connection target and as the root for enumerating domains.
                    var conn = defaultCredential.ToConnection(m_session.DefaultDomainController.Name);
                    var domains = DirectoryServices.GetDomains(m_session.DefaultDomainController.Name, conn.UserName, conn.Password);
                    foreach (var domain in domains)
                    {
                        List<SearchResult> dcResults = null;
                        try
                        {
                            dcResults = DcSearchComputerResults(domain);

                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            Trace.Error($"Domain {domain} is not available.", ex);
                            continue;
                        }

                        foreach (var result in dcResults)
                        {
                            yield return result;
                        }
                    }
                }
            }
            else if (m_compEntry != null)
            {
                // This branch makes two passes. The first finds version-2, version-3 and Windows
                // service connection points for the entry. computersCache maps each result's
                // parent DN to the value of its first DN component, so only the first result under
                // any parent is yielded.
                SearchResultCollection results = null;
                var computersCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var cmpScpSearcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest);
                var cmpScpFilter = Computers.GetSearchFilterByComputer(m_compEntry);
                var cmpScpFilter3 = API.DALRIVIK50.HierarchicalComputers.GetSearchFilterByComputer(m_compEntry);
                var windowsFilter = API.DALRIVIK50.WindowsComputers.GetSearchFilterByComputer(m_compEntry);

                // The three per-computer filters are ORed, so one search covers every kind of
                // service connection point that can reference this AD computer.
                cmpScpSearcher.SearchFilter = SearchFilter.Or(cmpScpFilter, cmpScpFilter3, windowsFilter);
                cmpScpSearcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                cmpScpSearcher.PropertiesToLoad.Add("objectClass");

                try
                {
                    results = cmpScpSearcher.FindAll();
                }
                catch (NoGcException)
                {
                    cmpScpSearcher?.Dispose();
                    cmpScpSearcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Domain);
                    cmpScpSearcher.SearchFilter = SearchFilter.Or(cmpScpFilter, cmpScpFilter3, windowsFilter);
                    cmpScpSearcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                    cmpScpSearcher.PropertiesToLoad.Add("objectClass");
                    results = cmpScpSearcher.FindAll();
                }

                using (results)
                {
                    foreach (SearchResult result in results)
                    {
                        // The key is case-insensitive, so parent DNs that differ only in letter
                        // case count as the same container and later duplicates are dropped.
                        string parentDn = DirectoryServices.GetParentDN(result.Path);
                        if (!computersCache.ContainsKey(parentDn))
                        {
                            computersCache.Add(parentDn, DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path)));
                            yield return result;
                        }
                    }
                }

                // The second pass looks for computer-zone containers named after the computer's
                // dNSHostName plus ":zone", using the forest-wide scope with the same fallback as
                // the first pass.
                var cmpZoneSearcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest);
                string compDnsName = (string)DirectoryEntryEx.GetProperties(m_compEntry, "dNSHostName").Value;
                var filter = SearchFilter.And(GetNameFilter(compDnsName), API.DALRIVIK50.HierarchicalComputers.GetComputerZoneSearchFilter());
                cmpZoneSearcher.SearchFilter = filter;
                cmpZoneSearcher.PropertiesToLoad.AddRange(API.DALRIVIK50.HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);
                cmpZoneSearcher.PropertiesToLoad.Add("objectClass");

                try
                {
                    results = cmpZoneSearcher.FindAll();
                }
                catch (NoGcException)
                {
                    cmpZoneSearcher?.Dispose();
                    cmpZoneSearcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Domain);
                    cmpZoneSearcher.SearchFilter = filter;
                    cmpZoneSearcher.PropertiesToLoad.AddRange(API.DALRIVIK50.HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);
                    cmpZoneSearcher.PropertiesToLoad.Add("objectClass");
                    results = cmpZoneSearcher.FindAll();
                }

                using (results)
                {
                    foreach (SearchResult result in results)
                    {
                        string dnsName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                        // A zone is yielded when the first pass saw no result under its parent. It
                        // is also yielded when the name cached there differs from the zone's name
                        // minus ":zone". For example, "web01.corp:zone" is skipped only if the
                        // cached name under the same parent is "web01.corp".
                        if (dnsName.EndsWith(":zone", StringComparison.OrdinalIgnoreCase))
                        {
                            string parentDn = DirectoryServices.GetParentDN(result.Path);
                            if (!computersCache.ContainsKey(parentDn))
                            {
                                yield return result;
                            }
                            else if (!computersCache[parentDn].Equals(dnsName.Substring(0, dnsName.Length - ":zone".Length), StringComparison.OrdinalIgnoreCase))
                            {
                                yield return result;
                            }
                        }
                    }
                }

                // Both searchers are disposed only after both passes have been fully enumerated.
                cmpScpSearcher?.Dispose();
                cmpZoneSearcher?.Dispose();
            }
            else if (m_zone == null)
            {
                // Maps each server name, the first DN component's value, to its parent DN. The
                // first service connection point for a name wins, and the map is later used to
                // avoid reporting a computer zone twice.
                var computers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                DirectorySearcherEx searcher = null;

                // The scope falls through container, zone domain, zone forest and then the default
                // domain controller's forest. The same choice is repeated for the second pass
                // because the using block below disposes this searcher.
                if (m_container != null)
                {
                    searcher = new DirectorySearcherEx(m_session, m_container);
                }
                else if (!string.IsNullOrEmpty(m_zoneDomain))
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.GetDomain(m_zoneDomain));
                }
                else if (!string.IsNullOrEmpty(m_zoneForest))
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.GetForest(m_zoneForest));
                }
                else
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest);
                }

                using (searcher)
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    // GetScpFilter matches any of the three service connection point kinds,
                    // optionally narrowed by the name from NameEquals.
                    searcher.SearchFilter = GetScpFilter();
                    searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                    searcher.PropertiesToLoad.Add("objectClass");

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            string serverName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                            if (!computers.ContainsKey(serverName))
                            {
                                computers.Add(serverName, DirectoryServices.GetParentDN(result.Path));
                                yield return result;
                            }
                        }
                    }
                }

                // A fresh searcher is needed because the first one was disposed at the end of its
                // using block.
                searcher = null;
                if (m_container != null)
                {
                    searcher = new DirectorySearcherEx(m_session, m_container);
                }
                else if (!string.IsNullOrEmpty(m_zoneDomain))
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.GetDomain(m_zoneDomain));
                }
                else if (!string.IsNullOrEmpty(m_zoneForest))
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.GetForest(m_zoneForest));
                }
                else
                {
                    searcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest);
                }

                using (searcher)
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.SearchFilter = GetComputerZoneFilter();
                    searcher.PropertiesToLoad.AddRange(API.DALRIVIK50.HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES);
                    searcher.PropertiesToLoad.Add("objectClass");

                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            string dnsName = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(result.Path));
                            // Only names ending in ":zone" are computer zones. "web01.corp:zone"
                            // becomes "web01.corp". It is yielded if no service connection point
                            // had that name, or if that point sat under a different parent DN,
                            // meaning it belongs to another location.
                            if (dnsName.EndsWith(":zone", StringComparison.OrdinalIgnoreCase))
                            {
                                string compDnsName = dnsName.Substring(0, dnsName.Length - ":zone".Length);
                                if (!computers.ContainsKey(compDnsName))
                                {
                                    yield return result;
                                }
                                else if (!computers[compDnsName].Equals(DirectoryServices.GetParentDN(result.Path), StringComparison.OrdinalIgnoreCase))
                                {
                                    yield return result;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Match with zone
                DirectorySearcherEx searcher = null;
                // The container is bound again from its DN through the session, and the search
                // runs one level below it. Only direct children of the zone's computers container
                // are returned.
                DirectoryEntry container = null;
                try
                {
                    string[] properties;
                    ISearchFilter filter;
                    string containerDN = DirectoryServices.GetDNFromLdapPath(m_container.Path);
                    container = m_session.GetDirectoryEntry(containerDN);
                    searcher = new DirectorySearcherEx(m_session, container);

                    // Hierarchical zones need the attributes of both service connection points and
                    // computer zones. The case-insensitive set removes names the two lists share
                    // before they are handed to the searcher.
                    if (m_zone.IsHierarchical)
                    {
                        // Search computer with one service connection point (version >= 3.0) under zone
                        var propertiesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var item in CimsDataObject.REQUIRED_ATTRIBUTES)
                        {
                            propertiesSet.Add(item);
                        }
                        foreach (var item in API.DALRIVIK50.HierarchicalZoneComputer.COMP_ZONE_REQUIRED_ATTRIBUTES)
                        {
                            propertiesSet.Add(item);
                        }
                        propertiesSet.Add("objectClass");
                        properties = propertiesSet.ToArray();

                        // Three alternatives are ORed: version-3 service connection points,
                        // computer-zone containers and Windows service connection points. Each is
                        // told apart by objectCategory, objectClass and a displayName marker. The
                        // container's name filter uses the ":zone" suffix.
                        var scpConditions = new List<ISearchFilter>();
                        scpConditions.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
                        scpConditions.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
                        scpConditions.Add(SearchFilter.EqualityMatch("displayName", "$CimsComputerVersion3"));
                        if (!string.IsNullOrEmpty(m_name))
                        {
                            scpConditions.Add(GetNameFilter(false));
                        }

                        var computerZoneConditions = new List<ISearchFilter>();
                        computerZoneConditions.Add(SearchFilter.EqualityMatch("objectCategory", "container"));
                        computerZoneConditions.Add(SearchFilter.EqualityMatch("objectClass", "container"));
                        computerZoneConditions.Add(SearchFilter.EqualityMatch("displayName", "$CimsComputerZoneVersion1"));
                        if (!string.IsNullOrEmpty(m_name))
                        {
                            computerZoneConditions.Add(GetNameFilter(true));
                        }

                        var windowsscpConditions = new List<ISearchFilter>();
                        windowsscpConditions.Add(SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"));
                        windowsscpConditions.Add(SearchFilter.EqualityMatch("objectClass", "serviceConnectionPoint"));
                        windowsscpConditions.Add(SearchFilter.EqualityMatch("displayName", "$CimsWindowsComputerVersion1"));
                        if (!string.IsNullOrEmpty(m_name))
                        {
                            windowsscpConditions.Add(GetNameFilter(false));
                        }
                        filter = SearchFilter.Or(SearchFilter.And(scpConditions.ToArray()), SearchFilter.And(computerZoneConditions.ToArray()), SearchFilter.And(windowsscpConditions.ToArray()));

                        searcher.PropertiesToLoad.AddRange(properties);
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.SearchFilter = filter;
                    }
                    else
                    {
                        // Search computer with one service connection point (version 2.0) under zone
                        searcher.PropertiesToLoad.AddRange(CimsDataObject.REQUIRED_ATTRIBUTES);
                        // Non-hierarchical zones use the version-2 service connection point filter
                        // from Computers, ANDed with the name filter when a name was set.
                        searcher.SearchScope = SearchScope.OneLevel;
                        filter = Computers.GetSearchFilter();
                        if (!string.IsNullOrEmpty(m_name))
                        {
                            filter = SearchFilter.And(filter, GetNameFilter(false));
                        }
                        searcher.SearchFilter = filter;
                    }

                    // Found SPC(s)
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            yield return result;
                        }
                    }
                }
                finally
                {
                    searcher?.Dispose();
                    if(container != null) container.Dispose();
                }
            }
        }

        public SearchResult FindOneSearchResult()
        {
            // FirstOrDefault stops after the first match. Disposing the iterator runs the pending
            // finally blocks, and null is returned when nothing matched.
            return FindAllSearchResult().FirstOrDefault();
        }

        public IEnumerable<IComputer> FindAll()
        {
            var cims = new Cims(m_session);
            // Without a zone, each raw result is classified by its objectClass values. Results
            // whose objectClass is missing or unrecognized are dropped.
            if (m_zone == null)
            {
                foreach (SearchResult result in FindAllSearchResult())
                {
                    if (result != null)
                    {
                        ResultPropertyValueCollection values = DirectoryEntryEx.GetProperties(result, "objectClass");
                        if (values != null)
                        {
                            // A computer account is wrapped directly, except in auto-zone mode.
                            // There, the mode's auto-zone computers are fetched and only those
                            // whose Name equals the account's name, ignoring case, are yielded.
                            // That list is fetched again for every result.
                            if (values.Contains("computer"))
                            {
                                if (m_computerZoneMode == ComputerZoneMode.Workstation
                                    || m_computerZoneMode == ComputerZoneMode.Express
                                    || m_computerZoneMode == (ComputerZoneMode.Workstation | ComputerZoneMode.Express))
                                {
                                    IComputers autoZoneComputers = cims.GetComputers(m_computerZoneMode);
                                    foreach (IComputer autoZoneComputer in autoZoneComputers)
                                    {
                                        string computerName = DirectoryEntryEx.GetProperties(result, "name")[0] as string;
                                        if (computerName != null && computerName.Equals(autoZoneComputer.Name, StringComparison.CurrentCultureIgnoreCase))
                                            yield return autoZoneComputer;
                                    }
                                }
                                else
                                {
                                    yield return new Computer(result, cims);
                                }
                            }
                            else if (values.Contains("serviceConnectionPoint"))
                            {
                                // The displayName marker chooses the wrapper class. The version-2
                                // and version-3 checks are case-sensitive, the Windows check
                                // ignores case, and any other marker is dropped.
                                string displayName = DirectoryEntryEx.GetProperties(result, "displayName")[0] as string;
                                if (displayName == "$CimsComputerVersion2")
                                {
                                    yield return new Computer(result, cims);
                                }
                                else if (displayName == "$CimsComputerVersion3")
                                {
                                    yield return new API.DALRIVIK50.HierarchicalZoneComputer(result, cims);
                                }
                                else if (displayName.Equals("$CimsWindowsComputerVersion1", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    yield return new API.DALRIVIK50.WindowsComputer(result, cims);
                                }
                            }
                            else if (values.Contains("container"))
                            {
                                // A container found here is a computer zone, so it is wrapped as a
                                // zone-backed hierarchical computer.
                                yield return API.DALRIVIK50.HierarchicalZoneComputer.CreateInstanceWithZone(result, cims);
                            }
                        }
                    }
                }
            }
            else
            {
                // Computers with zone
                var sidComputers = new Dictionary<SecurityIdentifier, ComputerSearcherResult>();
                var dnsComputers = new Dictionary<string, ComputerSearcherResult>(StringComparer.OrdinalIgnoreCase);
                // SID lookups are queued through AddSid and resolved together at Flush, which
                // loads the attributes ComputerInfo requires.
                var sidResolve = new SidsResolve(m_session, ComputerInfo.RequiredAttributes);

                if (m_zone.IsHierarchical)
                {
                    foreach (SearchResult result in FindAllSearchResult())
                    {
                        string spn = EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "displayName"), string.Empty);
                        if (spn.Equals("$CimsComputerVersion3", StringComparison.OrdinalIgnoreCase))
                        {
                            // Is version 3.0 computer
                            string name = EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "cn"), string.Empty);
                            var keywords = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
                            // parentLink holds the linked AD account's SID as a string. An empty
                            // value means no SID, and the entry is then tracked by name only.
                            string parentLink = keywords["parentLink"].Value as string;
                            SecurityIdentifier sid = string.IsNullOrEmpty(parentLink) ? null : new SecurityIdentifier(parentLink);
                            ComputerSearcherResult compResult = null;

                            // The lookup prefers the SID and falls back to the name. For example,
                            // a zone "web01.corp:zone" seen earlier is stored under "web01.corp",
                            // so this point joins that same entry.
                            if (sid != null && sidComputers.Keys.Contains(sid))
                            {
                                compResult = sidComputers[sid];
                            }
                            else if (!string.IsNullOrEmpty(name) && dnsComputers.Keys.Contains(name))
                            {
                                compResult = dnsComputers[name];
                            }
                            else
                            {
                                compResult = new ComputerSearcherResult();
                            }

                            compResult.ScpResult = result;
                            if (sid != null && !sidComputers.Keys.Contains(sid))
                            {
                                sidComputers.Add(sid, compResult);
                                sidResolve.AddSid(sid);
                            }
                            if (!string.IsNullOrEmpty(name) && !dnsComputers.Keys.Contains(name))
                            {
                                dnsComputers.Add(name, compResult);
                            }
                        }
                        else if (spn.Equals("$CimsWindowsComputerVersion1", StringComparison.OrdinalIgnoreCase))
                        {
                            // Is Windows computer
                            var keywords = new CimsData(DirectoryEntryEx.GetProperties(result, "keywords"));
                            string parentLink = keywords["parentLink"].Value as string;
                            SecurityIdentifier sid = string.IsNullOrEmpty(parentLink) ? null : new SecurityIdentifier(parentLink);
                            ComputerSearcherResult compResult = null;

                            if (sid != null && sidComputers.Keys.Contains(sid))
                            {
                                compResult = sidComputers[sid];
                            }
                            else
                            {
                                compResult = new ComputerSearcherResult();
                            }

                            compResult.ScpResult = result;
                            if (sid != null && !sidComputers.Keys.Contains(sid))
                            {
                                sidComputers.Add(sid, compResult);
                                sidResolve.AddSid(sid);
                            }
                        }
                        else if (spn.Equals("$CimsComputerZoneVersion1", StringComparison.OrdinalIgnoreCase))
                        {
                            // Is computer zone
                            string name = EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "cn"), string.Empty);
                            // The ":zone" suffix is cut from the zone's cn so it matches the
                            // service connection point name. "web01.corp:zone" becomes
                            // "web01.corp". Zones carry no SID, so they join entries by name only.
                            name = string.IsNullOrEmpty(name) ? name : name.Substring(0, name.Length - ":zone".Length);
                            ComputerSearcherResult compResult = null;

                            if (!string.IsNullOrEmpty(name) && dnsComputers.Keys.Contains(name))
                            {
                                compResult = dnsComputers[name];
                            }
                            else
                            {
                                compResult = new ComputerSearcherResult();
                            }
                            compResult.CmpZoneResult = result;
                            if (!string.IsNullOrEmpty(name) && !dnsComputers.Keys.Contains(name))
                            {
                                dnsComputers.Add(name, compResult);
                            }
                        }
                    }

                    // Flush must run before CollectResults so that every queued SID has been
                    // looked up.
                    sidResolve.Flush();
                    foreach (var result in sidResolve.CollectResults())
                    {
                        ComputerSearcherResult compResult;

                        if (result.ResultType == Zalmevik.SolraFen.Util.ActiveDirectory.ResultType.Success)
                        {
                            // Found all required attributes
                            string dnsHostName = EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(result.Result, "DnsHostName"), string.Empty);

                            // On success the AD account is attached. The entry's kind comes from
                            // the service connection point's displayName, or from the zone's if
                            // there is no point. IsReturned marks it so the final sweep does not
                            // yield it a second time.
                            if (sidComputers.TryGetValue(result.Sid, out compResult))
                            {
                                compResult.AdResult = result.Result;
                                string computerSpn = (compResult.ScpResult != null) ?
                                EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(compResult.ScpResult, "displayName"), string.Empty)
                                : (compResult.CmpZoneResult != null) ?
                                EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(compResult.CmpZoneResult, "displayName"), string.Empty)
                                : string.Empty;
                                if (!string.IsNullOrEmpty(computerSpn))
                                {
                                    // Found the SCP and AD Computer Account 
                                    if (computerSpn.Equals("$CimsComputerVersion3", StringComparison.InvariantCultureIgnoreCase)
                                        || computerSpn.Equals("$CimsComputerZoneVersion1", StringComparison.OrdinalIgnoreCase))
                                    {
                                        compResult.IsReturned = true;
                                        yield return new API.DALRIVIK50.HierarchicalZoneComputer(compResult, cims);
                                    }
                                    else if (computerSpn.Equals("$CimsWindowsComputerVersion1", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        compResult.IsReturned = true;
                                        yield return new API.DALRIVIK50.WindowsComputer(compResult, cims);
                                    }
                                }
                            }
                            else if (dnsComputers.TryGetValue(dnsHostName, out compResult))
                            {
                                compResult.AdResult = result.Result;
                            }
                        }
                        else
                        {
                            // When the lookup fails, the entry is still yielded from its service
                            // connection point or zone data, but without an AD account attached.
                            compResult = sidComputers[result.Sid];
                            string computerSpn = (compResult.ScpResult != null) ?
                            EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(compResult.ScpResult, "displayName"), string.Empty)
                            : (compResult.CmpZoneResult != null) ?
                            EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(compResult.CmpZoneResult, "displayName"), string.Empty)
                            : string.Empty;
                            if (!string.IsNullOrEmpty(computerSpn))
                            {
                                // Found the SCP and Computer Zone
                                if (computerSpn.Equals("$CimsComputerVersion3", StringComparison.InvariantCultureIgnoreCase)
                                    || computerSpn.Equals("$CimsComputerZoneVersion1", StringComparison.OrdinalIgnoreCase))
                                {
                                    compResult.IsReturned = true;
                                    yield return new API.DALRIVIK50.HierarchicalZoneComputer(compResult, cims);
                                }
                                else if (computerSpn.Equals("$CimsWindowsComputerVersion1", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    compResult.IsReturned = true;
                                    yield return new API.DALRIVIK50.WindowsComputer(compResult, cims);
                                }
                            }
                        }
                    }

                    // Entries never yielded above, such as zones with no matching service
                    // connection point or points with no parentLink, are yielded as hierarchical
                    // computers. Windows entries are only reachable through SIDs and so never
                    // appear in this sweep.
                    foreach (var compResult in dnsComputers.Values)
                    {
                        // Find all computers which return scp or zone, but not match AdResult(it may screen out by zone filter)
                        if (!compResult.IsReturned)
                        {
                            string computerSpn = (compResult.ScpResult != null) ?
                            EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(compResult.ScpResult, "displayName"), string.Empty)
                            : (compResult.CmpZoneResult != null) ?
                            EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(compResult.CmpZoneResult, "displayName"), string.Empty)
                            : string.Empty;

                            if (!string.IsNullOrEmpty(computerSpn))
                            {
                                // Found the SCP and Computer Zone
                                if (computerSpn.Equals("$CimsComputerVersion3", StringComparison.InvariantCultureIgnoreCase)
                                    || computerSpn.Equals("$CimsComputerZoneVersion1", StringComparison.OrdinalIgnoreCase))
                                {
                                    yield return new API.DALRIVIK50.HierarchicalZoneComputer(compResult, cims);
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (var result in FindAllSearchResult())
                    {
                        ComputerSearcherResult compResult = new ComputerSearcherResult();
                        // Only version-2 service connection points are considered. Every other
                        // result in a non-hierarchical zone is ignored.
                        if (EffectiveUsers.Helpers.GetStringFromProperty(DirectoryEntryEx.GetProperties(result, "displayName"), string.Empty).Equals("$CimsComputerVersion2", StringComparison.OrdinalIgnoreCase))
                        {
                            compResult.ScpResult = result;
                            ResultPropertyValueCollection values = DirectoryEntryEx.GetProperties(result, "keywords");
                            var keywords = new CimsData(values);
                            string parentLink = keywords["parentLink"].Value as string;

                            SecurityIdentifier computerSid = string.IsNullOrEmpty(parentLink) ? null : new SecurityIdentifier(parentLink);
                            // Without a parentLink SID, the managedBy DN, if present, is turned
                            // into an LDAP path on cims.Server and the computer is yielded at
                            // once, with no AD account attached.
                            if (computerSid == null)
                            {
                                values = DirectoryEntryEx.GetProperties(result, "managedBy");
                                string managedBy = (values != null && values.Count > 0) ? values[0] as string : null;
                                if (!string.IsNullOrEmpty(managedBy))
                                {
                                    compResult.ManagedByPath = DirectoryServices.GetLdapPathFromDN(cims.Server, managedBy);
                                }
                                yield return new Computer(compResult, cims);
                            }
                            else if (!sidComputers.Keys.Contains(computerSid))
                            {
                                sidComputers.Add(computerSid, compResult);
                                sidResolve.AddSid(computerSid);
                            }
                        }
                    }

                    sidResolve.Flush();
                    foreach (var result in sidResolve.CollectResults())
                    {
                        // A successful lookup attaches the AD account. A failed lookup still
                        // yields the computer from its service connection point alone.
                        if (result.ResultType == ResultType.Success)
                        {
                            // Found the matched object(result) for both SCP's parentLink and computer's Sid
                            ComputerSearcherResult compResult;
                            if (sidComputers.TryGetValue(result.Sid, out compResult))
                            {
                                compResult.AdResult = result.Result;
                                yield return new Computer(compResult, cims);
                            }
                        }
                        else
                        {
                            yield return new Computer(sidComputers[result.Sid], cims);
                        }
                    }
                }
            }
        }

        public IComputer FindOne()
        {
            // Like FindOneSearchResult, this stops after the first computer and returns null when
            // there is none.
            return FindAll().FirstOrDefault();
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Requires a service connection point of any of the three kinds (hierarchical, Windows or
        /// version-2) and, when a name is set, a matching name as well.
        /// </summary>
        private ISearchFilter GetScpFilter()
        {
            List<ISearchFilter> conditions = new List<ISearchFilter>();

            if (!string.IsNullOrEmpty(m_name))
            {
                conditions.Add(GetNameFilter(false));
            }

            conditions.Add(SearchFilter.Or(API.DALRIVIK50.HierarchicalComputers.GetScpSearchFilter(),API.DALRIVIK50.WindowsComputers.GetScpSearchFilter(), Computers.GetSearchFilter()));

            return SearchFilter.And(conditions.ToArray());
        }

        /// <summary>
        /// Matches plain AD computer objects, narrowed by name when one was set. The
        /// DcSearchComputerResults helper filters them further by operating-system service pack.
        /// </summary>
        private ISearchFilter GetAutoZoneFilter()
        {
            List<ISearchFilter> conditions = new List<ISearchFilter>();

            if (!string.IsNullOrEmpty(m_name))
            {
                conditions.Add(GetNameFilter(false));
            }

            conditions.Add(SearchFilter.EqualityMatch("objectClass", "computer"));

            return SearchFilter.And(conditions.ToArray());
        }

        /// <summary>
        /// Matches computer-zone containers. The name filter is built with the ":zone" suffix so
        /// that "web01" looks for "web01:zone".
        /// </summary>
        private ISearchFilter GetComputerZoneFilter()
        {
            List<ISearchFilter> conditions = new List<ISearchFilter>();

            if (!string.IsNullOrEmpty(m_name))
            {
                conditions.Add(GetNameFilter(true));
            }

            conditions.Add(API.DALRIVIK50.HierarchicalComputers.GetComputerZoneSearchFilter());

            return SearchFilter.And(conditions.ToArray());
        }

        /// <summary>
        /// Returns null when no name is set, and every caller checks m_name before using the
        /// result. A name without a dot, such as "web01", matches "web01", or "web01:zone" for
        /// zones, or any name starting with "web01.". A dotted name such as "web01.corp" matches
        /// the full name or its first label: "web01.corp" or "web01", each with ":zone" for zones.
        /// </summary>
        private ISearchFilter GetNameFilter(bool isComputerZone)
        {
            ISearchFilter result = null;
            const string czSuffix = ":zone";
            string name = isComputerZone ? czSuffix : string.Empty;
            if (!string.IsNullOrEmpty(m_name))
            {
                string[] splittedNames = m_name.Split(new[] { '.' }, 2);
                // Split with a limit of two returns the whole string as its first element when
                // there is no dot. Equality with m_name therefore means the name is a short host
                // name.
                if (splittedNames[0] == m_name)
                {
                    result = SearchFilter.Or(SearchFilter.EqualityMatch("name", m_name + name),
                                            SearchFilter.StartsWith("name", m_name + "."));
                }
                else
                {
                    result = SearchFilter.Or(SearchFilter.EqualityMatch("name", m_name + name),
                                          SearchFilter.EqualityMatch("name", splittedNames[0] + name));
                }
            }

            return result;
        }

        // For version 3.0 computer zone
        private ISearchFilter GetNameFilter(string compDnsName)
        {
            ISearchFilter result = null;
            if (!string.IsNullOrEmpty(compDnsName))
            {
                result = SearchFilter.EqualityMatch("name", compDnsName + ":zone");
            }

            return result;
        }

        private List<SearchResult> DcSearchComputerResults(string domainName)
        {
            // Results are collected into a list instead of yielded so that callers can wrap the
            // whole search in a try block and catch COMException.
            List<SearchResult> searchResults = new List<SearchResult>();

            DirectorySearcherEx searcher = new DirectorySearcherEx(m_session, m_session.GetDomain(domainName));
            searcher.SearchScope = SearchScope.Subtree;
            // Subtree search of the named domain for computer objects that carry the auto-zone
            // attributes, including operatingSystemServicePack for the mode test below.
            searcher.SearchFilter = GetAutoZoneFilter();
            searcher.PropertiesToLoad.AddRange(AUTOZONE_REQUIRED_ATTRIBUTES);

            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    // Accounts without an operatingSystemServicePack value are dropped. Only the
                    // first value is tested.
                    if ((result.Properties["operatingSystemServicePack"] != null) && (result.Properties["operatingSystemServicePack"].Count > 0))
                    {
                        string osSpVer = result.Properties["operatingSystemServicePack"][0] as string;
                        // Workstation mode tests the ":W:" pattern, Express mode tests ":E:", and
                        // the combined mode keeps a result that matches either pattern.
                        if (m_computerZoneMode == ComputerZoneMode.Workstation)
                        {

                            if (Regex.IsMatch(osSpVer, "^*:W:*"))
                            {
                                searchResults.Add(result);
                            }

                        }
                        else if (m_computerZoneMode == ComputerZoneMode.Express)
                        {
                            if (Regex.IsMatch(osSpVer, "^*:E:*"))
                            {
                                searchResults.Add(result);
                            }
                        }
                        else if (Regex.IsMatch(osSpVer, "^*:W:*") || Regex.IsMatch(osSpVer, "^*:E:*"))
                        {
                            searchResults.Add(result);
                        }
                    }
                }
            }
            return searchResults;
        }
        #endregion

        #region Private members
        /// <summary>
        /// Shared by every search. Its default controller, credentials and domain lookups decide
        /// where each query runs.
        /// </summary>
        private Session m_session;
        private string m_idDomain;
        /// <summary>
        /// Set together with m_idGuid and m_idDomain by KeyEquals. Selects the filter used by the
        /// ID branch.
        /// </summary>
        private string m_idType;
        /// <summary>
        /// Used by all the name filters. Empty means no name restriction.
        /// </summary>
        private string m_name;
        private string m_zoneDomain;
        private string m_zoneForest;
        /// <summary>
        /// Set only by InZone, together with m_zone.
        /// </summary>
        private DirectoryEntry m_container;
        private DirectoryEntry m_compEntry;
        private Zone m_zone;
        private ComputerZoneMode m_computerZoneMode;
        /// <summary>
        /// Guid.Empty marks "no ID set" in the precedence check at the start of
        /// FindAllSearchResult.
        /// </summary>
        private Guid m_idGuid = Guid.Empty;
        /// <summary>
        /// Includes objectClass for FindAll's classification and operatingSystemServicePack for the
        /// mode filtering in DcSearchComputerResults.
        /// </summary>
        private readonly string[] AUTOZONE_REQUIRED_ATTRIBUTES = new string[]{"cn", "name", "displayName", "objectGUID", "distinguishedName", "objectClass", "operatingSystemServicePack"};
        #endregion
    }
}
