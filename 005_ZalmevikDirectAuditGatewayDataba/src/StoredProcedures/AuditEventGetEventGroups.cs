/*
 * Defines a SQL CLR stored procedure that returns the distinct event group names and descriptions
 * from an audit store database, sorted by name. It first checks the client version, then the
 * caller's rights over the context connection. It then builds the query text from table column
 * identifiers and runs it on a separate connection resolved from the audit database id, with
 * results passed back through the shared Execute helper. Variables, Input and Output describe
 * parameter and column bindings through attributes.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{

    public class AuditEventGetEventGroups : GatewayStoredProcedure<AuditEventGetEventGroups, AuditEventGetEventGroups.Input, AuditEventGetEventGroups.Output, AuditEventGetEventGroups.Variables>
    {

        /// <summary>
        /// Each member's integer value is the index that the Input fields cite in their
        /// InputMapping attributes.
        /// </summary>
        public enum Variables
        {
            [Common.SqlClr.Variable(Common.SqlClr.Direction.Input)] AuditDatabaseId,
            [Common.SqlClr.Variable(Common.SqlClr.Direction.Input)] AllEventGroups,
        }

        public struct Input
        {
            [Common.SqlClr.InputMapping((int)Variables.AuditDatabaseId)] public int AuditDatabaseId;
            [Common.SqlClr.InputMapping((int)Variables.AllEventGroups)] public bool AllEventGroups;
            public Input(int auditDatabaseId, bool allEventGroups)
            {
                this.AuditDatabaseId = auditDatabaseId;
                this.AllEventGroups = allEventGroups;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Each field binds to the BaseAuditEventGroup column named in its attribute, matching
            /// the two columns the query selects.
            /// </summary>
            [Common.SqlClr.ColumnMapping(typeof(Tables.BaseAuditEventGroup), Tables.BaseAuditEventGroup.EventGroup)] public string EventGroup;
            [Common.SqlClr.ColumnMapping(typeof(Tables.BaseAuditEventGroup), Tables.BaseAuditEventGroup.EventGroupDescription)] public string EventGroupDescription;
        }



        #region SqlProcedure

        [Common.SqlClr.StoredProcedure(ExecuteAs = System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "AuditEventGetEventGroups")]
        public static void StoredProcedure(string clientVersion, int auditDatabaseId, bool allEventGroups)
        {
            CheckVersion(clientVersion);

            // Check caller permissions
            var accessRight = new GatewayDatabase.AccessRight(@"context connection=true");
            // Access is refused only when the caller holds neither right; either one is enough.
            if (!accessRight.CanPerformAudit && !accessRight.CanManageAuditRole)
            {
                byte errorState = 127;
                var errorCommandText = string.Format(@"RAISERROR('{0}',16,{1})", "Access denied.", errorState);
                using (var sqlCommand = Common.SqlClr.SqlHelper.CreateCommand(errorCommandText))
                {
                    Microsoft.SqlServer.Server.SqlContext.Pipe.ExecuteAndSend(sqlCommand);
                }
            }

            string sql = Common.SqlClr.StoredProcedure<AuditEventGetEventGroups, Input, Output, Variables>.Build
            (
                "SELECT",
                "DISTINCT",
                Tables.BaseAuditEventGroup.EventGroup,
                ",",
                Tables.BaseAuditEventGroup.EventGroupDescription,
                "FROM",
                typeof(Tables.BaseAuditEventGroup),
                "WHERE",
                "1=1",
                (allEventGroups) ? string.Empty : Common.SqlClr.SqlHelper.Build(" AND ", Tables.BaseAuditEventGroup.Visible, " = ", "N'True'"),
                "ORDER BY",
                Tables.BaseAuditEventGroup.EventGroup,
                "ASC"
            );

            // The query runs against the audit store picked by auditDatabaseId, not the context
            // connection, so a real connection has to be opened.
            string connectionString = GatewayStoredProcedure<AuditEventGetEventGroups, Input, Output, Variables>.GetAuditStoreDatabaseConnectionString(auditDatabaseId);
            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                connection.Open();
                // Traces the final SQL text on the open connection before it runs.
                Common.SqlClr.SqlTrace.Trace(connection, "sql = {0}", sql);
                using (var command = Common.SqlClr.StoredProcedure<AuditEventGetEventGroups, Input, Output, Variables>.CreateCommand(connection, sql))
                {
                    GatewayStoredProcedure<AuditEventGetEventGroups, Input, Output, Variables>.Execute(command);
                }
            }
        }
        #endregion
    }
}
