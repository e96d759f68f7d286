using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common.RestResponses
{
    /// <summary>
    /// The challenges of an authentication session.
    /// </summary>
    [Serializable]
    public class ChallengeResult
    {
        public string SessionId { get; set; }

        public string TenantId { get; set; }

        public string Summary { get; set; }

        /// <summary>
        /// SessionId and TenantId have fields of the same names in AdvanceAuthentication.
        /// Challenges may be null.
        /// </summary>
        public List<Challenges> Challenges { get; set; }
    }
}
