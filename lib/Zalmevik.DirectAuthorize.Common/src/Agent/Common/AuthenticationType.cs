using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The re-authentication a right requires: the user's password, multi-factor authentication
    /// (strong), or both. The tools name the same values User/Authenticate/Self.
    /// </summary>
    [Serializable]
    [Flags]
    public enum AuthenticationType
    {
        None = 0,
        Password = 1,
        PasswordRequired = Password,
        User = Password,
        Admin = Password,
        Mfa = 2,
        MultiFactorChallenge = Mfa,
        Strong = Mfa,
        Authenticate = Mfa,
        Both = Password | Mfa,
        Self = Both
    }
}
