using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Runs as a service account.
    /// </summary>
    [Serializable]
    public class ElevatedServiceAccount : ElevatedAccount
    {
        /// <summary>
        /// The service account to run as, given by SID rather than by name.
        /// </summary>
        public SerializableSid Sid { get; set; }
    }
}
