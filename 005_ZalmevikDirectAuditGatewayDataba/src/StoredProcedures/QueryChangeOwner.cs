/*
 * Reassigns the owner SID of one stored query row inside SQL Server, after checking the client
 * version and that the caller may manage queries or already owns that query. The new owner SID
 * must resolve to a Windows account name before the UPDATE runs. The statement then copies
 * @@ROWCOUNT into the Count output, so a caller sees 0 when no query has the given Id.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	using System;
	using Zalmevik.DirectAudit.Common.SqlClr;
	using System.Data.SqlClient;
	using System.Data;
	using Microsoft.SqlServer.Server;
	using System.Security.Principal;

	public class QueryChangeOwner : GatewayStoredProcedure<QueryChangeOwner, QueryChangeOwner.Input, QueryChangeOwner.Output, QueryChangeOwner.Variables>
	{
		public struct Input
		{
			[InputMapping(0)] public Int32 Id;
			[InputMapping(1)] public Byte[] OwnerSid;
            public Input(int id, byte[] ownerSid)
            {
                Id = id;
                OwnerSid = ownerSid;
            }
		}

		public struct Output
		{
			[OutputMapping(2, SqlDbType.Int)] public Int32 Count;
		}

		public enum Variables
		{
			[Variable(Direction.Input)] Id,
			[Variable(Direction.Input)] OwnerSid,
			[Variable(Direction.Output)] Count,
		}

		[Microsoft.SqlServer.Server.SqlProcedure(Name="QueryChangeOwner"), StoredProcedure(ExecuteBy="user", ExecuteAs=WellKnownSidType.LocalSystemSid)]
		public static void StoredProcedure(String clientVersion, Int32 id, Byte[] ownerSid, out Int32 count)
		{
            CheckVersion(clientVersion);
            // Either right is enough: a query manager may reassign any query, while an owner may
            // reassign only their own.
            if (!(CanManageQuery || IsQueryOwner(id)))
			{
                RaiseUnauthorizedException("You have no permission to execute QueryChangeOwner stored procedure.");              
			}

			count = 0;
            // The resolved name only gates the change; the UPDATE stores the raw SID bytes, not
            // this name.
            string trustee = ResolveTrusteeName(new Input(id, ownerSid), Variables.OwnerSid);
            if (string.IsNullOrEmpty(trustee))
            {
                throw new ArgumentException("Cannot resolve trusteeSid to a Windows account");
            }
			// @@ROWCOUNT is read in the same batch directly after the UPDATE, since any statement
			// placed between them would overwrite it.
			var sql = Build("UPDATE", typeof(Zalmevik.DirectAudit.GatewayDatabase.Tables.Query), "SET", Zalmevik.DirectAudit.GatewayDatabase.Tables.Query.OwnerSid, "=", Variables.OwnerSid, "WHERE", Zalmevik.DirectAudit.GatewayDatabase.Tables.Query.Id, "=", Variables.Id, ";SET", Variables.Count, "=@@ROWCOUNT");
			using (var cmd = CreateCommand(sql))
			{
                cmd.Parameters.AddRange(Parameters(new Input(id, ownerSid)));                

				SqlContext.Pipe.ExecuteAndSend(cmd);
				
				SqlHelper.GetValue(cmd, Variables.Count, ref count);
			}

		}

	}
}
