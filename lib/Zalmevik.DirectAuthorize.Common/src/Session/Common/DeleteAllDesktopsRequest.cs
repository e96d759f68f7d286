using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// Sent by the agent to dzsession on the pipe dzsession-&lt;id&gt;; answered with DeleteAllDesktopsReply.
    /// </summary>
    [Serializable]
    public class DeleteAllDesktopsRequest : SessionMessage
    {
        public override string ToString()
        {
            return "DeleteAllDesktopsRequest";
        }
    }
}
