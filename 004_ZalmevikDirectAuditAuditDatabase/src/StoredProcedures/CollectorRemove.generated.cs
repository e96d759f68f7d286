namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
	/// <summary>
	/// <para>CLR stored procedure wrapper, removes an entry of a specific collector from the Collector table</para>
	/// </summary>
	public class CollectorRemove : AuditDatabaseStoredProcedure<CollectorRemove,CollectorRemove.Input,CollectorRemove.Output,CollectorRemove.Variables>
	{
		/// <summary>
		/// <para>Stored procedure entry point.</para>
		/// </summary>
		/// <param name="collectorSid">Collector unique identifier</param>
		/// <param name="count">Number of rows read</param>
		[Zalmevik.DirectAudit.Common.SqlClr.StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid,ExecuteBy="managementdb")]
		public static void StoredProcedure(string clientVersion,byte[] collectorSid,out int count)
		{
			// The version gate runs before the DELETE is built, so a call it rejects removes
			// nothing.
			CheckVersion(clientVersion);
			var builder=new System.Text.StringBuilder();
			// @Count is set from @@ROWCOUNT directly after the DELETE, so it holds the number of
			// rows removed: 0 when no collector has this SID.
			builder.Append(" DELETE  FROM  [Collector]  WHERE  [Collector].[CollectorSid]  =  @CollectorSid  SET  @Count  =@@ROWCOUNT ");
			System.String sql=builder.ToString();
			using(var command=CreateCommand(sql))
			{
				command.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[]{InputParameter("@CollectorSid",typeof(byte[]),collectorSid),OutputParameter("@Count",System.Data.SqlDbType.Int,0)});
				// @Count is filled only after ExecuteAndSend returns, so it is read after this
				// call.
				Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(command);
				// count is set to 0 before the read, so the out parameter always has a value when
				// the method returns.
				count=0;
				Zalmevik.DirectAudit.Common.SqlClr.SqlHelper.GetValue(command,Variables.Count,ref count);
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
			/// <para>Number of rows read</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.OutputMapping(1,System.Data.SqlDbType.Int)]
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
			/// <para>Output argument: Number of rows read</para>
			/// </summary>
			[Zalmevik.DirectAudit.Common.SqlClr.Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Output)]
			Count=1,
		}
	}
}
