/*
 * Returns the visible child roles of a given audit role as a result set sent straight through the
 * client pipe. The SELECT filters AuditRole rows on ParentAuditRoleId and keeps only rows whose
 * IsHidden equals 0. There is no output parameter: the rows themselves are the result. Output
 * describes a row by AuditRole column positions 0 to 5, while Input and Variables hold the single
 * parent id at index 0.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Principal;

using Microsoft.SqlServer.Server;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;

using Zalmevik.DirectAudit.GatewayDatabase;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    public class AuditRoleListByParentId : GatewayStoredProcedure<AuditRoleListByParentId, AuditRoleListByParentId.Input, AuditRoleListByParentId.Output, AuditRoleListByParentId.Variables>
    {
        #region Stored Procedure

        [StoredProcedureAttribute(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(
            string clientVersion,
            int parentAuditRoleId)
        {
            // Check version
            CheckVersion(clientVersion);

            // Build command
            var commandText = Build(
                "SELECT", AllColumns,"FROM", typeof(AuditRole),
                "WHERE", AuditRole.ParentAuditRoleId, "=", Variables.ParentAuditRoleId,
                "AND", AuditRole.IsHidden, "= 0"
             );


            // Get request data
            using (var command = CreateCommand(commandText))
            {
                // Add parameters
                command.Parameters.AddRange(Parameters(new Input(
                        parentAuditRoleId
                )));

                // Run command
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        #endregion // StoredProcedure

        /// <summary>
        /// Example: parentAuditRoleId 5 returns every non-hidden role whose parent id is 5. An id
        /// with no children gives an empty result set, not an error.
        /// </summary>
        public struct Input
        {
            [InputMapping(0)]
            public int ParentAuditRoleId;

            public Input(int parentAuditRoleId)
            {
                ParentAuditRoleId = parentAuditRoleId;
            }
        }

        /// <summary>
        /// Fields are mapped by column position in AuditRole rather than to variables, because this
        /// procedure returns rows instead of output parameters.
        /// </summary>
        public struct Output
        {
            [ColumnMapping(typeof(AuditRole), 0)]
            public int Id;
            [ColumnMapping(typeof(AuditRole), 1)]
            public string Name;
            [ColumnMapping(typeof(AuditRole), 2)]
            public string Description;
            [ColumnMapping(typeof(AuditRole), 3)]
            public string Definition;
            [ColumnMapping(typeof(AuditRole), 4)]
            public int AccessRight;
            [ColumnMapping(typeof(AuditRole), 5)]
            public bool IsPredefined;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            ParentAuditRoleId = 0,
        }
    }
}
