namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System.Security.Principal;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.ReportingDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    /// <summary>
    /// Retrieve the database owner and a list of reportingengine members
    /// </summary>
    public partial class ReportingEngineList : ReportingStoredProcedure<ReportingEngineList, ReportingEngineList.Input, ReportingEngineList.Output, ReportingEngineList.Variables>
    {
        public struct Input { } public enum Variables { }
        /// <summary>
        /// On condition that the client version is correct, return the database owner and a list of reportingengine members 
        /// </summary>
        /// <param name="clientVersion">Client version string of the PowerShell hosting this stored procedure.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(string clientVersion)
        {
            CheckVersion(clientVersion);
            // The first result set is a single row describing the database owner: login name, SID
            // and the literal type 'U'.
            var sql = Build(@"DECLARE @sid VARBINARY(85)
                          SELECT @sid=owner_sid FROM sys.databases WHERE name = DB_NAME()
                          SELECT suser_sname(@sid), @sid, 'U'");
            using (var command = CreateCommand(sql))
            {
                // Send the result set back to the client.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
            // The second result set lists each member of the reportingengine role with its name,
            // SID and principal type.
            sql = Build(@"SELECT Members.name, Members.sid, Members.type FROM sys.database_role_members 
                        LEFT JOIN sys.database_principals AS Roles ON sys.database_role_members.role_principal_id = Roles.principal_id
                        LEFT JOIN sys.database_principals AS Members ON sys.database_role_members.member_principal_id = Members.principal_id
                        WHERE Roles.name='reportingengine'");
            using (var command = CreateCommand(sql))
            {
                // Send the result set back to the client.
                SqlContext.Pipe.ExecuteAndSend(command);
            }
        }
        #region Nested Type: Output
        /// <summary>
        /// Schema of the output table in this stored procedure.
        /// </summary>
        public struct Output
        {
            /// <summary>
            /// User name for this account
            /// </summary>
            [ColumnMapping]
            // Property used by the mapping attribute.
            #pragma warning disable 649
            public string UserName;
            /// <summary>
            /// SID
            /// </summary>
            [ColumnMapping]
            // Property used by the mapping attribute.
            #pragma warning disable 649
            public byte[] Sid;
            /// <summary>
            /// Type of this member
            /// </summary>
            [ColumnMapping]
            // Property used by the mapping attribute.
            #pragma warning disable 649
            public string Type;
        }
        #endregion
    }
}
