using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Description: Gets Windows session metadata
    /// </summary>
    public class WindowsSessionGetMetadata2 : GatewayStoredProcedure
        <WindowsSessionGetMetadata2, 
        WindowsSessionGetMetadata2.Input, 
        WindowsSessionGetMetadata2.Output, 
        WindowsSessionGetMetadata2.Variables>
    {
        /// <summary>
        ///     Validate if the stored procedure can be executed
        /// </summary>
		/// <param name="clientVersion">Client version <see cref="Common.VersionStamp"/></param>
        /// <param name="sessionId">ID of target session</param>
        /// <param name="auditStoreDatabaseId">ID of audit store</param>
		/// <param name="exists">The session exists or not</param>
		/// <param name="databaseGuid">ID of audit store</param>
		/// <param name="isHeadRecord">Is the head record of session group or not</param>
		/// <param name="endTime">End time</param>
		/// <param name="minSequence">Min sequence number</param>
		/// <param name="maxSequence">Max sequence number</param>
		/// <param name="minTimeStamp">Min time stamp</param>
		/// <param name="maxTimeStamp">Max time stamp</param>
		/// <param name="agentConnected">The session agent is online or not</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
			string clientVersion, 
			Guid sessionId, 
			int auditStoreDatabaseId, 
			out bool exists,
			out Guid databaseGuid, 
			out bool isHeadRecord,
			[SqlFacet(IsNullable = true)] out SqlDateTime endTime,
			[SqlFacet(IsNullable = true)] out SqlInt32 minSequence,
			[SqlFacet(IsNullable = true)] out SqlInt32 maxSequence,
			[SqlFacet(IsNullable = true)] out SqlInt64 minTimeStamp,
			[SqlFacet(IsNullable = true)] out SqlInt64 maxTimeStamp,
			out bool agentConnected)
        {
			// The version check runs before any output is assigned or any connection is opened, so
			// an unsupported client touches no audit store.
			CheckVersion(clientVersion);

			// Every out parameter gets a default up front, so a missing session returns Exists
			// false with the null or empty values below instead of leaving outputs unassigned.
			exists = false;
			databaseGuid = Guid.Empty;
			isHeadRecord = false;
			endTime = SqlDateTime.Null;
			minSequence = SqlInt32.Null;
			maxSequence = SqlInt32.Null;
			minTimeStamp = SqlInt64.Null;
			maxTimeStamp = SqlInt64.Null;
			agentConnected = false;

			string connectionString = null;
			string sql = null;
			try
			{
                // Open SP execution context and commands
				connectionString = GetAuditStoreDatabaseConnectionString(auditStoreDatabaseId);
				using(SqlConnection connection = new SqlConnection(connectionString))
				{
                    connection.Open();
					// NOLOCK reads can see uncommitted rows, so Exists may reflect a session still
					// being written.
					sql =
						" IF EXISTS" +
						"(SELECT  [Session].[SessionId] " +
						" FROM  [Session]  WITH (NOLOCK) " +
						" WHERE  [Session].[SessionId]  =  @SessionId  )" +
						"  SET  @Exists  = 1 " +
						" ELSE SET  @Exists  = 0 ";
						using(SqlCommand command = CreateCommand(connection, sql))
					{
						// AuditStoreDatabaseId is bound here although this query never reads it.
						command.Parameters.AddRange(new SqlParameter[] 
						{
							InputParameter("@SessionId", typeof(Guid), sessionId),
							InputParameter("@" + Variables.AuditStoreDatabaseId , typeof(int), auditStoreDatabaseId),
							OutputParameter("@" + Variables.Exists, SqlDbType.Bit)
						});
						command.ExecuteNonQuery();
						SqlHelper.GetValue(command, Variables.Exists, ref exists);
					}

					// The permission check runs only for a session that exists, so a caller
					// without replay permission can still learn from Exists whether a session id
					// is present.
					if (exists)
					{
						// Check if we have permission to access the data
						if (!CanReplayAuditTrail(sessionId, auditStoreDatabaseId))
						{
							RaiseUnauthorizedException("You have no permission to replay this Windows session");
						}
						
						// The audit store's own GUID comes from the DatabaseGuidGet procedure on
						// the same connection, not from the session row.
						using(SqlCommand command = CreateCommand(connection, "DatabaseGuidGet", true))
						{
							command.Parameters.Add(new SqlParameter() { ParameterName = "@Guid", SqlDbType = SqlDbType.UniqueIdentifier, Direction = ParameterDirection.Output });
							command.ExecuteNonQuery();
							// The cast assumes DatabaseGuidGet always sets @Guid; a DBNull value
							// would make it throw.
							databaseGuid = (Guid)command.Parameters["@Guid"].Value;
						}

						// Head-record and agent flags are preset to 0 so they stay false when the
						// SELECT matches no row. AgentConnected is 1 only when the agent's last
						// update is at most UpdateInterval seconds old, e.g. updated 40 seconds
						// ago with an interval of 60 gives 1, with an interval of 30 gives 0. With
						// no matching agent the LEFT JOIN yields NULLs, the comparison is unknown
						// and the CASE gives 0. The sequence and timestamp aggregates are NULL
						// when the session has no WashEvent rows, which is why those outputs are
						// nullable.
						sql =
							" SET  @IsHeadRecord  = 0 " +
							" SET  @AgentConnected  = 0 " +
							" SELECT " +
							"   @IsHeadRecord  =  [Session].[IsHeadRecord]  ," +
							"   @EndTime  =  [Session].[EndTime]  ," +
							"   @AgentConnected  =  CAST((CASE WHEN DATEDIFF(SECOND,  [Agent].[LastUpdateTime]  , GETUTCDATE()) <=  [Agent].[UpdateInterval]  THEN 1 ELSE 0 END) AS BIT)   " +
							" FROM  [Session]  WITH (NOLOCK) " +
							" LEFT JOIN  [Agent]  WITH (NOLOCK) " +
							" ON  [Session].[AgentSid]  =  [Agent].[AgentSid] " +
							" WHERE  [Session].[SessionId]  =  @SessionId " +
							" SELECT " +
							" @MinSequence  = MIN(  [WashEvent].[SequenceNumber]  )," +
							"  @MaxSequence  = MAX(  [WashEvent].[SequenceNumber]  )," +
							"  @MinTimeStamp  = MIN(  [WashEvent].[TimeStamp]  )," +
							"  @MaxTimeStamp  = MAX(  [WashEvent].[TimeStamp]  ) " +
							" FROM  [WashEvent]  WITH (NOLOCK) " +
							" WHERE  [WashEvent].[SessionId]  =  @SessionId ";

						using(SqlCommand command = CreateCommand(connection, sql))
						{
							command.Parameters.AddRange(new SqlParameter[]
							{
								InputParameter("@SessionId", typeof(Guid), sessionId),
								InputParameter("@" + Variables.AuditStoreDatabaseId , typeof(int), auditStoreDatabaseId),
								OutputParameter("@" + Variables.DatabaseGuid, SqlDbType.UniqueIdentifier),
								OutputParameter("@" + Variables.IsHeadRecord, SqlDbType.Bit),
								OutputParameter("@" + Variables.EndTime, SqlDbType.DateTime),
								OutputParameter("@" + Variables.MinSequence, SqlDbType.Int),
								OutputParameter("@" + Variables.MaxSequence, SqlDbType.Int),
								OutputParameter("@" + Variables.MinTimeStamp, SqlDbType.BigInt),
								OutputParameter("@" + Variables.MaxTimeStamp, SqlDbType.BigInt),
								OutputParameter("@" + Variables.AgentConnected, SqlDbType.Bit)
							});

							command.ExecuteNonQuery();

							// DatabaseGuid is bound as an output above but read from
							// DatabaseGuidGet instead, so it is not copied back here.
							SqlHelper.GetValue(command, Variables.IsHeadRecord, ref isHeadRecord);
							SqlHelper.GetValue(command, Variables.EndTime, ref endTime);
							SqlHelper.GetValue(command, Variables.MinSequence, ref minSequence);
							SqlHelper.GetValue(command, Variables.MaxSequence, ref maxSequence);
							SqlHelper.GetValue(command, Variables.MinTimeStamp, ref minTimeStamp);
							SqlHelper.GetValue(command, Variables.MaxTimeStamp, ref maxTimeStamp);
							SqlHelper.GetValue(command, Variables.AgentConnected, ref agentConnected);
						}
					}
				}
			}
			catch(SqlException exception)
			{
				// Only SqlException is passed to RaiseError; any other exception propagates
				// unchanged.
				RaiseError(exception);
			}
		}

		/// <summary>
		/// Input parameters of stored procedure
		/// </summary>
		public struct Input
		{
            /// <summary>
            /// ID of target session
            /// </summary>
			[InputMapping(0)]
			public Guid SessionId;

            /// <summary>
            /// ID of audit store
            /// </summary>
			[InputMapping(1)]
			public int AuditStoreDatabaseId;

			/// <summary>
			/// Field order matches the InputMapping indexes 0 and 1.
			/// </summary>
			public Input(Guid sessionId, int auditStoreDatabaseId)
			{
				SessionId = sessionId;
				AuditStoreDatabaseId = auditStoreDatabaseId;
			}
		}

		/// <summary>
		/// Output mappings of stored procedure
		/// </summary>
		public struct Output
		{
			/// <summary>
			/// Indicates whether the session found or not
			/// </summary>
			[OutputMapping(2, SqlDbType.Bit)]
			public bool Exists;
			/// <summary>
			/// ID of audit store
			/// </summary>
			[OutputMapping(3, SqlDbType.UniqueIdentifier)]
			public Guid DatabaseGuid;
			/// <summary>
			/// Indicates whether it is a head record or not
			/// </summary>
			[OutputMapping(4, SqlDbType.Bit)]
			public bool IsHeadRecord;
			/// <summary>
			/// End time
			/// </summary>
			[OutputMapping(5, SqlDbType.DateTime)]
			public DateTime? EndTime;
			/// <summary>
			/// Min sequence
			/// </summary>
			[OutputMapping(6, SqlDbType.Int)]
			public int? MinSequence;
			/// <summary>
			/// Max sequence
			/// </summary>
			[OutputMapping(7, SqlDbType.Int)]
			public int? MaxSequence;
			/// <summary>
			/// Min time stamp
			/// </summary>
			[OutputMapping(8, SqlDbType.BigInt)]
			public long? MinTimeStamp;
			/// <summary>
			/// Max time stamp
			/// </summary>
			[OutputMapping(9, SqlDbType.BigInt)]
			public long? MaxTimeStamp;
			/// <summary>
			/// Indicates whether the session agent is online or not
			/// </summary>
			[OutputMapping(10, SqlDbType.Bit)]
			public bool AgentConnected;
		}

		/// <summary>
		/// Variables of stored procedure
		/// </summary>
		public enum Variables
		{
			/// <summary>
			/// ID of target session
			/// </summary>
			[Variable(Direction.Input)]
			SessionId,
			/// <summary>
			/// ID of audit store
			/// </summary>
			[Variable(Direction.Input)]
			AuditStoreDatabaseId,
			/// <summary>
			/// Indicates whether the session found or not
			/// </summary>
			[Variable(Direction.Output)]
			Exists,
			/// <summary>
			/// ID of audit store
			/// </summary>
			[Variable(Direction.Output)]
			DatabaseGuid,
			/// <summary>
			/// Indicates whether it is a head record or not
			/// </summary>
			[Variable(Direction.Output)]
			IsHeadRecord,
			/// <summary>
			/// End time
			/// </summary>
			[Variable(Direction.Output)]
			EndTime,
			/// <summary>
			/// Min sequence
			/// </summary>
			[Variable(Direction.Output)]
			MinSequence,
			/// <summary>
			/// Max sequence
			/// </summary>
			[Variable(Direction.Output)]
			MaxSequence,
			/// <summary>
			/// Min time stamp
			/// </summary>
			[Variable(Direction.Output)]
			MinTimeStamp,
			/// <summary>
			/// Max time stamp
			/// </summary>
			[Variable(Direction.Output)]
			MaxTimeStamp,
			/// <summary>
			/// Indicates whether the session agent is online or not
			/// </summary>
			[Variable(Direction.Output)]
			AgentConnected
		}
	}
}
