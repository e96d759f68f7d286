using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A role assignment made in a computer role.
    /// </summary>
    [Serializable]
    public class ComputerRoleRoleAssignment : RoleAssignment
    {
        /// <summary>
        /// The computer role the assignment was made in; the assignment's other data comes from
        /// RoleAssignment.
        /// </summary>
        public string ComputerRoleName { get; set; }

        public string Description { get; set; }

        public string Upn { get; set; }

        public string GroupUpn { get; set; }
    }
}
