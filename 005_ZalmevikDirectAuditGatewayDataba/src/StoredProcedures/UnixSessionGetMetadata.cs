/*
 * Reports whether a session exists in an audit store database. When it does and the caller may
 * replay it, output parameters are filled with the head-record flag, the end time, the timestamp
 * and sequence ranges, whether the agent is connected and, for combined stores, the database guid.
 * All outputs get defaults first, so any path that stops early returns them as false, Guid.Empty
 * or SQL NULL. One connection carries two steps: an existence query whose text depends on the
 * store type, and then, only for an existing session, the permission check and a metadata batch
 * whose output parameters are read back with SqlHelper.GetValue. For combined Windows-and-Unix
 * stores, a DatabaseGuidGet call runs on the same connection before that batch.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class UnixSessionGetMetadata : GatewayStoredProcedure<UnixSessionGetMetadata, UnixSessionGetMetadata.Input, UnixSessionGetMetadata.Output, UnixSessionGetMetadata.Variables>
    {
        #region Stored Procedure

        /// <summary>
        /// The outputs marked IsNullable are the ones that can carry SQL NULL; they start as NULL
        /// below and keep it unless the batch assigns them.
        /// </summary>
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, 
            Guid sessionId, 
            int auditStoreDatabaseId,
            out bool exists, 
            out Guid databaseGuid, 
            out bool isHeadRecord,
            [SqlFacet(IsNullable=true)] out SqlDateTime endTime,
            [SqlFacet(IsNullable=true)] out SqlInt64 minTimeStamp,
            [SqlFacet(IsNullable=true)] out SqlInt64 maxTimeStamp,
            [SqlFacet(IsNullable=true)] out SqlInt32 minSequence,
            [SqlFacet(IsNullable=true)] out SqlInt32 maxSequence,
            out bool agentConnected
            )
        {
            CheckVersion(clientVersion);

            // C# requires every out parameter to be assigned before the method returns. These
            // defaults are also what the caller receives when the session is not found.
            exists = false;
            databaseGuid = Guid.Empty;
            isHeadRecord = false;
            endTime = SqlDateTime.Null;
            minTimeStamp = SqlInt64.Null;
            maxTimeStamp = SqlInt64.Null;
            minSequence = SqlInt32.Null;
            maxSequence = SqlInt32.Null;
            agentConnected = false;
            string connectionString = null;

            string commandText = null;
            try
            {
                // The connection string and the store type are both looked up by the store id
                // before the connection opens. The type then picks the query text for both steps.
                connectionString = GetAuditStoreDatabaseConnectionString(auditStoreDatabaseId);
                AuditStoreDatabaseType auditDatabaseType =GetAuditStoreDatabaseTypeById(auditStoreDatabaseId);

                using (SqlConnection connention = new SqlConnection(connectionString))
                {
                    connention.Open();

                    AuditStoreDatabaseType auditDatabaseTypeAsAction = auditDatabaseType;
	                // The two store types name the session key differently: Id in a Unix store and
	                // SessionId in a combined one.
	                switch ( auditDatabaseTypeAsAction )
	                {                
                        case AuditStoreDatabaseType.Unix:
                            commandText = @"
                                IF EXISTS(
                                    SELECT 
                                        [Session].[Id] 
                                    FROM 
                                        [Session] " + DBHelper.WithNoLock + @"
                                    WHERE 
                                        [Session].[Id] = @SessionId 
                                ) 
                                    SET @Exists = 1 
                                ELSE 
                                    SET @Exists = 0 ";
                            break;
                        case AuditStoreDatabaseType.WindowsAndUnix:
                            commandText  = @"
                                IF EXISTS(
                                    SELECT 
                                        [Session].[SessionId] 
                                    FROM 
                                        [Session] " + DBHelper.WithNoLock + @"
                                    WHERE 
                                        [Session].[SessionId] = @SessionId 
                                ) 
                                    SET @Exists = 1 
                                ELSE 
                                    SET @Exists = 0 " ;
	                            break;
                    }

                    using (SqlCommand command = CreateCommand(connention, commandText))
                    {
                        // @Exists is declared as a bit output. The batch sets it to 1 or 0 on both
                        // branches of its IF, so exists reflects the EXISTS test.
                        command.Parameters.AddRange(new SqlParameter[]{
                            InputParameter("@SessionId", typeof(Guid), sessionId),
                            InputParameter("@AuditStoreDatabaseId", typeof(int), auditStoreDatabaseId),
                            OutputParameter("@Exists", SqlDbType.Bit)});
                        command.ExecuteNonQuery();
                       SqlHelper.GetValue(command, Variables.Exists, ref exists);
                    }

                    // Permission is consulted only for an existing session. For a missing session
                    // the method returns with exists false and every other output at its default.
                    if (exists)
                    {

                        if (!GatewayStoredProcedure<UnixSessionGetMetadata, UnixSessionGetMetadata.Input, UnixSessionGetMetadata.Output, UnixSessionGetMetadata.Variables>.CanReplayAuditTrail(sessionId, auditStoreDatabaseId))
                        {
                            RaiseUnauthorizedException("You have no permission to replay this Unix session");
                        }


                        AuditStoreDatabaseType auditDatabaseTypeAsAction2 = auditDatabaseType;
	                    switch ( auditDatabaseTypeAsAction2 )
                        {
                            case AuditStoreDatabaseType.Unix:
                                // A Unix store gets IsHeadRecord and AgentConnected set to 1
                                // outright. The ranges consider only RawData rows with Sequence
                                // above 0, and the timestamps are built from the min and max
                                // CapturedTime through the SQL text that DateTimeToBigInt returns.
                                // With no such rows, MIN and MAX yield NULL for the times and
                                // sequences.
                                commandText = string.Format(@"
                                    DECLARE @MinTime DATETIME
                                    DECLARE @MaxTime DATETIME

                                    SET @IsHeadRecord = 1
                                    SET @AgentConnected = 1                                    

                                    SELECT 
                                        @EndTime = [Session].[EndTime] 
                                    FROM 
                                        [Session]
                                        " + DBHelper.WithNoLock + @"
                                    WHERE 
                                        [Session].[Id] = @SessionId

                                    SELECT 
                                        @MinTime = MIN([RawData].[CapturedTime]), 
                                        @MaxTime = MAX([RawData].[CapturedTime]),     
                                        @MinSequence = MIN([RawData].[Sequence]), 
                                        @MaxSequence = MAX([RawData].[Sequence])
                                    FROM 
                                        [RawData] 
                                        " + DBHelper.WithNoLock + @" 
                                    WHERE 
                                        [RawData].[Session_Id] = @SessionId 
                                        AND [RawData].[Sequence] > 0

                                        
                                    SET @MinTimeStamp = {0}
                                    SET @MaxTimeStamp = {1}

                                    ",
                                    DateTimeToBigInt("@MinTime"), DateTimeToBigInt("@MaxTime"));
                            break;
                            // In a combined store, the smallest Snapshot sequence can replace the
                            // RawData minimum. This happens when that value is above 0 and below
                            // the smallest positive RawData sequence. For example, snapshot 5 with
                            // raw 12 gives 5, while snapshot 0 or no snapshot gives 12. With no
                            // RawData rows the comparison is NULL, so MinSequence is NULL.
                            // databaseGuid is filled only in this branch; a Unix store leaves it
                            // Guid.Empty.
                            case AuditStoreDatabaseType.WindowsAndUnix:

                                // DatabaseGuidGet runs as a separate command on the already open
                                // connection, and its @Guid output is cast directly to Guid.
                                using (SqlCommand command3 = CreateCommand(connention, "DatabaseGuidGet", true))
                                {
                                    command3.Parameters.Add(new SqlParameter()
                                    {
                                        ParameterName = "@Guid",
                                        SqlDbType = SqlDbType.UniqueIdentifier,
                                        Direction = ParameterDirection.Output
                                    });
                                    command3.ExecuteNonQuery();
                                    databaseGuid = (Guid)command3.Parameters["@Guid"].Value;
                                }

                                // IsHeadRecord and AgentConnected are preset to 0, and a
                                // variable-assigning SELECT that matches no Session row leaves
                                // them at 0. An agent counts as connected when its LastUpdateTime
                                // is at most UpdateInterval seconds before the current UTC time.
                                // With an interval of 60, an update 30 seconds ago gives 1 and one
                                // 90 seconds ago gives 0. The LEFT JOIN keeps a session that has
                                // no Agent row; the NULL comparison then falls to ELSE and yields
                                // 0.
                                commandText = @"

                                    SET @IsHeadRecord = 0

                                    SET @AgentConnected = 0
                                    SELECT 
                                        @IsHeadRecord = [Session].[IsHeadRecord],
                                        @EndTime = [Session].[EndTime],
                                        @AgentConnected =  CAST((CASE WHEN DATEDIFF(SECOND, [Agent].[LastUpdateTime] , GETUTCDATE()) <= [Agent].[UpdateInterval] THEN 1 ELSE 0 END) AS BIT)
                                    FROM 
                                        [Session]
                                        " + DBHelper.WithNoLock + @"
                                    LEFT JOIN [Agent] " + DBHelper.WithNoLock + @"
                                        ON [Session].[AgentSid] = [Agent].[AgentSid]
                                    WHERE 
                                        [Session].[SessionId] = @SessionId

                                    DECLARE @SnapShotMinSeq int

                                    SET @SnapShotMinSeq = (SELECT MIN([Snapshot].[Sequence]) AS SnapShotMinSeq FROM [Snapshot]" + DBHelper.WithNoLock + @" WHERE [Snapshot].[SessionId] = @SessionId )

                                                              	
                                    SELECT 
                                        @MinTimeStamp = MIN([RawData].[TimeStamp]), 
                                        @MaxTimeStamp = MAX([RawData].[TimeStamp]),    
                                        @MinSequence = (CASE WHEN @SnapShotMinSeq < MIN([RawData].[Sequence]) AND @SnapShotMinSeq > 0 THEN @SnapShotMinSeq ELSE MIN([RawData].[Sequence]) END),    
                                        @MaxSequence = MAX([RawData].[Sequence])

                                    FROM 
                                        [RawData] " + DBHelper.WithNoLock + @" 
                                    WHERE 
                                        [RawData].[SessionId] = @SessionId AND [RawData].[Sequence] > 0
                                ";	
                            break;
                        }

                        // The same parameter list serves both store types. Each output is then
                        // copied into its out argument through GetValue, keyed by the matching
                        // Variables entry.
                        using (SqlCommand command2 = CreateCommand(connention, commandText))
                        {
                            command2.Parameters.AddRange(new SqlParameter[]{
                                InputParameter("@SessionId", typeof(Guid), sessionId),
                                InputParameter("@AuditStoreDatabaseId", typeof(int), auditStoreDatabaseId),
                                OutputParameter("@DatabaseGuid", SqlDbType.UniqueIdentifier),
                                OutputParameter("@IsHeadRecord", SqlDbType.Bit),
                                OutputParameter("@EndTime", SqlDbType.DateTime),
                                OutputParameter("@MinTimeStamp", SqlDbType.BigInt),
                                OutputParameter("@MaxTimeStamp", SqlDbType.BigInt),
                                OutputParameter("@MinSequence", SqlDbType.Int),
                                OutputParameter("@MaxSequence", SqlDbType.Int),
                                OutputParameter("@AgentConnected", SqlDbType.Bit)});
                            command2.ExecuteNonQuery();
                            
                            SqlHelper.GetValue(command2, Variables.IsHeadRecord, ref isHeadRecord);

                            SqlHelper.GetValue(command2, Variables.EndTime, ref endTime);

                            SqlHelper.GetValue(command2, Variables.MinTimeStamp, ref minTimeStamp);

                            SqlHelper.GetValue(command2, Variables.MaxTimeStamp, ref maxTimeStamp);

                            SqlHelper.GetValue(command2, Variables.MinSequence, ref minSequence);

                            SqlHelper.GetValue(command2, Variables.MaxSequence, ref maxSequence);

                            SqlHelper.GetValue(command2, Variables.AgentConnected, ref agentConnected);
                        }
                    }

                }
            }
            catch (SqlException exception)
            {
                // Only SqlException reaches RaiseError; exceptions of other types are not caught
                // here.
                RaiseError(exception);
            }
        }

        #endregion


        #region Stored Procedure Definitions


        /// <summary>
        /// The mapping indices, not the field order or the constructor's assignment order, tie each
        /// field to an input: 0 is the session id and 1 is the store id.
        /// </summary>
        public struct Input
        {
            public Input(Guid sessionId, int auditStoreDatabaseId)
            {
                this.AuditStoreDatabaseId = auditStoreDatabaseId;
                this.SessionId = sessionId;
            }


            [InputMapping(0)]
            public Guid SessionId;

            [InputMapping(1)]
            public int AuditStoreDatabaseId;
        }


        /// <summary>
        /// Each OutputMapping index equals the Variables value of the same name, from 2 through 10.
        /// Each SQL type matches the type given to that output parameter in the query commands. The
        /// nullable fields correspond to the outputs the procedure declares with IsNullable.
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

            [OutputMapping(6, SqlDbType.BigInt)]
            public long? MinTimeStamp;

            [OutputMapping(7, SqlDbType.BigInt)]
            public long? MaxTimeStamp;

            [OutputMapping(8, SqlDbType.Int)]
            public int? MinSequence;

            [OutputMapping(9, SqlDbType.Int)]
            public int? MaxSequence;

            [OutputMapping(10, SqlDbType.Bit)]
            public bool AgentConnected;

        }


        /// <summary>
        /// Values 0 and 1 are the inputs and values 2 through 10 are the outputs, numbered in the
        /// order of the procedure's parameters after clientVersion.
        /// </summary>
        public enum Variables : int
        {
            [Variable(Direction.Input)]
            SessionId = 0,

            [Variable(Direction.Input)]
            AuditStoreDatabaseId = 1,

            [Variable(Direction.Output)]
            Exists = 2,

            [Variable(Direction.Output)]
            DatabaseGuid = 3,

            [Variable(Direction.Output)]
            IsHeadRecord = 4,

            [Variable(Direction.Output)]
            EndTime = 5,

            [Variable(Direction.Output)]
            MinTimeStamp = 6,

            [Variable(Direction.Output)]
            MaxTimeStamp = 7,

            [Variable(Direction.Output)]
            MinSequence = 8,

            [Variable(Direction.Output)]
            MaxSequence = 9,

            [Variable(Direction.Output)]
            AgentConnected = 10

        }
        #endregion
    }
}
