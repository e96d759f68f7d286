/*
 * Deletes an audit store, together with the predefined audit role whose definition names it, in
 * one transaction on the context connection. Before the delete it gathers the connection strings
 * of the store's databases through AuditStoreDatabaseList and the store name through
 * AuditStoreGetByIdV3. After commit it clears each of those connection pools, and it marks the
 * installation as updated only when a store row was deleted and the store had databases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using System.Security.Principal;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Transactions;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreRemove : GatewayStoredProcedure<AuditStoreRemove,
        AuditStoreRemove.Input, AuditStoreRemove.Output, AuditStoreRemove.Variables>
    {
        public struct Input
        {
            [InputMapping((int)Variables.Id)]
            public int Id;

            public Input(int id)
            {
                Id = id;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            Id,
            [Variable(Direction.Output)]
            Count
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, int id, out int count)
        {
            CheckVersion(clientVersion);

            // Either the global CanManageAuditStoreList right or the per-store
            // CanRemoveAuditStore(id) right is enough; only a caller with neither reaches
            // RaiseUnauthorizedException.
            if (!CanManageAuditStoreList && !CanRemoveAuditStore(id))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreRemove stored procedure.");
            }

            count = 0;

            //Check if the auditStore has any active database
            HasActiveAuditStoreDatabase(id);

            List<string> connStrs = new List<string>();

            //Get all related database id
            List<AuditStoreDatabaseList.Output> outputs
                = new List<AuditStoreDatabaseList.Output>(AuditStoreDatabaseList.Execute("context connection=true", new AuditStoreDatabaseList.Input(id)));

            //flag indicate the auditStore is active or not
            bool isActive = outputs.Count > 0;

            // Connection strings are collected up front, outside the transaction, so they are
            // still at hand for clearing the pools after the store row is gone.
            foreach (AuditStoreDatabaseList.Output auditstoreOutput in outputs)
            {
                connStrs.Add(GetAuditStoreDatabaseConnectionString(auditstoreOutput.Id));
            }

            //Get the audistore name
            AuditStoreGetByIdV3.Output auditStoreOutput = AuditStoreGetByIdV3.ExecuteNonQuery("context connection=true", new AuditStoreGetByIdV3.Input(id));
            // The name feeds the role filter: for a store named Main the filter becomes
            // auditstore="Main", formatted with the invariant culture.
            string storeName = auditStoreOutput.Name;

            //Get the "auditstore" definition
            string filter = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}=\"{1}\"", "auditstore", storeName);

            // Required lets both DELETEs share one transaction; if Complete is never reached,
            // disposing the scope rolls them back.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                using (SqlConnection conn = new SqlConnection("context connection=true"))
                {
                    conn.Open();

                    // Only predefined roles whose Definition equals the filter exactly are
                    // removed. Count is set after the second DELETE, so it counts AuditStore rows
                    // only: 1 when the id exists and 0 otherwise, however many roles went.
                    string sql = Build(
                    "DELETE FROM", typeof(AuditRole),
                    "WHERE", AuditRole.IsPredefined, "= 1",
                    "AND", AuditRole.Definition, "=", "@RoleDefinition",
                    "DELETE FROM", typeof(AuditStore),
                    "WHERE", AuditStore.Id, "=", Variables.Id,
                    "SET", Variables.Count, "=@@ROWCOUNT"
                    );

                    using (SqlCommand cmd = CreateCommand(conn, sql))
                    {
                        cmd.Parameters.AddRange(Parameters(new Input(id)));
                        cmd.Parameters.AddWithValue("@RoleDefinition", filter);
                        cmd.ExecuteNonQuery();
                        SqlHelper.GetValue(cmd, Variables.Count, ref count);
                    }

                    scope.Complete();
                }
            }

            // The pools are cleared only after the transaction has committed.
            foreach (string connStr in connStrs)
            {
                ClearConnectionPool(connStr);
            }

            // The update mark needs both a deleted store row and at least one database found
            // earlier; a store with no databases is removed without it.
            if (count > 0)
            {
                if (isActive)
                {
                    SetInstallationLastUpdate();
                }
            }
        }
    }
}
