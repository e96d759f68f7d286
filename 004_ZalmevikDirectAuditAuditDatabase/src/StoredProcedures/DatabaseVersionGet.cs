/*
 * Returns the version embedded in this assembly as a one-row result set rather than an output
 * parameter. The text of SqlHelper.EMBEDDED_DB_VERSION is placed into a SELECT literal, and that
 * command is executed and streamed straight to the caller through the SQL pipe.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class DatabaseVersionGet : AuditDatabaseStoredProcedure<DatabaseVersionGet, DatabaseVersionGet.Input, DatabaseVersionGet.Output, DatabaseVersionGet.Variables>
    {
        public struct Input { } public enum Variables { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "collector,managementdb,setup_user", DoNotRegister = true)]
        public static void StoredProcedure()
        {
            var sqlText = String.Format("SELECT '{0}' AS Version", SqlHelper.EMBEDDED_DB_VERSION);

            using (var sqlCommand = CreateCommand(sqlText))
            {
                SqlContext.Pipe.ExecuteAndSend(sqlCommand);
            }
        }

        public struct Output
        {
            /// <summary>
            /// Maps the Version column of the returned row by its index in
            /// DatabaseVersionGetResultset.
            /// </summary>
            [ColumnMapping(typeof(DatabaseVersion.DatabaseVersionGetResultset), (int)DatabaseVersion.DatabaseVersionGetResultset.Version)]
            public string Version;
        }
    }
}
