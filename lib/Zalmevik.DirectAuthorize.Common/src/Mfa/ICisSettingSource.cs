using System;

namespace Zalmevik.DirectAuthorize.Mfa
{
    /// <summary>
    /// The settings of the connection to the cloud tenant: overrides of tenant, connectors and
    /// proxy, and how long connector states count.
    /// </summary>
    public interface ICisSettingSource
    {
        string TenantOverride { get; }

        string ConnectorOverride { get; }

        string WebProxyOverride { get; }

        bool DisableCloudProxy { get; }

        TimeSpan ConnectorPersistentTimeout { get; }

        TimeSpan InvalidConnectorTimeout { get; }
    }
}
