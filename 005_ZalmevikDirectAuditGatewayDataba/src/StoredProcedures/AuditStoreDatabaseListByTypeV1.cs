/*
 * Lists every AuditStoreDatabase row that belongs to one audit store and has a given type, sending
 * the rows straight to the caller as a result set. The Output struct describes those rows: each
 * field is tied to a table column by ColumnMapping, and the fields follow the SELECT column order.
 * Only the two filters appear in Variables, since nothing comes back through output parameters.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreDatabaseListByTypeV1:
        GatewayStoredProcedure<AuditStoreDatabaseListByTypeV1, AuditStoreDatabaseListByTypeV1.Input, AuditStoreDatabaseListByTypeV1.Output, AuditStoreDatabaseListByTypeV1.Variables>
    {

        public struct Input
        {
            [InputMapping((int)Variables.AuditStoreId)]
            public int AuditStoreId;

            [InputMapping((int)Variables.Type)]
            public int Type;

            public Input(int auditStoreId, int type)
            {
                AuditStoreId = auditStoreId;
                Type = type;
            }
        }

        /// <summary>
        /// Field order matches the SELECT list: Id, AuditStoreId, Guid, Name, Server, Database,
        /// AdditionalConnectionParameters. Type is used only as a filter and is not returned.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Id )]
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

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.AdditionalConnectionParameters)]
            public string AdditionalConnectionParameters;

        }

        /// <summary>
        /// Both entries are inputs; the result rows carry the data out.
        /// </summary>
        public enum Variables
        {
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            AuditStoreId,
            [Variable(Zalmevik.DirectAudit.Common.SqlClr.Direction.Input)]
            Type,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy="user")]
        public static void StoredProcedure(string clientVersion, int auditStoreId, int type)
        {
            // Runs before the query is built or sent.
            CheckVersion(clientVersion);

            string commandText;

            // Both filters must match, so an audit store with no databases of the requested type
            // yields an empty result set rather than an error.
            commandText =
                " SELECT "+
                "  [AuditStoreDatabase].[Id] "+
                ",  [AuditStoreDatabase].[AuditStoreId] "+
                ",  [AuditStoreDatabase].[Guid] "+
                ",  [AuditStoreDatabase].[Name] "+
                ",  [AuditStoreDatabase].[Server] "+
                ",  [AuditStoreDatabase].[Database] "+
                ",  [AuditStoreDatabase].[AdditionalConnectionParameters] "+
                "  FROM "+
                " [AuditStoreDatabase] "+
                " WHERE "+
                " [AuditStoreDatabase].[AuditStoreId] "+
                " = "+
                " @AuditStoreId "+
                " AND "+
                " [AuditStoreDatabase].[Type] "+
                " = "+
                " @Type ";

            using (SqlCommand cmd = CreateCommand(commandText))
            {
                cmd.Parameters.AddRange(
                    new SqlParameter[] {
                        InputParameter("@AuditStoreId", typeof(int), auditStoreId),
                        InputParameter("@Type", typeof(int), type)
                        }
                    );
                // The rows go out through the pipe to the caller, so unlike the GetById procedure
                // nothing is read back from cmd here.
                SqlContext.Pipe.ExecuteAndSend(cmd);
            }
        }
    }
}
