namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Security.Principal;
	using Microsoft.SqlServer.Server;
	using Zalmevik.DirectAudit.Common.SqlClr;
	using Zalmevik.DirectAudit.GatewayDatabase.Tables;

	/// <summary>
	/// Add a new <see cref="ManagementDatabaseSite"/> record.<br/>
	/// Return number of affected rows.
	/// </summary>
	public class ManagementDatabaseSiteAdd : GatewayStoredProcedure<ManagementDatabaseSiteAdd, ManagementDatabaseSiteAdd.Input, ManagementDatabaseSiteAdd.Output, ManagementDatabaseSiteAdd.Variables>
	{
		/// <summary>
		/// Validate the current client version.
		/// Add a new <see cref="ManagementDatabaseSite"/> record.<br/>
		/// Return number of affected rows.
		/// </summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, string name, int type, out int count)
		{
			// Validate the current client version
			CheckVersion(clientVersion);

			// User must be a manager.
			if (!CanManageSite())
			{
				// Raising here stops the procedure before any SQL is built, so an unauthorized
				// caller changes nothing.
				RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseSiteAdd stored procedure.");
			}

			// @@ROWCOUNT is read in the same batch right after the insert, so Count reflects only
			// that statement; any statement placed between them would reset it.
			string sql = Build
			(
				"INSERT INTO", typeof(ManagementDatabaseSite), 
				"(", List(ManagementDatabaseSite.Name, ManagementDatabaseSite.Type), ")",
				Values, 
				"(", List(Variables.Name, Variables.Type), ")",
				Set, Variables.Count, "=@@ROWCOUNT"
			);

			// Name is defined against the table column so the parameter takes that column's type
			// and length rather than a default string size.
			using (SqlCommand command = CreateCommand(sql))
			{
				// Define the reference table column parameters.
				command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(Parameters(new Input(name, type)), Variables.Name, ManagementDatabaseSite.Name));

				// Execute the stored procedure.
				SqlContext.Pipe.ExecuteAndSend(command);
				
				// Get the output parameters.
				count = default(int);
				// Count is read only after ExecuteAndSend has run the batch; reading it before
				// would give the unset value.
				command.GetValue(Variables.Count, ref count);
			}

			// LastUpdate is touched only when a row was really inserted, so a failed or empty
			// insert leaves it unchanged.
			if (count > 0)
			{
				// Update DBInstallation.LastUpdate
				SetInstallationLastUpdate();
			}
		}

		/// <summary>
		/// Input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary> Name of the site. </summary>
			[InputMapping((int)Variables.Name)]// 0
			public string Name;

			/// <summary> The type of site. 0 - Endpoint; 1 - Zone. </summary>
			[InputMapping((int)Variables.Type)]// 1
			public int Type;

			public Input(string name, int type)
			{
				this.Name = name;
				this.Type = type;
			}
		}

		/// <summary>
		/// Output parameters.
		/// </summary>
		public struct Output
		{
			/// <summary> Number of affected rows. </summary>
			[OutputMapping((int)Variables.Count, SqlDbType.Int)]// 2
			public int Count;
		}

		/// <summary>
		/// All variables in the stored procedure.
		/// </summary>
		public enum Variables
		{
			#region Line 1
			/// <summary> Name of the site. </summary>
			[Variable(Direction.Input)]//0
			Name,

			/// <summary> The type of site. 0 - Endpoint; 1 - Zone. </summary>
			[Variable(Direction.Input)]//1
			Type,

			/// <summary> Number of affected rows. </summary>
			[Variable(Direction.Output)]//2
			Count,
			#endregion

			#region Line 2
			#endregion
		}
	}
}
