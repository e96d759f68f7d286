using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A role as the clients list it: its name and zone.
    /// </summary>
    [Serializable]
    public class Role
    {
        public string Name { get; set; }

        public string ZoneDn { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Computed from ZoneDn on every read and has no setter, so the name is never stored.
        /// ToRoleReference copies ZoneDn, not the name.
        /// </summary>
        public string ZoneName
        {
            get { return RoleReference.GetZoneName(ZoneDn); }
        }

        public RoleReference ToRoleReference()
        {
            return new RoleReference { RoleName = Name, ZoneDn = ZoneDn };
        }

        public override string ToString()
        {
            return SafeFormat.Format("{0}/{1}", Name, ZoneName);
        }
    }
}
