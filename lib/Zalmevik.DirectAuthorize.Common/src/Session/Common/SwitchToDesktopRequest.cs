using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// Sent by the agent to dzsession on the pipe dzsession-&lt;id&gt;; answered with SwitchToDesktopReply.
    /// </summary>
    [Serializable]
    public class SwitchToDesktopRequest : SessionMessage
    {
        public string DesktopName { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("SwitchToDesktopRequest(DesktopName={0})", DesktopName);
        }
    }
}
