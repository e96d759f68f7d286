namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	/// <summary>
	/// <para>CLR stored procedure wrapper, reads the properties of all collectors that match the specified conditions</para>
	/// </summary>
	/// <see cref="CollectorGetV2_1"/>
	[System.Obsolete("19.39.0.0")]
	public class CollectorGet : AuditDatabaseStoredProcedure<CollectorGet,CollectorGet.Input,CollectorGet.Output,CollectorGet.Variables>
	{
		/// <summary>
		/// <para>Stored procedure entry point.</para>
		/// </summary>
		/// <param name="collectorSid">Collector unique identifier</param>
		/// <param name="collectorName">Name of the Audit Collector</param>
		/// <param name="ipAddress">IP Address of the Audit Collector</param>
		/// <param name="portNumber">Port the Audit Collector listens on</param>
		/// <param name="updateInterval">The rate of the checkin times.</param>
		/// <param name="StartupTime">Start time of the collector service in UTC</param>
		/// <param name="lastUpdateTime">Last activity time in UTC time</param>
		/// <param name="currentTime">Current DB time in UTC time</param>
		/// <param name="state">State of the collector</param>
		/// <param name="stateDescription">Description of the state</param>
		/// <param name="count">Number of rows read</param>
		[Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid,ExecuteBy="managementdb")]
		public static void StoredProcedure(string clientVersion,byte[] collectorSid,out string collectorName,out string ipAddress,out int portNumber,out int updateInterval,out System.DateTime StartupTime,out System.DateTime lastUpdateTime,out System.DateTime currentTime,out byte state,out string stateDescription,out int count)
		{
			// CheckVersion runs before any SQL is built or sent, so a call it rejects never
			// reaches the Collector table.
			CheckVersion(clientVersion);
			// The batch assigns each column to an output variable, then sets @Count from
			// @@ROWCOUNT in the same batch; the SET must stay directly after the SELECT, because
			// any statement placed between them would reset @@ROWCOUNT and the count would no
			// longer describe the lookup.
			System.String sql=Build(new object[]{
				"SELECT",
				List(new object[]{
					ToSql(new object[]{Variables.CollectorName,"=",Tables.Collector.CollectorName}),
					ToSql(new object[]{Variables.IPAddress,"=",Tables.Collector.IPAddress}),
					ToSql(new object[]{Variables.PortNumber,"=",Tables.Collector.PortNumber}),
					ToSql(new object[]{Variables.UpdateInterval,"=",Tables.Collector.UpdateInterval}),
					ToSql(new object[]{Variables.StartupTime,"=",Tables.Collector.StartupTime}),
					ToSql(new object[]{Variables.LastUpdateTime,"=",Tables.Collector.LastUpdateTime}),
					ToSql(new object[]{Variables.CurrentTime,"=","GETUTCDATE()"}),
					ToSql(new object[]{Variables.State,"=",Tables.Collector.State}),
					ToSql(new object[]{Variables.StateDescription,"=",Tables.Collector.StateDescription})}),
				"FROM",
				typeof(Tables.Collector),
				"WHERE",
				Tables.Collector.CollectorSid,
				"=",
				Variables.CollectorSid,
				"SET",
				Variables.Count,
				"=@@ROWCOUNT"});
			// The command is disposed when the block ends, and the output values are read from its
			// parameters before that, so every GetValue call has to stay inside this block.
			using(System.Data.SqlClient.SqlCommand command=CreateCommand(sql))
			{
				// Only the collector SID is passed as a parameter; the output parameters are
				// expected to come from the Input mapping through Parameters, keyed by the
				// Variables enum.
				command.Parameters.AddRange(Parameters(new Input(collectorSid)));
				// ExecuteAndSend runs the batch and sends any results to the caller's pipe; the
				// output parameters are filled only after it returns, so the reads below must
				// follow it.
				Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(command);
				// Every out parameter is set to a default before any read, so the method can
				// return even when no row matched; with no match the caller gets 0, empty strings
				// and the smallest SQL datetime.
				count=0;
				collectorName=string.Empty;
				ipAddress=string.Empty;
				portNumber=0;
				updateInterval=0;
				// SqlDateTime.MinValue is used instead of DateTime.MinValue because
				// DateTime.MinValue lies outside the range a SQL datetime can hold.
				StartupTime=System.Data.SqlTypes.SqlDateTime.MinValue.Value;
				lastUpdateTime=System.Data.SqlTypes.SqlDateTime.MinValue.Value;
				currentTime=System.Data.SqlTypes.SqlDateTime.MinValue.Value;
				state=0;
				stateDescription="";
				// Count is read first because it decides whether the other outputs hold real data
				// at all.
				Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.Count,ref count);
				// When count is 0 the variables were never assigned by the SELECT, so the defaults
				// set above are kept instead of reading unassigned output parameters.
				if(count>0)
				{
					// Each read uses the Variables member whose number matches the OutputMapping
					// index in Output, so the enum and the struct have to be changed together.
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.CollectorName,ref collectorName);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.IPAddress,ref ipAddress);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.PortNumber,ref portNumber);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.UpdateInterval,ref updateInterval);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.StartupTime,ref StartupTime);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.LastUpdateTime,ref lastUpdateTime);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.CurrentTime,ref currentTime);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.State,ref state);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.StateDescription,ref stateDescription);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.CurrentTime,ref currentTime);
				}
				return;
			}
		}
		/// <summary>
		/// <para>Stored procedure input parameters.</para>
		/// </summary>
		public struct Input
		{
			/// <summary>
			/// <para>Collector unique identifier</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.InputMapping(0)]
			public System.Byte[] CollectorSid;
			/// <summary>
			/// <para>Typed constructor.</para>
			/// </summary>
			/// <param name="collectorSid">Collector unique identifier</param>
			public Input(byte[] collectorSid)
			{
				CollectorSid=collectorSid;
				return;
			}
		}
		/// <summary>
		/// <para>Stored procedure output parameters.</para>
		/// </summary>
		public struct Output
		{
			/// <summary>
			/// <para>Name of the Audit Collector</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(1,System.Data.SqlDbType.NVarChar,255)]
			public System.String CollectorName;
			/// <summary>
			/// <para>IP Address of the Audit Collector</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(2,System.Data.SqlDbType.NVarChar,30)]
			public System.String IPAddress;
			/// <summary>
			/// <para>Port the Audit Collector listens on</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(3,System.Data.SqlDbType.Int)]
			public System.Int32 PortNumber;
			/// <summary>
			/// <para>The rate of the checkin times.</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(4,System.Data.SqlDbType.Int)]
			public System.Int32 UpdateInterval;
			/// <summary>
			/// <para>Start time of the collector service in UTC</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(5,System.Data.SqlDbType.DateTime)]
			public System.DateTime StartupTime;
			/// <summary>
			/// <para>Last activity time in UTC time</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(6,System.Data.SqlDbType.DateTime)]
			public System.DateTime LastUpdateTime;
			/// <summary>
			/// <para>Current DB time in UTC time</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(7,System.Data.SqlDbType.DateTime)]
			public System.DateTime CurrentTime;
			/// <summary>
			/// <para>State of the collector</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(8,System.Data.SqlDbType.TinyInt)]
			public CollectorState State;
			/// <summary>
			/// <para>Description of the state</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(9,System.Data.SqlDbType.NVarChar,255)]
			public System.String StateDescription;
			/// <summary>
			/// <para>Number of rows read</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(10,System.Data.SqlDbType.Int)]
			public System.Int32 Count;
		}
		/// <summary>
		/// <para>Stored procedure call variables.</para>
		/// </summary>
		public enum Variables
		{
			/// <summary>
			/// <para>Input argument: Collector unique identifier</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
			CollectorSid=0,
			/// <summary>
			/// <para>Output argument: Name of the Audit Collector</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			CollectorName=1,
			/// <summary>
			/// <para>Output argument: IP Address of the Audit Collector</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			IPAddress=2,
			/// <summary>
			/// <para>Output argument: Port the Audit Collector listens on</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			PortNumber=3,
			/// <summary>
			/// <para>Output argument: The rate of the checkin times.</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			UpdateInterval=4,
			/// <summary>
			/// <para>Output argument: Start time of the collector service in UTC</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			StartupTime=5,
			/// <summary>
			/// <para>Output argument: Last activity time in UTC time</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			LastUpdateTime=6,
			/// <summary>
			/// <para>Output argument: Current DB time in UTC time</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			CurrentTime=7,
			/// <summary>
			/// <para>Output argument: State of the collector</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			State=8,
			/// <summary>
			/// <para>Output argument: Description of the state</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			StateDescription=9,
			/// <summary>
			/// <para>Output argument: Number of rows read</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			Count=10,
		}
	}
}
