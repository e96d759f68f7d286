using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A cloud connector of the tenant, found in the directory.
    /// </summary>
    [Serializable]
    public class Connector
    {
        public Guid Guid { get; set; }

        public Uri Tenant { get; set; }

        public bool IsHttpsEnabled { get; set; }

        public bool IsIwaEnabled { get; set; }

        public bool IsProxyEnable { get; set; }

        public string IwaHostName { get; set; }

        /// <summary>
        /// Port and SecurePort are public fields, unlike the other members, so code that lists
        /// properties through reflection will not see them.
        /// </summary>
        public uint Port;

        public uint SecurePort;

        public string Site { get; set; }

        public string WebProxy { get; set; }

        /// <summary>
        /// Leaves Guid at Guid.Empty until it is set.
        /// </summary>
        public Connector()
        {
        }

        public Connector(Guid guid)
        {
            Guid = guid;
        }
    }
}
