/*
 * Finds or creates the ManagementDatabase row for a server and database pair and returns its Id
 * with a row count. After the client version check and the IsManagementDatabaseAdministrator test,
 * one batch runs. If no row has that server and database, it inserts one with the given Guid;
 * otherwise it selects the existing row's Id. Both branches set Count from @@ROWCOUNT, so a
 * positive count means Id holds a value either way. The installation's last-update mark is set
 * whenever count is positive, whether the row was inserted or only found.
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
    // This has been deprecated
    [Obsolete]
    public class ManagementDatabaseSet
        : GatewayStoredProcedure<ManagementDatabaseSet, ManagementDatabaseSet.Input, ManagementDatabaseSet.Output, ManagementDatabaseSet.Variables>
    {
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid guid,
            string server,
            string database,
            out int id,
            out int count)
        {
            CheckVersion(clientVersion);

            //
            // administrator only can call it.
            //
            if (!IsManagementDatabaseAdministrator)
            {
                RaiseUnauthorizedException("You have no permission to execute ManagementDatabaseSet stored procedure.");
            }

            // id and count start at -1 and 0, and id is replaced only when the batch reports a
            // positive count.
            id = -1;
            count = 0;
            // @formatter:off
            string SQL = StoredProcedure<ManagementDatabaseSet, Input, Output, Variables>.Build(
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
                    ManagementDatabase.Database),
                ")",
                "VALUES", "(", 
                List(Variables.Guid,
                Variables.Server,
                Variables.Database),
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
                // Example: with server s1 and database d1 already stored as Id 7, the ELSE branch
                // sets Id to 7 and Count to 1, so the caller gets id 7 and count 1, and the passed
                // guid is not stored. With no such row, the INSERT sets Count to 1 and Id to the
                // new identity.
                command.Parameters.AddRange(Parameters(new Input(guid, server, database)).
                    DefineReferenceTableColumn(Variables.Server, ManagementDatabase.Server).
                    DefineReferenceTableColumn(Variables.Database, ManagementDatabase.Database));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Id, ref id);
                }
            }

            // This runs after either branch of the batch, because each one leaves count positive
            // when it inserts or finds a row.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        /// <summary>
        /// Indices 0 to 2 follow guid, server and database after clientVersion. Output continues at
        /// 3 and 4 for id and count.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public Guid Guid;
            [InputMapping(1)]
            public string Server;
            [InputMapping(2)]
            public string Database;
            
            public Input(Guid guid, string server, string database)
            {
                Guid = guid;
                Server = server;
                Database = database;
            }
        }

        public struct Output
        {
            [OutputMapping(3, SqlDbType.Int)]
            public int Id;
            [OutputMapping(4, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Guid,
            [Variable(Direction.Input)]
            Server,
            [Variable(Direction.Input)]
            Database,
            [Variable(Direction.Output)]
            Id,
            [Variable(Direction.Output)]
            Count
        }
    }
}
