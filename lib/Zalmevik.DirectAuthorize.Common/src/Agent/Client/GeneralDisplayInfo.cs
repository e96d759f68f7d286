using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// The agent's version, computer, domain, zone and state.
    /// </summary>
    public class GeneralDisplayInfo
    {
        public string Version { get; set; }

        public string Computer { get; set; }

        public string JoinedDomain { get; set; }

        public string ZoneCanonicalName { get; set; }

        public AgentState AgentState { get; set; }
    }
}
