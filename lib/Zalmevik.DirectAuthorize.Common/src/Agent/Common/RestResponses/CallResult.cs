using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The result part of a plain reply of the cloud tenant.
    /// </summary>
    [Serializable]
    public class CallResult
    {
        public string ChallengeId { get; set; }

        public string Summary { get; set; }
    }
}
