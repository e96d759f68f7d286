using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The kind of a right.
    /// </summary>
    [Serializable]
    public enum RightType
    {
        Application,
        Desktop,
        Network
    }
}
