namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Describes the authentication type of a command
    /// </summary>
    public enum WindowsAuthenticationType
    {
        /// <summary>
        /// No extra authentication is required.
        /// </summary>
        None                  = 0,
        /// <summary>
        /// Either the current user's password or MFA is accepted.
        /// </summary>
        CurrentUserPwdOrMfa = 1,
    }
}
