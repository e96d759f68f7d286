using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// One way to answer a challenge.
    /// </summary>
    [Serializable]
    public class ChallengeMechanism
    {
        /// <summary>
        /// Identifies this mechanism. AdvanceAuthentication has a field of the same name that names
        /// the mechanism being answered.
        /// </summary>
        public string MechanismId { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }

        public string AnswerType { get; set; }

        public string PromptSelectMech { get; set; }

        public string PromptMechChosen { get; set; }
    }
}
