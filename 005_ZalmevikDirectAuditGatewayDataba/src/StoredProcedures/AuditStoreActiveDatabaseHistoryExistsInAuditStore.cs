/*
 * Answers whether a given Guid has an entry in the AuditStoreActiveDatabaseHistory table for one
 * specific audit store. The stored procedure checks the client version and builds an IF EXISTS
 * batch filtered on both Guid and AuditStoreId. It binds the two inputs through the Input struct,
 * runs the batch in the caller's context and reads the Exists bit back into its out parameter. The
 * order values on the Input and Output fields follow the Variables positions: AuditStoreId 0, Guid
 * 1, Exists 2.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Determine if a set history exists
    /// </summary>
    public class AuditStoreActiveDatabaseHistoryExistsInAuditStore : GatewayStoredProcedure<AuditStoreActiveDatabaseHistoryExistsInAuditStore,
        AuditStoreActiveDatabaseHistoryExistsInAuditStore.Input,
        AuditStoreActiveDatabaseHistoryExistsInAuditStore.Output, 
        AuditStoreActiveDatabaseHistoryExistsInAuditStore.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,

            [Variable(Direction.Input)]
            Guid,

            [Variable(Direction.Output)]
            Exists,
        }

        public struct Input
        {
            [InputMapping(order: 0)]
            public int AuditStoreId;

            [InputMapping(order: 1)]
            public Guid Guid;

            public Input(
                int auditStoreId, 
                Guid guid)
            {
                // Field assignment order has no effect on binding; the InputMapping order values
                // decide which variable each field feeds.
                this.AuditStoreId = auditStoreId;
                this.Guid = guid;
            }
        }

        public struct Output
        {
            [OutputMapping(order: 2, type: System.Data.SqlDbType.Bit)]
            public bool Exists;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int auditStoreId,
            Guid guid,
            out bool exists)
        {
            CheckVersion(clientVersion);

            // The out parameter needs a definite value before return; because both branches of the
            // batch set Exists, the value read after execution replaces this default.
            exists = false;

            // Both conditions must hold on the same row: a Guid recorded only under store 3 gives
            // 1 when called with store 3 and 0 when called with store 5. Without the AuditStoreId
            // condition this would behave like the store-wide existence check.
            string expression = Build(
                                "IF EXISTS(SELECT",
                                Tables.AuditStoreActiveDatabaseHistory.Id,
                                "FROM",
                                typeof(Tables.AuditStoreActiveDatabaseHistory),
                                "WHERE",
                                Tables.AuditStoreActiveDatabaseHistory.Guid,
                                "=",
                                Variables.Guid,
                                "AND",
                                Tables.AuditStoreActiveDatabaseHistory.AuditStoreId,
                                "=",
                                Variables.AuditStoreId,
                                ")",
                                "SET",
                                Variables.Exists,
                                "=",
                                "1",
                                "ELSE",
                                "SET",
                                Variables.Exists,
                                "=",
                                "0");

            using (SqlCommand command = CreateCommand(expression))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, guid)));
                // No result set comes back from the IF/SET batch; the answer travels only through
                // the Exists output variable.
                SqlContext.Pipe.ExecuteAndSend(command);

                // Exists was declared as a Bit output, so the value read here is a 1 or 0 mapped
                // to the bool.
                SqlHelper.GetValue(command, Variables.Exists, ref exists);
            }
        }
    }
}
