using System;
using System.Collections.Generic;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// DOC
    /// </summary>
    public static class AgentSettings
    {
    }
}
