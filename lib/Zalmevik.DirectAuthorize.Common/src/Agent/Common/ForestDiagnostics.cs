using System;
using System.Collections.Generic;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A forest the agent binds to and whether it is connected, as its diagnostics show it.
    /// </summary>
    [Serializable]
    public class ForestDiagnostics
    {
        public string ForestName { get; set; }

        public bool IsConnected { get; set; }

        public List<DomainDiagnostics> DomainDiagnostics { get; set; }
    }
}
