using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The state of the connection to this computer's zone.
    /// </summary>
    [Serializable]
    public enum ZoneStatus
    {
        Unknown,
        NotJoined,
        NotConnected,
        Connected
    }
}
