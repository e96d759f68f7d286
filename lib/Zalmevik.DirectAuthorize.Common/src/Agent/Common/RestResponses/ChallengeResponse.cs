using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The cloud tenant's reply that starts an authentication: the challenges the user must answer.
    /// </summary>
    [Serializable]
    public class ChallengeResponse : Response
    {

    }
}
