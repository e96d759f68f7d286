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
	/// Remove the specified site.<br/>
	/// Return number of affected rows.
	/// </summary>
	public class ManagementDatabaseSiteRemove : GatewayStoredProcedure<ManagementDatabaseSiteRemove, ManagementDatabaseSiteRemove.Input, ManagementDatabaseSiteRemove.Output, ManagementDatabaseSiteRemove.Variables>
	{
		/// <summary>
		/// Validate the current client version.
		/// Remove the specified site.<br/>
		/// Return number of affected rows.
		/// </summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, string name, out int count)
		{
			// Validate the current client version
			CheckVersion(clientVersion);

			// User must be a manager.
			if (!CanManageSite())
			{
				// Raising here stops the procedure before any SQL is built, so an unauthorized
				// caller changes nothing.
				RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseSiteRemove stored procedure.");
			}

			// Count starts at zero so the out parameter has a value even if the command throws
			// before it is read.
			count = default(int);

			// Deleting a name that is not present affects no rows, so Count is zero and LastUpdate
			// stays untouched; a name stored on several rows removes them all.
			string sql = Build
			(
				"DELETE FROM", typeof(ManagementDatabaseSite), 
				Where, ManagementDatabaseSite.Name, "=", Variables.Name,
				Set, Variables.Count, "=@@ROWCOUNT"
			);

			using (SqlCommand command = CreateCommand(sql))
			{
				// Define the input parameters.
				command.Parameters.AddRange(Parameters(new Input(name)));

				// Execute the stored procedure.
				SqlContext.Pipe.ExecuteAndSend(command);

				// Get the output parameters.
				command.GetValue(Variables.Count, ref count);
			}

			// LastUpdate changes only when a row was really deleted.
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
			/// <summary> Name of site. </summary>
			[InputMapping((int)Variables.Name)]// 0
			public string Name;

			public Input(string name)
			{
				this.Name = name;
			}
		}

		/// <summary>
		/// Output parameters.
		/// </summary>
		public struct Output
		{
			/// <summary> Number of affected rows. </summary>
			[OutputMapping((int)Variables.Count, SqlDbType.Int)]// 1
			public int Count;
		}

		/// <summary>
		/// All variables in the stored procedure.
		/// </summary>
		public enum Variables
		{
			#region Line 1
			/// <summary> Name of site. </summary>
			[Variable(Direction.Input)]//0
			Name,

			/// <summary> Number of affected rows. </summary>
			[Variable(Direction.Output)]//1
			Count,
			#endregion

			#region Line 2
			#endregion
		}
	}
}
