using System.Threading;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;

namespace Zalmevik.DirectAuthorize.Mfa
{
    /// <summary>
    /// The cloud tenant's multi-factor authentication: start the challenges for a user, then
    /// answer them one mechanism at a time.
    /// </summary>
    public interface ICisService
    {
        Response StartChallenge(ICisUser user = null, CancellationTokenSource source = null);

        Response AdvanceAuthentication(string mechanismName, AdvanceAuthentication post, CancellationTokenSource source = null);
    }
}
