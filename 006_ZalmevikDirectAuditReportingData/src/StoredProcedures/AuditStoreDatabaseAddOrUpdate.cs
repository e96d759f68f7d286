using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.ReportingDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    /// <summary>
    /// Stored procedure to add or update a audit database
    /// </summary>
    public class AuditStoreDatabaseAddOrUpdate : ReportingStoredProcedure<AuditStoreDatabaseAddOrUpdate, AuditStoreDatabaseAddOrUpdate.Input, AuditStoreDatabaseAddOrUpdate.Output, AuditStoreDatabaseAddOrUpdate.Variables>
    {
        /// <summary>
        /// Encapsulated input variables of the stored procedure
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// GUID of audit database
            /// </summary>
            [InputMappingAttribute(0)]
            public Guid Guid;

            /// <summary>
            /// ID of audit store
            /// </summary>
            [InputMappingAttribute(1)]
            public Int32 AuditStoreId;

            /// <summary>
            /// Name of audit database
            /// </summary>
            [InputMappingAttribute(2)]
            public string Name;

            /// <summary>
            /// Name of SQL Server
            /// </summary>
            [InputMappingAttribute(3)]
            public String Server;

            /// <summary>
            /// Name of SQL Server database
            /// </summary>
            [InputMappingAttribute(4)]
            public String Database;

            /// <summary>
            /// Type of audit database
            /// </summary>
            [InputMappingAttribute(5)]
            public Byte Type;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="guid">GUID of audit database</param>
            /// <param name="auditStoreId">ID of audit store</param>
            /// <param name="name">name of audit database</param>
            /// <param name="server">Name of SQL Server</param>
            /// <param name="database">Name of SQL Server database</param>
            /// <param name="type">Type of audit database</param>
            public Input(Guid guid,
                         Int32 auditStoreId,
                         string name,
                         String server,
                         String database,
                         Byte type)
            {
                Guid = guid;
                AuditStoreId = auditStoreId;
                Name = name;
                Server = server;
                Database = database;
                Type = type;
            }
        }

        /// <summary>
        /// Encapsulated output variables of the stored procedure
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// ID of audit database
            /// </summary>
            [OutputMappingAttribute(6, SqlDbType.Int)]
            public Int32 Id;

            /// <summary>
            /// Number of rows affected
            /// </summary>
            [OutputMappingAttribute(7, SqlDbType.Int)]
            public Int32 Count;
        }

        /// <summary>
        /// Variables of the stored procedure
        /// </summary>
        public enum Variables
        {
            /// <summary>
            /// GUID of audit database
            /// </summary>
            [Variable(Direction.Input)]
            Guid,

            /// <summary>
            /// ID of audit store
            /// </summary>
            [Variable(Direction.Input)]
            AuditStoreId,

            /// <summary>
            /// Name of audit database
            /// </summary>
            [Variable(Direction.Input)]
            Name,

            /// <summary>
            /// Name of SQL Server
            /// </summary>
            [Variable(Direction.Input)]
            Server,

            /// <summary>
            /// Name of SQL Server database
            /// </summary>
            [Variable(Direction.Input)]
            Database,

            /// <summary>
            /// Type of audit database
            /// </summary>
            [Variable(Direction.Input)]
            Type,

            /// <summary>
            /// ID of audit database
            /// </summary>
            [Variable(Direction.Output)]
            Id,

            /// <summary>
            /// Number of rows affected
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }

        /// <summary>
        /// Entry point of the stored procedure
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="guid">GUID of audit database</param>
        /// <param name="auditStoreId">ID of audit store</param>
        /// <param name="name">name of audit database</param>
        /// <param name="server">Name of SQL Server</param>
        /// <param name="database">Name of SQL Server database</param>
        /// <param name="type">Type of audit database</param>
        /// <param name="id">ID of audit database</param>
        /// <param name="count">Number of rows affected</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(String clientVersion,
                                           Guid guid,
                                           Int32 auditStoreId,
                                           string name,
                                           String server,
                                           String database,
                                           Byte type,
                                           out Int32 id,
                                           out Int32 count)
        {
            // Require the versions to match exactly. Don't allow reporting 2.0 and 2.5 to use the same stored procedures.
            CheckVersion(clientVersion);

            // These are the values the caller gets when nothing is written. id is only read back
            // when count is positive, so it stays -1 in that case.
            id = -1;
            count = 0;

            // Upsert keyed on the GUID. With no row for this GUID it inserts one; otherwise it
            // overwrites every other column of that row. @@ROWCOUNT is read straight after the
            // IF/ELSE, so it counts the INSERT or UPDATE. Placed after the final SELECT, it would
            // count the lookup instead. $IDENTITY then reads the row's identity column whichever
            // branch ran.
            string addOrUpdateAuditDatabaseCommand = Build(
                "IF NOT EXISTS(SELECT", AuditStoreDatabase.Guid, "FROM", typeof(AuditStoreDatabase),
                    "WHERE", AuditStoreDatabase.Guid, "=", Variables.Guid, ")",
                    "BEGIN",
                        "INSERT INTO", typeof(AuditStoreDatabase), "(",
                            List(AuditStoreDatabase.Guid, AuditStoreDatabase.AuditStoreId,
                                AuditStoreDatabase.Name, AuditStoreDatabase.Server,
                                AuditStoreDatabase.Database, AuditStoreDatabase.Type), ") VALUES(",
                            List(Variables.Guid, Variables.AuditStoreId,
                                Variables.Name, Variables.Server,
                                Variables.Database, Variables.Type), ")",
                    "END ELSE",
                    "BEGIN",
                        "UPDATE", typeof(AuditStoreDatabase), "SET",
                            List(ToSql(AuditStoreDatabase.AuditStoreId, "=", Variables.AuditStoreId),
                                ToSql(AuditStoreDatabase.Name, "=", Variables.Name),
                                ToSql(AuditStoreDatabase.Server, "=", Variables.Server),
                                ToSql(AuditStoreDatabase.Database, "=", Variables.Database),
                                ToSql(AuditStoreDatabase.Type, "=", Variables.Type)), "WHERE",
                            AuditStoreDatabase.Guid, "=", Variables.Guid,
                    "END",
                "SET", Variables.Count, "=@@ROWCOUNT",
                "SELECT", Variables.Id, "=$IDENTITY FROM", typeof(AuditStoreDatabase), "WHERE", AuditStoreDatabase.Guid, "=", Variables.Guid);

            using (SqlCommand addOrUpdateDatabaseCommand = CreateCommand(addOrUpdateAuditDatabaseCommand))
            {
                // Parameters follow the InputMapping indices 0 to 5 of Input, while Output takes 6
                // and 7. Each input variable is then tied to the table column it is stored in or
                // compared with.
                addOrUpdateDatabaseCommand.Parameters.AddRange(
                    Parameters(new Input(guid, auditStoreId, name, server, database, type)).
                        DefineReferenceTableColumn(Variables.Guid, AuditStoreDatabase.Guid).
                        DefineReferenceTableColumn(Variables.AuditStoreId, AuditStoreDatabase.AuditStoreId).
                        DefineReferenceTableColumn(Variables.Name, AuditStoreDatabase.Name).
                        DefineReferenceTableColumn(Variables.Server, AuditStoreDatabase.Server).
                        DefineReferenceTableColumn(Variables.Database, AuditStoreDatabase.Database).
                        DefineReferenceTableColumn(Variables.Type, AuditStoreDatabase.Type));

                // The output variables hold their values only after the batch has run on the
                // context connection.
                SqlContext.Pipe.ExecuteAndSend(addOrUpdateDatabaseCommand);
                // count is the number of rows the INSERT or UPDATE touched. 0 means no row was
                // written.
                addOrUpdateDatabaseCommand.GetValue(Variables.Count, ref count);

                // The id is taken only when a row was written, so a caller can treat -1 as "no
                // row".
                if (count > 0)
                {
                    addOrUpdateDatabaseCommand.GetValue(Variables.Id, ref id);
                }
            }
        }
    }
}
