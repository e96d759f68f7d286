/*
 * Returns every audit store database row that belongs to one audit store. After the client version
 * check, a SELECT over the table is built with the audit store id as its only parameter, and
 * ExecuteAndSend streams the matching rows straight to the caller. Nothing is read back here. The
 * Output struct describes the seven columns of each returned row, and the single Input field at
 * position 0 feeds the one input variable.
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
    public class AuditStoreDatabaseList : GatewayStoredProcedure<AuditStoreDatabaseList, AuditStoreDatabaseList.Input, AuditStoreDatabaseList.Output, AuditStoreDatabaseList.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId
        }

        public struct Input
        {
            [InputMapping(0)]
            public int AuditStoreId;

            public Input(int auditStoreId)
            {
                AuditStoreId = auditStoreId;
            }
        }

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

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Type)]
            public int Type;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId)
        {
            CheckVersion(clientVersion);

            // The id is compared through a parameter, so an id with no rows gives an empty result
            // set rather than an error.
            string sql = Build("SELECT",
                AllColumns,
                "FROM",
                typeof(AuditStoreDatabase),
                "WHERE",
                AuditStoreDatabase.AuditStoreId,
                "=",
                Variables.AuditStoreId);

            using (SqlCommand command = CreateCommand(sql))
            {
                // The command text refers to Variables.AuditStoreId, so its parameter has to be
                // attached before the command runs.
                command.Parameters.AddRange(Parameters(new Input(auditStoreId)));

                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
    }
}
