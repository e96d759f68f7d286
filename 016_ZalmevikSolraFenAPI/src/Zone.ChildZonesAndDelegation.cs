/*
 * Manages a zone's child zones and its delegation tasks. ChildZones hands out an enumerator that
 * searches for child zones in two phases: first the DC of the zone's own domain, then the GC. It
 * matches zones whose description carries the parent link, and it yields each zone GUID once.
 * InitTasks builds the list of delegation tasks allowed for this zone from its IsHierarchical and
 * IsSFU flags. GetDelegation, GetEffectiveDelegation and CheckEffectiveDelegationLegacy check the
 * requested tasks against that list before they pass each task to a ZoneGetDelegation built for
 * this zone.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Zalmevik.SolraFen.Util;
using System.DirectoryServices;
using Zalmevik.SolraFen.Util.AD;
using System.Linq;
using Trace = Zalmevik.SolraFen.Util.Trace;

namespace Zalmevik.SolraFen.API
{
    public partial class Zone : IZoneImportXml, IHierarchicalZone, IZone
    {
        /// <summary>
        /// Adobject attributes of agentless zone.
        /// </summary>
        public static readonly string[] ADOBJECT_ATTRIBUTES_AGENTLESS = new string[] {    
        "msSFU30Password", "unixUserPassword", "altSecurityIdentities" };

        /// <summary>
        /// The zone is valid container.
        /// </summary>        
        public static readonly string[] ZONE_CONTAINER_CATEGORYS = new string[] { "container", "domainDNS", "country", "organizationalUnit", "organization" };

        /// <summary>
        /// The zone is valid OU container.
        /// </summary>        
        public static readonly string[] ZONE_OU_CONTAINER_CATEGORYS = new string[] { "domainDNS", "country", "organizationalUnit", "organization" };

        /// <summary>
        /// Marked as flags so members can be combined with bitwise OR; None is zero, so it means no
        /// bits are set.
        /// </summary>
        [Flags]
        private enum BindState
        {
            None = 0x00,
            DzStoreBound = 0x01
        }

        /// <summary>
        /// The two members use distinct bits (0x08 and 0x10), so each can be tested with a bitwise
        /// AND against a combined integer value.
        /// </summary>
        private enum MSDCSupportedEncryptionTypes
        {
            AES128_CTS_HMAC_SHA1_96 = 0x08,
            AES256_CTS_HMAC_SHA1_96 = 0x10
        }

        /// <summary>
        /// The same list is used twice. It is the PropertiesToLoad of both child-zone searches, and
        /// it is the set reloaded by RefreshCache before each Zone is built. Adding or removing a
        /// name here changes both what the search returns and what a child Zone starts with.
        /// </summary>
        internal static readonly string[] REQUIRED_ATTRIBUTES = new string[] {
            "allowedAttributes",
            "allowedAttributesEffective",
            "name",
            "description",
            "displayName",
            "objectGUID",
            "distinguishedName"
        };

        /// <summary>
        /// Construct a ChildZone to enumerate child zones.
        /// </summary>
        private class ChildZones : System.Collections.Generic.IEnumerable<IHierarchicalZone>
        {
            /// <summary>
            /// Connection context for the searches: credentials, server, the GC setting, the DC
            /// lookup and the GC-to-LDAP conversion.
            /// </summary>
            Cims m_cims;
            /// <summary>
            /// The parent zone's entry. Its path supplies the domain name, and its parent link is
            /// the value that child zones must carry in their description.
            /// </summary>
            DirectoryEntry m_de;

            /// <summary>
            /// Only stores the two references; no search runs until an enumerator's first MoveNext.
            /// </summary>
            public ChildZones(Cims cims, DirectoryEntry parentZone)
            {
                m_cims = cims;
                m_de = parentZone;
            }

            /// <summary>
            /// Each call returns a fresh Enumerator with its own state, so every foreach runs the
            /// directory searches again and nothing is cached between enumerations.
            /// </summary>
            public System.Collections.Generic.IEnumerator<IHierarchicalZone> GetEnumerator()
            {
                return new Enumerator(this);
            }

            /// <summary>
            /// The non-generic form forwards to the generic one, so both give the same two-phase
            /// enumerator.
            /// </summary>
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            #region child zone iterator
            private class Enumerator : System.Collections.Generic.IEnumerator<IHierarchicalZone>
            {
                /// <summary>
                /// Gives access to the shared Cims and parent entry; the enumerator never changes
                /// them.
                /// </summary>
                private ChildZones m_collection;
                /// <summary>
                /// The enumerator over the current phase's search results. Null means no search has
                /// run yet, or, after the GC phase, that the GC search failed.
                /// </summary>
                private System.Collections.IEnumerator m_itr;
                /// <summary>
                /// The last zone produced by MoveNext; it stays unchanged when MoveNext returns
                /// false.
                /// </summary>
                private IHierarchicalZone m_current;
                /// <summary>
                /// Tracks which phase m_itr belongs to, so that running out of DC results starts
                /// the GC search exactly once.
                /// </summary>
                private State m_state;
                /// <summary>
                /// GUID strings of zones already yielded. A zone found in both the DC and the GC
                /// results is returned only once. Contains is a linear scan, so the cost grows with
                /// the number of child zones.
                /// </summary>
                private System.Collections.Generic.List<string> m_processedIds;

                private enum State
                {
                    /// <summary>
                    /// DC is the first phase, and GC is the second and last.
                    /// </summary>
                    DC, GC
                }

                /// <summary>
                /// Starts in the DC phase with no search run and an empty GUID list; Reset returns
                /// it to this same state.
                /// </summary>
                public Enumerator(ChildZones parent)
                {
                    m_collection = parent;
                    m_itr = null;
                    m_state = State.DC;
                    m_processedIds = new System.Collections.Generic.List<string>();
                }

                /// <summary>
                /// Queries one DC of the parent's domain, found from the domain name in the
                /// parent's LDAP path. The filter is the hierarchical-zone filter ANDed with an
                /// exact match on description. On ApplicationException or COMException it logs the
                /// error and returns null; other exceptions propagate to MoveNext.
                /// </summary>
                private System.DirectoryServices.SearchResultCollection SearchDc()
                {
                    Trace.Information("loading child zones in dc for {0}", m_collection.m_de.Path);

                    Debug.Assert(m_collection != null);
                    Debug.Assert(m_collection.m_cims != null);
                    Debug.Assert(m_collection.m_de != null);
                    System.DirectoryServices.SearchResultCollection rc = null;
                    Cims cims = m_collection.m_cims;
                    // The parent link is read from the parent entry here; the next steps only
                    // prefix it before it is compared against a child's description.
                    string parentLink = GetParentLinkFromDirectoryEntry(m_collection.m_de);
                    string domainName = Zalmevik.SolraFen.Util.AD.DirectoryServices.GetDomainNameFromLdapPath(m_collection.m_de.Path);
                    string dcPath = cims.GetDcOnDomain(domainName);
                    // The description must equal the attribute name, a colon, and the link. For
                    // example, a link X gives the value "<ATTRIBUTE_PARENT_LINK>:X", which is
                    // matched exactly with no wildcard.
                    parentLink = $@"{ATTRIBUTE_PARENT_LINK}:{parentLink}";

                    ISearchFilter searchFilter = SearchFilter.And(
                        cims.GetHZoneSearchFilter(),
                        SearchFilter.EqualityMatch("description", parentLink)
                        );

                    string[] ats = Zone.REQUIRED_ATTRIBUTES;
                    DirectorySearcherEx ds = null;

                    {
                        try
                        {
                            // Binds to the DC path returned by GetDcOnDomain with the Cims
                            // credentials, not to cims.Server as the GC search does.
                            ds = new DirectorySearcherEx(dcPath, cims.UserName, cims.Password);
                            ds.SearchFilter = searchFilter;
                            ds.Target = DirectorySearcherEx.TargetType.DC;
                            // Subtree scope lets a child zone stored anywhere under the DC path be
                            // found, not just directly beneath it.
                            ds.SearchScope = SearchScope.Subtree;
                            ds.PropertiesToLoad.AddRange(ats);
                            rc = ds.FindAll();
                        }
                        catch (System.ApplicationException ae)
                        {
                            Trace.Information("Unable to find in DC: {0}", ae);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            Trace.Information("Unable to find in DC: {0}", ce);
                        }
                        finally
                        {
                            // The searcher is disposed whether the search succeeded or threw; the
                            // returned collection is what MoveNext goes on to read.
                            if (ds != null) ds.Dispose();
                        }
                    }

                    return rc;
                }

                /// <summary>
                /// Builds the same description filter as SearchDc, but searches with TargetType.GC
                /// against cims.Server and passes along the cims.Gc setting. It is used only after
                /// the DC results are exhausted. The same errors give null, and a NoGcException is
                /// also caught here.
                /// </summary>
                private System.DirectoryServices.SearchResultCollection SearchGc()
                {
                    Trace.Information("loading child zones ing gc for {0}", m_collection.m_de.Path);

                    Debug.Assert(m_collection != null);
                    Debug.Assert(m_collection.m_cims != null);
                    Debug.Assert(m_collection.m_de != null);

                    System.DirectoryServices.SearchResultCollection rc = null;
                    Cims cims = m_collection.m_cims;

                    string parentLink = GetParentLinkFromDirectoryEntry(m_collection.m_de);
                    parentLink = $@"{ATTRIBUTE_PARENT_LINK}:{parentLink}";

                    ISearchFilter searchFilter = SearchFilter.And(
                        cims.GetHZoneSearchFilter(),
                        SearchFilter.EqualityMatch("description", parentLink)
                        );

                    string[] ats = Zone.REQUIRED_ATTRIBUTES;
                    DirectorySearcherEx ds = null;

                    {
                        try
                        {
                            ds = new DirectorySearcherEx(cims.Server, cims.UserName, cims.Password);
                            ds.SearchFilter = searchFilter;
                            ds.Target = DirectorySearcherEx.TargetType.GC;
                            ds.SearchScope = SearchScope.Subtree;
                            ds.Gc = cims.Gc;
                            ds.PropertiesToLoad.AddRange(ats);
                            rc = ds.FindAll();
                        }
                        catch (Zalmevik.SolraFen.Util.AD.NoGcException ngce)
                        {
                            // A NoGcException is logged only when IsFirstException is set; any
                            // later one is dropped without a trace, and the method still returns
                            // null.
                            if (ngce.IsFirstException)
                            {
                                Trace.Information("Unable to find in gc: {0}", ngce.Message);
                            }
                        }
                        catch (System.ApplicationException ae)
                        {
                            Trace.Information("Unable to find in gc: {0}", ae);
                        }
                        catch (System.Runtime.InteropServices.COMException ce)
                        {
                            Trace.Information("Unable to find in gc: {0}", ce);
                        }
                        finally
                        {
                            if (ds != null) ds.Dispose();
                        }
                    }

                    return rc;
                }
                #region IEnumerator<IHierarchicalZone> Members

                /// <summary>
                /// Null before the first successful MoveNext and after Reset.
                /// </summary>
                public IHierarchicalZone Current
                {
                    get
                    {
                        return m_current;
                    }
                }

                #endregion

                #region IDisposable Members

                /// <summary>
                /// Does nothing; the enumerator's state is cleared only by Reset or dropped with
                /// the object.
                /// </summary>
                public void Dispose()
                {
                }

                #endregion

                #region IEnumerator Members

                /// <summary>
                /// Gives non-generic callers the same value as the typed Current.
                /// </summary>
                object System.Collections.IEnumerator.Current
                {
                    get
                    {
                        return this.Current;
                    }
                }

                /// <summary>
                /// Reads results until one gives a zone not seen before, and returns false only
                /// once both phases have run out. The DC search runs lazily on the first call. When
                /// the DC results are used up, the state switches to GC once and the GC search
                /// supplies the next results. For example, a zone returned by both the DC and the
                /// GC is yielded in the DC phase and skipped in the GC phase because its GUID is
                /// already recorded.
                /// </summary>
                public bool MoveNext()
                {
                    bool hasDataToReturn = false;

                    // No search has happend, search first
                    if (m_itr == null)
                    {
                        SearchResultCollection rc = SearchDc();
                        // A failed DC search gets an empty enumerator instead of null. That keeps
                        // the while loop running, so the first MoveNext falls straight through to
                        // the GC phase rather than ending the enumeration.
                        m_itr = (rc != null) ? rc.GetEnumerator() : new object[0].GetEnumerator();
                    }

                    // The loop goes on past skipped results, whether they are duplicates or
                    // entries that threw, so one call can read many results before it returns.
                    while (!hasDataToReturn && (m_itr != null))
                    {
                        // if the zone list is not empty
                        if (m_itr.MoveNext())
                        {
                            SearchResult curr = (SearchResult)m_itr.Current;
                            try
                            {
                                // The entry from the search result is passed through GcToLdap
                                // before use, because in the GC phase the result comes from a GC
                                // search.
                                DirectoryEntry de = m_collection.m_cims.GcToLdap(curr.GetDirectoryEntry());
                                
                                // Need to refresh property, otherwise, will use the searchresult cache that
                                // may contain some outdated information.
                                de.RefreshCache(Zone.REQUIRED_ATTRIBUTES);
                                
                                // The GUID comes from the refreshed entry, so duplicates are found
                                // by object identity and not by name or path.
                                string strGuid = de.Guid.ToString();
                                if (!m_processedIds.Contains(strGuid))
                                {
                                    m_processedIds.Add(de.Guid.ToString());
                                    // Each Zone wraps the refreshed entry and shares the
                                    // collection's Cims.
                                    m_current = new Zone(de, m_collection.m_cims);
                                    hasDataToReturn = true;
                                }
                            }
                            catch (System.ApplicationException ae)
                            {
                                // Failing to bind to or refresh one result only logs it; the loop
                                // moves to the next result, so one unreachable zone does not end
                                // the enumeration.
                                Trace.Error("Unable to locate the child zone, the server may not be available", ae);
                            }
                            catch (System.Runtime.InteropServices.COMException ce)
                            {
                                Trace.Error("Unable to locate the child zone, the server may not be available", ce);
                            }
                        }
                        else
                        {
                            // we are already in the second phase?
                            if (m_state != State.DC)
                            {
                                break;
                            }

                            m_state = State.GC;
                            SearchResultCollection rc = SearchGc();
                            // When the GC search fails, m_itr becomes null, the loop condition
                            // ends the loop, and MoveNext returns false.
                            m_itr = (rc != null) ? rc.GetEnumerator() : null;
                        }
                    }

                    return hasDataToReturn;
                }

                /// <summary>
                /// Clears the GUID list as well, so after Reset the next MoveNext searches the DC
                /// again and can yield zones it had already returned.
                /// </summary>
                public void Reset()
                {
                    m_itr = null;
                    m_current = null;
                    m_state = State.DC;
                    m_processedIds.Clear();
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Returns the tasks that can be delegated on this zone: the 35 entries of zoneTasks, minus
        /// an exclusion set chosen by IsHierarchical and IsSFU. A hierarchical non-SFU zone drops
        /// only EnforceRolesAndRights, leaving 34. A hierarchical SFU zone drops that task and the
        /// 13 SFU tasks, leaving 21. A non-hierarchical non-SFU zone drops the 17 hierarchical-zone
        /// tasks, leaving 18. A non-hierarchical SFU zone drops the 24 distinct tasks of both sets,
        /// leaving 11. The order of the result follows zoneTasks.
        /// </summary>
        private List<ZoneDelegationTasks> InitTasks()
        {
            List<ZoneDelegationTasks> tasks = new List<ZoneDelegationTasks>();

            // initialize local linable tasks of a zone
            List<ZoneDelegationTasks> zoneTasks = new List<ZoneDelegationTasks>();
            // This is the full candidate list, and its order is the order in which ALL processes
            // tasks in the callers.
            zoneTasks.Add(ZoneDelegationTasks.ModifyZone);
            zoneTasks.Add(ZoneDelegationTasks.AddUsers);
            zoneTasks.Add(ZoneDelegationTasks.AddGroups);
            zoneTasks.Add(ZoneDelegationTasks.JoinComputers);
            zoneTasks.Add(ZoneDelegationTasks.DeleteZones);
            zoneTasks.Add(ZoneDelegationTasks.RemoveUsers);
            zoneTasks.Add(ZoneDelegationTasks.RemoveGroups);
            zoneTasks.Add(ZoneDelegationTasks.RemoveComputers);
            zoneTasks.Add(ZoneDelegationTasks.ModifyUsers);
            zoneTasks.Add(ZoneDelegationTasks.ModifyGroups);
            zoneTasks.Add(ZoneDelegationTasks.ModifyComputers);
            zoneTasks.Add(ZoneDelegationTasks.ComputersAsNisServers);
            zoneTasks.Add(ZoneDelegationTasks.Import);
            zoneTasks.Add(ZoneDelegationTasks.EnforceRolesAndRights);
            zoneTasks.Add(ZoneDelegationTasks.ManageRolesAndRights);
            zoneTasks.Add(ZoneDelegationTasks.ManageRoleAssignments);
            zoneTasks.Add(ZoneDelegationTasks.ModifyComputerRoles);
            zoneTasks.Add(ZoneDelegationTasks.AddRemoveNisEntry);
            zoneTasks.Add(ZoneDelegationTasks.ModifyNisEntry);
            zoneTasks.Add(ZoneDelegationTasks.RemoveNisMap);
            zoneTasks.Add(ZoneDelegationTasks.AddComputerRoles);
            zoneTasks.Add(ZoneDelegationTasks.CreateComputerZonesComputerRoles);
            zoneTasks.Add(ZoneDelegationTasks.RemoveComputerZonesComputerRoles);
            zoneTasks.Add(ZoneDelegationTasks.AddProfilesToComputers);
            zoneTasks.Add(ZoneDelegationTasks.RemoveProfilesFromComputers);
            zoneTasks.Add(ZoneDelegationTasks.ModifyProfilesInComputers);
            zoneTasks.Add(ZoneDelegationTasks.ManageRoleAssignmentsInZoneComputerZonesComputerRoles);
            zoneTasks.Add(ZoneDelegationTasks.DelegateMachineOverridePermissions);
            zoneTasks.Add(ZoneDelegationTasks.CreateNismap);
            zoneTasks.Add(ZoneDelegationTasks.AddLocalUsers);
            zoneTasks.Add(ZoneDelegationTasks.AddLocalGroups);
            zoneTasks.Add(ZoneDelegationTasks.RemoveLocalUsers);
            zoneTasks.Add(ZoneDelegationTasks.RemoveLocalGroups);
            zoneTasks.Add(ZoneDelegationTasks.ModifyLocalUsers);
            zoneTasks.Add(ZoneDelegationTasks.ModifyLocalGroups);

            // initialize local linable tasks of a hierarchical zone
            List<ZoneDelegationTasks> hZoneTasks = new List<ZoneDelegationTasks>();
            // Tasks that are removed from non-hierarchical zones.
            hZoneTasks.Add(ZoneDelegationTasks.ManageRolesAndRights);
            hZoneTasks.Add(ZoneDelegationTasks.ManageRoleAssignments);
            hZoneTasks.Add(ZoneDelegationTasks.ModifyComputerRoles);
            hZoneTasks.Add(ZoneDelegationTasks.AddComputerRoles);
            hZoneTasks.Add(ZoneDelegationTasks.CreateComputerZonesComputerRoles);
            hZoneTasks.Add(ZoneDelegationTasks.RemoveComputerZonesComputerRoles);
            hZoneTasks.Add(ZoneDelegationTasks.AddProfilesToComputers);
            hZoneTasks.Add(ZoneDelegationTasks.RemoveProfilesFromComputers);
            hZoneTasks.Add(ZoneDelegationTasks.ModifyProfilesInComputers);
            hZoneTasks.Add(ZoneDelegationTasks.ManageRoleAssignmentsInZoneComputerZonesComputerRoles);
            hZoneTasks.Add(ZoneDelegationTasks.DelegateMachineOverridePermissions);
            hZoneTasks.Add(ZoneDelegationTasks.AddLocalUsers);
            hZoneTasks.Add(ZoneDelegationTasks.AddLocalGroups);
            hZoneTasks.Add(ZoneDelegationTasks.RemoveLocalUsers);
            hZoneTasks.Add(ZoneDelegationTasks.RemoveLocalGroups);
            hZoneTasks.Add(ZoneDelegationTasks.ModifyLocalUsers);
            hZoneTasks.Add(ZoneDelegationTasks.ModifyLocalGroups);

            // initialize local linable tasks of a SFU zone
            List<ZoneDelegationTasks> sfuZoneTasks = new List<ZoneDelegationTasks>();
            // Tasks removed for SFU zones. The six local user and group tasks appear in both this
            // list and hZoneTasks.
            sfuZoneTasks.Add(ZoneDelegationTasks.AddUsers);
            sfuZoneTasks.Add(ZoneDelegationTasks.AddGroups);
            sfuZoneTasks.Add(ZoneDelegationTasks.RemoveUsers);
            sfuZoneTasks.Add(ZoneDelegationTasks.RemoveGroups);
            sfuZoneTasks.Add(ZoneDelegationTasks.ModifyUsers);
            sfuZoneTasks.Add(ZoneDelegationTasks.ModifyGroups);
            sfuZoneTasks.Add(ZoneDelegationTasks.Import);
            sfuZoneTasks.Add(ZoneDelegationTasks.AddLocalUsers);
            sfuZoneTasks.Add(ZoneDelegationTasks.AddLocalGroups);
            sfuZoneTasks.Add(ZoneDelegationTasks.RemoveLocalUsers);
            sfuZoneTasks.Add(ZoneDelegationTasks.RemoveLocalGroups);
            sfuZoneTasks.Add(ZoneDelegationTasks.ModifyLocalUsers);
            sfuZoneTasks.Add(ZoneDelegationTasks.ModifyLocalGroups);

            // Overlapping entries are stored twice here; that does no harm because the list is
            // only queried with Contains.
            List<ZoneDelegationTasks> sfuHTasks = new List<ZoneDelegationTasks>();
            sfuHTasks.AddRange(hZoneTasks);
            sfuHTasks.AddRange(sfuZoneTasks);

            // initialize local linable tasks of a iDentifyNix hierarchical zone
            List<ZoneDelegationTasks> nixHZoneTasks = new List<ZoneDelegationTasks>();
            // The exclusion set for a hierarchical zone that is not SFU.
            nixHZoneTasks.Add(ZoneDelegationTasks.EnforceRolesAndRights);

            // The exclusion set for a hierarchical SFU zone: EnforceRolesAndRights plus the SFU
            // tasks, 14 distinct entries.
            List<ZoneDelegationTasks> nixHTasks = new List<ZoneDelegationTasks>();
            nixHTasks.AddRange(nixHZoneTasks);
            nixHTasks.AddRange(sfuZoneTasks);

            // Filters by exclusion, so any task added to zoneTasks alone becomes available to all
            // four kinds of zone.
            foreach (ZoneDelegationTasks task in zoneTasks)
            {
                if (IsHierarchical)
                {
                    if (IsSFU)
                    {
                        if (!nixHTasks.Contains(task))
                        {
                            tasks.Add(task);
                        }
                    }
                    else
                    {
                        if (!nixHZoneTasks.Contains(task))
                        {
                            tasks.Add(task);
                        }
                    }
                }
                else
                {
                    if (IsSFU)
                    {
                        if (!sfuHTasks.Contains(task))
                        {
                            tasks.Add(task);
                        }
                    }
                    else
                    {
                        if (!hZoneTasks.Contains(task))
                        {
                            tasks.Add(task);
                        }
                    }
                }
            }

            return tasks;
        }

        /// <summary>
        /// Accepts every requested task that is in the allowed list, and always accepts ALL. It
        /// does not stop at the first bad task; it collects every invalid one, so two invalid
        /// tasks, Import and ModifyUsers, give " 'Import' 'ModifyUsers'". A null sequence throws a
        /// NullReferenceException from the foreach.
        /// </summary>
        private static bool ValidateTasks(IEnumerable<ZoneDelegationTasks> userSpecifiedTasks, List<ZoneDelegationTasks> sysSpecifiedTasks, out string invalidTasks)
        {
            bool ret = true;
            invalidTasks = string.Empty;
            foreach (ZoneDelegationTasks task in userSpecifiedTasks)
            {
                if (!sysSpecifiedTasks.Contains(task) && (task != ZoneDelegationTasks.ALL))
                {
                    // Each name gets a leading space and single quotes, so the callers' message
                    // reads "Cannot get invalid task 'Import'.".
                    invalidTasks += " '" + task.ToString() + "'";
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Yields one ZoneDelegationTrustee for each trustee SID found on each requested task.
        /// Because this is an iterator, the checks and the exception do not run when the method is
        /// called; they run on the first MoveNext of the result. The tasks sequence is read up to
        /// three times: for validation, for the ALL test and for the loop.
        /// </summary>
        public IEnumerable<ZoneDelegationTrustee> GetDelegation(IEnumerable<ZoneDelegationTasks> tasks)
        {
            List<ZoneDelegationTasks> totalTasks = InitTasks();

            string invalidTasks = string.Empty;
            if (ValidateTasks(tasks, totalTasks, out invalidTasks))
            {
                ZoneGetDelegation zoneGetDelegation = new ZoneGetDelegation(this);

                // When ALL is present it overrides the other requested tasks, which are still
                // validated but not processed on their own; the order then follows InitTasks.
                if (tasks.Contains(ZoneDelegationTasks.ALL))
                {
                    foreach (ZoneDelegationTasks task in totalTasks)
                    {
                        foreach (SecurityIdentifier trusteeSid in GetTrusteesOnDelegationTask(task, zoneGetDelegation))
                        {
                            yield return new ZoneDelegationTrustee { Trustee = trusteeSid, ZoneTask = task };
                        }
                    }
                }
                else
                {
                    // Tasks are processed in the order given, and a task named twice is queried
                    // and yielded twice.
                    foreach (ZoneDelegationTasks task in tasks)
                    {
                        foreach (SecurityIdentifier trusteeSid in GetTrusteesOnDelegationTask(task, zoneGetDelegation))
                        {
                            yield return new ZoneDelegationTrustee { Trustee = trusteeSid, ZoneTask = task };
                        }
                    }
                }
            }
            else
            {
                // Thrown lazily, on the first enumeration of the result, and lists every invalid
                // task found by ValidateTasks.
                throw new ApplicationException(string.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Works like GetDelegation but yields effective-trustee records for the given trustees,
        /// passing the whole trustees array to each task's query. It is also an iterator, so an
        /// invalid task throws only when the caller starts enumerating.
        /// </summary>
        public IEnumerable<ZoneDelegationEffectiveTrustee> GetEffectiveDelegation(DirectoryEntry[] trustees, IEnumerable<ZoneDelegationTasks> tasks)
        {
            List<ZoneDelegationTasks> totalTasks = InitTasks();

            string invalidTasks = string.Empty;
            if (ValidateTasks(tasks, totalTasks, out invalidTasks))
            {
                ZoneGetDelegation zoneGetDelegation = new ZoneGetDelegation(this);

                // ALL expands to every allowed task for this zone, in InitTasks order.
                if (tasks.Contains(ZoneDelegationTasks.ALL))
                {
                    foreach (ZoneDelegationTasks task in totalTasks)
                    {
                        foreach (ZoneDelegationEffectiveTrustee obj in GetEffectiveTrusteesOnDelegationTask(trustees, task, zoneGetDelegation))
                        {
                            yield return obj;
                        }
                    }
                }
                else
                {
                    // Each requested task is queried separately and its results are passed on
                    // unchanged.
                    foreach (ZoneDelegationTasks task in tasks)
                    {
                        foreach (ZoneDelegationEffectiveTrustee obj in GetEffectiveTrusteesOnDelegationTask(trustees, task, zoneGetDelegation))
                        {
                            yield return obj;
                        }
                    }
                }
            }
            else
            {
                throw new ApplicationException(string.Format("Cannot get invalid task{0}.", invalidTasks));
            }
        }

        /// <summary>
        /// Unlike the iterator methods, this runs at once, so an invalid task throws when the
        /// method is called. For ALL it returns true only if the trustee is effective on every
        /// allowed task. With an empty allowed list it returns false.
        /// </summary>
        public bool CheckEffectiveDelegationLegacy(DirectoryEntry trustee, ZoneDelegationTasks task)
        {
            bool isEffective = false;
            List<ZoneDelegationTasks> totalTasks = InitTasks();

            string invalidTasks = string.Empty;
            if (ValidateTasks(new ZoneDelegationTasks[] { task }, totalTasks, out invalidTasks))
            {
                ZoneGetDelegation zoneGetDelegation = new ZoneGetDelegation(this);

                if (task == ZoneDelegationTasks.ALL)
                {
                    if (totalTasks != null && totalTasks.Count > 0)
                    {
                        isEffective = true;
                        foreach (ZoneDelegationTasks taskItem in totalTasks)
                        {
                            // The && stops the calls after the first false, so tasks after a
                            // failing one are not checked at all. For example, if the first task
                            // fails, the other 33 of a hierarchical non-SFU zone are skipped.
                            isEffective = isEffective && CheckEffectiveOnDelegationTask(trustee, taskItem, zoneGetDelegation);
                        }
                    }
                }
                else
                {
                    isEffective = CheckEffectiveOnDelegationTask(trustee, task, zoneGetDelegation);
                }
            }
            else
            {
                throw new ApplicationException(string.Format("Cannot get invalid task{0}.", invalidTasks));
            }

            return isEffective;
        }

        /// <summary>
        /// Maps each task to its matching check on ZoneGetDelegation. Any task without a case, such
        /// as ALL, falls through to false. Every entry of zoneTasks in InitTasks has a case here,
        /// so a task added there also needs a case here, or it will always read as not effective.
        /// </summary>
        private static bool CheckEffectiveOnDelegationTask(DirectoryEntry trustee, ZoneDelegationTasks task, ZoneGetDelegation zoneGetDelegation)
        {
            bool isEffective = false;
            switch (task)
            {
                case ZoneDelegationTasks.AddUsers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnAddUsersTask(trustee);
                    break;

                case ZoneDelegationTasks.AddGroups:
                    isEffective = zoneGetDelegation.CheckEffectiveOnAddGroupsTask(trustee);
                    break;

                case ZoneDelegationTasks.AddRemoveNisEntry:
                    isEffective = zoneGetDelegation.CheckEffectiveOnAddRemoveNisEntryTask(trustee);
                    break;

                case ZoneDelegationTasks.AddComputerRoles:
                    isEffective = zoneGetDelegation.CheckEffectiveOnAddComputerRolesTask(trustee);
                    break;

                case ZoneDelegationTasks.ComputersAsNisServers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnComputersAsNisServersTask(trustee);
                    break;

                case ZoneDelegationTasks.DeleteZones:
                    isEffective = zoneGetDelegation.CheckEffectiveOnDeleteZonesTask(trustee);
                    break;

                case ZoneDelegationTasks.EnforceRolesAndRights:
                    isEffective = zoneGetDelegation.CheckEffectiveOnEnforceRolesAndRightsTask(trustee);
                    break;

                case ZoneDelegationTasks.Import:
                    isEffective = zoneGetDelegation.CheckEffectiveOnImportTask(trustee);
                    break;

                case ZoneDelegationTasks.JoinComputers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnJoinComputersTask(trustee);
                    break;

                case ZoneDelegationTasks.ManageRoleAssignments:
                    isEffective = zoneGetDelegation.CheckEffectiveOnManageRoleAssignmentsTask(trustee);
                    break;

                case ZoneDelegationTasks.ManageRolesAndRights:
                    isEffective = zoneGetDelegation.CheckEffectiveOnManageRolesAndRightsTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyComputerRoles:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyComputerRolesTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyComputers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyComputersTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyGroups:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyGroupsTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyNisEntry:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyNisEntryTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyUsers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyUsersTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyZone:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyZoneTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveComputers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveComputersTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveGroups:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveGroupsTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveNisMap:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveNisMapTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveUsers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveUsersTask(trustee);
                    break;

                case ZoneDelegationTasks.CreateComputerZonesComputerRoles:
                    isEffective = zoneGetDelegation.CheckEffectiveOnCreateCompZonesCompRolesTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveComputerZonesComputerRoles:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveCompZonesCompRolesTask(trustee);
                    break;

                case ZoneDelegationTasks.AddProfilesToComputers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnAddProfilesToComputersTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveProfilesFromComputers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveProfilesFromComputersTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyProfilesInComputers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyProfilesInComputersTask(trustee);
                    break;

                case ZoneDelegationTasks.ManageRoleAssignmentsInZoneComputerZonesComputerRoles:
                    isEffective = zoneGetDelegation.CheckEffectiveOnManageAssignmentsInZoneCompZonesCompRolesTask(trustee);
                    break;

                case ZoneDelegationTasks.DelegateMachineOverridePermissions:
                    isEffective = zoneGetDelegation.CheckEffectiveOnDelegateMachineOverridePermissionsTask(trustee);
                    break;

                case ZoneDelegationTasks.CreateNismap:
                    isEffective = zoneGetDelegation.CheckEffectiveOnCreateNismapTask(trustee);
                    break;

                case ZoneDelegationTasks.AddLocalUsers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnAddLocalUsersTask(trustee);
                    break;

                case ZoneDelegationTasks.AddLocalGroups:
                    isEffective = zoneGetDelegation.CheckEffectiveOnAddLocalGroupsTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyLocalUsers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyLocalUsersTask(trustee);
                    break;

                case ZoneDelegationTasks.ModifyLocalGroups:
                    isEffective = zoneGetDelegation.CheckEffectiveOnModifyLocalGroupsTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveLocalUsers:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveLocalUsersTask(trustee);
                    break;

                case ZoneDelegationTasks.RemoveLocalGroups:
                    isEffective = zoneGetDelegation.CheckEffectiveOnRemoveLocalGroupsTask(trustee);
                    break;
            }

            return isEffective;
        }
    }
}
