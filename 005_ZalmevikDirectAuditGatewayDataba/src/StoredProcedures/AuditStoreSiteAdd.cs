/*
 * Adds a named site of a given type to an audit store. When a row was inserted into a store that
 * has an active audit store database, it also marks the installation as updated. The version and
 * site-management checks run first. The INSERT is built from AuditStoreSite columns and Variables
 * members and executed, with Count taken from @@ROWCOUNT.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditStoreSiteAdd : GatewayStoredProcedure<AuditStoreSiteAdd, AuditStoreSiteAdd.Input,
        AuditStoreSiteAdd.Output, AuditStoreSiteAdd.Variables>
    {
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Int32 auditStoreId, String name, Int32 type, out Int32 count)
        {
            CheckVersion(clientVersion);
            if (!CanManageAuditStoreSite(auditStoreId))
            {
                RaiseUnauthorizedException("You have no permission to execute AuditStoreSiteAdd stored procedure.");
            }
            count = 0;
            // The column list and the Variables list pair by position in VALUES, so their order
            // must match.
            string sql = Build("INSERT INTO", typeof(AuditStoreSite), "(",
                List(AuditStoreSite.AuditStoreId, AuditStoreSite.Name, AuditStoreSite.Type), ")",
                "VALUES", "(",
                List(Variables.AuditStoreId, Variables.Name, Variables.Type), ")",
                "SET", Variables.Count, "=@@ROWCOUNT");
            using (var command = CreateCommand(sql))
            {
                // The Name parameter goes through DefineReferenceTableColumn with the
                // AuditStoreSite.Name column before the parameters are added to the command.
                command.Parameters.AddRange(SqlHelper.DefineReferenceTableColumn(
					Parameters(new Input(auditStoreId, name, type)), Variables.Name, AuditStoreSite.Name));
                SqlContext.Pipe.ExecuteAndSend(command);
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
            // Both conditions must hold. A count of 0 means nothing was inserted, so no update is
            // recorded, and a count of 1 on a store without an active database also skips it.
            if (count > 0 && HasActiveAuditStoreDatabase(auditStoreId))
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Int32 AuditStoreId;
            [InputMapping(1)]
            public String Name;
            [InputMapping(2)]
            public Int32 Type;

            public Input(Int32 auditStoreId, String name, Int32 type)
            {
                AuditStoreId = auditStoreId;
                Name = name;
                Type = type;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 3 follows the three inputs.
            /// </summary>
            [OutputMapping(3, SqlDbType.Int)]
            public Int32 Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
            [Variable(Direction.Input)]
            Name,
            [Variable(Direction.Input)]
            Type,
            [Variable(Direction.Output)]
            Count,
        }
    }
}
