/*
 * Reports metadata for one recorded Unix session in an audit store database, as a SQL CLR stored
 * procedure. It looks up the store's connection string and type by id and opens a connection. It
 * then runs an existence query against the Session table, whose key column depends on the store
 * type. Only for an existing session that the caller may replay does it run a second batch that
 * fills the end time, the timestamp and sequence ranges, and the head-record and agent-connected
 * flags, each read back through output parameters. The Variables enum ties the Input and Output
 * fields and those parameters together by its integer values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures {
    public class UnixSessionGetMetadata2 : GatewayStoredProcedure<UnixSessionGetMetadata2, UnixSessionGetMetadata2.Input, UnixSessionGetMetadata2.Output, UnixSessionGetMetadata2.Variables> {
        public struct Input {
            [InputMapping((int)Variables.SessionId)]
            public Guid SessionId;
            [InputMapping((int)Variables.AuditStoreDatabaseId)]
            public int AuditStoreDatabaseId;

            public Input(Guid sessionId, int auditStoreDatabaseId) {
                AuditStoreDatabaseId = auditStoreDatabaseId;
                SessionId = sessionId;
            }
        }

        /// <summary>
        /// Members have implicit values in declaration order, from SessionId = 0 to AgentConnected
        /// = 10; the mapping attributes and SqlHelper.GetValue refer to them by these values, so
        /// inserting or reordering members changes what maps to what.
        /// </summary>
        public enum Variables {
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
            MinTimeStamp,
            [Variable(Direction.Output)]
            MaxTimeStamp,
            [Variable(Direction.Output)]
            MinSequence,
            [Variable(Direction.Output)]
            MaxSequence,
            [Variable(Direction.Output)]
            AgentConnected,
        }

        /// <summary>
        /// The nullable fields line up with the out parameters that StoredProcedure marks
        /// IsNullable, so they can carry SQL NULL when no rows match.
        /// </summary>
        public struct Output {
            [OutputMapping((int)Variables.Exists, SqlDbType.Bit)]
            public bool Exists;
            [OutputMapping((int)Variables.DatabaseGuid, SqlDbType.UniqueIdentifier)]
            public Guid DatabaseGuid;
            [OutputMapping((int)Variables.IsHeadRecord, SqlDbType.Bit)]
            public bool IsHeadRecord;
            [OutputMapping((int)Variables.EndTime, SqlDbType.DateTime)]
            public DateTime? EndTime;
            [OutputMapping((int)Variables.MinTimeStamp, SqlDbType.BigInt)]
            public long? MinTimeStamp;
            [OutputMapping((int)Variables.MaxTimeStamp, SqlDbType.BigInt)]
            public long? MaxTimeStamp;
            [OutputMapping((int)Variables.MinSequence, SqlDbType.Int)]
            public int? MinSequence;
            [OutputMapping((int)Variables.MaxSequence, SqlDbType.Int)]
            public int? MaxSequence;
            [OutputMapping((int)Variables.AgentConnected, SqlDbType.Bit)]
            public bool AgentConnected;
        }

        [Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid sessionId, int auditStoreDatabaseId, out bool exists, out Guid databaseGuid, out bool isHeadRecord, [SqlFacet(IsNullable = true)] out SqlDateTime endTime, [SqlFacet(IsNullable = true)] out SqlInt64 minTimeStamp, [SqlFacet(IsNullable = true)] out SqlInt64 maxTimeStamp, [SqlFacet(IsNullable = true)] out SqlInt32 minSequence, [SqlFacet(IsNullable = true)] out SqlInt32 maxSequence, out bool agentConnected) {
            CheckVersion(clientVersion);

            // Every out parameter gets a value here because C# requires it before any return. A
            // missing session or a caught SqlException returns without reaching the reads below,
            // so callers then see these defaults, with SQL NULL for the ranges and end time rather
            // than zero.
            exists = false;
            databaseGuid = Guid.Empty;
            isHeadRecord = false;
            endTime = SqlDateTime.Null;
            minTimeStamp = SqlInt64.Null;
            maxTimeStamp = SqlInt64.Null;
            minSequence = SqlInt32.Null;
            maxSequence = SqlInt32.Null;
            agentConnected = false;

            // Stays null until the switch below matches one of the two store types.
            string text = null;
            try {
                // The connection string and the store type both come from the same
                // auditStoreDatabaseId: the first chooses the database and the second chooses the
                // SQL dialect.
                var connectionString = GetAuditStoreDatabaseConnectionString(auditStoreDatabaseId);
                var databaseType = GetAuditStoreDatabaseTypeById(auditStoreDatabaseId);

                using (var connection = new SqlConnection(connectionString)) {
                    connection.Open();

                    switch(databaseType) {
                        // Unix stores key Session by [Id] and combined stores by [SessionId]; the
                        // two existence batches differ only in that column.
                        case AuditStoreDatabaseType.Unix:
                            text =
                                " IF EXISTS(SELECT  [Session].[Id]  FROM  [Session]  WITH (NOLOCK)  WHERE  [Session].[Id]  =  @SessionId  )  SET  @Exists  = 1  ELSE SET  @Exists  = 0 ";
                        break;
                    case AuditStoreDatabaseType.WindowsAndUnix:
                        text =
                            " IF EXISTS(SELECT  [Session].[SessionId]  FROM  [Session]  WITH (NOLOCK)  WHERE  [Session].[SessionId]  =  @SessionId  )  SET  @Exists  = 1  ELSE SET  @Exists  = 0 ";
                        break;
                    }

                    using (var command = CreateCommand(connection, text)) {
                        command.Parameters.AddRange(new [] { 
                            InputParameter("@SessionId", typeof(Guid), sessionId),
                            InputParameter("@AuditStoreDatabaseId", typeof(int), auditStoreDatabaseId),
                            OutputParameter("@Exists", SqlDbType.Bit),
                        });

                        command.ExecuteNonQuery();

                        // @Exists is a Bit output, read through its Variables member into the
                        // bool.
                        SqlHelper.GetValue(command, Variables.Exists, ref exists);
                    }

                    // For an unknown session id the permission check is not run and the procedure
                    // returns exists = false with the defaults.
                    if (exists) {
                        if (!CanReplayAuditTrail(sessionId, auditStoreDatabaseId)) {
                            RaiseUnauthorizedException("You have no permission to replay this Unix session");
                        }

                        switch(databaseType) {
                        case AuditStoreDatabaseType.Unix:
                            // IsHeadRecord and AgentConnected are fixed at 1 for Unix stores. The
                            // RawData CapturedTime range is gathered as DATETIME and turned into
                            // BIGINT by the expressions DateTimeToBigInt builds, which are placed
                            // at {0} and {1}. The Sequence > 0 filter applies to all four
                            // aggregates, and with no matching rows MIN and MAX give NULL.
                            text = string.Format(" DECLARE @MinTime DATETIME  DECLARE @MaxTime DATETIME  SET  @IsHeadRecord  = 1  SET  @AgentConnected  = 1  SELECT  @EndTime  =  [Session].[EndTime]  FROM  [Session]  WITH (NOLOCK)  WHERE  [Session].[Id]  =  @SessionId  SELECT  @MinTime = MIN(  [RawData].[CapturedTime]  ),  @MaxTime = MAX(  [RawData].[CapturedTime]  ),  @MinSequence  = MIN(  [RawData].[Sequence]  ),  @MaxSequence  = MAX(  [RawData].[Sequence]  )  FROM  [RawData]  WITH (NOLOCK)  WHERE  [RawData].[Session_Id]  =  @SessionId  AND  [RawData].[Sequence]  > 0  SET  @MinTimeStamp  = {0} SET  @MaxTimeStamp  = {1} ", DateTimeToBigInt("@MinTime"), DateTimeToBigInt("@MaxTime"));
                                break;
                        case AuditStoreDatabaseType.WindowsAndUnix:
                            // Combined stores fetch the database guid through DatabaseGuidGet on
                            // the already open connection before the batch runs; on the Unix path
                            // databaseGuid keeps Guid.Empty.
                            using (var c = CreateCommand(connection, "DatabaseGuidGet", true)) {
                                c.Parameters.Add(new SqlParameter {
                                    ParameterName = "@Guid",
                                    SqlDbType = SqlDbType.UniqueIdentifier,
                                    Direction = ParameterDirection.Output,
                                });
                                c.ExecuteNonQuery();
                                // If @Guid came back NULL it would arrive as DBNull, and this cast
                                // would throw InvalidCastException, which the SqlException handler
                                // below does not catch.
                                databaseGuid = (Guid)c.Parameters["@Guid"].Value;
                            }
                            // The flags are preset to 0 so they stay 0 when no Session row
                            // matches. With the LEFT JOIN a session with no Agent row still
                            // returns; DATEDIFF on NULL gives NULL and the CASE falls to 0. For
                            // example, a LastUpdateTime 30 seconds ago with UpdateInterval 60
                            // gives 1, and 90 seconds ago gives 0. Command.TimeStamp is used as
                            // stored, without conversion.
                            text = " SET  @IsHeadRecord  = 0  SET  @AgentConnected  = 0  SELECT    @IsHeadRecord  =  [Session].[IsHeadRecord]  ,   @EndTime  =  [Session].[EndTime]  ,   @AgentConnected  =  CAST((CASE WHEN DATEDIFF(SECOND,  [Agent].[LastUpdateTime]  , GETUTCDATE()) <=  [Agent].[UpdateInterval]  THEN 1 ELSE 0 END) AS BIT)    FROM  [Session]  WITH (NOLOCK)  LEFT JOIN  [Agent]  WITH (NOLOCK)  ON  [Session].[AgentSid]  =  [Agent].[AgentSid]  WHERE  [Session].[SessionId]  =  @SessionId  SELECT  @MinTimeStamp  = MIN(  [Command].[TimeStamp]  ),  @MaxTimeStamp  = MAX(  [Command].[TimeStamp]  ),  @MinSequence  = MIN(  [Command].[Sequence]  ),  @MaxSequence  = MAX(  [Command].[Sequence]  )  FROM  [Command]  WITH (NOLOCK)  WHERE  [Command].[SessionId]  =  @SessionId  AND  [Command].[Sequence]  > 0 ";
                                break;
                        }
                        using (var command = CreateCommand(connection, text)) {
                            // Both store types share this parameter list; each batch assigns only
                            // the outputs it names.
                            command.Parameters.AddRange(new [] { 
                                InputParameter("@SessionId", typeof(Guid), sessionId),
                                InputParameter("@AuditStoreDatabaseId", typeof(int), auditStoreDatabaseId),
                                OutputParameter("@DatabaseGuid", SqlDbType.UniqueIdentifier),
                                OutputParameter("@IsHeadRecord", SqlDbType.Bit),
                                OutputParameter("@EndTime", SqlDbType.DateTime),
                                OutputParameter("@MinTimeStamp", SqlDbType.BigInt),
                                OutputParameter("@MaxTimeStamp", SqlDbType.BigInt),
                                OutputParameter("@MinSequence", SqlDbType.Int),
                                OutputParameter("@MaxSequence", SqlDbType.Int),
                                OutputParameter("@AgentConnected", SqlDbType.Bit),
                            });

                            command.ExecuteNonQuery();

                            // DatabaseGuid is not read back here, so its value comes from the
                            // DatabaseGuidGet call or from the default.
                            SqlHelper.GetValue(command, Variables.IsHeadRecord, ref isHeadRecord);
                            SqlHelper.GetValue(command, Variables.EndTime, ref endTime);
                            SqlHelper.GetValue(command, Variables.MinTimeStamp, ref minTimeStamp);
                            SqlHelper.GetValue(command, Variables.MaxTimeStamp, ref maxTimeStamp);
                            SqlHelper.GetValue(command, Variables.MinSequence, ref minSequence);
                            SqlHelper.GetValue(command, Variables.MaxSequence, ref maxSequence);
                            SqlHelper.GetValue(command, Variables.AgentConnected, ref agentConnected);
                        }
                    }
                }
            } catch(SqlException se) {
                // Only SqlException is handled here and passed to RaiseError; outputs assigned
                // before the failure keep their values.
                RaiseError(se);
            }
        }
    }
}
