using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The outcome of a zone change.
    /// </summary>
    [Serializable]
    public enum ChangeZoneResult
    {
        Success,
        Failure
    }
}
