/*
 * Returns the highest-sequence raw data row of one session from an audit store database, after a
 * version check and a replay permission check. The store's type picks the query text: a combined
 * Windows-and-Unix store reads a stored TimeStamp column and keys on SessionId, while a Unix store
 * keys on Session_Id and computes TimeStamp in SQL from CapturedTime. The chosen text runs on a
 * new connection to that store and is handed to Execute. The Output struct has seven fields, one
 * for each selected column.
 */
using System;
using System.Data.SqlClient;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class UnixSessionGetLastFrame : GatewayStoredProcedure<UnixSessionGetLastFrame, UnixSessionGetLastFrame.Input, UnixSessionGetLastFrame.Output, UnixSessionGetLastFrame.Variables>
    {
        #region Stored Procedure

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [SqlProcedure(Name = "UnixSessionGetLastFrame")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditDatabaseId)
        {
            
            CheckVersion(clientVersion);

            // Permission is checked against both the session id and the store id, before the
            // store's connection string is looked up.
            if (!CanReplayAuditTrail(sessionId, auditDatabaseId))
            {
                RaiseUnauthorizedException("You have no permission to replay this Unix session");
            }

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(auditDatabaseId);

                AuditStoreDatabaseType auditDatabaseType =GetAuditStoreDatabaseTypeById(auditDatabaseId);


                string commandText = String.Empty;
                // TOP(1) with ORDER BY Sequence DESC picks the row with the largest sequence
                // number; a session with no rows gives an empty result set.
                if (auditDatabaseType == AuditStoreDatabaseType.WindowsAndUnix)
                {
                    commandText = @"
                        SELECT TOP(1) 
                            [RawData].[CapturedTime] 
                            , [RawData].[TimeStamp] 
                            , [RawData].[Type] 
                            , [RawData].[TerminalData] 
                            , [RawData].[Sequence] 
                            , [RawData].[ScreenHeight] 
                            , [RawData].[ScreenWidth] 
                        FROM 
                            [RawData] " + DBHelper.WithNoLock + @"
                        WHERE 
                            [RawData].[SessionId] = @Session_Id 
                        ORDER BY 
                            [RawData].[Sequence] DESC ";
                }
                else if (auditDatabaseType == AuditStoreDatabaseType.Unix)
                {
                    // DateTimeToBigInt returns SQL text for the given column expression, which
                    // string.Format splices in at {0}, so a Unix store yields a TimeStamp column
                    // in the same position as a combined store.
                    commandText = string.Format( @"
                        SELECT TOP(1) 
                            [RawData].[CapturedTime] 
                            , {0} AS [TimeStamp],
                            [RawData].[Type] 
                            , [RawData].[TerminalData] 
                            , [RawData].[Sequence] 
                            , [RawData].[ScreenHeight] 
                            , [RawData].[ScreenWidth] 
                        FROM 
                            [RawData] " + DBHelper.WithNoLock + @"
                        WHERE 
                            [RawData].[Session_Id] = @Session_Id 
                        ORDER BY 
                            [RawData].[Sequence] DESC ",DateTimeToBigInt("[RawData].[CapturedTime]"));
                }
                else
                {
                    // An unrecognised store type raises a plain Exception, which the SqlException
                    // handler below does not catch.
                    throw new Exception("Unknown Audit Store type");
                }

                using (SqlConnection connention = new SqlConnection(connectionString))
                {
                    connention.Open();

                    using (SqlCommand command = CreateCommand(connention, commandText))
                    {
                        // Both query texts filter on @Session_Id, bound here to the session id as
                        // a Guid.
                        command.Parameters.AddRange(new SqlParameter[]{
                        InputParameter("@Session_Id", typeof(Guid), sessionId),
                        InputParameter("@AuditDatabaseId", typeof(int), auditDatabaseId)});

                        Execute(command);

                    }
                }
            }
            catch (SqlException exception)
            {
                // Only SqlException is routed to RaiseError; exceptions of other types leave this
                // method without being caught.
                RaiseError(exception);
            }
        }

        #endregion


        #region Stored Procedure Definitions


        /// <summary>
        /// The InputMapping indices tie the fields to the inputs. Index 0 is the session id and
        /// index 1 is the store id, matching the Variables values.
        /// </summary>
        public struct Input
        {
            public Input(Guid sessionId, int auditDatabaseId)
            {
                this.SessionId = sessionId;
                this.AuditDatabaseId = auditDatabaseId;
            }


            [InputMapping(0)]
            public Guid SessionId;

            [InputMapping(1)]
            public int AuditDatabaseId;
        }


        /// <summary>
        /// The fields are in the same order as the query's SELECT list. Each field is tied to a
        /// RawData column by its ColumnMapping index rather than by its position.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(RawData), 3)]
            public DateTime CapturedTime;

            [ColumnMapping(typeof(RawData), 4)]
            public Int64 TimeStamp;

            [ColumnMapping(typeof(RawData), 5)]
            public PacketType Type;

            [ColumnMapping(typeof(RawData), 10)]
            public byte[] Data;

            [ColumnMapping(typeof(RawData), 2)]
            public int Sequence;

            [ColumnMapping(typeof(RawData), 7)]
            public int ScreenHeight;

            [ColumnMapping(typeof(RawData), 6)]
            public int ScreenWidth;
        }


        public enum Variables : int
        {
            [Variable(Direction.Input)]
            Session_Id = 0,

            [Variable(Direction.Input)]
            AuditDatabaseId = 1

        }
        #endregion
    }
}
