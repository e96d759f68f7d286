using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The user and groups of an access token the agent builds for a role.
    /// </summary>
    [Serializable]
    public class AccessTokenInfo
    {

    }
}
