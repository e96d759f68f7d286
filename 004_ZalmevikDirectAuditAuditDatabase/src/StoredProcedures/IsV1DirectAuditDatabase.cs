/*
 * Tells whether the database carries exactly one extended property named serviceConnectionPoint,
 * and returns the answer in a bit output parameter. It opens the in-process context connection,
 * counts the matching rows in sys.extended_properties with a scalar query, and turns that count
 * into the boolean.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class IsV1DirectAuditDatabase : AuditDatabaseStoredProcedure<IsV1DirectAuditDatabase, IsV1DirectAuditDatabase.Input, IsV1DirectAuditDatabase.Output, IsV1DirectAuditDatabase.Variables>
    {
        public struct Input { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector,managementdb,setup_user")]
        public static void StoredProcedure(out bool result)
        {
            // Assigned up front because C# requires every out parameter to be set on all paths.
            result = false;

            string sqlText = String.Format("SELECT COUNT(value) FROM sys.extended_properties WHERE name = '{0}'", "serviceConnectionPoint");

            using (var sqlConnection = new SqlConnection("context connection=true"))
            {
                sqlConnection.Open();
                using (var sqlCommand = CreateCommand(sqlConnection, sqlText))
                {
                    int rowCount = (int)sqlCommand.ExecuteScalar();
                    // Only a count of exactly one yields true, so zero matching properties and two
                    // or more both give false.
                    result = (rowCount == 1) ? true : false;
                }
            }
        }
        public struct Output
        {
            [OutputMapping(0, System.Data.SqlDbType.Bit)]
            public bool Result;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            Result
        }
    }
}
