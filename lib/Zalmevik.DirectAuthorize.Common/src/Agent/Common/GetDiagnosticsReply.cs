using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;
using Zalmevik.DirectAuthorize.Agent.Common.RestPost;
using Zalmevik.DirectAuthorize.Agent.Common.RestResponses;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The agent's answer to GetDiagnosticsRequest.
    /// </summary>
    [Serializable]
    public class GetDiagnosticsReply : AgentMessage
    {
        public string Version { get; set; }

        public string Computer { get; set; }

        public string JoinedDomain { get; set; }

        public string ZoneCanonicalName { get; set; }

        public AgentState AgentState { get; set; }

        /// <summary>
        /// Non-nullable, so when unset it reads as DateTime.MinValue and cannot be told apart from
        /// a real value.
        /// </summary>
        public DateTime CurrentUtcTime { get; set; }

        public List<LogonInfoDiagnostics> LogonInfoList { get; set; }

        public List<SessionDiagnostics> SessionList { get; set; }

        public BindingDiagnostics BindingDiagnostics { get; set; }

        /// <summary>
        /// A TimeSpan, so it reads as zero when unset.
        /// </summary>
        public TimeSpan RefreshDeviation { get; set; }

        public MfaDiagnostics MfaDiagnostics { get; set; }

        /// <summary>
        /// Prints all eleven fields in declaration order; keep it in step when fields change.
        /// </summary>
        public override string ToString()
        {
            return SafeFormat.Format("GetDiagnosticsReply(Version={0}, Computer={1}, JoinedDomain={2}, ZoneCanonicalName={3}, AgentState={4}, CurrentUtcTime={5}, LogonInfoList={6}, SessionList={7}, BindingDiagnostics={8}, RefreshDeviation={9}, MfaDiagnostics={10})", Version, Computer, JoinedDomain, ZoneCanonicalName, AgentState, CurrentUtcTime, LogonInfoList, SessionList, BindingDiagnostics, RefreshDeviation, MfaDiagnostics);
        }
    }
}
