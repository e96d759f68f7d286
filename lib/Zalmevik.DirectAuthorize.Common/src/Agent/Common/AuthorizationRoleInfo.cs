using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A user's roles, assignments and logon permissions, as the agent reports them.
    /// </summary>
    [Serializable]
    public class AuthorizationRoleInfo
    {
        public List<AuthorizationEffectiveRole> EffectiveRoles { get; set; }

        /// <summary>
        /// A flags value. The display splits it into its LogonType.Console and LogonType.Remote
        /// parts.
        /// </summary>
        public LogonType PermittedLogonTypes { get; set; }

        public bool ConsoleAuditRequested { get; set; }

        public bool ConsoleAuditRequired { get; set; }

        public bool RemoteAuditRequested { get; set; }

        public bool RemoteAuditRequired { get; set; }

        /// <summary>
        /// Not part of the displayed login info.
        /// </summary>
        public bool RescueRight { get; set; }

        /// <summary>
        /// A null list here, or in EffectiveRoles and Roles, is displayed as an empty one with a
        /// zero count.
        /// </summary>
        public List<AuthorizationAssignment> Assignments { get; set; }

        public List<AuthorizationRole> Roles { get; set; }
    }
}
