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
    public class UnixSessionGetFrames : GatewayStoredProcedure<UnixSessionGetFrames, UnixSessionGetFrames.Input, UnixSessionGetFrames.Output, UnixSessionGetFrames.Variables>
    {
        /// <summary>
        /// Gets information about the frames that occurs in the given session.
        /// </summary>
        /// <param name="sessionId">The Session Id of the session that we want to get frames for.</param>
        /// <param name="auditDatabaseId">The Id of the schema that we are requesting to get frames for.</param>
        /// <param name="startTimeStamp">The timestamp for the first snapshot that should be returned.</param>
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "UnixSessionGetFrames")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId, long startTimeStamp)
        {
            // The version check and the permission check come before the try block, so their
            // errors skip the SqlException handler below.
            CheckVersion(clientVersion);
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                // Permission is tied to both the session and the audit store, so a grant on one
                // store does not cover the same session id on another.
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType type = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                string sql = string.Empty;

                // Build puts the query together from table and column enums, so renaming a column
                // there changes this SQL as well.
                if (type == AuditStoreDatabaseType.WindowsAndUnix)
                {

                    // Returns the resulting rowset for that session that occurs
                    // on or after the start time.  
                    // Both the Snapshot and RawData Tables are present in each schema, so we 
                    // just need to combine the results.
                    sql = Build("SELECT",
                        Snapshot.CapturedTime, ",",
                        Snapshot.TimeStamp, ",",
                       0, "AS [TYPE],",
                        Snapshot.TerminalData, ",",
                        Snapshot.Sequence, "AS [Sequence], 0, 0",
                        "FROM",
                        typeof(Snapshot),
                        "WITH (NOLOCK)",
                        "WHERE",
                        Snapshot.SessionId,
                        "=",
                        Variables.Session_Id,
                        "AND",
                        Snapshot.TimeStamp,
                        ">=",
                        Variables.StartTimeStamp,
                        "UNION ALL",
                        "SELECT",
                        List(RawData.CapturedTime, RawData.TimeStamp, RawData.Type, RawData.TerminalData, RawData.Sequence, RawData.ScreenHeight, RawData.ScreenWidth),
                         "FROM",
                        typeof(RawData),
                        "WITH (NOLOCK)",
                        "WHERE",
                        RawData.SessionId,
                        "=",
                        Variables.Session_Id,
                        "AND",
                        RawData.TimeStamp,
                        ">",
                        Variables.StartTimeStamp,
                        "ORDER BY [Sequence] ASC, [Type] DESC");                     
                }
                else if (type == AuditStoreDatabaseType.Unix)
                {
                    // Returns the resulting rowset for that session that occurs
                    // on or after the start time.  
                    // Only raw data for Unix has been stored in the schema, therefore only raw data can be 
                    // retrieved from here
                    sql = Build("SELECT ",
                          URawData.CapturedTime, ",",
                          DateTimeToBigInt(URawData.CapturedTime), "AS [TimeStamp],",
                          List(URawData.Type, URawData.TerminalData, URawData.Sequence, URawData.ScreenHeight, URawData.ScreenWidth),
                           "FROM",
                          typeof(URawData),
                          "WITH (NOLOCK)",
                          "WHERE",
                          URawData.Session_Id,
                          "=",
                          Variables.Session_Id,
                         "AND",
                          URawData.CapturedTime,
                          ">=",
                          BigIntToDateTime(Variables.StartTimeStamp),
                          "ORDER BY",
                          URawData.Sequence, "ASC,",
                          URawData.Type, "DESC");
                   
                }
                else
                {
                    // This exception is not a SqlException, so it bypasses RaiseError and reaches
                    // the caller as is.
                    throw new Exception("Unknown Audit Store type");
                }

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // Parameters builds all three inputs from the Input struct through its
                        // InputMapping attributes, in the order of Variables.
                        command.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId, startTimeStamp)));
                        // The rows go straight back to the caller, so the SELECT column order must
                        // stay in line with Output.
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
            /// The enum order gives the indexes that InputMapping and Build use, so reordering it
            /// changes which value binds to which name.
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
            /// This Output has no IsSkipped field, unlike the V2 procedure, so both queries return
            /// seven columns.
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
        }
    }
}
