using System.Net;
using System.Security.Principal;

namespace Zalmevik.DirectAuthorize.Mfa
{
    /// <summary>
    /// A user who authenticates to the cloud tenant: UPN, SID and the tenant's session cookies.
    /// </summary>
    public interface ICisUser
    {
        string Upn { get; }

        SecurityIdentifier Sid { get; }

        CookieCollection Cookies { get; set; }
    }
}
