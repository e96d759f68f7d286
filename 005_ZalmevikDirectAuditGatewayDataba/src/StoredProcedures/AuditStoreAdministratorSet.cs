/*
 * Assigns the trustee SID that administers one audit store, working inside SQL Server through the
 * context connection. It first checks whether the store already has an administrator row, and that
 * answer decides whether a caller without change rights may still go on. It then resolves the SID
 * to an account name, registers that account, and inserts or updates the administrator row in one
 * batch. The affected row count is returned. The Input struct and the Variables enum give the
 * parameter positions that both SQL commands bind to.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Collections.Generic;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;
using System.Linq;
using System.Dynamic;
using System.Data.Common;
using System.Transactions;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Resources;
using System.Security.AccessControl;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net.Sockets;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	/// <summary>
	/// Adds or sets rights to a trustee for managing zalmevik privilege, and for viewing sessions and auditing trails
	/// </summary>
	public class AuditStoreAdministratorSet : GatewayStoredProcedure<AuditStoreAdministratorSet, AuditStoreAdministratorSet.Input, AuditStoreAdministratorSet.Output, AuditStoreAdministratorSet.Variables>
	{
		/// <summary>Adds or sets rights to a trustee for managing zalmevik privilege, and for viewing sessions and auditing trails.</summary>
		/// <param name="clientVersion">Unique Version number of the client the caller is using</param>
		/// <param name="auditStoreId">Site Identification</param>
		/// <param name="trusteeSid">Binary SID of account having rights on Site</param>
		/// <param name="count">Number of affected rows</param>
		[StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
		public static void StoredProcedure(string clientVersion, int auditStoreId, byte[] trusteeSid, out int count)
		{
			CheckVersion(clientVersion);

			// Records whether any administrator row exists for the store. The trustee SID is bound
			// but not used in this lookup, so an administrator with any SID counts.
			bool adminExists = false;
			/// verify site administrator exists
			string cmdText = SqlHelper.Build(
				"SELECT 1 FROM", typeof(AuditStoreAdministrator),
				"WHERE", AuditStoreAdministrator.AuditStoreId, "=", Variables.AuditStoreId);
			
			using (SqlConnection connection = new SqlConnection("context connection=true"))
			{
				connection.Open();
				using (SqlCommand command = CreateCommand(connection, cmdText))
				{
					command.Parameters.AddRange(Parameters(new Input(auditStoreId, trusteeSid)));
					// SingleRow is enough because only the presence of a row matters.
					using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
					{
						adminExists = reader.Read();
					}
				}
				SqlTrace.Trace(connection, "Audit Store administrator already exist: {0}", adminExists);
			}

			// A caller without change rights on this store gets through only when the store has no
			// administrator yet and the caller may manage the audit store list. For example, no
			// row plus list rights goes on, while an existing row is refused.
			if (!CanChangeAuditStoreAdministrator(auditStoreId))
			{
				if (adminExists || !CanManageAuditStoreList)
				{
					RaiseUnauthorizedException("You have no permission to execute AuditStoreAdministratorSet stored procedure.");
				}
			}

			// resolve trusteeSid to trusteeName
			string trusteeName = ResolveTrusteeName(new Input(auditStoreId, trusteeSid), Variables.TrusteeSid);
			// A null or empty name stops the procedure before any account is added or row is
			// written.
			if (string.IsNullOrEmpty(trusteeName))
			{
				throw new ArgumentException("Cannot resolve trusteeSid to a Windows account");
			}
			UserAccountsAdd.Process(new string[] { trusteeName });

			count = 0;
			// Upserts in one batch. With no row for the store the trustee is inserted; otherwise
			// every row for the store gets the new SID. @@ROWCOUNT then reflects whichever
			// statement ran and is stored in the Count output variable.
			cmdText = SqlHelper.Build(
				"IF NOT EXISTS (SELECT 1 FROM", typeof(AuditStoreAdministrator),
				"WHERE", AuditStoreAdministrator.AuditStoreId, "=", Variables.AuditStoreId, ")", "BEGIN",
					"INSERT INTO", typeof(AuditStoreAdministrator), "(", SqlHelper.List(new object[] {
						AuditStoreAdministrator.AuditStoreId, AuditStoreAdministrator.TrusteeSid }), ") VALUES (", SqlHelper.List(new object[] {
						Variables.AuditStoreId, Variables.TrusteeSid}), ")",
				"END ELSE BEGIN UPDATE", typeof(AuditStoreAdministrator),
					"SET", AuditStoreAdministrator.TrusteeSid, "=", Variables.TrusteeSid,
					"WHERE", AuditStoreAdministrator.AuditStoreId, "=", Variables.AuditStoreId,
				"END", ";SET", Variables.Count, "=@@ROWCOUNT");

			using (SqlCommand command = CreateCommand(cmdText))
			{
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, trusteeSid)));
				SqlContext.Pipe.ExecuteAndSend(command);
				// Copies the Count output variable into count after the batch has run and its
				// results have been sent to the client.
				SqlHelper.GetValue<int>(command, Variables.Count, ref count);
			}
		}

		/// <summary>
		/// Binds the store ID and the SID at positions 0 and 1, matching the Variables values used
		/// in the SQL text.
		/// </summary>
		public struct Input
		{
			[InputMapping(0)]
			public int AuditStoreId;
			[InputMapping(1)]
			public byte[] TrusteeSid;

			public Input(int auditStoreId, byte[] trusteeSid)
			{
				AuditStoreId = auditStoreId;
				TrusteeSid = trusteeSid;
			}
		}

		public struct Output
		{
			[OutputMapping(2, SqlDbType.Int)]
			public int Count;
		}

		/// <summary>
		/// Count takes position 2, after the two inputs, in line with the Output mapping.
		/// </summary>
		public enum Variables : int
		{
			[Variable(Direction.Input)]
			AuditStoreId = 0,
			[Variable(Direction.Input)]
			TrusteeSid = 1,
			[Variable(Direction.Output)]
			Count = 2,
		}
	}
}
