using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A desktop of an audited session, as the agent's authorization info reports it.
    /// </summary>
    [Serializable]
    public class AuthorizationDesktop
    {
        public string DesktopName { get; set; }

        public bool AuditNow { get; set; }
    }
}
