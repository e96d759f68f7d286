using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;
using System.Data.SqlClient;

using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System.Data.SqlTypes;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// This stored procedure returns the entire snapshot at the specified position and its miscellaneous information, including
    /// 1.    the sequence
    /// 2.    the captured time and the time stamp
    /// 3.    the terminal data
    /// </summary>
    public class UnixSessionGetSnapshot :
        GatewayStoredProcedure<
            UnixSessionGetSnapshot,
            UnixSessionGetSnapshot.Input,
            UnixSessionGetSnapshot.Output,
            UnixSessionGetSnapshot.Variables
        >
    {
        /// <summary>
        /// Returns snapshot information
        /// </summary>
        /// <param name="clientVersion">The TSQL string representing the client's version number.  The format is "A.B" or "Major.Minor"</param>
        /// <param name="sessionId">the session Id</param>
        /// <param name="auditDatabaseId">the ID of the audit database</param>
        /// <param name="targetTimeStamp">the specified position</param>
        [SqlProcedure(Name = "UnixSessionGetSnapshot")]
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid sessionId,
            int auditDatabaseId,
            long targetTimeStamp
        )
        {
            // Reject unsupported client versions before any permission or store lookup.
            CheckVersion(clientVersion);

            // Replay permission is checked before the audit store connection string is fetched, so
            // an unauthorized caller never reaches the store.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            try
            {
                // Both the connection string and the store type come from the audit database ID.
                // The store type decides which table layout the query is written for.
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);
                AuditStoreDatabaseType storeType = GetAuditStoreDatabaseTypeById(auditDatabaseId);
                if (storeType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();

                        // Picks the latest snapshot at or before the target position. Rows with
                        // TimeStamp at most the target are kept, and the highest Sequence wins.
                        // When no row qualifies, an empty result set is sent. The column order
                        // must match the Output struct: sequence, captured time, time stamp,
                        // terminal data. NOLOCK means the read takes no shared locks.
                        string getSnapshotSql = " " +
                            "SELECT TOP(1) " +
                                " [Snapshot].[Sequence] , " +
                                " [Snapshot].[CapturedTime] , " +
                                " [Snapshot].[TimeStamp] , " +
                                " [Snapshot].[TerminalData] " +
                            " FROM " +
                                " [Snapshot] " +
                                " WITH (NOLOCK) " +
                            " WHERE " +
                                " [Snapshot].[SessionId] " +
                                " =  " +
                                " @Session_Id " +
                                " AND " +
                                " [Snapshot].[TimeStamp] " +
                            " <= " +
                                " @TargetTimeStamp " +
                                " ORDER BY " +
                                " [Snapshot].[Sequence] " +
                                " DESC " +
                                " ";
                        using (SqlCommand command = CreateCommand(connection, getSnapshotSql))
                        {
                            // @AuditDatabaseId is added to the parameter collection as well, next
                            // to the two parameters the text refers to.
                            command.Parameters.AddRange(new SqlParameter[] 
                                { 
                                    InputParameter( "@Session_Id", typeof(Guid), sessionId ), 
                                    InputParameter( "@AuditDatabaseId", typeof(int), auditDatabaseId ),
                                    InputParameter( "@TargetTimeStamp", typeof(long), targetTimeStamp ) 
                                });

                            Execute(command);
                        }
                    }
                }
                else if (storeType == AuditStoreDatabaseType.Unix)
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();

                        // Unix stores have no time stamp column. The third column is therefore
                        // computed from CapturedTime as a bigint, and the target is converted back
                        // to a datetime for the comparison. Only rows of type 0 (end frames) count
                        // as snapshots. As before, the highest Sequence at or before the target
                        // wins, and the column order must match the Output struct.
                        string getSnapshotSql = string.Format(" " +
                            "SELECT TOP(1) " +
                                " [RawData].[Sequence] " +
                                " , " +
                                " [RawData].[CapturedTime] " +
                                " , " +
                                " {0} " +
                                " , " +
                                " [RawData].[TerminalData] " +
                            " FROM " +
                                " [RawData] " +
                                " WITH (NOLOCK) " +
                            " WHERE " +
                                " [RawData].[Session_Id] " +
                                " = " +
                                " @Session_Id " +
                                " AND " +
                                " [RawData].[CapturedTime] " +
                            " <= {1} " +
                                "AND " +
                                " [RawData].[Type] " +
                                " = 0 " + // End frame type
                                " ORDER BY " +
                                " [RawData].[Sequence] " +
                                " DESC ", DateTimeToBigInt("[RawData].[CapturedTime]"), BigIntToDateTime("@TargetTimeStamp"));


                        using (SqlCommand command = CreateCommand(connection, getSnapshotSql))
                        {
                            command.Parameters.AddRange(new SqlParameter[] 
                                { 
                                    InputParameter( "@Session_Id", typeof(Guid), sessionId ), 
                                    InputParameter( "@AuditDatabaseId", typeof(int), auditDatabaseId ),
                                    InputParameter( "@TargetTimeStamp", typeof(long), targetTimeStamp ) 
                                });

                            Execute(command);
                        }
                    }

                }
                else
                {
                    // Any other store type ends here. This is a plain Exception, so the
                    // SqlException handler below does not turn it into RaiseError.
                    throw new Exception("Unknown Audit Store type");
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is reported through RaiseError. Other exceptions from the
                // lookups or from the block above propagate unchanged.
                RaiseError(e);
            }
        }

        /// <summary>
        /// The input of the stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// the session ID
            /// </summary>
            [InputMapping(0)]
            public Guid SessionId;

            /// <summary>
            /// the ID of the audit database
            /// </summary>
            [InputMapping(1)]
            public int AuditDatabaseId;

            /// <summary>
            /// the specifided position
            /// </summary>
            [InputMapping(2)]
            public long TargetTimeStamp;
            /// <summary>
            /// to initialize the input variables
            /// </summary>
            /// <param name="sessionId">the session Id</param>
            /// <param name="auditDatabaseId">the ID of the audit database</param>
            /// <param name="targetTimeStamp">the specifided position</param>
            public Input(Guid sessionId, int auditDatabaseId, long targetTimeStamp)
            {
                // Field order follows the InputMapping positions 0, 1 and 2, which match the
                // Variables enum order.
                SessionId = sessionId;
                AuditDatabaseId = auditDatabaseId;
                TargetTimeStamp = targetTimeStamp;
            }
        }

        /// <summary>
        /// The output of the stored procedure
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// The sequence of the snapshot
            /// </summary>
            [ColumnMapping(typeof(RawData), RawData.Sequence)]
            public int Sequence;
            
            /// <summary>
            /// The captured time
            /// </summary>
            [ColumnMapping(typeof(RawData), RawData.CapturedTime)]
            public DateTime CapturedTime;

            /// <summary>
            /// The time stamp
            /// </summary>
            [ColumnMapping(typeof(RawData), RawData.TimeStamp)]
            public long TimeStamp;   
          
            /// <summary>
            /// The snapshot (terminal data)
            /// </summary>
            [ColumnMapping(typeof(RawData), RawData.TerminalData)]
            public byte[] Snapshot;
        }

        /// <summary>
        /// The variables of the procedure,
        /// 1. an input variable such as Variables.Begin is in the input parameter list
        /// 2. an output variable such as Variables.Min is out the output parameter list
        /// 3. an innner variable such as Variables.Temp is not in both lists
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// An input variable that is mapped to the first input parameter (@SessionId)
            /// </summary>
            [Variable(Direction.Input)]
            Session_Id,

            /// <summary>
            /// An input variable that is mapped to the second input parameter (@AuditDatabaseId)
            /// </summary>
            [Variable(Direction.Input)]
            AuditDatabaseId,

            /// <summary>
            /// An input variable that is mapped to the third input parameter (@TargetTimeStamp)
            /// </summary>
            [Variable(Direction.Input)]
            TargetTimeStamp
        }
    }
}
