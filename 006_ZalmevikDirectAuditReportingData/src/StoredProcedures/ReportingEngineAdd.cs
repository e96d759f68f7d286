namespace Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures
{
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using System.Text;
    using Microsoft.SqlServer.Server;
    using Zalmevik.DirectAudit.Common.SqlClr;
    /// <summary>
    /// Add a new reportingengine member
    /// </summary>
    public class ReportingEngineAdd : ReportingStoredProcedure<ReportingEngineAdd, ReportingEngineAdd.Input, ReportingEngineAdd.Output, ReportingEngineAdd.Variables>
    {
        /// <summary>
        /// On condition that the client version is correct, add the reportingengine member.
        /// </summary>
        /// <param name="clientVersion">Client version string of the PowerShell hosting this stored procedure.</param>
        /// <param name="computerName">Computer name of the computer whom user to add to be reportingengine member</param>
        /// <param name="count">To receive count of the role memberships added.</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "reportingengine")]
        public static void StoredProcedure(string clientVersion, string computerName, out int count)
        {
            CheckVersion(clientVersion);
            count = default(int);
            // Doubling single quotes keeps the name inside the quoted string literal, and a null
            // name is treated as empty.
            string literalName = (computerName ?? string.Empty).Replace("'", "''");
            // Doubling closing brackets keeps the name inside the bracketed identifier.
            string identifierName = (computerName ?? string.Empty).Replace("]", "]]");
            StringBuilder sb = new StringBuilder();
            // Count starts at 0, and each successful role step below adds its @@ROWCOUNT to it.
            sb.AppendLine(ToSql(new object[] { "SET", Variables.Count, "=0" }));
            // Every step sits in its own TRY with an empty CATCH, so if the login or user already
            // exists, or a step fails, the later steps still run and no error reaches the caller.
            sb.AppendLine(ToSql(new object[] {
                            "BEGIN TRY",
                            string.Format("IF NOT EXISTS(SELECT name from sys.server_principals WHERE name ='{0}')", literalName),
                            string.Format("CREATE LOGIN [{0}] FROM WINDOWS", identifierName),
                            "END TRY",
                            "BEGIN CATCH END CATCH",
                            "BEGIN TRY",
                            string.Format("IF NOT EXISTS(SELECT name from sys.database_principals WHERE name ='{0}')", literalName),
                            string.Format("CREATE user [{0}]", identifierName),
                            "END TRY",
                            "BEGIN CATCH END CATCH",
                            "BEGIN TRY",
                            "EXEC sp_addrolemember 'db_owner', 'reportingengine'",
                            "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT",
                            "END TRY",
                            "BEGIN CATCH END CATCH",
                            "BEGIN TRY",
                            string.Format("EXEC sp_addrolemember 'reportingengine', [{0}]", identifierName),
                            "SET", Variables.Count, "=", Variables.Count, "+@@ROWCOUNT",
                            "END TRY",
                            "BEGIN CATCH END CATCH" }));
            string sql = sb.ToString();
            using (var command = CreateCommand(sql))
            {
                // The computer name is placed into the SQL text above, so the Input passed here
                // carries null.
                command.Parameters.AddRange(Parameters(new Input(null)));
                // Send the result set back to the client.
                SqlContext.Pipe.ExecuteAndSend(command);
                // Reports how much the two role-membership steps added to Count; the login and
                // user creation steps do not change it.
                SqlHelper.GetValue(command, Variables.Count, ref count);
            }
        }
        #region Nested Type: Input
        /// <summary>
        /// Values for the member to add.
        /// </summary>
        public struct Input
        {
            /// <summary>
            /// Initialize with the provided values.
            /// </summary>
            /// <param name="computerName">Computer name of the member to add.</param>
            public Input(string computerName)
            {
                ComputerName = computerName;
            }
            [InputMapping((int)Variables.ComputerName)]
            public string ComputerName;
        }
        #endregion
        #region Nested Type: Output
        /// <summary>
        /// Schema of the output table in this stored procedure.
        /// </summary>
        public struct Output
        {
            [OutputMapping((int)Variables.Count, SqlDbType.Int)]
            public int Count;
        }
        #endregion
        #region Nested Type: Variables
        /// <summary>
        /// Parameters to this stored procedure.
        /// </summary>
        public enum Variables
        {
            [Variable(Direction.Input)]
            ComputerName,
            [Variable(Direction.Output)]
            Count,
        }
        #endregion
    }
}
