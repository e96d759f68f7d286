using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// Sent by the agent to dzsession on the pipe dzsession-&lt;id&gt;; answered with GetDesktopsReply.
    /// </summary>
    [Serializable]
    public class GetDesktopsRequest : SessionMessage
    {
        public override string ToString()
        {
            return "GetDesktopsRequest";
        }
    }
}
