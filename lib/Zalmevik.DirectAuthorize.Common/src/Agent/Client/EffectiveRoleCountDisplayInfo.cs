using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Heads the effective roles of a user: how many follow.
    /// </summary>
    public class EffectiveRoleCountDisplayInfo
    {
        public SamName SamName { get; set; }

        public int Count { get; set; }
    }
}
