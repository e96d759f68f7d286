using System;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The agent found no role for what was asked; the message is the agent's.
    /// </summary>
    [Serializable]
    public class RoleNotFoundException : DirectAuthorizeException
    {
        public RoleNotFoundException(string message)
            : base(message)
        {
        }
    }
}
