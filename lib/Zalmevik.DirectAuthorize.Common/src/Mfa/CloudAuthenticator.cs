namespace Zalmevik.DirectAuthorize.Mfa
{
    /// <summary>
    /// Multi-factor authentication against the cloud tenant.
    /// </summary>
    public class CloudAuthenticator
    {
        /// <summary>
        /// The reason audited when the tenant gives none.
        /// </summary>
        public const string DEFAULT_ERROR_MSG = "Multi-factor authentication failed";
    }
}
