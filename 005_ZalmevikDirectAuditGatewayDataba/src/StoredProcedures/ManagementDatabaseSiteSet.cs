namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Security.Principal;
	using System.Text;
	using Microsoft.SqlServer.Server;
	using Zalmevik.DirectAudit.Common.SqlClr;
	using Zalmevik.DirectAudit.GatewayDatabase.Tables;

	/// <summary>
	/// Set specified gateway management database sites.<br/>
	/// Return number of affected rows.
	/// </summary>
	public class ManagementDatabaseSiteSet : GatewayStoredProcedure<ManagementDatabaseSiteSet, ManagementDatabaseSiteSet.Input, ManagementDatabaseSiteSet.Output, ManagementDatabaseSiteSet.Variables>
	{
		/// <summary>
		/// Validate the current client version.
		/// Set specified gateway management database sites.<br/>
		/// Return number of affected rows.
		/// </summary>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, byte[] siteBuffer, out int count)
		{
			// Validate the current client version
			CheckVersion(clientVersion);

			// User must be a manager.
			if (!CanManageSite())
			{
				// Raising here stops the procedure before the buffer is deserialized, so an
				// unauthorized caller changes nothing.
				RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseSiteSet stored procedure.");
			}

			count = default(int);
			// The whole list arrives as one serialized buffer, and every row in the table is
			// replaced by its contents.
			SiteEntry[] sites = (SiteEntry[]) DeserializeBuffer(siteBuffer, "Zalmevik.DirectAudit.GatewayDatabase.SiteEntry");

			StringBuilder sql = new StringBuilder();
			sql.AppendLine(ToSql(
				Set, Variables.Count, "= 0"
			));

			// Transaction begin
			sql.AppendLine(@"BEGIN TRANSACTION");
			// Try debug
			sql.AppendLine(@"BEGIN TRY");
			// Every existing site is deleted first, so an empty array leaves the table empty with
			// Count 0.
			sql.AppendLine(ToSql(
				"DELETE FROM", typeof(ManagementDatabaseSite)
			));
			// Names are written into the text as literals with quotes doubled, for example O'Neil
			// becomes 'O''Neil'; each insert adds its @@ROWCOUNT to the running Count.
			foreach (SiteEntry site in sites)
			{
				sql.AppendLine(ToSql(
					"INSERT INTO", typeof(ManagementDatabaseSite), 
					"(", List(ManagementDatabaseSite.Name, ManagementDatabaseSite.Type),
					") VALUES (", List(string.Format("'{0}'", site.Name == null ? null : site.Name.Replace("'", "''")), site.Type.ToString()), ")",
					Set, Variables.Count, "=", Variables.Count, "+@@ROWCOUNT"
				));
			}
			// Commit sits inside TRY, so the delete and every insert are kept together or not at
			// all.
			sql.AppendLine(@"COMMIT TRANSACTION");
			// Try debug
			sql.AppendLine(@"END TRY");
			// Catch debug
			sql.AppendLine(@"BEGIN CATCH");
			// On any failure the delete and inserts are rolled back and Count goes back to 0, so
			// LastUpdate is not touched.
			sql.AppendLine(@"ROLLBACK TRANSACTION");
			sql.AppendLine(ToSql(
				Set, Variables.Count, "= 0"
			));
			// RethrowError raises the caught error again, so the caller still gets the failure
			// after the rollback.
			sql.AppendLine(@"EXEC RethrowError");
			// Catch debug
			sql.AppendLine(@"END CATCH");
			// Transaction end

			string t = sql.ToString();
			using (SqlCommand command = CreateCommand(t))
			{
				// Define the input parameters.
				command.Parameters.AddRange(Parameters(new Input(siteBuffer)));

				// Execute the stored procedure.
				SqlContext.Pipe.ExecuteAndSend(command);

				// Get the output parameters.
				command.GetValue(Variables.Count, ref count);
				
				// A replacement that ends with zero rows does not update LastUpdate, even though
				// existing rows were deleted.
				if (count > 0)
				{
					// Update DBInstallation.LastUpdate
					SetInstallationLastUpdate();
				}
			}
		}

		/// <summary>
		/// Input parameters.
		/// </summary>
		public struct Input
		{
			/// <summary> Serialized sites. </summary>
			[InputMapping((int)Variables.SiteBuffer)]// 0
			public byte[] SiteBuffer;

			public Input(byte[] siteBuffer)
			{
				this.SiteBuffer = siteBuffer;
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
			/// <summary> Serialized sites. </summary>
			[Variable(Direction.Input)]//0
			SiteBuffer,

			/// <summary> Number of affected rows. </summary>
			[Variable(Direction.Output)]//1
			Count,
			#endregion

			#region Line 2
			#endregion
		}
	}
}
