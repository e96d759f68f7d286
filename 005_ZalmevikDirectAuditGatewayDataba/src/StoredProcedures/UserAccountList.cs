namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System.Data.SqlClient;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;
    using System.Security.Principal;

    /// <summary>
    /// Stored procedure to list external database user accounts.
    /// </summary>
    public class UserAccountList : GatewayStoredProcedure<UserAccountList, UserAccountList.Input, UserAccountList.Output, UserAccountList.Variables>
    {
        /// <summary>
        /// This method runs the SP.
        /// </summary>
        /// <param name="clientVersion">Version of the gateway process calling this procedure.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            // Listing accounts checks only the client version; no management permission is
            // required.
            CheckVersion(clientVersion);

            // The database owner is reported only when it is a Windows principal (type 'U');
            // otherwise this query returns no row.
            var getOwner = StoredProcedure<UserAccountList, Input, Output, Variables>.Build(
@"DECLARE @sid VARBINARY(85)
                          DECLARE @type CHAR(1)
                          SELECT @sid=owner_sid FROM sys.databases WHERE name = DB_NAME()
                          SELECT @type=type FROM sys.database_principals WHERE sid=@sid
                          SELECT suser_sname(@sid), @sid, @type WHERE @type='U'");

            // This runs as a separate command, so the owner and the role members reach the caller
            // as two result sets, in that order.
            using (var command = StoredProcedure<UserAccountList, Input, Output, Variables>.CreateCommand(getOwner))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }

            // Members of the 'user' role are listed as name, sid and type, the same column shape
            // as the owner result set.
            var sql = StoredProcedure<UserAccountList, Input, Output, Variables>.Build(
@"SELECT Members.name, Members.sid, Members.type FROM sys.database_role_members 
                        LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id
                        LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id
                        WHERE Roles.name = 'user'");

            using (var command = StoredProcedure<UserAccountList, Input, Output, Variables>.CreateCommand(sql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

	    /// <summary>
	    /// Define the stored procedure output parameters
	    /// </summary>
	    public struct Output
	    {
	        /// <summary>
	        /// Output: [userName] of type [nvarchar](128).
	        /// </summary>
	        [ColumnMapping]
	        public string UserName;

	        /// <summary>
	        /// Output: [sid] of type [varbinary](85).
	        /// </summary>
	        [ColumnMapping]
	        public byte[] Sid;

	        /// <summary>
	        /// Output: [type] of type [nchar](1).
	        /// </summary>
	        [ColumnMapping]
	        public string Type;
	    }
        public struct Input { }
        public enum Variables { }
	}
}
