/*
 * Reads the installation name from the database extended property written by
 * DatabaseInstallationSet or DatabaseInstallationUpdate and returns it as a string. It takes no
 * client version and skips the version check.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DatabaseInstallationGet : AuditDatabaseStoredProcedure<DatabaseInstallationGet, DatabaseInstallationGet.Input, DatabaseInstallationGet.Output, DatabaseInstallationGet.Variables>
    {
        public struct Input { }
        public enum Variables
        {
            [Variable(Direction.Output)]
            InstallationName
        }

        public struct Output
        {
            [OutputMapping(0, SqlDbType.NVarChar, 64)]
            public string InstallationName;
        }

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,setup_user")]
        public static void StoredProcedure(out string installationName)
        {
            // Converting to nvarchar(64) matches the 64-character width declared in the Output
            // mapping, so the value fits the output parameter.
            string query = Build("SELECT", Variables.InstallationName, "= Convert(nvarchar(64),value) FROM sys.extended_properties WHERE name =", QuoteCharUnicode("Zalmevik.AuditStoreDatabase.Installation"));

            using (SqlCommand command = CreateCommand(query))
            {
                //
                // Add Parameters
                //
                command.Parameters.AddRange(Parameters(new Input()));

                //
                // Execute command
                //
                SqlContext.Pipe.ExecuteAndSend(command);

                //
                // Get OUTPUT values
                //
                installationName = string.Empty;
                // The parameter list comes entirely from Parameters(new Input()) even though Input
                // is empty. installationName is preset to the empty string because a ref argument
                // must be assigned.
                SqlHelper.GetValue(command, Variables.InstallationName, ref installationName);
            }
        }
    }
}
