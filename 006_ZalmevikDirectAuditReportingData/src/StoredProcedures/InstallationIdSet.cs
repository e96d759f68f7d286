/*
 * Stores a caller-supplied installation identifier as the database extended property that
 * InstallationIdGet reads, after checking the client version. The write happens only once: if the
 * property already exists, the batch does nothing. This means a later call with a different Guid
 * keeps the first value. The Guid is passed as a parameter rather than written into the SQL text.
 * Input and Variables map it to input slot 0.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;
namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    public partial class InstallationIdSet : ReportingStoredProcedure<InstallationIdSet, InstallationIdSet.Input, InstallationIdSet.Output, InstallationIdSet.Variables>
    {
        public struct Output { }
        [StoredProcedure(ExecuteAs=WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion, Guid installationId)
        {
            CheckVersion(clientVersion);

            // IF NOT EXISTS makes this write-once. For example, set G1 and then set G2, and the
            // property still holds G1.
            string sql = Build(
                "IF NOT EXISTS(SELECT value FROM sys.extended_properties WHERE name =", QuoteCharUnicode("Zalmevik.InstallationId"), ")",
                "BEGIN",
                "EXEC sp_addextendedproperty @name=", QuoteCharUnicode("Zalmevik.InstallationId"), ", @value= @installationId",
                "END");

            using (var cmd = CreateCommand(sql))
            {
                // This binds the @installationId name that the batch text refers to, so the two
                // spellings must stay identical.
                cmd.Parameters.Add(new SqlParameter("@installationId", installationId) { Direction = System.Data.ParameterDirection.Input });
                
                // ExecuteAndSend runs the batch and forwards any results or messages to the
                // calling client through the pipe.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid InstallationId;

            public Input(Guid installationId)
            {
                InstallationId = installationId;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            InstallationId = 0,
            
        }
    }
}
