namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.ReportingDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    /// <summary>
    /// Add a new audit server database
    /// </summary>
    public class AuditServerDatabaseAdd : ReportingStoredProcedure<AuditServerDatabaseAdd, AuditServerDatabaseAdd.Input, AuditServerDatabaseAdd.Output, AuditServerDatabaseAdd.Variables>
    {
        /// <summary>
        /// On condition that the client version is correct, add the new audit server database.
        /// </summary>
        /// <param name="clientVersion">Client version string of the PowerShell hosting this stored procedure.</param>
        /// <param name="server">Server address of an audit logs database.</param>
        /// <param name="database">Name of an audit logs database.</param>
        /// <param name="id">To receive identifier of the new row.</param>
        /// <param name="count">To receive count rows added.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, string server, string database, out int id, out int count)
        {
            CheckVersion(clientVersion);
            // -1 stays as the result whenever no row is inserted, because the identity is read
            // only when count is positive.
            id = -1;
            count = default(int);
            // SCOPE_IDENTITY is used so the id comes from this INSERT only, not from an insert
            // made by a trigger or another session.
            var sql = Build("INSERT INTO", typeof(AuditServerDatabase), "(", List(AuditServerDatabase.Server, AuditServerDatabase.Database), ")", "VALUES", "(", List(Variables.Server, Variables.Database), ")", "SET", Variables.Count, "=@@ROWCOUNT", "SET", Variables.Id, "=SCOPE_IDENTITY()");
            using (var command = CreateCommand(sql))
            {
                // The parameter types are taken from the Server and Database columns of the table,
                // so they match the columns being stored into.
                command.Parameters.AddRange(Parameters(new Input(server, database)).DefineReferenceTableColumn(Variables.Server, AuditServerDatabase.Server).DefineReferenceTableColumn(Variables.Database, AuditServerDatabase.Database));
                // Send the result set back to the client.
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
                // The id is read back only after the insert succeeded, so id keeps -1 when no row
                // was added.
                if (count > 0)
                {
                    SqlHelper.GetValue(command, Variables.Id, ref id);
                }
            }
        }
        #region Nested Type: Input
        /// <summary>
        /// Values for the audit server database to add.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Initialize with the provided values.
            /// </summary>
            /// <param name="server">Server name of the audit log resource.</param>
            /// <param name="database">Name of a database.</param>
            public Input(string server, string database)
            {
                Server = server;
                Database = database;
            }
            [InputMapping((int)Variables.Server)]
            public string Server;
            [InputMapping((int)Variables.Database)]
            public string Database;
        }
        #endregion
        #region Nested Type: Output
        /// <summary>
        /// Schema of the output table in this stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// Id and Count are bound by ordinal to the Variables enum, so the enum order must stay
            /// as it is.
            /// </summary>
            [OutputMapping((int)Variables.Id, SqlDbType.Int)]
            public int Id;
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }
        #endregion
        #region Nested Type: Variables
        /// <summary>
        /// Parameters to this stored procedure.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Server,
            [Variable(Direction.Input)]
            Database,
            [Variable(Direction.Output)]
            Id,
            [Variable(Direction.Output)]
            Count,
        }
        #endregion
    }
}
