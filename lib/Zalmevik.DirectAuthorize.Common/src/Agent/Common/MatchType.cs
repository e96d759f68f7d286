using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// How a file property of an application filter is compared.
    /// </summary>
    [Serializable]
    public enum MatchType
    {
        MatchUnknown,
        CaseSensitiveEqual,
        CaseInsensitiveEqual,
        CaseSensitiveWildcard,
        CaseInsensitiveWildcard,
        BeginWithMatch,
        EndWithMatch,
        GreaterOrEqual,
        LessOrEqual
    }
}
