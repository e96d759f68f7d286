using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One logon session of a user: how many of its desktops follow.
    /// </summary>
    public class AuditSessionDisplayInfo
    {
        public int SessionId { get; set; }

        public int DesktopCount { get; set; }
    }
}
