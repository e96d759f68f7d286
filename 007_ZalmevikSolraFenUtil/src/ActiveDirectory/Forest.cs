/*
 * Builds a description of an Active Directory forest from a RootDSE entry and answers two
 * forest-wide questions on demand. Create reads the root domain, configuration and schema naming
 * contexts and the forest functional level from RootDSE, and turns empty, unparsable or unreadable
 * values into ApplicationException. IsSupportStaticRfc2307Zone and GetMaxValRangeMinValue each
 * search the directory through a caller-supplied Session on first use only. Each caches its answer
 * in a nullable field under one shared lock, so later calls return the cached value whatever
 * session they pass.
 */
using System;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;

    /// <summary>
    /// Instances come only from Create, so every field it sets has passed Create's checks.
    /// </summary>
    public class Forest
    {
        /// <summary>
        /// Shared by both lazy lookups, so a search running in one blocks the other until it
        /// finishes.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Null until the first IsSupportStaticRfc2307Zone call, then fixed at the answer from that
        /// call's session.
        /// </summary>
        private bool? m_isSupportStaticRfc2307Zone;
        /// <summary>
        /// Null until computed; during the scan it also holds the smallest MaxValRange found so
        /// far.
        /// </summary>
        private int? m_MaxValRange;

        private Forest () {}

        
        /// <summary>
        /// The env argument given to Create, stored unchanged.
        /// </summary>
        public Environment Environment { get; private set; }

        
        /// <summary>
        /// Domain name that GetName derives from rootDomainNamingContext.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The rootDomainNamingContext value itself, unconverted.
        /// </summary>
        public string Dn { get; private set; }

        public string ConfigurationDn { get; private set; }

        public string SchemaDn { get; private set; }

        /// <summary>
        /// The integer parsed from forestFunctionality; compare it with the FFL constants.
        /// </summary>
        public int Functionality { get; private set; }

        /// <summary>
        /// Forest functional levels, as forestFunctionality gives them.
        /// </summary>
        public static class FFL
        {
            public const int FFL_WIN2003 = 2;
        }

        /// <summary>
        /// Requires all four RootDSE attributes to be non-empty. The ApplicationExceptions thrown
        /// inside the try are not COMExceptions, so they pass the catch unchanged; only COM read
        /// failures are wrapped there.
        /// </summary>
        internal static Forest Create (Environment env, DirectoryEntry rootDseEntry)
        {
            Forest forest;
            try
            {
                string rootDomainNamingContext = (string)rootDseEntry.GetProperties("rootDomainNamingContext").Value;

                if (string.IsNullOrEmpty(rootDomainNamingContext))
                {
                    string errMsg = string.Format("Empty rootDomainNamingContext from RootDSE, server: {0}"
                        , DirectoryServices.GetServer(rootDseEntry.Path));
                    Trace.Warning("Forest.Create: {0}", errMsg);
                    throw new ApplicationException(errMsg);
                }

                string configurationNamingContext = (string)rootDseEntry.GetProperties("configurationNamingContext").Value;
                if (string.IsNullOrEmpty(configurationNamingContext))
                {
                    string errMsg = string.Format("Empty configurationNamingContext from RootDSE, server: {0}"
                        , DirectoryServices.GetServer(rootDseEntry.Path));
                    Trace.Warning("Forest.Create: {0}", errMsg);
                    throw new ApplicationException(errMsg);
                }
                string schemaNamingContext = (string)rootDseEntry.GetProperties("schemaNamingContext").Value;
                if (string.IsNullOrEmpty(schemaNamingContext))
                {
                    string errMsg = string.Format("Empty schemaNamingContext from RootDSE, server: {0}"
                        , DirectoryServices.GetServer(rootDseEntry.Path));
                    Trace.Warning("Forest.Create: {0}", errMsg);
                    throw new ApplicationException(errMsg);
                }

                int functionality;
                string forestFunctionality = (string)rootDseEntry.GetProperties("forestFunctionality").Value;
                // TryParse runs only when the string is non-empty; "3" gives 3, while null or
                // "abc" throws, with null shown as "<null>" in the message.
                if (string.IsNullOrEmpty(forestFunctionality) || !int.TryParse(forestFunctionality, out functionality))
                {
                    string errMsg = string.Format("Empty or invalid forestFunctionality from RootDSE, server: {0}, value: {1}"
                        , DirectoryServices.GetServer(rootDseEntry.Path), forestFunctionality ?? "<null>");
                    Trace.Warning("Forest.Create: {0}", errMsg);
                    throw new ApplicationException(errMsg);
                }
                
                // GetName reads rootDomainNamingContext a second time, and any
                // ApplicationException it throws propagates out of Create unchanged.
                forest = new Forest ()
                {
                    Name = GetName(rootDseEntry), 
                    Dn = rootDomainNamingContext,
                    ConfigurationDn = configurationNamingContext,
                    SchemaDn = schemaNamingContext,
                    Functionality = functionality,
                    Environment = env
                };

                Trace.Information("Loaded forest {0} information from {1}",
                              forest.Name, rootDseEntry.Path);
            }
            catch (System.Runtime.InteropServices.COMException ue)
            {
                // Whatever attribute read failed, the message names only the server taken from the
                // RootDSE path; the COM error is kept as the inner exception.
                string errMsg = string.Format("Error reading from RootDSE, server: {0}"
                        , DirectoryServices.GetServer(rootDseEntry.Path));
                Trace.Warning(string.Format("Forest.Create: {0}", errMsg), ue);
                throw new ApplicationException(errMsg, ue); ;
            }

            return forest;
        }

        /// <summary>
        /// Static, so it needs no Forest instance. It repeats the empty check on its own because it
        /// reads the attribute itself.
        /// </summary>
        internal static string GetName (DirectoryEntry rootDseEntry)
        {
            string forestName;

            try
            {
                string rootDomainNamingContext = (string)rootDseEntry.GetProperties("rootDomainNamingContext").Value;
                if (string.IsNullOrEmpty(rootDomainNamingContext))
                {
                    string errMsg = string.Format("Empty rootDomainNamingContext from RootDSE, server: {0}"
                        , DirectoryServices.GetServer(rootDseEntry.Path));
                    Trace.Warning("Forest.GetName: {0}", errMsg);
                    throw new ApplicationException(errMsg);
                }

                forestName = DirectoryServices.GetDomainNameFromDN(rootDomainNamingContext);
            }
            catch (System.Runtime.InteropServices.COMException ue)
            {
                string errMsg = string.Format("Error reading rootDomainNamingContext from RootDSE, server: {0}"
                       , DirectoryServices.GetServer(rootDseEntry.Path));
                Trace.Warning(string.Format("Forest.GetName: {0}", errMsg), ue);
                throw new ApplicationException(errMsg, ue);
            }
           
            return forestName;
        }

        /// <summary>
        /// True when the schema container holds an object named Service-Connection-Point whose
        /// auxiliaryClass values include both posixAccount and posixGroup. Only the existence of a
        /// match matters, hence PropertyNamesOnly. The first caller's session decides the cached
        /// answer.
        /// </summary>
        public bool IsSupportStaticRfc2307Zone(Session session)
        {
            lock (m_lock)
            {
                if (!m_isSupportStaticRfc2307Zone.HasValue)
                {
                    using (var schemaEntry = session.GetDirectoryEntry(SchemaDn, null))
                    using (var searcher = new DirectorySearcherEx(session, schemaEntry))
                    {
                        searcher.SearchFilter = SearchFilter.And(
                            SearchFilter.EqualityMatch("Name", "Service-Connection-Point"),
                            SearchFilter.EqualityMatch("auxiliaryClass", "posixAccount"),
                            SearchFilter.EqualityMatch("auxiliaryClass", "posixGroup"));
                        searcher.PropertyNamesOnly = true;

                        m_isSupportStaticRfc2307Zone = searcher.FindOne() != null;
                    }
                }
            }
            // The lock block above assigns the field whenever it is empty, so Value does not throw
            // here.
            return m_isSupportStaticRfc2307Zone.Value;
        }

        /// <summary>
        /// Returns the lowest MaxValRange over all queryPolicy objects under the configuration
        /// container, capped at 5000 and defaulting to 1000 when none is found. The result is
        /// computed once and cached for every later caller.
        /// </summary>
        public int GetMaxValRangeMinValue (Session session)
        {

            lock (m_lock)
            {
                if (!m_MaxValRange.HasValue)
                {
                    DirectoryEntry queryPolicyContainerEntry = null;
                    DirectorySearcherEx searcher = null;
                    SearchResultCollection results = null;

                    try
                    {
                    	queryPolicyContainerEntry = session.GetDirectoryEntry(ConfigurationDn, null);
                    	searcher = new DirectorySearcherEx(session, queryPolicyContainerEntry);

                    	searcher.SearchScope = SearchScope.Subtree;
                    	searcher.SearchFilter = SearchFilter.EqualityMatch("objectCategory", "queryPolicy");
                    	searcher.PropertiesToLoad.Add("lDAPAdminLimits");

                    	results = searcher.FindAll();

                        // Each result's lDAPAdminLimits is multi-valued; every value is one
                        // "Name=Value" string, and values that are not strings or are empty are
                        // skipped.
                        foreach (SearchResult result in results)
                        {
                            var queryPolicyProps = result.GetProperties("lDAPAdminLimits");

                            if (queryPolicyProps != null && queryPolicyProps.Count > 0)
                            {
                                const string MaxValRangeKeyword = "MaxValRange";

                                foreach (object entry in queryPolicyProps)
                                {
                                    string queryPolicy = (entry as string);
                                    if (string.IsNullOrEmpty(queryPolicy))
                                    {
                                        continue;
                                    }

                                    // The limit of 2 keeps any further '=' inside the value part.
                                    // For example, "MaxValRange = 1500" splits into "MaxValRange "
                                    // and " 1500"; after trimming, the key matches
                                    // case-insensitively and parses to 1500. Entries with other
                                    // keys or non-numeric values are ignored.
                                    var maxValRange = queryPolicy.Split(new char[] { '=' }, 2);
                                    if (maxValRange.Length >= 2
                                        && maxValRange[0].Trim().Equals(MaxValRangeKeyword, StringComparison.OrdinalIgnoreCase))
                                    {
                                        int iMaxValRange;
                                        if (int.TryParse(maxValRange[1].Trim(), out iMaxValRange))
                                        {
                                            // Keeps the minimum across all policies: values 3000
                                            // then 1500 leave 1500.
                                            if (!m_MaxValRange.HasValue || m_MaxValRange.Value > iMaxValRange)
                                            {
                                                m_MaxValRange = iMaxValRange;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // After the scan, 8000 becomes 5000, 1500 stays 1500, and no usable entry
                        // at all gives 1000.
                        if (m_MaxValRange.HasValue)
                        {
                            // AD MaxValRange 5000 is enough,
                            // If the value is large then some queries might exhaust all the available memory when the number of results is large.
                            if (m_MaxValRange > 5000)
                            {
                                m_MaxValRange = 5000;
                            }
                        }
                        else // Default LDAPAdminLimits value
                        {
                            m_MaxValRange = 1000;
                        }
                        
                    }
                    finally
                    {
                        // Runs even when the search or the scan throws, releasing whichever of the
                        // three objects were created.
                        if (queryPolicyContainerEntry != null)
                        {
                            queryPolicyContainerEntry.Dispose();
                        }
                        if (searcher != null)
                        {
                            searcher.Dispose();
                        }
                        if (results != null)
                        {
                            results.Dispose();
                        }
                    }
                }
                
                // Returned inside the lock, so a caller never sees the running minimum of a scan
                // still in progress.
                return m_MaxValRange.Value;
            }
        }
    }
}
