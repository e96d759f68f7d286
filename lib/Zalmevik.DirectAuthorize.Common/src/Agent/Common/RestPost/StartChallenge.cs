using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestPost
{
    /// <summary>
    /// Starts the challenges of a challenge state.
    /// </summary>
    [Serializable]
    public class StartChallenge
    {
        public string ChallengeStateId { get; set; }

        public string Version { get; set; }
    }
}
