using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One effective role of a user.
    /// </summary>
    public class EffectiveRoleDisplayInfo
    {
        public string RoleReference { get; set; }

        public string ZoneDistinguishedName { get; set; }

        public bool IsActive { get; set; }
    }
}
