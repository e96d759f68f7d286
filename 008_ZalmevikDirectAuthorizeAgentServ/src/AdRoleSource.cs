/*
 * Reads authorization data from Active Directory zones and turns directory objects into the
 * agent's Zone, RoleAssignment, RoleDefinition and Right types. Lookups by handle go through
 * BatchRequest, BatchDomainRequest or BatchForestRequest. These slice DN lists by domain and by
 * AgentSettings.LdapBatchSize, build one OR filter per slice and hand each found object to a
 * loader such as LoadRight or LoadScope. GetRoleAssignments splits SIDs into special, local and
 * directory SIDs; directory SIDs are matched to AzRole members forest by forest, and scopes are
 * then batch-loaded before CreateRoleAssignment builds results. The class keeps no mutable
 * instance state and binds through the shared BindingCache.
 */
using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Linq;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// The Role source implementation for Active Directory.
    /// </summary>
    public class AdRoleSource : IRoleSource
    {
        // delegated administration data keywords

        // Zone stuff
        private const string DescriptionKeyword = "description";

        // delegated administration data keywords (common)
        private const string ParentLinkKeyword = "parentLink";
        /// <summary>
        /// Keyword inside the zone's description attribute. When present, GetZone turns its value
        /// into the zone's Tenant URI. The description and parent-link keywords are read from the
        /// same attribute in the same bind.
        /// </summary>
        private const string CloudUrlKeyword = "cloudurl";

        // Role keywords
        private const string GroupKeyword = "group";
        /// <summary>
        /// Keyword whose integer value in a role's application data LoadRoleDefinition treats as a
        /// bit set. The AuditLevel, RescueRight, ConsoleLogon, RemoteLogon and MfaRequired masks
        /// below are tested against it.
        /// </summary>
        private const string SysRightsKeyword = "sysrights";

        // Right keywords
        private const string RunAsKeyword = "runas";
        /// <summary>
        /// Keyword holding an integer in a right's application data. LoadRight parses it with
        /// TryParse, so a missing or non-numeric value becomes 0, and then casts the number to
        /// AuthenticationType.
        /// </summary>
        private const string FlagsKeyword = "flags";
        /// <summary>
        /// Right priority keyword. Unlike flags, LoadRight parses it with Int32.Parse, so a
        /// non-numeric value throws, and the batch helpers store that exception in the right's
        /// Result instead of a value.
        /// </summary>
        private const string PriorityKeyword = "pri";
        /// <summary>
        /// Application pattern keyword. It is read only for rights of type winapp, and its value is
        /// passed through PathUtilities.Expand before being stored on the ApplicationRight.
        /// </summary>
        private const string ApplicationPatternKeyword = "cmd";
        /// <summary>
        /// Path keyword for application rights. Its value goes through PathUtilities.ExpandPath
        /// rather than Expand, which the other application keywords use.
        /// </summary>
        private const string PathKeyword = "path";

        // Assignment keywords
        private const string TimeboxKeyword = "timebox";
        /// <summary>
        /// Keywords for the start and end of an assignment's active window. Both are read from
        /// MSDSApplicationData with AuthorizationStore.GetDateTime into nullable values; when
        /// absent, Assignment.ToString prints them as Immediate and Never.
        /// </summary>
        private const string StartTimeKeyword = "start";
        private const string EndTimeKeyword = "end";

        // Assignment member keywords
        private const string AllAdKeyword = "allAD";
        /// <summary>
        /// Assignee display name that GetAllAssignments maps to SID S-1-5-37-37, recorded as a
        /// local group. LoadEveryoneAssignments searches for it when asked about that SID. The
        /// allAD name above maps the same way to S-1-5-37-38, as a non-local group.
        /// </summary>
        private const string AllWindowsKeyword = "allWindows";
        /// <summary>
        /// Assignments whose assignee display name equals this keyword are skipped in
        /// GetAllAssignments, along with names carrying either Unix prefix.
        /// </summary>
        private const string AllUnixKeyword = "allUnix";

        // Application right keywords
        private const string ArgumentsKeyword = "args";
        /// <summary>
        /// Application-right keyword. The right matches case only when this value equals "true",
        /// compared ignoring case, so any other or missing value gives false.
        /// </summary>
        private const string MatchCaseKeyword = "matchcase";
        /// <summary>
        /// Legacy application filter keyword. When it is present, LoadRight rewrites it together
        /// with the appsrc value through ExpressionParser.ResolveLegacyApplicationFilter, and only
        /// then expands both.
        /// </summary>
        private const string ApplicationFilterKeyword = "filter";
        private const string ApplicationSourceKeyword = "appsrc";

        /// <summary>
        /// Display-name prefixes marking Unix user and group assignees. GetAllAssignments skips any
        /// assignment whose assignee name starts with either one.
        /// </summary>
        private const string UnixUserPrefix = "#";
        private const string UnixGroupPrefix = "%";

        /// <summary>
        /// Display-name prefixes marking local accounts. The first character is stripped and the
        /// rest is resolved with Account.LookupAccountName. The group prefix ':' sets sidIsGroup:
        /// an assignee named ':Operators' is looked up as 'Operators' and recorded as a group,
        /// while '$backup' is recorded as a user.
        /// </summary>
        private const string LocalUserPrefix = "$";
        private const string LocalGroupPrefix = ":";

        /// <summary>
        /// Separates SID strings in a right's group keyword. LoadRight skips the empty pieces
        /// produced by doubled or trailing separators.
        /// </summary>
        private const char AdditionalGroupSeparator = ';';

        // Legacy IWA-DA zone and role schemas

        // Role keywords
        private const string ComputerRoleScope = "$CimsAccessZone1";

        // Role Assignment Keywords
        private const string ComputerScope = "$CimsComputerZone1";

        // Role-related data

        private const string AuthorizationNode = "Authorization";

        // Note that this is English-only, but that can't be helped because we're
        // scanning for a specific zone and role assignment with a specific
        // description
        private const string OldAssignmentDescription = "AzMan role assignment created by Zalmevik DirectAuthorize extension";

        /// <summary>
        /// Right type tags. GetRightType reads them from the text between 'CN=' and the first
        /// hyphen of a right DN's first component. Only these three are kept in a role definition's
        /// right list and accepted by LoadRight.
        /// </summary>
        private const string ApplicationRightType = "winapp";
        private const string DesktopRightType = "desktop";
        private const string NetworkRightType = "net";

        // The right types that we care about
        private readonly string[] WindowsRightTypes = new[] {ApplicationRightType, DesktopRightType, NetworkRightType};

        /// <summary>
        /// Masks over the sysrights integer. Bits 16 and 32 form the audit level: 0 means audit
        /// requested, 32 means audit required, and 16 or 48 set neither flag. The rest are single
        /// bits. For example, sysrights 672 (512+128+32) gives audit required, console logon and
        /// MFA required, with no rescue right and no remote logon.
        /// </summary>
        private const int AuditLevel = 48;
        private const int AuditRequested = 0;
        private const int AuditRequired = 32;
        private const int RescueRight = 64;
        private const int ConsoleLogon = 128;
        private const int RemoteLogon = 256;
        private const int MfaRequired = 512;

        private const int PasswordRequired = 1;

        /// <summary>
        /// One AzRole assignment object as read by LoadAssignment: the DNs of the assignment
        /// itself, its assignee and its role, plus the time window. Scope is filled in afterwards
        /// by a batched scope lookup. It stays null for assignments declared directly on a zone.
        /// </summary>
        private class Assignment
        {
            public DistinguishedName Dn { get; set; }
            public DistinguishedName AssigneeDn { get; set; }
            public DistinguishedName RoleDn { get; set; }
            public DateTime? StartTime { get; set; }

            public DateTime? EndTime { get; set; }

            /// <summary>
            /// Null means zone-level. CreateRoleAssignment then builds a ZoneRoleAssignment and
            /// takes the zone as four levels above Dn; otherwise it takes five levels up.
            /// </summary>
            public Scope Scope { get; set; }

            public override string ToString()
            {
                return SafeFormat.Format(
                    "(Dn={0}, AssigneeDn={1}, RoleDn={2}, StartTime={3}, EndTime={4}, Scope={5})",
                    Dn == null ? "<none>" : Dn.ToString(),
                    AssigneeDn == null ? "<none>" : AssigneeDn.ToString(),
                    RoleDn == null ? "<none>" : RoleDn.ToString(),
                    StartTime.HasValue ? StartTime.Value.ToString() : "Immediate",
                    EndTime.HasValue ? EndTime.Value.ToString() : "Never",
                    Scope == null ? "<None-or-zone>" : Scope.ToString()
                    );
            }
        }

        /// <summary>
        /// Data that LoadScope reads from a scope object. ScopeType is the scope's display name and
        /// decides which other fields are filled: ComputerRoleName, GroupUpn and Description for
        /// computer-role scopes, and a lowercased DnsName for computer scopes.
        /// </summary>
        private class Scope
        {
            public string ScopeType { get; set; }
            public string ComputerRoleName { get; set; }
            public string GroupUpn { get; set; }
            public string Description { get; set; }
            public string DnsName { get; set; }

            public override string ToString()
            {
                return SafeFormat.Format(
                    "(ScopeType={0}, ComputerRoleName={1}, GroupUpn={2}, Description={3}, DnsName={4})",
                    Utilities.NoneIfNullOrEmpty(ScopeType),
                    Utilities.NoneIfNullOrEmpty(ComputerRoleName),
                    Utilities.NoneIfNullOrEmpty(GroupUpn),
                    Utilities.NoneIfNullOrEmpty(Description),
                    Utilities.NoneIfNullOrEmpty(DnsName)
                    );
            }
        }

        /// <summary>
        /// A role source for Active Directory.
        /// </summary>
        public AdRoleSource()
        {
        }

        /// <summary>
        /// Resolve the snapshot of zone metadata for a single zone.
        /// </summary>
        /// <param name="zoneHandle">A handle to the zone object.</param>
        /// <returns>A snapshot of zone metadata.</returns>
        public Zone GetZone(string zoneHandle)
        {
            // Parameter check
            if (string.IsNullOrEmpty(zoneHandle))
                throw new ArgumentException("Zone handle may not be null or empty", "zoneHandle");

            // The zone handle is the zone's DN string. Its Domain part picks which domain
            // BindingCache binds to, and the handle is returned unchanged as Zone.ZoneHandle.
            DistinguishedName zoneDn = DistinguishedName.Get(zoneHandle);

            // These locals are captured by the callbacks below, which fill them in while the
            // binding is open. Each stays null when the zone has no such keyword.
            string description = null;
            AdGuid parent = null;
            string zoneCanonicalName = null;
            string tenant = null;

            BindingCache.UsingDomain(zoneDn.Domain, (domain) =>
            {
                try
                {
                    // Only the description attribute is requested, because the description, cloud
                    // URL and parent link are all keyword entries inside it. An
                    // ObjectNotFoundException from the bind is turned into ZoneNotFoundException
                    // naming the handle.
                    domain.UsingDirectoryObject(
                        zoneDn,
                        new[]
                        {
                            AttributeType.Description,
                        },
                        zone =>
                        {
                            description = AuthorizationStore.GetKeywordValue(
                                zone,
                                AttributeType.Description,
                                DescriptionKeyword);

                            tenant = AuthorizationStore.GetKeywordValue(
                                zone,
                                AttributeType.Description,
                                CloudUrlKeyword);

                            string parentLink = AuthorizationStore.GetKeywordValue(
                                zone,
                                AttributeType.Description,
                                ParentLinkKeyword);

                            // The parent link holds a GUID string. An empty or missing value means
                            // no parent, so ParentZoneHandle ends up null and the second bind
                            // below is skipped.
                            if (!string.IsNullOrEmpty(parentLink))
                                parent = new AdGuid(parentLink);

                            // The zone's canonical name becomes Zone.Name.
                            zoneCanonicalName = GetCanonicalName(zoneDn);
                        });
                }
                catch (ObjectNotFoundException)
                {
                    // Convert to a local exception
                    throw new ZoneNotFoundException(SafeFormat.Format(
                        DirectAuthorize.Agent.Service.Properties.Resources.ZoneNotFound,
                        zoneHandle));
                }
            });

            // We aren't eager about checking the zone's existence, so
            // this will throw if the zone doesn't exist.
            DistinguishedName parentDn = null;
            // The parent is bound by its GUID in the domain the AdGuid reports. Only its DN is
            // read, so it can be returned as the parent zone's handle.
            if (parent != null)
            {
                BindingCache.UsingDomain(parent.DomainName, (domain) =>
                {
                    try
                    {
                        domain.UsingDirectoryObject(
                            parent,
                            new[]
                            {AttributeType.DistinguishedName},
                            parentZone =>
                            {
                                // A null object from the GUID bind is reported as a missing zone
                                // or ancestor rather than left as an empty parent handle.
                                if (parentZone == null)
                                {
                                    throw new ZoneNotFoundException(SafeFormat.Format(
                                        DirectAuthorize.Agent.Service.Properties.Resources.ZoneOrAncestorsNotFound));
                                }

                                parentDn = parentZone.DN;
                            });
                    }
                    catch (ObjectNotFoundException)
                    {
                        // Convert to a local exception
                        throw new ZoneNotFoundException(SafeFormat.Format(
                            DirectAuthorize.Agent.Service.Properties.Resources.ZoneNotFound,
                            parent));
                    }
                });
            }

            // An empty or missing cloud URL gives a null Tenant. A present value must form an
            // absolute URI, or the Uri constructor throws UriFormatException out of GetZone.
            return new Zone()
            {
                Name = zoneCanonicalName,
                ZoneHandle = zoneHandle,
                Description = description,
                ParentZoneHandle = parentDn == null ? null : parentDn.ToString(),
                Tenant = string.IsNullOrEmpty(tenant) ? null : new Uri(tenant)
            };
        }

        /// <summary>
        /// Returns one Result per input SID, each carrying either a RoleAssignmentList or an
        /// exception. Special and local SIDs are answered one by one as the loop meets them.
        /// Directory SIDs are resolved together afterwards, so their results always come after all
        /// the others. For example, input [S-1-5-37-37, a domain user SID] yields the special
        /// result first and then the directory result.
        /// </summary>
        public IEnumerable<Result<SerializableSid, RoleAssignmentList>> GetRoleAssignments(
            IEnumerable<SerializableSid> sids)
        {
            var results = new List<Result<SerializableSid, RoleAssignmentList>>();

            // Partition into 'everyone' SIDs, local SIDs and AD SIDs
            var adSids = new List<SecurityIdentifier>();
            foreach (var serSid in sids)
            {
                var sid = (SecurityIdentifier)serSid;
                // GetAllAssignments and LoadEveryoneAssignments tie these two SIDs to the
                // allWindows (…-37) and allAD (…-38) assignee names. Their assignments are
                // therefore found by display name, not by group membership.
                if (sid.Equals(new SecurityIdentifier("S-1-5-37-37")) ||
                    sid.Equals(new SecurityIdentifier("S-1-5-37-38")))
                {
                    var result = new Result<SerializableSid, RoleAssignmentList>();
                    result.Key = sid;

                    try
                    {
                        result.Value = GetEveryoneRoleAssignments(sid);
                    }
                    catch (Exception exception)
                    {
                        result.Exception = exception;
                    }

                    results.Add(result);
                }
                else if (!DomainController.IsLocalMachineDomainController() && 
                         (sid.ToString().StartsWith("S-1-5-32", StringComparison.OrdinalIgnoreCase) || Account.IsSidLocalAccount(sid)))
                {
                    // Local SIDs are split off only when this machine is not a domain controller.
                    // The test is a SID text starting with S-1-5-32, compared ignoring case, or a
                    // SID that Account.IsSidLocalAccount accepts. On a domain controller, such
                    // SIDs go to the directory search instead.
                    var result = new Result<SerializableSid, RoleAssignmentList>();
                    result.Key = sid;

                    try
                    {
                        result.Value = GetLocalRoleAssignments(sid);
                    }
                    catch (Exception exception)
                    {
                        result.Exception = exception;
                    }

                    results.Add(result);
                }
                else
                {
                    // Directory SIDs are held back so that all of them go into a single objectSid
                    // OR search per forest, instead of one search each.
                    adSids.Add(sid);
                }
            }

            // An empty directory list skips the forest walk entirely. This also keeps
            // LoadForestAssignments, which throws on an empty SID list, from being called.
            if (adSids.Count > 0)
            {
                // Merges the results of each forest. A SID with assignments in several forests
                // collects all of them in one list, keyed by the SID.
                var sidResults = new Dictionary<SecurityIdentifier, RoleAssignmentList>();

                // Search all forests
                BindingCache.ForeachForest((forestName, forest) =>
                {
                    try
                    {
                        // find the role assignments
                        var assignments = LoadForestAssignments(forest, adSids);

                        //
                        // Add the list of assignments found in the domain to an identity list if it 
                        // is already there, or create a new list and add the assignments and sid
                        //
                        foreach (var item in assignments)
                        {
                            var sid = item.Key;
                            var assignmentList = item.Value;
                            RoleAssignmentList identityList;

                            if (!sidResults.TryGetValue(sid, out identityList))
                            {
                                // Create an new identity list for this sid
                                identityList = new RoleAssignmentList { Sid = sid };
                                sidResults[sid] = identityList;
                            }

                            // Add the role assignments to the list for this identity
                            identityList.AddRange(assignmentList);
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Verbose("Problem getting assignments in forest {0}: {1}", forest, exception);
                        // The exception is rethrown after logging, so a failure in a forest is not
                        // stored in any single SID's Result.
                        throw;
                    }
                });

                // Directory results follow input order. A SID with no assignments in any forest
                // gets an empty list with its Sid set, not an error.
                foreach (var sid in adSids)
                {
                    Exception exception = null;
                    RoleAssignmentList roleAssignmentList;

                    if (!sidResults.TryGetValue(sid, out roleAssignmentList))
                    {
                        Log.Verbose("No assignments found for {0}", sid);
                        roleAssignmentList = new RoleAssignmentList() { Sid = sid };
                    }

                    results.Add(new Result<SerializableSid, RoleAssignmentList>() { Key = sid, Value = roleAssignmentList, Exception = exception });
                }
            }

            return results;
        }

        /// <summary>
        /// Return all assignments in the store.
        /// </summary>
        public RoleAssignmentList GetAllAssignments(string zoneHandle)
        {
            // Lists every assignment in one zone. The search covers every AzRole under the zone's
            // Authorization container, and Unix assignees are dropped. Special and local assignees
            // become role assignments at once. Directory assignees are first loaded as Assignment
            // records so their scopes can be fetched in one batch.
            if (string.IsNullOrEmpty(zoneHandle))
                throw new ArgumentException("Zone handle may not be null or empty", "zoneHandle");

            DistinguishedName zoneDn = DistinguishedName.Get(zoneHandle);
            string domainName = zoneDn.Domain;

            Log.Verbose("Getting all role assignments in zone {0}", zoneDn);

            // Special and local assignees are added here directly as they are found. Directory
            // ones are added at the end of the method, so they follow the others in the returned
            // list.
            RoleAssignmentList roleAssignments = new RoleAssignmentList();

            var assignmentList = new List<Assignment>();

            BindingCache.UsingDomain(domainName, domain =>
                                                  domain.UsingDirectoryObject(
                                                      zoneDn,
                                                      new AttributeType[] { AttributeType.DistinguishedName },
                                                      zone =>
                                                      {
                // The Authorization container is addressed as CN=Authorization directly under the
                // zone, using the zone DN returned by the bind.
                var authorizationDn = DistinguishedName.Get(SafeFormat.Format("{0}={1},{2}", AttributeType.CommonName, AuthorizationNode, zone.DN));

                domain.UsingDirectoryObject(
                    authorizationDn,
                    new AttributeType[] { AttributeType.DistinguishedName },
                    authorizationNode =>
                    {
                        // Subtree search for AzRole objects below the Authorization container.
                        // Each result is disposed by the using block inside the loop once it has
                        // been handled.
                        using (var assignmentResults = authorizationNode.Find(
                            SearchScope.Subtree,
                            SearchFilter.IsClass(ClassType.AzRole),
                            true,
                            AttributeType.DisplayName,
                            AttributeType.Description,
                            AttributeType.MSDSApplicationData,
                            AttributeType.MSDSMembersForAzRole,
                            AttributeType.MSDSTasksForAzRole))
                        {
                            int count = 0;
                            foreach (var item in assignmentResults)
                            {
                                count++;
                                using (item)
                                {
                                    try
                                    {
                                        Log.Verbose("Processing assignment {0}", item.DN);

                                        string assigneeName = AuthorizationStore.GetSingleValue(item, AttributeType.DisplayName);
                                        // Skips Unix assignees: the allUnix keyword, or a name
                                        // starting with '#' or '%'.
                                        if (!string.IsNullOrEmpty(assigneeName) &&
                                            (assigneeName == AllUnixKeyword || assigneeName.StartsWith(UnixUserPrefix) || assigneeName.StartsWith(UnixGroupPrefix)))
                                        {
                                            Log.Verbose("Skipping assignment to unix users");
                                            continue;
                                        }

                                        // allAD and allWindows assignments are both recorded as
                                        // group assignments to their paired SIDs. Only allWindows
                                        // is marked local.
                                        if (assigneeName == AllAdKeyword)
                                        {
                                            AddRoleAssignment(new SecurityIdentifier("S-1-5-37-38"), true, false, item, zone.NamingContext, roleAssignments);
                                        }
                                        else if (assigneeName == AllWindowsKeyword)
                                        {
                                            AddRoleAssignment(new SecurityIdentifier("S-1-5-37-37"), true, true, item, zone.NamingContext, roleAssignments);
                                        }
                                        else if (!string.IsNullOrEmpty(assigneeName) &&
                                                 (assigneeName.StartsWith(LocalUserPrefix) || assigneeName.StartsWith(LocalGroupPrefix)))
                                        {
                                            // Drops the one-character prefix. For example,
                                            // '$backup' is looked up as 'backup' and recorded as a
                                            // local user, while ':Operators' is looked up as
                                            // 'Operators' and recorded as a local group.
                                            string localName = assigneeName.Substring(1);
                                            string localSid = Account.LookupAccountName(null, localName);
                                            // A name that does not resolve throws. The catch below
                                            // logs it and moves on, so one bad assignee does not
                                            // end the listing.
                                            if (string.IsNullOrEmpty(localSid))
                                            {
                                                throw new Exception(SafeFormat.Format("Can't find SID for user {0}", localName));
                                            }

                                            AddRoleAssignment(new SecurityIdentifier(localSid), assigneeName.StartsWith(LocalGroupPrefix), true, item, zone.NamingContext, roleAssignments);
                                        }
                                        else
                                        {
                                            // LoadAssignment returns null for old-schema
                                            // assignments and for ones with no member or no task,
                                            // and those are left out.
                                            var loadedAssignment = LoadAssignment(item);
                                            if (loadedAssignment != null)
                                                assignmentList.Add(loadedAssignment);
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // Any failure on one assignment is logged and that
                                        // assignment is dropped; the loop continues with the next
                                        // search result.
                                        Log.Verbose("Problem processing role assignment {0}: {1}", item.DN, exception);
                                    }
                                }
                            }
                            Log.Verbose("Processed {0} assignments", count);
                        }
                    });

                // Fetch the scopes of all of the assignments:
                var scopeDnMap = new Dictionary<DistinguishedName, List<Assignment>>();
                foreach (var assignment in assignmentList)
                {
                    var assignmentDn = assignment.Dn;
                    // Zone-level assignments sit three levels below CN=Authorization, so their
                    // great-grandparent DN starts with it, and they keep a null Scope. All others
                    // are grouped under their grandparent, which is the scope object.
                    if (assignmentDn.ParentDN.ParentDN.ParentDN.ToString().StartsWith("CN=Authorization"))
                    {
                        // This assignment is declared on a zone -- not a scope
                        continue;
                    }

                    // Assignments under the same scope share one map entry, so each scope is read
                    // once however many assignments it has. For example, two assignments under
                    // CN=s give one key, CN=s, with a list of two.
                    var scopeDn = assignmentDn.ParentDN.ParentDN;
                    List<Assignment> scopeAssignmentList;
                    if (!scopeDnMap.TryGetValue(scopeDn, out scopeAssignmentList))
                    {
                        scopeAssignmentList = new List<Assignment>();
                        scopeDnMap[scopeDn] = scopeAssignmentList;
                    }
                    scopeAssignmentList.Add(assignment);
                }

                Log.Verbose("Fetching {0} scopes", scopeDnMap.Keys.Count);
                if (scopeDnMap.Keys.Count > 0)
                {
                    // Scopes are read in batches from the zone's domain and converted with
                    // LoadScope. Each result is keyed by a requested scope DN, so it maps straight
                    // back to scopeDnMap.
                    var scopeResults = BatchDomainRequest(domainName, scopeDnMap.Keys, DnSearchFilter,
                                                          new[]
                                                          {
                                                              AttributeType.DisplayName,
                                                              AttributeType.MSDSAzScopeName,
                                                              AttributeType.MSDSApplicationData,
                                                              AttributeType.Description
                                                          }, LoadScope);

                    foreach (var scopeResult in scopeResults)
                    {
                        List<Assignment> scopeAssignmentList;
                        if (!scopeDnMap.TryGetValue(scopeResult.Key, out scopeAssignmentList))
                        {
                            Log.Verbose("Logic error.  Unable to find the assignments for scope {0}", scopeResult.Key);
                        }
                        else
                        {
                            foreach (var assignment in scopeAssignmentList)
                            {
                                // The Assignment objects in assignmentList are shared with this
                                // map and updated in place. That is how the scope reaches the
                                // CreateRoleAssignment loop below.
                                assignment.Scope = scopeResult.Value;
                            }
                        }
                    }
                }
                                                      }));

            // This loop runs after the directory callback has returned, so scopes are already set.
            // The assignee DN becomes the handle, with no SID and sidIsGroup false.
            foreach (var assignment in assignmentList)
            {
                RoleAssignment roleAssignment = CreateRoleAssignment(
            assignment.AssigneeDn.ToString(), null, false,  assignment);
                roleAssignments.Add(roleAssignment);
            }

            return roleAssignments;

        }

        /// <summary>
        /// Returns information about the assignees.
        /// </summary>
        /// <remarks>
        /// When an assignee does not exist as a local or Active Directory object, 
        /// this method will return a successful result with a null value if the 
        /// object is not present.
        /// </remarks>
        /// <param name="assigneeHandles">Assignee handles.</param>
        /// <param name="zoneHandle">A handle to the zone containing the objects being queried.</param>
        /// <returns>The assignee information for the handle specified.</returns>
        public IEnumerable<Result<string, Assignee>> GetAssignees(string zoneHandle, IEnumerable<string> assigneeHandles)
        {
            // Convert from handles to canonical names
            IEnumerable<DistinguishedName> assigneeDnList = assigneeHandles.Select(DistinguishedName.Get);
            // The handles are mapped lazily with Select. The batch helper counts the sequence and
            // then iterates it, so DistinguishedName.Get runs on each pass.
            DistinguishedName zoneDn = DistinguishedName.Get(zoneHandle);

            // Assume that all of the assignees are in the same domain as the current
            // zone, to simplify the search.
            string adDomainName = zoneDn.Domain;

            // Searches the forest of the zone's domain, asking only for DN, SID and object class.
            // Every requested handle gets a Result: a DN the search did not return carries the
            // search's exception, or 'Object not found' when the search itself succeeded.
            IEnumerable<Result<DistinguishedName, Assignee>> queryResults =
                BatchForestRequest(
                    adDomainName, 
                    assigneeDnList, 
                    DnSearchFilter,
                    new[] { AttributeType.DistinguishedName, AttributeType.ObjectSid, AttributeType.ObjectClass },
                    LoadAssignee);

            // WCF can't marshal SerializableSid so convert it into a handle now.
            List<Result<string, Assignee>> results = new List<Result<string, Assignee>>();
            foreach (var queryResult in queryResults)
            {
                results.Add(new Result<string, Assignee>() { Key = queryResult.Key.ToString(), Value = queryResult.Value, Exception = queryResult.Exception });
            }

            return results;
        }

        /// <summary>
        /// Lookup the role definition information for the handles given.
        /// </summary>
        /// <param name="roleHandles">Role handles.</param>
        /// <returns>Role definition information.</returns>
        public IEnumerable<Result<string, RoleDefinition>> GetRoleDefinitions(IEnumerable<string> roleHandles)
        {
            // Convert from handles to canonical names
            IEnumerable<DistinguishedName> roleDnList = roleHandles.Select(DistinguishedName.Get);

            // BatchRequest groups the DNs by their own domain, so role handles from several
            // domains can be passed together. LoadRoleDefinition needs the operations attribute to
            // build the role's right list.
            IEnumerable<Result<DistinguishedName, RoleDefinition>> queryResults =
                BatchRequest(
                roleDnList,
                DnSearchFilter,
                new[] { AttributeType.Description, AttributeType.MSDSApplicationData, AttributeType.MSDSOperationsForAzTask },
                LoadRoleDefinition);

            // WCF can't marshal DistinguishedName so convert it into a handle now.
            List<Result<string, RoleDefinition>> results = new List<Result<string, RoleDefinition>>();
            foreach (var queryResult in queryResults)
            {
                results.Add(new Result<string, RoleDefinition>() { Key = queryResult.Key.ToString(), Value = queryResult.Value, Exception = queryResult.Exception });
            }

            return results;
        }

        /// <summary>
        /// Resolve right definitions from a list of right handles.
        /// </summary>
        public IEnumerable<Result<string, Right>> GetRights(IEnumerable<string> rightHandles)
        {
            // Convert from handles to canonical names
            IEnumerable<DistinguishedName> rightDnList = rightHandles.Select(DistinguishedName.Get);

            // Rights are grouped by domain and loaded with LoadRight. A right that fails to parse
            // carries its exception in its Result without affecting the others.
            IEnumerable<Result<DistinguishedName, Right>> queryResults =
                BatchRequest(
                rightDnList,
                DnSearchFilter,
                new[] { AttributeType.Description, AttributeType.MSDSApplicationData },
                LoadRight);

            // WCF can't reliably marshal DistinguishedName, so convert it to a string handle.
            List<Result<string, Right>> results = new List<Result<string, Right>>();
            foreach (var queryResult in queryResults)
            {
                results.Add(new Result<string, Right>() { Key = queryResult.Key.ToString(), Value = queryResult.Value, Exception = queryResult.Exception });
            }

            // Runs after all rights are built, so token groups for the group SIDs of every
            // ElevatedSelfAccount are fetched in one batched pass, not once per right.
            UpdateTokenGroups(results);

            return results;
        }

        #region Private methods

        /// <summary>
        /// Expands each ElevatedSelfAccount's additional groups with those groups' token groups.
        /// Group SIDs from all successful rights are collected and deduplicated, then their token
        /// groups are loaded once. Each list is rebuilt as its own groups followed by their token
        /// groups, deduplicated by SID value. For example, [G1] where G1's token groups are [G2,
        /// G3] becomes [G1, G2, G3].
        /// </summary>
        private void UpdateTokenGroups(IList<Result<string, Right>> results)
        {
            //
            // Collect all token groups for all of the elevated self accounts
            //
            List<SerializableSid> groups = new List<SerializableSid>();
            foreach (var result in results)
            {
                if (result.Exception != null)
                {
                    continue;
                }
                else
                {
                    var elevatedAccount = result.Value.ElevatedAccount;
                    var elevatedSelfAccount = elevatedAccount as ElevatedSelfAccount;
                    if (elevatedSelfAccount != null && elevatedSelfAccount.AdditionalGroups != null)
                    {
                        groups.AddRange(elevatedSelfAccount.AdditionalGroups);
                    }
                }
            }

            // Get rid of the duplicates :
            groups = groups.GroupBy(sid => sid.Value).Select(g => g.First()).ToList();

            // With no group SIDs in any right, no directory search is made and the rights are
            // returned unchanged.
            if (groups.Count() > 0)
            {
                // Batch Load token groups
                var sidMap = BatchLoadTokenGroups(groups);

                // 
                // Loop over right list again and update sidResults
                //
                foreach (var result in results)
                {
                    if (result.Exception != null)
                    {
                        continue;
                    }
                    else
                    {
                        var elevatedAccount = result.Value.ElevatedAccount;
                        var elevatedSelfAccount = elevatedAccount as ElevatedSelfAccount;
                        if (elevatedSelfAccount != null && elevatedSelfAccount.AdditionalGroups != null)
                        {
                            if(elevatedSelfAccount != null && elevatedSelfAccount.AdditionalGroupList != null)
                            {
    
                            // Add token group using sidMap
                                bool added = false;
                                var groupSids = new List<SerializableSid>();
                                foreach (SerializableSid g in elevatedSelfAccount.AdditionalGroups)
                                {
                                    groupSids.Add(g);
                                    IEnumerable<SerializableSid> sl;
                                    // A group missing from sidMap adds nothing beyond itself. That
                                    // happens when no forest returned it or when it has no account
                                    // domain part.
                                    if (sidMap.TryGetValue(g, out sl))
                                    {
                                        if (null != sl && sl.Count() > 0)
                                        {
                                            groupSids.AddRange(sl);
                                            added = true;
                                        }
                                    }
                                }
                                // The list is replaced only when at least one token group was
                                // added. Accounts with no expansions keep their original list
                                // object.
                                if(added)
                                {
                                   groupSids = groupSids.GroupBy(sid => sid.Value).Select(g => g.First()).ToList();
                                   elevatedSelfAccount.AdditionalGroupList = groupSids;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the SIDs into chunks of AgentSettings.LdapBatchSize and merges every chunk's
        /// results into one dictionary. For example, with a batch size of 100 and 250 SIDs,
        /// LoadTokenGroups runs three times with 100, 100 and 50 SIDs.
        /// </summary>
        private IDictionary<SerializableSid, IEnumerable<SerializableSid>> BatchLoadTokenGroups(IEnumerable<SerializableSid> groupSids)
        {
            var results = new Dictionary<SerializableSid, IEnumerable<SerializableSid>>();

            int batchSize = AgentSettings.LdapBatchSize;

            if (groupSids.Count() <= batchSize)
            {
                LoadTokenGroups(groupSids, results);
            }
            else
            {
                var batch = new List<SerializableSid>();
                foreach (var sid in groupSids)
                {
                    batch.Add(sid);
                    if (batch.Count >= batchSize)
                    {
                        LoadTokenGroups(batch, results);
                        batch.Clear();
                    }
                }
                if (batch.Count > 0)
                {
                    LoadTokenGroups(batch, results);
                }
            }
            return results;
        }

        /// <summary>
        /// Searches each forest once with an OR of objectSid matches and records each found
        /// object's token groups. SIDs without an account domain part are left out of the filter,
        /// and a forest is skipped if none remain. A SID already in the dictionary is not
        /// overwritten, so the first forest that returns it wins. A forest's errors are logged and
        /// swallowed, so later forests still run.
        /// </summary>
        private void LoadTokenGroups(IEnumerable<SerializableSid> groupSids, IDictionary<SerializableSid, IEnumerable<SerializableSid>> tokenGroupResults)
        {
            BindingCache.ForeachForest((forestName, forest) =>
                                                    {
                                                        try
                                                        {
                                                            var filterList = new List<SearchFilter>();
                                                            foreach (SerializableSid groupSid in groupSids)
                                                            {
                                                                SerializableSid sid = groupSid;
                                                                if (sid.Value.AccountDomainSid != null)
                                                                {
                                                                    // The SID is matched in its binary form, because
                                                                    // objectSid equality filters compare the raw bytes.
                                                                    var sidBytes = new byte[sid.Value.BinaryLength];
                                                                    sid.Value.GetBinaryForm(sidBytes, 0);
                                                                    filterList.Add(SearchFilter.EqualityMatch(AttributeType.ObjectSid, sidBytes));
                                                                }
                                                            }

                                                            if (filterList.Count == 0)
                                                            {
                                                                return;
                                                            }

                                                            SearchFilter groupFilter = SearchFilter.Or(filterList.ToArray());

                                                            using (var searchResult = forest.Find(groupFilter, AttributeType.ObjectSid))
                                                            {
                                                                foreach (var item in searchResult)
                                                                {
                                                                    SerializableSid groupSid = new SerializableSid((SecurityIdentifier)item.Properties[AttributeType.ObjectSid]);
                                                                    // A SID already recorded from an earlier forest or
                                                                    // batch is ignored here. That keeps the later Add
                                                                    // from throwing on a duplicate key.
                                                                    if (groupSid != null && !tokenGroupResults.ContainsKey(groupSid))
                                                                    {
                                                                        var groupList = new List<SerializableSid>();
                                                                        try
                                                                        {
                                                                            // TokenGroups is read from the search result. A
                                                                            // ZalmevikException while reading it falls back to
                                                                            // the TokenGroupsNoGcAcceptable attribute.
                                                                            var tgsids = (SecurityIdentifier[])item.Properties[AttributeType.TokenGroups];
                                                                            if (tgsids != null && tgsids.Length > 0)
                                                                                groupList.AddRange(tgsids.Select(tokenGroupSid => new SerializableSid(tokenGroupSid)));

                                                                        }
                                                                        catch (ZalmevikException exception)
                                                                        {
                                                                            //
                                                                            // If there is an exception getting the tokenGroups attribute 
                                                                            // (i.e member of > 5,000) fall back to the token groups
                                                                            // constructed attribute
                                                                            //
                                                                            Log.Error("Failed to load token groups for {0} : {1}", groupSid, exception);

                                                                            var tgsids = (SecurityIdentifier[])item.Properties[AttributeType.TokenGroupsNoGcAcceptable];
                                                                            if (tgsids != null && tgsids.Length > 0)
                                                                                groupList.AddRange(tgsids.Select(tokenGroupSid => new SerializableSid(tokenGroupSid)));

                                                                        }

                                                                        // Make sure there are no duplicates
                                                                        groupList = groupList.GroupBy(sidKey => sidKey.Value).Select(g => g.First()).ToList();

                                                                        // Make sure there are no huge, imaginary SIDs in the results
                                                                        groupList = groupList.Where(s => s.Value.AccountDomainSid != null).ToList();

                                                                        // Each stored list has been deduplicated and cut
                                                                        // down to SIDs that have an account domain part.
                                                                        tokenGroupResults.Add(groupSid, groupList);
                                                                    }
                                                                }
                                                            }

                                                        }
                                                        catch (Exception exp)
                                                        {
                                                            Log.Error("Problem loading token groups in forest {0} : {1}", forest, exp);
                                                        }
                                                    });

        }

        /// <summary>
        /// Get the 'all users' role assignments for one of the 'everyone' SIDs.
        /// </summary>
        /// <param name="memberSid">The 'everyone' SID.</param>
        /// <returns>The role assignments found in the trusted domains.</returns>
        private RoleAssignmentList GetEveryoneRoleAssignments(SecurityIdentifier memberSid)
        {
            // Walks every trusted domain and appends that domain's allWindows or allAD assignments
            // to one list for the SID. A domain's error is logged and rethrown; if it propagates,
            // GetRoleAssignments stores it in that SID's Result.
            if (memberSid == null)
                throw new ArgumentNullException("memberSid");

            var roleAssignments = new RoleAssignmentList { Sid = memberSid };

            Log.Verbose("Getting 'all users' role assignments for {0}", memberSid);

            // look for 'all ad' role assignments
            BindingCache.ForeachTrustedDomain(domain =>
            {
                try
                {
                    LoadEveryoneAssignments(memberSid, domain, roleAssignments);
                }
                catch (Exception exception)
                {
                    Log.Verbose("Problem loading 'everyone' role assignments for domain {0}: {1}", domain, exception);
                    throw;
                }
            });

            return roleAssignments;
        }

        private RoleAssignmentList GetLocalRoleAssignments(SecurityIdentifier memberSid)
        {
            // Resolves the SID to its SAM account name and searches every trusted domain for
            // assignments named with that user part. Only the user part is used, so a local
            // account named backup matches both '$backup' and ':backup' in any domain.
            var roleAssignments = new RoleAssignmentList { Sid = memberSid };

            Log.Verbose("Getting local role assignments for {0}", memberSid);

            SamName accountName = memberSid.GetSamName();

            BindingCache.ForeachTrustedDomain(domain =>
            {
                try
                {
                    LoadLocalAssignments(memberSid, accountName.User, domain, roleAssignments);
                }
                catch (Exception exception)
                {
                    Log.Verbose("Problem loading local role assignments for domain {0}: {1}", domain, exception);
                    throw;
                }
            });

            return roleAssignments;
        }

        private void LoadEveryoneAssignments(SecurityIdentifier memberSid, ADDomain domain, RoleAssignmentList roleAssignments)
        {
            // Finds AzRole objects anywhere under the domain root whose display name matches the
            // SID's keyword. Each is recorded as a group, non-local assignment, and a failing item
            // is logged and skipped.
            Log.Verbose("Loading 'everyone' assignments for domain {0}", domain);

            // Any SID other than S-1-5-37-37 falls to the allAD branch, so callers must pass only
            // one of the two paired SIDs.
            SearchFilter filter = SearchFilter.And(
                SearchFilter.IsClass(ClassType.AzRole), 
                memberSid.Equals(new SecurityIdentifier("S-1-5-37-37"))?
                SearchFilter.EqualityMatch(AttributeType.DisplayName, AllWindowsKeyword) : 
                SearchFilter.EqualityMatch(AttributeType.DisplayName, AllAdKeyword));

            // The search starts at the domain root with subtree scope, so assignments in every
            // zone of that domain are found.
            using (var roleResults = domain.DirectoryObject.Find(
                SearchScope.Subtree,
                filter,
                true,
                AttributeType.Description,
                AttributeType.DisplayName,
                AttributeType.MSDSApplicationData,
                AttributeType.MSDSTasksForAzRole))
            {
                int count = 0;
                foreach (var item in roleResults)
                {
                    count++;
                    using (item)
                    {
                        try
                        {
                            AddRoleAssignment(
                                memberSid,
                                true, // sidIsGroup
                                false, // sidIsLocal
                                item,
                                domain,
                                roleAssignments
                                );
                        }
                        catch (Exception exception)
                        {
                            Log.Verbose("Problem processing 'everyone' role assignment: {0}", exception);
                        }
                    }
                }
                Log.Verbose("Processed {0} 'everyone' assignments", count);
            }
        }

        private void LoadLocalAssignments(SecurityIdentifier memberSid, string localUserOrGroup, ADDomain domain, RoleAssignmentList roleAssignments)
        {
            Log.Verbose("Loading assignments to local user or group '{0}'", localUserOrGroup);

            // Both prefixes are searched because the SID alone does not say whether the assignment
            // named a local user or a local group. SearchLocalAssignments decides from the display
            // name that matched.
            SearchFilter filter = SearchFilter.And(
                SearchFilter.IsClass(ClassType.AzRole),
                SearchFilter.Or(
                    SearchFilter.EqualityMatch(AttributeType.DisplayName, LocalUserPrefix + localUserOrGroup),
                    SearchFilter.EqualityMatch(AttributeType.DisplayName, LocalGroupPrefix + localUserOrGroup)
                    ));

            SearchLocalAssignments(memberSid, domain, filter, roleAssignments);
        }

        private void SearchLocalAssignments(SecurityIdentifier memberSid, ADDomain domain, SearchFilter assignmentFilter, RoleAssignmentList roleAssignments)
        {
            // Every matching AzRole becomes a local assignment. sidIsGroup comes from whether its
            // display name starts with ':', compared ignoring case. A failing item is logged and
            // skipped.
            using (var roleResults = domain.DirectoryObject.Find(
                SearchScope.Subtree,
                assignmentFilter,
                true,
                AttributeType.Description,
                AttributeType.DisplayName,
                AttributeType.MSDSApplicationData,
                AttributeType.MSDSTasksForAzRole))
            {
                int count = 0;
                foreach (var item in roleResults)
                {
                    count++;
                    using (item)
                    {
                        try
                        {
                            AddRoleAssignment(
                                memberSid,
                                AuthorizationStore.GetSingleValue(item, AttributeType.DisplayName).StartsWith(LocalGroupPrefix, StringComparison.OrdinalIgnoreCase), // sidIsGroup
                                true, // sidIsLocal
                                item,
                                domain,
                                roleAssignments
                                );
                        }
                        catch (Exception exception)
                        {
                            Log.Verbose("Problem processing local role assignment: {0}", exception);
                        }
                    }
                }
                Log.Verbose("Processed {0} local assignments", count);
            }
        }

        /// <summary>
        /// Resolves SIDs to assignments within one forest. First, an objectSid OR search maps each
        /// found object's DN to its SID and notes which objects are users. Next, each domain is
        /// searched for AzRole objects whose member is one of those DNs. Finally, scopes are loaded
        /// and each assignment becomes a RoleAssignment grouped by SID. SIDs absent from this
        /// forest have no entry.
        /// </summary>
        private Dictionary<SecurityIdentifier, RoleAssignmentList> LoadForestAssignments(ADForest forest, IEnumerable<SecurityIdentifier> sidList)
        {
            Log.Verbose("Getting assignments to {0} in forest {1}", new List<SecurityIdentifier>(sidList).ListToString(), forest);

            // Make one search to find all of them.
            var filters = new List<SearchFilter>();
            foreach (var sid in sidList)
            {
                var sidBytes = new byte[sid.BinaryLength];
                sid.GetBinaryForm(sidBytes, 0);
                filters.Add(SearchFilter.EqualityMatch(AttributeType.ObjectSid, sidBytes));
            }

            // An empty SID list would produce an empty OR filter, so it is rejected.
            // GetRoleAssignments calls this only with at least one SID.
            if (filters.Count == 0)
                throw new ArgumentException("SID list may not be empty", "sidList");

            var filter = SearchFilter.Or(filters.ToArray());
            var dnMap = new Dictionary<DistinguishedName, SecurityIdentifier>();

            // Maintain a set of 'user' sids, so that we can handle group membership in the callback
            var userSids = new HashSet<SecurityIdentifier>();

            using (var results = forest.Find(filter, true, AttributeType.ObjectSid, AttributeType.ObjectClass))
            {
                foreach (var result in results)
                {
                    Log.Verbose("Found in forest {0}: {1}", forest, result.DN);
                    var sid = (SecurityIdentifier)result.Properties[AttributeType.ObjectSid];
                    dnMap[result.DN] = sid;
                    // Anything not of class User, such as a group, is later marked sidIsGroup.
                    if (result.ClassType == ClassType.User)
                        userSids.Add(sid);
                }
            }

            var sidResults = new Dictionary<SecurityIdentifier, RoleAssignmentList>();

            // When no SID is found in this forest, no domain is searched and an empty dictionary
            // is returned. This also keeps BatchAssignmentRequest from receiving an empty list.
            if (dnMap.Count > 0)
            {
                BindingCache.ForeachDomain(forest, domain =>
                {
                    // Failures here do not throw. LoadAssignmentObjects logs and drops assignments
                    // that fail to load and swallows a failed search, so a domain with a problem
                    // simply contributes fewer assignments. Null values come from LoadAssignment
                    // skipping old-schema or incomplete assignments.
                    var assignmentList = BatchAssignmentRequest(
                        domain.DirectoryObject,
                        new List<DistinguishedName>(dnMap.Keys),
                        AssignmentSearchFilter,
                        new[]
                        {
                            AttributeType.MSDSMembersForAzRole,
                            AttributeType.Description,
                            AttributeType.MSDSApplicationData,
                            AttributeType.MSDSTasksForAzRole
                        },
                        LoadAssignment);

                    // Fetch the scopes of all of the assignments:
                    HashSet<DistinguishedName> scopeDnSet = new HashSet<DistinguishedName>();
                    Dictionary<DistinguishedName, List<Assignment>> scopeDnMap = new Dictionary<DistinguishedName, List<Assignment>>();
                    foreach (var result in assignmentList)
                    {
                        var assignment = result.Value;
                        if (assignment == null)
                            continue;

                        var assignmentDn = result.Key;
                        // Same zone-versus-scope test as in GetAllAssignments, here compared
                        // ignoring case. A scoped assignment's grandparent is its scope.
                        if (assignmentDn.ParentDN.ParentDN.ParentDN.ToString().StartsWith("CN=Authorization", StringComparison.OrdinalIgnoreCase))
                        {
                            // This assignment is declared on a zone -- not a scope
                            continue;
                        }

                        var scopeDn = assignmentDn.ParentDN.ParentDN;
                        scopeDnSet.Add(scopeDn);
                        List<Assignment> scopeAssignmentList;
                        if (!scopeDnMap.TryGetValue(scopeDn, out scopeAssignmentList))
                        {
                            scopeAssignmentList = new List<Assignment>();
                            scopeDnMap[scopeDn] = scopeAssignmentList;
                        }
                        scopeAssignmentList.Add(assignment);
                    }

                    Log.Verbose("Fetching {0} scopes", scopeDnSet.Count);
                    if (scopeDnSet.Count > 0)
                    {
                        // Scopes are read from the domain being walked, named by that domain's
                        // text form.
                        var scopeResults = BatchDomainRequest(domain.ToString(), scopeDnSet, DnSearchFilter,
                                                                      new[]
                                                                      {
                                                                          AttributeType.DisplayName,
                                                                          AttributeType.MSDSAzScopeName,
                                                                          AttributeType.MSDSApplicationData,
                                                                          AttributeType.Description
                                                                      }, LoadScope);

                        foreach (var scopeResult in scopeResults)
                        {
                            var scopeDn = scopeResult.Key;
                            var scope = scopeResult.Value;

                            List<Assignment> scopeAssignmentList;
                            if (!scopeDnMap.TryGetValue(scopeDn, out scopeAssignmentList))
                            {
                                Log.Verbose("Logic error.  Unable to find assignments for scope {0}", scopeDn);
                            }
                            else
                            {
                                foreach (var assignment in scopeAssignmentList)
                                {
                                    assignment.Scope = scope;
                                }
                            }
                        }
                    }

                    foreach (var result in assignmentList)
                    {
                        var assignment = result.Value;
                        if (assignment == null)
                            continue;

                        SecurityIdentifier memberSid;
                        // The member DN read from the assignment must equal a DN found by the SID
                        // search. An assignment whose member is some other DN is logged and
                        // skipped.
                        if (!dnMap.TryGetValue(assignment.AssigneeDn, out memberSid))
                        {
                            Log.Verbose("Logic error -- missing SID for {0}", assignment);
                            continue;
                        }

                        // sidIsGroup is true for every object whose class was not User in the SID
                        // search.
                        var roleAssignment = CreateRoleAssignment(
                            assignment.AssigneeDn.ToString(),
                            memberSid,
                            !userSids.Contains(memberSid),
                            assignment);

                        RoleAssignmentList roleAssignmentList;
                        if (!sidResults.TryGetValue(memberSid, out roleAssignmentList))
                        {
                            roleAssignmentList = new RoleAssignmentList { Sid = roleAssignment.Sid };
                            sidResults[memberSid] = roleAssignmentList;
                        }

                        roleAssignmentList.Add(roleAssignment);
                    }
                });
            }

            return sidResults;
        }

        /// <summary>
        /// Builds the agent-side assignment from a preloaded Assignment. A null Scope gives a
        /// ZoneRoleAssignment; a ComputerRoleScope or ComputerScope scope gives the matching type.
        /// Every branch sets SidIsLocal false, and any other scope type throws. The RoleReference
        /// is parsed from the role DN's text.
        /// </summary>
        private RoleAssignment CreateRoleAssignment(string assigneeHandle, SecurityIdentifier sid, bool sidIsGroup, Assignment assignment)
        {
            RoleAssignment roleAssignment;

            var roleReference = GetRoleReference(assignment.RoleDn);

            if(assignment.Scope == null)
            {
                // Zone-level assignments sit three levels below CN=Authorization, so four levels
                // up is the zone object. For example, from CN=r,CN=a,CN=b,CN=Authorization,CN=Z,…
                // the zone is CN=Z,….
                DistinguishedName zoneDn = assignment.Dn.ParentDN.ParentDN.ParentDN.ParentDN;

                roleAssignment = new ZoneRoleAssignment()
                {
                    AssigneeHandle = assigneeHandle,
                    ZoneHandle = zoneDn.ToString(),
                    Sid = sid,
                    SidIsGroup = sidIsGroup,
                    SidIsLocal = false,
                    StartTime = assignment.StartTime,
                    EndTime = assignment.EndTime,
                    RoleReference = roleReference,
                    RoleHandle = assignment.RoleDn.ToString(),
                    CanonicalName = GetCanonicalName(assignment.Dn),
                    ZoneCanonicalName = GetCanonicalName(zoneDn),
                };
            }
            else
            {
                // The scope is two levels above the assignment and the zone is three above the
                // scope, hence five parents.
                DistinguishedName zoneDn = assignment.Dn.ParentDN.ParentDN.ParentDN.ParentDN.ParentDN;

                switch(assignment.Scope.ScopeType)
                {
                    case ComputerRoleScope:
                        roleAssignment = new ComputerRoleRoleAssignment()
                        {
                            AssigneeHandle = assigneeHandle,
                            ZoneHandle = zoneDn.ToString(),
                            Sid = sid,
                            SidIsGroup = sidIsGroup,
                            SidIsLocal = false,
                            StartTime = assignment.StartTime,
                            EndTime = assignment.EndTime,
                            RoleReference = roleReference,
                            ComputerRoleName = assignment.Scope.ComputerRoleName,
                            Description = assignment.Scope.Description,
                            GroupUpn = assignment.Scope.GroupUpn,
                            RoleHandle = assignment.RoleDn.ToString(),
                            CanonicalName = GetCanonicalName(assignment.Dn),
                            ZoneCanonicalName = GetCanonicalName(zoneDn),
                        };
                        break;

                    case ComputerScope:
                        roleAssignment = new ComputerRoleAssignment()
                        {
                            AssigneeHandle = assigneeHandle,
                            ZoneHandle = zoneDn.ToString(),
                            Sid = sid,
                            SidIsGroup = sidIsGroup,
                            SidIsLocal = false,
                            StartTime = assignment.StartTime,
                            EndTime = assignment.EndTime,
                            RoleReference = roleReference,
                            DnsName = assignment.Scope.DnsName,
                            RoleHandle = assignment.RoleDn.ToString(),
                            CanonicalName = GetCanonicalName(assignment.Dn),
                            ZoneCanonicalName = GetCanonicalName(zoneDn),
                        };
                        break;

                    default:
                        throw new Exception("Unexpected scope type");
                }

            }

            Log.Verbose("Created role assignment {0}", roleAssignment);
            return roleAssignment;
        }

        /// <summary>
        /// Add a role assignment found in the assignments node by searching the assigneeList.
        /// </summary>
        /// <param name="domain">The domain containing the role assignment.</param>
        private static void AddRoleAssignment(SecurityIdentifier memberSid, bool sidIsGroup, bool sidIsLocal, 
            DirectoryObject assignment,
            ADDomain domain, RoleAssignmentList roleAssignments)
        {
            // Turns one AzRole search result into a RoleAssignment for a SID the caller already
            // knows, and appends it. Old-schema assignments are skipped and a missing role
            // reference throws. The zone-or-scope choice comes from the assignment's DN, and the
            // scope object is bound directly when needed. AssigneeHandle is left null on every
            // branch.
            DistinguishedName assignmentDn;
            string assignmentCanonicalName;
            DateTime? startTime, endTime;
            string roleDefinitionHandle;
            DistinguishedName roleDefinitionDn;
            RoleReference roleReference;
            DistinguishedName contextDn;
            RoleAssignment roleAssignment;

            string description = AuthorizationStore.GetSingleValue(assignment, AttributeType.Description);
            // Assignments whose description starts with the old AzMan text, compared ignoring
            // case, are left out without error.
            if (description != null && description.StartsWith(OldAssignmentDescription, StringComparison.OrdinalIgnoreCase))
            {
                Log.Verbose("Skipping assignment {0} because it belong to an old schema", assignment.DN);
                return;
            }

            assignmentDn = assignment.DN;
            assignmentCanonicalName = GetCanonicalName(assignmentDn);

            startTime = AuthorizationStore.GetDateTime(assignment, AttributeType.MSDSApplicationData, StartTimeKeyword);
            endTime = AuthorizationStore.GetDateTime(assignment, AttributeType.MSDSApplicationData, EndTimeKeyword);

            roleDefinitionHandle = AuthorizationStore.GetSingleValue(assignment, AttributeType.MSDSTasksForAzRole);
            if (string.IsNullOrEmpty(roleDefinitionHandle))
            {
                throw new Exception(SafeFormat.Format(
                    "Role assignment at {0} is missing a role definition reference",
                    assignment.DN));
            }

            roleDefinitionDn = DistinguishedName.Get(roleDefinitionHandle);

            roleReference = GetRoleReference(roleDefinitionDn);

            // The context is the assignment's grandparent. It is either a child of the
            // Authorization container, for zone-level assignments, or a scope object.
            contextDn = assignment.DN.ParentDN.ParentDN;
            roleAssignment = null;

            // Compares the last segment of the parent's canonical name, ignoring case. For
            // example, a context whose parent has the canonical name ex.com/Zones/Z1/Authorization
            // is zone-level, and its zone is two levels further up.
            if (string.Equals(LeafName(contextDn.ParentDN), AuthorizationNode, StringComparison.OrdinalIgnoreCase))
            {
                // This is a Zone-level role assignment
                var zoneDn = contextDn.ParentDN.ParentDN;
                var zoneCanonicalName = GetCanonicalName(zoneDn);

                roleAssignment = new ZoneRoleAssignment()
                {
                    AssigneeHandle = null, // no handle yet
                    ZoneHandle = zoneDn.ToString(),
                    Sid = memberSid,
                    SidIsGroup = sidIsGroup,
                    SidIsLocal = sidIsLocal,
                    StartTime = startTime,
                    EndTime = endTime,
                    RoleReference = roleReference,
                    RoleHandle = roleDefinitionDn.ToString(),
                    CanonicalName = assignmentCanonicalName,
                    ZoneCanonicalName = zoneCanonicalName,
                };
            }
            else
            {
                // We'll have to load the scope
                DistinguishedName zoneDn = contextDn.ParentDN.ParentDN.ParentDN;
                string zoneCanonicalName = GetCanonicalName(zoneDn);

                // The scope is bound through the same domain object the caller passed, and only
                // the attributes LoadScope also reads are requested.
                domain.UsingDirectoryObject(
                    contextDn,
                    new[]
                    {
                     AttributeType.DisplayName,
                     AttributeType.MSDSAzScopeName,
                     AttributeType.MSDSApplicationData,
                     AttributeType.Description,
                    },
                    context =>
                    {
                        // A missing scope leaves roleAssignment null, so nothing is added and no
                        // error is raised.
                        if (context == null)
                        {
                            // Scope probably removed
                            Log.Verbose("Unable to find {0}", contextDn);

                            // Skip the rest
                            roleAssignment = null;
                            return;
                        }

                        var scopeType = AuthorizationStore.GetSingleValue(context, AttributeType.DisplayName);

                        switch(scopeType)
                        {
                            case ComputerRoleScope:
                            {
                                var computerRoleName = AuthorizationStore.GetSingleValue(context, AttributeType.MSDSAzScopeName);
                                var groupUpn = AuthorizationStore.GetKeywordLineValue(context, AttributeType.MSDSApplicationData, GroupKeyword);
                                var scopeDescription = AuthorizationStore.GetSingleValue(context, AttributeType.Description);
                                roleAssignment = new ComputerRoleRoleAssignment()
                                {
                                    AssigneeHandle = null, // no handle yet
                                    ZoneHandle = zoneDn.ToString(),
                                    Sid = memberSid,
                                    SidIsGroup = sidIsGroup,
                                    SidIsLocal = sidIsLocal,
                                    StartTime = startTime,
                                    EndTime = endTime,
                                    RoleReference = roleReference,
                                    ComputerRoleName = computerRoleName,
                                    Description = scopeDescription,
                                    GroupUpn = groupUpn,
                                    RoleHandle = roleDefinitionDn.ToString(),
                                    CanonicalName = assignmentCanonicalName,
                                    ZoneCanonicalName = zoneCanonicalName,
                                };
                                break;
                            }

                            case ComputerScope:
                            {
                                // The DNS name is lowercased here and in LoadScope, so a computer
                                // scope's DnsName is only ever lowercase when present.
                                string dnsName = AuthorizationStore.GetSingleValue(context, AttributeType.MSDSAzScopeName);
                                {
                                    if (dnsName != null)
                                        dnsName = dnsName.ToLower();
                                }
                                roleAssignment = new ComputerRoleAssignment()
                                {
                                    AssigneeHandle = null, // no handle yet
                                        ZoneHandle = zoneDn.ToString(),
                                        Sid = memberSid,
                                        SidIsGroup = sidIsGroup,
                                        SidIsLocal = sidIsLocal,
                                        StartTime = startTime,
                                        EndTime = endTime,
                                        RoleReference = roleReference,
                                        DnsName = dnsName,
                                        RoleHandle = roleDefinitionDn.ToString(),
                                        CanonicalName = assignmentCanonicalName,
                                        ZoneCanonicalName = zoneCanonicalName,
                                    };
                                break;
                            }

                            default:
                                throw new Exception("Unexpected scope type");
                        }
                    });
            }

            if (roleAssignment != null)
            {
                Log.Verbose("Adding role assignment {0}", roleAssignment);
                roleAssignments.Add(roleAssignment);
            }
        }

        /// <summary>
        /// Perform an LDAP lookup on directory entries given their distinguished names, batching if necessary.
        /// </summary>
        /// <typeparam name="TValue">The type of object loaded from the result of the search.</typeparam>
        /// <param name="dnList">The list of DNs to query.</param>
        /// <param name="createFilter">A function to convert the dn list into an LDAP SearchFilter object.</param>
        /// <param name="attributes">The attribute types to load into the object list instance.</param>
        /// <param name="loadObject">A function to convert the LDAP search result into a TValue instance.</param>
        /// <returns>Any TValue instances found for the DNs given</returns>
        private IEnumerable<Result<DistinguishedName, TValue>> BatchRequest<TValue>(IEnumerable<DistinguishedName> dnList,
                                                                                    Func<IEnumerable<DistinguishedName>, SearchFilter>createFilter, 
                                                                                    AttributeType[] attributes,
                                                                                    Func<DirectoryObject, TValue>loadObject)
        {
            // Break the dnList into blocks based on domain
            var blockList = new Dictionary<string, List<DistinguishedName>>();
            // Groups the DNs by their Domain so each domain gets its own batched search. For
            // example, three role DNs in one domain and one in another give two BatchDomainRequest
            // calls, whose results are appended one domain after the other.
            foreach (var dn in dnList)
            {
                List<DistinguishedName> blockDnList;
                if (!blockList.TryGetValue(dn.Domain, out blockDnList))
                {
                    blockDnList = new List<DistinguishedName>();
                    blockList[dn.Domain] = blockDnList;
                }
                blockDnList.Add(dn);
            }
            // Search in each domain
            List<Result<DistinguishedName, TValue>> results = new List<Result<DistinguishedName, TValue>>();
            foreach (var entry in blockList)
            {
                var domainName = entry.Key;
                var list = entry.Value;
                var res = BatchDomainRequest(domainName, list, createFilter, attributes, loadObject);
                results.AddRange(res);
            }
            return results;
        }
        /// <summary>
        /// Perform a domain-specific LDAP lookup on directory entries given their distinguished names, batching if necessary.
        /// </summary>
        /// <typeparam name="TValue">The type of object loaded from the result of the search.</typeparam>
        /// <param name="dnList">The list of DNs to query.</param>
        /// <param name="createFilter">A function to convert the dn list into an LDAP SearchFilter object.</param>
        /// <param name="attributes">The attribute types to load into the object list instance.</param>
        /// <param name="loadObject">A function to convert the LDAP search result into a TValue instance.</param>
        /// <returns>Any TValue instances found for the DNs given</returns>
        private IEnumerable<Result<DistinguishedName, TValue>> BatchDomainRequest<TValue>(string domainName, IEnumerable<DistinguishedName> dnList,
                                                                                   Func<IEnumerable<DistinguishedName>, SearchFilter>createFilter, 
                                                                                   AttributeType[] attributes,
                                                                                   Func<DirectoryObject, TValue>loadObject)
        {
            // Runs LoadDomainObjects on slices of at most AgentSettings.LdapBatchSize DNs, all
            // collecting into one list, which keeps each OR filter bounded. The sequence is
            // counted once and enumerated again, so a lazy input is evaluated twice.
            List<Result<DistinguishedName, TValue>> results = new List<Result<DistinguishedName, TValue>>();

            int batchSize = AgentSettings.LdapBatchSize;

            if(dnList.Count() <= batchSize)
            {
                LoadDomainObjects(domainName, dnList, createFilter, attributes, loadObject, results);
            }
            else
            {
                var batch = new List<DistinguishedName>();
                foreach (var dn in dnList)
                {
                    batch.Add(dn);
                    if (batch.Count >= batchSize)
                    {
                        LoadDomainObjects(domainName, batch, createFilter, attributes, loadObject, results);
                        batch.Clear();
                    }
                }
                if(batch.Count > 0)
                {
                    LoadDomainObjects(domainName, batch, createFilter, attributes, loadObject, results);
                }
            }
            return results;
        }

        /// <summary>
        /// Perform a forest LDAP lookup on directory entries given their distinguished names, batching if necessary.
        /// </summary>
        /// <typeparam name="TValue">The type of object loaded from the result of the search.</typeparam>
        /// <param name="dnList">The list of DNs to query.</param>
        /// <param name="createFilter">A function to convert the dn list into an LDAP SearchFilter object.</param>
        /// <param name="attributes">The attribute types to load into the object list instance.</param>
        /// <param name="loadObject">A function to convert the LDAP search result into a TValue instance.</param>
        /// <returns>Any TValue instances found for the DNs given</returns>
        private IEnumerable<Result<DistinguishedName, TValue>> BatchForestRequest<TValue>(string forestDomainName, IEnumerable<DistinguishedName> dnList,
                                                                                          Func<IEnumerable<DistinguishedName>, SearchFilter> createFilter,
                                                                                          AttributeType[] attributes,
                                                                                          Func<DirectoryObject, TValue> loadObject)
        {
            // Same slicing as BatchDomainRequest, but each slice is searched across the forest
            // named by forestDomainName through LoadForestObjects.
            List<Result<DistinguishedName, TValue>> results = new List<Result<DistinguishedName, TValue>>();

            int batchSize = AgentSettings.LdapBatchSize;

            if (dnList.Count() <= batchSize)
            {
                LoadForestObjects(forestDomainName, dnList, createFilter, attributes, loadObject, results);
            }
            else
            {
                var batch = new List<DistinguishedName>();
                foreach (var dn in dnList)
                {
                    batch.Add(dn);
                    if (batch.Count >= batchSize)
                    {
                        LoadForestObjects(forestDomainName, batch, createFilter, attributes, loadObject, results);
                        batch.Clear();
                    }
                }
                if (batch.Count > 0)
                {
                    LoadForestObjects(forestDomainName, batch, createFilter, attributes, loadObject, results);
                }
            }
            return results;
        }

        /// <summary>
        /// Searches one domain and returns exactly one Result per requested DN, in request order. A
        /// found object gets the loader's value or the loader's exception. A DN the search did not
        /// return gets the search's own exception, or 'Object not found'. Objects the filter
        /// matched but no one requested are dropped, and a DN requested twice gets two entries.
        /// </summary>
        private void LoadDomainObjects<TValue>(
            string domainName,
            IEnumerable<DistinguishedName> dnList,
            Func<IEnumerable<DistinguishedName>, SearchFilter> createFilter,
            AttributeType[] attributes,
            Func<DirectoryObject, TValue> loadObject,
            List<Result<DistinguishedName,TValue>> results
            )
        {
            // The filter is built outside the try, so DnSearchFilter's exception for an empty list
            // reaches the caller rather than becoming per-DN results.
            var filter = createFilter(dnList);
            var searchResults = new Dictionary<DistinguishedName, Result<DistinguishedName, TValue>>();

            Exception exception = null;
            try
            {
                BindingCache.UsingDomain(domainName, domain =>
                                                      {
                                                          Log.Verbose("LDAP Search domain {0}: {1}", domainName, filter);

                                                          using (var searchResult = domain.DirectoryObject.Find(SearchScope.Subtree, filter, true, attributes))
                                                          {
                                                              int count = 0;
                                                              foreach (var item in searchResult)
                                                              {
                                                                  count++;
                                                                  var result = new Result<DistinguishedName, TValue>();
                                                                  result.Key = item.DN;
                                                                  try
                                                                  {
                                                                      result.Value = loadObject(item);
                                                                  }
                                                                  catch (Exception exp)
                                                                  {
                                                                      result.Exception = exp;
                                                                  }
                                                                  // Keyed by the DN the directory returned. Matching
                                                                  // in the loop below depends on that DN being equal
                                                                  // to the requested one.
                                                                  searchResults[result.Key] = result;
                                                              }
                                                              Log.Verbose("Loaded {0} domain objects", count);
                                                          }
                                                      });
            }
            catch (Exception exp)
            {
                exception = exp;
            }

            foreach (var dn in dnList)
            {
                Result<DistinguishedName, TValue> result;
                if (searchResults.TryGetValue(dn, out result))
                {
                    results.Add(result);
                }
                else
                {
                    results.Add(new Result<DistinguishedName,TValue>() { Key = dn, Exception = exception ?? new Exception("Object not found") });
                }
            }
        }

        /// <summary>
        /// Forest-wide twin of LoadDomainObjects, with the same one-Result-per-DN rule. The search
        /// goes through BindingCache.UsingForest and spans the forest instead of one domain
        /// subtree.
        /// </summary>
        private void LoadForestObjects<TValue>(
            string forestDomainName,
            IEnumerable<DistinguishedName> dnList,
            Func<IEnumerable<DistinguishedName>, SearchFilter> createFilter,
            AttributeType[] attributes,
            Func<DirectoryObject, TValue> loadObject,
            List<Result<DistinguishedName, TValue>> results
            )
        {
            var filter = createFilter(dnList);
            var searchResults = new Dictionary<DistinguishedName, Result<DistinguishedName, TValue>>();

            Exception exception = null;
            try
            {
                BindingCache.UsingForest(forestDomainName, (forestName, adForest) =>
                {
                    Log.Verbose("Search forest {0}: {1}", forestName, filter);

                    using (var searchResult = adForest.Find(filter, true, attributes))
                    {
                        int count = 0;
                        foreach (var item in searchResult)
                        {
                            count++;
                            var result = new Result<DistinguishedName, TValue>();
                            result.Key = item.DN;
                            try
                            {
                                result.Value = loadObject(item);
                            }
                            catch (Exception exp)
                            {
                                result.Exception = exp;
                            }
                            searchResults[result.Key] = result;
                        }
                        Log.Verbose("Loaded {0} forest objects", count);
                    }
                });

            }
            catch (Exception exp)
            {
                exception = exp;
            }

            foreach (var dn in dnList)
            {
                Result<DistinguishedName, TValue> result;
                if (searchResults.TryGetValue(dn, out result))
                {
                    results.Add(result);
                }
                else
                {
                    results.Add(new Result<DistinguishedName, TValue>() { Key = dn, Exception = exception ?? new Exception("Object not found") });
                }
            }
        }

        /// <summary>
        /// Perform an LDAP lookup on assignments given their distinguished names, batching if necessary.
        /// </summary>
        /// <typeparam name="TValue">The type of object loaded from the result of the search.</typeparam>
        /// <param name="dnList">The list of DNs to query.</param>
        /// <param name="createFilter">A function to convert the dn list into an LDAP SearchFilter object.</param>
        /// <param name="attributes">The attribute types to load into the object list instance.</param>
        /// <param name="loadObject">A function to convert the LDAP search result into a TValue instance.</param>
        /// <returns>Any TValue instances found for the DNs given</returns>
        private IEnumerable<Result<DistinguishedName, TValue>> BatchAssignmentRequest<TValue>(DirectoryObject searchRoot, IEnumerable<DistinguishedName> dnList,
                                                                                              Func<IEnumerable<DistinguishedName>, SearchFilter> createFilter,
                                                                                              AttributeType[] attributes,
                                                                                              Func<DirectoryObject, TValue> loadObject)
        {
            // Unlike the other batch helpers, this one rejects an empty list up front and searches
            // below a given root object instead of naming a domain. For example, 230 member DNs
            // with a batch size of 100 run searches for 100, 100 and 30.
            int count = dnList.Count();
            if (count == 0)
                throw new ArgumentException("DN list may not be empty", "dnList");

            List<Result<DistinguishedName, TValue>> results = new List<Result<DistinguishedName, TValue>>();

            int batchSize = AgentSettings.LdapBatchSize;

            if (count <= batchSize)
            {
                LoadAssignmentObjects(searchRoot, dnList, createFilter, attributes, loadObject, results);
            }
            else
            {
                var batch = new List<DistinguishedName>();
                foreach (var dn in dnList)
                {
                    batch.Add(dn);
                    if (batch.Count >= batchSize)
                    {
                        LoadAssignmentObjects(searchRoot, batch, createFilter, attributes, loadObject, results);
                        batch.Clear();
                    }
                }
                if (batch.Count > 0)
                {
                    LoadAssignmentObjects(searchRoot, batch, createFilter, attributes, loadObject, results);
                }
            }
            return results;
        }

        /// <summary>
        /// Collects only what loads. Results are keyed by each found assignment's own DN, not by
        /// the requested member DNs. An assignment whose loader throws is logged and left out, and
        /// a failed search is logged and adds nothing. A loader that returns null still adds an
        /// entry with a null value, which callers skip.
        /// </summary>
        private void LoadAssignmentObjects<TValue>(
            DirectoryObject searchRoot,
            IEnumerable<DistinguishedName> dnList,
            Func<IEnumerable<DistinguishedName>, SearchFilter> createFilter,
            AttributeType[] attributes,
            Func<DirectoryObject, TValue> loadObject,
            List<Result<DistinguishedName, TValue>> results
            )
        {
            var filter = createFilter(dnList);
            try
            {
                Log.Verbose("LDAP Search {0}: {1}", searchRoot.DN, filter);

                using (var searchResult = searchRoot.Find(SearchScope.Subtree, filter, true, attributes))
                {
                    int count = 0;
                    foreach (var item in searchResult)
                    {
                        count++;
                        var result = new Result<DistinguishedName, TValue>();
                        result.Key = item.DN;
                        try
                        {
                            result.Value = loadObject(item);
                            results.Add(result);
                        }
                        catch (Exception exp)
                        {
                            Log.Verbose("Assignment not loaded {0}: {1}", item.DN, exp);
                        }
                    }
                    Log.Verbose("Loaded {0} assignments", count);
                }
            }
            catch(Exception exp)
            {
                Log.Verbose("Problem performing batch search of assignments: {0}", exp);
            }
        }

        /// <summary>
        /// Builds an OR of distinguishedName equality matches, one per DN, so the filter matches
        /// any requested object. An empty list throws.
        /// </summary>
        private static SearchFilter DnSearchFilter(IEnumerable<DistinguishedName> dnList)
        {
            var filterList = dnList.Select(dn => SearchFilter.EqualityMatch(AttributeType.DistinguishedName, dn.ToString())).ToArray();
            if (filterList.Length == 0)
                throw new ArgumentException("DN list may not be empty", "dnList");
            return SearchFilter.Or(filterList);
        }

        /// <summary>
        /// Matches AzRole objects whose member attribute equals any of the given DNs. Each assignee
        /// DN adds one clause, and an empty list throws.
        /// </summary>
        private static SearchFilter AssignmentSearchFilter(IEnumerable<DistinguishedName> dnList)
        {
            var filterList = dnList.Select(dn => SearchFilter.EqualityMatch(AttributeType.MSDSMembersForAzRole, dn.ToString())).ToArray();
            if (filterList.Length == 0)
                throw new ArgumentException("DN list may not be empty", "dnList");

            return SearchFilter.And(SearchFilter.IsClass(ClassType.AzRole), SearchFilter.Or(filterList));
        }

        /// <summary>
        /// Reads one AzRole object into an Assignment. It takes a single member DN as the assignee,
        /// a single task DN as the role, and optional start and end times. It returns null instead
        /// of throwing for old-schema assignments and for ones with no member or no task. Scope is
        /// left for the caller to fill.
        /// </summary>
        private Assignment LoadAssignment(DirectoryObject assignment)
        {
            Log.Verbose("Loading assignment {0}", assignment.DN);

            string description = AuthorizationStore.GetSingleValue(assignment, AttributeType.Description);
            if (description != null && description.StartsWith(OldAssignmentDescription, StringComparison.OrdinalIgnoreCase))
            {
                Log.Verbose("Skipping assignment {0} because it belong to an old schema", assignment.DN);
                return null;
            }

            var assigneeReference = AuthorizationStore.GetSingleValue(assignment, AttributeType.MSDSMembersForAzRole);
            if (string.IsNullOrEmpty(assigneeReference))
            {
                Log.Verbose("Skipping assignment {0} because it is missing an assignee", assignment.DN);
                return null;
            }

            var assigneeDn = DistinguishedName.Get(assigneeReference);

            var roleReference = AuthorizationStore.GetSingleValue(assignment, AttributeType.MSDSTasksForAzRole);
            if (string.IsNullOrEmpty(roleReference))
            {
                Log.Verbose("Skipping assignment {0} because it is missing a role", assignment.DN);
                return null;
            }

            var roleDn = DistinguishedName.Get(roleReference);

            var startTime = AuthorizationStore.GetDateTime(assignment, AttributeType.MSDSApplicationData, StartTimeKeyword);
            var endTime = AuthorizationStore.GetDateTime(assignment, AttributeType.MSDSApplicationData, EndTimeKeyword);

            var roleAssignment = new Assignment()
            {
                Dn = assignment.DN,
                AssigneeDn = assigneeDn,
                RoleDn = roleDn,
                StartTime = startTime,
                EndTime = endTime
            };

            return roleAssignment;
        }

        private Assignee LoadAssignee(DirectoryObject assignee)
        {
            // The handle returned is the DN the directory reported. IsGroup is true for any class
            // other than User.
            var sid = (SecurityIdentifier)assignee.Properties[AttributeType.ObjectSid];

            var entry = new Assignee()
            {
                AssigneeHandle = assignee.DN.ToString(),
                Sid = sid,
                IsGroup = (assignee.ClassType != ClassType.User)
            };

            return entry;
        }

        private Scope LoadScope(DirectoryObject scope)
        {
            // The scope's display name selects which attributes are read. An unknown name throws,
            // and the batch helpers record that as the scope's Result exception.
            var scopeType = AuthorizationStore.GetSingleValue(scope, AttributeType.DisplayName);

            string computerRoleName = null;
            string upn = null;
            string description = null;
            string dnsName = null;

            switch(scopeType)
            {
                case ComputerRoleScope:
                    computerRoleName = AuthorizationStore.GetSingleValue(scope, AttributeType.MSDSAzScopeName);
                    upn = AuthorizationStore.GetKeywordLineValue(scope, AttributeType.MSDSApplicationData, GroupKeyword);
                    description = AuthorizationStore.GetSingleValue(scope, AttributeType.Description);
                    break;
                case ComputerScope:
                    dnsName = AuthorizationStore.GetSingleValue(scope, AttributeType.MSDSAzScopeName);
                    {
                        if (dnsName != null)
                            dnsName = dnsName.ToLower();
                    }

                    break;
                default:
                    throw new Exception("Unexpected scope type");
            }

            var result = new Scope()
            {
                ScopeType = scopeType,
                ComputerRoleName = computerRoleName,
                GroupUpn = upn,
                Description = description,
                DnsName = dnsName
            };

            return result;
        }

        // Converts from a DirectoryObject to a Displayable role definition object.
        private RoleDefinition LoadRoleDefinition(DirectoryObject role)
        {
            // Builds a RoleDefinition from the role's description and application data. A missing
            // sysrights value counts as 0, which means audit requested and nothing else. A
            // non-numeric value makes Int32.Parse throw, so the whole definition fails. Rights of
            // types other than winapp, desktop or net are left out of both RightReferences and
            // RightHandles.
            string canonicalName = GetCanonicalName(role.DN);

            string description = AuthorizationStore.GetSingleValue(role, AttributeType.Description);

            string sysRightsString = AuthorizationStore.GetKeywordLineValue(role, AttributeType.MSDSApplicationData, SysRightsKeyword);
            var sysRightsValue = string.IsNullOrEmpty(sysRightsString) ? 0 : Int32.Parse(sysRightsString);
            var auditLevel = sysRightsValue & AuditLevel;

            bool auditRequested = auditLevel == AuditRequested;
            bool auditRequired = auditLevel == AuditRequired;

            bool rescueRight = (sysRightsValue & RescueRight) != 0;
            bool consoleLogon = (sysRightsValue & ConsoleLogon) != 0;
            bool remoteLogon = (sysRightsValue & RemoteLogon) != 0;
            bool mfaRequired = (sysRightsValue & MfaRequired) != 0;

            TimeMap availableTimes = null;

            // A timebox that TimeMap cannot parse is logged and ignored, leaving AvailableTimes
            // null as if none had been set.
            string timebox = AuthorizationStore.GetKeywordLineValue(role, AttributeType.MSDSApplicationData, TimeboxKeyword);
            if (!string.IsNullOrEmpty(timebox))
            {
                try
                {
                    availableTimes = new TimeMap(timebox);
                }
                catch (Exception)
                {
                    Log.Verbose("Ignoring badly formatted 'availableTimes' in role definition '{0}'", role.DN);
                }
            }

            var rightReferences = new List<RightReference>();
            var rightHandles = new List<string>();
            bool hasNetworkRights = false;
            // Each operation link is a right DN, and its type is read from the DN text, so
            // filtering the rights needs no extra directory lookup.
            foreach (string rightHandle in role.Properties[AttributeType.MSDSOperationsForAzTask])
            {
                var rightDn = DistinguishedName.Get(rightHandle);
                var type = GetRightType(rightDn);
                if (WindowsRightTypes.Contains(type))
                {
                    rightReferences.Add(GetRightReference(rightDn));
                    rightHandles.Add(rightDn.ToString());
                    // HasNetworkRights turns true once any kept right is of type net, and stays
                    // true.
                    hasNetworkRights |= type == NetworkRightType;
                }
            }

            var result = new RoleDefinition()
            {
                RoleReference = GetRoleReference(role.DN),
                Description = description,
                AvailableTimes = availableTimes,
                PermittedLogonTypes = (consoleLogon ? LogonType.ConsoleLogon : 0) | (remoteLogon ? LogonType.RemoteLogon : 0),
                AuditRequested = auditRequested,
                AuditRequired = auditRequired,
                RescueRight = rescueRight,
                RightReferences = rightReferences,
                RightHandles = rightHandles,
                CanonicalName = canonicalName,
                HasNetworkRights = hasNetworkRights,
                MfaRequired = mfaRequired
            };

            return result;
        }

        // Converts from a DirectoryObject to a Displayable right object.
        private Right LoadRight(DirectoryObject rightObject)
        {
            // Builds a NetworkRight, DesktopRight or ApplicationRight from the right's application
            // data, chosen by the type tag in its DN. The elevated account comes from runas when
            // present, otherwise from the group list. With neither keyword, the right fails with
            // an exception.
            string canonicalName = GetCanonicalName(rightObject.DN);
            string description = AuthorizationStore.GetSingleValue(rightObject, AttributeType.Description);

            string priorityString = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, PriorityKeyword);
            int priority = string.IsNullOrEmpty(priorityString) ? 0 : Int32.Parse(priorityString);

            // Load runas and general group into accounts
            var runAsString = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, RunAsKeyword);
            var generalGroupsString = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, GroupKeyword);

            var flagString = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, FlagsKeyword);
            int flags;
            flags = Int32.TryParse(flagString, out flags) ? flags : 0;
            var authenticationType = (AuthenticationType)flags;

            ElevatedAccount elevatedAccount;

            // runas takes precedence. A right with both keywords becomes an
            // ElevatedServiceAccount, and its group list is ignored.
            if (!string.IsNullOrEmpty(runAsString))
            {
                var runAsSid = new SerializableSid(runAsString);
                elevatedAccount = new ElevatedServiceAccount()
                {
                    Sid = runAsSid,
                };
            }
            else if (!string.IsNullOrEmpty(generalGroupsString))
            {
                // For example, 'A;;B;' splits into 'A', '', 'B' and '', and only A and B become
                // SerializableSids. UpdateTokenGroups may later extend this list with token
                // groups.
                string[] groupSidStrings = generalGroupsString.Split(AdditionalGroupSeparator);
                List<SerializableSid> groupSids = new List<SerializableSid>();
                foreach (var groupString in groupSidStrings)
                {
                    if (!String.IsNullOrEmpty(groupString))
                    {
                        groupSids.Add(new SerializableSid(groupString));
                    }
                }

                elevatedAccount = new ElevatedSelfAccount()
                {
                    AdditionalGroupList = groupSids,
                };
            }
            else
            {
                throw new Exception(SafeFormat.Format(
                    "Right '{0}' is missing elevated user/group information",
                    canonicalName));
            }

            string rightType = GetRightType(rightObject.DN);
            RightReference rightReference = GetRightReference(rightObject.DN);

            // extract the information from the stored right
            Right right;
            // The tag must be exactly net, desktop or winapp. Any other value throws, with the tag
            // in the message.
            switch (rightType)
            {
                case NetworkRightType:
                    right = new NetworkRight()
                    {
                        RightReference = rightReference,
                        Description = description,
                        Priority = priority,
                        ElevatedAccount = elevatedAccount,
                        CanonicalName = canonicalName,
                        AuthRequired = authenticationType,
                    };
                    break;

                case DesktopRightType:
                    right = new DesktopRight()
                    {
                        RightReference = rightReference,
                        Description = description,
                        Priority = priority,
                        ElevatedAccount = elevatedAccount,
                        CanonicalName = canonicalName,
                        AuthRequired = authenticationType,
                    };
                    break;

                case ApplicationRightType:
                    {
                        var application = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, ApplicationPatternKeyword);
                        var path = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, PathKeyword);
                        var arguments = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, ArgumentsKeyword);

                        var matchCaseString = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, MatchCaseKeyword);
                        var matchCase = String.Equals(matchCaseString, "true", StringComparison.OrdinalIgnoreCase);

                        var filterString = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, ApplicationFilterKeyword);
                        var sourceString = AuthorizationStore.GetKeywordLineValue(rightObject, AttributeType.MSDSApplicationData, ApplicationSourceKeyword);
                        // For legacy data: if an application filter is present, transform filter and source
                        if(filterString != null)
                        {
                            // Filter and source are rewritten together. The call may replace
                            // sourceString through its ref parameter, so the source must be read
                            // before the call.
                            filterString = ExpressionParser.ResolveLegacyApplicationFilter(filterString, ref sourceString);
                        }
                        right = new ApplicationRight()
                        {
                            RightReference = rightReference,
                            Description = description,
                            Priority = priority,
                            ElevatedAccount = elevatedAccount,
                            Application = PathUtilities.Expand(application),
                            Path = PathUtilities.ExpandPath(path),
                            Arguments = PathUtilities.Expand(arguments),
                            ApplicationFilter = PathUtilities.Expand(filterString),
                            ApplicationSource = PathUtilities.Expand(sourceString),
                            MatchCase = matchCase,
                            CanonicalName = canonicalName,
                            AuthRequired = authenticationType,
                        };
                    }
                    break;

                default:
                    throw new Exception(SafeFormat.Format("Unknown right type '{0}'", rightType));
            }

            return right;
        }

        /// <summary>
        /// Convert a distinguished name into a role reference value type.
        /// </summary>
        /// <param name="roleDefinitionDn">The distinguished name of the role deifnition.</param>
        /// <returns>The role reference value.</returns>
        private static RoleReference GetRoleReference(DistinguishedName roleDefinitionDn)
        {
            // Parses the role DN's text. For example,
            // 'CN=Role-Admins,CN=Roles,CN=Authorization,CN=Zone1,DC=ex,DC=com' gives RoleName
            // 'Admins' and ZoneDn 'CN=Zone1,DC=ex,DC=com', the components after CN=Authorization.
            // If that component is absent, IndexOf gives -1, the start becomes 0, and the whole DN
            // is used.
            string[] components = roleDefinitionDn.ToString().Split(',');
            // Cuts the fixed 'CN=Role-' prefix length from the first component and then removes
            // backslash escapes from the name.
            string roleName = components[0].Substring("CN=Role-".Length).Replace("\\", "");
            int authorizationIndex = Array.IndexOf<string>(components, "CN=Authorization") + 1;
            string zoneDn = string.Join(",", components, authorizationIndex, components.Length - authorizationIndex);

            return new RoleReference() { ZoneDn = zoneDn, RoleName = roleName };
        }

        /// <summary>
        /// Convert a right definition distinguished name into a right reference object.
        /// </summary>
        /// <param name="rightDefinitionDn">The right definition distinguished name.</param>
        /// <returns>The right reference object.</returns>
        private static RightReference GetRightReference(DistinguishedName rightDefinitionDn)
        {
            // For example, 'CN=winapp-Editor,CN=a,CN=b,CN=c,DC=corp,…' gives RightName 'Editor',
            // the text after the first hyphen. ZoneName is 'corp', the fifth component with its
            // first three characters dropped. The right DN therefore needs at least five
            // comma-separated parts.
            string[] components = rightDefinitionDn.ToString().Split(',');
            string rightName = components[0].Substring(components[0].IndexOf('-') + 1).Replace("\\", "");

            string domainDn = components[4];
            string zoneName = domainDn.Substring("DC=".Length).Replace("\\", "");

            return new RightReference() { ZoneName = zoneName, RightName = rightName };
        }

        /// <summary>
        /// Get the right type from a right definition distinguished name.
        /// </summary>
        /// <param name="rightDefinitionDn">The right definition distinguished name.</param>
        /// <returns>The right type.</returns>
        private static string GetRightType(DistinguishedName rightDefinitionDn)
        {
            // For example, in 'CN=winapp-Editor' the hyphen is at index 9, so Substring(3, 6)
            // yields 'winapp'. A first component with no hyphen makes the length negative, and
            // Substring throws.
            string[] components = rightDefinitionDn.ToString().Split(',');
            string rightType = components[0].Substring(3, components[0].IndexOf('-')-3).Replace("\\", "");

            return rightType;
        }

        public static string GetCanonicalName(DistinguishedName distinguishedName)
        {
            // Returns the CanonicalName that ObjectName._DN produces for the DN's text. GetZone,
            // the assignment builders, the right and role loaders and LeafName all use it.
            return ObjectName._DN.Get(distinguishedName.ToString()).CanonicalName;
        }

        // Get the 'leaf' name of the canonical name (last component)
        private static string LeafName(DistinguishedName distinguishedname)
        {
            // Takes the part after the last '/'. For example, 'ex.com/Zones/Z1/Authorization'
            // gives 'Authorization', and a name with no '/' is returned whole.
            string assignmentCanonicalName = GetCanonicalName(distinguishedname);
            string[] comps = assignmentCanonicalName.Split('/');
            return comps[comps.Length - 1];
        }
        #endregion Private methods
    }
}
