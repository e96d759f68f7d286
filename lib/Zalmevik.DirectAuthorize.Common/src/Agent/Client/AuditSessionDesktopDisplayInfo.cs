using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One desktop of a user's session and whether it is audited now.
    /// </summary>
    public class AuditSessionDesktopDisplayInfo
    {
        public int SessionId { get; set; }

        public string DesktopName { get; set; }

        public bool AuditNow { get; set; }

        public bool IsAuditingAvailable { get; set; }
    }
}
