/*
 * Looks up the owner SID of the current database in sys.databases and returns it together with a
 * row count. Both values come back as hand-declared output parameters, and Count is read first to
 * decide whether the SID is read at all.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DatabaseOwnerGet : AuditDatabaseStoredProcedure<DatabaseOwnerGet, DatabaseOwnerGet.Input, DatabaseOwnerGet.Output, DatabaseOwnerGet.Variables>
    {
        public struct Input { }
        public enum Variables
        {
            [Variable(Direction.Output)]
            OwnerSid,
            [Variable(Direction.Output)]
            Count
        }

        public struct Output
        {
            [OutputMapping(0, SqlDbType.VarBinary, 85)]
            public byte[] OwnerSid;
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, out byte[] ownerSid, out int count)
        {
            CheckVersion(clientVersion);
            // @Count takes the @@ROWCOUNT of the SELECT, so it is 1 when sys.databases has a row
            // for DB_NAME() and 0 otherwise.
            string query = @" SELECT  @OwnerSid  =  SYS.DATABASES.OWNER_SID FROM SYS.DATABASES WHERE SYS.DATABASES.NAME= DB_NAME() " +
                           @" SET  @Count  =@@ROWCOUNT ";
            using (SqlCommand command = CreateCommand(query))
            {
                //
                // Add Parameters
                //
                command.Parameters.AddRange(new SqlParameter[] {
                    OutputParameter("@OwnerSid", SqlDbType.VarBinary, 85),
                    OutputParameter("@Count", SqlDbType.Int, 0),
                });

                //
                // Execute command
                //
                SqlContext.Pipe.ExecuteAndSend(command);

                //
                // Get OUTPUT values
                //
                count = 0;
                // ownerSid stays null when count is 0. The varbinary width of 85 used above
                // matches the declared type of owner_sid in sys.databases.
                ownerSid = null;
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // Only a found row yields a SID: count 1 reads the owner bytes, and count 0
                // returns null.
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.OwnerSid, ref ownerSid);
                }
            }
        }
    }
}
