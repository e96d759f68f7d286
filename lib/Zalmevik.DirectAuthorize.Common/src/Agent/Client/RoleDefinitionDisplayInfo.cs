using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One role definition of a user's roles.
    /// </summary>
    public class RoleDefinitionDisplayInfo
    {
        public string RoleReference { get; set; }

        public string CanonicalName { get; set; }

        public bool IsActive { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Taken from the role reference. It is null when the role has none, and RoleReference is
        /// then null as well.
        /// </summary>
        public string ZoneDistinguishedName { get; set; }

        public LogonType LoginType { get; set; }

        public bool AuditRequested { get; set; }

        public bool AuditRequired { get; set; }

        public bool RescueRight { get; set; }

        public bool MfaRequired { get; set; }

        /// <summary>
        /// The text form of the role's TimeMap, or null when the role sets no hours.
        /// </summary>
        public string AvailableHours { get; set; }
    }
}
