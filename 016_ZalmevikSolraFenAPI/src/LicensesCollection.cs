/*
 * Wraps a set of license containers as Licenses objects and reports how many licenses of each type
 * are granted and how many are in use. Granted counts come from the keys held by each Licenses.
 * Used counts are computed once, on first demand, by a directory pass: SearchScp reads service
 * connection points from the global catalog and builds SID-keyed and DN-keyed maps of the license
 * types each computer claims. SearchComputer then walks the computer objects of every domain,
 * matches them against those maps and adds to the counts. Both maps are shared state that exists
 * only during GetUsedCount, which creates them before the searches and clears them afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// The LicensesCollection object exposes all the configured Licenses objects
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class LicensesCollection : ILicensesCollection, IEnumerable
    {
        /// <summary>
        /// Holds one Licenses per container passed to the constructor, in the same order; the
        /// indexer and the enumerator both expose that order.
        /// </summary>
        private ArrayList m_licensesCollection;
        private Cims m_cims;

        /// <summary>
        /// Cache of used counts per license type. It is filled on the first read of UsedCount and
        /// is not refreshed afterwards in this instance.
        /// </summary>
        private Dictionary<LicenseType, int> m_usedCount = null;
        internal const string ATTRIBUTE_OBJECT_SID = "objectSid";
        internal const string ATTRIBUTE_OPERATING_SYSTEM_SERVICE_PACK = "operatingSystemServicePack";
        internal const string ATTRIBUTE_LAST_LOGON_TIMESTAMP = "LastLogonTimeStamp";
        internal const string ATTRIBUTE_TOMCAT_ENABLED = "tomcat_enabled";
        internal const string ATTRIBUTE_JBOSS_ENABLED = "jboss_enabled";
        internal const string ATTRIBUTE_WEBLOGIC_ENABLED = "weblogic_enabled";
        internal const string ATTRIBUTE_WEBSPHERE_ENABLED = "websphere_enabled";
        internal const string ATTRIBUTE_APACHE_ENABLED = "apache_enabled";
        internal const string ATTRIBUTE_DB2_ENABLED = "db2_enabled";

        /// <summary>
        /// A computer is counted only if its last logon timestamp lies within this many days of the
        /// domain controller's current time, and only when that timestamp is trusted.
        /// </summary>
        internal const int ACTIVE_DAYS = 30;
        /// <summary>
        /// Largest msDS-LogonTimeSyncInterval, in days, at which the last logon timestamp is still
        /// trusted for the activity check.
        /// </summary>
        internal const int MAX_LOGON_TIMESYNC_INTERVAL = 14;

        /// <summary>
        /// Attributes loaded for each computer object: its SID for map lookups, its service pack
        /// string for pattern checks, and its last logon timestamp for the activity filter.
        /// </summary>
        internal static readonly string[] COMPUTER_ATTRIBUTES = new string[]
            {ATTRIBUTE_OBJECT_SID, ATTRIBUTE_OPERATING_SYSTEM_SERVICE_PACK, ATTRIBUTE_LAST_LOGON_TIMESTAMP};
        /// <summary>
        /// Attributes loaded for each service connection point: keywords carries the parentLink SID
        /// and the *_enabled flags, and displayName selects the kind of record.
        /// </summary>
        internal static readonly string[] COMPUTER_SCP_ATTRIBUTES = new string[]
            {"keywords", "displayName"};

        /// <summary>
        /// Maps a computer's DN, taken from an SCP's managedBy value, to the license types that
        /// computer claims. It is used when an SCP carries no parentLink SID.
        /// </summary>
        private Dictionary<string, List<LicenseType>> m_dnMap;
        /// <summary>
        /// Maps a computer's SID, taken from an SCP's parentLink, to the license types that
        /// computer claims. SearchComputer checks this map before the DN map.
        /// </summary>
        private Dictionary<string, List<LicenseType>> m_sidMap;

        /// <summary>
        /// Builds one Licenses object for each container. An empty array gives an empty collection,
        /// with Count 0 and every Has* property false.
        /// </summary>
        internal LicensesCollection(DirectoryEntry[] licenseContainers, Cims cims)
        {
            m_licensesCollection = new ArrayList();
            m_cims = cims;

            foreach(DirectoryEntry container in licenseContainers)
            {
                m_licensesCollection.Add(new Licenses(container, cims));
            }
        }

        /// <summary>
        /// Collects the distinct keys of the given type across all Licenses and adds up their
        /// counts. For example, keys with counts 5 and 10 give 15. A key that appears in several
        /// Licenses is counted once, because duplicates are dropped using ArrayList.Contains.
        /// </summary>
        public int GetLicensedCount(LicenseType type)
        {
            ArrayList keys = new ArrayList();
            foreach(Licenses lic in m_licensesCollection)
            {
                foreach(Key k in lic[type].Keys)
                {
                    if(!keys.Contains(k))
                    {
                        keys.Add(k);
                    }
                }
            }

            int remained = 0;
            foreach(Key k in keys)
            {
                // Any evaluation key makes the supply unlimited. The result is then int.MaxValue,
                // whatever has been added up so far.
                if(k.Type == LicenseType.InstallEval || k.Type == LicenseType.SpecificEval)
                {
                    remained = int.MaxValue;
                    break;
                }
                else
                {
                    remained += k.Count;
                }
            }

            return remained;
        }

        /// <summary>
        /// Returns 0 when no count is cached for the type. The first call triggers the full
        /// directory pass through UsedCount, and any ApplicationException thrown by that pass
        /// reaches the caller.
        /// </summary>
        public int GetUsedCount(LicenseType type)
        {
            int count = 0;
            if(UsedCount != null)
            {
                UsedCount.TryGetValue(type, out count);
            }

            return count;
        }

        /// <summary>
        /// Indexes in constructor order. An index outside 0 to Count-1 throws from the ArrayList.
        /// </summary>
        public ILicenses this[int index]
        {
            get { return (ILicenses)m_licensesCollection[index]; }
        }

        /// <summary>
        /// Find the corresponding licenses.
        /// </summary>
        /// <param name="licenseContainer">The license directory entry</param>
        /// <returns>Return the corresponding licenses. Return null if not found.</returns>
        public ILicenses Find(DirectoryEntry licenseContainer)
        {
            if(licenseContainer == null)
            {
                return null;
            }

            foreach(Licenses l in m_licensesCollection)
            {
                DirectoryEntry ext = l.GetDirectoryEntry();
                if(ext != null)
                {// get the related license container name, which is in upper-level
                    DirectoryEntry parent = ext.Parent;
                    if(parent != null && parent.Guid == licenseContainer.Guid)
                    {
                        return l;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Determine if any license has machine license.
        /// </summary>
        public bool HasMachineLicense
        {
            get
            {
                bool found = false;
                foreach(Licenses l in m_licensesCollection)
                {
                    if(l.HasMachineLicense)
                    {
                        found = true;
                        break;
                    }
                }

                return found;
            }
        }

        /// <summary>
        /// True as soon as any Licenses reports a duration license; false for an empty collection.
        /// </summary>
        internal bool HasDurationLicense
        {
            get
            {
                foreach(Licenses l in m_licensesCollection)
                {
                    if(l.HasDurationLicense)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Determine if any license has evaluation
        /// </summary>
        public bool HasEvaluation
        {
            get
            {
                bool found = false;
                foreach(Licenses l in m_licensesCollection)
                {
                    if(l.HasEvaluation)
                    {
                        found = true;
                        break;
                    }
                }

                return found;
            }
        }

        /// <summary>
        /// Indicate the collection count.
        /// </summary>
        public int Count
        {
            get { return m_licensesCollection.Count; }
        }

        /// <summary>
        /// Gets an enumerator that iterates over the collection
        /// </summary>
        /// <returns>Returns an IEnumerator to use to iterate through the collections</returns>
        public IEnumerator GetEnumerator()
        {
            return m_licensesCollection.GetEnumerator();
        }

        /// <summary>
        /// Get the count of used
        /// </summary>
        private Dictionary<LicenseType, int> UsedCount
        {
            // Loads the counts on first access. If loading fails, the out parameter sets
            // m_usedCount to null before the exception is thrown, so the next access tries again.
            get
            {
                if(m_usedCount == null)
                {
                    GetUsedCount(out m_usedCount);
                }

                return m_usedCount;
            }
        }

        /// <summary>
        /// Get total used licenses including temporary station-license
        /// </summary>
        /// <param name="counts">Return the used counts mapped from LicenseType</param>
        internal void GetUsedCount(out Dictionary<LicenseType, int> counts)
        {
            // Step 0: initialize
            counts = new Dictionary<LicenseType, int>();
            // Gives every license type an entry of 0 so that the later counts[type]++ calls never
            // hit a missing key.
            foreach(LicenseType t in Enum.GetValues(typeof(LicenseType)))
            {
                counts.Add(t, 0);
            }

            // Fresh maps for this pass. SearchScp must run first to fill them, because
            // SearchComputer only reads and removes entries.
            m_dnMap = new Dictionary<string, List<LicenseType>>();
            m_sidMap = new Dictionary<string, List<LicenseType>>();

            try
            {
                // The searches run through a separate Cims built on the current connection instead
                // of m_cims itself.
                Cims cims = new Cims(m_cims.GetConnection(), m_cims, true, true);

                SearchScp(cims);
                SearchComputer(cims, ref counts);
            }
            catch(Exception e)
            {
                // On failure the caller receives null counts and an ApplicationException wrapping
                // the LDAP error.
                counts = null;
                throw new ApplicationException(string.Format("Unable to load the used license information for '{0}'. LDAP error occurred : {1}", this, e.Message), e);
            }
            finally
            {
                // The maps are emptied whether the pass succeeds or fails; their contents have no
                // meaning outside one pass.
                if(m_dnMap != null)
                {
                    m_dnMap.Clear();
                }
                if(m_sidMap != null)
                {
                    m_sidMap.Clear();
                }
            }

            // Logs the final count of every license type, including those that stayed at 0.
            foreach(LicenseType type in Enum.GetValues(typeof(LicenseType)))
            {
                Trace.Information("{0} - {1}", type.ToString(), counts[type]);
            }
            Trace.Information("End of getting total used count");
        }

        /// <summary>
        /// Fills m_sidMap and m_dnMap from the service connection points found in the global
        /// catalog. Only SCPs whose displayName is one of the three computer-record names are read.
        /// </summary>
        private void SearchScp(Cims cims)
        {
            DirectorySearcherEx searcher = null;
            SearchResultCollection results = null;

            ISearchFilter f1 = SearchFilter.EqualityMatch("objectCategory", "serviceConnectionPoint");
            ISearchFilter f2 = SearchFilter.Or(
                    SearchFilter.EqualityMatch("displayName", "$CimsComputerVersion2"),
                    SearchFilter.EqualityMatch("displayName", "$CimsComputerVersion3"),
                    SearchFilter.EqualityMatch("displayName", "$CimsWindowsComputerVersion1"));
            ISearchFilter filter = SearchFilter.And(f1, f2);

            try
            {
                searcher = new DirectorySearcherEx(cims.Server, cims.UserName, cims.Password);
                searcher.Gc = cims.Gc;
                searcher.Target = DirectorySearcherEx.TargetType.GC;
                searcher.SearchFilter = filter;
                searcher.PropertiesToLoad.Clear();
                searcher.PropertiesToLoad.AddRange(COMPUTER_SCP_ATTRIBUTES);
                results = searcher.FindAll();
                foreach(SearchResult result in results)
                {
                    if(result.Properties.Contains("displayName"))
                    {
                        // The keywords values are parsed into CimsData. parentLink supplies the
                        // computer's SID, and each *_enabled flag adds the matching application
                        // license type. The flag only needs to be present; its value is not read.
                        string scpName = result.Properties["displayName"][0] as string;
                        string sid = null;
                        CimsData data = null;
                        List<LicenseType> licenseTypes = new List<LicenseType>();
                        if(result.Properties.Contains("keywords"))
                        {
                            data = new CimsData(result.Properties["keywords"]);
                            if(data.Contains("parentLink"))
                            {
                                sid = data["parentLink"].Value as string;
                            }
                            if(data.Contains(ATTRIBUTE_APACHE_ENABLED))
                            {
                                licenseTypes.Add(LicenseType.Apache);
                            }
                            if(data.Contains(ATTRIBUTE_DB2_ENABLED))
                            {
                                licenseTypes.Add(LicenseType.DB2);
                            }
                            if(data.Contains(ATTRIBUTE_JBOSS_ENABLED))
                            {
                                licenseTypes.Add(LicenseType.JBoss);
                            }
                            if(data.Contains(ATTRIBUTE_TOMCAT_ENABLED))
                            {
                                licenseTypes.Add(LicenseType.Tomcat);
                            }
                            if(data.Contains(ATTRIBUTE_WEBLOGIC_ENABLED))
                            {
                                licenseTypes.Add(LicenseType.WebLogic);
                            }
                            if(data.Contains(ATTRIBUTE_WEBSPHERE_ENABLED))
                            {
                                licenseTypes.Add(LicenseType.WebSphere);
                            }
                        }

                        // The displayName decides which platform license is added and how the
                        // computer is keyed. A later SCP with the same key replaces the earlier
                        // list, because the maps are written through the indexer.
                        switch(scpName)
                        {
                            case "$CimsComputerVersion2":
                            case "$CimsComputerVersion3":
                                licenseTypes.Add(LicenseType.Workstation);
                                // A record with a SID is keyed by SID. Otherwise the SCP's own
                                // LDAP entry is opened and its managedBy DN becomes the key. If
                                // the path cannot be converted or managedBy is absent, the record
                                // is dropped.
                                if(!string.IsNullOrEmpty(sid))
                                {
                                    // maintains sid->licensetype mapping for station-licensing
                                    m_sidMap[sid] = licenseTypes;
                                }
                                else
                                {
                                    // maintains computer->licensetype mapping for station-licensing
                                    string ldapPath = cims.GcToLdapEx(result.Path);
                                    if(!string.IsNullOrEmpty(ldapPath))
                                    {
                                        using(DirectoryEntry entry = DirectoryServices.GetDirectoryEntry(ldapPath,
                                            cims.UserName, cims.Password))
                                        {
                                            if(entry.Properties.Contains("managedBy"))
                                            {
                                                string managedBy = DirectoryEntryEx.GetProperties(entry, "managedBy").Value as string;
                                                m_dnMap[managedBy] = licenseTypes;
                                            }
                                        }
                                    }
                                }
                                break;
                            // Windows computer records are kept only when keywords has a
                            // parentLink SID. An operating system name containing "server",
                            // ignoring case, counts as WindowsServer; any other name, or no name,
                            // counts as WindowsWorkstation.
                            case "$CimsWindowsComputerVersion1":
                                if(data != null && data.Contains("parentLink"))
                                {
                                    string os = data["operatingSystem"].Value as string;
                                    bool isServer = false;
                                    if(!string.IsNullOrEmpty(os))
                                    {
                                        // work around: a mapping between os and isServer should be maintained, rather than checking against "server"
                                        isServer = (os.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0);
                                    }
                                    if(!string.IsNullOrEmpty(sid))
                                    {
                                        if(isServer)
                                        {
                                            licenseTypes.Add(LicenseType.WindowsServer);
                                        }
                                        else
                                        {
                                            licenseTypes.Add(LicenseType.WindowsWorkstation);
                                        }
                                        m_sidMap[sid] = licenseTypes;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            finally
            {
                // The searcher and its results are disposed even when the search or the parsing
                // throws, and the exception then passes on to GetUsedCount.
                if(searcher != null)
                {
                    searcher.Dispose();
                }
                if(results != null)
                {
                    results.Dispose();
                }
            }
        }

        /// <summary>
        /// Enumerates every domain object, searches that domain's computers on a domain controller,
        /// and increments counts for each computer that passes the activity and service pack
        /// checks.
        /// </summary>
        private void SearchComputer(Cims cims, ref Dictionary<LicenseType, int> counts)
        {
            DirectorySearcherEx dc = null;
            SearchResultCollection dcResults = null;

            try
            {
                dc = new DirectorySearcherEx(cims.Server, cims.UserName, cims.Password);
                dc.Target = DirectorySearcherEx.TargetType.GC;
                dc.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "domain");
                dc.PropertiesToLoad.Clear();
                dc.Gc = cims.Gc;
                // Tries the global catalog first. When NoGcException shows that none is available,
                // the same domain search is rerun against a domain controller.
                try
                {
                    dcResults = dc.FindAll();
                }
                catch(NoGcException)
                {
                    Trace.Warning("No available GC server for '{0}', search DC only.", cims.Server);
                    // no GC available, do dc only mode
                    dc.Target = DirectorySearcherEx.TargetType.DC;
                    dcResults = dc.FindAll();
                }

                foreach(SearchResult dr in dcResults)
                {
                    // Domains whose path cannot be converted to an LDAP path are skipped.
                    string dcPath = cims.GcToLdapEx(dr.Path);
                    if(string.IsNullOrEmpty(dcPath))
                    {
                        continue;
                    }

                    DirectoryEntry dirDc = DirectoryServices.GetDirectoryEntry(dcPath, cims.UserName, cims.Password);
                    DirectorySearcherEx dcSearch = null;
                    SearchResultCollection dcSearchResults = null;
                    if(dirDc != null)
                    {
                        try
                        {
                            Connection conn = new Connection(DirectoryServices.GetServer(dcPath), cims.UserName, cims.Password);
                            // The logon timestamp is not used when the domain functional level is
                            // below Windows2003, or when msDS-LogonTimeSyncInterval is 0 or
                            // greater than 14. For example, an interval of 30 skips the check,
                            // while an interval of 14 keeps it. When the check is skipped, every
                            // computer is considered.
                            bool isServer2003 = DirectoryServices.GetDomainFunctionality(conn) < DomainFunctionality.Windows2003;
                            if(!isServer2003 && dirDc.Properties.Contains("msDS-LogonTimeSyncInterval"))
                            {
                                int interval = (int)DirectoryEntryEx.GetProperties(dirDc, "msDS-LogonTimeSyncInterval").Value;
                                isServer2003 = interval == 0 || interval > MAX_LOGON_TIMESYNC_INTERVAL;
                            }
                            dcSearch = new DirectorySearcherEx(dirDc);
                            dcSearch.UserName = cims.UserName;
                            dcSearch.Password = cims.Password;
                            dcSearch.Target = DirectorySearcherEx.TargetType.DC;
                            dcSearch.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "computer");
                            dcSearch.PropertiesToLoad.Clear();
                            dcSearch.PropertiesToLoad.AddRange(COMPUTER_ATTRIBUTES);
                            dcSearchResults = dcSearch.FindAll();

                            // The current time is taken from the server so that the age of each
                            // logon timestamp is measured against the directory's clock.
                            DateTime dt = Licenses.GetCurrentTime(conn);
                            foreach(SearchResult sr in dcSearchResults)
                            {
                                // A computer with no lastLogonTimestamp keeps DateTime.MinValue,
                                // so its age always exceeds 30 days and it is skipped whenever the
                                // check applies. For example, 40 days since the last logon is
                                // greater than 30, so the computer is skipped.
                                DateTime last = DateTime.MinValue;
                                if(!isServer2003)
                                {
                                    if(sr.Properties.Contains(ATTRIBUTE_LAST_LOGON_TIMESTAMP))
                                    {
                                        last = DateTime.FromFileTimeUtc((long)sr.Properties[ATTRIBUTE_LAST_LOGON_TIMESTAMP][0]);
                                    }

                                    if(dt - last > TimeSpan.FromDays(ACTIVE_DAYS))
                                    {
                                        continue;
                                    }
                                }

                                string computerDN = sr.Path.GetDNFromLdapPath();
                                // The SID is read as the first objectSid value and converted to
                                // string form, so that it can be compared with the parentLink
                                // keys.
                                string sid = DirectoryServices.GetStringSid((byte[])sr.Properties[ATTRIBUTE_OBJECT_SID][0]);
                                // A computer whose service pack string matches the pattern with
                                // code e or n (either case) is not counted at all. All other
                                // computers go through the lookups below.
                                if(!sr.Properties.Contains(ATTRIBUTE_OPERATING_SYSTEM_SERVICE_PACK) ||
                                    !Regex.Match((string)sr.Properties[ATTRIBUTE_OPERATING_SYSTEM_SERVICE_PACK][0], "(\\d+.\\d+.\\d+-\\d+):([eEnN]):").Success)
                                {
                                    // The SID map is checked first, then the DN map, and then a
                                    // service pack with code w or W, which counts one Workstation.
                                    // Matched map entries are removed, so a second computer object
                                    // with the same SID or DN adds nothing.
                                    if(m_sidMap.ContainsKey(sid))
                                    {
                                        // The ref parameter is copied into a local because C# does
                                        // not allow an anonymous method to capture a ref
                                        // parameter.
                                        Dictionary<LicenseType, int> usedCount = counts;
                                        m_sidMap[sid].ForEach(delegate(LicenseType type)
                                        {
                                            usedCount[type]++;
                                        });

                                        m_sidMap.Remove(sid);
                                    }
                                    else if(m_dnMap.ContainsKey(computerDN))
                                    {
                                        Dictionary<LicenseType, int> usedCount = counts;
                                        m_dnMap[computerDN].ForEach(delegate(LicenseType type)
                                        {
                                            usedCount[type]++;
                                        });

                                        m_dnMap.Remove(computerDN);
                                    }
                                    else if(sr.Properties.Contains(ATTRIBUTE_OPERATING_SYSTEM_SERVICE_PACK) &&
                                             Regex.Match((string)sr.Properties[ATTRIBUTE_OPERATING_SYSTEM_SERVICE_PACK][0], "(\\d+.\\d+.\\d+-\\d+):([wW]):").Success)
                                    {
                                        counts[LicenseType.Workstation]++;
                                    }
                                }                                
                            }
                        }
                        finally
                        {
                            // The domain entry, the computer searcher and its results are disposed
                            // for each domain before the next one is searched, even when the
                            // search throws.
                            dirDc.Dispose();
                            if(dcSearch != null)
                            {
                                dcSearch.Dispose();
                            }
                            if(dcSearchResults != null)
                            {
                                dcSearchResults.Dispose();
                            }
                        }
                    }
                }
            }
            finally
            {
                // The domain-level searcher and its results are disposed last, after all
                // per-domain work is done.
                if(dc != null)
                {
                    dc.Dispose();
                }
                if(dcResults != null)
                {
                    dcResults.Dispose();
                }
            }
        }
    }
}
