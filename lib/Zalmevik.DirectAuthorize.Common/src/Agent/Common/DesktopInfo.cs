using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A privileged desktop of the tray program's session: its name and roles.
    /// </summary>
    [Serializable]
    public class DesktopInfo
    {
        public string DesktopName { get; set; }

        public RoleReference RoleReference { get; set; }

        public List<RoleReference> NetworkRoleReferences { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("(DesktopName={0}, RoleReference={1}, NetworkRoleReferences={2})", DesktopName, RoleReference, NetworkRoleReferences == null ? "<none>" : string.Join(", ", NetworkRoleReferences));
        }
    }
}
