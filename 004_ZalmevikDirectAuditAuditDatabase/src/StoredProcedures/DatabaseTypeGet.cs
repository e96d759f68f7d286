/*
 * Reports the kind of database as an integer output parameter. The procedure writes the Audit
 * member of DatabaseType into type, and Output and Variables describe that one output value at
 * position 0 as an Int.
 */
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class DatabaseTypeGet : AuditDatabaseStoredProcedure<DatabaseTypeGet, DatabaseTypeGet.Input, DatabaseTypeGet.Output, DatabaseTypeGet.Variables>
    {
        public struct Input { }
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,setup_user")]
        public static void StoredProcedure(out int type)
        {
            // No query runs, so every call returns the same number.
            type = (int)DatabaseType.Audit;
        }

        public struct Output
        {
            [OutputMapping(0, System.Data.SqlDbType.Int)]
            public int Type;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            Type
        }
    }
}
