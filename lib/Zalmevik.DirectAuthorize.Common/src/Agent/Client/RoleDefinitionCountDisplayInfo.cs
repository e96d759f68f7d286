using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Heads the role definitions of a user's roles: how many follow.
    /// </summary>
    public class RoleDefinitionCountDisplayInfo
    {
        public int Count { get; set; }
    }
}
