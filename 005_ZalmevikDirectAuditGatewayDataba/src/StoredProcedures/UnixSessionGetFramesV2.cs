using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure returns complete frames for the given session.
    /// Frames will only be returned from the given start time onward.
    /// This procedure returns information for one of the schemas.
    /// </summary>
    public class UnixSessionGetFramesV2 : GatewayStoredProcedure<UnixSessionGetFramesV2, UnixSessionGetFramesV2.Input, UnixSessionGetFramesV2.Output, UnixSessionGetFramesV2.Variables>
    {
        /// <summary>
        /// Gets information about the frames that occurs in the given session.
        /// </summary>
        /// <param name="sessionId">The Session Id of the session that we want to get frames for.</param>
        /// <param name="auditDatabaseId">The Id of the schema that we are requesting to get frames for.</param>
        /// <param name="startTimeStamp">The timestamp for the first snapshot that should be returned.</param>
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "UnixSessionGetFramesV2")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, long startTimeStamp)
        {
            // The client version is checked before anything else, so an unsupported client is
            // turned away before the permission lookup or any connection to the audit store.
            CheckVersion(clientVersion);
            // Permission is checked against this session and this audit store, so the same session
            // id under another store needs its own grant.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                // This is outside the try block, so a refusal is never caught by the SqlException
                // handler below and goes back to the caller as raised.
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            try
            {
                // The frames are read from the audit store named by auditDatabaseId, not from the
                // gateway database this procedure runs in.
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType type = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                string sql = string.Empty;

                // The store type decides both the tables and the column list, so each branch must
                // give the same number of result columns in the same order as Output.
                if (type == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    // Returns the resulting rowset for that session that occurs
                    // on or after the start time.  
                    // Both the Snapshot and RawData Tables are present in each schema, so we 
                    // just need to combine the results.
                    sql = " SELECT " +
                        " [Snapshot].[CapturedTime] " +
                        " , " +
                        " [Snapshot].[TimeStamp] " +
                        " , " +
                        " 0 " +   // There is no Type Value for Snapshots
                        " AS [TYPE]" +
                        ", " +
                        " [Snapshot].[TerminalData] " +
                        " , " +
                        " [Snapshot].[Sequence] " +
                        " AS [Sequence], 0, 0, 0 " +
                        " FROM " +
                        " [Snapshot] " +
                        " WITH (NOLOCK) " +
                        " WHERE " +
                        " [Snapshot].[SessionId] " +
                        " = " +
                        " @Session_Id " +
                        " AND " +
                        " [Snapshot].[TimeStamp] " +
                        " >= " +
                        " @StartTimeStamp " +
                        " UNION ALL " +
                        " SELECT " +
                        " [RawData].[CapturedTime]" +
                        ", " +
                        " [RawData].[TimeStamp]" +
                        ", " +
                        " [RawData].[Type]" +
                        ", " +
                        " [RawData].[TerminalData]" +
                        ", " +
                        " [RawData].[Sequence]" +
                        ", " +
                        " [RawData].[ScreenHeight]" +
                        ", " +
                        " [RawData].[ScreenWidth] " +
                        ", " +
                        " [RawData].[IsSkipped] " +
                        "  FROM " +
                        " [RawData] " +
                        " WITH (NOLOCK) " +
                        " WHERE " +
                        " [RawData].[SessionId] " +
                        " = " +
                        " @Session_Id " +
                        " AND " +
                        " [RawData].[TimeStamp] " +
                        " > " +
                        " @StartTimeStamp " +
                        " ORDER BY [Sequence] ASC, [Type] DESC ";
                }
                else if (type == AuditStoreDatabaseType.Unix)
                {
                    // Returns the resulting rowset for that session that occurs
                    // on or after the start time.  
                    // Only raw data for Unix has been stored in the schema, therefore only raw data can be 
                    // retrieved from here
                    sql = string.Format(" SELECT " +
                                  " [RawData].[CapturedTime]" +
                                  ", " +
                                  " {0} " +
                                  " AS [TimeStamp]" +
                                  ", " +
                                  " [RawData].[Type]" +
                                  ", " +
                                  " [RawData].[TerminalData]" +
                                  ", " +
                                  " [RawData].[Sequence]" +
                                  ", " +
                                  " [RawData].[ScreenHeight]" +
                                  ", " +
                                  " [RawData].[ScreenWidth], 0" +
                                  "  FROM " +
                                  " [RawData] " +
                                  " WITH (NOLOCK) " +
                                  " WHERE " +
                                  " [RawData].[Session_Id] " +
                                  " = " +
                                  " @Session_Id " +
                                  " AND " +
                                  " [RawData].[CapturedTime] " +
                                  " >= " +
                                  " {1} " +
                                  " ORDER BY " +
                                  " [RawData].[Sequence] " +
                                  " ASC, " +
                                  " [RawData].[Type] " +
                                  " DESC ",
                                  DateTimeToBigInt("[RawData].[CapturedTime]"),
                                  BigIntToDateTime("@StartTimeStamp"));
                }
                else
                {
                    // This lies inside the try block but is not a SqlException, so it is not
                    // passed to RaiseError and goes back to the caller unchanged.
                    throw new Exception("Unknown Audit Store type");
                }

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // The full SQL text is traced; it contains only parameter names and column
                    // expressions, never the argument values.
                    SqlTrace.Trace(connection, "sql = {0}", sql);
                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // @AuditDatabaseId is added even though neither query uses it, so that all
                        // three Variables have a matching parameter.
                        command.Parameters.AddRange(new SqlParameter[]
                                                    {
                                                        InputParameter("@Session_Id", typeof (Guid), sessionId),
                                                        InputParameter("@AuditDatabaseId", typeof (int), auditDatabaseId),
                                                        InputParameter("@StartTimeStamp", typeof (Int64), startTimeStamp)
                                                    });
                        
                        // Execute streams the rowset straight back to the caller, so the column
                        // order of the SELECT is the result contract.
                        Execute(command);
                    }
                }
            }
            catch (SqlException ex)
            {
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Represents the variables for this stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// Variable order must match the order of the parameters added above and the
            /// InputMapping indexes below.
            /// </summary>
            [Variable(Direction.Input)]
            Session_Id,
            [Variable(Direction.Input)]
            AuditDatabaseId,
            [Variable(Direction.Input)]
            StartTimeStamp
        };        

        /// <summary>
        /// Represents the parameters that must be passed to this stored procedure.
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.Session_Id)]
            public Guid SessionId;
            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;
            [InputMapping((int)Variables.StartTimeStamp)]
            public long StartTimeStamp;

            public Input(Guid sessionId, int auditDatabaseId, long startTimeStamp)
            {
                SessionId = sessionId;
                AuditDatabaseId = auditDatabaseId;
                StartTimeStamp = startTimeStamp;
            }
        }

        /// <summary>
        /// Represents the values that are output from this stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Both branches are mapped onto RawData columns, so the Snapshot rows must match
            /// RawData positions and types.
            /// </summary>
            [ColumnMapping(typeof(RawData), (int)RawData.CapturedTime)]
            public DateTime CapturedTime;
            [ColumnMapping(typeof(RawData), (int)RawData.TimeStamp)]
            public long TimeStamp;
            [ColumnMapping(typeof(RawData), (int)RawData.Type)]
            public PacketType Type;
            [ColumnMapping(typeof(RawData), (int)RawData.TerminalData)]
            public byte[] Data;
            [ColumnMapping(typeof(RawData), (int)RawData.Sequence)]
            public int Sequence;
            [ColumnMapping(typeof(RawData), (int)RawData.ScreenHeight)]
            public int ScreenHeight;
            [ColumnMapping(typeof(RawData), (int)RawData.ScreenWidth)]
            public int ScreenWidth;
            [ColumnMapping(typeof(RawData), (int)RawData.IsSkipped)]
            public int IsSkipped;
        }
    }
}
