using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A forest the agent is bound to, with its domains.
    /// </summary>
    [Serializable]
    public class ForestDiagnostics
    {
        public string ForestName { get; set; }

        public bool IsConnected { get; set; }

        public List<DomainDiagnostics> DomainDiagnostics { get; set; }
    }
}
