using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// One challenge: the mechanisms the user may choose from.
    /// </summary>
    [Serializable]
    public class Challenges
    {
        public List<ChallengeMechanism> Mechanisms { get; set; }
    }
}
