/*
 * Inserts one audit store row, including its reporting flag, from inside SQL Server and returns
 * the new identity and the inserted row count. After the version and CanManageAuditStoreList
 * checks, one INSERT batch is built with placeholders from the Variables enum, filled from an
 * Input value and run through the context pipe. The Output parameters are then read back, and Id
 * is fetched only when a row went in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;
using Zalmevik.DirectAudit.Common.SqlClr;
using System.Security.Principal;
using System.Data.SqlClient;
using System.Transactions;
using System.Data;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    [Obsolete("19.123.0.0")]
    public class AuditStoreAddV3 : GatewayStoredProcedure<AuditStoreAddV3,
        AuditStoreAddV3.Input, AuditStoreAddV3.Output, AuditStoreAddV3.Variables>
    {
        /// <summary>
        /// Caller values; each InputMapping attribute links a field to its Variables member by that
        /// member's int value.
        /// </summary>
        public struct Input
        {
            [InputMapping((int)Variables.Guid)]
            public Guid Guid;
            [InputMapping((int)Variables.Name)]
            public string Name;
            [InputMapping((int)Variables.TrustedAgentEnabled)]
            public bool TrustedAgentEnabled;
            [InputMapping((int)Variables.TrustedCollectorEnabled)]
            public bool TrustedCollectorEnabled;
            [InputMapping((int)Variables.IsReportingEnabled)]
            public bool IsReportingEnabled;

            public Input(Guid guid, string name, bool trustedAgentEnabled,
                bool trustedCollectorEnabled, bool isReportingEnabled)
            {
                Guid = guid;
                Name = name;
                TrustedAgentEnabled = trustedAgentEnabled;
                TrustedCollectorEnabled = trustedCollectorEnabled;
                IsReportingEnabled = isReportingEnabled;
            }
        }

        public struct Output
        {
            [OutputMapping((int)Variables.Id, SqlDbType.Int)]
            public int Id;
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }

        /// <summary>
        /// IsReportingEnabled sits between Id and Count, so the ints used in the mappings are Guid
        /// 0, Name 1, TrustedAgentEnabled 2, TrustedCollectorEnabled 3, Id 4, IsReportingEnabled 5,
        /// Count 6.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            Guid,
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Input)]
            TrustedAgentEnabled,
            [Variable(Direction.Input)]
            TrustedCollectorEnabled,
            [Variable(Direction.Output)]
            Id,
            [Variable(Direction.Input)]
            IsReportingEnabled,
            [Variable(Direction.Output)]
            Count,
        }

        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid,
            ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Guid guid, string name,
            bool trustedAgentEnabled, bool trustedCollectorEnabled, bool isReportingEnabled, out int id, out int count)
        {
            CheckVersion(clientVersion);

            // A caller without CanManageAuditStoreList gets RaiseUnauthorizedException with this
            // procedure's name in the message.
            if (!CanManageAuditStoreList)
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreAddV3 stored procedure.");
            }

            // Definite assignment is required here because both values are later passed by ref to
            // GetValue.
            id = 0;
            count = 0;

            // The column list and value list pair up by position, so ActiveDatabaseId gets the
            // literal 0 and IsReportingEnabled gets the sixth value. @@ROWCOUNT is captured before
            // SCOPE_IDENTITY() because the first SET resets it to 1.
            string sql = Build(
                "INSERT INTO", typeof(AuditStore),
                "(", List(
                AuditStore.Guid,
                AuditStore.Name,
                AuditStore.TrustedAgentEnabled,
                AuditStore.TrustedCollectorEnabled,
                AuditStore.ActiveDatabaseId,
                AuditStore.IsReportingEnabled
                ), ")",
                "VALUES",
                "(", List(
                Variables.Guid,
                Variables.Name,
                Variables.TrustedAgentEnabled,
                Variables.TrustedCollectorEnabled,
                0,
                Variables.IsReportingEnabled
                ), ")",
                "SET", Variables.Count, "=@@ROWCOUNT",
                "SET", Variables.Id, "=SCOPE_IDENTITY()"
                );

            using (SqlCommand cmd = CreateCommand(sql))
            {
                // Parameters turns the Input value into command parameters, and
                // DefineReferenceTableColumn also receives the Name variable and the
                // AuditStore.Name column before they are added.
                cmd.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
                     Parameters(new Input(guid, name, trustedAgentEnabled,
                        trustedCollectorEnabled, isReportingEnabled)), Variables.Name, AuditStore.Name));
                SqlContext.Pipe.ExecuteAndSend(cmd);
                SqlHelper.GetValue(cmd, Variables.Count, ref count);
                // When Count is 0 the id output is left at 0.
                if (count > 0)
                {
                    SqlHelper.GetValue(cmd, Variables.Id, ref id);
                }
            }
        }
    }
}
