using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A domain the agent is bound to.
    /// </summary>
    [Serializable]
    public class DomainDiagnostics
    {
        public string DomainName { get; set; }

        public string NetBiosName { get; set; }

        public bool IsConnected { get; set; }
    }
}
