/*
 * Queues SIDs and resolves them to directory search results in batches of at most m_count. AddSid
 * files each SID under the domain the session reports for it, or in a separate set when no domain
 * is found. HasResults tells the caller when a full batch is waiting, and CollectResults searches
 * those batches, taking each searched SID out of its pending set. SIDs that their domain search
 * does not match by objectSid move to the second set, which is searched by sIDHistory across the
 * forest. After Flush, collections search every pending SID instead of only full batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Security.Principal;
using Zalmevik.SolraFen.Util.AD;
namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    /// <summary>
    /// Sid Resolve util
    /// </summary>
    public class SidsResolve
    {
        #region Private Const Field
        /// <summary>
        /// Threshold for flush mode: the loops keep going while at least one SID is pending, so
        /// every queued SID gets searched.
        /// </summary>
        private const int FLUSH_NUM = 1;
        #endregion

        #region Private Field
        /// <summary>
        /// properties need to search
        /// </summary>
        private List<string> m_propertiesToLoad = new List<string>();
        /// <summary>
        /// session
        /// </summary>
        private Session m_session;
        /// <summary>
        /// Resolve count
        /// </summary>
        private int m_count = 500; // Default Count
        /// <summary>
        /// Sids in sid history
        /// </summary>
        private HashSet<SecurityIdentifier> m_sidsInSidHistory = new HashSet<SecurityIdentifier>();
        /// <summary>
        /// Sids in domains
        /// </summary>
        private Dictionary<Domain, HashSet<SecurityIdentifier>> m_sidsInDomains = new Dictionary<Domain, HashSet<SecurityIdentifier>>();
        /// <summary>
        /// Is flushed
        /// </summary>
        private bool m_isFlushed;
        #endregion
        #region Constructor

        /// <summary>
        /// Sids resolve
        /// </summary>
        /// <param name="session"></param>
        /// <param name="propertiesToLoad"></param>
        public SidsResolve(Session session, string[] propertiesToLoad)
        {
            m_session = session;
            // A null array leaves the list empty; the searches still add objectSid or sIDHistory
            // themselves when they are missing.
            if (propertiesToLoad != null)
            {
                m_propertiesToLoad.AddRange(propertiesToLoad);
            }
        }
        /// <summary>
        /// Sids resolve
        /// </summary>
        /// <param name="session"></param>
        /// <param name="propertiesToLoad"></param>
        /// <param name="count"></param>
        public SidsResolve(Session session, string[] propertiesToLoad, int count)
            : this(session, propertiesToLoad)
        {
            // Batch size: each search ORs together at most this many SID filters, and HasResults
            // waits until one set holds this many.
            m_count = count;
        }
        #endregion
        #region Property

        /// <summary>
        /// Whether Can resolve 
        /// </summary>
        public bool HasResults
        {
            get
            {
                // Becomes true as soon as any single set holds a full batch; with m_count 500,
                // domain sets of 499 and 500 give true, while two sets of 499 do not.
                bool hasResults = false;
                foreach (HashSet<SecurityIdentifier> sids in m_sidsInDomains.Values)
                {
                    if (sids.Count >= m_count)
                    {
                        hasResults = true;
                        break;
                    }
                }
                if (hasResults == false && m_sidsInSidHistory.Count >= m_count)
                {
                    hasResults = true;
                }
                // m_isFlushed is never cleared in this class, so after Flush this stays true and
                // each CollectResults call searches all pending SIDs.
                return hasResults || m_isFlushed;
            }
        }
        #endregion
        #region Public Method
        /// <summary>
        /// Add Sid
        /// </summary>
        /// <param name="sids">sids</param>
        public void AddSid(params SecurityIdentifier[] sids)
        {
            Domain domain;
            HashSet<SecurityIdentifier> sidsTemp;
            foreach (SecurityIdentifier sid in sids)
            {
                try
                {
                    // SIDs are grouped by the Domain object returned for them, and the sets are
                    // HashSets, so adding the same SID twice before it is collected queues it
                    // once.
                    domain = m_session.GetDomain(sid);
                    if (domain != null)
                    {
                        if (m_sidsInDomains.TryGetValue(domain, out sidsTemp))
                        {
                            sidsTemp.Add(sid);
                        }
                        else
                        {
                            m_sidsInDomains.Add(domain, new HashSet<SecurityIdentifier>() { sid });
                        }
                    }
                    else
                    {
                        // No domain was found for this SID, so it goes straight to the forest-wide
                        // sIDHistory search instead of a domain search.
                        m_sidsInSidHistory.Add(sid);
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // A COMException from the domain lookup drops only this SID with a warning: it
                    // is not queued and gets no result entry, and the remaining SIDs are still
                    // processed.
                    string message = string.Format("Failed to get domain according sid: {0}", sid);
                    Trace.Warning(message, ex);
                }
            }
        }
        /// <summary>
        /// Flush
        /// </summary>
        public void Flush()
        {
            // Only sets the flag; no search runs until CollectResults is called.
            m_isFlushed = true;
        }
        /// <summary>
        /// Collect results
        /// </summary>
        /// <returns>Resolve result</returns>
        public List<SidsResolveResult> CollectResults()
        {
            // Stays empty when no full batch is waiting and Flush has not been called.
            List<SidsResolveResult> results = new List<SidsResolveResult>();

            if (HasResults)
            {
                if (m_isFlushed)
                {
                    // Flush mode: every domain set and the sIDHistory set are searched until they
                    // are empty.
                    results = CollectResultFlush();
                }
                else
                {
                    // Default mode: only full batches are searched; a remainder smaller than
                    // m_count stays queued for a later call.
                    results = CollectResultFromDefaultCount();
                }
                // A copy is enumerated so that emptied domain sets can be removed from
                // m_sidsInDomains while looping; in default mode a domain still holding fewer than
                // m_count SIDs keeps its entry.
                Dictionary<Domain, HashSet<SecurityIdentifier>> sidsInDomainsTemp = new Dictionary<Domain, HashSet<SecurityIdentifier>>(m_sidsInDomains);
                foreach (KeyValuePair<Domain, HashSet<SecurityIdentifier>> kvp in sidsInDomainsTemp)
                {
                    if (kvp.Value == null || kvp.Value.Count == 0)
                    {
                        m_sidsInDomains.Remove(kvp.Key);
                    }
                }
            }

            return results;
        }
        #endregion

        #region Private Method

        /// <summary>
        /// Get sids according to default count
        /// </summary>
        /// <param name="totalSids"></param>
        /// <returns></returns>
        private HashSet<SecurityIdentifier> GetDefaultCount(HashSet<SecurityIdentifier> totalSids)
        {
            // Takes up to m_count SIDs out of totalSids and returns them. With m_count 500 and
            // 1200 pending, 500 are returned and 700 stay; with 300 pending, all 300 are returned
            // and the set is emptied.
            HashSet<SecurityIdentifier> sids = new HashSet<SecurityIdentifier>();
            if (totalSids.Count >= m_count)
            {
                int index = 1;
                foreach (SecurityIdentifier sid in totalSids)
                {
                    // index starts at 1, so the loop stops once exactly m_count SIDs have been
                    // added.
                    if (index > m_count)
                    {
                        break;
                    }
                    sids.Add(sid);
                    index++;
                }
            }
            else
            {
                sids = new HashSet<SecurityIdentifier>(totalSids);
            }

            // The chosen SIDs are removed in a second pass because a HashSet cannot be changed
            // while it is being enumerated.
            foreach (SecurityIdentifier sid in sids)
            {
                totalSids.Remove(sid);
            }

            return sids;
        }

        /// <summary>
        /// Collect results according to default count
        /// </summary>
        /// <returns>Resolve result</returns>
        private List<SidsResolveResult> CollectResultFromDefaultCount()
        {
            List<SidsResolveResult> results = new List<SidsResolveResult>();

            HashSet<SecurityIdentifier> sidsAll;
            HashSet<SecurityIdentifier> sids;
            DirectorySearcherEx searcher;
            List<ISearchFilter> filters;
            // In this mode a domain whose set holds fewer than m_count SIDs is not searched at
            // all.
            foreach (KeyValuePair<Domain, HashSet<SecurityIdentifier>> kvp in m_sidsInDomains)
            {
                sidsAll = kvp.Value;
                sids = new HashSet<SecurityIdentifier>();
                if (sidsAll.Count >= m_count)
                {
                    // Repeats while a full batch remains: with m_count 500 and 1200 SIDs, two
                    // searches of 500 run and 200 SIDs wait for a later call.
                    do
                    {
                        searcher = null;
                        filters = new List<ISearchFilter>();
                        sids = GetDefaultCount(sidsAll);

                        // Each batch is searched in the subtree of its own domain through the
                        // session.
                        searcher = new DirectorySearcherEx(m_session, kvp.Key);
                        searcher.SearchScope = SearchScope.Subtree;
                        if (m_propertiesToLoad != null)
                        {
                            searcher.PropertiesToLoad.AddRange(m_propertiesToLoad.ToArray());
                        }
                        // objectSid is always loaded, because each result is paired with its
                        // queued SID by reading this attribute back.
                        if (!m_propertiesToLoad.Contains("objectSid"))
                        {
                            searcher.PropertiesToLoad.Add("objectSid");
                        }

                        foreach (SecurityIdentifier sid in sids)
                        {
                            byte[] sidBytes = new byte[sid.BinaryLength];
                            sid.GetBinaryForm(sidBytes, 0);
                            filters.Add(SearchFilter.EqualityMatch("objectSid", sidBytes));
                        }
                        // One query per batch: the objectSid equality filters are joined with OR.
                        searcher.SearchFilter = SearchFilter.Or(filters.ToArray());
                        try
                        {
                            using (SearchResultCollection rs = searcher.FindAll())
                            {
                                foreach (SearchResult r in rs)
                                {
                                    SidsResolveResult result = new SidsResolveResult();
                                    ResultPropertyValueCollection properties = DirectoryEntryEx.GetProperties(r, "objectSid");
                                    SecurityIdentifier sid = properties != null && properties.Count > 0 ? new SecurityIdentifier(properties[0] as byte[], 0) : null;
                                    result.Sid = sid;
                                    result.Result = r;
                                    result.ResultType = ResultType.Success;
                                    results.Add(result);
                                    // Found SIDs leave the batch, so afterwards the batch holds
                                    // only the SIDs this domain did not match.
                                    sids.Remove(sid);
                                }
                            }
                            // Unmatched SIDs are queued for the sIDHistory search, which looks for
                            // accounts in the forest that list them in their history.
                            if (sids.Count > 0)
                            {
                                foreach (SecurityIdentifier sid in sids)
                                {
                                    m_sidsInSidHistory.Add(sid);
                                }
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            // On a COMException every SID still in the batch gets an Error entry
                            // with the exception message; SIDs already reported as found were
                            // removed before this and are not repeated.
                            foreach (SecurityIdentifier sid in sids)
                            {
                                SidsResolveResult result = new SidsResolveResult();
                                result.Sid = sid;
                                result.Message = ex.Message;
                                result.ResultType = ResultType.Error;
                                results.Add(result);
                            }
                        }
                    } while (sidsAll.Count >= m_count);
                }
            }
            // This check also counts the SIDs just moved from the domain batches above; if fewer
            // than m_count are queued, they wait for a later call.
            if (m_sidsInSidHistory.Count >= m_count)
            {
                List<SidsResolveResult> resultFromSidHistory = CollectResultFromSidHistory(m_count);
                if (resultFromSidHistory.Count > 0)
                {
                    results.AddRange(resultFromSidHistory);
                }
            }
            return results;
        }

        /// <summary>
        /// flush search result from m_sidsInDomains and m_sidsInSidHistory
        /// </summary>
        /// <returns></returns>
        private List<SidsResolveResult> CollectResultFlush()
        {
            List<SidsResolveResult> results = new List<SidsResolveResult>();
            HashSet<SecurityIdentifier> sids = new HashSet<SecurityIdentifier>();
            HashSet<SecurityIdentifier> sidsAll;
            DirectorySearcherEx searcher;
            List<ISearchFilter> filters;
            foreach (KeyValuePair<Domain, HashSet<SecurityIdentifier>> kvp in m_sidsInDomains)
            {
                sidsAll = kvp.Value;
                // Runs at least once per domain and repeats until the set is empty, since
                // FLUSH_NUM is 1; 1200 SIDs with m_count 500 give searches of 500, 500 and 200.
                do
                {
                    searcher = null;
                    filters = new List<ISearchFilter>();
                    sids = GetDefaultCount(sidsAll);

                    searcher = new DirectorySearcherEx(m_session, kvp.Key);
                    searcher.SearchScope = SearchScope.Subtree;
                    if (m_propertiesToLoad != null)
                    {
                        searcher.PropertiesToLoad.AddRange(m_propertiesToLoad.ToArray());
                    }
                    if (!m_propertiesToLoad.Contains("objectSid"))
                    {
                        searcher.PropertiesToLoad.Add("objectSid");
                    }

                    foreach (SecurityIdentifier sid in sids)
                    {
                        byte[] sidBytes = new byte[sid.BinaryLength];
                        sid.GetBinaryForm(sidBytes, 0);
                        filters.Add(SearchFilter.EqualityMatch("objectSid", sidBytes));
                    }
                    searcher.SearchFilter = SearchFilter.Or(filters.ToArray());
                    try
                    {
                        using (SearchResultCollection rs = searcher.FindAll())
                        {
                            foreach (SearchResult r in rs)
                            {
                                SidsResolveResult result = new SidsResolveResult();
                                ResultPropertyValueCollection properties = DirectoryEntryEx.GetProperties(r, "objectSid");
                                SecurityIdentifier sid = properties != null && properties.Count > 0 ? new SecurityIdentifier(properties[0] as byte[], 0) : null;
                                result.Sid = sid;
                                result.Result = r;
                                result.ResultType = ResultType.Success;
                                results.Add(result);
                                sids.Remove(sid);
                            }
                        }
                        // As in the default path, SIDs not matched by objectSid go on to the
                        // sIDHistory search below.
                        if (sids.Count > 0)
                        {
                            foreach (SecurityIdentifier sid in sids)
                            {
                                m_sidsInSidHistory.Add(sid);
                            }
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        foreach (SecurityIdentifier sid in sids)
                        {
                            SidsResolveResult result = new SidsResolveResult();
                            result.Sid = sid;
                            result.ResultType = ResultType.Error;
                            result.Message = ex.Message;
                            results.Add(result);
                        }
                    }
                } while (sidsAll.Count >= FLUSH_NUM);
            }
            if (m_sidsInSidHistory.Count >= FLUSH_NUM)
            {
                // A count of 1 keeps the sIDHistory loop running until every queued SID has been
                // searched.
                List<SidsResolveResult> resultFromSids = CollectResultFromSidHistory(1);
                if (resultFromSids.Count > 0)
                {
                    results.AddRange(resultFromSids);
                }
            }
            return results;
        }

        /// <summary>
        /// Collect results from sid history in forest dc
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        private List<SidsResolveResult> CollectResultFromSidHistory(int count)
        {
            List<SidsResolveResult> results = new List<SidsResolveResult>();

            // Each pass takes a batch of up to m_count SIDs from m_sidsInSidHistory. The loop
            // repeats while at least count SIDs remain, so a count of m_count leaves a short
            // remainder queued and a count of 1 empties the set; callers reach this only when the
            // set holds at least count SIDs.
            do
            {
                DirectorySearcherEx searcher = null;
                List<ISearchFilter> filters = new List<ISearchFilter>();

                HashSet<SecurityIdentifier> sids = GetDefaultCount(m_sidsInSidHistory);
                // The search runs against the forest of the session's default domain controller,
                // not against one domain.
                searcher = new DirectorySearcherEx(m_session, m_session.DefaultDomainController.Forest);
                if (m_propertiesToLoad != null)
                {
                    searcher.PropertiesToLoad.AddRange(m_propertiesToLoad.ToArray());
                }

                foreach (SecurityIdentifier sid in sids)
                {
                    byte[] sidBytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(sidBytes, 0);
                    filters.Add(SearchFilter.EqualityMatch("sIDHistory", sidBytes));
                }

                // sIDHistory is loaded so that each result's history values can be matched back to
                // the queued SIDs.
                if (!m_propertiesToLoad.Contains("sIDHistory"))
                {
                    searcher.PropertiesToLoad.Add("sIDHistory");
                }
                searcher.SearchFilter = SearchFilter.Or(filters.ToArray());

                try
                {
                    using (SearchResultCollection searchResults = searcher.FindAll())
                    {
                        foreach (SearchResult searchResult in searchResults)
                        {
                            ResultPropertyValueCollection properties;
                            properties = DirectoryEntryEx.GetProperties(searchResult, "sIDHistory");
                            SecurityIdentifier sidi;
                            // One account can list several queued SIDs in its sIDHistory; each
                            // match gets its own Success entry that shares the same SearchResult.
                            foreach (object sid in properties)
                            {
                                if (sids.Contains(new SecurityIdentifier(sid as byte[], 0)))
                                {
                                    SidsResolveResult result = new SidsResolveResult();
                                    sidi = new SecurityIdentifier(sid as byte[], 0);
                                    result.Sid = sidi;
                                    result.Result = searchResult;
                                    result.ResultType = ResultType.Success;
                                    results.Add(result);

                                    sids.Remove(sidi);
                                }
                            }
                        }
                    }
                    // SIDs still in the batch matched no sIDHistory value in the forest; they are
                    // reported as NotFound and are no longer queued.
                    if (sids.Count > 0)
                    {
                        foreach (SecurityIdentifier sid in sids)
                        {
                            SidsResolveResult result = new SidsResolveResult();
                            result.Sid = sid;
                            result.ResultType = ResultType.NotFound;
                            result.Message = string.Format("Cannot found search result according to the sid: {0}", sid.ToString());
                            results.Add(result);
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // On a COMException every SID still in the batch gets an Error entry; these
                    // SIDs have already left the queue and are not retried.
                    foreach (SecurityIdentifier sid in sids)
                    {
                        SidsResolveResult result = new SidsResolveResult();
                        result.Sid = sid;
                        result.Message = ex.Message;
                        result.ResultType = ResultType.Error;
                        results.Add(result);
                    }
                }
            }
            while (m_sidsInSidHistory.Count >= count);
            return results;
        }
        #endregion
    }
    /// <summary>
    /// Sids resolve result
    /// </summary>
    public class SidsResolveResult
    {
        /// <summary>
        /// resolve result type
        /// </summary>
        public ResultType ResultType { get; set; }
        /// <summary>
        /// sid
        /// </summary>
        public SecurityIdentifier Sid { get; set; }
        /// <summary>
        /// resolve result
        /// </summary>
        public SearchResult Result { get; set; }
        /// <summary>
        /// message
        /// </summary>
        public string Message { get; set; }
    }
}
