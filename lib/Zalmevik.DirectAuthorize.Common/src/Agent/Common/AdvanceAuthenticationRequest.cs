using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler AdvanceAuthentication with AdvanceAuthenticationReply.
    /// </summary>
    [Serializable]
    public class AdvanceAuthenticationRequest : AgentMessage
    {
        /// <summary>
        /// A string, unlike the integer SessionId of AccessTokenInfo.
        /// </summary>
        public string SessionId { get; set; }

        public string MechanismName { get; set; }

        /// <summary>
        /// MechanismName and AdvanceAuthentication travel alongside it and are formatted in the
        /// request's text.
        /// </summary>
        public AdvanceAuthentication AdvanceAuthentication { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("AdvanceAuthenticationRequest(SessionId={0}, MechanismName={1}, AdvanceAuthentication={2})", SessionId, MechanismName, AdvanceAuthentication);
        }
    }
}
