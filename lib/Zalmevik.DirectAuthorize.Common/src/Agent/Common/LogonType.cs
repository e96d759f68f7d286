using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The kinds of logon a role permits or a session has: console (physical) and remote
    /// (network) logon. A per-kind value of None means that logon is denied.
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
        Physical = Console,
        Network = Remote
    }
}
