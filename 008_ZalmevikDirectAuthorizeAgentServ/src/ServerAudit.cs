/*
 * Builds audit-trail events for logons, run-with-role elevation, desktop creation and switching,
 * zone usage and MFA challenges, and tells a local wdad service about audit state and desktop
 * switches. Each public Send method checks its SID argument, then passes an event id and a
 * positional parameter list to SendEvent or SendMfaEvent. Those two resolve the account name
 * through the role provider, add the UTC time, the cached host name and the session id, and call
 * AuditTrailEventsLibrary.CreateEvent. Failures inside a Send method's try block, including a
 * nonzero return code, are caught and written to the error log rather than passed to the caller.
 * The wdad notifications run only when the machine is in a zone and wdad is running, and they are
 * queued on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAudit.AuditTrail;
using Zalmevik.DirectAudit.Common.Dz;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service.Properties;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    // Methods for auditing.
    public static class ServerAudit
    {
        /// <summary>
        /// Sends the per-session audit state to wdad without waiting for it. The checks run on the
        /// calling thread, but the send runs later on a pool thread and reads the list at that
        /// later time. A caller that changes the list after this returns therefore changes what is
        /// sent.
        /// </summary>
        public static void UpdateAuditState(List<SessionAuditInfo> auditState)
        {
            // The && short-circuits, so wdad is not probed at all on a machine with no current
            // zone.
            if (IsJoinedZone() && IsAuditingAvailable())
            {
                // The call is queued so the caller does not wait on the wdad connection, which is
                // given ConnectTimeout.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // This catch must stay: in .NET an exception that escapes a thread-pool work
                    // item ends the whole process.
                    try
                    {
                        Log.Verbose("Updating wdad with audit state {0}", auditState.ListToString());
                        WdadClient.UpdateAuditState(auditState, ConnectTimeout);
                    }
                    catch (Exception e)
                    {
                        Log.Verbose("Unable to inform wdad of audit state changes: {0}", e);
                    }
                });
            }
        }

        /// <summary>
        /// Tells wdad that a desktop switch is about to happen, with the same gates and pool-thread
        /// handoff as UpdateAuditState. The captured int, string and Guid cannot change before the
        /// send runs, unlike the list there.
        /// </summary>
        public static void DesktopSwitch(int sessionId, string desktopName, Guid desktopGuid)
        {
            if (IsJoinedZone() && IsAuditingAvailable())
            {
                ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            Log.Verbose("Informing wdad of impending desktop switch for session {0}, desktop '{1}', desktop GUID {2}",
                                sessionId, desktopName, desktopGuid);
                            WdadClient.SwitchDesktop(sessionId, desktopName, desktopGuid, ConnectTimeout);
                        }
                        catch (Exception e)
                        {
                            Log.Verbose("Unable to inform wdad of desktop switch: {0}", e);
                        }
                    });
            }
        }

        /// <summary>
        /// Asks the wdad client whether the auditing component is installed. Any exception counts
        /// as not installed and only its message is logged. The final result is logged in both
        /// cases.
        /// </summary>
        public static bool IsAuditingInstalled()
        {
            var installed = false;

            try
            {
                installed = WdadClient.IsWadaInstalled();
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to determine whether auditing is Installed: {0}", e.Message);
            }

            Log.Verbose("Get whether auditing is installed: {0}", installed);
            return installed;
        }

        /// <summary>
        /// Reports whether wdad is running and is the second gate for both wdad notifications. A
        /// probe that throws is logged and yields false, so callers treat errors as not available.
        /// </summary>
        public static bool IsAuditingAvailable()
        {
            var available = false;
            try
            {
                available = WdadClient.IsWdadRunning();
                // With true this logs "Auditing is available"; with false the inserted " not"
                // gives "Auditing is not available".
                Log.Verbose("Auditing is{0} available", available ? string.Empty : " not");
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to determine whether auditing is available: {0}", e.Message);
            }
            return available;
        }

        /// <summary>
        /// The machine counts as zone-joined when the configured canonical zone name is neither
        /// null nor empty.
        /// </summary>
        private static bool IsJoinedZone()
        {
            return !string.IsNullOrEmpty(AgentSettings.CurrentZoneCanonicalName);
        }

        /// <summary>
        /// Chooses the console or remote success event from the logon-type flags. Console is tested
        /// first, so a value with both flags sends only the console event. A value with neither
        /// flag sends and logs nothing.
        /// </summary>
        public static void SendLogonSuccess(IRoleProvider provider, SecurityIdentifier sid, int sessionId, RoleReference roleReference, Guid desktopGuid, LogonType logonType)
        {
            if ((logonType & LogonType.Console) > 0)
                SendConsoleLogonSuccess(provider, sid, sessionId, roleReference, desktopGuid);
            else if ((logonType & LogonType.Remote) > 0)
                SendRemoteLogonSuccess(provider, sid, sessionId, roleReference, desktopGuid);
        }

        /// <summary>
        /// Uses the same flag dispatch as SendLogonSuccess for failures; no session id is passed
        /// because failure events use NoSessionId.
        /// </summary>
        public static void SendLogonFailure(IRoleProvider provider, SecurityIdentifier userIdentifier, LogonType logonType, string reason)
        {
            if ((logonType & LogonType.Console) > 0)
                SendConsoleLogonFailure(provider, userIdentifier, reason);
            else if ((logonType & LogonType.Remote) > 0)
                SendRemoteLogonFailure(provider, userIdentifier, reason);
        }

        public static void SendConsoleLogonSuccess(IRoleProvider provider, SecurityIdentifier sid, int sessionId, RoleReference roleReference, Guid desktopGuid)
        {
            // The null check is outside the try, so a null SID reaches the caller as
            // ArgumentNullException instead of being logged.
            if (sid == null)
                throw new ArgumentNullException("sid");

            const AuditEventId logonEvent = AuditEventId.ConsoleLogonSuccess;
            try
            {
                SendEvent(provider, logonEvent, sid, sessionId,
                    roleReference == null ? "<none>" : roleReference.ToShortString(),
                    desktopGuid);
            }
            catch (Exception e)
            {
                Log.Error("Unable to log audit trail event: (Event={0}, Sid={1}, SessionId={2}, Role='{3}', DesktopGuid={4}): {5}",
                    logonEvent, sid, sessionId, roleReference, desktopGuid, e);
            }
        }

        public static void SendConsoleLogonFailure(IRoleProvider provider, SecurityIdentifier userIdentifier, string reason)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId logonEvent = AuditEventId.ConsoleLogonFailure;
            try
            {
                // Failure events carry NoSessionId, which SendEvent writes as "-1", and the reason
                // as the only extra parameter.
                SendEvent(provider, logonEvent, userIdentifier, NoSessionId, reason);
            }
            catch (Exception e)
            {
                Log.Error("Unable to log audit trail event: (Event={0}, User={1}, Reason='{2}'): {3}", logonEvent, userIdentifier,
                    reason, e);
            }
        }

        /// <summary>
        /// Mirrors SendConsoleLogonSuccess with the remote event id and the same parameter layout.
        /// </summary>
        public static void SendRemoteLogonSuccess(IRoleProvider provider, SecurityIdentifier sid, int sessionId, RoleReference roleReference, Guid desktopGuid)
        {
            if (sid == null)
                throw new ArgumentNullException("sid");

            const AuditEventId logonEvent = AuditEventId.RemoteLogonSuccess;
            try
            {
                SendEvent(provider, logonEvent, sid, sessionId,
                    roleReference == null ? "<none>" : roleReference.ToShortString(),
                    desktopGuid);
            }
            catch (Exception e)
            {
                Log.Error("Unable to log audit trail event: (Event={0}, Sid={1}, SessionId={2}, Role='{3}', DesktopGuid={4}): {5}",
                    logonEvent, sid, sessionId, roleReference == null ? "<none>" : roleReference.ToShortString(), desktopGuid, e);
            }
        }

        /// <summary>
        /// Mirrors SendConsoleLogonFailure with the remote event id.
        /// </summary>
        public static void SendRemoteLogonFailure(IRoleProvider provider, SecurityIdentifier userIdentifier, string reason)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId logonEvent = AuditEventId.RemoteLogonFailure;
            try
            {
                SendEvent(provider, logonEvent, userIdentifier, NoSessionId, reason);
            }
            catch (Exception e)
            {
                Log.Error("Unable to log audit trail event: (Event={0}, User={1}, Reason='{2}'): {3}", logonEvent, userIdentifier,
                    reason, e);
            }
        }

        /// <summary>
        /// Records a successful run-with-role. GetEffectiveSid and GetEffectiveGroupSids run while
        /// the argument list is built, which is inside the try. An account of an unexpected type
        /// therefore drops the event and lands in the error log. networkRoles is enumerated by Any,
        /// by Select and again in the catch, so a lazy sequence is evaluated more than once.
        /// </summary>
        public static void SendRunAsRoleSuccess(IRoleProvider provider, SecurityIdentifier userIdentifier, int sessionId, RoleReference localRole,
            ElevatedAccount effectiveAccount, Guid logonGuid, Guid desktopGuid, string command, bool passwordPrompted,
            string desktopName, IEnumerable<RoleReference> networkRoles)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId elevateEvent = AuditEventId.RunWithRoleSuccess;
            try
            {
                SendEvent(
                    provider,
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? Resources.RoleSelf : localRole.ToShortString(),
                    GetEffectiveSid(userIdentifier, effectiveAccount),
                    GetEffectiveGroupSids(effectiveAccount),
                    logonGuid,
                    desktopGuid,
                    command,
                    passwordPrompted.ToString(),
                    desktopName,
                    networkRoles.Any() ?
                        networkRoles.Select(role => role.ToShortString()).ToArray() :
                        new[] { Resources.RoleSelf }
                );
            }
            catch (Exception e)
            {
                Log.Error(
                    "Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, LocalRole={3}, EffectiveAccount={4}, LogonGuid={5}, DesktopGuid={6}, Command='{7}', PasswordPrompted={8}, DesktopName='{9}', NetworkRoles={10}): {11}",
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? "<none>" : localRole.ToShortString(),
                    effectiveAccount,
                    logonGuid,
                    desktopGuid,
                    command,
                    passwordPrompted,
                    desktopName.NoneIfNullOrEmpty(),
                    networkRoles.Select(role => role.ToShortString()).ToArray().ListToString(),
                    e);
            }
        }


        /// <summary>
        /// Failure counterpart of SendRunAsRoleSuccess. It has no effective account or logon GUID,
        /// puts a reason after the command, and passes passwordPrompted last as the bool itself
        /// rather than as a string.
        /// </summary>
        public static void SendRunAsRoleFailure(IRoleProvider provider, SecurityIdentifier userIdentifier, int sessionId, RoleReference localRole,
                                                Guid desktopGuid, string command, string reason, string desktopName,
                                                IEnumerable<RoleReference> networkRoles, bool passwordPrompted)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId elevateEvent = AuditEventId.RunWithRoleFailure;
            try
            {
                // Applies the same role substitution as the success event. A null local role
                // becomes Resources.RoleSelf, and an empty role sequence becomes a single
                // Resources.RoleSelf entry.
                SendEvent(
                    provider,
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? Resources.RoleSelf : localRole.ToShortString(),
                    desktopGuid,
                    command,
                    reason,
                    desktopName,
                    networkRoles.Any() ?
                        networkRoles.Select(role => role.ToShortString()).ToArray() :
                        new[] { Resources.RoleSelf },
                    passwordPrompted);
            }
            catch (Exception e)
            {
                Log.Error(
                    "Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, LocalRole='{3}', DesktopGuid={4}, Command='{5}', Reason={6}, DesktopName='{7}', NetworkRoles={8}, PasswordPrompted={9}): {10}",
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? "<none>" : localRole.ToShortString(),
                    desktopGuid,
                    command,
                    reason.NoneIfNullOrEmpty(),
                    desktopName.NoneIfNullOrEmpty(),
                    networkRoles.Select(role => role.ToShortString()).ToArray().ListToString(),
                    passwordPrompted,
                    e);
            }
        }

        /// <summary>
        /// Records a successful desktop creation. Its layout matches SendRunAsRoleSuccess without
        /// the command field, and the same effective-account helpers run inside the try.
        /// </summary>
        public static void SendCreateDesktopSuccess(IRoleProvider provider, SecurityIdentifier userIdentifier, int sessionId, RoleReference localRole,
            ElevatedAccount effectiveAccount, Guid logonGuid, Guid desktopGuid, bool passwordPrompted, string desktopName,
            IEnumerable<RoleReference> networkRoles)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId elevateEvent = AuditEventId.CreateDesktopSuccess;
            try
            {
                SendEvent(
                    provider,
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? Resources.RoleSelf : localRole.ToShortString(),
                    GetEffectiveSid(userIdentifier, effectiveAccount),
                    GetEffectiveGroupSids(effectiveAccount),
                    logonGuid,
                    desktopGuid,
                    passwordPrompted.ToString(),
                    desktopName,
                    networkRoles.Any() ?
                        networkRoles.Select(role => role.ToShortString()).ToArray() :
                        new[] { Resources.RoleSelf }
                );
            }
            catch (Exception e)
            {
                Log.Error(
                    "Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, Role={3}, EffectiveAccount={4}, LogonGuid={5}, DesktopGuid={6}, PasswordPrompted={7}, DesktopName='{8}', NetworkRoles={9}): {10}",
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? "<none>" : localRole.ToShortString(),
                    effectiveAccount,
                    logonGuid,
                    desktopGuid,
                    passwordPrompted,
                    desktopName.NoneIfNullOrEmpty(),
                    networkRoles.Select(role => role.ToShortString()).ToArray().ListToString(),
                    e);
            }
        }


        /// <summary>
        /// Failure counterpart for desktop creation. It carries only the role, reason, network
        /// roles and the bool passwordPrompted; no desktop GUID or name is sent.
        /// </summary>
        public static void SendCreateDesktopFailure(IRoleProvider provider, SecurityIdentifier userIdentifier, int sessionId, RoleReference localRole,
            string reason, IEnumerable<RoleReference> networkRoles, bool passwordPrompted)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId elevateEvent = AuditEventId.CreateDesktopFailure;
            try
            {
                SendEvent(
                    provider,
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? Resources.RoleSelf : localRole.ToShortString(),
                    reason,
                    networkRoles.Any() ?
                        networkRoles.Select(role => role.ToShortString()).ToArray() :
                        new[] { Resources.RoleSelf },
                    passwordPrompted);
            }
            catch (Exception e)
            {
                Log.Error(
                    "Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, LocalRole='{3}', Reason={4}, NetworkRoles={5}, PasswordPrompted={6}): {7}",
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    localRole == null ? "<none>" : localRole.ToShortString(),
                    reason,
                    networkRoles.Select(role => role.ToShortString()).ToArray().ListToString(),
                    passwordPrompted,
                    e);
            }
        }

        /// <summary>
        /// Records zone usage for network access. No interactive session exists, so NoSessionId is
        /// sent. The parameters are the role, effective SID, comma-joined group SIDs and logon
        /// GUID.
        /// </summary>
        public static void SendNetworkAccess(IRoleProvider provider, SecurityIdentifier userIdentifier, RoleReference roleReference, 
            ElevatedAccount effectiveAccount, Guid logonGuid)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId logonEvent = AuditEventId.ZoneUsageSuccess;
            try
            {
                SendEvent(provider, logonEvent, userIdentifier, NoSessionId,
                    roleReference == null ? "<none>" : roleReference.ToShortString(),
                    GetEffectiveSid(userIdentifier, effectiveAccount),
                    GetEffectiveGroupSids(effectiveAccount),
                    logonGuid);
            }
            catch (Exception e)
            {
                Log.Error(
                    "Unable to log audit trail event: (Event={0}, User={1}, Role={2}, EffectiveAccount={3}, LogonGuid={4}): {5}",
                    logonEvent, userIdentifier, roleReference == null ? "<none>" : roleReference.ToShortString(),
                    effectiveAccount, logonGuid, e);
            }
        }

        /// <summary>
        /// Records a successful desktop switch. Here the desktop name and GUID come before the
        /// roles; keep this order, since the parameters are positional.
        /// </summary>
        public static void SendSwitchDesktopSuccess(IRoleProvider provider, SecurityIdentifier userIdentifier, int sessionId,
            string desktopName, Guid desktopGuid, bool passwordPrompted, RoleReference localRole, IEnumerable<RoleReference> networkRoles)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId elevateEvent = AuditEventId.SwitchDesktopSuccess;
            try
            {
                SendEvent(
                    provider,
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    desktopName,
                    desktopGuid,
                    passwordPrompted.ToString(),
                    localRole == null ? Resources.RoleSelf : localRole.ToShortString(),
                    networkRoles.Any() ?
                        networkRoles.Select(role => role.ToShortString()).ToArray() :
                        new[] { Resources.RoleSelf }
                );
            }
            catch (Exception e)
            {
                Log.Error(
                    "Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, DesktopName={3}, DesktopGuid={4}, PasswordPrompted='{5}',localRole={6},networkRoles={7}): {8}",
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    desktopName,
                    desktopGuid,
                    passwordPrompted,
                    localRole == null ? "<none>" : localRole.ToShortString(),
                    networkRoles.Select(role => role.ToShortString()).ToArray().ListToString(),
                    e);
            }
        }

        /// <summary>
        /// Failure counterpart of SendSwitchDesktopSuccess: desktop name, reason and the bool
        /// passwordPrompted, with no role fields.
        /// </summary>
        public static void SendSwitchDesktopFailure(IRoleProvider provider, SecurityIdentifier userIdentifier, int sessionId,
            string desktopName, string reason, bool passwordPrompted)
        {
            if (userIdentifier == null)
                throw new ArgumentNullException("userIdentifier");

            const AuditEventId elevateEvent = AuditEventId.SwitchDesktopFailure;
            try
            {
                SendEvent(
                    provider,
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    desktopName,
                    reason,
                    passwordPrompted);
            }
            catch (Exception e)
            {
                Log.Error(
                    "Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, DesktopName={3}, Reason='{4}', PasswordPrompted={5}): {6}",
                    elevateEvent,
                    userIdentifier,
                    sessionId,
                    desktopName,
                    reason,
                    passwordPrompted,
                    e);
            }
        }

        #region MFA Audit

        /// <summary>
        /// Records a passed MFA challenge through SendMfaEvent, with a fixed service name as the
        /// first parameter. A null or empty challenge becomes "N/A" before both the event and the
        /// log use it. Unlike the methods above, there is no up-front SID check.
        /// </summary>
        public static void SendMfaChallengeSuccess(IRoleProvider provider, int sessionId, SecurityIdentifier userIdentifier, string challenge)
        {
            challenge = string.IsNullOrEmpty(challenge) ? "N/A" : challenge;
            const AuditEventId mfaEvent = AuditEventId.MfaChallengeSuccess;
            try
            {
                SendMfaEvent(provider, mfaEvent, userIdentifier, sessionId, "dzagent", challenge);
            }
            catch (Exception e)
            {
                Log.Error("Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, Service={3}, Challenge={4}): {5}",
                    mfaEvent, userIdentifier, sessionId, "dzagent", challenge, e);
            }
        }

        public static void SendMfaChallengeFailure(IRoleProvider provider, int sessionId, SecurityIdentifier userIdentifier, string challenge, string reason)
        {
            challenge = string.IsNullOrEmpty(challenge) ? "N/A" : challenge;
            // An empty reason falls back to the authenticator's default error message, so the
            // event never carries an empty reason field.
            reason = string.IsNullOrEmpty(reason) ? DirectAuthorize.Mfa.CloudAuthenticator.DEFAULT_ERROR_MSG : reason;
            const AuditEventId mfaEvent = AuditEventId.MfaChallengeFailure;
            try
            {
                SendMfaEvent(provider, mfaEvent, userIdentifier, sessionId, "dzagent", challenge, reason);
            }
            catch (Exception e)
            {
                Log.Error("Unable to log audit trail event: (Event={0}, User={1}, SessionId={2}, Service={3}, Challenge={4}, Reason={5}): {6}",
                    mfaEvent, userIdentifier, sessionId, "dzagent", challenge, reason, e);
            }
        }

        /// <summary>
        /// Follows the same steps as SendEvent; the only difference is the second string passed to
        /// CreateEvent, which is "MFA" here.
        /// </summary>
        private static void SendMfaEvent(IRoleProvider provider, AuditEventId auditEventId, SecurityIdentifier sid, int sessionId, params object[] parameters)
        {
            SamName samName;
            try
            {
                samName = provider.LookupAccountSid(sid);
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to get the samName for {0}: {1}", sid, e);
                samName = null;
            }
            var user = samName != null ? DirectAuthorize.Common.Audit.TranslateUserName(samName.ToString()) : sid.ToString();


            var ret = AuditTrailEventsLibrary.CreateEvent(
                "Zalmevik Suite",
                "MFA",
                (int) auditEventId,
                DateTime.UtcNow,
                DnsHostName,
                user,
                sid.ToString(),
                sessionId.ToString(),
                parameters
            );
            if (ret != 0)
                throw new Exception(SafeFormat.Format("Audit trail API return error code {0}", ret));
        }

        #endregion

        /// <summary>
        /// Shared writer for all non-MFA events. It resolves the SID to an account name through the
        /// provider and translates it with Audit.TranslateUserName. It then calls CreateEvent with
        /// the fixed suite and source strings, the numeric event id, the UTC time, host name, user,
        /// SID string and session id, followed by the caller's positional parameters. Failures
        /// propagate to the calling Send method, which logs them.
        /// </summary>
        private static void SendEvent(IRoleProvider provider, AuditEventId auditEventId, SecurityIdentifier sid, int sessionId, params object[] parameters)
        {
            SamName samName;
            try
            {
                // A lookup failure is not fatal: it is logged at verbose level and the event is
                // still written, with the SID string as the user name.
                samName = provider.LookupAccountSid(sid);
            }
            catch (Exception e)
            {
                Log.Verbose("Unable to get the samName for {0}: {1}", sid, e);
                samName = null;
            }
            var user = samName != null ? DirectAuthorize.Common.Audit.TranslateUserName(samName.ToString()) : sid.ToString();

            // DnsHostName is read here, inside the caller's try, so a host-name resolution failure
            // costs only this event.
            var ret = AuditTrailEventsLibrary.CreateEvent(
                "Zalmevik Suite",
                "DirectAuthorize - Windows",
                (int)auditEventId,
                DateTime.UtcNow,
                DnsHostName,
                user,
                sid.ToString(),
                sessionId.ToString(),
                parameters
            );
            // CreateEvent reports errors by return code. A nonzero code becomes an exception, so
            // the caller's catch logs it with the event details.
            if (ret != 0)
                throw new Exception(SafeFormat.Format("Audit trail API return error code {0}", ret));
        }

        /// <summary>
        /// Returns the SID the action runs as. An ElevatedSelfAccount gives the requesting user's
        /// own SID, an ElevatedServiceAccount gives the service account's SID, and any other type
        /// throws.
        /// </summary>
        private static string GetEffectiveSid(SecurityIdentifier sid, ElevatedAccount effectiveAccount)
        {
            if (effectiveAccount is ElevatedSelfAccount)
                return sid.ToString();
            if (effectiveAccount is ElevatedServiceAccount)
                return ((ElevatedServiceAccount)effectiveAccount).Sid.ToString();
            throw new Exception(SafeFormat.Format("Unexpected effective account type: {0}", effectiveAccount.GetType()));
        }

        /// <summary>
        /// Returns a self account's added group SIDs as one comma-separated string: two groups give
        /// "sidA,sidB" with no spaces, and none give an empty string. A service account always
        /// yields an empty string, and any other type throws.
        /// </summary>
        private static string GetEffectiveGroupSids(ElevatedAccount effectiveAccount)
        {
            if (effectiveAccount is ElevatedSelfAccount)
            {
                var groupSids = new List<string>();
                foreach (SerializableSid additionalGroup in ((ElevatedSelfAccount)effectiveAccount).AdditionalGroups)
                {
                    // Each SerializableSid is cast to SecurityIdentifier so that ToString gives
                    // the standard SID text form.
                    var groupSid = (SecurityIdentifier)additionalGroup;
                    groupSids.Add(groupSid.ToString());
                }
                return string.Join(",", groupSids.ToArray());
            }

            if (effectiveAccount is ElevatedServiceAccount)
                return string.Empty;

            throw new Exception(SafeFormat.Format("Unexpected effective account type: {0}", effectiveAccount.GetType()));
        }

        /// <summary>
        /// Passed to each wdad call made from UpdateAuditState and DesktopSwitch; the installed and
        /// running probes take no timeout.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Backing field for DnsHostName; null means the name has not been resolved yet.
        /// </summary>
        private static string dnsHostName;

        /// <summary>
        /// Resolved on first successful use and then cached. Dns.GetHostEntry(string.Empty) resolves
        /// the local host, so a name-resolution failure surfaces inside the per-event try block and
        /// is retried on the next audit call. Lower-cased so every event carries the same host spelling.
        /// </summary>
        private static string DnsHostName
        {
            get
            {
                if (dnsHostName == null)
                    dnsHostName = Dns.GetHostEntry(string.Empty).HostName.ToLower();
                return dnsHostName;
            }
        }

        /// <summary>
        /// Session id sent for events with no session, such as logon failures and network access;
        /// it reaches the audit trail as the string "-1".
        /// </summary>
        private const int NoSessionId = -1;
    }
}
