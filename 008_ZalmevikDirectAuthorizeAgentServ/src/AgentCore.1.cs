using System;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public partial class AgentCore
    {
        public Zalmevik.DirectAuthorize.Agent.Common.AgentState GetAgentState() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
