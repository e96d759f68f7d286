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
    /// Asks the agent on the pipe DirectAuthorizeUser; answered by its handler IsLogonPermitted with IsLogonPermittedReply.
    /// </summary>
    [Serializable]
    public class IsLogonPermittedRequest : AgentMessage
    {
        public string UserName { get; set; }

        public SerializableSid UserSid { get; set; }

        /// <summary>
        /// Each entry pairs a group Sid with its token attributes. UserSid is sent apart from this
        /// list, and the list may be null or empty.
        /// </summary>
        public List<SidAndAttributes> GroupSids { get; set; }

        public LogonType LogonType { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("IsLogonPermittedRequest(UserName={0}, UserSid={1}, GroupSids={2}, LogonType={3})", UserName, UserSid, GroupSids, LogonType);
        }
    }
}
