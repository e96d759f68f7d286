using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The state of the authorization agent.
    /// </summary>
    [Serializable]
    public enum AgentState
    {
        Initializing,
        Provisioning,
        Connected,
        Disconnected,
        ZoneUnavailable,
        Rescue,
        Disabled,
        DisabledNotJoined,
        StopPending,
        Stopped
    }
}
