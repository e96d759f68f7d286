using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// How a command right authenticates before it runs: the authentication bits of its application data.
    /// </summary>
    [ComVisible(true)]
    public enum AuthenticationType
    {
        None = 0,
        LoggedOnUserPassword = 1,
        RunasUserPassword = 2,
        MFA = 3,
        LoggedOnUserPasswordAndMFA = 4
    }
}
