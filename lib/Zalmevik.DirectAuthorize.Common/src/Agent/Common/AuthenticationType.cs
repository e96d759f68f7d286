using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The re-authentication a right requires: the user's password, multi-factor authentication
    /// (strong), or both.
    /// </summary>
    [Serializable]
    [Flags]
    public enum AuthenticationType
    {
        None = 0,
        Password = 1,
        Mfa = 2,
        Both = Password | Mfa
    }
}
