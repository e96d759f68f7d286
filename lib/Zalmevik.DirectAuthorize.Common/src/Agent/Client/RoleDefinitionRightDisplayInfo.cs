using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One right of a role definition.
    /// </summary>
    public class RoleDefinitionRightDisplayInfo
    {
        /// <summary>
        /// An empty string, not null, when the right has no reference.
        /// </summary>
        public string RightReference { get; set; }

        public string CanonicalName { get; set; }

        public RightType RightType { get; set; }

        public string Description { get; set; }

        public int Priority { get; set; }

        public ElevatedAccountType AccountType { get; set; }

        public string ServiceAccount { get; set; }

        /// <summary>
        /// A copy of the right's groups; null when it has none.
        /// </summary>
        public string[] AdditionalGroups { get; set; }

        /// <summary>
        /// True exactly when RightType is Application.
        /// </summary>
        public bool ShowApplication { get; set; }

        public string Application { get; set; }

        /// <summary>
        /// A copy of the right's Path list; null when it has none.
        /// </summary>
        public string[] Paths { get; set; }

        public string Arguments { get; set; }

        public bool MatchCase { get; set; }

        public AuthenticationType AuthRequired { get; set; }
    }
}
