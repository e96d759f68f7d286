using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// One logon that the agent tracks, as its diagnostics show it.
    /// </summary>
    [Serializable]
    public class LogonInfoDiagnostics
    {
        public Luid DzLogonId { get; set; }

        public Guid LogonGuid { get; set; }

        public Luid BaseLogonId { get; set; }

        public SamName BaseSamName { get; set; }

        public ElevatedAccount ElevatedAccount { get; set; }

        public RoleReference RoleReference { get; set; }

        /// <summary>
        /// Several network role references may sit beside the single RoleReference. Nothing in this
        /// class creates the list, so it may be null.
        /// </summary>
        public List<RoleReference> NetworkRoleReferences { get; set; }

        public bool ShouldAudit { get; set; }
    }
}
