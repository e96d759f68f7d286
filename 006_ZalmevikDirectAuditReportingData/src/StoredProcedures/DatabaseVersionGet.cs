/*
 * Stored procedure that returns the database version as a result set, not as an out parameter. The
 * SQL comes from DatabaseVersion and is keyed by this assembly's simple name. Output maps Version
 * to that result set's Version column.
 */
using System.Data.SqlClient;
using System.Reflection;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public class DatabaseVersionGet : ReportingStoredProcedure<DatabaseVersionGet, DatabaseVersionGet.Input, DatabaseVersionGet.Output, DatabaseVersionGet.Variables>
    {
        public struct Input { } public enum Variables { }
        [StoredProcedure(ExecuteBy = "reportingengine", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure()
        {
            string assemblyName =  Assembly.GetExecutingAssembly().GetName().Name;
            string sql = DatabaseVersion.GenerateGetDatabaseVersionSql(assemblyName);
            using (SqlCommand command = CreateCommand(sql))
            {
                // ExecuteAndSend streams the query's rows straight to the caller through the SQL
                // CLR pipe; nothing is read back here.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(DatabaseVersion.DatabaseVersionGetResultset), (int)DatabaseVersion.DatabaseVersionGetResultset.Version)]
            public string Version;
        }
    }
}
