using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Whether offline multi-factor authentication is used when the cloud can't be reached.
    /// </summary>
    [Serializable]
    public enum OfflineMfaState
    {
        Disabled,
        Enabled
    }
}
