using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for Interface INetworkAccess.
    /// </summary>
    public interface INetworkAccess : IRight
    {
        /// <summary>
        /// Gets or sets the order of processing this right in a connection context.
        /// </summary>
        int Priority { get; set; }

        /// <summary>
        /// Gets or sets the account type for this right including run as user, network service, local service and local system.
        /// </summary>
        WindowsRunAsType RunAsType { get; set; }

        /// <summary>
        /// Gets or set the application run as user list.
        /// It can only be set when the run as type is USERS.
        /// The returned list of SecurityIdentifiers represents the users whom the applications in the privilege zone allows to be launched as.
        /// </summary>
        [ComVisible(false)]
        IList<SecurityIdentifier> RunAsList { get; set; }

        /// <summary>
        /// Gets or sets whether the launched applications will prompt for password
        /// </summary>
        bool RequirePassword { get; set; }

        /// <summary>
        /// Gets or sets the RunAsString for the right.
        /// Valid only when RunAsType is string.
        /// </summary>
        string RunAsString { get; set; }

        /// <summary>
        /// Gets or sets whether the launched applications will prompt for MFA
        /// </summary>
        bool RequireMfa { get; set; }
    }

    /// <summary>
    /// Summary description for Interface INetworkAccesses.
    /// </summary>
    public interface INetworkAccesses
    {
        /// <summary>
        /// Enumerated through a plain IEnumerator so COM clients can iterate the collection.
        /// </summary>
        System.Collections.IEnumerator GetEnumerator();
    }
}
