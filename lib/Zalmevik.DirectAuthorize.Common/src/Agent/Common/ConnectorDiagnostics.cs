using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// One cloud connector as the agent last saw it.
    /// </summary>
    [Serializable]
    public class ConnectorDiagnostics
    {
        /// <summary>
        /// Flattens a ConnectorStatus and its Connector into one object, but has no counterpart of
        /// Connector.Guid.
        /// </summary>
        public bool Available { get; set; }

        public DateTime? LastUpdate { get; set; }

        public Uri Tenant { get; set; }

        public bool IsIwaEnabled { get; set; }

        public string IwaHostName { get; set; }

        /// <summary>
        /// Port and SecurePort are properties here, not fields as in Connector.
        /// </summary>
        public uint Port { get; set; }

        public uint SecurePort { get; set; }

        public bool IsHttpsEnabled { get; set; }

        public string WebProxy { get; set; }

        public bool IsProxyEnable { get; set; }

        public string Site { get; set; }
    }
}
