/*
 * Stores a GUID as a database-level extended property of the current database, the value
 * DatabaseGuidGet later reads back. The client version is checked before any SQL is built.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DatabaseGuidSet : AuditDatabaseStoredProcedure<DatabaseGuidSet, DatabaseGuidSet.Input, DatabaseGuidSet.Output, DatabaseGuidSet.Variables>
    {
        public struct Output { }
        public enum Variables
        {
            [Variable(Direction.Input)]
            Guid,
        }

        public struct Input
        {
            [InputMapping(0)]
            public Guid Guid;

            public Input(Guid guid)
            {
                this.Guid = guid;
            }
        }

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,setup_user")]
        public static void StoredProcedure(string clientVersion, Guid guid)
        {
            CheckVersion(clientVersion);
            // With only @name and @value, sp_addextendedproperty attaches the property to the
            // database itself. It raises an error if a property of that name already exists, so
            // this call succeeds only once per database.
            string query = Build("EXEC sp_addextendedproperty @name=", QuoteCharUnicode("Zalmevik.AuditStoreDatabase.Guid"), ", @value=", Variables.Guid);

            using (SqlCommand command = CreateCommand(query))
            {
                //
                // Add Parameters
                //
                command.Parameters.AddRange(Parameters(new Input(guid)));

                //
                // Execute command
                //
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
