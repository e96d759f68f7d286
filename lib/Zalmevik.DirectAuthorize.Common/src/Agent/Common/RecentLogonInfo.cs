using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A recent logon that the agent remembers.
    /// </summary>
    [Serializable]
    public class RecentLogonInfo
    {

    }
}
