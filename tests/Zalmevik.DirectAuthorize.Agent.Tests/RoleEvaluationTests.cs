using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Xunit;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Agent.Service;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Tests
{
    /// <summary>
    /// Job 1: roles evaluated from the role map, through the agent's handlers (IsLogonPermitted,
    /// GetAuthorizationInfoEx) and the role provider calls the handlers make with the client's
    /// SID (Mono can't read the SID from a client's token).
    /// </summary>
    [Collection("agent")]
    public class RoleEvaluationTests
    {
        private readonly AgentFixture m_agent;

        public RoleEvaluationTests(AgentFixture agent)
        {
            m_agent = agent;
        }

        private bool IsLogonPermitted(SecurityIdentifier user, LogonType logonType, params SecurityIdentifier[] groups)
        {
            var reply = m_agent.Core.ProcessMessage(new ClientContext(), new IsLogonPermittedRequest
            {
                UserName = "SYSTEM",
                UserSid = user,
                GroupSids = groups.Select(g => new SidAndAttributes { Sid = g, Attributes = GroupAttributes.Enabled }).ToList(),
                LogonType = logonType
            });
            return AgentFixture.Reply<IsLogonPermittedReply>(reply).IsPermitted;
        }

        [Fact]
        public void LogonFollowsTheLogonTypesOfTheAssignedRoles()
        {
            // Operators (console) is assigned to the user, Remote to BUILTIN\Users.
            Assert.True(IsLogonPermitted(AgentFixture.SystemSid, LogonType.Console));
            Assert.False(IsLogonPermitted(AgentFixture.SystemSid, LogonType.Remote));
            Assert.True(IsLogonPermitted(AgentFixture.SystemSid, LogonType.Remote, AgentFixture.Users));
        }

        [Fact]
        public void AssignmentsOutsideTheirTimeWindowOrAvailableHoursDoNotCount()
        {
            var someone = new SecurityIdentifier("S-1-5-21-1-2-3-1001");
            // BUILTIN\Guests' assignment of Operators ended in 2001; Never has no available hour.
            Assert.False(IsLogonPermitted(someone, LogonType.Console, AgentFixture.Guests));
            Assert.False(IsLogonPermitted(someone, LogonType.Console, AgentFixture.Administrators));
            Assert.False(IsLogonPermitted(someone, LogonType.Remote, AgentFixture.Administrators));
        }

        [Fact]
        public void RoleInfoOfANamedUserListsRolesRightsAndAssignments()
        {
            var reply = m_agent.Core.ProcessMessage(new ClientContext(), new GetAuthorizationInfoExRequest { SamName = new SamName(@"NT AUTHORITY\SYSTEM") });
            var info = AgentFixture.Reply<GetAuthorizationInfoExReply>(reply).RoleInfo;

            var roles = info.Roles.ToDictionary(r => r.RoleReference.RoleName);
            Assert.True(roles["Operators"].IsActive);
            Assert.False(roles["Never"].IsActive);
            // Application rights need the Windows folders (PathUtilities), which Mono lacks: only
            // the desktop right of Operators loads here.
            Assert.Contains("desktop", roles["Operators"].Rights.Select(r => r.RightReference.RightName));
            Assert.Equal(LogonType.Console | LogonType.Remote, info.PermittedLogonTypes);
            Assert.Contains(info.Assignments, a => a.RoleReference.RoleName == "Remote" && a.IsActive);
        }

        [Fact]
        public void DesktopRolesAreTheRolesWithADesktopRight()
        {
            IEnumerable<RoleDefinition> desktopRoles, networkRoles;
            m_agent.Provider.GetDesktopRoles(AgentFixture.SystemSid, false, out desktopRoles, out networkRoles);
            Assert.Equal(new[] { "Operators", "Admins" }, desktopRoles.Select(r => r.RoleReference.RoleName));
        }

        [Fact]
        public void TheRightsOfTheRequestedRolesDecideTheAuthentication()
        {
            // The desktop right of Operators requires the password; Remote's network right
            // requires nothing, and a role the user does not have is refused.
            Assert.Equal(AuthenticationType.Password, m_agent.Provider.IsAuthenticationRequiredForDesktop(new RoleReference("Operators/zone1"), null));
            Assert.Equal(AuthenticationType.None, m_agent.Provider.IsAuthenticationRequiredForDesktop(null, new[] { new RoleReference("Remote/zone1") }));
            Assert.ThrowsAny<Exception>(() => m_agent.Provider.IsAuthenticationRequiredForDesktop(new RoleReference("Remote/zone1"), null));
        }
    }
}
