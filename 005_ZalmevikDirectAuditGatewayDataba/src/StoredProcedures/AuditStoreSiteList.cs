/*
 * Returns the names of all sites of one type on one audit store. After the version check, a SELECT
 * of the Name column filtered by store id and type is built and bound through Input. It is then
 * sent straight to the caller through the pipe, so the names come back as a result set, not as
 * output parameters.
 */
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    using System;

    public class AuditStoreSiteList : GatewayStoredProcedure<AuditStoreSiteList, AuditStoreSiteList.Input,
        AuditStoreSiteList.Output, AuditStoreSiteList.Variables>
    {
        [StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(string clientVersion, Int32 auditStoreId, Int32 type)
        {
            CheckVersion(clientVersion);
            string sql = Build("SELECT", AuditStoreSite.Name, "FROM", typeof(AuditStoreSite), "WHERE",
                AuditStoreSite.AuditStoreId, "=", Variables.AuditStoreId, "AND",
                AuditStoreSite.Type, "=", Variables.Type);
            using (var command = CreateCommand(sql))
            {
                command.Parameters.AddRange(Parameters(new Input(auditStoreId, type)));
                // A store or type with no sites yields an empty result set, not an error.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public Int32 AuditStoreId;
            [InputMapping(1)]
            public Int32 Type;

            public Input(Int32 auditStoreId, Int32 type)
            {
                AuditStoreId = auditStoreId;
                Type = type;
            }
        }

        public struct Output
        {
            [ColumnMapping(typeof(AuditStoreSite), 1)]
            public String Name;
        }

        /// <summary>
        /// Only input members are listed, because the results travel as rows and no output variable
        /// is read back.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            AuditStoreId,
            [Variable(Direction.Input)]
            Type,
        }
    }
}
