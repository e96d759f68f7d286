using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The kinds of logon a role permits or a session has. Physical is console or remote
    /// (interactive) logon; a per-kind value of None means the logon is denied.
    /// </summary>
    [Serializable]
    [Flags]
    public enum LogonType
    {
        None = 0,
        Denied = None,
        Console = 1,
        ConsoleLogon = Console,
        LocalInteractive = Console,
        Remote = 2,
        RemoteLogon = Remote,
        RemoteInteractive = Remote,
        Physical = Console | Remote,
        Network = 4
    }
}
