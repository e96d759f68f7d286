using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A user's roles, rights and logon permissions, as the agent reports them.
    /// </summary>
    [Serializable]
    public class AuthorizationRoleInfo
    {

    }
}
