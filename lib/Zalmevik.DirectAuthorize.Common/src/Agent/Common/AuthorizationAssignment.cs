using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// One role assignment of the user, as the agent reports it.
    /// </summary>
    [Serializable]
    public class AuthorizationAssignment
    {
        /// <summary>
        /// May be null. The display then shows null for the role name.
        /// </summary>
        public RoleReference RoleReference { get; set; }

        public bool IsActive { get; set; }

        public DateTime? EffectiveDateTime { get; set; }

        public DateTime? ExpirationDateTime { get; set; }

        public string ZoneCanonicalName { get; set; }

        public ScopeType ScopeType { get; set; }

        public string Computer { get; set; }

        public string ComputerRole { get; set; }

        public string RoleUpn { get; set; }

        public string Description { get; set; }

        public bool IsLocalAssignment { get; set; }

        public bool IsNetworkAssignment { get; set; }

        /// <summary>
        /// May be null. The display then shows null instead of calling ToString.
        /// </summary>
        public SamName SamName { get; set; }

        public string CanonicalName { get; set; }

        /// <summary>
        /// Not carried into RoleAssignmentDisplayInfo.
        /// </summary>
        public string RoleHandle { get; set; }
    }
}
