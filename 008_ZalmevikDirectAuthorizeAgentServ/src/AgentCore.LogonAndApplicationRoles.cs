using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service.Properties;
using Zalmevik.DirectAuthorize.Common;

using Log = Zalmevik.Cfw.Log;
using Utilities = Zalmevik.Cfw.Utilities;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// This object serves as the main interface between the agent services
    /// and the rest of the agent components.  It is accessed by the remoted
    /// objects that provide agent services via .NET Remoting.
    /// </summary>
    public partial class AgentCore : IDisposable, IAgentState
    {
        #region IsLogonPermitted

        /// <summary>
        /// Determines whether the specified user is allowed to log into the agent's machine.
        /// </summary>
        /// <param name="clientContext">Specifies client context.</param>
        /// <param name="request">Specifies what user sid and group sids are being queried for.</param>
        /// <returns>Specifies whether the user is permitted to log in.</returns>
        IsLogonPermittedReply IsLogonPermitted(ClientContext clientContext, IsLogonPermittedRequest request)
        {
            if (string.IsNullOrEmpty(request.UserName)) throw new ArgumentException("UserName in request may not be null or empty", "request.UserName");
            VerifyLogonType(request.LogonType);

            if ((request.UserSid == null) || (request.UserSid.Value == null))
                throw new ArgumentNullException("request.UserSid");

            bool initializeSucceeded = false;
            AgentState currentState;

            lock (m_stateMutex)
            {
                // If we're in the middle of transitioning state, be sure that we allow
                // logon rather than risk a logon failure.  We wait for a certain amount of time
                // as that should be long enough to account for any initialization delay, but not
                // so long as to cause perceptible delays during logon.  If we don't complete in
                // time, we fall back to rescue mode logic to be safe.
                initializeSucceeded = Utilities.WaitForCondition(m_stateMutex, () => m_currentState != AgentState.Initializing,
                                                                 AgentSettings.InitializationTimeout);
                currentState = m_currentState;
            }
            SecurityIdentifier userSid = request.UserSid.Value;

            bool isPermitted;
            if (!initializeSucceeded)
            {
                // Because we're unable to determine what the current state of the agent is, we fall
                // back to rescue mode logic (accepting the login if a rescue user is logging in)
                Log.Verbose("Falling back to rescue mode because the agent is in {0} state", currentState);
                isPermitted = IsRescueLogonPermitted(userSid, request);
            }
            else if (currentState == AgentState.Rescue)
            {
                // In rescue mode, only the rescue users are accepted.
                Log.Verbose("Agent is in rescue mode");
                isPermitted = IsRescueLogonPermitted(userSid, request);
            }
            else if (currentState == AgentState.Disabled)
            {
                Log.Verbose("User is permitted to logon because the Computer is not joined to a zone");
                isPermitted = true;
            }
            else
            {
                // We're in a state that normally allows Role-based authorization.
                try
                {
                    // Built up a list of all the ids we care about, including
                    // any group SIDs that were passed in, the all users SID, and
                    // all expanded local groups
                    List<SecurityIdentifier> authIds = new List<SecurityIdentifier>();
                    if (request.GroupSids != null)
                        authIds.AddRange(request.GroupSids.Select(groupSid => groupSid.Sid.Value));

                    authIds.Add(SidUtilities.GetAllUsersSid(userSid));

                    //
                    // We're going to do a more comprehensive search of role assignments based
                    // on accounts that are local.  Since we're logging this user on locally, we
                    // we should also check role assignments based on local groups the user is
                    // a member of.
                    //
                    IList<string> localGroups = null;
                    try
                    {
                        localGroups = NetManagement.GetLocalUserGroups(null, request.UserName);
                    }
                    catch (Exception e)
                    {
                        // The call to GetLocalUserGroups() may not work for all
                        // user types (although for the local users it works OK).
                        // Rather than disqualifying this user, yet we simply log
                        // this case and continue on
                        Log.Verbose("Unable to determine local group membership for local user '{0}': {1}", request.UserName, e);
                    }

                    if (localGroups != null)
                    {
                        foreach (string localGroupName in localGroups)
                        {
                            // For each local group, we need to find the associated
                            // SID and add that to our list
                            try
                            {
                                Log.Verbose("Adding local group '{0}' to membership of local user '{1}'", localGroupName, request.UserName);
                                String sidString = Account.LookupAccountName(null, localGroupName);

                                // If we can't resolve the group name to a SID, we just log it
                                // and skip this group
                                if (String.IsNullOrEmpty(sidString))
                                {
                                    Log.Verbose("Unable to find SID for local group '{0}'", localGroupName);
                                    continue;
                                }

                                authIds.Add(new SecurityIdentifier(sidString));
                            }
                            catch (Exception e)
                            {
                                Log.Verbose("Unable to find SID for local group '{0}': {1}",
                                            localGroupName, e);
                            }
                        }
                    }

                    RoleReference roleReference;
                    bool requiresElevationAudit;
                    isPermitted = m_roleProvider.IsLogonPermitted(userSid, authIds, request.LogonType, ServerAudit.IsAuditingAvailable(), out roleReference, out requiresElevationAudit);

                    if (isPermitted)
                    {
                        Log.Verbose("User is assigned to role '{0}' which permits logon", roleReference);

                        if (currentState == AgentState.DisabledNotJoined)
                        {
                            // Re-transition from unjoined to regular disabled state
                            ThreadPool.QueueUserWorkItem(_ => Transition(AgentState.Disabled));
                        }
                    }
                    else
                    {
                        bool auditingIsBroken = !ServerAudit.IsAuditingAvailable() && ServerAudit.IsAuditingInstalled();
                        Log.Verbose("Get whether auditing is broken: {0}", auditingIsBroken);

                        if (auditingIsBroken && (IsRescueLogonPermitted(userSid, request)))
                        {
                            Log.Verbose("Rescue user is permitted to logon because auditing is broken");
                            isPermitted = true;
                        }
                        else
                        {
                            Log.Verbose("User is not assigned to a role which permits {0} logon at this time",
                                        request.LogonType);

                            ServerAudit.SendLogonFailure(m_roleProvider, userSid, request.LogonType,
                                                         Resources.LogonNotPermittedNotInRole);
                        }
                    }
                }
                catch (DisconnectedException e)
                {
                    // If we logged a disconnected exception here, it means that either auth or audit
                    // or both got disconnected error.
                    Log.Verbose("Detected disconnected mode at logon time: {0}", e);

                    // force the agent into disconnected state as we find out.  This is so that if
                    // we are ever reconnected, we know to autojoin again.
                    Disconnect();

                    // We permit logon because we did no denote this user as unable to login, and going
                    // to disconnected state should not disallow anything that we allowed before
                    Log.Verbose("User is permitted to logon because the computer is disconnected to the AD domain");
                    isPermitted = true;
                }
                catch( Exception e)
                {
                    Log.Verbose("Detected error on logon, check if it is a disconnected error: {0}",e);

                    if( ExceptionHandler.IsDisconnectedException(e))
                    {
                        Log.Verbose("Detected disconnected exception at logon time: {0}", e);

                        // force the agent into disconnected state as we find out.  This is so that if
                        // we are ever reconnected, we know to autojoin again.
                        Disconnect();

                        // We permit logon because we did no denote this user as unable to login, and going
                        // to disconnected state should not disallow anything that we allowed before
                        Log.Verbose("User is permitted to logon because the computer is disconnected to the AD domain");
                        isPermitted = true;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            var reply = new IsLogonPermittedReply { IsPermitted = isPermitted };
            return reply;
        }

        /// <summary>
        /// Determines if the given user is permitted to logon when the agent is in rescue mode
        /// </summary>
        /// <param name="sid">The SID of the user achieving the requested logon.</param>
        /// <param name="request">The request made by the client to achieve the logon</param>
        /// <returns>Whether the user is permitted to logon while the agent is in rescue mode</returns>
        bool IsRescueLogonPermitted(SecurityIdentifier sid, IsLogonPermittedRequest request)
        {
            bool rescueLogonPermitted;

            List<string> rescueSids = AgentSettings.RescueUserSids == null ? null : new List<string>(AgentSettings.RescueUserSids);

            if ((rescueSids == null) || (rescueSids.Count == 0))
            {
                //
                // We should only allow local administrators in without explicit rescue accounts defined
                //
                Log.Verbose("No explicit rescue users have been set.  Only Administrators are permitted logon");

                //
                // First check if the SID is equal to the well-known SID of the actual local
                // administrator account.  This is to supporting disabling the algorithm
                // for finding the administrator account when not set.
                //
                if (!sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid))
                {
                    Log.Verbose("User {0} is not the default administrator account", request.UserName);
                    rescueLogonPermitted = false;
                }
                else
                {
                    Log.Verbose("User {0} is permitted because the user is the default administrator account", request.UserName);
                    rescueLogonPermitted = true;
                }

                if (!rescueLogonPermitted)
                {
                    // Built up a list of all the ids we care about, including
                    // this user's SID, any group SIDs that were passed in
                    List<SecurityIdentifier> authIds = new List<SecurityIdentifier>();
                    authIds.Add(sid);
                    if (request.GroupSids != null)
                        authIds.AddRange(request.GroupSids.Select(p => p.Sid.Value));
                    
                    // Lookup the membership of the local Administrators account
                    var adminGroupSid = new SecurityIdentifier("S-1-5-32-544");
                    var adminGroupName = NameFormats.GetAccountName(adminGroupSid);

                    if (!String.IsNullOrEmpty(adminGroupName))
                    {
                        var samName = new SamName(adminGroupName);
                        var members = NetManagement.InternalGetLocalGroupMembers(null, samName.User);

                        foreach (SecurityIdentifier authId in authIds)
                        {
                            if (members.ContainsKey(authId))
                            {
                                Log.Verbose("User {0} is permitted because the user is a member of the administrators group", request.UserName);
                                rescueLogonPermitted = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        Log.Error("Built-in Administrators group not found");
                    }
                }

                if (!rescueLogonPermitted)
                {
                    ServerAudit.SendLogonFailure(m_roleProvider, sid, request.LogonType,
                                                 Resources.LogonNotPermittedNotAdmin);
                }
            }
            else
            {
                //
                // If we have an explicit list of rescue users, then check if the user matches the rescue user
                // list.  Only logons which include explicit sids will be permitted
                //
                rescueLogonPermitted = false;

                // Built up a list of all the ids we care about, including
                // this user's SID, any group SIDs that were passed in, and
                // the all users SID
                List<SecurityIdentifier> authIds = new List<SecurityIdentifier>();
                authIds.Add(sid);
                if (request.GroupSids != null)
                    authIds.AddRange(request.GroupSids.Select(p => p.Sid.Value));

                authIds.Add(SidUtilities.GetAllUsersSid(sid));

                foreach (SecurityIdentifier userOrGroup in authIds)
                {
                    if (rescueSids.Any(p => userOrGroup.Value.Equals(p, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log.Verbose("User {0} is a permitted rescue user", request.UserName);
                        rescueLogonPermitted = true;
                        break;
                    }
                }

                if (!rescueLogonPermitted)
                {
                    Log.Verbose("User {0} is not a permitted rescue user", request.UserName);
                    ServerAudit.SendLogonFailure(m_roleProvider, sid, request.LogonType,
                                                 Resources.LogonNotPermittedNotRescue);
                }
            }

            return rescueLogonPermitted;
        }

        #endregion

        #region GetLogonInfo

        /// <summary>
        /// Gets the roles and target zone associated with the a logon ID.
        /// </summary>
        /// <param name="clientContext">Specifies client context.</param>
        /// <param name="request">Specifies logon id.</param>
        /// <returns>Specifies the role and target zone.</returns>
        GetLogonInfoReply GetLogonInfo(ClientContext clientContext, GetLogonInfoRequest request)
        {
            LogonInfo logonInfo;
            bool found;
            Luid baseLogonId = Luid.Empty;
            Guid logonGuid = Guid.Empty;
            string localRoleReference = null;
            List<string> networkRoleReference = null;
            List<string> networkRoleShortName = null;
            SerializableSid elevatedAccount = null;

            if (TryGetLogonInfo(request.DzLogonId, out logonInfo))
            {
                found = true;
                baseLogonId = logonInfo.BaseLogonId;
                logonGuid = logonInfo.LogonGuid;
                networkRoleReference = new List<string>();
                networkRoleShortName = new List<string>();

                if (logonInfo.ElevatedAccount is ElevatedSelfAccount)
                {
                    SecurityIdentifier sid = logonInfo.BaseUserSid;
                    elevatedAccount = new SerializableSid(sid);
                }
                else if (logonInfo.ElevatedAccount is ElevatedServiceAccount)
                {
                    var es = (ElevatedServiceAccount)logonInfo.ElevatedAccount;
                    elevatedAccount = new SerializableSid((SecurityIdentifier)es.Sid);
                }
                else
                {
                    throw new ArgumentException(SafeFormat.Format("Don't know about type {0}", logonInfo.ElevatedAccount.GetType()));
                }
                if (logonInfo.RoleReference != null)
                    localRoleReference = logonInfo.RoleReference.ToString();

                if (logonInfo.NetworkRoleReferences != null)
                {
                    foreach (RoleReference roleRef in logonInfo.NetworkRoleReferences)
                        networkRoleReference.Add(roleRef.ToString());
                }

                if (logonInfo.NetworkRoleReferences != null)
                {
                    foreach (RoleReference roleRef in logonInfo.NetworkRoleReferences)
                        networkRoleShortName.Add(roleRef.ToShortString());
                }
            }
            else
            {
                found = false;
            }

            var reply = new GetLogonInfoReply
                            {
                                Found = found,
                                BaseLogonId = baseLogonId,
                                LocalRole = localRoleReference,
                                NetworkRoles = networkRoleReference,
                                NetworkRolesV1 = networkRoleShortName,
                                ElevatedAccount = elevatedAccount,
                                LogonGuid = logonGuid
                            };
            return reply;
        }

        #endregion

        #region GetRolesForApplicationEx

        //
        // The following table shows the evaluation of whether roles should be included based on role name
        //
        // Role Name Format  Uniquify     Description
        // Local             Don't Care  Only show local roles
        // Local             Don't Care  Only show network roles
        // !Local            Don't Care  Both local and network roles shown
        // !Local            !Local      Both local and network roles shown
        // !Local            Local       Only show network roles
        // Local             Local       Only show local roles
        // !Local            Local       Both local and network roles shown
        // Local             !Local      Not valid
        List<RoleReference> FindRoles(RoleReference targetReference, List<Role> roleList)
        {
            var rval = new List<RoleReference>();
            //
            // First just try adding the exact match 
            //
            Role exactMatch = roleList.FirstOrDefault(r => r.Name.Equals(targetReference.RoleName, StringComparison.OrdinalIgnoreCase) &&
                                                                      r.ZoneDn.Equals(targetReference.ZoneDn, StringComparison.OrdinalIgnoreCase));
            if( exactMatch != null)
            {
                rval.Add(new RoleReference { RoleName = exactMatch.Name, ZoneDn = exactMatch.ZoneDn});
            }
            else
            {
                //
                // If role name format has LOCAL, but uniquify has !LOCAL, then return the only
                // local role in the list
                //
                bool targetIsNetworkRole = !string.Equals(targetReference.ZoneName, targetReference.ZoneDn, StringComparison.OrdinalIgnoreCase);
                bool actualIsLocalRole = roleList.Any(r => string.Equals(r.ZoneName, r.ZoneDn, StringComparison.OrdinalIgnoreCase));

                if (actualIsLocalRole == targetIsNetworkRole)
                {
                    //
                    // Otherwise add any network roles that have the same name
                    //
                    List<Role> roles = roleList.FindAll(r => r.Name.Equals(targetReference.RoleName, StringComparison.OrdinalIgnoreCase));
                    foreach (Role role in roles)
                    {
                        var roleRef = new RoleReference {RoleName = role.Name, ZoneDn = role.ZoneDn};
                        if (!rval.Contains(roleRef))
                        {
                            rval.Add(roleRef);
                        }
                    }
                }
            }

            return rval;
        }

        /// <summary>
        /// Generate a more descriptive error message for why a RunAs is not permitted
        /// </summary>
        /// <param name="roleReference">The role reference text from the component invoking RunAs</param>
        /// <param name="roleTypeMessage">Specific references to whether the role is expected to be local or network</param>
        /// <returns>The generate error messages</returns>
        string GenerateRunAsRoleErrorMessage(string roleReference, string roleTypeMessage)
        {
            StringBuilder message = new StringBuilder();

            message.AppendLine(SafeFormat.Format(Resources.ReasonNotAssignedRole, roleReference));

            message.AppendLine(Resources.ReasonWrongApplicationSpecified);

            if (!string.IsNullOrEmpty(roleTypeMessage)) {
                message.AppendLine(roleTypeMessage);
            }

            message.AppendLine(Resources.ReasonInactiveRole);

            if (!ServerAudit.IsAuditingAvailable())
            {
                message.AppendLine(Resources.ReasonAuditUnavailable);
            }

            return message.ToString();
        }

        /// <summary>
        /// Gets extended information about the application and the roles for which that application is eligible for
        /// a selected machine
        /// </summary>
        /// <param name="clientContext">Specifies client context</param>
        /// <param name="request">Specifies details about the client's request for information about one of its logons</param>
        /// <returns>Any related information for the client context and request supplied</returns>
        GetRolesForApplicationExReply GetRolesForApplicationEx(ClientContext clientContext, GetRolesForApplicationExRequest request)
        {
            if (string.IsNullOrEmpty(request.Application)) throw new ArgumentException("The application may not be null or empty", "request.Application");

            if (string.IsNullOrEmpty(request.DesktopName)) throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");

            //
            // Grab the network roles
            //
            IEnumerable<string> networkRoles = request.NetworkRoleArguments;
            if (networkRoles == null)
            {
                networkRoles = Enumerable.Empty<string>();
            }

            //
            // Verify that both local and network roles are not both NULL
            //
            if (string.IsNullOrEmpty(request.RoleArgument) && string.IsNullOrEmpty(request.LocalRoleArgument) && !networkRoles.Any())
            {
                throw new ArgumentException("The role may not be null or empty", "request.RoleArguments");
            }

            Session session = GetSession(clientContext.SessionId);

            //
            // Retrieve the desktop associated with the name supplied
            //
            Desktop desktop = session.Desktops.FirstOrDefault(d => d.Name.Equals(request.DesktopName, StringComparison.Ordinal));
            if (desktop == null)
            {
                throw new ArgumentException(SafeFormat.Format("Unknown desktop '{0}'", request.DesktopName), "request.DesktopName");
            }

            SecurityIdentifier actualUser = GetActualUser(clientContext);

            string commandLine = request.Application;
            if (!string.IsNullOrEmpty(request.Arguments))
                commandLine = commandLine + " " + request.Arguments;

            IRoleProvider roleProvider;
            try
            {
                roleProvider = GetRoleProvider();
            }
            catch (NotJoinedException)
            {
                ServerAudit.SendRunAsRoleFailure(
                    m_roleProvider, actualUser, clientContext.SessionId, null, desktop.DesktopGuid, commandLine,
                    Resources.ErrorAttemptRunAsRoleNotJoinedToZone,
                    desktop.Name,
                    Enumerable.Empty<RoleReference>(),
                    false
                    );
                throw;
            }

            IEnumerable<RoleDefinition> localRoles;
            IEnumerable<RoleDefinition> networkRolesDef;
            roleProvider.GetApplicationRoles(actualUser, request.Application, request.Arguments, ServerAudit.IsAuditingAvailable(), out localRoles, out networkRolesDef);

            var localRoleList = CreateRoleList(localRoles);
            var networkRoleList = CreateRoleList(networkRolesDef);

            var localRoleReferences = new List<RoleReference>();
            var networkRoleReferences = new List<RoleReference>();

            if (!string.IsNullOrEmpty(request.RoleArgument))
            {
                // This code path is used when RunAs client API has NOT been called so tests are performed first in the list of local roles,
                // and then in the list of network roles.
                var targetReference = new RoleReference(request.RoleArgument);
                localRoleReferences = FindRoles(targetReference, localRoleList);
                networkRoleReferences = FindRoles(targetReference, networkRoleList);
                // If no roles were found, we can log a specific message
                if (localRoleReferences.Count == 0 && networkRoleReferences.Count == 0)
                {
                    ServerAudit.SendRunAsRoleFailure(
                        m_roleProvider, actualUser, clientContext.SessionId, targetReference, desktop.DesktopGuid, commandLine,
                        SafeFormat.Format(Resources.ErrorRunAsRoleNotFound, SafeFormat.Format(GenerateRunAsRoleErrorMessage(targetReference.ToShortString(), string.Empty))),
                        desktop.Name,
                        Enumerable.Repeat(targetReference, 1),
                        false
                        );
                    return new GetRolesForApplicationExReply { RoleNotFoundMessage = SafeFormat.Format(Resources.ErrorRunAsRoleNotFound, SafeFormat.Format(GenerateRunAsRoleErrorMessage(targetReference.ToString(), string.Empty))) };
                }
            }
            else
            {
                // This code path is used when RunAs client APIs have been called, so tests are performed first in the list of local roles,
                // and then in the list of network roles.
                RoleReference targetReferenceLocal = !String.IsNullOrEmpty(request.LocalRoleArgument) ? new RoleReference(request.LocalRoleArgument) : null;
                if (targetReferenceLocal != null)
                {
                    localRoleReferences = FindRoles(targetReferenceLocal, localRoleList);
                    if (localRoleReferences.Count == 0)
                    {
                        ServerAudit.SendRunAsRoleFailure(
                            m_roleProvider, actualUser, clientContext.SessionId, targetReferenceLocal, desktop.DesktopGuid, commandLine,
                            SafeFormat.Format(Resources.ErrorRunAsRoleNotFound, SafeFormat.Format(GenerateRunAsRoleErrorMessage(targetReferenceLocal.ToShortString(), Resources.ReasonNotLocalRole))),
                            desktop.Name,
                            Enumerable.Empty<RoleReference>(),
                            false
                            );
                        return new GetRolesForApplicationExReply { RoleNotFoundMessage = SafeFormat.Format(Resources.ErrorRunAsRoleNotFound, SafeFormat.Format(GenerateRunAsRoleErrorMessage(targetReferenceLocal.ToString(), Resources.ReasonNotLocalRole))) };
                    }
                }

                // Iterate through the network roles, each of which must be found
                if (networkRoles != null)
                {
                    foreach (string roleArgument in networkRoles)
                    {
                        RoleReference targetReference = new RoleReference(roleArgument);
                        List<RoleReference> foundRoles = FindRoles(targetReference, networkRoleList);
                        if (foundRoles.Count == 0)
                        {
                            ServerAudit.SendRunAsRoleFailure(
                                m_roleProvider, actualUser, clientContext.SessionId, targetReferenceLocal, desktop.DesktopGuid, commandLine,
                                SafeFormat.Format(Resources.ErrorRunAsRoleNotFound, SafeFormat.Format(GenerateRunAsRoleErrorMessage(targetReference.ToShortString(), Resources.ReasonNotNetworkRole))),
                                desktop.Name,
                                networkRoles.Select(a => new RoleReference(a)),
                                false
                                );
                            return new GetRolesForApplicationExReply { RoleNotFoundMessage = SafeFormat.Format(Resources.ErrorRunAsRoleNotFound, SafeFormat.Format(GenerateRunAsRoleErrorMessage(targetReference.ToString(), Resources.ReasonNotNetworkRole))) };
                        }
                        networkRoleReferences.AddRange(foundRoles);
                    }
                }
            }

            // Whether the input user/account SID is local or network account. This is used
            // by the client code to decide whether the user name should be qualified with computer
            // name or domain.
            bool isLocalUser = Account.IsSidLocalAccount(actualUser);

            var reply = new GetRolesForApplicationExReply
                            {
                                RoleReferences = localRoleReferences,
                                NetworkRoleReferences = networkRoleReferences,
                                IsLocalUser = isLocalUser
                            };
            return reply;
        }
        #endregion
    }
}
