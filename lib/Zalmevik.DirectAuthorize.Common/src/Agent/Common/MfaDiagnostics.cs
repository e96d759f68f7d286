using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The multi-factor authentication settings and cloud connectors the agent uses.
    /// </summary>
    [Serializable]
    public class MfaDiagnostics
    {
        /// <summary>
        /// Tenant and LastAccessTenant are Uri values. The override, zoneless and Site fields are
        /// plain strings, so they can hold text that does not parse as a Uri.
        /// </summary>
        public Uri Tenant { get; set; }

        public Uri LastAccessTenant { get; set; }

        public string TenantOverride { get; set; }

        public string ProxyOverride { get; set; }

        public string ConnectorOverride { get; set; }

        public bool ZonelessMfaEnabled { get; set; }

        public string ZonelessTenant { get; set; }

        public string ZonelessProxy { get; set; }

        public bool CertExists { get; set; }

        public string Site { get; set; }

        public List<ConnectorDiagnostics> Connectors { get; set; }
    }
}
