using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// Sent by the agent to dzsession on the pipe dzsession-&lt;id&gt;; answered with GetDesktopNameReply.
    /// </summary>
    [Serializable]
    public class GetDesktopNameRequest : SessionMessage
    {
        public int ThreadId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("GetDesktopNameRequest(ThreadId={0})", ThreadId);
        }
    }
}
