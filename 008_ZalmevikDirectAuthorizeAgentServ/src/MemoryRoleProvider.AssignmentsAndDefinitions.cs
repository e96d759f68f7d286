/*
 * Resolves authorization data for the in-memory role provider by pairing per-key caches with batch
 * fetches from m_roleSource. Each lookup asks its cache for all requested keys at once and
 * collects the ones not found. It fetches those in a single source call and writes both values and
 * failures back with SetValues. When a fetch reports DisconnectedException, it falls back to
 * values the cache still holds. Role assignments are merged across every SID GetUserSids returns,
 * and GetRoleDefinitions fills m_roleHandles, which GetRoleDefinition(RoleReference) needs before
 * it can map a reference to a handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public partial class MemoryRoleProvider : IRoleProvider, IDisposable
    {
        #region Direct Authorize Stuff
        /// <summary>
        /// Builds the effective assignment list for userSid from every SID GetUserSids returns.
        /// Entries are merged by lowercased canonical name, so a later source overwrites an earlier
        /// one for the same role. For example, if SIDs S1 and S2 both yield "Helpdesk", the entry
        /// from the SID processed later survives, and a matching local assignment replaces both.
        /// Failures from the role source are cached as negatives and skipped rather than thrown.
        /// </summary>
        private RoleAssignmentList GetRoleAssignments(Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments, SecurityIdentifier userSid, TimeSpan maximumAge, bool expectCacheHit)
        {
            // maximumAge and expectCacheHit are passed through, so the SID expansion obeys the
            // same freshness rules as the assignments themselves.
            List<SecurityIdentifier> sids = GetUserSids(userSid, maximumAge, expectCacheHit);

            // Lowercased keys make "Admin" and "admin" count as one role, so duplicates collapse
            // to a single entry.
            Dictionary<string, RoleAssignment> combinedAssignments = new Dictionary<string, RoleAssignment>();

            // The offline path reads only what is already held, through TryGetValue, without
            // applying maximumAge and without contacting the role source.
            if (!IsConnected)
            {
                // If we don't think we're connected, don't bother trying to get it from the role source
                Log.Verbose("Not connected");
                foreach (SecurityIdentifier sid in sids)
                {
                    try
                    {
                        RoleAssignmentList entry = null;
                        // The shared cache takes precedence: localRoleAssignments is consulted
                        // only when m_roleAssignments has no entry for this SID.
                        if (!m_roleAssignments.TryGetValue(sid.ToString(), out entry))
                        {
                            Log.Verbose("No assignments in cache for {0}", sid);
                            if (!localRoleAssignments.TryGetValue(sid, out entry))
                            {
                                Log.Verbose("No local assignments in cache for {0}", sid);
                            }
                            else
                            {
                                Log.Verbose("Using cached local assignments for {0}", sid);
                            }
                        }
                        else
                        {
                            Log.Verbose("Using cached assignments for {0}", sid);
                        }

                        if (entry != null)
                        {
                            foreach (RoleAssignment ra in entry)
                            {
                                combinedAssignments[ra.CanonicalName.ToLower()] = ra;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A lookup that throws is treated as a cached failure for this SID alone.
                        // It contributes nothing, and the loop continues with the remaining SIDs.
                        Log.Verbose("Negative cached entry for role assignments to {0}: {1}", sid, e);
                    }
                }
            }
            else
            {
                Log.Verbose("Connected");
                List<CacheResult<string, RoleAssignmentList>> cachedAssignments;
                // One batched lookup for all SIDs in string form. Any entry not reported as Found
                // is queued below for a fetch from the role source.
                m_roleAssignments.GetValues(sids.Select(sid => sid.ToString()), maximumAge, AgentSettings.RefreshTimeout, out cachedAssignments);

                List<SerializableSid> sidsMissingOrStale = new List<SerializableSid>();
                foreach (CacheResult<string, RoleAssignmentList> cachedAssignment in cachedAssignments)
                {
                    // Turns the string cache key back into a SerializableSid so it can be handed
                    // to the role source.
                    SerializableSid sid = new SerializableSid(cachedAssignment.Key);
                    if (cachedAssignment.Found)
                    {
                        // A found entry that carries an exception is a negative hit: the SID is
                        // neither merged nor refetched.
                        if (cachedAssignment.Exception == null)
                        {
                            if (cachedAssignment.Value == null)
                            {
                                Log.Verbose("Missing value");
                            }
                            else
                            {
                                Log.Verbose("Using cached value for SID {0}", sid);
                                foreach (RoleAssignment ra in cachedAssignment.Value)
                                {
                                    combinedAssignments[ra.CanonicalName.ToLower()] = ra;
                                }
                            }
                        }
                        else
                        {
                            Log.Verbose("Using cached negative for assignments to SID {0}", sid);
                        }
                    }
                    else
                    {
                        // expectCacheHit only changes what is logged; the SID is fetched either
                        // way.
                        if (expectCacheHit)
                        {
                            Log.Verbose("Cache miss for role assignments to SID {0}", sid);
                        }
                        Log.Verbose("Getting fresh value for role assignments to SID {0}", sid);
                        sidsMissingOrStale.Add(sid);
                    }
                }

                if (sidsMissingOrStale.Count > 0)
                {
                    try
                    {
                        IEnumerable<Result<SerializableSid, RoleAssignmentList>> roleAssignments = m_roleSource.GetRoleAssignments(sidsMissingOrStale);
                        // Keys are converted to the same string form GetValues used, and
                        // exceptions are stored alongside values, so failures become negative
                        // cache entries for later calls.
                        List<Result<string, RoleAssignmentList>> results = new List<Result<string, RoleAssignmentList>>(roleAssignments.Select(result => new Result<string, RoleAssignmentList>()
                        {
                            Key = result.Key.ToString(),
                            Value = result.Value,
                            Exception = result.Exception
                        }));
                        m_roleAssignments.SetValues(results);
                        
                        // Walks the source results and handles each failure by kind, merging
                        // successes into combinedAssignments.
                        foreach (var assignment in roleAssignments)
                        {
                            SecurityIdentifier sid = assignment.Key;
                            RoleAssignmentList roleAssignmentList = assignment.Value;
                            Exception exception = assignment.Exception;
                            if (exception != null)
                            {
                                // A disconnect means the source could not answer for this SID, so
                                // whatever m_roleAssignments still returns for it is used instead.
                                if (exception is DisconnectedException)
                                {
                                    Log.Verbose("Disconnected exception for {0}", sid);
                                    try
                                    {
                                        RoleAssignmentList staleRoleAssignments;
                                        // This read runs after SetValues has stored this SID's
                                        // result. If the read throws, the catch below counts the
                                        // SID as a stale negative and skips it.
                                        if (m_roleAssignments.TryGetValue(sid.ToString(), out staleRoleAssignments))
                                        {
                                            Log.Verbose("Using stale assignments for {0}", sid);
                                            foreach (RoleAssignment ra in staleRoleAssignments)
                                            {
                                                combinedAssignments[ra.CanonicalName.ToLower()] = ra;
                                            }
                                        }
                                        else
                                        {
                                            Log.Verbose("No stale assignments available for {0}", sid);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        Log.Verbose("Using stale negative result for {0}", sid);
                                    }
                                }
                                else
                                {
                                    // Other failures are already cached by SetValues above and add
                                    // nothing to the result.
                                    Log.Verbose("Cached negative result for SID {0}: {1}", sid, exception);
                                }
                            }
                            else
                            {
                                // Null or empty lists contribute nothing, so they are skipped.
                                if (roleAssignmentList != null && roleAssignmentList.Count > 0)
                                {
                                    foreach (RoleAssignment ra in roleAssignmentList)
                                    {
                                        combinedAssignments[ra.CanonicalName.ToLower()] = ra;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // If the whole batch call failed, the same exception is cached under every
                        // queued SID, so later calls get negative hits. The exception is
                        // swallowed, and the result holds only what was gathered so far plus local
                        // assignments.
                        List<Result<string, RoleAssignmentList>> results = new List<Result<string, RoleAssignmentList>>();
                        foreach (SerializableSid sid in sidsMissingOrStale)
                        {
                            results.Add(new Result<string, RoleAssignmentList>()
                            {
                                Key = sid.ToString(),
                                Exception = e
                            });
                        }
                        m_roleAssignments.SetValues(results);
                    }
                }
            }

            // Local assignments are merged last, in both the connected and offline paths. They
            // therefore override any same-named role from the cache or the source.
            RoleAssignmentList localRoleAssignmentList = GetLocalRoleAssignments(localRoleAssignments, sids, expectCacheHit);
            foreach (RoleAssignment roleAssignment in localRoleAssignmentList)
            {
                var lowerName = roleAssignment.CanonicalName.ToLower();
                // Only genuinely new roles are logged; replacing an existing entry happens
                // silently.
                if (!combinedAssignments.ContainsKey(lowerName))
                    Log.Verbose("Adding in local assignment {0}", roleAssignment);
                combinedAssignments[lowerName] = roleAssignment;
            }

            // The result carries the original user SID, even when its entries came from other SIDs
            // in the expanded list.
            RoleAssignmentList resultList = new RoleAssignmentList() { Sid = userSid };
            // Order follows dictionary enumeration, not the order in which sources were read.
            resultList.AddRange(combinedAssignments.Select(kvp => kvp.Value));
            return resultList;
        }

        /// <summary>
        /// Resolves assignee handles within zoneHandle and returns one Result per handle, either
        /// from the cache or from the source. Unlike GetRoleAssignments, a failed source call is
        /// cached for each needed handle and then rethrown. With throwIfDisconnected set, a
        /// DisconnectedException also throws instead of using stale data. Cached results are added
        /// before fetched ones, so the order can differ from assigneeHandles.
        /// </summary>
        private List<Result<string, Assignee>> GetAssignees(string zoneHandle, IEnumerable<string> assigneeHandles, TimeSpan maximumAge, bool expectCacheHit, bool throwIfDisconnected = false)
        {
            List<Result<string, Assignee>> results = new List<Result<string, Assignee>>();
            List<CacheResult<string, Assignee>> cachedResults;
            m_assignees.GetValues(assigneeHandles, maximumAge, AgentSettings.RefreshTimeout, out cachedResults);

            List<string> assigneesNeeded = new List<string>();
            foreach (CacheResult<string, Assignee> result in cachedResults)
            {
                string assigneeHandle = result.Key;
                // Found handles are returned as they are, positive or negative, with no refetch.
                if (result.Found)
                {
                    if (result.Exception == null)
                    {
                        Log.Verbose("Using cached value for assignee {0}", assigneeHandle);
                        results.Add(new Result<string, Assignee>() { Key = assigneeHandle, Value = result.Value });
                    }
                    else
                    {
                        Log.Verbose("Using cached negative value for assignee {0}: {1}", assigneeHandle, result.Exception);
                        results.Add(new Result<string, Assignee>() { Key = assigneeHandle, Exception = result.Exception });
                    }
                }
                else
                {
                    if (expectCacheHit)
                    {
                        Log.Verbose("Cache miss for assignee {0}", assigneeHandle);
                    }
                    Log.Verbose("Getting fresh value for assignee {0}", assigneeHandle);
                    assigneesNeeded.Add(assigneeHandle);
                }
            }

            if (assigneesNeeded.Count > 0)
            {
                try
                {
                    IEnumerable<Result<string, Assignee>> newResults = m_roleSource.GetAssignees(zoneHandle, assigneesNeeded);
                    // Results are cached before they are processed, so a throw from
                    // throwIfDisconnected below still leaves the cache updated.
                    m_assignees.SetValues(newResults);
                    foreach (Result<string, Assignee> result in newResults)
                    {
                        string assigneeHandle = result.Key;
                        Assignee assignee = result.Value;
                        Exception e = result.Exception;
                        if (e != null)
                        {
                            if (e is DisconnectedException)
                            {
                                Log.Verbose("Disconnected exception for {0}", assigneeHandle);
                                // Throwing here discards every result collected so far, including
                                // cached ones.
                                if (throwIfDisconnected)
                                {
                                    throw new Exception(SafeFormat.Format("Unable to get assignee info because domain is unreachable for {0}", assigneeHandle));
                                }
                                else
                                {
                                    try
                                    {
                                        Assignee staleAssignee;
                                        // If no stale value exists, an explicit "not available"
                                        // failure is added, so each handle the source answered
                                        // still gets an entry in the results.
                                        if (m_assignees.TryGetValue(assigneeHandle, out staleAssignee))
                                        {
                                            Log.Verbose("Using stale assignee info for {0}", assigneeHandle);
                                            results.Add(new Result<string, Assignee>() { Key = assigneeHandle, Value = staleAssignee });
                                        }
                                        else
                                        {
                                            Log.Verbose("No stale assignee info available for {0}", assigneeHandle);
                                            results.Add(new Result<string, Assignee>() { Key = assigneeHandle, Exception = new Exception("Assignee info is not available") });
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // A lookup that throws becomes this handle's result
                                        // instead of escaping the method.
                                        Log.Verbose("Using stale negative assignee info for {0}", assigneeHandle);
                                        results.Add(new Result<string, Assignee>() { Key = assigneeHandle, Exception = exception });
                                    }
                                }
                            }
                            else
                            {
                                Log.Verbose("Cached negative result for assignee {0}: {1}", assigneeHandle, e);
                                results.Add(new Result<string, Assignee>() { Key = assigneeHandle, Exception = e });
                            }
                        }
                        else
                        {
                            Log.Verbose("Cached value for assignee {0}: {1}", assigneeHandle, assignee);
                            results.Add(new Result<string, Assignee>() { Key = assigneeHandle, Value = assignee });
                        }
                    }
                }
                catch (Exception e)
                {
                    // The batch failure is cached under every requested handle. The bare throw
                    // then rethrows it with its original stack.
                    var exceptions = new List<Result<string, Assignee>>();
                    foreach (string assigneeHandle in assigneesNeeded)
                    {
                        exceptions.Add(new Result<string, Assignee>() { Key = assigneeHandle, Exception = e });
                    }
                    m_assignees.SetValues(exceptions);
                    throw;
                }
            }

            return results;
        }

        /// <summary>
        /// Maps a RoleReference to its handle through m_roleHandles, which GetRoleDefinitions fills
        /// only after a successful fetch from the source. A reference whose definition was never
        /// fetched this way makes this method throw.
        /// </summary>
        private RoleDefinition GetRoleDefinition(RoleReference roleReference)
        {
            string rdHandle;
            // m_roleHandles is also written in GetRoleDefinitions, so reads are locked too. The
            // lock is released before the definition lookup.
            lock (m_roleHandles)
            {
                if (!m_roleHandles.TryGetValue(roleReference, out rdHandle))
                {
                    throw new Exception(SafeFormat.Format("Internal error.  Unable to find role '{0}'", roleReference));
                }
            }
            return GetRoleDefinition(rdHandle);
        }

        private RoleDefinition GetRoleDefinition(string roleHandle)
        {
            // Uses CacheExpiration as the maximum age, and sets expectCacheHit so that misses are
            // logged.
            return GetRoleDefinition(roleHandle, AgentSettings.CacheExpiration, true);
        }

        private RoleDefinition GetRoleDefinition(string roleHandle, TimeSpan maximumAge, bool expectCacheHit)
        {
            // The single handle is wrapped in an array to reuse the batch path, and the first
            // entry is taken as this handle's result.
            var roleDefinitions = GetRoleDefinitions(new[] { roleHandle }, maximumAge, expectCacheHit);
            Result<string, RoleDefinition> result = roleDefinitions[0];
            // Negative results, whether cached or fresh, surface as an exception that keeps the
            // original as its inner exception. A disconnect with a stale definition available
            // returns that stale value instead.
            if(result.Exception != null)
                throw new Exception("Unable get role definition", result.Exception);
            return result.Value;
        }

        /// <summary>
        /// Follows the same cache-then-fetch pattern as GetAssignees, including caching and
        /// rethrowing a failed batch. It adds one step: for each successfully fetched definition,
        /// it records the mapping from RoleReference to handle.
        /// </summary>
        private List<Result<string, RoleDefinition>> GetRoleDefinitions(IEnumerable<string> roleHandles, TimeSpan maximumAge, bool expectCacheHit, bool throwIfDisconnected = false)
        {
            List<Result<string, RoleDefinition>> results = new List<Result<string, RoleDefinition>>();

            List<CacheResult<string, RoleDefinition>> cachedResults;
            // One batched cache lookup; handles not reported as Found are queued for the source.
            m_roleDefinitions.GetValues(roleHandles, maximumAge, AgentSettings.RefreshTimeout, out cachedResults);

            List<string> definitionsNeeded = new List<string>();
            foreach (CacheResult<string, RoleDefinition> result in cachedResults)
            {
                string roleHandle = result.Key;
                if (result.Found)
                {
                    if (result.Exception == null)
                    {
                        Log.Verbose("Using cached value for role {0}", roleHandle);
                        results.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Value = result.Value });
                    }
                    else
                    {
                        Log.Verbose("Using cached negative value for role {0}: {1}", roleHandle, result.Exception);
                        results.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Exception = result.Exception });
                    }
                }
                else
                {		
                    // As elsewhere, expectCacheHit only affects logging.
                    if (expectCacheHit)
                    {
                        Log.Verbose("Cache miss for role {0}", roleHandle);
                    }
                    Log.Verbose("Getting fresh value for role {0}", roleHandle);
                    definitionsNeeded.Add(roleHandle);
                }
            }

            if (definitionsNeeded.Count > 0)
            {
                try
                {
                    IEnumerable<Result<string, RoleDefinition>> newResults = m_roleSource.GetRoleDefinitions(definitionsNeeded);
                    // Definitions are cached before the loop, so the stale fallback and
                    // throwIfDisconnected run against an already updated cache.
                    m_roleDefinitions.SetValues(newResults);
                    foreach (Result<string, RoleDefinition> result in newResults)
                    {
                        string roleHandle = result.Key;
                        RoleDefinition roleDefinition = result.Value;
                        Exception e = result.Exception;
                        if (e != null)
                        {
                            if (e is DisconnectedException)
                            {
                                Log.Verbose("Disconnected exception for {0}", roleHandle);
                                // Throwing here discards every result collected so far.
                                if (throwIfDisconnected)
                                {
                                    throw new Exception(SafeFormat.Format("Unable to get role definition because domain is unreachable for {0}", roleHandle));
                                }
                                else
                                {
                                    try
                                    {
                                        RoleDefinition staleRoleDefinition;
                                        // If no stale definition exists, the handle gets an
                                        // explicit "not available" failure, which
                                        // GetRoleDefinition then turns into a thrown exception.
                                        if (m_roleDefinitions.TryGetValue(roleHandle, out staleRoleDefinition))
                                        {
                                            Log.Verbose("Using stale role definition for {0}", roleHandle);
                                            results.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Value = staleRoleDefinition });
                                        }
                                        else
                                        {
                                            Log.Verbose("No stale role definition available for {0}", roleHandle);
                                            results.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Exception = new Exception("Role definition is not available") });
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        Log.Verbose("Using stale negative role definition for {0}", roleHandle);
                                        results.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Exception = exception });
                                    }
                                }
                            }
                            else
                            {
                                Log.Verbose("Cached negative result for role {0}: {1}", roleHandle, e);
                                results.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Exception = e });
                            }
                        }
                        else
                        {
                            // Only fresh successes update m_roleHandles; definitions served from
                            // the cache above do not. If two handles share a RoleReference, the
                            // one written last wins.
                            lock (m_roleHandles)
                            {
                                m_roleHandles[roleDefinition.RoleReference] = roleHandle;
                            }
                            Log.Verbose("Cached value for role {0}: {1}", roleHandle, roleDefinition);
                            results.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Value = roleDefinition });
                        }
                    }
                }
                catch (Exception e)
                {
                    // The failure is cached under every requested handle, so later calls see
                    // negative hits; it is then rethrown to the caller.
                    var exceptions = new List<Result<string, RoleDefinition>>();
                    foreach (string roleHandle in definitionsNeeded)
                    {
                        exceptions.Add(new Result<string, RoleDefinition>() { Key = roleHandle, Exception = e });
                    }
                    m_roleDefinitions.SetValues(exceptions);
                    throw;
                }
            }

            return results;
        }

        private IEnumerable<Right> GetRights(RoleDefinition roleDefinition)
        {
            // Uses CacheExpiration and expectCacheHit true, matching the single-argument
            // GetRoleDefinition.
            return GetRights(roleDefinition, AgentSettings.CacheExpiration, true);
        }

        /// <summary>
        /// Resolves the rights a role references through the overload of GetRights that takes a
        /// list of handles. A right that fails to load is dropped instead of failing the whole
        /// role, so the returned set can be partial.
        /// </summary>
        private IEnumerable<Right> GetRights(RoleDefinition roleDefinition, TimeSpan maximumAge, bool expectCacheHit)
        {
            // When the role references no rights, the list stays empty, so callers get an empty
            // sequence rather than null.
            var result = new List<Right>();
            if (roleDefinition.RightHandles.Count > 0) // If we have right handles we need to look up each referenced right.
            {
                List<Result<string, Right>> rights = GetRights(roleDefinition.RightHandles, maximumAge, expectCacheHit);
                foreach (Result<string, Right> right in rights)
                {
                    var handle = right.Key;
                    var rightProps = right.Value;
                    var e = right.Exception;
                    if (e != null)
                    {
                        // We weren't able to get this right. Log it and skip the right.
                        Log.Verbose("Unable to get right {0} referenced in role {1}: {2}", handle, roleDefinition, e);
                    }
                    else
                    {
                        // Add the right to the list of rights.
                        result.Add(rightProps);
                    }
                }
            }
            return result;
        }

        #endregion
    }
}
