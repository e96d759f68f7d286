using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The reply that starts an authentication: the challenges the user must answer.
    /// </summary>
    [Serializable]
    public class ChallengeResponse : Response
    {
        public ChallengeResult Result { get; set; }
    }
}
