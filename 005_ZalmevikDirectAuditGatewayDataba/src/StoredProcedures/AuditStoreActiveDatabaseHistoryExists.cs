/*
 * Answers whether any row of the AuditStoreActiveDatabaseHistory table carries a given Guid,
 * whatever audit store it belongs to. The stored procedure checks the client version, then builds
 * a T-SQL batch from column, table and Variables tokens. It binds an Input struct as parameters,
 * runs the batch in the caller's context and copies the Exists output variable into its out
 * parameter. The order values on the Input and Output fields match each member's position in
 * Variables: Guid is 0 and Exists is 1.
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
    public class AuditStoreActiveDatabaseHistoryExists : GatewayStoredProcedure<AuditStoreActiveDatabaseHistoryExists, AuditStoreActiveDatabaseHistoryExists.Input,
        AuditStoreActiveDatabaseHistoryExists.Output, AuditStoreActiveDatabaseHistoryExists.Variables>
    {
        public enum Variables
        {
            [Variable(Direction.Input)]
            Guid,

            [Variable(Direction.Output)]
            Exists,
        }

        public struct Input
        {
            [InputMapping(order: 0)]
            public Guid Guid;

            public Input(
                Guid guid)
            {
                this.Guid = guid;
            }
        }

        public struct Output
        {
            [OutputMapping(order: 1, type: System.Data.SqlDbType.Bit)]
            public bool Exists;
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            Guid guid,
            out bool exists)
        {
            // The version check runs before any command is built or sent.
            CheckVersion(clientVersion);

            // C# requires the out parameter to be assigned on every path; the batch itself sets
            // the Exists variable to 1 or 0 in both branches, so the value read back decides the
            // result.
            exists = false;

            // The batch has no audit store filter, so a Guid recorded under any store yields 1;
            // only the existence of an Id row matters, not its value.
            string expression = Build(
                                "IF EXISTS(SELECT",
                                Tables.AuditStoreActiveDatabaseHistory.Id,
                                "FROM",
                                typeof(Tables.AuditStoreActiveDatabaseHistory),
                                "WHERE",
                                Tables.AuditStoreActiveDatabaseHistory.Guid,
                                "=",
                                Variables.Guid,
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
                command.Parameters.AddRange(Parameters(new Input(guid)));
                // The IF/SET batch produces no result set, and Exists is read only after execution
                // because an output parameter is filled in once the command has run.
                SqlContext.Pipe.ExecuteAndSend(command);

                SqlHelper.GetValue(command, Variables.Exists, ref exists);
            }
        }
    }
}
