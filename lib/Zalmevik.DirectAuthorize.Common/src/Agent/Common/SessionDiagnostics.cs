using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// One user session that the agent tracks, with its desktops.
    /// </summary>
    [Serializable]
    public class SessionDiagnostics
    {
        public int SessionId { get; set; }

        public SamName SamName { get; set; }

        public LogonType LogonType { get; set; }

        public bool AlwaysAudit { get; set; }

        public List<DesktopDiagnostics> DesktopList { get; set; }
    }
}
