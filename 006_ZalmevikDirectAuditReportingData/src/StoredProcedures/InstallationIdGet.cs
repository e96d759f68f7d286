/*
 * Returns the installation identifier stored as a database extended property, after checking the
 * caller's client version. It opens the in-process context connection, runs one scalar query
 * against sys.extended_properties, and casts the value to a Guid. If no property exists, the
 * caller gets Guid.Empty. Output and Variables declare output slot 0 as a uniqueidentifier named
 * InstallationId.
 */
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public partial class InstallationIdGet : ReportingStoredProcedure<InstallationIdGet, InstallationIdGet.Input, InstallationIdGet.Output, InstallationIdGet.Variables>
    {
        public struct Input { }
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, out Guid installationId)
        {
            CheckVersion(clientVersion);
            // The out parameter must be assigned on every path, and Guid.Empty is the result
            // whenever the property has never been set.
            installationId = Guid.Empty;
            string sql = Build(
                "SELECT value FROM sys.extended_properties WHERE name =", QuoteCharUnicode("Zalmevik.InstallationId"));

            // The context connection runs inside the calling session, so the query sees the same
            // database the procedure was invoked in.
            using (SqlConnection conn = new SqlConnection("context connection=true"))
            {
                conn.Open();
                using (SqlCommand cmd = CreateCommand(conn, sql))
                {
                    object value = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when the query yields no row, which leaves the
                    // Guid.Empty default in place.
                    if (value != null)
                    {
                        installationId = (Guid)value;
                    }
                }
            }
        }


        public struct Output
        {
            [OutputMapping(0, System.Data.SqlDbType.UniqueIdentifier)]
            public Guid InstallationId;
        }

        public enum Variables
        {
            [Variable(Direction.Output)]
            InstallationId = 0,

        }

    }
}
