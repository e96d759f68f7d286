namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	/// <summary>
	/// <para>CLR stored procedure wrapper, reads the properties of all collectors that match the specified conditions</para>
	/// </summary>
	/// <see cref="CollectorGet"/>
	public class CollectorGetV2_1 : AuditDatabaseStoredProcedure<CollectorGetV2_1,CollectorGetV2_1.Input,CollectorGetV2_1.Output,CollectorGetV2_1.Variables>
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
		/// <param name="collectorVersion">Version, including build number, of the collector in "Major.Minor.Maintenance.Build" format</param>
		/// <param name="auditStoreDBVersion">Version, including build number, of the database in the form of "Major.Minor.Maintenance.Build"</param>
		/// <param name="count">Number of rows read</param>
		[Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid,ExecuteBy="managementdb")]
		public static void StoredProcedure(string clientVersion,byte[] collectorSid,out string collectorName,out string ipAddress,out int portNumber,out int updateInterval,out System.DateTime StartupTime,out System.DateTime lastUpdateTime,out System.DateTime currentTime,out byte state,out string stateDescription,out string collectorVersion,out string auditStoreDBVersion,out int count)
		{
			// Same version gate as the older procedure; it runs before the command is created.
			CheckVersion(clientVersion);
			// The SQL text is fixed here rather than assembled from Tables and Variables, so a
			// renamed column or variable must be edited in this string and in the parameter list
			// below.
			System.Text.StringBuilder builder=new System.Text.StringBuilder();
			// @Count is set from @@ROWCOUNT right after the SELECT; putting any other statement
			// between them would change @@ROWCOUNT and report the wrong count.
			builder.Append(" SELECT    @CollectorName  =  [Collector].[CollectorName]  ,   @IPAddress  =  [Collector].[IPAddress]  ,   @PortNumber  =  [Collector].[PortNumber]  ,   @UpdateInterval  =  [Collector].[UpdateInterval]  ,   @StartupTime  =  [Collector].[StartupTime]  ,   @LastUpdateTime  =  [Collector].[LastUpdateTime]  ,   @CurrentTime  =  GETUTCDATE()  ,   @State  =  [Collector].[State]  ,   @StateDescription  =  [Collector].[StateDescription]  ,   @CollectorVersion  =  [Collector].[CollectorVersion]  ,   @AuditStoreDBVersion  =  [Collector].[AuditStoreDBVersion]    FROM  [Collector]  WHERE  [Collector].[CollectorSid]  =  @CollectorSid  SET  @Count  =@@ROWCOUNT ");
			System.String sql=builder.ToString();
			// All output parameters are read inside this using block, before the command is
			// disposed.
			using(System.Data.SqlClient.SqlCommand command=CreateCommand(sql))
			{
				// The names, types and sizes here have to match the variables in the SQL text and
				// the OutputMapping entries in Output; for example @IPAddress is NVarChar of 30
				// and the two version strings are NVarChar of 255 each.
				command.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[]{InputParameter("@CollectorSid",typeof(byte[]),collectorSid),OutputParameter("@CollectorName",System.Data.SqlDbType.NVarChar,255),OutputParameter("@IPAddress",System.Data.SqlDbType.NVarChar,30),OutputParameter("@PortNumber",System.Data.SqlDbType.Int,0),OutputParameter("@UpdateInterval",System.Data.SqlDbType.Int,0),OutputParameter("@StartupTime",System.Data.SqlDbType.DateTime,0),OutputParameter("@LastUpdateTime",System.Data.SqlDbType.DateTime,0),OutputParameter("@CurrentTime",System.Data.SqlDbType.DateTime,0),OutputParameter("@State",System.Data.SqlDbType.TinyInt,0),OutputParameter("@StateDescription",System.Data.SqlDbType.NVarChar,255),OutputParameter("@CollectorVersion",System.Data.SqlDbType.NVarChar,255),OutputParameter("@AuditStoreDBVersion",System.Data.SqlDbType.NVarChar,255),OutputParameter("@Count",System.Data.SqlDbType.Int,0)});
				// The output parameters only hold values after ExecuteAndSend returns, so every
				// GetValue call has to come after it.
				Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(command);
				// Every out parameter, including the two version strings, gets a default before
				// the row count is checked, so a SID with no row still gives the caller a defined
				// result.
				count=0;
				collectorName=string.Empty;
				ipAddress=string.Empty;
				portNumber=0;
				updateInterval=0;
				// SqlDateTime.MinValue is used because DateTime.MinValue lies outside the SQL
				// datetime range.
				StartupTime=System.Data.SqlTypes.SqlDateTime.MinValue.Value;
				lastUpdateTime=System.Data.SqlTypes.SqlDateTime.MinValue.Value;
				currentTime=System.Data.SqlTypes.SqlDateTime.MinValue.Value;
				state=0;
				stateDescription="";
				collectorVersion="";
				auditStoreDBVersion="";
				// Count is read first because it controls whether the remaining outputs are read
				// at all.
				Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.Count,ref count);
				// With no matching row the SELECT assigns nothing, so the defaults set above are
				// returned unchanged.
				if(count>0)
				{
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.CollectorName,ref collectorName);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.IPAddress,ref ipAddress);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.PortNumber,ref portNumber);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.UpdateInterval,ref updateInterval);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.StartupTime,ref StartupTime);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.LastUpdateTime,ref lastUpdateTime);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.CurrentTime,ref currentTime);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.State,ref state);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.StateDescription,ref stateDescription);
					// CollectorVersion and AuditStoreDBVersion are the outputs this procedure adds
					// to the older one; their Variables numbers 10 and 11 match their
					// OutputMapping indexes, and Count moves to 12.
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.CollectorVersion,ref collectorVersion);
					Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.AuditStoreDBVersion,ref auditStoreDBVersion);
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
			/// <para>Version, including build number, of the collector in "Major.Minor.Maintenance.Build" format</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(10,System.Data.SqlDbType.NVarChar,255)]
			public System.String CollectorVersion;
			/// <summary>
			/// <para>Version, including build number, of the database in the form of "Major.Minor.Maintenance.Build"</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(11,System.Data.SqlDbType.NVarChar,255)]
			public System.String AuditStoreDBVersion;
			/// <summary>
			/// <para>Number of rows read</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(12,System.Data.SqlDbType.Int)]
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
			/// <para>Output argument: Version, including build number, of the collector in "Major.Minor.Maintenance.Build" format</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			CollectorVersion=10,
			/// <summary>
			/// <para>Output argument: Version, including build number, of the database in the form of "Major.Minor.Maintenance.Build"</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			AuditStoreDBVersion=11,
			/// <summary>
			/// <para>Output argument: Number of rows read</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			Count=12,
		}
	}
}
