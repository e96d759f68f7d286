/*
 * Reports whether any AuditStoreDatabase row has the given name, returning the answer through a
 * bit output variable. After the version check, a single IF EXISTS batch sets the variable to 1 or
 * 0, and the value is copied into exists. No permission check is made.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseNameExists : GatewayStoredProcedure<AuditStoreDatabaseNameExists, AuditStoreDatabaseNameExists.Input, AuditStoreDatabaseNameExists.Output, AuditStoreDatabaseNameExists.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Output)]
            Exists
        }

        public struct Input
        {
            [InputMapping((int) Variables.Name)]
            public String Name;

            public Input(String name)
            {
                Name = name;
            }
        }

        public struct Output
        {
            [OutputMapping((int) Variables.Exists, SqlDbType.Bit)]
            public bool Exists;
        }

        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, String name, out bool exists)
        {
            CheckVersion(clientVersion);

            // exists starts false, so the out parameter has a value before any SQL runs.
            exists = false;
            // Both branches assign the variable, so after the batch it is 0 or 1. Matching uses
            // "=", so case handling follows the Name column's collation, and trailing spaces are
            // ignored, as in any SQL Server equality comparison.
            String sql = Build(
                "IF EXISTS(SELECT", AuditStoreDatabase.Name,
                "FROM", typeof (AuditStoreDatabase),
                "WHERE", AuditStoreDatabase.Name, "=", Variables.Name, ")",
                "SET", Variables.Exists, "=", "1",
                "ELSE",
                "SET", Variables.Exists, "=", "0"
                );

            using (SqlCommand command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(name)));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Exists, ref exists);
            }
        }
    }
}
