using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// What happened to this computer's zone membership, as dzjoin tells the agent.
    /// </summary>
    [Serializable]
    public enum ZoneChangeType
    {
        Joined,
        Left
    }
}
