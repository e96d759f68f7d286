using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// Sent by the agent to dzsession on the pipe dzsession-&lt;id&gt;; answered with DeleteDesktopReply.
    /// </summary>
    [Serializable]
    public class DeleteDesktopRequest : SessionMessage
    {
        public string DesktopName { get; set; }

        public bool Force { get; set; }

        public int ClientProcessId { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("DeleteDesktopRequest(DesktopName={0}, Force={1}, ClientProcessId={2})", DesktopName, Force, ClientProcessId);
        }
    }
}
