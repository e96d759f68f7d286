using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// WindowsSessionGetFrameSets Stored Procedure
    /// With a client communication version
    /// </summary>
    public class WindowsSessionGetFrameSets : GatewayStoredProcedure<WindowsSessionGetFrameSets,
                                                                     WindowsSessionGetFrameSets.Input,
                                                                     WindowsSessionGetFrameSets.Output,
                                                                     WindowsSessionGetFrameSets.Variables>
    {

        /// <summary>
        /// The connection to the audit store is opened inside the procedure, so every row sent back
        /// goes through this server's context connection to the caller.
        /// </summary>
        [SqlProcedure(Name = "WindowsSessionGetFrameSets")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, long startFrom)
        {
            // The version is checked first, so a client with an unsupported protocol is turned
            // away before the permission lookup or any audit-store access.
            CheckVersion(clientVersion);

            // Permission is judged against the pair of session and audit database, so a session id
            // on its own grants nothing.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Windows session");
            }

            // selects all the frames from the timestamp of the most recent frame
            // prior to the initial cursor specified (or from the cursor if there is none)
            string statement = Build(
                "DECLARE @time BIGINT;",
                "SELECT TOP(1)",
                "@time=",
                WashData.TimeStamp,
                "FROM",
                typeof(WashData),
                "WITH (NOLOCK)",
                "WHERE",
                WashData.SessionId ,
                "=", 
                Variables.SessionId,
                "AND",
                WashData.TimeStamp,
                "<",
                Variables.StartFrom,
                "ORDER BY",
                WashData.TimeStamp,
                "DESC;",
                "SET @time = ISNULL(@time,",
                Variables.StartFrom,
                ");",
                "SELECT",
                List(
                    WashData.SystemTime,
                    WashData.TimeStamp,
                    WashData.Data),
                "FROM",
                typeof(WashData),
                "WITH (NOLOCK)",
                "WHERE",
                "(",
                WashData.SessionId,
                "=", 
                Variables.SessionId,
                "AND",
                WashData.TimeStamp,
                ">=@time)",
                "ORDER BY",
                WashData.TimeStamp,
                "ASC");

            // The statement is built before the try, so only database errors from connecting and
            // executing are routed through RaiseError.
            try
            {
                // Frames live in the audit store chosen by auditDatabaseId, not in the gateway
                // database, so a fresh connection is opened for each call.
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    using (SqlCommand command = CreateCommand(connection, statement))
                    {
                        // Parameter names and types come from the Input fields through their
                        // InputMapping indices, which must match the Variables values.
                        command.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId, startFrom)));

                        Execute(command);
                    }
                }
            }
            catch (SqlException exception)
            {
                RaiseError(exception);
            }

        }

        /// <summary>
        /// InputParameters TVP,  version field is not mapped to this Input class
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Each mapping index must equal the position of a Variables member, and the V2_1
            /// procedure reuses this struct and that enum.
            /// </summary>
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;
            [InputMapping((int)Variables.AuditDatabaseId)] 
            public int AuditDatabaseId;
            [InputMapping((int)Variables.StartFrom)]
            public long StartFrom;

            public Input(Guid sessionId, int auditDatabaseId, long startFrom)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
                this.StartFrom = startFrom;
            }
        }

        /// <summary>
        /// Output fields
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// System clock time when this frame set's header was written.
            /// This field is used for time rate measurement in video playing.
            /// </summary>
            [ColumnMapping(typeof(WashData), (int)WashData.SystemTime)]
            public long SystemTime;

            /// <summary>
            /// Marshalled time stamp based on a per second tick counter
            /// of when this frame set's header was written
            /// </summary>
            [ColumnMapping(typeof(WashData), (int)WashData.TimeStamp)]
            public long TimeStamp;

            /// <summary>
            /// The frame data
            /// </summary>
            [ColumnMapping(typeof(WashData), (int)WashData.Data)]
            public System.Data.SqlTypes.SqlBytes Data;

        }

        /// <summary>
        /// These names are also the SQL variable names used in the statement, so renaming a member
        /// changes the parameter it binds to.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId = 0,
            [Variable(Direction.Input)]
            AuditDatabaseId = 1,
            [Variable(Direction.Input)]
            StartFrom = 2,
        }
    }
}
