using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// How the file owner of an application filter is given.
    /// </summary>
    [Serializable]
    public enum FileOwnerType
    {
        Unknown,
        SID,
        LocalUser,
        LocalGroup
    }
}
