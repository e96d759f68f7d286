using System;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A domain of a forest the agent binds to and whether it is connected.
    /// </summary>
    [Serializable]
    public class DomainDiagnostics
    {
        public string DomainName { get; set; }

        public string NetBiosName { get; set; }

        public bool IsConnected { get; set; }
    }
}
