/*
 * Changes the value of the existing installation-name extended property on the current database;
 * DatabaseInstallationSet is the counterpart that creates it. The client version is checked first,
 * the new name is sent as a parameter, and nothing is returned, so Output stays empty.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DatabaseInstallationUpdate : AuditDatabaseStoredProcedure<DatabaseInstallationUpdate, DatabaseInstallationUpdate.Input, DatabaseInstallationUpdate.Output, DatabaseInstallationUpdate.Variables>
    {
        public struct Output { }
        public enum Variables
        {
            [Variable(Direction.Input)]
            InstallationName,
        }

        public struct Input
        {
            [InputMapping(0)]
            public string InstallationName;

            public Input(string installationName)
            {
                this.InstallationName = installationName;
            }
        }

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,setup_user")]
        public static void StoredProcedure(string clientVersion, string installationName)
        {
            CheckVersion(clientVersion);
            // sp_updateextendedproperty requires the property to exist already. With only @name
            // and @value it targets the database-level property, the same one
            // DatabaseInstallationGet reads.
            string query = Build("EXEC sp_updateextendedproperty @name=", QuoteCharUnicode("Zalmevik.AuditStoreDatabase.Installation"), ", @value=", Variables.InstallationName);

            using (SqlCommand command = CreateCommand(query))
            {
                //
                // Add Parameters
                //
                command.Parameters.AddRange(Parameters(new Input(installationName)));

                //
                // Execute command
                //
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
