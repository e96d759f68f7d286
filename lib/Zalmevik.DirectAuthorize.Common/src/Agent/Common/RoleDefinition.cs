using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A role: its rights, the logons it permits, its audit settings and available times.
    /// </summary>
    [Serializable]
    public class RoleDefinition : Serializable
    {
        public RoleReference RoleReference { get; set; }

        public string Description { get; set; }

        public TimeMap AvailableTimes { get; set; }

        public LogonType PermittedLogonTypes { get; set; }

        /// <summary>
        /// AuditRequested and AuditRequired are independent flags, and nothing here keeps them
        /// consistent.
        /// </summary>
        public bool AuditRequested { get; set; }

        public bool AuditRequired { get; set; }

        public bool RescueRight { get; set; }

        public bool MfaRequired { get; set; }

        public string CanonicalName { get; set; }

        public bool HasNetworkRights { get; set; }

        public List<RightReference> RightReferences { get; set; }

        /// <summary>
        /// Kept apart from RightReferences. ToString shows only RightHandles, and empty text when
        /// the list is null.
        /// </summary>
        public List<string> RightHandles { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("RoleDefinition(RoleReference={0}, PermittedLogonTypes={1}, AuditRequested={2}, AuditRequired={3}, Rights={4})", RoleReference, PermittedLogonTypes, AuditRequested, AuditRequired, RightHandles == null ? string.Empty : string.Join(", ", RightHandles));
        }
    }
}
