/*
 * Reports metadata for one Windows session held in an audit store database. It covers whether the
 * session exists, the database's GUID, the head-record flag, the end time, the sequence and
 * timestamp ranges, and whether the session's agent is currently connected. After the version
 * check every output gets a default. One connection to the audit store then runs up to three
 * commands in order: an existence test, the DatabaseGuidGet command, and a batch that fills the
 * remaining outputs. The permission check and the last two commands run only when the session
 * exists, so an unknown id returns the defaults. Any SqlException is passed to RaiseError.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    // This stored procedure is used to get metadata from specified session ID
    public class WindowsSessionGetMetadata : GatewayStoredProcedure<WindowsSessionGetMetadata, WindowsSessionGetMetadata.Input, WindowsSessionGetMetadata.Output, WindowsSessionGetMetadata.Variables>
    {
        public struct Input
        {
            [InputMapping(0)]
            public Guid SessionId;

            [InputMapping(1)]
            public int AuditStoreDatabaseId;

            public Input(Guid sessionId, int auditStoreDatabaseId)
            {
                AuditStoreDatabaseId = auditStoreDatabaseId;
                SessionId = sessionId;
            }
        }

        /// <summary>
        /// The output fields carry mapping indexes 2 to 10, following the two Input indexes; the
        /// nullable fields line up with the outputs the procedure marks IsNullable.
        /// </summary>
        public struct Output
        {
            [OutputMapping(2, SqlDbType.Bit)]
            public bool Exists;

            [OutputMapping(3, SqlDbType.UniqueIdentifier)]
            public Guid DatabaseGuid;

            [OutputMapping(4, SqlDbType.Bit)]
            public bool IsHeadRecord;

            [OutputMapping(5, SqlDbType.DateTime)]
            public DateTime? EndTime;

            [OutputMapping(6, SqlDbType.Int)]
            public int? MinSequence;

            [OutputMapping(7, SqlDbType.Int)]
            public int? MaxSequence;

            [OutputMapping(8, SqlDbType.BigInt)]
            public long? MinTimeStamp;

            [OutputMapping(9, SqlDbType.BigInt)]
            public long? MaxTimeStamp;

            [OutputMapping(10, SqlDbType.Bit)]
            public bool AgentConnected;
        }

        // For variable's Direction, we need generate those from Input and output
        public enum Variables
        {
            [Variable(Direction.Input)]
            SessionId,
            [Variable(Direction.Input)]
            AuditStoreDatabaseId,
            [Variable(Direction.Output)]
            Exists,
            [Variable(Direction.Output)]
            DatabaseGuid,
            [Variable(Direction.Output)]
            IsHeadRecord,
            [Variable(Direction.Output)]
            EndTime,
            [Variable(Direction.Output)]
            MinSequence,
            [Variable(Direction.Output)]
            MaxSequence,
            [Variable(Direction.Output)]
            MinTimeStamp,
            [Variable(Direction.Output)]
            MaxTimeStamp,
            [Variable(Direction.Output)]
            AgentConnected
        }

        [StoredProcedure(
            ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditStoreDatabaseId, out bool exists, out Guid databaseGuid, out bool isHeadRecord, [SqlFacet(IsNullable = true)] out SqlDateTime endTime, [SqlFacet(IsNullable = true)] out SqlInt32 minSequence, [SqlFacet(IsNullable = true)] out SqlInt32 maxSequence, [SqlFacet(IsNullable = true)] out SqlInt64 minTimeStamp, [SqlFacet(IsNullable = true)] out SqlInt64 maxTimeStamp, out bool agentConnected)
        {
            CheckVersion(clientVersion);

            // C# requires every out parameter to be assigned before the method returns, and these
            // values are what the caller receives when the session is not found: false flags,
            // Guid.Empty and SQL nulls.
            exists = false;
            databaseGuid = Guid.Empty;
            isHeadRecord = false;
            endTime = SqlDateTime.Null;
            minSequence = SqlInt32.Null;
            maxSequence = SqlInt32.Null;
            minTimeStamp = SqlInt64.Null;
            maxTimeStamp = SqlInt64.Null;
            agentConnected = false;

            string auditDatabaseConnectionString = null;
            string query = null;

            try
            {
                auditDatabaseConnectionString = GetAuditStoreDatabaseConnectionString(auditStoreDatabaseId);

                using (var connection = new SqlConnection(auditDatabaseConnectionString))
                {
                    connection.Open();

                    // Query the header
                    query = " IF EXISTS(SELECT  [Session].[SessionId]  FROM  [Session]  WITH (NOLOCK)  WHERE  [Session].[SessionId]  =  @SessionId  )  SET  @Exists  = 1  ELSE SET  @Exists  = 0 ";

                    // The IF EXISTS batch returns no rows; its answer comes back only through the
                    // @Exists output parameter, which is read once ExecuteNonQuery has finished.
                    using (var headerCommand = CreateCommand(connection, query))
                    {
                        headerCommand.Parameters.AddRange(new[]
                                                            {
                                                                InputParameter("@SessionId", typeof(Guid), sessionId),
                                                                InputParameter("@AuditStoreDatabaseId", typeof(int), auditStoreDatabaseId),
                                                                OutputParameter("@Exists", SqlDbType.Bit)
                                                            });
                        headerCommand.ExecuteNonQuery();
                        SqlHelper.GetValue(headerCommand, Variables.Exists, ref exists);
                    }

                    // Permission is checked only for a session that exists, so an unknown id
                    // yields exists = false without a permission error.
                    if (exists)
                    {
                        //check permission
                        if (!CanReplayAuditTrail(sessionId, auditStoreDatabaseId))
                        {
                            RaiseUnauthorizedException("You have no permission to replay this Windows session");
                        }

                        // The database's own GUID comes from the DatabaseGuidGet command through
                        // its @Guid output parameter and is cast straight to Guid.
                        using (var databaseGuidCommand = CreateCommand(connection, "DatabaseGuidGet", true))
                        {
                            databaseGuidCommand.Parameters.Add(new SqlParameter { ParameterName = "@Guid", SqlDbType = SqlDbType.UniqueIdentifier, Direction = ParameterDirection.Output });
                            databaseGuidCommand.ExecuteNonQuery();
                            databaseGuid = (Guid)databaseGuidCommand.Parameters["@Guid"].Value;
                        }

                        // @IsHeadRecord and @AgentConnected are set to 0 first, so they hold a
                        // defined value even if the SELECT assigns nothing. AgentConnected is 1
                        // when the seconds since the agent's LastUpdateTime are no more than its
                        // UpdateInterval. For example, 40 seconds elapsed with an interval of 60
                        // gives 1, and 90 seconds gives 0. With no matching Agent row the LEFT
                        // JOIN yields NULLs, the comparison is not true, and the CASE gives 0.
                        query = " SET  @IsHeadRecord  = 0  SET  @AgentConnected  = 0 " +
                            " SELECT    @IsHeadRecord  =  [Session].[IsHeadRecord]  ,   @EndTime  =  [Session].[EndTime]  ," +
                            "   @AgentConnected  =  CAST((CASE WHEN DATEDIFF(SECOND,  [Agent].[LastUpdateTime]  , GETUTCDATE()) <=  [Agent].[UpdateInterval]  THEN 1 ELSE 0 END) AS BIT)   " +
                            " FROM  [Session]  WITH (NOLOCK)  LEFT JOIN  [Agent]  WITH (NOLOCK)  ON  [Session].[AgentSid]  =  [Agent].[AgentSid] " +
                            " WHERE  [Session].[SessionId]  =  @SessionId " +
                            " SELECT  @MinSequence  = MIN(  [WashData].[SequenceNumber]  ),  @MaxSequence  = MAX(  [WashData].[SequenceNumber]  )," +
                            "  @MinTimeStamp  = MIN(  [WashData].[TimeStamp]  ),  @MaxTimeStamp  = MAX(  [WashData].[TimeStamp]  ) " +
                            " FROM  [WashData]  WITH (NOLOCK)  WHERE  [WashData].[SessionId]  =  @SessionId ";
                        // The sequence and timestamp ranges come from MIN and MAX over the
                        // session's WashData rows; when it has none, those aggregates are NULL,
                        // which the SqlInt32 and SqlInt64 outputs can carry.
                        using (var sqlCommand = CreateCommand(connection, query))
                        {
                            sqlCommand.Parameters.AddRange(new[]
                            {
                                InputParameter("@SessionId", typeof(Guid), sessionId),
                                InputParameter("@AuditStoreDatabaseId", typeof(int), auditStoreDatabaseId), 
                                OutputParameter("@DatabaseGuid", SqlDbType.UniqueIdentifier),
                                OutputParameter("@IsHeadRecord", SqlDbType.Bit),
                                OutputParameter("@EndTime", SqlDbType.DateTime),
                                OutputParameter("@MinSequence", SqlDbType.Int),
                                OutputParameter("@MaxSequence", SqlDbType.Int),
                                OutputParameter("@MinTimeStamp", SqlDbType.BigInt),
                                OutputParameter("@MaxTimeStamp", SqlDbType.BigInt),
                                OutputParameter("@AgentConnected", SqlDbType.Bit)
                            });
                            sqlCommand.ExecuteNonQuery();
                            // Each output is read by its Variables entry after the whole batch has
                            // run, since output parameter values are available only once
                            // ExecuteNonQuery returns.
                            SqlHelper.GetValue(sqlCommand, Variables.IsHeadRecord, ref isHeadRecord);
                            SqlHelper.GetValue(sqlCommand, Variables.EndTime, ref endTime);
                            SqlHelper.GetValue(sqlCommand, Variables.MinSequence, ref minSequence);
                            SqlHelper.GetValue(sqlCommand, Variables.MaxSequence, ref maxSequence);
                            SqlHelper.GetValue(sqlCommand, Variables.MinTimeStamp, ref minTimeStamp);
                            SqlHelper.GetValue(sqlCommand, Variables.MaxTimeStamp, ref maxTimeStamp);
                            SqlHelper.GetValue(sqlCommand, Variables.AgentConnected, ref agentConnected);
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                // This covers SQL errors from resolving the connection string, opening the
                // connection and any of the three commands.
                RaiseError(e);
            }
        }
    }
}
