/*
 * Turns on client tracing for the gateway database after checking the caller's version and its
 * right to manage tracing. Tracing starts with options that name three stored procedures whose
 * calls are left out of the trace.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.GatewayDatabase;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using System;
    using System.Security.Principal;

    /// <summary>
    /// Stored procedure to enable client tracing.
    /// </summary>
    public class TraceEnable : GatewayStoredProcedure<TraceEnable, TraceEnable.Input, TraceEnable.Output, TraceEnable.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">Version of the gateway process calling this procedure.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // The permission check runs after the version check and before any trace options are
            // built or trace state is changed.
            if (!CanManageTrace())
            {
                RaiseUnauthorizedException("You have no permission to execute TraceEnable stored procedure.");
            }

            // The excluded names come from typeof(...).Name, so the list follows these classes if
            // they are renamed.
            SqlTrace.SqlTraceOptions traceOptions = new SqlTrace.SqlTraceOptions
            {
                ExcludedObjectNames = new []
                {
                    typeof(AuditStoreDatabaseSqlLoginAdd).Name, 
                    typeof(OutgoingAccountSet).Name, 
                    typeof(SqlLoginAdd).Name
                }
            };

            SqlTrace.Enable(traceOptions);
        }
        /// <summary>
        /// These are empty because the procedure maps no inputs, outputs or variables; they only
        /// fill the base class's type arguments.
        /// </summary>
        public struct Input { }
        public struct Output { }
        public enum Variables { }
    }
}
