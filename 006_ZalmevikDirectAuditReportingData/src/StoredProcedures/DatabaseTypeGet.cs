/*
 * Stored procedure that reports this database's kind as the fixed integer 2,
 * DatabaseType.Reporting, with no version check and no query.
 */
using System.Data;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public class DatabaseTypeGet : ReportingStoredProcedure<DatabaseTypeGet, DatabaseTypeGet.Input, DatabaseTypeGet.Output, DatabaseTypeGet.Variables>
    {
        public struct Input { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(out int type)
        {
            // The enum is cast so that the out value matches the Type output variable, which is
            // declared as Int.
            type = (int)DatabaseType.Reporting;
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Type, SqlDbType.Int)]
            public int Type;
        }

        public enum Variables
        {
            [Variable(Direction.Output)] Type
        }
    }
}
