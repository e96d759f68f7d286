using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The account a right runs under.
    /// </summary>
    [Serializable]
    public enum ElevatedAccountType
    {
        SelfAccount,
        ServiceAccount
    }
}
