using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A role the user has through one or more assignments.
    /// </summary>
    [Serializable]
    public class AuthorizationEffectiveRole
    {
        public RoleReference RoleReference { get; set; }

        public string CanonicalName { get; set; }

        public string RoleHandle { get; set; }

        public bool IsActive { get; set; }
    }
}
