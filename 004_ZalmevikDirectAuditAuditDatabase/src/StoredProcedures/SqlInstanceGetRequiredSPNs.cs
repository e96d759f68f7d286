/*
 * Lets callers ask the current SQL instance for the service principal names it needs. After the
 * version check the work is handed to SqlInstance.Current.GetRequiredSPNs. The Output struct
 * declares three fields, the SPN text plus the service account name and its SID bytes, for callers
 * to map.
 */
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class SqlInstanceGetRequiredSPNs : AuditDatabaseStoredProcedure<SqlInstanceGetRequiredSPNs, SqlInstanceGetRequiredSPNs.Input, SqlInstanceGetRequiredSPNs.Output, SqlInstanceGetRequiredSPNs.Variables>
    {
        public struct Input { } public enum Variables { }
        /// <summary>
        /// ExecuteBy here lists setup_user as well as managementdb, unlike the other procedures in
        /// this group.
        /// </summary>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,setup_user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            SqlInstance.Current.GetRequiredSPNs();
        }

        public struct Output
        {
            [ColumnMapping]
            public string RequiredSPN;

            [ColumnMapping]
            public string ServiceAccount;

            [ColumnMapping]
            public byte[] ServiceAccountSid;
        }
    }
}
