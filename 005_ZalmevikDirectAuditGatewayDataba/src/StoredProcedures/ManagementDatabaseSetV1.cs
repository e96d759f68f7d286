/*
 * Finds or creates a ManagementDatabase row keyed by server and database, like
 * ManagementDatabaseSet, and also stores additional connection parameters when a row is created.
 * The caller must pass the version check and IsManagementDatabaseAdministrator. A single batch
 * then inserts Guid, Server, Database and AdditionalConnectionParameters if no row has the same
 * server and database; otherwise it selects the existing Id. Count comes from @@ROWCOUNT in either
 * branch and Id is read only when count is positive. The last-update mark follows the same
 * positive count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class ManagementDatabaseSetV1
        : GatewayStoredProcedure<ManagementDatabaseSetV1, ManagementDatabaseSetV1.Input, ManagementDatabaseSetV1.Output, ManagementDatabaseSetV1.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid guid,
            string server,
            string database,
            string additionalConnectionParameters,
            out int id,
            out int count)
        {
            CheckVersion(clientVersion);

            //
            // administrator only can call it.
            //
            if (!IsManagementDatabaseAdministrator)
            {
                RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseSetV1 stored procedure.");
            }

            // id stays -1 and count stays 0 unless the batch reports a positive count.
            id = -1;
            count = 0;
            // @formatter:off
            string SQL = StoredProcedure<ManagementDatabaseSetV1, Input, Output, Variables>.Build(
                "IF NOT EXISTS(SELECT 1 FROM", 
                typeof(ManagementDatabase), "WHERE",
                ManagementDatabase.Server, "=", 
                Variables.Server, "AND", 
                ManagementDatabase.Database, "=", 
                Variables.Database, ")",
                "BEGIN",
                "INSERT INTO", 
                typeof(ManagementDatabase), "(", 
                List(
                    ManagementDatabase.Guid,
                    ManagementDatabase.Server,
                    ManagementDatabase.Database,
                    ManagementDatabase.AdditionalConnectionParameters),
                ")",
                "VALUES", "(", 
                List(Variables.Guid,
                Variables.Server,
                Variables.Database,
                Variables.AdditionalConnectionParameters),
                ")", "SET", Variables.Count, "=@@ROWCOUNT", "SET", Variables.Id, "=SCOPE_IDENTITY()", 
                "END ELSE", "BEGIN", 
                "SELECT", Variables.Id, "=", ManagementDatabase.Id, "FROM", typeof(ManagementDatabase),
                "WHERE", ManagementDatabase.Server, "=", Variables.Server, "AND", 
                ManagementDatabase.Database, "=", Variables.Database, 
                "SET", Variables.Count, "=@@ROWCOUNT",
                "END");
            // @formatter:on

            using (SqlCommand command = CreateCommand(SQL))
            {
                // AdditionalConnectionParameters is passed with its table column in the same way
                // as Server and Database.
                command.Parameters.AddRange(Parameters(new Input(guid, server, database, additionalConnectionParameters)).
                    DefineReferenceTableColumn(Variables.Server, ManagementDatabase.Server).
                    DefineReferenceTableColumn(Variables.Database, ManagementDatabase.Database).
                    DefineReferenceTableColumn(Variables.AdditionalConnectionParameters, ManagementDatabase.AdditionalConnectionParameters));
                // The existence test compares only server and database. When a row already exists,
                // its stored Guid and AdditionalConnectionParameters stay as they were, and the
                // values passed here are not written.
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Id, ref id);
                }
            }

            // Example: a first call for server s1 and database d1 inserts the row and returns its
            // new identity with count 1. A second call with different connection parameters takes
            // the ELSE branch, returns the same id with count 1, and still sets the last-update
            // mark.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        /// <summary>
        /// Indices 0 to 3 follow guid, server, database and additionalConnectionParameters after
        /// clientVersion. Output continues at 4 and 5 for id and count.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public Guid Guid;
            [InputMapping(1)]
            public string Server;
            [InputMapping(2)]
            public string Database;
            [InputMapping(3)]
            public string AdditionalConnectionParameters;
            
            public Input(Guid guid, string server, string database, string additionalConnectionParameters)
            {
                Guid = guid;
                Server = server;
                Database = database;
                AdditionalConnectionParameters = additionalConnectionParameters;
            }
        }

        public struct Output
        {
            [OutputMapping(4, SqlDbType.Int)]
            public int Id;
            [OutputMapping(5, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// Member order matches the Input fields followed by the Output fields, and each member is
        /// used as a variable inside the built SQL.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Guid,
            [Variable(Direction.Input)]
            Server,
            [Variable(Direction.Input)]
            Database,
            [Variable(Direction.Input)]
            AdditionalConnectionParameters,
            [Variable(Direction.Output)]
            Id,
            [Variable(Direction.Output)]
            Count
        }
    }
}
