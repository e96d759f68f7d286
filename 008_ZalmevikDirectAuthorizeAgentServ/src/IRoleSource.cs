using System;
using Zalmevik.Cfw;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service {
        /// <summary>
        /// Two overloads so a caller can log either formatted arguments or an exception with its
        /// message.
        /// </summary>
        interface ILogger {
                void Verbose( string message, params object[] args );
                void Verbose( string message, Exception ex );
        }

        /// <summary>
        /// This may be used clients to retrieve the current state of the agent
        /// </summary>
        public interface IAgentState {
                /// <summary>
                /// Returns a snapshot of the agent's state for a client.
                /// </summary>
                AgentState GetAgentState();
        }
}
