/*
 * Reads the audit database's identifying GUID from the database extended property that
 * DatabaseGuidSet writes and returns it through an output parameter. Unlike the procedures that
 * take a client version, it calls no CheckVersion.
 */
namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;

    public class DatabaseGuidGet : AuditDatabaseStoredProcedure<DatabaseGuidGet, DatabaseGuidGet.Input, DatabaseGuidGet.Output, DatabaseGuidGet.Variables>
    {
        public struct Input { }
        public enum Variables
        {
            [Variable(Direction.Output)]
            Guid
        }

        public struct Output
        {
            [OutputMapping(0, SqlDbType.UniqueIdentifier)]
            public Guid Guid;
        }

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb,setup_user")]
        public static void StoredProcedure(out Guid guid)
        {
            // The property value is stored as sql_variant, so it is cast to UNIQUEIDENTIFIER
            // before it is assigned to @Guid.
            string query = String.Format(" SELECT  @Guid  = CAST(value AS UNIQUEIDENTIFIER) FROM sys.extended_properties WHERE name =  {0} ", QuoteCharUnicode("Zalmevik.AuditStoreDatabase.Guid"));

            using (SqlCommand command = CreateCommand(query))
            {
                //
                // Add Parameters
                //
                command.Parameters.AddRange(new SqlParameter[] {
                    OutputParameter("@Guid", SqlDbType.UniqueIdentifier, 0),
                });

                //
                // Execute command
                //
                SqlContext.Pipe.ExecuteAndSend(command);

                //
                // Get OUTPUT values
                //
                guid = Guid.Empty;
                // guid is set to Guid.Empty first because a ref argument must be definitely
                // assigned. The @Guid parameter is added by hand above rather than built by
                // Parameters.
                SqlHelper.GetValue(command, Variables.Guid, ref guid);
            }
        }
    }
}
