using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Session.Common
{
    /// <summary>
    /// Sent by the agent to dzsession on the pipe dzsession-&lt;id&gt;; answered with CreateDesktopReply.
    /// </summary>
    [Serializable]
    public class CreateDesktopRequest : SessionMessage
    {
        public string DesktopName { get; set; }

        public string ElevatedUserSid { get; set; }

        public RoleReference LocalRoleReference { get; set; }

        public List<RoleReference> NetworkRoleReferences { get; set; }

        public override string ToString()
        {
            return SafeFormat.Format("CreateDesktopRequest(DesktopName={0}, ElevatedUserSid={1}, LocalRoleReference={2}, NetworkRoleReferences={3})", DesktopName, ElevatedUserSid, LocalRoleReference, NetworkRoleReferences);
        }
    }
}
