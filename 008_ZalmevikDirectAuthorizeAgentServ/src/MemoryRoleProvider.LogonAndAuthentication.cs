namespace Zalmevik.DirectAuthorize.Agent.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;
    using Zalmevik.Cfw;
    using Zalmevik.Cfw.DirectoryServices;
    using Zalmevik.DirectAuthorize.Agent.Common;
    using Zalmevik.DirectAuthorize.Common;

    /// <summary>
    /// A simple, in-memory implementation of IRoleProvider
    /// </summary>
    public partial class MemoryRoleProvider : IRoleProvider, IDisposable
    {
        /// <summary>
        /// Determines if authentication is required for desktop login for the specified roles.
        /// </summary>
        /// <param name="localRoleReference">The local requested role</param>
        /// <param name="networkRoleReferences">The network requested roles</param>
        /// <returns>true if authentication is required or false if authentication is not required</returns>
        public AuthenticationType IsAuthenticationRequiredForDesktop(
            RoleReference localRoleReference,
            IEnumerable<RoleReference> networkRoleReferences)
        {
            ThrowIfDisposed();
            // Zero means no authentication type. Local and network requirements are combined with
            // OR, so the result is the union of every flag that is requested.
            AuthenticationType authRequired = 0;

            // First, check the local role
            if (localRoleReference != null)
            {
                var roleDef = GetRoleDefinition(localRoleReference);
                if (roleDef == null)
                {
                    throw new Exception(SafeFormat.Format("No role definition found for the role: {0}", localRoleReference));
                }

                DesktopRight rightDef = GetBestDesktopRightInRole(roleDef);
                if (rightDef == null)
                {
                    throw new Exception(SafeFormat.Format("No desktop right found for the role: {0}", localRoleReference));
                }

                // Only the best desktop right of the local role contributes. Other desktop rights
                // in that role are ignored, even if they require more.
                authRequired = rightDef.AuthRequired;
            }

            // Now check the network roles
            if (networkRoleReferences != null)
            {
                foreach (var roleReference in networkRoleReferences)
                {
                    // Get the role definition
                    var roleDef = GetRoleDefinition(roleReference);
                    if (roleDef == null)
                    {
                        throw new Exception(SafeFormat.Format("No role definition found for the role: {0}", roleReference));
                    }

                    // Any network role without a definition or a network right aborts the whole
                    // check with an exception. No partial result is ever returned.
                    NetworkRight rightDef = GetBestNetworkRightInRole(roleDef);
                    if (rightDef == null)
                    {
                        throw new Exception(SafeFormat.Format("No network right found for the role: {0}", roleDef));
                    }

                    // If one of these network rights requires authorization, but the previous
                    // one didn't, we need to make sure we update our return value.  In other
                    // words, if any network role requires authentication, that should win out.
                    // This logic triggers MFA authentication. Network logon always triggers
                    // authentication.
                    authRequired |= rightDef.AuthRequired;
                }
            }

            return authRequired;
        }

        /// <summary>
        /// Determines if authentication is required for running the specified application with the specified roles.
        /// </summary>
        /// <param name="application">The application</param>
        /// <param name="arguments">The application arguments</param>
        /// <param name="localRoleReference">The local requested role</param>
        /// <param name="networkRoleReferences">The network requested roles</param>
        /// <param name="bestAppRight">Best matched ApplicationRight if the local role is not null</param>
        /// <returns>true if authentication is required or false if authentication is not required</returns>
        public AuthenticationType IsAuthenticationRequiredForApplication(
            string application,
            string arguments,
            RoleReference localRoleReference,
            IEnumerable<RoleReference> networkRoleReferences,
            out Right bestAppRight)
        {
            // First, check the local role
            VerifyApplication(application);

            // VerifyApplication runs before the disposed check, so a bad argument is reported even
            // on a disposed provider.
            ThrowIfDisposed();
            // The out value is cleared first, so it stays null whenever no local role is given,
            // even though network roles are still evaluated.
            bestAppRight = null;
            AuthenticationType authRequired = 0;
            if (localRoleReference != null)
            {
                var roleDef = GetRoleDefinition(localRoleReference);
                if (roleDef == null)
                {
                    throw new Exception(SafeFormat.Format("No role definition found for the role: {0}", localRoleReference));
                }

                string parsedApp, parsedArgs;
                // Both the raw and the parsed application and argument values are passed, so a
                // right can match either form. An example is a document path resolved to its
                // associated program.
                ApplicationHelper.GetAssociateCommand(application, arguments, out parsedApp, out parsedArgs);

                bestAppRight = GetBestApplicationRightInRole(roleDef, application, arguments, parsedApp, parsedArgs);
                // A local role with no matching application right is treated as an error, not as a
                // denial.
                if (bestAppRight == null)
                {
                    throw new Exception(SafeFormat.Format("No best application right found for the role: {0}", localRoleReference));
                }

                authRequired = bestAppRight.AuthRequired;
            }

            // Now check the network roles
            if (networkRoleReferences != null)
            {
                foreach (var roleReference in networkRoleReferences)
                {
                    // Get the role definition
                    var roleDef = GetRoleDefinition(roleReference);
                    if (roleDef == null)
                    {
                        throw new Exception(SafeFormat.Format("No role definition found for the role: {0}", roleReference));
                    }

                    NetworkRight rightDef = GetBestNetworkRightInRole(roleDef);
                    if (rightDef == null)
                    {
                        throw new Exception(SafeFormat.Format("No network right found for the role: {0}", roleDef));
                    }

                    // If one of these network rights requires authorization, but the previous
                    // one didn't, we need to make sure we update our return value.  In other
                    // words, if any network role requires authentication, that should win out.
                    // This logic triggers MFA authentication. Network logon always triggers
                    // authentication.
                    authRequired |= rightDef.AuthRequired;
                }
            }

            return authRequired;
        }

        /// <summary>
        /// Determines whether or not logon is allowed for the specified user
        /// </summary>
        /// <param name="userSid">The user's SID</param>
        /// <param name="groupSids">The user's group SIDs</param>
        /// <param name="logonType">How the user is logging on to this computer</param>
        /// <param name="isAuditingAvailable">A flag to indicate if auditing is available</param>
        /// <param name="permittingRoleOut">An optional out parameter containing the role reference that is permitting login, or null</param>
        /// <param name="shouldAuditOut">An optional out parameter indicating whether the user's logon should be audited</param>
        /// <returns>True if the user is allowed to logon to this computer with the specified logon type, false if not.</returns>
        public bool IsLogonPermitted(
            SecurityIdentifier userSid,
            List<SecurityIdentifier> groupSids,
            LogonType logonType,
            bool isAuditingAvailable,
            out RoleReference permittingRoleOut,
            out bool shouldAuditOut)
        {
            // Verify parameters
            if (userSid == null)
            {
                throw new ArgumentNullException(nameof(userSid));
            }

            VerifyLogonType(logonType);
            ThrowIfDisposed();

            Log.Verbose("Checking whether {0} is allowed logon via {1}", userSid, logonType);
            List<Zone> zoneHierarchy;
            Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments;
            // The hierarchy and assignments are read together under the lock so both come from the
            // same refresh. Work after this point uses these local references and never holds the
            // lock.
            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                localRoleAssignments = m_localRoleAssignments;
            }

            bool foundLogon = false;
            RoleReference permittingRole = null;

            // Build a list of the user's SID and all his group SIDs
            var userAndGroupSids = new List<SecurityIdentifier> { userSid };
            // groupSids must not be null, because List.AddRange throws on a null collection. An
            // empty list checks the user SID alone.
            userAndGroupSids.AddRange(groupSids);

            // Iterate over all "computer role" assignments on this computer
            bool shouldAudit = false;
            bool shouldRequireAudit = false;
            foreach (var roleDef in GetActiveLocalUserRoles(
                localRoleAssignments,
                userAndGroupSids,
                isAuditingAvailable,
                false,
                true).Values)
            {
                // PermittedLogonTypes is a flag set. A role permits this logon when it shares any
                // bit with the requested type, so a combined logonType matches a role that allows
                // only part of it.
                if ((roleDef.PermittedLogonTypes & logonType) == LogonType.None)
                {
                    continue;
                }

                Log.Verbose("Role '{0}' permits {1} logon for user {2}", roleDef.RoleReference, logonType, userSid);
                shouldAudit |= roleDef.AuditRequested;
                shouldRequireAudit |= roleDef.AuditRequired;
                // When several roles match, the last one enumerated is the one reported. Which
                // role that is depends on the enumeration order of the returned collection, not on
                // any priority.
                permittingRole = roleDef.RoleReference;
                foundLogon = true;
            }

            // If any assignments in the hierarchy permit you to login, but the role said
            // auditing is required and auditing is not available, then we have to bail immediately
            // and not allow the login.  If we allowed it, security would be compromised since we
            // wouldn't audit an action that management decided it needed to be audited.
            if (shouldRequireAudit && !isAuditingAvailable)
            {
                permittingRole = null;
                foundLogon = false;
            }

            permittingRoleOut = permittingRole;
            // The audit flag is reported even when the logon is refused, so callers can audit a
            // denied attempt by a role that requires auditing.
            shouldAuditOut = shouldAudit || shouldRequireAudit;

            return foundLogon;
        }

        /// <summary>
        /// Checks to see if MFA authentication is required for logon to the local computer.
        /// </summary>
        /// <param name="userSid">The user's SID</param>
        /// <param name="groupSids">The user's group SIDs</param>
        /// <returns>True if MFA authentication is required, false otherwise.</returns>
        public bool IsMfaRequiredForLogin(SecurityIdentifier userSid, List<SecurityIdentifier> groupSids)
        {
            if (userSid == null)
            {
                throw new ArgumentNullException(nameof(userSid));
            }

            ThrowIfDisposed();

            Log.Verbose("Checking whether MFA is required for {0}", userSid);
            List<Zone> zoneHierarchy;
            Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments;
            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                localRoleAssignments = m_localRoleAssignments;
            }

            var userAndGroupSids = new List<SecurityIdentifier> { userSid };
            // groupSids must not be null here either, because AddRange throws on it.
            userAndGroupSids.AddRange(groupSids);

            bool mfaRequired = false;

            // Should zoneless mode trigger MFA?
            if (zoneHierarchy == null)
            {
                if (AgentSettings.ZonelessMfaEnabled)
                {
                    var mfaSids = AgentSettings.ZonelessMfaSids;
                    if (mfaSids != null)
                    {
                        // Iterate over each SID and check
                        foreach (var sid in userAndGroupSids)
                        {
                            // SIDs are compared ordinally and case-sensitively against their
                            // string form, so a configured SID written in a different case will
                            // not match.
                            if (mfaSids.Any(xsid => string.CompareOrdinal(sid.Value, xsid) == 0))
                            {
                                Log.Verbose("Mfa login required for user '{0}' in zoneless mode", userSid);
                                mfaRequired = true;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Iterate over all roles
                bool isAuditingAvailable = true;
                foreach (var roleDef in GetActiveLocalUserRoles(
                    localRoleAssignments,
                    userAndGroupSids,
                    isAuditingAvailable,
                    false,
                    true).Values)
                {
                    // MFA is required if any active matching role demands it. The first such role
                    // ends the search.
                    if (roleDef.MfaRequired)
                    {
                        Log.Verbose("Role '{0}' requires MFA for user {1}", roleDef.RoleReference, userSid);
                        mfaRequired = true;
                        break;
                    }
                }
            }

            return mfaRequired;
        }

        /// <summary>
        /// Gets the complete role information for the specified user.
        /// </summary>
        /// <param name="userSid">The user's SID</param>
        /// <param name="isAuditingAvailable">A flag to indicate if auditing is available</param>
        /// <returns>User role information</returns>
        public AuthorizationRoleInfo GetRoleInfo(SecurityIdentifier userSid, bool isAuditingAvailable)
        {
            if (userSid == null)
            {
                throw new ArgumentNullException(nameof(userSid));
            }

            ThrowIfDisposed();

            List<Zone> zoneHierarchy;
            Dictionary<SerializableSid, RoleAssignmentList> localRoleAssignments;
            lock (m_zoneMutex)
            {
                zoneHierarchy = m_zoneHierarchy;
                localRoleAssignments = m_localRoleAssignments;
            }

            AuthorizationRoleInfo result = null;
            var assignmentList = new List<AuthorizationAssignment>();
            // One timestamp is taken for the whole call, so every availability window is tested
            // against the same instant.
            DateTime assignmentCalculationTime = DateTime.Now;

            // See if we're a built-in or local user or group
            bool isLocalIdentity = Account.IsSidLocalAccount(userSid);

            var roleDefinitions = new Dictionary<string, RoleDefinition>();
            var effectiveRoles = new Dictionary<string, AuthorizationEffectiveRole>();
            LogonType permittedLogons = 0;
            bool shouldAuditConsole = false, shouldRequireConsoleAudit = false;
            bool shouldAuditRemote = false, shouldRequireRemoteAudit = false;
            bool rescueRight = false;

            // Apply computer role hierarchy.  Note that forcing refresh is not optimal,
            // but required to handle the "Add computer role assigned group to Active Directory" 
            // option.
            foreach (var assignment in GetRoleAssignments(localRoleAssignments, userSid, AgentSettings.CacheExpiration, true))
            {
                // Each assignment is processed in its own try block. A missing definition or
                // unknown assignment type drops only that assignment, and the failure is logged at
                // verbose level.
                try
                {
                    // Get the role definition
                    RoleDefinition roleDef;
                    // The cache holds only definitions that passed the scope filter. Definitions
                    // for roles that were skipped are fetched again for each assignment.
                    if (!roleDefinitions.TryGetValue(assignment.RoleHandle, out roleDef))
                    {
                        roleDef = GetRoleDefinition(assignment.RoleHandle);
                    }

                    // Check to see if we're within scope for the assignment.  If we're not
                    // in scope, and the role definition doesn't specify off-box rights, we
                    // can skip this one and go to the next assignment since it won't affect
                    // us in the slightest.
                    bool isAssignmentInScope = IsAssignmentInScope(zoneHierarchy, assignment);
                    // Out-of-scope assignments are kept only when their role grants network
                    // rights. Such roles appear in the report but never contribute logon types or
                    // audit flags.
                    if (!isAssignmentInScope && !roleDef.HasNetworkRights)
                    {
                        Log.Verbose("Skipping role because it is not in our scope and has no network rights");
                        continue;
                    }

                    // Add the role definition to the list of all definitions.
                    roleDefinitions[assignment.RoleHandle] = roleDef;

                    // Determine if this assignment is active and/or in a zone we're within
                    bool isAssignmentActive = IsAssignmentActive(assignment, false);

                    // Is this role "inactive" because we're looking at it via UPN and it 
                    // is not a "local" service account (local service accounts cannot logon to a
                    // remote machine via daemons/nosso users).
                    bool isActiveViaUpnOnly = !isLocalIdentity && roleDef.HasNetworkRights;

                    // Create a new Assignment based on the metadata we have
                    string computer = null;
                    string computerRole = null;
                    string roleUpn = null;
                    string description = null;

                    ScopeType scopeType;
                    if (assignment is ComputerRoleAssignment)
                    {
                        scopeType = ScopeType.HostFqdn;
                        computer = ((ComputerRoleAssignment)assignment).DnsName;
                    }
                    else if (assignment is ComputerRoleRoleAssignment)
                    {
                        var computerRoleAssignment = (ComputerRoleRoleAssignment)assignment;

                        scopeType = ScopeType.ComputerRole;
                        computerRole = computerRoleAssignment.ComputerRoleName;
                        roleUpn = computerRoleAssignment.GroupUpn;
                        description = computerRoleAssignment.Description;
                    }
                    else if (assignment is ZoneRoleAssignment)
                    {
                        scopeType = ScopeType.Zone;
                    }
                    else
                    {
                        throw new Exception(SafeFormat.Format("Don't know about assignment type {0}", assignment.GetType()));
                    }

                    // If this is an 'All' account, use hardcoded names, otherwise search for the name.
                    SamName samName;
                    // These two well-known SIDs are given fixed display names instead of an
                    // account lookup. The comparison uses the SID's string form and ignores case.
                    if (assignment.Sid.ToString().Equals("S-1-5-37-38", StringComparison.OrdinalIgnoreCase))
                    {
                        samName = new SamName(AllAdAccounts);
                    }
                    else if (assignment.Sid.ToString().Equals("S-1-5-37-37", StringComparison.OrdinalIgnoreCase))
                    {
                        samName = new SamName(AllLocalWindowsAccounts);
                    }
                    else
                    {
                        try
                        {
                            samName = LookupAccountSid(assignment.Sid.Value);
                        }
                        catch
                        {
                            samName = new SamName(assignment.Sid.ToString());
                        }
                    }

                    assignmentList.Add(new AuthorizationAssignment
                                       {
                                           RoleReference = assignment.RoleReference,
                                           IsActive = isAssignmentActive,
                                           EffectiveDateTime = assignment.StartTime,
                                           ExpirationDateTime = assignment.EndTime,
                                           ZoneCanonicalName = assignment.ZoneCanonicalName,
                                           ScopeType = scopeType,
                                           Computer = computer,
                                           ComputerRole = computerRole,
                                           RoleUpn = roleUpn,
                                           Description = description,
                                           IsLocalAssignment = isAssignmentInScope,
                                           IsNetworkAssignment = isActiveViaUpnOnly,
                                           SamName = samName,
                                           CanonicalName = assignment.CanonicalName,
                                           RoleHandle = assignment.RoleHandle
                                       });

                    AuthorizationEffectiveRole authorizationEffectiveRole;
                    // Several assignments of the same role share one effective role entry. The
                    // role is active if any of its assignments is active at the calculation time.
                    if (!effectiveRoles.TryGetValue(assignment.RoleHandle, out authorizationEffectiveRole))
                    {
                        authorizationEffectiveRole = new AuthorizationEffectiveRole
                                                     {
                                                         RoleReference = assignment.RoleReference,
                                                         CanonicalName = assignment.CanonicalName,
                                                         RoleHandle = assignment.RoleHandle
                                                     };
                        effectiveRoles.Add(assignment.RoleHandle, authorizationEffectiveRole);
                    }

                    // Determine if the role is active now
                    var isRoleActive = isAssignmentActive && (roleDef.AvailableTimes == null || (roleDef.AvailableTimes != null && roleDef.AvailableTimes.IsEnabled(assignmentCalculationTime)));
                    authorizationEffectiveRole.IsActive |= isRoleActive;

                    // Add this definition's permitted login types to our overall structure in the
                    // authentication assignment, but only if the assignment applies to us and
                    // it is active.
                    if (isRoleActive && isAssignmentInScope)
                    {
                        permittedLogons |= roleDef.PermittedLogonTypes;

                        // Compute whether or not login should be audited
                        if ((roleDef.PermittedLogonTypes & LogonType.Physical) != LogonType.None)
                        {
                            shouldAuditConsole |= roleDef.AuditRequested;
                            shouldRequireConsoleAudit |= roleDef.AuditRequired;

                            // If the role says we should require audit, but agent's
                            // disposition is that we cannot trust audit success, then
                            // disable the role from being chosen in AutoAz.
                            if (roleDef.AuditRequired && !isAuditingAvailable)
                            {
                                // This can undo an IsActive value that was set by an earlier
                                // assignment of the same role, because the role as a whole cannot
                                // be used without auditing.
                                authorizationEffectiveRole.IsActive = false;
                            }
                        }

                        if ((roleDef.PermittedLogonTypes & LogonType.Network) != LogonType.None)
                        {
                            shouldAuditRemote |= roleDef.AuditRequested;
                            shouldRequireRemoteAudit |= roleDef.AuditRequired;

                            // If the role says we should require audit, but agent's
                            // disposition is that we cannot trust audit success, then
                            // disable the role from being chosen in AutoAz.
                            if (roleDef.AuditRequired && !isAuditingAvailable)
                            {
                                authorizationEffectiveRole.IsActive = false;
                            }
                        }

                        // The rescue right is true if any active, in-scope role grants it.
                        rescueRight |= roleDef.RescueRight;
                    }
                }
                catch (Exception x)
                {
                    // Just ignore failures since we don't want to let one bad assignment
                    // spoil the party for all good assignments
                    Log.Verbose("Problem processing assignment {0}: {1}", assignment.CanonicalName, x);
                }
            }

            var roleList = new List<AuthorizationRole>();
            foreach (var roleDef in roleDefinitions.Values)
            {
                try
                {
                    // Add the role
                    bool roleIsActive = ((roleDef.AvailableTimes == null || (roleDef.AvailableTimes != null && roleDef.AvailableTimes.IsEnabled(assignmentCalculationTime)))
                            && (isAuditingAvailable || !roleDef.AuditRequired));

                    // Add in all the rights
                    var rightList = new List<AuthorizationRight>();
                    foreach (var right in GetRights(roleDef))
                    {
                        try
                        {
                            // Add the role-specific elements
                            string application = null;
                            List<string> path = null;
                            string arguments = null;
                            bool matchCase = false;
                            var authorizationCriteria = new List<AuthorizationCriteria>();

                            RightType rightType;
                            var applicationRight = right as ApplicationRight;
                            if (applicationRight != null)
                            {
                                rightType = RightType.Application;
                                application = applicationRight.Application;
                                path = applicationRight.Path;
                                arguments = applicationRight.Arguments;
                                matchCase = applicationRight.MatchCase;

                                // convert application filter and application source criteria list from POCO to model.
                                var appFilterCriteriaList =
                                    ExpressionParser.GetCriteriaList(applicationRight.ApplicationFilter,
                                        (dict) =>
                                            new
                                            {
                                                dict
                                            })
                                        .Where((i) => i.dict != null).ToArray();
                                // Filter and source criteria are paired by position after null
                                // entries are removed. If the counts differ, no criteria are
                                // reported at all rather than risk mismatched pairs.
                                var appSourceCriteriaList =
                                    ExpressionParser.GetCriteriaList(applicationRight.ApplicationSource,
                                        (dict) =>
                                            new
                                            {
                                                dict
                                            })
                                        .Where((i) => i.dict != null).ToArray();
                                if (appFilterCriteriaList.Length == appSourceCriteriaList.Length)
                                {
                                    for (int index = 0; index < appFilterCriteriaList.Length; index++)
                                    {
                                        authorizationCriteria.Add(ApplicationHelper.CreateAuthorizationCriteria(
                                            right.RightReference, appFilterCriteriaList[index].dict,
                                            appSourceCriteriaList[index].dict));
                                    }
                                }
                            }
                            else if (right is DesktopRight)
                            {
                                rightType = RightType.Desktop;
                            }
                            else if (right is NetworkRight)
                            {
                                rightType = RightType.Network;
                            }
                            else
                            {
                                throw new Exception(SafeFormat.Format("Don't know about right type {0}", right.GetType()));
                            }

                            // Determine the service account information in a friendly manner
                            ElevatedAccountType accountType;
                            List<string> groups;
                            string serviceAccount;
                            // Any elevated account that is not a self account is cast as a service
                            // account, so another subtype throws and only that right is dropped.
                            if (right.ElevatedAccount is ElevatedSelfAccount)
                            {
                                accountType = ElevatedAccountType.SelfAccount;

                                groups = new List<string>();
                                foreach (SerializableSid sid in ((ElevatedSelfAccount)right.ElevatedAccount).AdditionalGroups)
                                {
                                    var sidFromSubject = (SecurityIdentifier)sid;
                                    string builtInGroup;
                                    // Known built-in groups use a formatted resource name. Other
                                    // SIDs are looked up, and an empty or failed lookup falls back
                                    // to the SID string.
                                    if (BuiltInGroup.TryGetValue(sidFromSubject, out builtInGroup))
                                    {
                                        groups.Add(SafeFormat.Format(Properties.Resources.BuiltInGroupFormat, builtInGroup));
                                    }
                                    else
                                    {
                                        try
                                        {
                                            builtInGroup = LookupAccountSid(sidFromSubject).ToString();
                                            groups.Add(string.IsNullOrEmpty(builtInGroup) ? sidFromSubject.ToString() : builtInGroup);
                                        }
                                        catch (Exception)
                                        {
                                            groups.Add(sidFromSubject.ToString());
                                        }
                                    }
                                }

                                serviceAccount = null;
                            }
                            else
                            {
                                accountType = ElevatedAccountType.ServiceAccount;
                                groups = null;

                                var sidFromSubject = (SecurityIdentifier)((ElevatedServiceAccount)right.ElevatedAccount).Sid;
                                try
                                {
                                    serviceAccount = LookupAccountSid(sidFromSubject).ToString();
                                }
                                catch (Exception)
                                {
                                    serviceAccount = sidFromSubject.ToString();
                                }
                            }

                            // Go add the right
                            if (rightType != RightType.Network || !isLocalIdentity)
                            {
                                rightList.Add(new AuthorizationRight
                                              {
                                                  RightReference = right.RightReference,
                                                  RightType = rightType,
                                                  Description = right.Description,
                                                  Priority = right.Priority,
                                                  CanonicalName = right.CanonicalName,
                                                  AccountType = accountType,
                                                  AdditionalGroups = groups,
                                                  ServiceAccount = serviceAccount,
                                                  ApplicationCriteria = authorizationCriteria,
                                                  Application = application,
                                                  Path = path,
                                                  Arguments = arguments,
                                                  MatchCase = matchCase,
                                                  AuthRequired = right.AuthRequired
                                              });
                            }
                        }
                        catch (Exception x)
                        {
                            // Just ignore failures so we return as many good rights as we can
                            Log.Verbose("Problem getting details of right {0}: {1}", right, x);
                        }
                    }

                    roleList.Add(new AuthorizationRole
                                 {
                                     RoleReference = roleDef.RoleReference,
                                     Description = roleDef.Description,
                                     CanonicalName = roleDef.CanonicalName,
                                     IsActive = roleIsActive,
                                     LogonType = roleDef.PermittedLogonTypes,
                                     AuditRequested = roleDef.AuditRequested,
                                     AuditRequired = roleDef.AuditRequired,
                                     RescueRight = roleDef.RescueRight,
                                     AvailableHours = roleDef.AvailableTimes,
                                     Rights = rightList,
                                     MfaRequired = roleDef.MfaRequired
                                 });
                }
                catch (Exception x)
                {
                    // Just ignore failures so we return as many good rights as we can
                    Log.Verbose("Problem getting details of role {0}: {1}", roleDef, x);
                }
            }

            // Logon types are removed as whole flags. A single audit-requiring role that allows
            // the console removes physical logon for every role, matching the rule in
            // IsLogonPermitted.
            if (!isAuditingAvailable)
            {
                // Since auditing is not available, logon types whose roles require
                // audit cannot be permitted.
                if (shouldRequireConsoleAudit)
                {
                    // Clearing the flag here, after all roles are combined, is required. Clearing
                    // it per role would let another role add the flag back.
                    permittedLogons &= ~LogonType.Physical;
                }

                if (shouldRequireRemoteAudit)
                {
                    permittedLogons &= ~LogonType.Network;
                }
            }

            result = new AuthorizationRoleInfo
            {
                EffectiveRoles = new List<AuthorizationEffectiveRole>(effectiveRoles.Values),
                PermittedLogonTypes = permittedLogons,
                ConsoleAuditRequested = shouldAuditConsole,
                ConsoleAuditRequired = shouldRequireConsoleAudit,
                RemoteAuditRequested = shouldAuditRemote,
                RemoteAuditRequired = shouldRequireRemoteAudit,
                RescueRight = rescueRight,
                Assignments = assignmentList,
                Roles = roleList
            };

            return result;
        }
    }
}
