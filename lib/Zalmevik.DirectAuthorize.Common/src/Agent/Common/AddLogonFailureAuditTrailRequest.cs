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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler AddLogonFailureAuditTrail with AddLogonFailureAuditTrailReply.
    /// </summary>
    [Serializable]
    public class AddLogonFailureAuditTrailRequest : AgentMessage
    {
        /// <summary>
        /// The request names the user, the logon type and a reason.
        /// </summary>
        public string UserName { get; set; }

        public LogonType LogonType { get; set; }

        public string Reason { get; set; }

        /// <summary>
        /// All three fields, including Reason, appear in the text wherever the request is logged.
        /// </summary>
        public override string ToString()
        {
            return SafeFormat.Format("AddLogonFailureAuditTrailRequest(UserName={0}, LogonType={1}, Reason={2})", UserName, LogonType, Reason);
        }
    }
}
