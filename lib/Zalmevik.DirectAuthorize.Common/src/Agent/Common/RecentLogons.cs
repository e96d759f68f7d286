using System;
using System.Collections.Generic;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// DOC
    /// </summary>
    [Serializable]
    public class RecentLogons
    {
    }
}
