/*
 * Defines SQL CLR stored procedures that add, look up and remove rows of the ManagementDatabase
 * table, and that list, add or update, and remove rows of the ManagementDatabasePermission table.
 * Each class pairs a Variables enum naming its SQL variables with an Input struct tagged with the
 * variables it feeds and an Output struct tagged with outputs or result columns, and hands all
 * three to the generic base. Each StoredProcedure entry calls CheckVersion first and, for changes,
 * a permission check; it then builds a parameterized batch with Build, runs it through
 * SqlContext.Pipe.ExecuteAndSend and reads output variables back with GetValue. A change to the
 * ManagementDatabase table that touches at least one row is followed by SetInstallationLastUpdate.
 */
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	#region ManagementDatabaseAddV1
	
	/// <summary>
	/// Inserts one management database registration and returns its new identity and the number of
	/// rows inserted.
	/// </summary>
	public class ManagementDatabaseAddV1 : GatewayStoredProcedure<ManagementDatabaseAddV1, ManagementDatabaseAddV1.Input, ManagementDatabaseAddV1.Output, ManagementDatabaseAddV1.Variables>
	{
		/// <summary>
		/// Input and Output fields point to these members by their integer values through the
		/// mapping attributes, so a field and its variable are linked only by that number.
		/// </summary>
		public enum Variables
		{
			[Variable(Direction.Input)]
			Guid = 0,
			[Variable(Direction.Input)]
			Server = 1,
			[Variable(Direction.Input)]
			Database = 2,
			[Variable(Direction.Input)]
			AdditionalConnectionParameters = 3,
			[Variable(Direction.Output)]
			Id = 4,
			[Variable(Direction.Output)]
			Count = 5,
		}

		/// <summary>
		/// Gathers the four inputs so they reach Parameters as one value, each field tagged with
		/// the variable it feeds.
		/// </summary>
		public struct Input
		{
			[InputMapping((int)Variables.Guid)]
			public System.Guid Guid;

			[InputMapping((int)Variables.Server)]
			public string Server;

			[InputMapping((int)Variables.Database)]
			public string Database;

			[InputMapping((int)Variables.AdditionalConnectionParameters)]
			public string AdditionalConnectionParameters;

			public Input(
				System.Guid guid,
				string server,
				string database,
				string additionalConnectionParameters
			)
			{
				Guid = guid;
				Server = server;
				Database = database;
				AdditionalConnectionParameters = additionalConnectionParameters;
			}
		}

		/// <summary>
		/// Id and Count are tagged as Int output variables, matching the out parameters of
		/// StoredProcedure.
		/// </summary>
		public struct Output
		{
			[OutputMapping((int)Variables.Id, SqlDbType.Int)]
			public int Id;
			
			[OutputMapping((int)Variables.Count, SqlDbType.Int)]
			public int Count;
		}

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(
			string clientVersion,
			System.Guid guid,
			string server,
			string database,
			string additionalConnectionParameters,
			out int id,
			out int count
		)
		{
			CheckVersion(clientVersion);
			// The permission check runs after the version check and before any SQL is built.
			if (!CanManageManagementDatabaseList)
			{
				RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseAddV1 stored procedure.");
			}
			// These are the defaults returned when nothing is inserted: id stays -1 and count
			// stays 0.
			id = -1;
			count = 0;
			// Count is captured straight after the INSERT because every later statement resets
			// @@ROWCOUNT, including the next SET; SCOPE_IDENTITY() is not changed by that SET and
			// still gives the identity generated by the INSERT in this scope.
			string sql = Build(
				"INSERT INTO", typeof(Tables.ManagementDatabase),
				"(", List(
					Tables.ManagementDatabase.Guid,
					Tables.ManagementDatabase.Server,
					Tables.ManagementDatabase.Database,
					Tables.ManagementDatabase.AdditionalConnectionParameters
				), ")",
				"VALUES", "(", List(
					Variables.Guid,
					Variables.Server,
					Variables.Database,
					Variables.AdditionalConnectionParameters
				), ")",
				"SET", Variables.Count, "=@@ROWCOUNT",
				"SET", Variables.Id, "=SCOPE_IDENTITY()"
			);
			using (SqlCommand command = CreateCommand(sql))
			{
				// Only the three string variables are given a reference column in the
				// ManagementDatabase table; the Guid variable is left as Parameters creates it.
				command.Parameters.AddRange(
					Parameters(
						new Input(
							guid,
							server,
							database,
							additionalConnectionParameters
						)
					).DefineReferenceTableColumn(Variables.Server, Tables.ManagementDatabase.Server)
					.DefineReferenceTableColumn(Variables.Database, Tables.ManagementDatabase.Database)
					.DefineReferenceTableColumn(Variables.AdditionalConnectionParameters, Tables.ManagementDatabase.AdditionalConnectionParameters)
				);
				SqlContext.Pipe.ExecuteAndSend(command);
				// Id is read only when a row was inserted, so a zero count returns id as -1.
				command.GetValue(Variables.Count, ref count);
				if (count > 0)
				{
					command.GetValue(Variables.Id, ref id);
				}
			}
			// The installation update runs after the command is disposed and only when a row was
			// really inserted.
			if (count > 0)
			{
				SetInstallationLastUpdate();
			}
		}
	}
	
	#endregion
	#region ManagementDatabaseRemove
	
	/// <summary>
	/// Deletes the management database row with the given Id and reports how many rows were
	/// removed.
	/// </summary>
	public class ManagementDatabaseRemove : GatewayStoredProcedure<ManagementDatabaseRemove, ManagementDatabaseRemove.Input, ManagementDatabaseRemove.Output, ManagementDatabaseRemove.Variables>
	{
		public enum Variables
		{
			[Variable(Direction.Input)]
			Id = 0,
			[Variable(Direction.Output)]
			Count = 1,
		}

		public struct Input
		{
			[InputMapping((int)Variables.Id) ]
			public int Id;

			public Input(
				int id
			)
			{
				Id = id;
			}
		}

		public struct Output
		{
			[OutputMapping((int)Variables.Count, SqlDbType.Int)]
			public int Count;
		}

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(
			string clientVersion,
			int id,
			out int count
		)
		{
			CheckVersion(clientVersion);
			// Either the list-management right or CanRemoveDatabase() is enough; a caller with
			// neither reaches RaiseUnauthorizedException.
			if (!(CanManageManagementDatabaseList || CanRemoveDatabase()))
			{
				RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseRemove stored procedure.");
			}
			// An Id that matches no row deletes nothing and sets Count to 0.
			string sql = Build(
				"DELETE FROM", typeof(Tables.ManagementDatabase),
				"WHERE", Tables.ManagementDatabase.Id, "=", Variables.Id,
				"SET", Variables.Count, "=@@ROWCOUNT"
			);
			using (SqlCommand command = CreateCommand(sql))
			{
				command.Parameters.AddRange(
					Parameters(
						new Input(
							id
						)
					)
				);
				SqlContext.Pipe.ExecuteAndSend(command);
				// count is assigned before GetValue because it is passed by ref, and an out
				// parameter must be definitely assigned before that.
				count = 0;
				command.GetValue(Variables.Count, ref count);
			}
			// When the Id matched nothing, count is 0 and the installation update is skipped.
			if (count > 0)
			{
				SetInstallationLastUpdate();
			}
		}
	}
	
	#endregion
	#region ManagementDatabaseIdGet
	
	/// <summary>
	/// Looks up the Id of the ManagementDatabase row whose Server and Database both equal the
	/// inputs.
	/// </summary>
	public class ManagementDatabaseIdGet : GatewayStoredProcedure<ManagementDatabaseIdGet, ManagementDatabaseIdGet.Input, ManagementDatabaseIdGet.Output, ManagementDatabaseIdGet.Variables>
	{
		public enum Variables
		{
			[Variable(Direction.Input)]
			Server = 0,
			[Variable(Direction.Input)]
			Database = 1,
			[Variable(Direction.Output)]
			Id = 2,
		}

		public struct Input
		{
			[InputMapping((int)Variables.Server)]
			public string Server;

			[InputMapping((int)Variables.Database)]
			public string Database;

			public Input(
				string server,
				string database
			)
			{
				Server = server;
				Database = database;
			}
		}

		public struct Output
		{
			[OutputMapping((int)Variables.Id, SqlDbType.Int)]
			public int Id;
		}

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(
			string clientVersion,
			string server,
			string database,
			out int id
		)
		{
			CheckVersion(clientVersion);
			// id holds -1 unless GetValue assigns it. This procedure has no permission check, only
			// CheckVersion.
			id = -1;
			// SELECT @variable = column assigns from the matching row; if several rows match, the
			// variable ends with one of their values, and if none match it is left as it was.
			string sql = Build(
				"SELECT", Variables.Id, "=", Tables.ManagementDatabase.Id, "FROM", typeof(Tables.ManagementDatabase),
				"WHERE", Tables.ManagementDatabase.Server, "=", Variables.Server,
				"AND", Tables.ManagementDatabase.Database, "=", Variables.Database
			);
			using (SqlCommand command = CreateCommand(sql))
			{
				command.Parameters.AddRange(
					Parameters(
						new Input(
							server,
							database
						)
					)
				);
				SqlContext.Pipe.ExecuteAndSend(command);
				command.GetValue(Variables.Id, ref id);
			}
		}
	}
	
	#endregion
	#region ManagementDatabasePermissionList
	
	public partial class ManagementDatabasePermissionList : GatewayStoredProcedure<ManagementDatabasePermissionList, ManagementDatabasePermissionList.Input, ManagementDatabasePermissionList.Output, ManagementDatabasePermissionList.Variables>
	{
		/// <summary>
		/// Unlike the other Output structs, this one describes result-set columns of
		/// ManagementDatabasePermission rather than output variables.
		/// </summary>
		public struct Output
		{
			[ColumnMapping(typeof(Tables.ManagementDatabasePermission), (int)Tables.ManagementDatabasePermission.TrusteeSid)]
			public byte[] TrusteeSid;
			[ColumnMapping(typeof(Tables.ManagementDatabasePermission), (int)Tables.ManagementDatabasePermission.TrusteeType)]
			public int TrusteeType;
			[ColumnMapping(typeof(Tables.ManagementDatabasePermission), (int)Tables.ManagementDatabasePermission.AccessRight)]
			public int AccessRight;
		}

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion)
		{
			CheckVersion(clientVersion);
			// Every row of the permission table is streamed back to the caller through the pipe,
			// with no parameters and no permission check.
			string sql = Build(
				"SELECT", AllColumns,
				"FROM", typeof(Tables.ManagementDatabasePermission)
			);
			using (SqlCommand command = CreateCommand(sql))
			{
				SqlContext.Pipe.ExecuteAndSend(command);
			}
		}
	    /// <summary>
	    /// Empty Input and Variables types satisfy the generic base for a procedure that takes no
	    /// parameters.
	    /// </summary>
	    public struct Input { }
	    public enum Variables { }
	}
	
	#endregion
	#region ManagementDatabasePermissionAdd
	
	/// <summary>
	/// Adds a permission for a trustee SID or, if that SID already has one, overwrites its
	/// TrusteeType and AccessRight.
	/// </summary>
	public class ManagementDatabasePermissionAdd : GatewayStoredProcedure<ManagementDatabasePermissionAdd, ManagementDatabasePermissionAdd.Input, ManagementDatabasePermissionAdd.Output, ManagementDatabasePermissionAdd.Variables>
	{
		public enum Variables
		{
			[Variable(Direction.Input)]
			TrusteeSid = 0,
			[Variable(Direction.Input)]
			TrusteeType = 1,
			[Variable(Direction.Input)]
			AccessRight = 2,
			[Variable(Direction.Output)]
			Count = 3,
		}

		public struct Input
		{
			[InputMapping((int)Variables.TrusteeSid) ]
			public byte[] TrusteeSid;

			[InputMapping((int)Variables.TrusteeType) ]
			public int TrusteeType;

			[InputMapping((int)Variables.AccessRight) ]
			public int AccessRight;

			public Input(
				byte[] trusteeSid,
				int trusteeType,
				int accessRight
			)
			{
				TrusteeSid = trusteeSid;
				TrusteeType = trusteeType;
				AccessRight = accessRight;
			}
		}

		public struct Output
		{
			[OutputMapping((int)Variables.Count, SqlDbType.Int)]
			public int Count;
		}

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(
			string clientVersion,
			byte[] trusteeSid,
			int trusteeType,
			int accessRight,
			out int count
		)
		{
			CheckVersion(clientVersion);
			// Add and remove both use CanChangeManagementDatabasePermission as their only gate,
			// and neither calls SetInstallationLastUpdate.
			if (!CanChangeManagementDatabasePermission())
			{
				RaiseUnauthorizedException("You have no permission to execute ManagementDatabasePermissionAdd stored procedure.");
			}
			// The IF NOT EXISTS test makes this an insert-or-update keyed on TrusteeSid. After
			// END, @@ROWCOUNT reflects whichever INSERT or UPDATE ran: 1 for a fresh insert, or
			// the number of rows with that SID for an update. List joins the two assignments after
			// SET into one SET clause.
			string sql = Build(
				"IF NOT EXISTS (SELECT 1 FROM", typeof(Tables.ManagementDatabasePermission),
				"WHERE", Tables.ManagementDatabasePermission.TrusteeSid, "=", Variables.TrusteeSid,
				")",
				"BEGIN",
				"INSERT INTO", typeof(Tables.ManagementDatabasePermission),
				"(", List(
					Tables.ManagementDatabasePermission.TrusteeSid,
					Tables.ManagementDatabasePermission.TrusteeType,
					Tables.ManagementDatabasePermission.AccessRight
				), ") VALUES (", List(
					Variables.TrusteeSid,
					Variables.TrusteeType,
					Variables.AccessRight
				), ")",
				"END",
				"ELSE",
				"BEGIN",
				"UPDATE", typeof(Tables.ManagementDatabasePermission),
				List(
					ToSql("SET", Tables.ManagementDatabasePermission.TrusteeType, "=", Variables.TrusteeType),
					ToSql(Tables.ManagementDatabasePermission.AccessRight, "=", Variables.AccessRight)
				),
				"WHERE", Tables.ManagementDatabasePermission.TrusteeSid, "=", Variables.TrusteeSid,
				"END", "SET", Variables.Count, "=@@ROWCOUNT"
			);
			using (SqlCommand command = CreateCommand(sql))
			{
				command.Parameters.AddRange(
					Parameters(
						new Input(
							trusteeSid,
							trusteeType,
							accessRight
						)
					)
				);
				SqlContext.Pipe.ExecuteAndSend(command);
				// count is set before the by-ref GetValue call so the out parameter is definitely
				// assigned.
				count = 0;
				command.GetValue(Variables.Count, ref count);
			}
		}
	}
	
	#endregion
	#region ManagementDatabasePermissionRemove
	
	/// <summary>
	/// Deletes every permission row for the given trustee SID and reports how many were deleted.
	/// </summary>
	public class ManagementDatabasePermissionRemove : GatewayStoredProcedure<ManagementDatabasePermissionRemove, ManagementDatabasePermissionRemove.Input, ManagementDatabasePermissionRemove.Output, ManagementDatabasePermissionRemove.Variables>
	{
		public enum Variables
		{
			[Variable(Direction.Input)]
			TrusteeSid = 0,
			[Variable(Direction.Output)]
			Count = 1,
		}

		public struct Input
		{
			[InputMapping((int)Variables.TrusteeSid) ]
			public byte[] TrusteeSid;

			public Input(
				byte[] trusteeSid
			)
			{
				TrusteeSid = trusteeSid;
			}
		}

		public struct Output
		{
			[OutputMapping((int)Variables.Count, SqlDbType.Int)]
			public int Count;
		}

		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(
			string clientVersion,
			byte[] trusteeSid,
			out int count
		)
		{
			CheckVersion(clientVersion);
			if (!CanChangeManagementDatabasePermission())
			{
				RaiseUnauthorizedException("You have no permission to execute ManagementDatabasePermissionRemove stored procedure.");
			}
			// A SID with no permission row deletes nothing and yields Count 0.
			string sql = Build(
				"DELETE FROM", typeof(Tables.ManagementDatabasePermission),
				"WHERE", Tables.ManagementDatabasePermission.TrusteeSid, "=", Variables.TrusteeSid,
				"SET", Variables.Count, "=@@ROWCOUNT"
			);
			using (SqlCommand command = CreateCommand(sql))
			{
				command.Parameters.AddRange(
					Parameters(
						new Input(
							trusteeSid
						)
					)
				);
				SqlContext.Pipe.ExecuteAndSend(command);
				count = 0;
				command.GetValue(Variables.Count, ref count);
			}
		}
	}

	#endregion
}
