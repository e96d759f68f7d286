/*
 * Stores the audit management server name as a system property and reports the number of rows that
 * write affected. Callers must be management database administrators or be allowed to manage SQL
 * logins; otherwise the unauthorized path is taken before any SQL is built. The batch is a single
 * property write followed by a SET that copies @@ROWCOUNT into the Count variable, which the
 * procedure reads back into its out parameter. Input carries the name at index 0, and Count sits
 * at index 1 in both Variables and Output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditManagementServerSet : GatewayStoredProcedure<AuditManagementServerSet, AuditManagementServerSet.Input, AuditManagementServerSet.Output, AuditManagementServerSet.Variables>
    {
        #region Stored Procedure

        /// <summary>
        /// Access is refused only when both checks fail; passing either one is enough.
        /// </summary>
        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            string name,
            out int count)
        {
            // check whether the caller is SQL Server system administrator
            // or has management information store's administrator permissions
            if ((IsManagementDatabaseAdministrator == false) &&
                (CanManageSQLLogin == false))
                RaiseUnauthorizedException(
                    "You have no permission to execute AuditManagementServerSet stored procedure.");

            // Build command
            // name=value -> string pair
            var commandText = Build(
                BuildSetSystemProperty(SystemPropertyItem.AuditManagementServer, Variables.Name, null), "SET", Variables.Count, "= @@ROWCOUNT"
            );



            // Get request data
            using (var command = CreateCommand(commandText))
            {
                // Add parameters
                command.Parameters.AddRange(Parameters(new Input(
                        name
                )));

                // Run command
                SqlContext.Pipe.ExecuteAndSend(command);

                // Get output
                count = 0;
                // count is the raw row count and is not reduced to 0/1. For example, it is 1 when
                // the property row was written and 0 when the write touched nothing.
                SqlHelper.GetValue(command, Variables.Count, ref count);


            }
        }
        #endregion // StoredProcedure

        public struct Input
        {
            [InputMapping(0)]
            public string Name;

            public Input(string name)
            {
                Name = name;
            }
        }

        public struct Output
        {
            [OutputMapping(1, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Name = 0,
            [Variable(Direction.Output)]
            Count = 1,
        }
    }
}
