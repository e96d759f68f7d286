/*
 * Returns the audit store database rows of one audit store that also have a given type. It follows
 * the same order as the other listing procedures: it checks the client version, builds the SQL
 * from table and column identifiers, binds two parameters from the Input struct, and streams the
 * rows to the caller. The class is marked Obsolete, so any code that refers to it compiles with a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [Obsolete()]
    public class AuditStoreDatabaseListByType : GatewayStoredProcedure<AuditStoreDatabaseListByType, AuditStoreDatabaseListByType.Input, AuditStoreDatabaseListByType.Output, AuditStoreDatabaseListByType.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,

            [Variable(Direction.Input)]
            Type
        }

        public struct Input
        {
            [InputMapping(0)]
            public int AuditStoreId;

            [InputMapping(1)]
            public int Type;

            public Input(int auditStoreId, int type)
            {
                AuditStoreId = auditStoreId;
                Type = type;
            }
        }

        /// <summary>
        /// Type is filtered on but not returned. Each row carries six columns, matching the
        /// explicit column list in the SELECT.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Id)]
            public int Id;

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.AuditStoreId)]
            public int AuditStoreId;

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Guid)]
            public Guid Guid;

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Name)]
            public string Name;

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Server)]
            public string Server;

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Database)]
            public string Database;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, int type)
        {
            CheckVersion(clientVersion);

            // The two conditions are joined with AND. For audit store 3 and type 1, a row of store
            // 3 with type 2 is left out.
            string sql = Build( 
                "SELECT",
                List(new object[]
                    {
                        AuditStoreDatabase.Id,
                        AuditStoreDatabase.AuditStoreId,
                        AuditStoreDatabase.Guid,
                        AuditStoreDatabase.Name,
                        AuditStoreDatabase.Server,
                        AuditStoreDatabase.Database
                    }),
                "FROM",
                typeof(AuditStoreDatabase),
                "WHERE",
                AuditStoreDatabase.AuditStoreId,
                "=",
                Variables.AuditStoreId,
                "AND",
                AuditStoreDatabase.Type,
                "=",
                Variables.Type);

            using (SqlCommand command = CreateCommand(sql))
            {
                // Input takes the id and the type in the same order as the procedure arguments,
                // matching the two input variables.
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, type)));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
