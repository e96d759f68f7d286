using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// The console and remote logon rights of a user, with their audit levels.
    /// </summary>
    public class LoginDisplayInfo
    {
        public SamName SamName { get; set; }

        public LogonType ConsoleLoginType { get; set; }

        public bool ConsoleAuditRequested { get; set; }

        public bool ConsoleAuditRequired { get; set; }

        public LogonType RemoteLoginType { get; set; }

        public bool RemoteAuditRequested { get; set; }

        public bool RemoteAuditRequired { get; set; }
    }
}
