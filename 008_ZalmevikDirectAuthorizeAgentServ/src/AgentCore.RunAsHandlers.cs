/*
 * Handles agent requests to run applications under elevated roles and to supply access tokens for
 * network and loop-back logons. The role queries ask the role provider which application, desktop
 * or network roles the caller holds, and they audit a failure when the zone is not joined or no
 * roles come back. RunApplication checks the desktop and may run a password or MFA exchange keyed
 * by an exported RSA key pair. It then gets the run-as token, starts the process through
 * RunProcess and caches pipes and the user SID when the caller waits for exit.
 * GetServerAccessToken and GetLoopBackClientLogonInfo map a thread ID to a pending server request
 * and its network session ID to loop-back info, using dictionaries shared under locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;
using Newtonsoft.Json;
using IsTargetDzEnabledReply = Zalmevik.DirectAuthorize.Agent.Common.IsTargetDzEnabledReply;
using RunApplicationRequest = Zalmevik.DirectAuthorize.Agent.Common.RunApplicationRequest;
using SamName = Zalmevik.Cfw.DirectoryServices.SamName;
using System.Security.Cryptography;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public partial class AgentCore : IDisposable, IAgentState
    {
        /// <summary>
        /// Validates the application and desktop, then asks the role provider which application and
        /// network roles the caller may use for it. Finding no roles is not thrown: the failure is
        /// audited and reported back in RoleNotFoundMessage, so the client can show the text
        /// instead of handling an exception.
        /// </summary>
        private GetRolesForApplicationReply GetRolesForApplication(ClientContext clientContext, GetRolesForApplicationRequest request)
        {
            if (string.IsNullOrEmpty(request.Application))
                throw new ArgumentException("The application may not be null or empty", "request.Application");

            // Validated the desktop name
            var session = GetSession(clientContext.SessionId);
            // Desktop names match case-insensitively, so "Default" and "default" pick the same
            // desktop, and only desktops of the caller's own session are searched.
            var desktop = session.Desktops.FirstOrDefault(d => String.Equals(d.Name, request.DesktopName, StringComparison.OrdinalIgnoreCase));
            if (desktop == null)
                throw new ArgumentException(SafeFormat.Format("Unknown desktop '{0}'", request.DesktopName), "request.DesktopName");

            // This SID drives the role lookup and every audit record below.
            var user = GetActualUser(clientContext);

            // The joined command is used only in audit text, while the role provider gets
            // application and arguments separately. For example, "cmd.exe" with "/c dir" gives
            // "cmd.exe /c dir"; empty arguments leave the application alone.
            string command = request.Application;
            if (!string.IsNullOrEmpty(request.Arguments))
                command += " " + request.Arguments;

            IRoleProvider roleProvider;
            try {
                roleProvider = GetRoleProvider();
            }
            catch (NotJoinedException) {
                // The audit uses m_roleProvider because GetRoleProvider threw before the local was
                // assigned. No role has been chosen yet, so an empty role set is sent, and the
                // exception is rethrown to the caller.
                ServerAudit.SendRunAsRoleFailure(m_roleProvider, user, clientContext.SessionId, null,
                    desktop.DesktopGuid, command, Properties.Resources.ErrorAttemptRunAsRoleNotJoinedToZone,
                    desktop.Name, Enumerable.Empty<RoleReference>(), false);
                throw;
            }

            IEnumerable<RoleDefinition> appRoles;
            IEnumerable<RoleDefinition> networkAccessRoles;
            // Both role sets come back through out parameters, and the provider is told whether
            // auditing is available.
            roleProvider.GetApplicationRoles(user, request.Application, request.Arguments,
                ServerAudit.IsAuditingAvailable(), out appRoles, out networkAccessRoles);

            // The null checks below allow for CreateRoleList returning null as well as an empty
            // list.
            var appRoleList = CreateRoleList(appRoles);
            var networkAccessRoleList = CreateRoleList(networkAccessRoles);

            // Fails only when both lists are empty, so a user holding just network roles, or just
            // application roles, still gets a normal reply.
            if ((appRoleList == null || appRoleList.Count == 0) && (networkAccessRoleList == null || networkAccessRoleList.Count == 0))
            {
                ServerAudit.SendRunAsRoleFailure(m_roleProvider, user, clientContext.SessionId, null,
                    desktop.DesktopGuid, command, Properties.Resources.ErrorAttemptRunAsRoleNoRoles,
                    desktop.Name, Enumerable.Empty<RoleReference>(), false);

                return new GetRolesForApplicationReply { RoleNotFoundMessage = Properties.Resources.ErrorRunAsRoleNoRoles };
            }
            // Tells the client whether the user SID is a local machine account.
            var isLocalUser = Account.IsSidLocalAccount(user);
            var reply = new GetRolesForApplicationReply { ApplicationRoles = appRoleList, NetworkRoles = networkAccessRoleList, IsLocalUser = isLocalUser };
            return reply;
        }

        /// <summary>
        /// Mirrors GetRolesForApplication for desktop creation, with the same not-joined and
        /// no-roles handling audited as desktop-creation failures. Nothing in the request is read;
        /// roles depend only on the actual user.
        /// </summary>
        private GetDesktopRolesReply GetDesktopRoles(ClientContext clientContext, GetDesktopRolesRequest request)
        {
            var user = GetActualUser(clientContext);

            IRoleProvider roleProvider;

            try
            {
                roleProvider = GetRoleProvider();
            }
            catch (NotJoinedException)
            {
                ServerAudit.SendCreateDesktopFailure(m_roleProvider, user, clientContext.SessionId, null,
                    Properties.Resources.ErrorAttemptCreateDesktopNotJoinedToZone, Enumerable.Empty<RoleReference>(), false);
                throw;
            }

            IEnumerable<RoleDefinition> desktopRoles;
            IEnumerable<RoleDefinition> networkAccessRoles;
            roleProvider.GetDesktopRoles(user, ServerAudit.IsAuditingAvailable(), out desktopRoles, out networkAccessRoles);

            var desktopRoleList = CreateRoleList(desktopRoles);
            var networkAccessRoleList = CreateRoleList(networkAccessRoles);

            // As above, the failure path is taken only when neither desktop roles nor network
            // roles were found.
            if ((desktopRoleList == null || desktopRoleList.Count == 0) && (networkAccessRoleList == null || networkAccessRoleList.Count == 0))
            {
                ServerAudit.SendCreateDesktopFailure(m_roleProvider, user, clientContext.SessionId, null,
                    Properties.Resources.ErrorAttemptCreateDesktopNoRoles, Enumerable.Empty<RoleReference>(), false);

                return new GetDesktopRolesReply { RoleNotFoundMessage = Properties.Resources.ErrorCreateDesktopNoRoles };
            }
            var isLocalUser = Account.IsSidLocalAccount(user);
            var reply = new GetDesktopRolesReply { DesktopRoles = desktopRoleList, NetworkRoles = networkAccessRoleList, IsLocalUser = isLocalUser };
            return reply;
        }

        /// <summary>
        /// Returns the token recorded for a run-as process, found by the requesting thread ID,
        /// together with this machine's name, the base logon ID and the reauthentication flag.
        /// </summary>
        private GetRunAsAccessTokenReply GetRunAsAccessToken(ClientContext clientContext, GetRunAsAccessTokenRequest request)
        {
            var processInfo = GetRunAsProcessInfo(request.ThreadId);

            // The full token is formatted only for verbose logging.
            Log.Verbose("Reply access token:\n{0}", processInfo.AccessTokenInfo.ToFormattedString());

            var reply = new GetRunAsAccessTokenReply
            {
                MachineName = Environment.MachineName,
                AccessTokenInfo = processInfo.AccessTokenInfo,
                BaseLogonId = processInfo.BaseLogonId,
                Reauthentication = processInfo.Reauthentication
            };
            return reply;
        }

        /// <summary>
        /// Builds the token that a server-side logon should receive for the client SID. Without a
        /// pending request for the thread ID, Found is false and the token null. Otherwise,
        /// loop-back info for the request's network session ID chooses between reusing the client's
        /// own token and building a service token from the requested roles. Both paths store a
        /// LogonInfo under the request's base logon ID and cache the token by network session ID.
        /// </summary>
        private GetServerAccessTokenReply GetServerAccessToken(ClientContext clientContext, GetServerAccessTokenRequest request)
        {
            // Both the wrapper and its value are required because the network path uses the value
            // for the name lookup, role filtering and token building.
            if (request.ClientSid == null) throw new ArgumentNullException("request.ClientSid");
            if (request.ClientSid.Value == null) throw new ArgumentNullException("request.ClientSid.Value");

            // Called before any lookup, so a not-joined zone raises an exception even when no
            // pending request exists.
            var roleProvider = GetRoleProvider();

            // only thread ID is specified in the request from dzsh.exe, since dzsh is calling GenericAccess.exe
            //   to pass role info except SSH with PKA
            PendingServerRequest request_data = null;
            // These dictionaries are shared with other handlers; each lock is held only for the
            // single lookup.
            lock (m_pendingServerRequests)
            {
                m_pendingServerRequests.TryGetValue(request.ThreadId, out request_data);
            }

            AccessTokenInfo accessTokenInfo;
            bool found;
            List<SidAndAttributes> additionalGroups = null;

            // A missing pending request is not an error: the reply carries Found = false and an
            // empty AdditionalGroups list.
            if (request_data == null)
            {
                Log.Verbose("No roles have been set for thread {0}", request.ThreadId);
                found = false;
                accessTokenInfo = null;
            }
            else
            {
                found = true;

                // Check whether this is loop back or not
                LoopBackInfo loopBackInfo = null;
                lock (m_loopBackInfo)
                {
                    // NetworkSessionId and ThreadId are both used for loop back mode. NetworkSessionId is used
                    // in non-loop back mode to identify access token for the network session
                    m_loopBackInfo.TryGetValue(request_data.NetworkSessionId, out loopBackInfo);
                }

                if (loopBackInfo != null)
                {
                    Log.Verbose("Loop back mode");
                    var clientLogonInfo = loopBackInfo.ClientLogonInfo;

                    // Loop-back reuses the client's stored token and leaves additionalGroups null,
                    // so the reply sends an empty group list.
                    accessTokenInfo = loopBackInfo.ClientAccessToken;

                    // replace the DZ logon ID with the new request for this call
                    var serviceRequestLogonInfo = new LogonInfo()
                    {
                        DzLogonId = request.BaseLogonId,
                        BaseLogonId = request.BaseLogonId,

                        BaseUserSid = clientLogonInfo.BaseUserSid,
                        BaseSamName = clientLogonInfo.BaseSamName,
                        ElevatedAccount = clientLogonInfo.ElevatedAccount,
                        RoleReference = clientLogonInfo.RoleReference,
                        NetworkRoleReferences = clientLogonInfo.NetworkRoleReferences,
                        ShouldAudit = clientLogonInfo.ShouldAudit
                    };

                    // Keeps the original client's user, account, roles and audit flag but puts the
                    // new request's base logon ID in both logon ID fields, so the server-side
                    // logon maps to the client's identity.
                    StoreLogonInfo(serviceRequestLogonInfo);
                }
                else
                {
                    Log.Verbose("Network mode");

                    // The SAM name is resolved once for whichever LogonInfo this branch stores.
                    var samName = roleProvider.LookupAccountSid(request.ClientSid.Value);

                    // Convert input roles (strings) to Role objects
                    var roleReferences = new List<RoleReference>();
                    // Each requested name becomes a RoleReference, and FilterUserRoles keeps those
                    // the SID actually holds. For example, requesting two roles when the user
                    // holds one leaves a single entry in userRoles.
                    foreach (var roleName in request_data.RequestedRoleNames)
                        roleReferences.Add(new RoleReference(roleName));

                    var userRoles = new List<RoleReference>(roleProvider.FilterUserRoles(request.ClientSid.Value, roleReferences));
                    Log.Verbose("Filtered roles = {0}", userRoles.ListToString());

                    // Even when no role survives, a LogonInfo is stored before throwing: no
                    // assigned role, a self account with an empty group list, and auditing off.
                    // The logon ID therefore still has a record of the base user and the roles it
                    // asked for.
                    if (userRoles.Count == 0)
                    {
                        var networkRequestLogonInfo = new LogonInfo
                        {
                            DzLogonId = request.BaseLogonId,
                            BaseLogonId = request.BaseLogonId,

                            BaseUserSid = request.ClientSid.Value,
                            BaseSamName = samName,
                            ElevatedAccount = new ElevatedSelfAccount { AdditionalGroupList = new List<SerializableSid>() },
                            RoleReference = null,
                            NetworkRoleReferences = roleReferences,
                            ShouldAudit = false
                        };

                        StoreLogonInfo(networkRequestLogonInfo);
                        throw new Exception("User is not assigned to any requested roles");
                    }

                    RoleReference assignedRole;
                    ElevatedAccount elevatedAccount;
                    bool longTermPassword;

                    // The provider picks the assigned role from the filtered set and returns the
                    // token, extra groups and elevated account. The long-term password flag it
                    // returns becomes ShouldAudit below.
                    roleProvider.GetServiceAccessTokenInfo(request.ClientSid.Value, userRoles, out assignedRole, out accessTokenInfo, out additionalGroups, out elevatedAccount, out longTermPassword);

                    var serviceRequestLogonInfo = new LogonInfo
                    {
                        DzLogonId = request.BaseLogonId,
                        BaseLogonId = request.BaseLogonId,

                        BaseUserSid = request.ClientSid.Value,
                        BaseSamName = samName,
                        ElevatedAccount = elevatedAccount,
                        RoleReference = assignedRole,
                        NetworkRoleReferences = roleReferences,
                        ShouldAudit = longTermPassword
                    };

                    StoreLogonInfo(serviceRequestLogonInfo);

                    // Network access is audited as a success only on this path; the loop-back
                    // branch sends no audit here.
                    ServerAudit.SendNetworkAccess(m_roleProvider, request.ClientSid.Value, assignedRole, 
                        elevatedAccount, request_data.ClientLogonGuid);
                }

                // Only saves access token for network access, as for run as the access token was saved when the application was started
                lock (m_accessTokenInfo)
                {
                    // The indexer overwrites any token already cached for this network session
                    // instead of throwing on a duplicate key.
                    m_accessTokenInfo[request_data.NetworkSessionId] = accessTokenInfo;
                }
            }

            // AdditionalGroups is never null in the reply; an empty list replaces null.
            var reply = new GetServerAccessTokenReply
            {
                Found = found,
                AccessTokenInfo = accessTokenInfo,
                AdditionalGroups = additionalGroups ?? new List<SidAndAttributes>()
            };
            return reply;
        }

        /// <summary>
        /// Uses the same two-step lookup as GetServerAccessToken, first thread ID to pending
        /// request and then network session ID to loop-back info. Found is true only when both
        /// exist; otherwise both logon IDs stay Luid.Empty.
        /// </summary>
        private GetLoopBackClientLogonInfoReply GetLoopBackClientLogonInfo(ClientContext clientContext, GetLoopBackClientLogonInfoRequest request)
        {
            bool found = false;
            Luid baseLuid = Luid.Empty;
            Luid dzLuid = Luid.Empty;
            PendingServerRequest pendingRequest = null;
            lock (m_pendingServerRequests)
            {
                m_pendingServerRequests.TryGetValue(request.ThreadId, out pendingRequest);
            }
            if (pendingRequest != null)
            {
                LoopBackInfo loopBackInfo = null;
                lock (m_loopBackInfo)
                {
                    m_loopBackInfo.TryGetValue(pendingRequest.NetworkSessionId, out loopBackInfo);
                }
                if (loopBackInfo != null)
                {
                    found = true;
                    baseLuid = loopBackInfo.ClientLogonInfo.BaseLogonId;
                    dzLuid = loopBackInfo.ClientLogonInfo.DzLogonId;
                }
            }

            var reply = new GetLoopBackClientLogonInfoReply
            {
                Found = found,
                BaseLogonId = baseLuid,
                DzLogonId = dzLuid
            };
            return reply;
        }

        /// <summary>
        /// Records a logon failure for a user name. A failed name lookup does not abort the call:
        /// it is logged, and the audit is sent with the well-known Null SID.
        /// </summary>
        private AddLogonFailureAuditTrailReply AddLogonFailureAuditTrail(ClientContext clientContext, AddLogonFailureAuditTrailRequest request)
        {
            if (string.IsNullOrEmpty(request.UserName))
                throw new ArgumentException("User name may not be null or empty", "request.UserName");

            // This sits outside the try, so a not-joined zone propagates and no audit is sent.
            var roleProvider = GetRoleProvider();
            SecurityIdentifier user;

            try {
                user = roleProvider.LookupAccountName(request.UserName);
            } catch (Exception e) {
                Log.Verbose("Unable to find SID for user {0}: {1}", request.UserName, e);
                user = new SecurityIdentifier(WellKnownSidType.NullSid, null);
            }

            Log.Verbose("User SID={0}", user);
            ServerAudit.SendLogonFailure(m_roleProvider, user, request.LogonType, request.Reason);

            var reply = new AddLogonFailureAuditTrailReply();
            return reply;
        }

        /// <summary>
        /// IsDzEnabled checks the service principal name and reports whether the target is
        /// loop-back. A new GUID is returned as NetworkSessionId on every call, whatever the
        /// result.
        /// </summary>
        private IsTargetDzEnabledReply IsTargetDzEnabled(ClientContext clientContext, IsTargetDzEnabledRequest request)
        {
            if (string.IsNullOrEmpty(request.ServicePrincipalName))
                throw new ArgumentException("Service prinicipal name may not be null or empty", "request.ServicePrincipalName");

            // Generate Network Session ID first, in case the target is local
            Guid networkSessionGuid = Guid.NewGuid();
            bool isLoopback = false;

            bool result = IsDzEnabled(request.ServicePrincipalName, request.DzLogonId, out isLoopback);
            var reply = new IsTargetDzEnabledReply { IsTargetDzEnabled = result, NetworkSessionId = networkSessionGuid, IsLoopBack = isLoopback };
            return reply;
        }

        /// <summary>
        /// Runs the main run-as path in order: validate the input and desktop, get the role
        /// provider, run any reauthentication, fetch the token, create stdio pipes if waiting,
        /// start the process, audit, update audit-now state, then cache the pipes and SID.
        /// Reauthentication can return early with RequireAuth, the public key, an IV and the
        /// SessionId, and a later request can then carry the encrypted password.
        /// </summary>
        private AgentMessage RunApplication(ClientContext clientContext, RunApplicationRequest request)
        {
            var application = request.Application;

            if (string.IsNullOrEmpty(application))
                throw new ArgumentException("The application may not be null or empty", "request.Application");
            if (string.IsNullOrEmpty(request.DesktopName))
                throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");

            // Validate some inputs
            var session = GetSession(clientContext.SessionId);
            var desktop = session.Desktops.FirstOrDefault(d => String.Equals(d.Name, request.DesktopName, StringComparison.OrdinalIgnoreCase));
            if (desktop == null)
                throw new ArgumentException(SafeFormat.Format("Unknown desktop '{0}'", request.DesktopName), "request.DesktopName");

            var user = GetActualUser(clientContext);

            string command = application;
            if (!string.IsNullOrEmpty(request.Arguments))
                command += " " + request.Arguments;

            IRoleProvider roleProvider;
            try {
                roleProvider = GetRoleProvider();
            }
            catch (NotJoinedException) {
                // Unlike the role queries, this audit can name the requested role and network
                // roles because the request already carries them.
                ServerAudit.SendRunAsRoleFailure(m_roleProvider, user, clientContext.SessionId, request.RoleReference,
                    desktop.DesktopGuid, command, Properties.Resources.ErrorRunAsRoleNotJoinedToZone,
                    request.DesktopName, request.NetworkRoleReferences, false);
                throw;
            }

            // Check whether role requires authentication
            AuthenticationType authenticationType = 0;
            // Set by the authentication check and passed on to GetRunAsAccessTokenInfo, so both
            // calls work with the same right.
            Right rightCantRequestReauthn;

            // Verify whether the user is allowed to run the application with specified role(s)
            try
            {
                // A result of zero means no reauthentication is needed, and the whole block below
                // is skipped.
                authenticationType |= roleProvider.IsAuthenticationRequiredForApplication(application, request.Arguments,
                    request.RoleReference, request.NetworkRoleReferences, out rightCantRequestReauthn);
                if (authenticationType != 0)
                {
                    var samName = GetActualSamName(clientContext);

                    // Exports the private parameters too, because the key must decrypt the
                    // client's session key below. Only Exponent and Modulus are sent back to the
                    // client.
                    var key = g_provider.ExportParameters(true);
                    MfaSession mfaSession = null;
                    // The test (a | Mfa) == a holds exactly when the Mfa bit is already set. For
                    // example, Password|Mfa is unchanged by OR with Mfa, while Password alone is
                    // changed.
                    if ((authenticationType | AuthenticationType.Mfa) == authenticationType)
                    {
                        if (!string.IsNullOrEmpty(request.SessionId))
                        {
                            // An existing MFA session is found only through the SessionId that the
                            // client sends back.
                            m_mfaSession.TryGetValue(request.SessionId, out mfaSession);
                        }

                        if (mfaSession == null)
                        {
                            // An encrypted password with no MFA session means the session was lost
                            // between steps. An MFA failure is audited and an error returned
                            // rather than opening a new session.
                            if (request.EncryptedPassword != null)
                            {
                                Log.Error("Mising MFA session object");

                                ServerAudit.SendMfaChallengeFailure(m_roleProvider, clientContext.SessionId, user, string.Empty, Properties.Resources.MfaFailLocalSessionExpires);
                                return new AgentErrorReply
                                {
                                    ShortMessage = Properties.Resources.MfaFailLocalSessionExpires,
                                    Detail = Properties.Resources.MfaFailLocalSessionExpires
                                };
                            }

                            var cachedSessionId = request.SessionId;
                            // TryCreateMfaSession can replace the ID through ref. The new ID is
                            // written back into request.SessionId so every reply below returns it,
                            // and the session gets a cloud HTTP service built from the connector
                            // status.
                            if (TryCreateMfaSession(samName.ToUpn(user), user, clientContext.ProcessId, ref cachedSessionId, out mfaSession))
                            {
                                request.SessionId = cachedSessionId;
                                mfaSession.Service = new CloudHttpService(CloudHttpService.Type.dzdoexecute, roleProvider.GetConnectorStatus());
                            }
                            else
                            {
                                throw new Exception("Failed to create MFA session.");
                            }
                        }
                    }

                    // An encrypted password marks the second step. Without one, the else branch
                    // returns only the key, IV and SessionId.
                    if (request.EncryptedPassword != null)
                    {
                        var canRequestReauthn = true;
                        var errorCode = 0;
                        // The package is decrypted with the exported key pair and disposed when
                        // the block ends.
                        using (var authPackage = AuthenticationPackage.DecryptAuthPackage(request.EncryptedPassword, request.IV, request.EncryptedSessionKey, key))
                        {
                            // The password is checked only when the Password bit is set, but an
                            // MFA-only request still needs EncryptedPassword to reach the MFA
                            // check. Authenticate reports whether a retry is allowed and a Win32
                            // error code.
                            if ((authenticationType | AuthenticationType.Password) == authenticationType && !Authenticate(clientContext, authPackage, user, out canRequestReauthn, out errorCode))
                            {
                                // A nonzero error code becomes its system message text; zero falls
                                // back to the generic authentication-failed resource.
                                var details = errorCode != 0 ? new Win32Exception(errorCode).Message : Properties.Resources.ErrorAuthenticationFailed;
                                // update for separation of run as and reauthentication
                                if (!canRequestReauthn)
                                {
                                    // Zeroing the flags sends RequireAuth = 0 in the reply and
                                    // marks the audit as not reauthenticated, so the client is not
                                    // prompted to retry.
                                    authenticationType = 0;
                                }
                                ServerAudit.SendRunAsRoleFailure(m_roleProvider, user, clientContext.SessionId, request.RoleReference,
                                    desktop.DesktopGuid, command, details, request.DesktopName, request.NetworkRoleReferences, authenticationType != 0);
                                // The reply repeats the public key with a fresh IV so the client
                                // can encrypt a retry.
                                return new RunApplicationReply { User = samName, RequireAuth = authenticationType, LastErrorCode = errorCode, PublicKeyExponent = key.Exponent, PublicKeyModulus = key.Modulus, IV = DataProtector.GetInitialVector(), SessionId = request.SessionId };
                            }

                            if ((authenticationType | AuthenticationType.Mfa) == authenticationType)
                            {
                                // The MFA session must belong to the client process that created
                                // it; any other process ID gets the session-expired error.
                                if (mfaSession.ProcessId != clientContext.ProcessId)
                                {
                                    Log.Error("Invalid MFA session");
                                    ServerAudit.SendMfaChallengeFailure(m_roleProvider, clientContext.SessionId, user, string.Empty, Properties.Resources.MfaFailLocalSessionExpires);
                                    return new AgentErrorReply { ShortMessage = Properties.Resources.MfaFailLocalSessionExpires, Detail = Properties.Resources.MfaFailLocalSessionExpires };
                                }

                                // While Success is not true, whether pending or false, the reply
                                // asks for authentication again with the same SessionId; only
                                // false is logged.
                                if (mfaSession == null || mfaSession.Success != true)
                                {
                                    if (mfaSession.Success == false)
                                    {
                                        Log.Verbose("Unsuccessful MFA");
                                    }
                            
                                    return new RunApplicationReply { User = samName, RequireAuth = authenticationType, LastErrorCode = errorCode, PublicKeyExponent = key.Exponent, PublicKeyModulus = key.Modulus, IV = DataProtector.GetInitialVector(), SessionId = request.SessionId };
                                }
                                else if (mfaSession.Success == true)
                                {
                                    Log.Verbose("Successful MFA");
                                    // A successful session is removed so it cannot authorize
                                    // another run; a failed removal is only logged.
                                    if (!TryRemoveMfaSession(request.SessionId))
                                    {
                                        Log.Verbose("Failed to remove MFA session");
                                    }
                                }
                            }
                        }
                    }
                    else  // exchange key, OOB MFA channel, authentication required
                    {
                        // First step: nothing is verified yet, and the client gets what it needs
                        // to encrypt a password and, if MFA applies, the session ID.
                        return new RunApplicationReply { User = samName, RequireAuth = authenticationType, PublicKeyExponent = key.Exponent, PublicKeyModulus = key.Modulus, IV = DataProtector.GetInitialVector(), SessionId = request.SessionId };
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the reauthentication block is audited and wrapped, while the
                // early returns above leave without an audit from this handler.
                Log.Verbose("Failed to do reauthentication: {0}", e);
                ServerAudit.SendRunAsRoleFailure(m_roleProvider, user, clientContext.SessionId, request.RoleReference,
                    desktop.DesktopGuid, command, SafeFormat.Format(Properties.Resources.ErrorReauthentication, e.Message),
                    request.DesktopName, request.NetworkRoleReferences, authenticationType != 0);
                throw new Exception("Failed to do reauthentication", e);
            }

            AccessTokenInfo accessTokenInfo;
            List<SidAndAttributes> additionalSids;
            ElevatedAccount elevatedAccount;
            bool shouldAudit, runAsCurrentDirectory;
            string applicationName, commandLine;
            try
            {
                // Besides the token, extra SIDs, elevated account and audit flag, the provider
                // resolves the final application name, command line and whether to use the current
                // directory.
                roleProvider.GetRunAsAccessTokenInfo(user, request.Application, request.Arguments, rightCantRequestReauthn,
                    request.RoleReference, request.NetworkRoleReferences, ServerAudit.IsAuditingAvailable(),
                    out accessTokenInfo, out additionalSids, out elevatedAccount, out shouldAudit, out applicationName, out commandLine, out runAsCurrentDirectory);

                Log.Verbose("User is authorized to use role '{0}' to execute '{1}'", request.RoleReference, command);
            }
            catch (Exception e)
            {
                Log.Verbose("User is not authorized to use role '{0}' to execute '{1}': {2}", request.RoleReference, command, e);
                // An authorization failure is audited with the provider's message and rethrown
                // unchanged.
                ServerAudit.SendRunAsRoleFailure(m_roleProvider, user, session.SessionId, request.RoleReference,
                    desktop.DesktopGuid, command, e.Message,
                    request.DesktopName, request.NetworkRoleReferences, authenticationType != 0);
                throw;
            }

            // True only when this run needs auditing and the desktop is not already flagged, so
            // the state update below is skipped for a flagged desktop.
            var auditNow = !desktop.AuditNow && shouldAudit;

            // When not waiting for exit, no pipes exist and all three handles stay IntPtr.Zero for
            // RunProcess.
            PipeStream pipeIn = null, pipeOut = null, pipeErr = null;
            var accessTokenService = IntPtr.Zero;
            var accessTokenClient = IntPtr.Zero;
            var accessTokenDzshClient = IntPtr.Zero;
            var runDzshAsUser = false;

            if (request.WaitForExit)
            {
                // Create pipes for the client's (i.e. dzsh.exe) stdin/out/err which dzdo will
                // pass to the actual application before running it
                var pipeSecurity = CreatePipeSecurity(UserSid);
                // Each pipe allows a single instance in byte mode with asynchronous I/O, one-byte
                // buffers and an inheritable handle, secured by CreatePipeSecurity(UserSid).
                pipeIn = new NamedPipeServerStream(request.StdinPipeName,
                    PipeDirection.InOut, 1 /* maxNumberOfServerInstances */,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1 /* inBufferSize */, 1 /* outBufferSize */,
                    pipeSecurity, HandleInheritability.Inheritable, PipeAccessRights.ChangePermissions);
                pipeOut = new NamedPipeServerStream(request.StdoutPipeName,
                    PipeDirection.InOut, 1 /* maxNumberOfServerInstances */,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1 /* inBufferSize */, 1 /* outBufferSize */,
                    pipeSecurity, HandleInheritability.Inheritable, PipeAccessRights.ChangePermissions);
                pipeErr = new NamedPipeServerStream(request.StderrPipeName,
                    PipeDirection.InOut, 1 /* maxNumberOfServerInstances */,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1 /* inBufferSize */, 1 /* outBufferSize */,
                    pipeSecurity, HandleInheritability.Inheritable, PipeAccessRights.ChangePermissions);

                // DangerousGetHandle returns raw handles without holding a reference, so the pipe
                // objects must stay alive until the process uses them; they are cached below.
                accessTokenService = pipeIn.SafePipeHandle.DangerousGetHandle();
                accessTokenClient = pipeOut.SafePipeHandle.DangerousGetHandle();
                accessTokenDzshClient = pipeErr.SafePipeHandle.DangerousGetHandle();

                // on win2k3, a remote logon type token can't be duplicated by dzdo, so dzsh.exe is not run as the user
                runDzshAsUser = !(Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 2)
                    || session.LogonType != LogonType.Remote;
            }

            int processId;
            int threadId = 0;
            IntPtr hProcess;

            LogonInfo originalClientLogonInfo;
            try
            {
                // runAsCurrentDirectory passes a null start directory instead of request.StartIn.
                // The call returns the original client logon info used by the success audit, the
                // thread ID and the process handle.
                processId = RunProcess(clientContext,
                    applicationName,
                    commandLine,
                    runAsCurrentDirectory ? null : request.StartIn,
                    request.DesktopName,
                    request.EnvironmentVariables,
                    request.RoleReference, request.NetworkRoleReferences,
                    accessTokenInfo, additionalSids, elevatedAccount, shouldAudit,
                    false,
                    request.ParentProcessId,
                    request.WaitForExit, runDzshAsUser,
                    accessTokenService,
                    accessTokenClient,
                    accessTokenDzshClient,
                    null,
                    out originalClientLogonInfo,
                    out threadId,
                    out hProcess,
                    request.MapNetworkDrives);
            }
            catch (Exception ex)
            {
                ServerAudit.SendRunAsRoleFailure(m_roleProvider, user, session.SessionId, request.RoleReference,
                    desktop.DesktopGuid, command, ex.Message, desktop.Name, request.NetworkRoleReferences, authenticationType != 0);
                throw;
            }

            // Success is audited only after RunProcess returns, with the logon GUID of the
            // original client logon.
            ServerAudit.SendRunAsRoleSuccess(m_roleProvider, user, session.SessionId, request.RoleReference, 
                elevatedAccount, originalClientLogonInfo.LogonGuid, desktop.DesktopGuid, command, authenticationType != 0, request.DesktopName,
                request.NetworkRoleReferences);

            if (auditNow)
            {
                // The flag is set before sending, so later privileged runs in this desktop skip
                // the update.
                desktop.AuditNow = true;

                Log.Verbose("Sending updated audit state to wdad because a privileged process is being run");
                var updatedAuditState = CreateAuditState();
                ServerAudit.UpdateAuditState(updatedAuditState);
            }

            if (request.WaitForExit)
            {
                // Cache the pipe streams after the process is created, the pipe streams will be picked up after
                // thread resumption which is handled by dzdo
                lock (m_redirectPipes)
                {
                    // Keyed by process ID; a repeated ID replaces the earlier pipe list.
                    m_redirectPipes[processId] = new List<PipeStream> { pipeIn, pipeOut, pipeErr };
                }

                // Cache the SID of the user running this app - when the process exits we will update the
                // audit state on dzagent in case it was started in audit now mode
                lock (m_suspendedAppSid)
                {
                    // Keyed by thread ID, so the exit handling can find which user's audit state
                    // to update.
                    m_suspendedAppSid[threadId] = user;
                }
            }

            // Returns the process and thread IDs and the process handle from RunProcess.
            var reply = new RunApplicationReply { ProcessId = processId, ThreadId = threadId, ProcessHandle = hProcess };
            return reply;
        }
    }
}
