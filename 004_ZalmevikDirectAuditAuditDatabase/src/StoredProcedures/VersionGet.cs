/*
 * Returns a fixed version string as an nvarchar output parameter after checking the caller's
 * version. Output declares that value at position 0 with a length of 10, and SqlProcedure names
 * the procedure VersionGet.
 */
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class VersionGet : AuditDatabaseStoredProcedure<VersionGet, VersionGet.Input, VersionGet.Output, VersionGet.Variables>
    {
        public struct Input { }
        [SqlProcedure(Name = "VersionGet")]
        [StoredProcedure(ExecuteAs= System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,setup_user")]
        public static void StoredProcedure(string clientVersion, out string version)
        {
            CheckVersion(clientVersion);

            // The literal is returned as it stands and must fit the length of 10 declared in
            // Output.
            version = "1.1";
        }

        public struct Output
        {
            [OutputMapping(0, System.Data.SqlDbType.NVarChar, 10)]
            public string Version;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            Version
        }
    }
}
