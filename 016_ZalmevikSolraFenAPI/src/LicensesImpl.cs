/*
 * Reads, edits and saves product license keys kept in the multi-valued description attribute of a
 * classStore child object in Active Directory, and counts how many computers use each license
 * type. Licenses loads that attribute into CimsData and lazily builds one License per LicenseType
 * from it. On Commit it writes the merged values back and records an audit entry for every key
 * added or removed since the last table build or commit. Used counts are computed once per load.
 * Zones tagged with this container's GUID are found in the global catalog, their service
 * connection point objects are mapped by SID or managing DN to license types, and domain computer
 * objects are then matched against those maps. Refresh discards the cached state so the next
 * access reloads from the directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Zalmevik.SolraFen.API;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.Threading;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;
using DirectorySearcher = System.DirectoryServices.DirectorySearcher;
using SearchResult = System.DirectoryServices.SearchResult;
using SearchResultCollection = System.DirectoryServices.SearchResultCollection;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// COM-visible collection of License objects for one license container; its table, used counts
    /// and times are cached lazily, and Refresh clears them.
    /// </summary>
    [ProgId("Zalmevik.SolraFen.Licenses")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Licenses : ILicenses
    {
        /// <summary>
        /// Attribute of the container object that holds the license data; zones are also matched on
        /// it as 'license:' plus ID, and the access checks look for it in the allowed attribute
        /// lists.
        /// </summary>
        internal const string ADOBJECT_ATTRIBUTE_DATA = "description";

        private const string CREATE_TIME_STAMP = "createTimeStamp";

        private const string CURRENT_TIME = "currentTime";

        /// <summary>
        /// Key strings present at the last table build or successful commit; OnDeltaKeyAction
        /// compares the current keys with this set to decide which keys were added or removed for
        /// auditing.
        /// </summary>
        private readonly HashSet<string> m_rawValidKeys = new HashSet<string>();

        private Cims m_cims;
        /// <summary>
        /// Container object found in the constructor; every read, write and access check targets
        /// it.
        /// </summary>
        private DirectoryEntry m_de;
        /// <summary>
        /// Parsed description values, keyed by lower-cased LicenseType name, so LicenseType.Tomcat
        /// is read from the entry 'tomcat'.
        /// </summary>
        private CimsData m_data;

        /// <summary>
        /// Built on first use by LicensesTable and set to null by Refresh.
        /// </summary>
        private Hashtable m_licenses;
        /// <summary>
        /// Per-type count of computers in use; null until first computed, and reset to null when
        /// the search fails or Refresh runs.
        /// </summary>
        private Dictionary<LicenseType, int> m_usedCount;
        /// <summary>
        /// Working maps from a managing DN, and from a computer SID, to license types; SearchScp
        /// fills them and SearchComputer consumes them during one UsedCount computation, after
        /// which they are cleared.
        /// </summary>
        private Dictionary<string, List<LicenseType>> m_dnMap;
        private Dictionary<string, List<LicenseType>> m_sidMap;

        /// <summary>
        /// DateTime.MinValue marks a value not yet read; Refresh restores it.
        /// </summary>
        private DateTime m_installTime = DateTime.MinValue;
        private DateTime m_currentTime = DateTime.MinValue;


        /// <summary>
        /// Looks up the fixed-name classStore child of the given container and parses its
        /// description values; no license table or count is built yet.
        /// </summary>
        internal Licenses(DirectoryEntry containerEntry, Cims cims)
        {
            Trace.Information("Init licenses from '{0}'", containerEntry.Path);
            m_cims = cims;

            // initialize the de and data
            m_de = containerEntry.Children.Find("CN=$ZalmevikLicenseContainerVersion2", License.LICENSE_IDENTIFIER_CLASS);
            m_data = new CimsData((ICollection)DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));
            Trace.Information("Init licenses from '{0}' done", containerEntry.Path);
        }

        /// <summary>
        /// Factory entry point that does the same as the internal constructor.
        /// </summary>
        static public ILicenses Load(DirectoryEntry containerEntry, Cims cims)
        {
            return new Licenses(containerEntry, cims);
        }

        /// <summary>
        /// Builds the table once. For each LicenseType value, the lower-cased name selects its list
        /// in m_data, and an empty ArrayList is added to m_data when that entry is missing. A
        /// License is created over the list, and every key string it holds is recorded in
        /// m_rawValidKeys as the baseline for later audit deltas.
        /// </summary>
        private Hashtable LicensesTable
        {
            get
            {
                if (m_licenses == null)
                {
                    m_licenses = new Hashtable();
                    foreach (LicenseType type in Enum.GetValues(typeof(LicenseType)))
                    {
                        string value = type.ToString().ToLower();
                        IList inputlist = (IList)m_data[value];
                        if (inputlist == null)
                        {
                            inputlist = new ArrayList();
                            m_data.Add(value, inputlist);
                        }
                        m_licenses[type] = new License(type, inputlist, this);
                        // Filling the baseline here makes it match exactly the data the table was
                        // built from.
                        foreach (Key item in ((License)m_licenses[type]).Keys)
                        {
                            m_rawValidKeys.Add(item.ToString());
                        }
                    }

                }

                return m_licenses;
            }
        }

        /// <summary>
        /// Date from the directory server, read on first use and kept until Refresh; the time of
        /// day is always zero because GetCurrentDate returns only a date.
        /// </summary>
        internal DateTime CurrentTime
        {
            get
            {
                if (m_currentTime == DateTime.MinValue)
                {
                    m_currentTime = GetCurrentDate(Cims.GetConnection());
                }

                return m_currentTime;
            }
        }

        /// <summary>
        /// Creation time of the container, read from createTimeStamp after refreshing that
        /// attribute into the cache; if it has no value the field stays MinValue and the next
        /// access queries again.
        /// </summary>
        internal DateTime InstallTime
        {
            get
            {
                if (m_installTime == DateTime.MinValue)
                {
                    DirectoryEntryEx.RefreshCache(m_de, CREATE_TIME_STAMP);
                    if (DirectoryEntryEx.GetProperties(m_de, CREATE_TIME_STAMP).Value != null)
                    {
                        m_installTime = (DateTime)DirectoryEntryEx.GetProperties(m_de, CREATE_TIME_STAMP).Value;
                    }
                }

                return m_installTime;
            }
        }

        internal static readonly string[] REQUIRED_ATTRIBUTES = { ADOBJECT_ATTRIBUTE_DATA };

        /// <summary>
        /// Reads rootDSE currentTime and takes characters 0-3 as the year, 4-5 as the month and 6-7
        /// as the day. If connecting, reading or parsing fails, the exception goes to
        /// WorkerThread.RethrowTerminationException and is logged, and the local UTC date set
        /// before the try is returned.
        /// </summary>
        internal static DateTime GetCurrentDate(Connection connection)
        {
            var date = DateTime.UtcNow.Date;
            DirectoryEntry de = null;
            try
            {
                de = DirectoryServices.GetRootDSE(connection.Server, connection.UserName, connection.Password);
                string currdateStr = DirectoryEntryEx.GetProperties(de, CURRENT_TIME).Value as string;
                date = new DateTime(
                    int.Parse(currdateStr.Substring(0, 4)),
                    int.Parse(currdateStr.Substring(4, 2)),
                    int.Parse(currdateStr.Substring(6, 2)));
            }
            catch (Exception ex)
            {
                WorkerThread.RethrowTerminationException(ex);
                Trace.Error("Failed to get AD time", ex);                
            }
            finally
            {
                if (de != null)
                {
                    de.Dispose();
                }
            }

            return date;
        }
        
        /// <summary>
        /// Uses the same source as GetCurrentDate but also takes hours from characters 8-9, minutes
        /// from 10-11 and seconds from 12-13, marked as UTC; any failure that reaches the catch
        /// returns the local DateTime.UtcNow taken at entry.
        /// </summary>
        internal static DateTime GetCurrentTime(Connection connection)
        {
            var time = DateTime.UtcNow;
            DirectoryEntry de = null;
            try
            {
                de = DirectoryServices.GetRootDSE(connection.Server, connection.UserName, connection.Password);
                string currdateStr = DirectoryEntryEx.GetProperties(de, CURRENT_TIME).Value as string;
                // The assignment happens only after all six parses succeed, so a partly malformed
                // string leaves the fallback value untouched.
                time = new DateTime(
                    int.Parse(currdateStr.Substring(0, 4)),
                    int.Parse(currdateStr.Substring(4, 2)),
                    int.Parse(currdateStr.Substring(6, 2)),
                    int.Parse(currdateStr.Substring(8, 2)),
                    int.Parse(currdateStr.Substring(10, 2)),
                    int.Parse(currdateStr.Substring(12, 2)), DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                WorkerThread.RethrowTerminationException(ex);
                Trace.Error("Failed to get AD time", ex);
            }
            finally
            {
                if (de != null)
                {
                    de.Dispose();
                }
            }

            return time;
        }

        #region used count

        /// <summary>
        /// Each License takes its Cims from here, so all of them share the parent's instance.
        /// </summary>
        public Cims Cims
        {
            get { return m_cims; }
        }

        //\ Refresh the used count via searching the current domain
        private Dictionary<LicenseType, int> UsedCount
        {
            get
            {
                // Computed once. Every LicenseType starts at zero, then the SCPs of each zone fill
                // the DN and SID maps, and SearchComputer matches domain computers against those
                // maps to increment the counts.
                if (m_usedCount == null)
                {
                    //\ create a dictionary filled with 0
                    m_usedCount = new Dictionary<LicenseType, int>();
                    foreach (LicenseType type in Enum.GetValues(typeof(LicenseType)))
                    {
                        m_usedCount.Add(type, 0);
                    }

                    DirectorySearcherEx searcher = null;
                    SearchResultCollection zones = null;
                    m_dnMap = new Dictionary<string, List<LicenseType>>();
                    m_sidMap = new Dictionary<string, List<LicenseType>>();
                    try
                    {
                        var cims = new Cims(m_cims.GetConnection(), m_cims, true, true);

                        //\ search zones
                        searcher = new DirectorySearcherEx(cims.Server, cims.UserName, cims.Password);
                        searcher.Target = DirectorySearcherEx.TargetType.GC;
                        // Combines the zone filter with description equal to 'license:' plus ID,
                        // the container GUID as 32 hex digits with no hyphens, so only zones
                        // pointing at this container are counted.
                        searcher.SearchFilter = SearchFilter.And(
                            m_cims.GetZoneSearchFilter(),
                            SearchFilter.EqualityMatch(ADOBJECT_ATTRIBUTE_DATA, String.Format("{0}:{1}", "license", ID)));
                        searcher.Gc = m_cims.Gc;
                        zones = searcher.FindAll();
                        foreach (SearchResult zone in zones)
                        {
                            SearchScp(cims, zone);
                        }

                        // Must run after every zone's SCPs have been read, because it only counts
                        // computers whose SID or DN is already in the maps.
                        SearchComputer(cims);
                    }
                    catch (Exception e)
                    {
                        //\ we have to notify this if we can not load the used license, other wise we may delete some license key used.
                        m_usedCount = null;
                        // The original error is kept as InnerException, and the message names this
                        // container by its canonical name through ToString.
                        throw new ApplicationException(String.Format("Unable to load the used license information for '{0}'. LDAP error occurred : {1}", this, e.Message), e);
                    }
                    finally
                    {
                        if (searcher != null)
                        {
                            searcher.Dispose();
                        }
                        if (zones != null)
                        {
                            zones.Dispose();
                        }
                        // The maps are only scratch space for this computation, so they are
                        // emptied whether the search succeeded or failed.
                        if (m_dnMap != null)
                        {
                            m_dnMap.Clear();
                        }
                        if (m_sidMap != null)
                        {
                            m_sidMap.Clear();
                        }
                    }
                }

                return m_usedCount;
            }

        }

        //\ Zone and its license references
        private void SearchScp(Cims cims, SearchResult zoneResult)
        {
            //\ SCPs of computer license
            ISearchFilter scpSearchFilter =
                SearchFilter.And(
                    SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint"),
                    SearchFilter.Or(
                        SearchFilter.EqualityMatch("displayName", "$CimsComputerVersion2"),
                        SearchFilter.EqualityMatch("displayName", "$CimsComputerVersion3"),
                        SearchFilter.EqualityMatch("displayName", "$CimsWindowsComputerVersion1")
                    )
                );

            // The zone's computers container is the search base; when the zone has none, nothing
            // is recorded for it.
            var zone = cims.GetZoneByPath(zoneResult.Path);
            var de = zone.GetComputersContainer();

            DirectorySearcherEx searcher = null;
            SearchResultCollection scps = null;
            if (de != null)
            {
                try
                {
                    searcher = new DirectorySearcherEx(de);
                    searcher.UserName = cims.UserName;
                    searcher.Password = cims.Password;
                    searcher.Target = DirectorySearcherEx.TargetType.DC;
                    searcher.SearchFilter = scpSearchFilter;
                    // OneLevel limits the search to direct children of the computers container.
                    searcher.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                    searcher.PropertiesToLoad.Clear();
                    searcher.PropertiesToLoad.AddRange(LicensesCollection.COMPUTER_SCP_ATTRIBUTES);
                    scps = searcher.FindAll();
                    foreach (SearchResult scp in scps)
                    {
                        // SCPs without displayName are ignored, because the license family is
                        // chosen from that value.
                        if (scp.Properties.Contains("displayName"))
                        {
                            string displayName = scp.Properties["displayName"][0] as string;
                            string sid = null;
                            CimsData keywordsData = null;
                            var licenseTypeList = new List<LicenseType>();
                            // CimsData parses the keywords values into named entries. parentLink,
                            // when present, is the SID used as the map key. Application flags
                            // count by presence of the name alone, whatever value follows it.
                            if (scp.Properties.Contains("keywords"))
                            {
                                keywordsData = new CimsData(scp.Properties["keywords"]);
                                if (keywordsData.Contains("parentLink"))
                                {
                                    sid = keywordsData["parentLink"].Value as string;
                                }
                                if (keywordsData.Contains("apache_enabled"))
                                    licenseTypeList.Add(LicenseType.Apache);
                                if (keywordsData.Contains("db2_enabled"))
                                    licenseTypeList.Add(LicenseType.DB2);
                                if (keywordsData.Contains("jboss_enabled"))
                                    licenseTypeList.Add(LicenseType.JBoss);
                                if (keywordsData.Contains("tomcat_enabled"))
                                    licenseTypeList.Add(LicenseType.Tomcat);
                                if (keywordsData.Contains("weblogic_enabled"))
                                    licenseTypeList.Add(LicenseType.WebLogic);
                                if (keywordsData.Contains("websphere_enabled"))
                                    licenseTypeList.Add(LicenseType.WebSphere);
                            }
                            // Example: a $CimsComputerVersion3 SCP carrying jboss_enabled and
                            // parentLink puts a SID map entry listing JBoss, then Workstation. A
                            // later SCP with the same key replaces the earlier list.
                            switch (displayName)
                            {
                                //\ unix workstation scp
                                case "$CimsComputerVersion2":
                                case "$CimsComputerVersion3":
                                    //\ Default workstation license
                                    licenseTypeList.Add(LicenseType.Workstation);
                                    // A SID is preferred. Without one, the SCP object itself is
                                    // read for managedBy, and SearchComputer later compares that
                                    // value with computer DNs.
                                    if (!String.IsNullOrEmpty(sid))
                                    {
                                        m_sidMap[sid] = licenseTypeList;
                                    }
                                    else
                                    {
                                        //\	use computer DN
                                        var path = cims.GcToLdapEx(scp.Path);
                                        // When no LDAP path can be derived, this SCP is skipped
                                        // and adds to no count.
                                        if (string.IsNullOrEmpty(path))
                                        {
                                            continue;
                                        }
                                        using (DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password))
                                        {
                                            if (entry.Properties.Contains("managedBy"))
                                            {
                                                string dn = DirectoryEntryEx.GetProperties(entry, "managedBy").Value as string;
                                                m_dnMap[dn] = licenseTypeList;
                                            }
                                        }
                                    }
                                    break;
                                // Windows SCPs are recorded only when parentLink exists and is
                                // non-empty; unlike the UNIX case there is no DN fallback.
                                case "$CimsWindowsComputerVersion1":
                                    //\ windows computer, use SIDs
                                    if (keywordsData != null && keywordsData.Contains("parentLink"))
                                    {
                                        string os = keywordsData["operatingSystem"].Value as string;
                                        bool isWindowsServer = false;
                                        if (!String.IsNullOrEmpty(os))
                                        {
                                            // Operating system text that contains 'server' in any
                                            // letter case counts as WindowsServer; empty or
                                            // missing text counts as WindowsWorkstation.
                                            isWindowsServer = os.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0;
                                        }
                                        if (!String.IsNullOrEmpty(sid))
                                        {
                                            // if no license specified, assume the joined machines are in use.
                                            if (isWindowsServer)
                                            {
                                                licenseTypeList.Add(LicenseType.WindowsServer);
                                            }
                                            else
                                            {
                                                licenseTypeList.Add(LicenseType.WindowsWorkstation);
                                            }
                                            m_sidMap[sid] = licenseTypeList;
                                        }
                                    }
                                    break;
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
                    if (scps != null)
                    {
                        scps.Dispose();
                    }
                    // The computers container is disposed here as well, after its searcher and
                    // results.
                    de.Dispose();
                }
            }
        }

        //\ Search computer domain to convert DN to SIDs, which is used to collect computers hasn't wrote license key in
        private void SearchComputer(Cims cims)
        {
            // Finds the domain objects through the GC, and repeats the search against a DC when
            // NoGcException is thrown; other errors propagate to UsedCount.
            SearchResultCollection r = null;
            var searcher = new DirectorySearcherEx(cims.Server, cims.UserName, cims.Password);
            searcher.Target = DirectorySearcherEx.TargetType.GC;
            searcher.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "domain");
            searcher.PropertiesToLoad.Clear();
            searcher.Gc = cims.Gc;
            try
            {
                r = searcher.FindAll();
            }
            catch (NoGcException)
            {
                Trace.Warning("No available GC server for '{0}', search DC only.", cims.Server);
                searcher.Target = DirectorySearcherEx.TargetType.DC;
                r = searcher.FindAll();
            }
            try
            {
                //\ search this domain to get computer objects
                foreach (SearchResult res in r)
                {
                    // GC paths are converted to LDAP so each domain can be searched on a DC; a
                    // domain that yields no path is skipped.
                    var path = cims.GcToLdapEx(res.Path);
                    if (!string.IsNullOrEmpty(path))
                    {
                        // domain entries collection
                        var domainEntry = DirectoryServices.GetDirectoryEntry(path, cims.UserName, cims.Password);
                        DirectorySearcherEx computerSearcher = null;
                        SearchResultCollection computers = null;
                        if (domainEntry != null)
                        {
                            try
                            {
                                var connection = new Connection(DirectoryServices.GetServer(path), cims.UserName, cims.Password);
                                // A domain functional level below 2 is treated like a 2000-level
                                // domain, so no logon-age filter is applied and every matched
                                // computer counts.
                                bool isFl2000 = (int) DirectoryServices.GetDomainFunctionality(connection) < 2;
                                if (!isFl2000 && domainEntry.Properties.Contains("msDS-LogonTimeSyncInterval"))
                                {
                                    // the lastLogontimestamp will sync every 'msDS-LogonTimeSyncInterval'+/-5 days
                                    // when there aren't 14 the interval, we think it's still not stable, will count every computers.
                                    var interval = (int)DirectoryEntryEx.GetProperties(domainEntry, "msDS-LogonTimeSyncInterval").Value;
                                    // Example: an interval of 14 keeps the 30-day filter, while 0
                                    // or 20 turns it off so that all computers count.
                                    isFl2000 = interval == 0 || interval > 14;
                                }

                                //\ search domain
                                computerSearcher = new DirectorySearcherEx(domainEntry);
                                computerSearcher.UserName = cims.UserName;
                                computerSearcher.Password = cims.Password;
                                computerSearcher.Target = DirectorySearcherEx.TargetType.DC;
                                computerSearcher.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "computer");
                                computerSearcher.PropertiesToLoad.Clear();
                                // Only the logon timestamp and SID are loaded; the DN comes from
                                // the result path.
                                computerSearcher.PropertiesToLoad.AddRange(new[] { "LastLogonTimeStamp", "objectSid" });
                                computers = computerSearcher.FindAll();
                                // Logon age is measured against the domain server's clock, or
                                // against the local clock when reading the server's time fails.
                                var currentTime = GetCurrentTime(connection);
                                foreach (SearchResult scp in computers)
                                {
                                    DateTime lastLogonTime = DateTime.MinValue;
                                    if (!isFl2000)
                                    {
                                        if (scp.Properties.Contains("LastLogonTimeStamp"))
                                        {
                                            // Without the attribute the time stays MinValue, so
                                            // whenever the filter is on such a computer is skipped
                                            // as older than 30 days.
                                            lastLogonTime = DateTime.FromFileTimeUtc((long)scp.Properties["LastLogonTimeStamp"][0]);
                                        }
                                        if ((currentTime - lastLogonTime) > TimeSpan.FromDays(30))
                                        {
                                            //\ since the lastLogontimeStamp's interval is [10, 18], this should be abandoned.
                                            continue;
                                        }
                                    }

                                    var dn = DirectoryServices.GetDNFromLdapPath(scp.Path);
                                    var sid = DirectoryServices.GetStringSid((byte[])scp.Properties["objectSid"][0]);
                                    // A SID match takes precedence over a DN match. The entry is
                                    // removed after counting, so each SCP adds one to each of its
                                    // types at most once, even if the same computer comes up
                                    // again.
                                    if (m_sidMap.ContainsKey(sid))
                                    {
                                        m_sidMap[sid].ForEach(type => { m_usedCount[type]++; });
                                        m_sidMap.Remove(sid);
                                    }
                                    else if (m_dnMap.ContainsKey(dn))
                                    {
                                        m_dnMap[dn].ForEach(type => { m_usedCount[type]++; });
                                        m_dnMap.Remove(dn);
                                    }
                                }
                            }
                            finally
                            {
                                domainEntry.Dispose();

                                // close
                                if (computerSearcher != null)
                                {
                                    computerSearcher.Dispose();
                                }
                                if (computers != null)
                                {
                                    computers.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                //\ close res
                if (searcher != null)
                {
                    searcher.Dispose();
                }
                if (r != null)
                {
                    r.Dispose();
                }
            }
        }

        /// <summary>
        /// Triggers the used-count search on the first call, and if that search fails the
        /// ApplicationException reaches the caller; a type missing from the dictionary reads as 0.
        /// </summary>
        internal int GetUsedCount(LicenseType type)
        {
            var count = 0;
            // if (UsedCount == null) may throw exception.
            if (UsedCount != null)
            {
                UsedCount.TryGetValue(type, out count);
            }
            return count;
        }

        #endregion

        #region ILicenses Members

        /// <summary>
        /// Parses the key only to learn its type, then adds the raw string to that License's Keys;
        /// nothing reaches the directory until Commit. A key of type NotDefined goes to the
        /// NotDefined entry, since the table holds every enum value.
        /// </summary>
        public IKey AddLicenseKey(string key)
        {
            var tempKey = new Key(key, this);
            var type = tempKey.Type;
            return this[type].Keys.Add(key);
        }

        public void RemoveLicenseKey(string key)
        {

            var tempKey = new Key(key, this);

            // A key whose type can be parsed is removed from that License only.
            if (tempKey.Type != LicenseType.NotDefined)
            {
                this[tempKey.Type].Keys.Remove(key);
                return;
            }

            //try to remove from all license types
            var removed = false;
            Array licenseTypeArray = Enum.GetValues(typeof(LicenseType));
            // Otherwise each type is tried in enum order. A Remove that throws
            // ApplicationException moves on to the next type, and the first Remove that does not
            // throw ends the loop; other exception types propagate.
            for (int i = 0, len = licenseTypeArray.Length; !removed && i < len; i++)
            {
                try
                {
                    this[(LicenseType)licenseTypeArray.GetValue(i)].Keys.Remove(key);
                    removed = true;
                }
                catch (ApplicationException) { }
            }
        }

        /// <summary>
        /// Builds the table on first use; a value not in the table yields null through the as cast.
        /// </summary>
        public ILicense this[LicenseType type]
        {
            get { return LicensesTable[type] as ILicense; }
        }

        /// <summary>
        /// One entry per distinct LicenseType value, because the table is keyed by type.
        /// </summary>
        public int Count
        {
            get
            {
                return LicensesTable.Count;
            }
        }

        /// <summary>
        /// Global catalog paths are reported readable without a query; for any other path, the
        /// allowedAttributes list must include description.
        /// </summary>
        public bool IsReadable
        {
            get
            {
                bool readable = true;

                //\ check readable
                if (!m_de.Path.ToUpper().StartsWith("GC://"))
                {
                    DirectoryEntryEx.RefreshCache(m_de, "allowedAttributes");
                    readable = readable && DirectoryEntryEx.GetProperties(m_de, "allowedAttributes").Contains(ADOBJECT_ATTRIBUTE_DATA);
                }

                return readable;

            }
        }

        public bool IsWritable
        {
            get
            {
                bool writable = m_de.Path.ToUpper().StartsWith("LDAP://");

                //\ rodc
                writable = writable && !DirectoryServices.IsDirectoryEntryOnRodc(m_de, m_cims.UserName, m_cims.Password);

                if (writable)
                {
                    //\ check writable
                    DirectoryEntryEx.RefreshCache(m_de, "allowedAttributesEffective");
                    writable = writable && DirectoryEntryEx.GetProperties(m_de, "allowedAttributesEffective").Contains(ADOBJECT_ATTRIBUTE_DATA);
                }

                return writable;
            }
        }

        /// <summary>
        /// Writes the merged values to description and commits them. It then audits each key added
        /// or removed relative to m_rawValidKeys, and only after that resets m_rawValidKeys to the
        /// current keys; in the opposite order every delta would be empty.
        /// </summary>
        public void Commit()
        {
            Trace.Information("Committing licenses");

            // Computed before the try so that failure audits can also name the container's parent
            // location.
            var containerLocation = DirectoryServices.GetCanonicalNameFromDN(
                DirectoryServices.GetParentDN(
                    DirectoryServices.GetDNFromLdapPath(m_de.Path)));

            try
            {
                // A read-only container also goes through the catch, so its deltas are audited as
                // failures before the exception is rethrown.
                if (!(IsWritable))
                {
                    throw new ApplicationException("Cannot save the licenses because it is read only.");
                }

                string[] result = GetTrueData().GetData();
                //set
                DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA).Value = result;

                //commit
                DirectoryEntryEx.CommitChanges(m_de);

                //\ reset the required required again to flush the cache
                DirectoryEntryEx.RefreshCache(m_de, REQUIRED_ATTRIBUTES);

                OnDeltaKeyAction(key => new DcAuditTrail.LicenseKeyOperation().Success(DcAuditTrail.OpType.Create, key, containerLocation),
                                 key => new DcAuditTrail.LicenseKeyOperation().Success(DcAuditTrail.OpType.Delete, key, containerLocation));


                //\ refresh keys
                RefreshKeys(m_rawValidKeys);
            }
            catch (Exception ex)
            {
                OnDeltaKeyAction(key => new DcAuditTrail.LicenseKeyOperation().Failure(DcAuditTrail.OpType.Create, key, containerLocation, ex.Message),
                                 key => new DcAuditTrail.LicenseKeyOperation().Failure(DcAuditTrail.OpType.Delete, key, containerLocation, ex.Message));
                // On failure m_rawValidKeys is not reset, so the next Commit reports the same
                // deltas again.
                throw;
            }

            Trace.Information("Committing licenses done");
        }

        /// <summary>
        /// Replaces the collection's contents with every key string of every license type. When it
        /// is called with m_rawValidKeys before the table exists, the lazy build also adds to that
        /// set, and the HashSet ignores the repeats.
        /// </summary>
        private void RefreshKeys(ICollection<string> keys)
        {
            keys.Clear();
            foreach (LicenseType type in Enum.GetValues(typeof(LicenseType)))
            {
                foreach (Key key in this[type].Keys)
                {
                    keys.Add(key.ToString());
                }
            }

        }

        /// <summary>
        /// Example: a baseline of {A, B} and current keys of {B, C} call addedKeyAction for C and
        /// removedKeyAction for A; unchanged keys produce no call.
        /// </summary>
        private void OnDeltaKeyAction(Action<string> addedKeyAction, Action<string> removedKeyAction)
        {
            //\ key deltas
            var curLicenseKeys = new List<string>();
            RefreshKeys(curLicenseKeys);

            var newKeys = new HashSet<string>(curLicenseKeys);
            newKeys.ExceptWith(m_rawValidKeys);
            foreach (var key in newKeys)
            {
                addedKeyAction(key);
            }

            var removedKeys = new HashSet<string>(m_rawValidKeys);
            removedKeys.ExceptWith(curLicenseKeys);
            foreach (var key in removedKeys)
            {
                removedKeyAction(key);
            }

        }

        /// <summary>
        /// Builds the data to save. For each type it takes the list in m_data under the lower-cased
        /// type name and adds the string of each key in that License's InvalidKeys.
        /// </summary>
        private CimsData GetTrueData()
        {
            CimsData LTData = new CimsData();
            foreach (LicenseType type in Enum.GetValues(typeof(LicenseType)))
            {
                string typeStr = type.ToString().ToLower();
                DataValueCollection values = new DataValueCollection((IList)m_data[typeStr]);
                foreach (Key item in ((License)LicensesTable[type]).Keys.InvalidKeys)
                {
                    values.Add(item.ToString());
                }
                LTData.Add(typeStr, values);
            }

            return LTData;
        }

        /// <summary>
        /// Returns what DirectoryServices.CopyDirectoryEntry gives for the container rather than
        /// m_de itself.
        /// </summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return DirectoryServices.CopyDirectoryEntry(m_de);
        }

        /// <summary>
        /// Clears the cached times, table, data, used counts and audit baseline, and reloads
        /// description from the server. The table and baseline are rebuilt on the next access, so
        /// key edits made since the last Commit are dropped.
        /// </summary>
        public void Refresh()
        {
            Trace.Information("Refreshing licenses...");
            //reset related objects
            m_currentTime = DateTime.MinValue;
            m_installTime = DateTime.MinValue;
            m_licenses = null;
            // Cleared before the reload so that no values from the previous load survive.
            m_data.Clear();

            //\ reset the required required again to flush the cache
            DirectoryEntryEx.RefreshCache(m_de, REQUIRED_ATTRIBUTES);
            m_data.LoadData(DirectoryEntryEx.GetProperties(m_de, ADOBJECT_ATTRIBUTE_DATA));

            //\ refresh the used count
            if (m_usedCount != null)
            {
                m_usedCount.Clear();
                m_usedCount = null;
            }

            //\ Refresh valid keys used to collect delta license keys while committing
            m_rawValidKeys.Clear();

            Trace.Information("Refreshing licenses done");
        }

        /// <summary>
        /// Return an IEnumerator for LicensesTable list
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return LicensesTable.Values.GetEnumerator();
        }

        /// <summary>
        /// True when either evaluation type has a positive Count; any key of those types makes that
        /// Count Int32.MaxValue.
        /// </summary>
        public bool HasEvaluation
        {
            get
            {
                var eval = LicensesTable[LicenseType.InstallEval] as License;
                var specificeval = LicensesTable[LicenseType.SpecificEval] as License;

                if ((eval != null && eval.Count > 0) ||
                    (specificeval != null && specificeval.Count > 0))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The limited evaluation types are summed by key count, so this is true when their keys
        /// add up to more than zero.
        /// </summary>
        internal bool HasDurationLicense
        {
            get
            {
                var eval = LicensesTable[LicenseType.LimitedInstallEval] as License;
                var specificeval = LicensesTable[LicenseType.LimitedSpecificEval] as License;

                if ((eval != null && eval.Count > 0) ||
                    (specificeval != null && specificeval.Count > 0))
                {
                    return true;
                }

                return false;
            }
        }


        /// <summary>
        /// True when any of the four machine license types has a positive total.
        /// </summary>
        public bool HasMachineLicense
        {
            get
            {
                var server = LicensesTable[LicenseType.Server] as License;
                var workstation = LicensesTable[LicenseType.Workstation] as License;

                var winserver = LicensesTable[LicenseType.WindowsServer] as License;
                var winworkstation = LicensesTable[LicenseType.WindowsWorkstation] as License;

                if ((server != null && server.Count > 0) ||
                    (workstation != null && workstation.Count > 0) ||
                    (winserver != null && winserver.Count > 0) ||
                    (winworkstation != null && winworkstation.Count > 0))
                {
                    return true;
                }

                return false;
            }
        }


        /// <summary>
        /// Container GUID as 32 hex digits without hyphens; the zone search in UsedCount matches
        /// against it.
        /// </summary>
        public string ID
        {
            get
            {
                return m_de.Guid.ToString("N");
            }
        }

        /// <summary>
        /// Canonical name of the parent of m_de's path, which appears in log and error messages
        /// such as the one in UsedCount.
        /// </summary>
        public override string ToString()
        {
            return DirectoryServices.GetCanonicalNameFromDN(
                DirectoryServices.GetParentDN(m_de.Path));
        }

        #endregion
    }

    /// <summary>
    /// One license type's view over its key list, with total and used counts, plus static helpers
    /// that map types to display names, categories and search filters.
    /// </summary>
    [ProgId("Zalmevik.SolraFen.License")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class License : ILicense
    {
        private LicenseType m_type = LicenseType.NotDefined;
        private Licenses m_licenses;

        private Keys m_keys;
        private Cims m_cims;


        /// <summary>
        /// Category bounds on the numeric LicenseType value: 99 and below is NotDefined, 100 to 199
        /// is Computer, 200 to 299 is Application, and 300 and above is Evaluation.
        /// </summary>
        private const short MAX_USER_CODE = 99;
        private const short MAX_COMPUTER_CODE = 199;
        private const short MAX_APP_CODE = 299;

        /// <summary>
        /// The same name that the Licenses constructor looks up under the container.
        /// </summary>
        internal const string LICENSE_IDENTIFIER_NAME = "CN=$ZalmevikLicenseContainerVersion2";
        internal const string LICENSE_IDENTIFIER_CLASS = "classStore";
        internal const string LICENSE_IDENTIFIER_ATTRIBUTE = "displayName";
        internal const string LICENSE_IDENTIFIER_ATTRIBUTE_VALUE = "$CimsLicenseContainerVersion2";
        internal const string LICENSE_TYPE = "LicenseType";
        internal const string LICENSE_TYPE_NONE = "None";
        internal const string LICENSE_TYPE_SERVER = "Server";
        internal const string LICENSE_TYPE_WORKSTATION = "Workstation";


        /// <summary>
        /// Keys is built over the list taken from the container data, with the parent Licenses
        /// passed along.
        /// </summary>
        internal License(LicenseType type, IList keyList, Licenses licenses)
        {
            m_type = type;
            m_licenses = licenses;
            m_cims = licenses.Cims;

            m_keys = new Keys(keyList, licenses);

        }

        //\ Helper Functions
        public static string GetDisplayName(LicenseType type)
        {
            // All four evaluation types share one label; NotDefined and any type not listed return
            // an empty string.
            switch (type)
            {
                case LicenseType.Workstation:
                    return "UNIX Workstation Licenses";
                case LicenseType.Server:
                    return "UNIX Server Licenses";
                case LicenseType.WindowsServer:
                    return "Windows Server Licenses";
                case LicenseType.WindowsWorkstation:
                    return "Windows Workstation Licenses";

                case LicenseType.Tomcat:
                    return "Application Licenses for Tomcat";
                case LicenseType.JBoss:
                    return "Application Licenses for JBoss";
                case LicenseType.WebLogic:
                    return "Application Licenses for WebLogic";
                case LicenseType.WebSphere:
                    return "Application Licenses for WebSphere";
                case LicenseType.Apache:
                    return "Application Licenses for Apache";
                case LicenseType.DB2:
                    return "Application Licenses for DB2";

                case LicenseType.InstallEval:
                case LicenseType.SpecificEval:
                case LicenseType.LimitedInstallEval:
                case LicenseType.LimitedSpecificEval:
                    return "Evaluation Licenses";

                case LicenseType.NotDefined:
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Example: a value of 150 gives Computer, 299 gives Application and 300 gives Evaluation,
        /// while 99 or less, negative values included, gives NotDefined.
        /// </summary>
        public static LicenseCategory GetLicenseCategory(LicenseType type)
        {
            var typeInShort = (short)type;
            if (typeInShort > MAX_USER_CODE && typeInShort <= MAX_COMPUTER_CODE)
            {
                return LicenseCategory.Computer;
            }
            if (typeInShort > MAX_COMPUTER_CODE && typeInShort <= MAX_APP_CODE)
            {
                return LicenseCategory.Application;
            }
            if (typeInShort > MAX_APP_CODE)
            {
                return LicenseCategory.Evaluation;
            }

            return LicenseCategory.NotDefined;
        }

        /// <summary>
        /// Application types map to a keywords match such as 'tomcat_enabled:True', built with
        /// Boolean.TrueString; Workstation, Server and every other type return null.
        /// </summary>
        internal static ISearchFilter GetSearchFilter(LicenseType type)
        {
            ISearchFilter filter = null;

            switch (type)
            {
                case LicenseType.Tomcat:
                    filter = SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "tomcat_enabled", Boolean.TrueString));
                    break;
                case LicenseType.JBoss:
                    filter = SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "jboss_enabled", Boolean.TrueString));
                    break;
                case LicenseType.WebLogic:
                    filter = SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "weblogic_enabled", Boolean.TrueString));
                    break;
                case LicenseType.WebSphere:
                    filter = SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "websphere_enabled", Boolean.TrueString));
                    break;
                case LicenseType.Apache:
                    filter = SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "apache_enabled", Boolean.TrueString));
                    break;
                case LicenseType.DB2:
                    filter = SearchFilter.EqualityMatch("keywords", String.Format("{0}:{1}", "db2_enabled", Boolean.TrueString));
                    break;
                case LicenseType.Workstation:
                case LicenseType.Server:
                    //\ No way to find out whether it's unix default workstation
                    break;
            }
            return filter;
        }
        #region ILicense Members

        public LicenseType Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// Sums the Count of keys whose Type equals this license's type, so two Workstation keys of
        /// 10 and 25 give 35; for InstallEval or SpecificEval the first matching key ends the loop.
        /// Keys of other types are ignored.
        /// </summary>
        public int Count
        {
            //\ eval license counts MaxInt
            get
            {
                var count = 0;
                foreach (var key in m_keys)
                {
                    if (((Key)key).Type == m_type)
                    {
                        if (((Key)key).Type == LicenseType.InstallEval ||
                            ((Key)key).Type == LicenseType.SpecificEval)
                        {
                            count = Int32.MaxValue;
                            break;
                        }

                        count += ((Key)key).Count;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Delegates to the parent, which may run the directory search on first use and throw
        /// ApplicationException.
        /// </summary>
        public int UsedCount
        {
            get { return m_licenses.GetUsedCount(m_type); }
        }

        public Keys Keys
        {
            get
            {
                return m_keys;
            }
        }

        /// <summary>
        /// True only for types whose numeric value exceeds MAX_APP_CODE.
        /// </summary>
        public bool IsEval
        {
            get
            {
                return GetLicenseCategory(m_type) == LicenseCategory.Evaluation;
            }
        }

        public override string ToString()
        {
            return GetDisplayName(m_type);
        }
        #endregion
    }
}
