using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// An audited session of the user, as the agent's authorization info reports it.
    /// </summary>
    [Serializable]
    public class AuthorizationSession
    {
    }
}
