/*
 * Tells a caller that has passed the client version check whether it may replay the audit trail of
 * a given session in a given audit database. The answer is the boolean result of the same
 * CanReplayAuditTrail check that the Unix event query uses as its gate.
 */
using System;
using System.Security.Principal;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Runtime.InteropServices;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class WindowsSessionCheckReplayPermission : GatewayStoredProcedure<WindowsSessionCheckReplayPermission, WindowsSessionCheckReplayPermission.Input, WindowsSessionCheckReplayPermission.Output, WindowsSessionCheckReplayPermission.Variables >
    {
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "WindowsSessionCheckReplayPermission")]
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion, 
            Guid sessionId,
            int auditDatabaseId,
            out bool allowed)
        {
            CheckVersion(clientVersion);
            // Unlike the event query, a refusal here is not raised as an error; it is returned to
            // the caller as false.
            allowed = CanReplayAuditTrail(sessionId, auditDatabaseId);
        }

        /// <summary>
        /// The session and audit database ids travel at positions 0 and 1; clientVersion has no
        /// field here.
        /// </summary>
        public struct Input
        {
            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(0)]
            public Guid SessionId;

            [Zalmevik.DirectAudit.Common.SqlClr.InputMapping(1)]
            public int AuditDatabaseId;

            public Input(
                Guid sessionId,
                int auditDatabaseId)
            {
                SessionId = sessionId;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        public enum Variables
        {
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            SessionId,
            [Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            AuditDatabaseId,
        }
        public struct Output { }
    }
}
