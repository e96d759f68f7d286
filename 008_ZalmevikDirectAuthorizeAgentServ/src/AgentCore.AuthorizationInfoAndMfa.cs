/*
 * Handles agent requests from local clients: it reports a user's role and sessions, drops stored
 * logon info, hands out access tokens per network session, runs multi-factor authentication,
 * records exit-windows flags and launches the authorization center under a computed token. Each
 * MFA request goes through an MfaSession kept in m_mfaSession under a random key.
 * StartAuthentication and AdvanceAuthentication look that session up by key and require the
 * caller's process ID to match the one stored with it. When the online challenge throws,
 * StartAuthentication falls back to StartOfflineChallenge, which either waives MFA or offers a
 * single offline passcode mechanism whose answer is checked locally. Outcomes are written into a
 * per-user OfflineProfile, keyed by the upper-cased SID string, and reported through ServerAudit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Mfa;
using Zalmevik.DirectAuthorize.Session.Common;
using Zalmevik.DirectAudit.Common.Dz;
using Zalmevik.DirectAuthorize.Agent.Service.Properties;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public partial class AgentCore: IDisposable, IAgentState
    {
        /// <summary>
        /// Reports on the calling client's own user. CollectAuthorizationInfo fills the role,
        /// sessions and auditing availability, and the other reply fields are copied from agent
        /// fields. The request argument is not read.
        /// </summary>
        private GetAuthorizationInfoReply GetAuthorizationInfo(ClientContext clientContext, GetAuthorizationInfoRequest request)
        {
            var roleProvider = GetRoleProvider();
            AuthorizationRoleInfo localRole;
            List<AuthorizationSession> sessions;
            bool isAuditingAvailable;

            // Both identity values come from the caller's context, so this path only ever
            // describes the caller's own account.
            var actualUser = GetActualUser(clientContext);
            var actualSamName = GetActualSamName(clientContext);
            CollectAuthorizationInfo(roleProvider, actualUser, out localRole, out sessions, out isAuditingAvailable);
            return new GetAuthorizationInfoReply
            {
                SamName = actualSamName,
                RoleInfo = localRole,
                Sessions = sessions,
                Version = m_suiteVersion,
                Computer = m_machine,
                JoinedDomain = m_domain,
                ZoneCanonicalName = CurrentZoneCanonicalName,
                AgentState = m_currentState,
                IsAuditingAvailable = isAuditingAvailable
            };
        }

        /// <summary>
        /// Works like GetAuthorizationInfo, but for the account named in the request instead of the
        /// caller. The SID comes from looking up request.SamName through the role provider, and the
        /// reply echoes that name exactly as it was given.
        /// </summary>
        private GetAuthorizationInfoExReply GetAuthorizationInfoEx(ClientContext clientContext, GetAuthorizationInfoExRequest request)
        {
            // A null name is rejected before any lookup is made.
            if (request.SamName == null) throw new ArgumentNullException("request.SamName");

            var roleProvider = GetRoleProvider();
            SecurityIdentifier actualUser = null;
            var actualSamName = request.SamName;
            try
            {
                actualUser = roleProvider.LookupAccountName(actualSamName.ToString());

                actualSamName = request.SamName;
            }
            catch (ZalmevikException)
            {
                // Agent exceptions pass through unchanged, so their own message reaches the
                // caller.
                throw;
            }
            catch (Win32Exception e)
            {
                // Win32 failures are wrapped in a message with the account name and the system
                // text, and the original is kept as the inner exception.
                throw new Exception(SafeFormat.Format(Resources.ErrorRetrieveSIDWithReason, actualSamName, e.Message), e);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its detail. The exception thrown to the caller
                // carries only the account name and has no inner exception.
                Log.Error(SafeFormat.Format(Resources.ErrorRetrieveSIDWithReason, actualSamName, ex.Message));

                throw new Exception(SafeFormat.Format(Resources.ErrorRetrieveSID, actualSamName));
            }

            AuthorizationRoleInfo localRole;
            List<AuthorizationSession> sessions;
            bool isAuditingAvailable;
            CollectAuthorizationInfo(roleProvider, actualUser, out localRole, out sessions, out isAuditingAvailable);
            return new GetAuthorizationInfoExReply
            {
                SamName = actualSamName,
                RoleInfo = localRole,
                Sessions = sessions,
                Version = m_suiteVersion,
                Computer = m_machine,
                JoinedDomain = m_domain,
                ZoneCanonicalName = CurrentZoneCanonicalName,
                AgentState = m_currentState,
                IsAuditingAvailable = isAuditingAvailable
            };

        }

        /// <summary>
        /// Drops the stored logon info for the given logon ID. A missing entry is only logged at
        /// verbose level, and the reply is the same either way.
        /// </summary>
        private ClearLogonInfoReply ClearLogonInfo(ClientContext clientContext, ClearLogonInfoRequest request)
        {
            if (RemoveLogonInfo(request.DzLogonId))
            {
                Log.Verbose("LogonInfo for Logon ID {0} is removed", request.DzLogonId);
            }
            else
            {
                Log.Verbose("LogonInfo for Logon ID {0} cannot be found", request.DzLogonId);
            }

            return new ClearLogonInfoReply();
        }

        /// <summary>
        /// Returns the access token info for a network session. The entry in m_accessTokenInfo can
        /// be taken only once, because it is removed as it is read. A second call for the same ID
        /// therefore falls through to the loopback record.
        /// </summary>
        private GetNetworkSessionAccessTokenReply GetNetworkSessionAccessToken(ClientContext clientContext, GetNetworkSessionAccessTokenRequest request)
        {
            AccessTokenInfo accessTokenInfo = null;

            // If AccessTokenInfo is found, return it.
            lock (m_accessTokenInfo)
            {
                // TryGetValue and Remove run under one lock, so two callers can never both take
                // the same entry.
                if (m_accessTokenInfo.TryGetValue(request.NetworkSessionId, out accessTokenInfo))
                    m_accessTokenInfo.Remove(request.NetworkSessionId);
            }

            // If AccessTokenInfo is not found, it means service is restarted in the middle of a session.
            // In this case, the dzdo AccessTokenInfo can be retrieved with LoopBackInfo.ClientAccessToken
            if (accessTokenInfo == null)
            {
                LoopBackInfo loopBackInfo;
                lock (m_loopBackInfo)
                {
                    // If neither record exists, the call fails with an exception that names the
                    // session ID.
                    if (!m_loopBackInfo.TryGetValue(request.NetworkSessionId, out loopBackInfo))
                        throw new Exception(SafeFormat.Format("Access token cannot be found for network session with ID {0}", request.NetworkSessionId));
                }
                // The loopback record is read outside the lock, and it stays in m_loopBackInfo.
                accessTokenInfo = loopBackInfo.ClientAccessToken;
            }
            return new GetNetworkSessionAccessTokenReply
            {
                AccessTokenInfo = accessTokenInfo
            };
        }
        /// <summary>
        /// Registers a new MFA session under a fresh GUID string key. The key is written back
        /// through the ref parameter so the caller can hand it to the client. If TryAdd fails, the
        /// new session is disposed, session comes back null and the method returns false.
        /// </summary>
        private bool TryCreateMfaSession(string upn, SecurityIdentifier sid, int processId, ref string key, out MfaSession session)
        {
            // Any key passed in is overwritten before use.
            key = Guid.NewGuid().ToString();
            session = new MfaSession(new MfaUser(upn, sid), processId);
            bool result = m_mfaSession.TryAdd(key, session);
            if (!result)
            {
                session.Dispose();
                session = null;
            }

            return result;
        }

        /// <summary>
        /// Removes and disposes the session for the key. It returns false when the key is absent,
        /// and then nothing is disposed.
        /// </summary>
        private bool TryRemoveMfaSession(string key)
        {
            MfaSession session = null;
            if (m_mfaSession.TryRemove(key, out session))
            {
                session.Dispose();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the stored offline profile for a SID, or builds a new one that holds only the
        /// SID. A new profile is not stored here; it is kept only after SaveOfflineProfile is
        /// called.
        /// </summary>
        private OfflineProfile GetOfflineProfile(SecurityIdentifier sid)
        {
            OfflineProfile profile = null;
            // SaveOfflineProfile builds its key the same way, from profile.Sid upper-cased.
            string key = sid.ToString().ToUpper();
            bool bExists = false;

            // A lookup that throws is logged as an invalid stored profile. A fresh profile then
            // takes its place in the result.
            try
            {
                if (m_mfaOfflineProfiles.TryGetValue(key, out profile))
                {
                    Log.Verbose("Use existing offline profile for user '{0}'", key);
                    bExists = true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Detected invalid offline profile for user '{0}' : {1}", key, e);
            }

            if (!bExists)
            {
                Log.Verbose("Create new offline profile for user '{0}'", key);

                profile = new OfflineProfile
                {
                    Sid = new Zalmevik.Cfw.SerializableSid(sid)
                };
            }

            return profile;
        }

        /// <summary>
        /// Stores the profile through SetValueIfUnlocked, under the upper-cased SID string key that
        /// GetOfflineProfile reads.
        /// </summary>
        private void SaveOfflineProfile(OfflineProfile profile)
        {
            string key = profile.Sid.ToString().ToUpper();
            Log.Verbose("Save offline profile for user '{0}'", key);
            m_mfaOfflineProfiles.SetValueIfUnlocked(key, profile);
        }

        /// <summary>
        /// Sets up the offline passcode of the client's own user: the new shared token goes into
        /// the user's offline profile once the passcode shows that the user's authenticator app
        /// holds it. A wrong passcode leaves the profile as it was.
        /// </summary>
        private SetOfflinePasscodeReply SetOfflinePasscode(ClientContext clientContext, SetOfflinePasscodeRequest request)
        {
            if (!IsOfflinePasscode(request.SharedToken, request.Passcode))
                return new SetOfflinePasscodeReply { Succeeded = false };
            SaveOfflineSharedToken(GetActualUser(clientContext), request.SharedToken);
            return new SetOfflinePasscodeReply { Succeeded = true };
        }

        /// <summary>
        /// Loads or creates the user's offline profile, replaces only its shared token and saves
        /// it. The recorded online and offline MFA success fields are kept as they were.
        /// </summary>
        internal void SaveOfflineSharedToken(SecurityIdentifier user, string sharedToken)
        {
            var profile = GetOfflineProfile(user);
            profile.SharedToken = sharedToken;
            SaveOfflineProfile(profile);
        }

        /// <summary>
        /// Starts an MFA challenge for the session named by request.SessionId. If the session is
        /// missing or belongs to another process, the failure is audited and an error reply with
        /// the local-session-expired text is returned. The online service is tried first. If
        /// anything in that path throws, the offline challenge is started instead.
        /// </summary>
        private AgentMessage StartAuthentication(ClientContext clientContext, StartAuthenticationRequest request)
        {
            AgentMessage message = null;
            MfaSession session = null;
            var actualUser = GetActualUser(clientContext);

            // A session that exists under the key but was created for a different process is
            // treated as missing.
            if (m_mfaSession.TryGetValue(request.SessionId, out session) && session.ProcessId == clientContext.ProcessId)
            {
                try
                {
                    Log.Verbose("Start authenticating a new MFA request...");
                    // Success is cleared before each start, so a previous success does not carry
                    // over to the new challenge.
                    session.Success = false;
                    var bResponse = session.Service.StartChallenge(session.User);

                    // Update the online/offline status
                    IRoleProvider roleProvider;
                    // The role provider reference is read under m_stateMutex and then used outside
                    // the lock.
                    lock (m_stateMutex)
                        roleProvider = m_roleProvider;
                    // Connector status is pushed after StartChallenge returns, so it reflects the
                    // outcome of that call.
                    roleProvider.UpdateConnectorStatus(session.Service.ConnectorStatus);

                    message = new StartAuthenticationReply();

                    if (bResponse is CallResponse)
                    {
                        HandleCallResponse((CallResponse)bResponse, session, clientContext.SessionId, actualUser, string.Empty);
                        ((StartAuthenticationReply)message).CallResponse = (CallResponse)bResponse;
                    }
                    else if (bResponse is ChallengeResponse)
                    {
                        HandleChallengeResponse((ChallengeResponse)bResponse, session, clientContext.SessionId, actualUser);
                        ((StartAuthenticationReply)message).ChallengeResponse = (ChallengeResponse)bResponse;
                    }
                    else
                    {
                        // An unknown response type throws, so it also falls into the offline path
                        // below.
                        throw new Exception("Unhandled response type");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(string.Format(Resources.MfaFailException, e));

                    // Start offline Mfa
                    var bResponse = StartOfflineChallenge(session);

                    message = new StartAuthenticationReply();
                    if (bResponse is CallResponse)
                    {
                        // isOfflineMfaIgnored is set here. A waived MFA still saves the profile
                        // but sets neither the offline success fields nor a success audit.
                        HandleCallResponse((CallResponse)bResponse, session, clientContext.SessionId, actualUser, string.Empty, isOfflineMfa:true, isOfflineMfaIgnored:true);
                        ((StartAuthenticationReply)message).CallResponse = (CallResponse)bResponse;
                    }
                    else if (bResponse is ChallengeResponse)
                    {
                        HandleChallengeResponse((ChallengeResponse)bResponse, session, clientContext.SessionId, actualUser);
                        ((StartAuthenticationReply)message).ChallengeResponse = (ChallengeResponse)bResponse;
                    }
                    else
                    {
                        throw new Exception("Unhandled response type");
                    }
                }
            }
            else
            {
                Log.Error("Mising MFA session object");

                ServerAudit.SendMfaChallengeFailure(m_roleProvider, clientContext.SessionId, actualUser, string.Empty, Resources.MfaFailLocalSessionExpires);

                message = new AgentErrorReply
                {
                    ShortMessage = Resources.MfaFailLocalSessionExpires,
                    Detail = Resources.MfaFailLocalSessionExpires
                };
            }

            return message;
        }

        /// <summary>
        /// Picks the offline MFA state from agent settings by service type; only mfalogin and
        /// dzdoexecute are known, and any other type throws. MFA is waived with a successful
        /// CallResponse in two cases: the state is Disabled, or it is Enabled and the user's
        /// profile has no shared token. Any other state, including values besides Disabled and
        /// Enabled, yields a challenge. That challenge has one challenge set holding one offline
        /// passcode mechanism.
        /// </summary>
        private Zalmevik.DirectAuthorize.Agent.Common.RestResponses.Response StartOfflineChallenge(MfaSession session)
        {
            OfflineMfaState state;
            if (session.Service.ServiceType == CloudHttpService.Type.mfalogin)
                state = AgentSettings.OfflineMfaModeLogin;
            else if (session.Service.ServiceType == CloudHttpService.Type.dzdoexecute)
                state = AgentSettings.OfflineMfaModeDzdo;
            else
                throw new NotSupportedException("Unknown service type");

            bool bIgnoreMfa = false;

            if (state == OfflineMfaState.Disabled)
            {
                Log.Verbose("Offline Mfa is disabled.");
                bIgnoreMfa = true;
            }
            else if (state == OfflineMfaState.Enabled)
            {
                var sid = session.User.Sid;
                var profile = GetOfflineProfile(sid);

                // Ignore offline MFA if OP has not been configured
                if (string.IsNullOrEmpty(profile.SharedToken))
                {
                    Log.Warning("Offline Mfa is ignored because no offline authentication profile setup for user '{0}'", sid);
                    bIgnoreMfa = true;
                }
            }

            if (bIgnoreMfa)
            {
                return new Zalmevik.DirectAuthorize.Agent.Common.RestResponses.CallResponse { Success = true };
            }
            else
            {
                var challengeMechanism = new Zalmevik.DirectAuthorize.Agent.Common.RestResponses.ChallengeMechanism();
                // AdvanceAuthentication sends answers carrying this exact ID to the local passcode
                // check instead of the online service.
                challengeMechanism.MechanismId = "7D64B042-9B46-4C5C-B910-4D43CABF4D00";
                challengeMechanism.Name = "OP";
                challengeMechanism.FullName = "Offline Passcode";
                challengeMechanism.AnswerType = "Text";
                challengeMechanism.PromptSelectMech = "Offline Passcode";
                challengeMechanism.PromptMechChosen = "Enter Offline Passcode";

                var challengeMechanisms = new List<Zalmevik.DirectAuthorize.Agent.Common.RestResponses.ChallengeMechanism>();
                challengeMechanisms.Add(challengeMechanism);

                var challenges = new Zalmevik.DirectAuthorize.Agent.Common.RestResponses.Challenges();
                challenges.Mechanisms = challengeMechanisms;

                var challengesList = new List<Zalmevik.DirectAuthorize.Agent.Common.RestResponses.Challenges>();
                challengesList.Add(challenges);

                var challengeResult = new Zalmevik.DirectAuthorize.Agent.Common.RestResponses.ChallengeResult();
                challengeResult.Challenges = challengesList;

                var response = new Zalmevik.DirectAuthorize.Agent.Common.RestResponses.ChallengeResponse();
                response.Result = challengeResult;
                // The result session ID is a new GUID that this code does not keep.
                response.Result.SessionId = Guid.NewGuid().ToString();
                // "NewPackage" is one of the two summaries that HandleAdvanceAuthentication counts
                // as success.
                response.Result.Summary = "NewPackage";
                response.Success = true;

                return response;
            }
        }

        /// <summary>
        /// Sends the user's answer for one mechanism, after the same session and process check as
        /// StartAuthentication. An answer for the offline passcode mechanism is verified locally
        /// with VerifyMfaOfflinePasscode. Any other answer goes to the online service, whose
        /// CallResponse or AuthenticationResponse is then audited. There is no offline fallback
        /// here: any exception is logged, audited as a challenge failure and returned as an error
        /// reply carrying the exception message.
        /// </summary>
        private AgentMessage AdvanceAuthentication(ClientContext clientContext, AdvanceAuthenticationRequest request)
        {
            AgentMessage message = null;
            MfaSession session = null;
            var actualUser = GetActualUser(clientContext);

            if (m_mfaSession.TryGetValue(request.SessionId, out session) && session.ProcessId == clientContext.ProcessId)
            {
                try
                {
                    Log.Verbose("Sending MFA data...");

                    if (request.AdvanceAuthentication.MechanismId == "7D64B042-9B46-4C5C-B910-4D43CABF4D00")
                    {
                        message = new AdvanceAuthenticationReply();

                        var response = new CallResponse();
                        bool bSuccess = VerifyMfaOfflinePasscode(session, request.AdvanceAuthentication.Answer);
                        response.Success = bSuccess;

                        // isOfflineMfa is set and isOfflineMfaIgnored is not. A correct passcode
                        // therefore records LastOfflineMfaSuccess with its time and sends a
                        // success audit.
                        HandleCallResponse(response, session, clientContext.SessionId, actualUser, request.MechanismName, isOfflineMfa:true);
                        ((AdvanceAuthenticationReply)message).CallResponse = response;
                    }
                    else
                    {
                        var bResponse = session.Service.AdvanceAuthentication(request.MechanismName, request.AdvanceAuthentication);

                        message = new AdvanceAuthenticationReply();

                        if (bResponse is CallResponse)
                        {
                            HandleCallResponse((CallResponse)bResponse, session, clientContext.SessionId, actualUser, request.MechanismName);
                            ((AdvanceAuthenticationReply)message).CallResponse = (CallResponse)bResponse;
                        }
                        else if (bResponse is AuthenticationResponse)
                        {
                            HandleAdvanceAuthentication((AuthenticationResponse)bResponse, clientContext.SessionId, session.User.Sid, request.MechanismName);
                            ((AdvanceAuthenticationReply)message).AuthenticationResponse = (AuthenticationResponse)bResponse;
                        }
                        else
                        {
                            throw new Exception("Unhandled response type");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(string.Format(Resources.MfaFailException, e));
                    ServerAudit.SendMfaChallengeFailure(m_roleProvider, clientContext.SessionId, actualUser, request.MechanismName, string.Format(Resources.MfaFailException, e.Message));

                    message = new AgentErrorReply
                    {
                        ShortMessage = e.Message,
                        Detail = e.Message
                    };
                }
            }
            else
            {
                Log.Error("Mising MFA session object");

                ServerAudit.SendMfaChallengeFailure(m_roleProvider, clientContext.SessionId, actualUser, string.Empty, Resources.MfaFailLocalSessionExpires);

                message = new AgentErrorReply
                {
                    ShortMessage = Resources.MfaFailLocalSessionExpires,
                    Detail = Resources.MfaFailLocalSessionExpires
                };
            }

            return message;
        }

        /// <summary>
        /// Applies a call result to the session and to the user's offline profile. On success it
        /// sets session.Success and stamps the online or offline success fields with UtcNow, except
        /// the offline fields when isOfflineMfaIgnored is set. The profile is saved in every
        /// success case, and the success audit is skipped only for ignored offline MFA. On failure,
        /// the audit reason combines the exception text and error code: Exception "X" with
        /// ErrorCode 5 gives "X (5)", and an empty exception gives an empty reason.
        /// </summary>
        private void HandleCallResponse(CallResponse response, MfaSession session, int sessionId, SecurityIdentifier actualUserSid, string mechanismName, bool isOfflineMfa = false, bool isOfflineMfaIgnored = false)
        {
            if (response != null && response.Success)
            {
                session.Success = true;
                OfflineProfile profile = GetOfflineProfile(session.User.Sid);

                if (isOfflineMfa)
                {
                    if (!isOfflineMfaIgnored)
                    {
                        // session.Success was set just above, so this always stores true.
                        profile.LastOfflineMfaSuccess = session.Success;
                        profile.LastOfflineMfaSuccessTime = DateTime.UtcNow;
                    }
                }
                else
                {
                    profile.LastOnlineMfaSuccess = session.Success;
                    profile.LastOnlineMfaSuccessTime = DateTime.UtcNow;
                }

                SaveOfflineProfile(profile);

                if (!isOfflineMfaIgnored)
                    ServerAudit.SendMfaChallengeSuccess(m_roleProvider, sessionId, session.User.Sid, mechanismName);
            }
            else
            {
                ServerAudit.SendMfaChallengeFailure(m_roleProvider, sessionId, session.User.Sid, mechanismName, string.IsNullOrEmpty(response.Exception) ? string.Empty : string.Format("{0} ({1})", response.Exception, response.ErrorCode));
            }
        }

        /// <summary>
        /// Audits only problem cases. A successful response whose first challenge set offers
        /// exactly one mechanism named RESET is audited as a failure with the password-reset text.
        /// Other successes send no audit, and a failed response is audited with its exception text
        /// and error code.
        /// </summary>
        private void HandleChallengeResponse(ChallengeResponse response, MfaSession session, int sessionId, SecurityIdentifier actualUserSid)
        {
            if (response != null && response.Success)
            {
                // For special case in case of force password reset, we audit it as failure since user needs
                // to re-authenticate.
                var challenges = response.Result.Challenges[0];
                // Only the first challenge set is checked, and at least one set is assumed to be
                // present.
                if (challenges.Mechanisms.Count == 1 && challenges.Mechanisms[0].Name == "RESET")
                {
                    ServerAudit.SendMfaChallengeFailure(m_roleProvider, sessionId, session.User.Sid, "RESET", Resources.MfaFailPasswordReset);
                }
            }
            else
            {
                ServerAudit.SendMfaChallengeFailure(m_roleProvider, sessionId, session.User.Sid, string.Empty, string.IsNullOrEmpty(response.Exception) ? string.Empty : string.Format("{0} ({1})", response.Exception, response.ErrorCode));
            }
        }

        /// <summary>
        /// Sends a success audit only when the summary is NewPackage or StartNextChallenge; other
        /// successful summaries send nothing. A failure is audited with the response message, or an
        /// empty reason when there is none.
        /// </summary>
        private void HandleAdvanceAuthentication(AuthenticationResponse response, int sessionId, SecurityIdentifier actualUserSid, string mechanismName)
        {
            if (response != null && response.Success)
            {
                if (response.Result.Summary == "NewPackage" || response.Result.Summary == "StartNextChallenge")
                {
                    ServerAudit.SendMfaChallengeSuccess(m_roleProvider, sessionId, actualUserSid, mechanismName);
                }
            }
            else
            {
                ServerAudit.SendMfaChallengeFailure(m_roleProvider, sessionId, actualUserSid, mechanismName, string.IsNullOrEmpty(response.Message) ? string.Empty : response.Message);
            }
        }

        /// <summary>
        /// Records shutdown flags and a reason on the client's session, but only when the user
        /// logged on to that terminal session lacks SeShutdownPrivilege. When the logged-on user
        /// holds the privilege, nothing changes. The reply is empty in every case.
        /// </summary>
        private SetExitWindowsReply SetExitWindows(ClientContext clientContext, SetExitWindowsRequest request)
        {
            var clientSession = GetSession(clientContext.SessionId);

            // The session identity and its token wrapper are both disposed when the using blocks
            // end.
            using (var clientWs = Zalmevik.Cfw.TsAPI.GetWindowsIdentity((uint) clientContext.SessionId))
            using (var tokenWs = new AccessToken(clientWs))
            {
                if (!tokenWs.WindowsPrivileges.Any(w => w.PrivilegeName.Equals("SeShutdownPrivilege")))
                {
                    Log.Verbose("Logon user does not have shutdown privilege");

                    // Set the shutdownFlags only if the client has been granted shutdown privilege
                    bool hasShutdownPriv = clientContext.AccessToken.WindowsPrivileges.Any(w => w.PrivilegeName.Equals("SeShutdownPrivilege"));
                    Log.Verbose(hasShutdownPriv ? "Client has shutdown privilege" : "Client does not have shutdown privilege");

                    // For example, Flags 0 is always recorded, while nonzero flags from a client
                    // without the privilege are dropped and the session keeps its previous values.
                    if (request.Flags == 0 || hasShutdownPriv)
                    {
                        Log.Verbose("Setting ShutdownFlags: {0}, ShutdownReason: {1}", request.Flags, request.Reason);
                        clientSession.ShutdownFlags = request.Flags;
                        clientSession.ShutdownReason = request.Reason;
                    }
                }
            }

            return new SetExitWindowsReply();
        }

        /// <summary>
        /// Launches the authorization center executable on a named desktop in the caller's session.
        /// The caller must be the DZ_TRAY_EXE executable in the current directory, and the desktop
        /// must exist in the session. The run-as token info comes from the role provider, using the
        /// desktop's logon roles. RunProcess then starts the process with that token info and the
        /// caller's process ID.
        /// </summary>
        private RunAuthorizationCenterReply RunAuthorizationCenter(ClientContext clientContext, RunAuthorizationCenterRequest request)
        {
            var expectedClientFileName = Path.Combine(Environment.CurrentDirectory, DZ_TRAY_EXE);

            // Validate the requester: it must be dztray process.
            var clientProcess = Process.GetProcessById(clientContext.ProcessId);
            // MainModule.FileName is the full image path of the calling process, compared ignoring
            // case. A copy of the executable in any other folder fails this check.
            if (!clientProcess.MainModule.FileName.Equals(expectedClientFileName, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid client. The client must be dztray process.");
            }

            string desktopName = request.DesktopName;

            var roleProvider = GetRoleProvider();

            if (string.IsNullOrEmpty(desktopName))
                throw new ArgumentException("The desktop name may not be null or empty", "request.DesktopName");

            var session = GetSession(clientContext.SessionId);
            // Desktop names are matched ignoring case.
            var desktop = session.Desktops.FirstOrDefault(d => d.Name.Equals(desktopName, StringComparison.OrdinalIgnoreCase));
            if (desktop == null)
                throw new ArgumentException(SafeFormat.Format("Unknown desktop '{0}'", desktopName), "request.DesktopName");

            var actualUser = GetActualUser(clientContext);
            var authCenterProcessName = Path.Combine(Environment.CurrentDirectory, AUTH_CENTER_EXE);
            // A desktop with no logon info runs with a null local role and an empty network role
            // list; the log text below calls these self roles.
            var localRole = desktop.LogonInfo != null ? desktop.LogonInfo.RoleReference : null;
            var networkRoles = desktop.LogonInfo != null && desktop.LogonInfo.NetworkRoleReferences != null ? desktop.LogonInfo.NetworkRoleReferences : new List<RoleReference>();

            // The session info passed to children processes are computed from client identity, it can be different than the original logon info (desktop role info).
            AccessTokenInfo sessionInfo;
            List<SidAndAttributes> sidAndAttributes;
            ElevatedAccount elevatedAccount;
            bool needLoadUserProfile;
            string effectiveRoleShortName, effectiveRoleFullName;
            bool runOnBehalf;
            
            try
            {
                roleProvider.GetRunAsAccessTokenInfo(actualUser, authCenterProcessName, null, null, localRole, networkRoles, ServerAudit.IsAuditingAvailable(), out sessionInfo, out sidAndAttributes, out elevatedAccount, out needLoadUserProfile, out effectiveRoleShortName, out effectiveRoleFullName, out runOnBehalf);
            }
            catch (Exception e)
            {
                string localRoleDesc = localRole != null ? SafeFormat.Format("local role '{0}'", localRole) : "self local role";
                // Builds a readable role description for the log. For network roles whose text is
                // A and B, the fold gives 'A','B', so the log shows network roles ('A','B').
                string networkRoleDesc = networkRoles.Count > 0 ? (networkRoles.Count == 1 ? SafeFormat.Format("network role '{0}'", networkRoles[0]) : SafeFormat.Format("network roles ({0})", networkRoles.Aggregate(string.Empty, (a, b) => SafeFormat.Format(string.IsNullOrEmpty(a) ? "{1}" : "'{0}','{1}'", a, b)))) : "self network role";
                Log.Verbose("User is not authorized to use {0} and {1} to execute '{2}': {3}", localRoleDesc, networkRoleDesc, authCenterProcessName, e);
                // The exception is rethrown unchanged after logging, so the caller sees the role
                // provider's own error.
                throw;
            }

            LogonInfo logonInfo;
            int processId;
            IntPtr childProcessHandle;
            const bool bypassDzdoSslOverride = false;

            RunProcess(clientContext, authCenterProcessName, null, Environment.CurrentDirectory, desktopName, null, localRole, networkRoles, sessionInfo, sidAndAttributes, elevatedAccount, needLoadUserProfile, false, clientContext.ProcessId, 
                false, false, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, null, out logonInfo, out processId, out childProcessHandle, bypassDzdoSslOverride);

            return new RunAuthorizationCenterReply();
        }

    }
}
