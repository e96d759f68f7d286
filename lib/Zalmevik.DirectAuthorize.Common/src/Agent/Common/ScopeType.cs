using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Where a role assignment was made.
    /// </summary>
    [Serializable]
    public enum ScopeType
    {
        Zone,
        ComputerRole,
        HostFqdn
    }
}
