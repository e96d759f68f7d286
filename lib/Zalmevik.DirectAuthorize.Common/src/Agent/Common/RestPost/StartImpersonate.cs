using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestPost
{
    /// <summary>
    /// Starts an impersonated session for a user.
    /// </summary>
    [Serializable]
    public class StartImpersonate
    {
        public string UserName { get; set; }
    }
}
