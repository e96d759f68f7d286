/*
 * Reads one stored query by Id inside SQL Server and returns its owner SID, name, description,
 * definition and predefined flag as output parameters, with Count set to 1 when the row exists and
 * 0 otherwise. The lookup runs before the permission check, because auditors may read a query only
 * when its fetched IsPredefined flag is true. Every output starts empty, so a missing row yields
 * empty strings, an empty SID and false.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
	using System;
	using Zalmevik.DirectAudit.Common.SqlClr;
	using System.Data.SqlClient;
	using System.Data;
	using Microsoft.SqlServer.Server;
	using System.Security.Principal;

	public class QueryGet : GatewayStoredProcedure<QueryGet, QueryGet.Input, QueryGet.Output, QueryGet.Variables>
	{
		public struct Input
		{
			[InputMapping(0)] public Int32 Id;
            public Input(int id)
            {
                Id = id;
            }
		}

		public struct Output
		{
			[OutputMapping(1, SqlDbType.VarBinary, 85)] public Byte[] OwnerSid;
			[OutputMapping(2, SqlDbType.NVarChar, 128)] public String Name;
			[OutputMapping(3, SqlDbType.NVarChar, 1024)] public String Description;
			[OutputMapping(4, SqlDbType.NVarChar, -1)] public String Definition;
			[OutputMapping(5, SqlDbType.Bit)] public Boolean IsPredefined;
			[OutputMapping(6, SqlDbType.Int)] public Int32 Count;
		}

		public enum Variables
		{
			[Variable(Direction.Input)] Id,
			[Variable(Direction.Output)] OwnerSid,
			[Variable(Direction.Output)] Name,
			[Variable(Direction.Output)] Description,
			[Variable(Direction.Output)] Definition,
			[Variable(Direction.Output)] IsPredefined,
			[Variable(Direction.Output)] Count,
		}

		[Microsoft.SqlServer.Server.SqlProcedure(Name="QueryGet"), StoredProcedure(ExecuteBy="user", ExecuteAs=WellKnownSidType.LocalSystemSid)]
		public static void StoredProcedure(String clientVersion, Int32 id, out Byte[] ownerSid, out String name, out String description, out String definition, out Boolean isPredefined, out Int32 count)
		{
            CheckVersion(clientVersion);
			count = 0;			
            ownerSid = new byte[0];
            name = String.Empty;
            description = string.Empty;
            definition = string.Empty;
            isPredefined = false;
            // @Count is reset to 0, then set to 1 inside the SELECT assignment list, which assigns
            // only when a row matches; with no match it stays 0.
            const string stmt = @" SET  @Count  =0;  SELECT    @Name  =  [Query].[Name]  ,   @OwnerSid  =  [Query].[OwnerSid]  ,   @Count  =1  ,   @Description  =  [Query].[Description]  ,   @Definition  =  [Query].[Definition]  ,   @IsPredefined  =  [Query].[IsPredefined]    FROM  [Query]  WHERE  [Query].[Id]  =  @Id ";
			using (var cmd = CreateCommand(stmt))
			{
                // Parameter types and sizes mirror the Output mappings, for example 85 bytes for
                // the SID and -1 for an unbounded NVarChar definition.
                cmd.Parameters.AddRange(
				new SqlParameter[]{InputParameter("@Id", typeof(System.Int32), id),OutputParameter("@OwnerSid", SqlDbType.VarBinary, 85), OutputParameter("@Name", SqlDbType.NVarChar, 128), OutputParameter("@Description", SqlDbType.NVarChar, 1024), OutputParameter("@Definition", SqlDbType.NVarChar, -1), OutputParameter("@IsPredefined", SqlDbType.Bit), OutputParameter("@Count", SqlDbType.Int)});				                

				SqlContext.Pipe.ExecuteAndSend(cmd);
				
				SqlHelper.GetValue(cmd, Variables.Count, ref count);

				// The other outputs are copied only on a hit, so a miss keeps the empty defaults
				// set above instead of whatever the unset parameters hold.
				if (count.Equals(1))
				{
					SqlHelper.GetValue(cmd, Variables.OwnerSid, ref ownerSid);
					SqlHelper.GetValue(cmd, Variables.Name, ref name);
					SqlHelper.GetValue(cmd, Variables.Description, ref description);
					SqlHelper.GetValue(cmd, Variables.Definition, ref definition);
					SqlHelper.GetValue(cmd, Variables.IsPredefined, ref isPredefined);									
				}						
			}
			if (count == 1)
			{				
                // An auditor without read rights is refused a user-defined query (isPredefined
                // false) but may read a predefined one.
                if (!CanReadQuery(id) && !(CanPerformAudit && isPredefined))
				{
                    RaiseUnauthorizedException("You have no permission to execute QueryGet stored procedure.");                  
				}
			}
			else
			{				
				// With no matching row, managers and auditors simply receive Count 0, and anyone
				// else is refused.
				if (!CanManageQuery && !CanPerformAudit)
				{
					RaiseUnauthorizedException("You have no permission to get queries.");
				}
			    isPredefined = false;
			}

		}

	}
}
