namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	using System.Data;
	using System.Data.SqlClient;
	using System.Security.Principal;
	using Microsoft.SqlServer.Server;
	using Zalmevik.DirectAudit.Common.SqlClr;
	using Zalmevik.DirectAudit.GatewayDatabase.Tables;

	/// <summary>
	/// Check whether the site with specified name exists.<br/>
	/// Return <c>True</c> if a or more sites with the specified name exists.
	/// </summary>
	public class ManagementDatabaseSiteExists : GatewayStoredProcedure<ManagementDatabaseSiteExists, ManagementDatabaseSiteExists.Input, ManagementDatabaseSiteExists.Output, ManagementDatabaseSiteExists.Variables>
	{
		/// <summary>
		/// Validate the current client version.
		/// Check whether the site with specified name exists.<br/>
		/// Return <c>True</c> if a or more sites with the specified name exists.
		/// </summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, string name, out bool exists)
		{
			// Validate the current client version
			CheckVersion(clientVersion);

			// Count is not used here; IF EXISTS stops at the first match, so duplicate names still
			// give 1.
			string sql = Build
			(
				"IF EXISTS(SELECT", ManagementDatabaseSite.Name, From, typeof(ManagementDatabaseSite), 
				Where, ManagementDatabaseSite.Name, "=", Variables.Name, 
				")", 
				Set, Variables.Exists, "=", "1",
				"ELSE", 
				Set, Variables.Exists, "=", "0"
			);
		
			// The bound name is compared with the column under the database collation, so case
			// sensitivity follows that setting.
			using (SqlCommand command = CreateCommand(sql))
			{
				// Define the input parameters.
				command.Parameters.AddRange(Parameters(new Input(name)));

				// Execute the stored procedure.
				SqlContext.Pipe.ExecuteAndSend(command);

				// Get the output parameters.
				exists = default(bool);
				// Exists is read after the batch has run and comes back as a bit, mapped to true
				// or false.
				command.GetValue(Variables.Exists, ref exists);
			}
		}

		/// <summary>
		/// Input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary> The specified site name. </summary>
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
			/// <summary> Exist or not. </summary>
			[OutputMapping((int)Variables.Exists, SqlDbType.Bit)]// 1
			public bool Exists;
		}

		/// <summary>
		/// All variables in the stored procedure.
		/// </summary>
		public enum Variables
		{
			#region Line 1
			/// <summary> The specified site name. </summary>
			[Variable(Direction.Input)]//0
			Name,

			/// <summary> Exist or not. </summary>
			[Variable(Direction.Output)]//1
			Exists,
			#endregion

			#region Line 2
			#endregion
		}
	}
}
