using System;
using Zalmevik.Cfw.DirectoryServices;
using System.Collections.Generic;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// An audited session of the user, as the agent's authorization info reports it.
    /// </summary>
    [Serializable]
    public class AuthorizationSession
    {
        public int SessionId { get; set; }

        public List<AuthorizationDesktop> Desktops { get; set; }

        public SamName SamName { get; set; }

        public LogonType LogonType { get; set; }

        public bool AlwaysAudit { get; set; }
    }
}
