/*
 * Writes a GUID into a separate audit store database through its DatabaseGuidSet procedure, after
 * checking the client version and the caller's right to manage the given audit store. The
 * connection string is built from server, database and extra parameters, and a dedicated
 * connection is opened. The GUID is passed as the only parameter. auditStoreId is used only for
 * the permission check and is not sent to the remote database. A SqlException from the remote work
 * is handed to RaiseError, and nothing is returned to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class AuditStoreDatabaseGuidSetV3 : GatewayStoredProcedure<
        AuditStoreDatabaseGuidSetV3,
        AuditStoreDatabaseGuidSetV3.Input,
        AuditStoreDatabaseGuidSetV3.Output,
        AuditStoreDatabaseGuidSetV3.Variables>
    {
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            /* IN */ string clientVersion,
            /* IN */ string server,
            /* IN */ string database,
            /* IN */ string additionalConnectionParameters,
            /* IN */ Guid guid,
            /* IN */ int auditStoreId)
        {
            // The checks sit before the try, so they run ahead of any connection attempt. Anything
            // they raise is not routed through the SqlException handler below.
            CheckVersion(clientVersion);
            if (!CanManageAuditStore(auditStoreId))
                RaiseUnauthorizedException("You have no permission to execute AuditStoreDatabaseGuidSetV3 stored procedure.");

            try
            {
                string connectionString = GetAuditStoreDatabaseConnectionString(server, database, additionalConnectionParameters);

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = CreateCommand(connection, "DatabaseGuidSet", true))
                    {
                        // @Guid is an explicit input parameter carrying the caller's value; the
                        // remote procedure receives no other argument.
                        SqlParameter input = new SqlParameter("@Guid", SqlDbType.UniqueIdentifier);
                        input.Direction = ParameterDirection.Input;
                        input.Value = guid;
                        command.Parameters.Add(input);

                        // No output or rows are read back; the call counts as successful when no
                        // SqlException occurs.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException e)
            {
                RaiseError(e);
            }
        }

        public struct Input
        {
            [InputMapping((int)Variables.ServerName)]
            public string ServerName;
            [InputMapping((int)Variables.DatabaseName)]
            public string DatabaseName;
            [InputMapping((int)Variables.AdditionalConnectionParameters)]
            public string AdditionalConnectionParameters;
            [InputMapping((int)Variables.Guid)]
            public Guid Guid;
            [InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;

            /// <summary>
            /// The assignment order differs from the field order, which makes no difference for
            /// struct fields. Every field is set, as a struct constructor requires.
            /// </summary>
            public Input(string server, string database, string additionalConnectionParameters, Guid guid, int auditStoreId)
            {
                ServerName = server;
                DatabaseName = database;
                Guid = guid;
                AuditStoreId = auditStoreId;
                AdditionalConnectionParameters = additionalConnectionParameters;
            }
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            ServerName,
            [Variable(Direction.Input)]
            DatabaseName,
            [Variable(Direction.Input)]
            AdditionalConnectionParameters,
            [Variable(Direction.Input)]
            Guid,
            [Variable(Direction.Input)]
            AuditStoreId
        }
        /// <summary>
        /// Empty because this procedure has no output variables, but the base class still needs it
        /// as its Output type argument.
        /// </summary>
        public struct Output { }
    }
}
