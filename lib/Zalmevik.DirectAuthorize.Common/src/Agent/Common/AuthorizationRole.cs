using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A role of the user with its rights.
    /// </summary>
    [Serializable]
    public class AuthorizationRole
    {
        public RoleReference RoleReference { get; set; }

        public string Description { get; set; }

        public string CanonicalName { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// The logon types of this one role. AuthorizationRoleInfo holds the user's overall
        /// permitted types.
        /// </summary>
        public LogonType LogonType { get; set; }

        public bool AuditRequested { get; set; }

        public bool AuditRequired { get; set; }

        public bool RescueRight { get; set; }

        public TimeMap AvailableHours { get; set; }

        /// <summary>
        /// Null is treated as a role with no rights.
        /// </summary>
        public List<AuthorizationRight> Rights { get; set; }

        public bool MfaRequired { get; set; }
    }
}
