using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// One desktop of a session, as the agent's diagnostics show it.
    /// </summary>
    [Serializable]
    public class DesktopDiagnostics
    {
        public string DesktopName { get; set; }

        /// <summary>
        /// Guid is a value type, so an unset desktop shows Guid.Empty rather than null.
        /// </summary>
        public Guid DesktopGuid { get; set; }

        /// <summary>
        /// One role for the desktop itself; network roles are listed apart.
        /// </summary>
        public RoleReference RoleReference { get; set; }

        public List<RoleReference> NetworkRoleReferences { get; set; }

        public Luid DzLogonId { get; set; }

        public bool AlwaysAudit { get; set; }

        public bool AuditNow { get; set; }

        public bool WithUAC { get; set; }

        public bool MapNetworkDrive { get; set; }
    }
}
