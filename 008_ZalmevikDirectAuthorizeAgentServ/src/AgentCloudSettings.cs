using System;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Mfa;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// The agent's cloud settings, from AgentSettings.
    /// </summary>
    public class AgentCloudSettings : ICisSettingSource
    {
        public string TenantOverride { get { return AgentSettings.TenantUrlOveride; } }

        public string ConnectorOverride { get { return AgentSettings.ConnectorUrlOveride; } }

        public string WebProxyOverride { get { return AgentSettings.WebProxyUrlOveride; } }

        public bool DisableCloudProxy { get { return AgentSettings.DisableCloudProxy; } }

        public TimeSpan ConnectorPersistentTimeout { get { return AgentSettings.ConnectorPersistentTimeout; } }

        public TimeSpan InvalidConnectorTimeout { get { return AgentSettings.InvalidConnectorTimeout; } }
    }
}
