/*
 * Flag set of system rights combined with bitwise OR. Each named value is a distinct power of two
 * from 1 to 512 and None is 0, so LoginWithPassword | RemoteLogon equals 257.
 */
namespace Zalmevik.SolraFen.API
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Kind of SystemRight
    /// </summary>
    [ComVisible(true), Flags]
    public enum SystemRight
    {
        /// <summary>
        /// No system rights specified
        /// </summary>
        None = 0,

        LoginWithPassword = 1,

        LoginWithoutPassword = 2,

        IgnoreDisabled = 4,

        AllowNonRestrictedShell = 8,

        NoAudit = 16,

        AuditRequired = 32,
        Rescue = 64,

        ConsoleLogon = 128,
        RemoteLogon = 256,

        RequireMfa = 512,
    } ;
}
