using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Heads the rights of a role definition: how many follow.
    /// </summary>
    public class RoleDefinitionRightCountDisplayInfo
    {
        public int Count { get; set; }
    }
}
