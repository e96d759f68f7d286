using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One role assignment that applies to a user.
    /// </summary>
    public class RoleAssignmentDisplayInfo
    {
        /// <summary>
        /// The short form of the role reference, or null when the assignment has none.
        /// </summary>
        public string RoleReference { get; set; }

        public string CanonicalName { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// The text of the assignment's SamName, or null when it has none.
        /// </summary>
        public string SamName { get; set; }

        public ScopeType ScopeType { get; set; }

        public string Computer { get; set; }

        public string ComputerRole { get; set; }

        public string RoleUpn { get; set; }

        public string Description { get; set; }

        public string ZoneCanonicalName { get; set; }

        public bool IsLocalAssignment { get; set; }

        public bool IsNetworkAssignment { get; set; }

        /// <summary>
        /// Copied unchanged from the assignment, so a date it leaves unset stays null.
        /// </summary>
        public DateTime? EffectiveDateTime { get; set; }

        public DateTime? ExpirationDateTime { get; set; }
    }
}
