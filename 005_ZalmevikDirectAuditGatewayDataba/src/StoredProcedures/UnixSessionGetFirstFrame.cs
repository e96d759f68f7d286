/*
 * A SQL CLR stored procedure that fetches the earliest recorded terminal frame of a Unix session
 * from the audit store database identified by auditDatabaseId. It first checks the client version
 * and replay permission, then reads that store's connection string and store type. A
 * WindowsAndUnix store gets a query that unions Snapshot and RawData rows, while a Unix store gets
 * a query over RawData alone that derives TimeStamp from CapturedTime, filters on CapturedTime and
 * orders by Sequence only. The chosen query runs on a new connection to the audit store and is
 * handed to Execute, and the Variables, Input and Output types link parameter names and result
 * columns to enum indexes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure is called to get information about the
    /// first frame in the session. 
    /// </summary>
    public class UnixSessionGetFirstFrame : GatewayStoredProcedure<UnixSessionGetFirstFrame, UnixSessionGetFirstFrame.Input, UnixSessionGetFirstFrame.Output, UnixSessionGetFirstFrame.Variables>
    {
        /// <summary>
        /// Gets information about the first frame that occurs in the given session.
        /// </summary>
        /// <param name="sessionId">The Session Id of the session that we want to get the first frame for.</param>
        /// <param name="auditDatabaseId">The id of the schema that we would like to request the first frame for.</param>
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "UnixSessionGetFirstFrame")]
        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            // The version and permission checks sit outside the try block, so any SqlException
            // raised here bypasses the RaiseError handler below.
            CheckVersion(clientVersion);
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType type = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                string sql = string.Empty;

                // Both halves of the union must yield the same seven columns in the same order, so
                // snapshot rows supply a literal 0 for Type, ScreenHeight and ScreenWidth. TOP(1)
                // with ORDER BY Sequence ASC, Type DESC picks the lowest sequence. If a snapshot
                // and a raw row both have Sequence 5, a raw row with a nonzero Type sorts ahead of
                // the snapshot's 0. The {0} placeholder becomes UNKNOWN_SESSION_DATE_TIME.Ticks,
                // so rows whose TimeStamp is at or below that tick count are skipped.
                if (type == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    // Returns the first frame for this session.  Due to the fact that the 
                    // StartTime and EndTime aren't truly reliable information, we have to
                    // scan both the snapshot and raw data to see which one holds the first frame.  
                    sql = string.Format(" SELECT TOP(1) " +
                        " [FirstFrame].[CapturedTime] " +                              
                        " , " +
                        " [FirstFrame].[TimeStamp] " +
                        " , " +
                        " [FirstFrame].[Type] " +
                        " , " +
                        " [FirstFrame].[TerminalData] " +
                        " , " +
                        " [FirstFrame].[Sequence] " +
                        " , " +
                        " [FirstFrame].[ScreenHeight] " +
                        " , " +
                        " [FirstFrame].[ScreenWidth] " +
                        " FROM " +
                        " ( " +
                        " SELECT " +
                        " [Snapshot].[CapturedTime]" +
                        ", " +
                        " [Snapshot].[TimeStamp] " +
                        ", " +
                        " 0 " +
                        " AS " +
                        " Type " +
                        " , " +
                        " [Snapshot].[TerminalData] " +
                        " , " +
                        " [Snapshot].[Sequence] " +
                        " AS " +
                        " Sequence " +
                        " , 0 AS " +
                        " ScreenHeight " +
                        " , 0 AS " +
                        " ScreenWidth " +
                        " FROM " +
                        " [Snapshot] " +
                        " WITH (NOLOCK) " +
                        " WHERE " +
                        " [Snapshot].[SessionId] " +
                        " = " +
                        " @Session_Id " +
                        " AND " +
                        " [Snapshot].[TimeStamp] " +
                        " > "+
                        " {0} " + 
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
                        " {0} " + 
                        " ) AS " +
                        " [FirstFrame] " +
                        " ORDER BY " +
                        " [FirstFrame].[Sequence] " +
                        " ASC, " +
                        " [FirstFrame].[Type] " +
                        " DESC " , SessionProperty.UNKNOWN_SESSION_DATE_TIME.Ticks);
        
                }
                else if (type == AuditStoreDatabaseType.Unix)
                {
                    // Returns the first frame for this session.            
                    sql = string.Format(" SELECT TOP(1) " +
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
                          " [RawData].[ScreenWidth] " +
                          "  FROM " +
                          " [RawData] " +
                          " WITH (NOLOCK) " +
                          " WHERE " +
                          " [RawData].[Session_Id] " +
                          " = " +
                          " @Session_Id " +
                          " AND " +
                          " [RawData].[CapturedTime] " +
                          " > " +
                          " {1} " +    // UNKNOWN_SESSION_DATE_TIME.Ticks
                          " ORDER BY " +
                          " [RawData].[Sequence] " +
                          " ASC ",
                          DateTimeToBigInt("[RawData].[CapturedTime]"),
                          BigIntToDateTime(SessionProperty.UNKNOWN_SESSION_DATE_TIME.Ticks));
                }
                else
                {
                    // This is a plain Exception rather than a SqlException, so the catch block
                    // below does not route it through RaiseError.
                    throw new Exception("Unknown Audit Store type");
                }

                // The command runs on its own connection to the audit store, not on the calling
                // context. The nested using blocks dispose the command and then the connection,
                // even when Execute throws.
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, sql))
                    {
                        // Both inputs are supplied as parameters, but neither query text refers to
                        // @AuditDatabaseId. Only @Session_Id is used in the WHERE clauses, and the
                        // timestamp bound is written into the text by string.Format.
                        command.Parameters.AddRange(Parameters(new Input(sessionId, auditDatabaseId)));
                        Execute(command);
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is handled here, and any other exception type propagates
                // unchanged.
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Represents the variables for this stored procedure.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Session_Id,
            [Variable(Direction.Input)]
            AuditDatabaseId,
        };

        /// <summary>
        /// This table represents the data that is stored for the first frame of a Session.
        /// </summary>
        [Table("FirstFrame",true)]
        enum FirstFrame
        {
            /// <summary>
            /// This enum describes the shape of a FirstFrame row. Its member order (Sequence,
            /// CapturedTime, TimeStamp, Type, ScreenWidth, ScreenHeight, TerminalData) differs from
            /// the column order of the SELECT list above.
            /// </summary>
            [Column(System.Data.SqlDbType.Int)]
            Sequence,
            [Column(System.Data.SqlDbType.DateTime)]
            CapturedTime,
            [Column(System.Data.SqlDbType.BigInt)]
            TimeStamp,
            [Column(System.Data.SqlDbType.TinyInt)]
            Type,
            [Column(System.Data.SqlDbType.Int,true)]
            ScreenWidth,
            [Column(System.Data.SqlDbType.Int,true)]
            ScreenHeight,
            [Column(System.Data.SqlDbType.VarBinary, -1, true)]
            TerminalData
        }       

        /// <summary>
        /// Represents the parameters that must be passed to this stored procedure.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Each field is linked to a Variables member through the cast enum value, not through
            /// the field name.
            /// </summary>
            [InputMapping((int)Variables.Session_Id)]
            public Guid SessionId;
            [InputMapping((int)Variables.AuditDatabaseId)]
            public int AuditDatabaseId;

            /// <summary>
            /// A struct constructor must assign every field before it returns, so both fields are
            /// set here.
            /// </summary>
            public Input(Guid sessionId, int auditDatabaseId)
            {
                SessionId = sessionId;
                AuditDatabaseId = auditDatabaseId;
            }
        }

        /// <summary>
        /// Represents the values that are output from this stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Each Output field is tied to a RawData column index, even when the WindowsAndUnix
            /// query returns a row that came from Snapshot.
            /// </summary>
            [ColumnMapping(typeof(RawData), (int)RawData.CapturedTime)]
            public DateTime CapturedTime;
            [ColumnMapping(typeof(RawData), (int)RawData.TimeStamp)]
            public long TimeStamp;
            /// <summary>
            /// A snapshot row reaches this field with the literal Type 0 from the union.
            /// </summary>
            [ColumnMapping(typeof(RawData), (int)RawData.Type)]
            public PacketType Type;
            /// <summary>
            /// The field is named Data, but its mapping points at the TerminalData column.
            /// </summary>
            [ColumnMapping(typeof(RawData), (int)RawData.TerminalData)]
            public byte[] Data;
            [ColumnMapping(typeof(RawData), (int)RawData.Sequence)]
            public int Sequence;
            /// <summary>
            /// ScreenHeight and ScreenWidth are 0 for snapshot rows, because the query supplies
            /// literal zeros for them.
            /// </summary>
            [ColumnMapping(typeof(RawData), (int)RawData.ScreenHeight)]
            public int ScreenHeight;
            [ColumnMapping(typeof(RawData), (int)RawData.ScreenWidth)]
            public int ScreenWidth;
        }
    }
}
