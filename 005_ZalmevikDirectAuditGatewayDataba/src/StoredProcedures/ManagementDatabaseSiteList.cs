namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	using System;
	using System.Data.SqlClient;
	using System.Security.Principal;
	using Microsoft.SqlServer.Server;
	using Zalmevik.DirectAudit.Common.SqlClr;
	using Zalmevik.DirectAudit.GatewayDatabase.Tables;

	/// <summary>
	/// Get all sites which type is the specified site type.<br/>
	/// Return the list of site name.
	/// </summary>
	public class ManagementDatabaseSiteList : GatewayStoredProcedure<ManagementDatabaseSiteList, ManagementDatabaseSiteList.Input, ManagementDatabaseSiteList.Output, ManagementDatabaseSiteList.Variables>
	{
		/// <summary>
		/// Validate the current client version.
		/// Get all sites which type is the specified site type.<br/>
		/// Return the list of site name.
		/// </summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, int type)
		{
			// Validate the current client version
			CheckVersion(clientVersion);

			// The type is bound as a parameter rather than spliced into the text, so any integer
			// is accepted; a value with no matching rows sends back an empty result set rather
			// than an error.
			string sql = Build
			(
				Select, List(ManagementDatabaseSite.Name), From, typeof(ManagementDatabaseSite), 
				Where, ManagementDatabaseSite.Type, "=", Variables.Type
			);

			// ExecuteAndSend streams the selected names straight back to the caller, so this
			// procedure returns rows and has no output parameter.
			using (SqlCommand command = CreateCommand(sql))
			{
				// Define the input parameters.
				command.Parameters.AddRange(Parameters(new Input(type)));

				// Execute the stored procedure.
				SqlContext.Pipe.ExecuteAndSend(command);
			}

		}

		/// <summary>
		/// Input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary> The type of site. 0 - Endpoint; 1 - Zone. </summary>
			[InputMapping((int)Variables.Type)]// 0
			public int Type;

			/// <summary>
			/// Type must match one of the stored site types for the select to find anything.
			/// </summary>
			public Input(int type)
			{
				this.Type = type;
			}
		}

		/// <summary>
		/// Output parameters.
		/// </summary>
		public struct Output
		{
			/// <summary> Name of the site. </summary>
			[ColumnMapping(typeof(ManagementDatabaseSite), (int)ManagementDatabaseSite.Name)]//0
			public string Name;
		}

		/// <summary>
		/// All variables in the stored procedure.
		/// </summary>
		public enum Variables
		{
			#region Line 1
			/// <summary> The type of site. 0 - Endpoint; 1 - Zone. </summary>
			[Variable(Direction.Input)]//0
			Type,
			#endregion

			#region Line 2
			#endregion
		}
	}
}
