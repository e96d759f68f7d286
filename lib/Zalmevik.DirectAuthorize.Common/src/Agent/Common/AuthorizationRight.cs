using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A right of one of the user's roles.
    /// </summary>
    [Serializable]
    public class AuthorizationRight
    {
        public RightReference RightReference { get; set; }

        public RightType RightType { get; set; }

        public string Description { get; set; }

        public int Priority { get; set; }

        public string CanonicalName { get; set; }

        public ElevatedAccountType AccountType { get; set; }

        public List<string> AdditionalGroups { get; set; }

        public string ServiceAccount { get; set; }

        /// <summary>
        /// Read only for rights of RightType.Application. A null list is treated as no criteria.
        /// </summary>
        public List<AuthorizationCriteria> ApplicationCriteria { get; set; }

        public string Application { get; set; }

        /// <summary>
        /// Holds a list of paths despite the singular name. The display copies it to an array.
        /// </summary>
        public List<string> Path { get; set; }

        public string Arguments { get; set; }

        public bool MatchCase { get; set; }

        public AuthenticationType AuthRequired { get; set; }
    }
}
