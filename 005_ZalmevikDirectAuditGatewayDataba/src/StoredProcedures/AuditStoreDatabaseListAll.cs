/*
 * Returns every row of the audit store database table, across all audit stores, with no filter.
 * The procedure checks the client version, runs a fixed SELECT that names seven columns in the
 * same order as the Output struct, and streams the result to the caller through the context pipe.
 * Input and Variables are empty, so the command carries no parameters.
 */
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Transactions;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public partial class AuditStoreDatabaseListAll : GatewayStoredProcedure<AuditStoreDatabaseListAll, AuditStoreDatabaseListAll.Input, AuditStoreDatabaseListAll.Output, AuditStoreDatabaseListAll.Variables>
    {
        /// <summary>
        /// Field order follows the column order of the literal SELECT below, with Id first and Type
        /// last, so adding a column means changing both.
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

            [ColumnMapping(typeof(AuditStoreDatabase), (int)AuditStoreDatabase.Type)]
            public int Type;
        }

        // We need to allow the sql client to call this procedure
        // and allow it to grab the database record
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);

            // The query is a plain literal rather than being built from column identifiers, so
            // this text has to be kept in step with the table by hand.
            string sql = @" SELECT  " + 
                                @"[AuditStoreDatabase].[Id], " + 
                                @"[AuditStoreDatabase].[AuditStoreId], " + 
                                @"[AuditStoreDatabase].[Guid], " + 
                                @"[AuditStoreDatabase].[Name], " + 
                                @"[AuditStoreDatabase].[Server], " + 
                                @"[AuditStoreDatabase].[Database], " + 
                                @"[AuditStoreDatabase].[Type] " + 
                                @" FROM  " + 
                                @"[AuditStoreDatabase] ";

            using (SqlCommand command = CreateCommand(sql))
            {
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        /// <summary>
        /// The empty Input and Variables types still fill the generic arguments of the base class.
        /// </summary>
        public struct Input { }
        public enum Variables { }
    }
}
