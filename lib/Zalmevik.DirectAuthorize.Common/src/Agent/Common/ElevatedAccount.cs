using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The account a right runs under: the user itself or a service account.
    /// </summary>
    [Serializable]
    public abstract class ElevatedAccount
    {
    }
}
