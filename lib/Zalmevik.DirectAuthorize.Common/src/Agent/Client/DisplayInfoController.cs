using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Asks the agent for the authorization info of a user (the caller when no name is given) and
    /// reports it item by item, in the order it is shown: general information, effective roles,
    /// logon rights, role assignments, role definitions with their rights and application
    /// criteria, the user's sessions with their desktops, and whether auditing is available.
    /// </summary>
    public class DisplayInfoController
    {
        /// <summary>
        /// Raised once per item, on the thread that calls Run and in the order Run reports them.
        /// Each item travels as the info object of a DisplayInfoReportedEventArgs.
        /// </summary>
        public event EventHandler<DisplayInfoReportedEventArgs> DisplayInfoReported;

        /// <summary>
        /// A null samName asks for the caller's own info. Cancellation is checked before each item
        /// is raised, so a cancelled run stops partway and keeps the items already reported.
        /// </summary>
        public void Run(ICancellationToken cancellationToken, SamName samName)
        {
            GetAuthorizationInfoReply reply = samName == null
                ? Client.GetAuthorizationInfo()
                : Client.GetAuthorizationInfoEx(samName);
            // A null role info and null lists are replaced by empty ones. That way every count
            // item is still reported, as zero, and the loops run no times.
            AuthorizationRoleInfo roleInfo = reply.RoleInfo ?? new AuthorizationRoleInfo();
            var assignments = roleInfo.Assignments ?? new List<AuthorizationAssignment>();

            Report(cancellationToken, new GeneralDisplayInfo
            {
                Version = reply.Version,
                Computer = reply.Computer,
                JoinedDomain = reply.JoinedDomain,
                ZoneCanonicalName = reply.ZoneCanonicalName,
                AgentState = reply.AgentState
            });

            var effectiveRoles = roleInfo.EffectiveRoles ?? new List<AuthorizationEffectiveRole>();
            // Each list is reported as a count item followed by exactly that many element items.
            // The count and the loop read the same list, so a consumer can rely on the count.
            Report(cancellationToken, new EffectiveRoleCountDisplayInfo { SamName = reply.SamName, Count = effectiveRoles.Count });
            foreach (var role in effectiveRoles)
            {
                Report(cancellationToken, new EffectiveRoleDisplayInfo
                {
                    RoleReference = GetShortName(role.RoleReference),
                    ZoneDistinguishedName = role.RoleReference == null ? null : role.RoleReference.ZoneDn,
                    IsActive = role.IsActive
                });
            }

            Report(cancellationToken, new LoginDisplayInfo
            {
                SamName = reply.SamName,
                ConsoleLoginType = roleInfo.PermittedLogonTypes & LogonType.Console,
                ConsoleAuditRequested = roleInfo.ConsoleAuditRequested,
                ConsoleAuditRequired = roleInfo.ConsoleAuditRequired,
                RemoteLoginType = roleInfo.PermittedLogonTypes & LogonType.Remote,
                RemoteAuditRequested = roleInfo.RemoteAuditRequested,
                RemoteAuditRequired = roleInfo.RemoteAuditRequired
            });

            Report(cancellationToken, new RoleAssignmentCountDisplayInfo { SamName = reply.SamName, Count = assignments.Count });
            foreach (var assignment in assignments)
            {
                Report(cancellationToken, new RoleAssignmentDisplayInfo
                {
                    RoleReference = GetShortName(assignment.RoleReference),
                    CanonicalName = assignment.CanonicalName,
                    IsActive = assignment.IsActive,
                    SamName = assignment.SamName == null ? null : assignment.SamName.ToString(),
                    ScopeType = assignment.ScopeType,
                    Computer = assignment.Computer,
                    ComputerRole = assignment.ComputerRole,
                    RoleUpn = assignment.RoleUpn,
                    Description = assignment.Description,
                    ZoneCanonicalName = assignment.ZoneCanonicalName,
                    IsLocalAssignment = assignment.IsLocalAssignment,
                    IsNetworkAssignment = assignment.IsNetworkAssignment,
                    EffectiveDateTime = assignment.EffectiveDateTime,
                    ExpirationDateTime = assignment.ExpirationDateTime
                });
            }

            var roles = roleInfo.Roles ?? new List<AuthorizationRole>();
            Report(cancellationToken, new RoleDefinitionCountDisplayInfo { Count = roles.Count });
            foreach (var role in roles)
            {
                Report(cancellationToken, new RoleDefinitionDisplayInfo
                {
                    RoleReference = GetShortName(role.RoleReference),
                    CanonicalName = role.CanonicalName,
                    IsActive = role.IsActive,
                    Description = role.Description,
                    ZoneDistinguishedName = role.RoleReference == null ? null : role.RoleReference.ZoneDn,
                    LoginType = role.LogonType,
                    AuditRequested = role.AuditRequested,
                    AuditRequired = role.AuditRequired,
                    RescueRight = role.RescueRight,
                    MfaRequired = role.MfaRequired,
                    AvailableHours = role.AvailableHours == null ? null : role.AvailableHours.ToString()
                });

                var rights = role.Rights ?? new List<AuthorizationRight>();
                // This count follows the role definition item, so the rights that come after it
                // belong to the role reported just before them.
                Report(cancellationToken, new RoleDefinitionRightCountDisplayInfo { Count = rights.Count });
                foreach (var right in rights)
                {
                    Report(cancellationToken, new RoleDefinitionRightDisplayInfo
                    {
                        RightReference = Convert.ToString(right.RightReference),
                        CanonicalName = right.CanonicalName,
                        RightType = right.RightType,
                        Description = right.Description,
                        Priority = right.Priority,
                        AccountType = right.AccountType,
                        ServiceAccount = right.ServiceAccount,
                        AdditionalGroups = right.AdditionalGroups == null ? null : right.AdditionalGroups.ToArray(),
                        ShowApplication = right.RightType == RightType.Application,
                        Application = right.Application,
                        Paths = right.Path == null ? null : right.Path.ToArray(),
                        Arguments = right.Arguments,
                        MatchCase = right.MatchCase,
                        AuthRequired = right.AuthRequired
                    });

                    // Only application rights carry criteria. For any other right no criteria
                    // count is reported at all, not even a zero.
                    if (right.RightType != RightType.Application)
                        continue;
                    var criteriaList = right.ApplicationCriteria ?? new List<AuthorizationCriteria>();
                    Report(cancellationToken, new RightDefinitionCriteriaCountDisplayInfo { Count = criteriaList.Count });
                    foreach (var criteria in criteriaList)
                    {
                        Report(cancellationToken, GetCriteriaDisplayInfo(criteria));
                    }
                }
            }

            var sessions = reply.Sessions ?? new List<AuthorizationSession>();
            Report(cancellationToken, new AuditSessionCountDisplayInfo { SamName = reply.SamName, Count = sessions.Count });
            foreach (var session in sessions)
            {
                var desktops = session.Desktops ?? new List<AuthorizationDesktop>();
                // DesktopCount tells how many desktop items follow this session item.
                Report(cancellationToken, new AuditSessionDisplayInfo { SessionId = session.SessionId, DesktopCount = desktops.Count });
                foreach (var desktop in desktops)
                {
                    Report(cancellationToken, new AuditSessionDesktopDisplayInfo
                    {
                        SessionId = session.SessionId,
                        DesktopName = desktop.DesktopName,
                        AuditNow = desktop.AuditNow,
                        IsAuditingAvailable = reply.IsAuditingAvailable
                    });
                }
            }

            // Always the last item, and reported even when there are no sessions.
            Report(cancellationToken, new AuditingDisplayInfo { IsAuditingAvailable = reply.IsAuditingAvailable });
        }

        /// <summary>
        /// Most Show flags only need a non-null value, so an empty string still shows. ShowFile,
        /// ShowFileHash and ShowFileOwner need a non-empty value. ShowFile is also true when at
        /// least one path is listed, but an empty path list alone does not set it.
        /// RequireAdministrator is shown only when it is true.
        /// </summary>
        private static RightDefinitionCriteriaDisplayInfo GetCriteriaDisplayInfo(AuthorizationCriteria criteria)
        {
            return new RightDefinitionCriteriaDisplayInfo
            {
                Description = criteria.Description,
                FileType = criteria.FileType,
                ShowFile = !string.IsNullOrEmpty(criteria.FileName) || (criteria.Paths != null && criteria.Paths.Any()),
                FileName = criteria.FileName,
                Paths = criteria.Paths == null ? null : criteria.Paths.ToArray(),
                ShowArguments = criteria.Arguments != null,
                Arguments = criteria.Arguments,
                MatchCase = criteria.MatchCase,
                MatchWholeString = criteria.MatchWholeString,
                ShowCompanyName = criteria.CompanyName != null,
                CompanyNameMatchType = criteria.CompanyNameMatchType,
                CompanyName = criteria.CompanyName,
                ShowFileDescription = criteria.FileDescription != null,
                FileDescriptionMatchType = criteria.FileDescriptionMatchType,
                FileDescription = criteria.FileDescription,
                ShowFileVersion = criteria.FileVersion != null,
                FileVersionMatchType = criteria.FileVersionMatchType,
                FileVersion = criteria.FileVersion,
                ShowProductName = criteria.ProductName != null,
                ProductNameMatchType = criteria.ProductNameMatchType,
                ProductName = criteria.ProductName,
                ShowProductVersion = criteria.ProductVersion != null,
                ProductVersionMatchType = criteria.ProductVersionMatchType,
                ProductVersion = criteria.ProductVersion,
                ShowFileHash = !string.IsNullOrEmpty(criteria.FileHash),
                FileHash = criteria.FileHash,
                ShowFileOwner = !string.IsNullOrEmpty(criteria.FileOwner),
                FileOwnerType = criteria.FileOwnerType,
                FileOwner = criteria.FileOwner,
                ShowPublisher = criteria.Publisher != null,
                PublisherMatchType = criteria.PublisherMatchType,
                Publisher = criteria.Publisher,
                ShowSerialNumber = criteria.SerialNumber != null,
                SerialNumberMatchType = criteria.SerialNumberMatchType,
                SerialNumber = criteria.SerialNumber,
                ShowRequireAdministrator = criteria.RequireAdministrator,
                RequireAdministrator = criteria.RequireAdministrator
            };
        }

        /// <summary>
        /// Returns null when there is no reference.
        /// </summary>
        private static string GetShortName(RoleReference roleReference)
        {
            return roleReference == null ? null : roleReference.ToShortString();
        }

        /// <summary>
        /// The handler is copied to a local first. A subscriber removed on another thread between
        /// the null check and the call then can't make the call fail.
        /// </summary>
        private void Report(ICancellationToken cancellationToken, object info)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var handler = DisplayInfoReported;
            if (handler != null)
                handler(this, new DisplayInfoReportedEventArgs(info));
        }
    }
}
