using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A role assignment made on one computer.
    /// </summary>
    [Serializable]
    public class ComputerRoleAssignment : RoleAssignment
    {
        public string DnsName { get; set; }
    }
}
